using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Borrowed hosted LLM capabilities made available to the agent.
/// </summary>
public sealed record LlmAgentCallerServices
{
    /// <summary>
    /// Every service is optional; a null field means the host lent no such capability to this
    /// agent.
    /// </summary>
    private readonly ILlmAgentPermissionSelector? _permissions;
    private readonly ILlmAgentTextFileReader? _textFileReader;
    private readonly ILlmAgentTextFileWriter? _textFileWriter;
    private readonly ILlmAgentTerminalFactory? _terminals;
    private readonly ILlmAgentShellExecutor? _shellExecutor;
    /// <summary>
    /// Stays null when no resource coordinator is configured for the loaded model.
    /// </summary>
    private readonly IInferenceResourceAccess? _resources;
    private readonly ILlmConversationTranscript? _transcript;
    /// <summary>
    /// The host's permission decision service. Absent means automatic permission requests are cancelled.
    /// </summary>
    public ILlmAgentPermissionSelector? Permissions { get { return _permissions; } init { _permissions = value; } }

    /// <summary>
    /// The caller's own host path reader. The agent never constructs this service itself.
    /// </summary>
    public ILlmAgentTextFileReader? TextFileReader { get { return _textFileReader; } init { _textFileReader = value; } }

    /// <summary>
    /// The caller's own host path writer. The agent never constructs this service itself.
    /// </summary>
    public ILlmAgentTextFileWriter? TextFileWriter { get { return _textFileWriter; } init { _textFileWriter = value; } }
    /// <summary>
    /// The caller's host-owned terminal capability. Absent runtime policy is non-interactive.
    /// </summary>
    public ILlmAgentTerminalFactory? Terminals { get { return _terminals; } init { _terminals = value; } }

    /// <summary>
    /// Borrowed one-shot shell capability. The agent never constructs it.
    /// </summary>
    public ILlmAgentShellExecutor? ShellExecutor { get { return _shellExecutor; } init { _shellExecutor = value; } }

    /// <summary>
    /// The hosting application's resource coordinator, when one is configured for the loaded model.
    /// </summary>
    public IInferenceResourceAccess? Resources { get { return _resources; } init { _resources = value; } }

    /// <summary>
    /// The hosted Connect conversation transcript, when one is available for this runtime client.
    /// </summary>
    public ILlmConversationTranscript? Transcript { get { return _transcript; } init { _transcript = value; } }
    /// <inheritdoc />
    public override string ToString()
    {
        // A fixed text replaces the compiler-generated ToString, so logging this record never
        // formats the borrowed services it holds.
        return "LlmAgentCallerServices { <borrowed> }";
    }
}
