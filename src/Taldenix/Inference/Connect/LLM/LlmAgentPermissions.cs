using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Borrowed selector supplied by the caller for permission requests automatically triggered by the internal LLM.
/// </summary>
/// <param name="scope">Callback scope; caller-populated values are diagnostic only.</param>
/// <param name="request">CSC1-validated permission request.</param>
/// <param name="signal">Cooperative cancellation signal from the working turn.</param>
/// <returns>The permission outcome. A cancelled request is identified inside the result.</returns>
public delegate Task<LlmAgentPermissionResult> LlmAgentPermissionSelector(LlmAgentCallbackScope scope, LlmAgentPermissionRequest request, CancellationToken signal);


/// <summary>
/// Result returned by a permission selector.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
[JsonDerivedType(typeof(LlmAgentPermissionSelected), "selected")]
[JsonDerivedType(typeof(LlmAgentPermissionCancelled), "cancelled")]
public abstract record LlmAgentPermissionResult
{
    /// <summary>
    /// Private protected leaves the derived results in this assembly, so the only types
    /// deserialization can build are the ones listed in JsonDerivedType.
    /// </summary>
    private protected LlmAgentPermissionResult() { }
}

/// <summary>
/// Cancelled permission result.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPermissionCancelled : LlmAgentPermissionResult, System.IEquatable<LlmAgentPermissionCancelled>
{
    /// <inheritdoc />
    public override string ToString()
    {
        // A fixed text replaces the generated ToString, so logging never prints the record's
        // contents.
        return "LlmAgentPermissionCancelled { <data> }";
    }
}
