namespace Taldenix.Inference.Common.LLM;

/// <summary>Built-in grounded web search tool.</summary>
public sealed record LlmWebSearchTool(
	IReadOnlyList<string>? AllowedDomains = null,
	IReadOnlyList<string>? ExcludedDomains = null,
	bool IncludeImageUnderstanding = false,
	bool IncludeImageSearch = false) : LlmHostedTool
{
	/// <summary>Domains the search is limited to.</summary>
	public IReadOnlyList<string>? AllowedDomains { get; init; } = HostedSnapshot.List(AllowedDomains);

	/// <summary>Domains excluded from the search.</summary>
	public IReadOnlyList<string>? ExcludedDomains { get; init; } = HostedSnapshot.List(ExcludedDomains);

	/// <summary>Approximate user location used to localize results.</summary>
	public LlmWebSearchLocation? Location { get; init; }

	/// <inheritdoc />
	[System.Text.Json.Serialization.JsonIgnore]
	public override LlmHostedToolKind Kind => LlmHostedToolKind.WebSearch;
}

/// <summary>Built-in public social-platform search tool.</summary>
public sealed record LlmSocialSearchTool : LlmHostedTool
{
	/// <summary>
	/// Defaults to an empty list, so both handle lists are non-null even when never set. That
	/// matches the rule that empty means all eligible handles.
	/// </summary>
	private readonly IReadOnlyList<string> _allowedHandles = [];
	private readonly IReadOnlyList<string> _excludedHandles = [];

	/// <inheritdoc />
	[System.Text.Json.Serialization.JsonIgnore]
	public override LlmHostedToolKind Kind => LlmHostedToolKind.SocialSearch;

	/// <summary>Handles eligible as provenance; empty means all eligible handles.</summary>
	public IReadOnlyList<string> AllowedHandles
	{
		get => _allowedHandles;
		// The value goes through HostedSnapshot.Required before being copied, so a null assignment
		// is handled there rather than stored.
		init => _allowedHandles = HostedSnapshot.List(HostedSnapshot.Required(value));
	}

	/// <summary>Handles excluded from provenance; an allowed/excluded overlap is invalid.</summary>
	public IReadOnlyList<string> ExcludedHandles
	{
		get => _excludedHandles;
		init => _excludedHandles = HostedSnapshot.List(HostedSnapshot.Required(value));
	}

	/// <summary>Inclusive publication lower bound.</summary>
	public DateOnly? FromDate { get; init; }

	/// <summary>Inclusive publication upper bound.</summary>
	public DateOnly? ToDate { get; init; }

	/// <summary>Whether linked social-post images are offered as tool-use context.</summary>
	public bool IncludeImageUnderstanding { get; init; }

	/// <summary>Whether linked social-post videos/storyboards are offered as tool-use context.</summary>
	public bool IncludeVideoUnderstanding { get; init; }
}

/// <summary>Built-in provider-hosted code execution.</summary>
public sealed record LlmCodeExecutionTool() : LlmHostedTool
{
	/// <inheritdoc />
	[System.Text.Json.Serialization.JsonIgnore]
	public override LlmHostedToolKind Kind => LlmHostedToolKind.CodeExecution;
}

/// <summary>Built-in provider-hosted image generation.</summary>
public sealed record LlmImageGenerationTool(LlmImageGenerationAction Action = LlmImageGenerationAction.Auto) : LlmHostedTool
{
	/// <inheritdoc />
	[System.Text.Json.Serialization.JsonIgnore]
	public override LlmHostedToolKind Kind => LlmHostedToolKind.ImageGeneration;
}

/// <summary>Private document-grounding tool; collection IDs are owner-scoped.</summary>
public sealed record LlmDocumentSearchTool(IReadOnlyList<string> CollectionIds, int? MaxResults = null) : LlmHostedTool
{
	/// <summary>
	/// This initializer snapshots the primary-constructor argument. The init accessor below
	/// snapshots again when the value is set through an object initializer or a with-expression, so
	/// both paths store a copy.
	/// </summary>
	private readonly IReadOnlyList<string> _collectionIds =
		HostedSnapshot.List(HostedSnapshot.Required(CollectionIds));

	/// <inheritdoc />
	[System.Text.Json.Serialization.JsonIgnore]
	public override LlmHostedToolKind Kind => LlmHostedToolKind.DocumentSearch;

	/// <summary>Owner-scoped opaque document-collection references.</summary>
	[System.Text.Json.Serialization.JsonRequired]
	public IReadOnlyList<string> CollectionIds
	{
		get => _collectionIds;
		init => _collectionIds = HostedSnapshot.List(HostedSnapshot.Required(value));
	}
}

