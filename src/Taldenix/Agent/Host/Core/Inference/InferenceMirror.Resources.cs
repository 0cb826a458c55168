/*
 * Converts a library resource descriptor to the SDK descriptor: the reference goes through its
 * ToSdk overload, and session id, file name, content type and Bytes are assigned unchanged.
 */
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Agent.Host.Core.Inference;

internal static partial class InferenceMirror
{
    internal static Sdk.Inference.InferenceResourceDescriptor ToSdk(InferenceResourceDescriptor value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.InferenceResourceDescriptor(
            ToSdk(value.Reference),
            value.SessionId,
            value.FileName,
            value.ContentType,
            value.Bytes);
    }
}
