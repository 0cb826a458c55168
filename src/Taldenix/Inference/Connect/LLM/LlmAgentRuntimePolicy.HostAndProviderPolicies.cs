namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Base class for custom runtime policies. Only supported by OpenAI, so far.
/// </summary>
public abstract partial record LlmAgentRuntimePolicy
{
	/// <summary>
	/// Private protected keeps subclasses inside this assembly, so Kind only ever holds values the
	/// two sealed records define.
	/// </summary>
	private protected LlmAgentRuntimePolicy()
	{
	}

	public abstract LlmAgentRuntimePolicyKind Kind { get; }
}

/// <summary>
/// Runtime policy whose settings are supplied by the host code.
/// </summary>
public sealed record LlmAgentHostRuntimePolicy : LlmAgentRuntimePolicy
{
	private readonly IReadOnlyList<string> _writableRoots;
	private readonly bool _networkAllowed;
	private readonly LlmAgentSandboxMode _sandbox;
	private readonly LlmAgentApprovalPolicy _approvalPolicy;
	/// <summary>
	/// No constructor assignment, so background work stays off unless set to true.
	/// </summary>
	private readonly bool _allowRuntimeBackgroundWork;

	/// <summary>
	/// These defaults apply whenever a property is left out of an initializer: no writable roots,
	/// network on, workspace-write sandbox, approval on request.
	/// </summary>
	public LlmAgentHostRuntimePolicy()
	{
		// Starts as an empty list rather than null, so readers can enumerate it without a null
		// check.
		_writableRoots = [];
		_networkAllowed = true;
		_sandbox = LlmAgentSandboxMode.WorkspaceWrite;
		_approvalPolicy = LlmAgentApprovalPolicy.OnRequest;
	}

	public override LlmAgentRuntimePolicyKind Kind => LlmAgentRuntimePolicyKind.HostControlled;

	public IReadOnlyList<string> WritableRoots
	{
		get => _writableRoots;
		// Init accepts null here, replacing the empty default.
		init => _writableRoots = value;
	}

	public bool NetworkAllowed
	{
		get => _networkAllowed;
		init => _networkAllowed = value;
	}

	public LlmAgentSandboxMode Sandbox
	{
		get => _sandbox;
		init => _sandbox = value;
	}

	public LlmAgentApprovalPolicy ApprovalPolicy
	{
		get => _approvalPolicy;
		init => _approvalPolicy = value;
	}

	/// <summary>
	/// When true, allow the app server to proceed with work like sending WebSocket pings while this thread
	/// is waiting for the user. When false, those should pause until the user has posted a turn.
	/// </summary>
	public bool AllowRuntimeBackgroundWork
	{
		get => _allowRuntimeBackgroundWork;
		init => _allowRuntimeBackgroundWork = value;
	}
}

/// <summary>
/// For providers that provide their own runtime policy, such as OpenAI.
/// </summary>
public sealed record LlmAgentProviderRuntimePolicy : LlmAgentRuntimePolicy
{
	public override LlmAgentRuntimePolicyKind Kind => LlmAgentRuntimePolicyKind.ProviderConfigured;
}
