namespace App.Core.Attributes;

/// <summary>
/// Marker with no members; PathModel(string) carries it.
/// </summary>
[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
public class YamlConstructorAttribute : Attribute
{
}
