namespace App.Core.Exceptions;

/// <summary>
/// Thrown by ProxyService.GetCurrentValue when SOURCE_ROOT is needed but unset or empty.
/// </summary>
public class EnvironmentVariableNotSetException(string name)
    : Exception($"Environment variable {name} is not set")
{
}
