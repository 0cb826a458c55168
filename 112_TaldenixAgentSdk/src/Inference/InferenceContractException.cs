namespace Taldenix.Agent.Sdk.Inference;

using System;

/// <summary>
/// Names the contract type and member that failed the contract.
/// </summary>
public sealed class InferenceContractException : InvalidOperationException
{
    public string TypeName { get; }

    public string Member { get; }
}
