/*
 * Signals that a type has no mapping for a member, keeping both names as properties and quoting
 * the member in the message.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System;

public sealed class InferenceContractException : InvalidOperationException
{
    public InferenceContractException(string typeName, string member, Exception? innerException = null)
        : base($"{typeName} has no mapping for '{member}'.", innerException)
    {
        TypeName = typeName;
        Member = member;
    }

    public string TypeName { get; }

    public string Member { get; }
}