/// <summary>MCP tool executed by the configured provider on Taldenix's behalf.</summary>
public sealed record LlmRemoteMcpTool : LlmHostedTool
{
	/// <summary>
	/// Explicit backing fields let the constructor and each init accessor apply the same
	/// snapshotting. ToString is overridden so the URL, headers and authorization are never printed
	/// in logs or debug output.
	/// </summary>
	private readonly string? _serverDescription;
	private readonly IProviderAuthorization? _authorization;
	private readonly bool _deferLoading;
	private readonly string _serverUrl;
	private readonly string _serverLabel;
	private readonly IReadOnlyList<string>? _allowedTools;
	private readonly IReadOnlyDictionary<string, string>? _headers;

	/// <summary>Creates a remote MCP tool snapshot.</summary>
	public LlmRemoteMcpTool(
		string ServerUrl,
		string ServerLabel,
		string? ServerDescription = null,
		IReadOnlyList<string>? AllowedTools = null,
		IProviderAuthorization? Authorization = null,
		IReadOnlyDictionary<string, string>? Headers = null,
		bool DeferLoading = false)
	{
		_serverDescription = ServerDescription;
		_authorization = Authorization;
		_deferLoading = DeferLoading;
		// ServerUrl and ServerLabel pass through HostedSnapshot.Identity here and in their init
		// accessors. A value set by either path is therefore treated alike.
		_serverUrl = HostedSnapshot.Identity(ServerUrl);
		_serverLabel = HostedSnapshot.Identity(ServerLabel);
		_allowedTools = HostedSnapshot.List(AllowedTools);
		// The headers are copied into a new dictionary with an ordinal comparer. Later changes to
		// the caller's dictionary do not show through, and header-name lookups are case-sensitive.
		// When the argument is null, the property stays null rather than empty.
		_headers = Headers is null ? null : new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
			new Dictionary<string, string>(Headers, StringComparer.Ordinal));
	}

	/// <inheritdoc />
	[System.Text.Json.Serialization.JsonIgnore]
	public override LlmHostedToolKind Kind => LlmHostedToolKind.RemoteMcp;

	/// <summary>Optional description of the server offered to the model.</summary>
	public string? ServerDescription
	{
		get => _serverDescription;
		init => _serverDescription = value;
	}

	/// <summary>Authorization the provider uses when calling the server.</summary>
	public IProviderAuthorization? Authorization
	{
		get => _authorization;
		init => _authorization = value;
	}

	/// <summary>Whether the server's tool definitions are loaded on demand.</summary>
	public bool DeferLoading
	{
		get => _deferLoading;
		init => _deferLoading = value;
	}

	/// <summary>Reference to a user-reviewed HTTPS/SSE server definition.</summary>
	[System.Text.Json.Serialization.JsonRequired]
	public string ServerUrl
	{
		get => _serverUrl;
		init => _serverUrl = HostedSnapshot.Identity(value);
	}

	/// <summary>Required display name used for calls and tool-use records.</summary>
	[System.Text.Json.Serialization.JsonRequired]
	public string ServerLabel
	{
		get => _serverLabel;
		init => _serverLabel = HostedSnapshot.Identity(value);
	}

	/// <summary>Names of the server tools the provider may call.</summary>
	public IReadOnlyList<string>? AllowedTools
	{
		get => _allowedTools;
		init => _allowedTools = value;
	}

	/// <summary>Additional request headers sent to the server.</summary>
	public IReadOnlyDictionary<string, string>? Headers
	{
		get => _headers;
		init => _headers = value;
	}

	/// <inheritdoc />
	public override string ToString() => "LlmRemoteMcpTool { <redacted> }";

	/// <summary>Deconstructs the tool into its constructor values.</summary>
	public void Deconstruct(
		out string ServerUrl,
		out string ServerLabel,
		out string? ServerDescription,
		out IReadOnlyList<string>? AllowedTools,
		out IProviderAuthorization? Authorization,
		out IReadOnlyDictionary<string, string>? Headers,
		out bool DeferLoading)
	{
		// Values are read through the properties rather than the fields. The deconstructed values
		// therefore match what the getters expose, including values changed by a with-expression.
		ServerUrl = this.ServerUrl;
		ServerLabel = this.ServerLabel;
		ServerDescription = this.ServerDescription;
		AllowedTools = this.AllowedTools;
		Authorization = this.Authorization;
		Headers = this.Headers;
		DeferLoading = this.DeferLoading;
	}
}
