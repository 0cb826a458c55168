namespace Taldenix.Agent.Sdk;

/// <summary>Checks on a tool invocation's identifier, the id a model gave the call.</summary>
public static class InvocationId
{
    /// <summary>Throws when the id is null, empty or only white space.</summary>
    public static void Validate(string? invocationId, string paramName) =>
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId, paramName);
}
