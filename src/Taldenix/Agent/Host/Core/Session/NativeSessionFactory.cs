/*
 * Builds a NativeSession for each stored session from a fixed set of collaborators that are
 * supplied once. The constructor only stores references. Create passes the same instances to every
 * session it builds. The model listing and the capability resolver reach each session only as
 * delegates bound to their ReadAsync and ResolveAsync methods. Optional collaborators go in
 * through property initializers.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Inference.Contracts;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Opens sessions over an <see cref="ISessionStore"/>.
/// </summary>
public sealed class NativeSessionFactory
{
    private readonly AttachmentPreviewPreparer previews;
    /// <summary>
    /// This and the other optional collaborators stay null when the constructor omits them, and
    /// Create hands them on unchanged.
    /// </summary>
    private readonly IEnginePreparation? engines;
    private readonly AgentReadScope? readScope;
    private readonly AgentInstructionFiles? instructionFiles;
    /// <summary>
    /// Only its Codec reaches sessions, so when this is null the session's InferenceSource is null
    /// as well.
    /// </summary>
    private readonly SessionsInferenceSource? inferenceSource;
    private readonly BaseInstructionComposer? baseInstructions;
    private readonly ILlmRuntime runtime;
    /// <summary>
    /// Sessions never receive this object, only a delegate to its ReadAsync.
    /// </summary>
    private readonly IModelListings models;
    private readonly IModelCapabilityResolver capabilities;
    private readonly ICoreTools tools;
    private readonly ISessionStore store;
    private readonly PluginResponseDispatcher responses;
    private readonly PluginToolRunFactory pluginTools;
    private readonly IInferencePayloadCodec codec;

    /// <summary>
    /// Arguments are stored without null checks, and the last five parameters default to null.
    /// </summary>
    public NativeSessionFactory(ILlmRuntime runtime, IModelCapabilityResolver capabilities, IModelListings models, ICoreTools tools,
        ISessionStore store, PluginResponseDispatcher responses, PluginToolRunFactory pluginTools, IInferencePayloadCodec codec,
        AttachmentPreviewPreparer previews, IEnginePreparation? engines = null, AgentReadScope? readScope = null,
        AgentInstructionFiles? instructionFiles = null, SessionsInferenceSource? inferenceSource = null,
        BaseInstructionComposer? baseInstructions = null)
    {
        this.previews = previews;
        this.engines = engines;
        this.readScope = readScope;
        this.instructionFiles = instructionFiles;
        this.inferenceSource = inferenceSource;
        this.baseInstructions = baseInstructions;
        this.runtime = runtime;
        this.models = models;
        this.capabilities = capabilities;
        this.tools = tools;
        this.store = store;
        this.responses = responses;
        this.pluginTools = pluginTools;
        this.codec = codec;
    }

    /// <summary>The native session for a stored session, over this factory's collaborators.</summary>
    public NativeSession Create(StoredSession identity) => new(identity, tools, codec, models.ReadAsync, store, runtime,
        capabilities.ResolveAsync, responses, pluginTools)
    {
        Previews = previews,
        Engines = engines,
        ReadScope = readScope,
        InstructionFiles = instructionFiles,
        InferenceSource = inferenceSource?.Codec,
        BaseInstructions = baseInstructions
    };
}
