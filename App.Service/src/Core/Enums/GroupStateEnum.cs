namespace App.Core.Enums;

/// <summary>
/// Diffs store these values as ints (Off=0, On=1, Auto=2), so reordering them changes what saved
/// files mean.
/// </summary>
public enum GroupStateEnum
{
    Off,
    On,
    Auto
}
