using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Persist;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// Builds the extension's entry type, runs the initialize handshake, loads the extension and then
/// waits for the host to send exit or drop the connection, turning the outcome into a process exit
/// code.
/// </summary>
public static class ExtensionRuntime
{
    /// <summary>
    /// ExitedCode is returned only when the host's "exit" call has completed the Exited task;
    /// FailedCode covers creation, handshake and load failures, a refused handshake and a lost
    /// connection.
    /// </summary>
    public const int ExitedCode = 0, FailedCode = 1;

    /// <summary>
    /// A lost connection at any point during startup or waiting yields FailedCode instead of an
    /// exception; any other exception still propagates to the caller.
    /// </summary>
    public static async Task<int> RunAsync(Assembly assembly, string entryType,
        Stream input, Stream output)
    {
        try { return await RunCoreAsync(assembly, entryType, input, output).ConfigureAwait(false); }
        catch (ConnectionLostException) { return FailedCode; }
    }

    /// <summary>
    /// Both RPC targets are added before StartListening, so host calls such as shutdown and exit
    /// can be dispatched as soon as messages arrive. The extension is created before initialize is
    /// sent, so a bad entry type is reported through loadFailed without any handshake.
    /// </summary>
    private static async Task<int> RunCoreAsync(Assembly assembly, string entryType,
        Stream input, Stream output)
    {
        System.ArgumentNullException.ThrowIfNull(assembly);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(entryType);
        using JsonRpc connection = ExtensionConnection.Create(output, input);
        using Lifecycle lifecycle = new();
        // handlers receive the Stopping token, which is cancelled when the host calls shutdown.
        ExtensionHandlers handlers = new(connection, lifecycle.Stopping);
        ExtensionConnection.AddTarget(connection, lifecycle);
        ExtensionConnection.AddTarget(connection, handlers);
        connection.StartListening();

        AgentExtension extension;
        try { extension = Create(assembly, entryType); }
        catch (Exception exception) when (exception is TargetInvocationException or InvalidOperationException or MissingMethodException)
        {
            // Constructor exceptions arrive wrapped by reflection, so the inner exception is
            // reported instead: a constructor throwing ArgumentException is reported as
            // "ArgumentException: ..." rather than "TargetInvocationException: ...".
            return await FailAsync(connection, exception is TargetInvocationException { InnerException: { } inner } ? inner : exception).ConfigureAwait(false);
        }

        InitializeResult handshake;
        try
        {
            // The request carries this SDK's API version and identity and uses the Stopping token;
            // a cancellation from an early shutdown is not caught here and propagates out of
            // RunAsync.
            handshake = await connection.InvokeWithParameterObjectAsync<InitializeResult>(
                "initialize", new InitializeParams(ExtensionApiVersion.Current, Sdk),
                lifecycle.Stopping).ConfigureAwait(false);
        }
        catch (RemoteInvocationException exception)
        {
            // A refusal is written only to standard error; unlike FailAsync, no loadFailed
            // notification is sent.
            await System.Console.Error.WriteLineAsync(
                $"The application refused the handshake: {exception.Message}").ConfigureAwait(false);
            return FailedCode;
        }
        // Handshake values are copied into handlers before the extension is bound and loaded.
        handlers.ExtensionId = handshake.Extension.Id;
        handlers.ProcessCapabilities = handshake.ProcessCapabilities;
        extension.Bind(new ExtensionContext(handshake, connection, handlers));
        // Extension is assigned only after Bind, so a shutdown arriving earlier skips OnShutdown
        // instead of calling into an unbound extension.
        lifecycle.Extension = extension;
        try { await extension.OnLoad(lifecycle.Stopping).ConfigureAwait(false); }
        catch (Exception exception) { return await FailAsync(connection, exception).ConfigureAwait(false); }
        // "initialized" is sent only after OnLoad succeeds; a throwing OnLoad takes the loadFailed
        // path instead.
        await connection.NotifyAsync("initialized").ConfigureAwait(false);
        // Connection loss and a clean shutdown both resolve this wait, leaving one exit path.
        await Task.WhenAny(lifecycle.Exited, connection.Completion).ConfigureAwait(false);
        // Exited is checked first, so if exit arrived and the connection also closed the result is
        // still ExitedCode; connection completion without exit gives FailedCode.
        return lifecycle.Exited.IsCompleted ? ExitedCode : FailedCode;
    }

    /// <summary>
    /// Looks the entry type up by full name in the given assembly. A missing, abstract or
    /// non-derived type raises InvalidOperationException, a type without a public parameterless
    /// constructor raises MissingMethodException, and constructor failures come back as
    /// TargetInvocationException, all of which the caller's filter catches.
    /// </summary>
    private static AgentExtension Create(Assembly assembly, string entryType)
    {
        Type type = assembly.GetType(entryType, throwOnError: false)
            ?? throw new InvalidOperationException($"The entry type {entryType} does not exist.");
        if (type.IsAbstract || !type.IsSubclassOf(typeof(AgentExtension)))
            throw new InvalidOperationException($"The entry type {entryType} must be a non-abstract subclass of {nameof(AgentExtension)}.");
        return (AgentExtension)Activator.CreateInstance(type)!;
    }

    private static readonly SdkIdentity Sdk = new(
        typeof(ExtensionRuntime).Assembly.GetName().Name,
        typeof(ExtensionRuntime).Assembly.GetName().Version.ToString(3));

    /// <summary>
    /// Standard error gets the full exception with its stack trace, while the notification carries
    /// only "TypeName: message", for example "InvalidOperationException: The entry type X does not
    /// exist.".
    /// </summary>
    private static async Task<int> FailAsync(JsonRpc connection, Exception exception)
    {
        await System.Console.Error.WriteLineAsync(exception.ToString()).ConfigureAwait(false);
        // Every failure reached through here is reported under the Load stage, including entry
        // type creation errors, with no diagnostics attached.
        await connection.NotifyWithParameterObjectAsync("loadFailed", new LoadFailedParams(
            LoadFailureStage.Load, $"{exception.GetType().Name}: {exception.Message}",
            System.Array.Empty<LoadDiagnostic>())).ConfigureAwait(false);
        return FailedCode;
    }

    /// <summary>
    /// RPC target for the host's lifecycle calls; its Stopping token and Exited task are what
    /// RunCoreAsync waits on and cancels with.
    /// </summary>
    private sealed class Lifecycle : System.IDisposable
    {
        private readonly System.Threading.CancellationTokenSource stopping = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps RunCoreAsync's continuation from running inline on
        /// the dispatch of the "exit" call.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource exited = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        public AgentExtension? Extension { get; set; }
        public System.Threading.CancellationToken Stopping => stopping.Token;
        public System.Threading.Tasks.Task Exited => exited.Task;

        [JsonRpcMethod("ping")]
        public static EmptyResult Ping() => EmptyResult.Value;

        [JsonRpcMethod("shutdown")]
        public async System.Threading.Tasks.Task<EmptyResult> ShutdownAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Stopping is cancelled before OnShutdown runs, so work still holding the token, such
            // as a pending initialize or OnLoad, is cancelled first.
            await stopping.CancelAsync().ConfigureAwait(false);
            // Shutdown does not complete Exited; only a later "exit" call lets RunCoreAsync return
            // ExitedCode.
            if (Extension is not null) await Extension.OnShutdown(cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("exit")]
        public void Exit() => exited.TrySetResult();
        /// <summary>
        /// Disposes only the token source; the Exited task keeps its state.
        /// </summary>
        public void Dispose() => stopping.Dispose();
    }
}

/// <summary>
/// Buffers a process's standard output and standard error into two pipes exposed as readable
/// streams, plus a task for its exit. Thresholds of zero turn off writer backpressure, so
/// FlushAsync does not wait for a reader and unread data simply accumulates.
/// </summary>
internal sealed class ProcessStreams
{
    private static readonly PipeOptions Unpaused = new(pauseWriterThreshold: 0, resumeWriterThreshold: 0);
    private readonly Pipe output = new(Unpaused), errors = new(Unpaused);
    private readonly TaskCompletionSource<ProcessExit> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Each get wraps the same pipe reader in a new stream.
    /// </summary>
    public Stream Output => output.Reader.AsStream();
    public Stream Errors => errors.Reader.AsStream();
    public Task<ProcessExit> Exited => exited.Task;
    /// <summary>
    /// Must not be called after Exit, since the writers are completed there and writing to a
    /// completed PipeWriter throws.
    /// </summary>
    public async Task AppendAsync(bool standardError, byte[] data)
    {
        PipeWriter writer = standardError ? errors.Writer : output.Writer;
        writer.Write(data); await writer.FlushAsync().ConfigureAwait(false);
    }
    public void Exit(ProcessExit exit)
    {
        // Completing both writers lets readers of Output and Errors reach end of stream once
        // buffered data is drained; TrySetResult keeps only the first exit value.
        output.Writer.Complete(); errors.Writer.Complete(); exited.TrySetResult(exit);
    }
}

/// <summary>
/// Command registrations store the handler in handlers.Commands under the command id through
/// RemoteRegistration; invocations are plain RPC calls whose host errors go through
/// RemoteCalls.Translate.
/// </summary>
internal sealed class RemoteCommands(JsonRpc connection, ExtensionHandlers handlers) : IPluginCommands
{
    public ValueTask<IPluginRegistration> RegisterAsync(
        string commandId, IPluginCommandHandler handler, System.Threading.CancellationToken cancellationToken = default) =>
        RemoteRegistration.RegisterAsync(connection, handlers.Commands, "commands/register",
            new CommandRegistration(commandId), commandId, handler, cancellationToken);

    public System.Threading.Tasks.Task<CommandResult> InvokeAsync(CommandInvocation request, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        return RemoteCalls.InvokeAsync<CommandResult>(
            connection, "commands/invoke", request, cancellationToken);
    }
}

/// <summary>
/// Same registration pattern as commands, keyed into handlers.TurnContext by handler id.
/// </summary>
internal sealed class RemoteAgentContext(JsonRpc connection, ExtensionHandlers handlers) : IAgentContextRegistry
{
    public ValueTask<IPluginRegistration> RegisterAsync(
        string handlerId, IAgentTurnContextHandler handler, System.Threading.CancellationToken cancellationToken = default) =>
        RemoteRegistration.RegisterAsync(connection, handlers.TurnContext, "agentContext/register",
            new TurnContextRegistration(handlerId), handlerId, handler, cancellationToken);
}

/// <summary>
/// Same registration pattern, keyed into handlers.ComposerSources by namespace id.
/// </summary>
internal sealed class RemoteComposer(JsonRpc connection, ExtensionHandlers handlers) : IPluginComposer
{
    public ValueTask<IPluginRegistration> RegisterSourceAsync(
        string namespaceId, IComposerCommandSource handler, System.Threading.CancellationToken cancellationToken = default) =>
        RemoteRegistration.RegisterAsync(connection, handlers.ComposerSources,
            "composer/registerSource", new ComposerSourceRegistration(namespaceId),
            namespaceId, handler, cancellationToken);
}

internal sealed class RemoteToolRegistry(JsonRpc connection, ExtensionHandlers handlers) : IPluginToolRegistry
{
    public ValueTask<IPluginRegistration> RegisterAsync(
        string toolId, IAgentToolHandler handler, CancellationToken cancellationToken = default) =>
        RemoteRegistration.RegisterAsync(connection, handlers.Tools, "tools/register",
            new ToolRegistration(toolId), toolId, handler, cancellationToken);

    /// <summary>
    /// The host returns a handle id that every later call on the returned registration sends back.
    /// </summary>
    public async ValueTask<IPluginToolSourceRegistration> RegisterSourceAsync(
        string sourceId, CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        HandleReference reference = await RemoteCalls.InvokeAsync<HandleReference>(
            connection, "tools/registerSource", new SourceRegistration(sourceId), cancellationToken)
            .ConfigureAwait(false);
        return new RemoteSourceRegistration(connection, handlers, sourceId, reference.HandleId);
    }

    public async ValueTask<IPluginRegistration> RegisterHelpAsync(
        string sourceId, string groupName, string helpJson, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        HandleReference reference = await RemoteCalls.InvokeAsync<HandleReference>(
            connection, "tools/registerHelp", new HelpRegistration(sourceId, groupName, helpJson),
            cancellationToken).ConfigureAwait(false);
        // Help registration keeps no local handler state, so its release callback does nothing.
        return new RemoteRegistration(connection, reference.HandleId, () => { });
    }

    public async Task<IReadOnlyList<ToolSourceDisabledEntry>> ListDisabledSourcesAsync(
        string sourceId, CancellationToken cancellationToken = default) =>
        (await RemoteCalls.InvokeAsync<DisabledSourcesResult>(connection, "tools/listDisabledSources",
            new SourceRegistration(sourceId), cancellationToken).ConfigureAwait(false)).Entries;

    /// <summary>
    /// Changes the host pushes under the returned handle are deserialized to
    /// ToolSourceDisabledChanged and passed to the callback.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeDisabledSourcesAsync(
        string sourceId, Func<ToolSourceDisabledChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        RemoteCalls.SubscribeAsync<ToolSourceDisabledChanged>(connection, handlers,
            "tools/subscribeDisabledSources", new SourceRegistration(sourceId), callback, cancellationToken);

    public async Task SetSourceEnabledAsync(
        string sourceId, string controlKey, Guid projectId, bool enabled, CancellationToken cancellationToken = default) =>
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "tools/setSourceEnabled",
            new SourceEnabledChange(sourceId, controlKey, projectId, enabled), cancellationToken)
            .ConfigureAwait(false);
}

/// <summary>
/// Each snapshot published here also installs its tool handlers in handlers.SourceTools under the
/// pair (source id, source key).
/// </summary>
internal sealed class RemoteSourceRegistration : IPluginToolSourceRegistration
{
    private readonly JsonRpc connection;
    private readonly ExtensionHandlers handlers;
    private readonly string sourceId;
    private readonly Guid handleId;
    private readonly RemoteRegistration lease;

    public RemoteSourceRegistration(JsonRpc connection, ExtensionHandlers handlers, string sourceId, Guid handleId)
    {
        this.connection = connection;
        this.handlers = handlers;
        this.sourceId = sourceId;
        this.handleId = handleId;
        // Disposing the lease runs RemoveAllHandlers, dropping every local tool map for this
        // source id.
        lease = new(connection, handleId, RemoveAllHandlers);
    }

    public async ValueTask PublishAsync(ToolSourceSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(snapshot);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.SourceKey);
        (string Source, string Key) key = (sourceId, snapshot.SourceKey);
        // ToDictionary throws on a duplicate tool id before anything is stored or sent; comparison
        // is ordinal, so "Read" and "read" are different ids.
        Dictionary<string, IAgentToolHandler> tools = snapshot.Tools.ToDictionary(tool => tool.Definition.Id, tool => tool.Handler, StringComparer.Ordinal);
        // The old map is kept so a failed publish can be rolled back.
        handlers.SourceTools.TryGetValue(key, out IReadOnlyDictionary<string, IAgentToolHandler>? previous);
        // The new map is installed before the host call; if the call throws, the catch restores
        // the previous map, or removes the key when there was none.
        handlers.SourceTools[key] = tools;
        try
        {
            await RemoteCalls.InvokeAsync<EmptyResult>(connection, "toolSourceRegistration/publish",
                new ToolSourcePublish(handleId, snapshot.SourceKey, snapshot.Scope, snapshot.State,
                    [.. snapshot.Tools.Select(tool => tool.Definition)], snapshot.Diagnostic,
                    snapshot.ReachesSessionWorkers, snapshot.Direct, snapshot.Actions,
                    snapshot.DisplayName, snapshot.ControlKey, snapshot.Status), cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // After rollback the exception is rethrown, already translated by RemoteCalls.
            if (previous is null) handlers.SourceTools.TryRemove(key, out _);
            else handlers.SourceTools[key] = previous;
            throw;
        }
    }

    public async ValueTask RemoveAsync(string sourceKey, CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "toolSourceRegistration/remove",
            new ToolSourceRemove(handleId, sourceKey), cancellationToken).ConfigureAwait(false);
        // The local entry is removed only after the host accepts the removal; if the call throws,
        // the handlers stay.
        handlers.SourceTools.TryRemove((sourceId, sourceKey), out _);
    }

    public async ValueTask AppendLogAsync(string sourceKey, IReadOnlyList<ToolSourceLogEntry> entries, CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);
        System.ArgumentNullException.ThrowIfNull(entries);
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "toolSourceRegistration/appendLog",
            new ToolSourceLogAppend(handleId, sourceKey, entries), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask PublishGroupAsync(ToolSourceGroupSnapshot group, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(group);
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "toolSourceRegistration/publishGroup",
            new ToolSourceGroupPublish(handleId, group), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask RemoveGroupAsync(string controlKey, CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(controlKey);
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "toolSourceRegistration/removeGroup",
            new ToolSourceGroupRemove(handleId, controlKey), cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => lease.DisposeAsync();
    /// <summary>
    /// Removes every entry whose source id matches, whatever its source key.
    /// </summary>
    private void RemoveAllHandlers()
    {
        foreach ((string Source, string Key) key in handlers.SourceTools.Keys)
            if (key.Source == sourceId)
                handlers.SourceTools.TryRemove(key, out _);
    }
}

internal static class RemoteCalls
{
    public static readonly object NoParameters = new ();

    /// <summary>
    /// Remote errors that Translate maps are thrown as local exception types; for unmapped ones the
    /// filter is false and the original exception propagates unchanged.
    /// </summary>
    public static async Task<T> InvokeAsync<T>(JsonRpc connection, string method, object request,
        System.Threading.CancellationToken cancellationToken)
    {
        try { return await connection.InvokeWithParameterObjectAsync<T>(method, request, cancellationToken).ConfigureAwait(false); }
        catch (RemoteRpcException error) when (Translate(error) is Exception translated) { throw translated; }
    }

    public static async ValueTask<IPluginRegistration> SubscribeAsync<T>(
        JsonRpc connection, ExtensionHandlers handlers, string method, object request,
        Func<T, CancellationToken, ValueTask> callback, CancellationToken cancellationToken,
        Action<Guid>? opened = null)
    {
        System.ArgumentNullException.ThrowIfNull(callback);
        HandleReference handle = await InvokeAsync<HandleReference>(
            connection, method, request, cancellationToken).ConfigureAwait(false);
        // The callback is stored only once the host has returned a handle, under that handle id;
        // each change payload is deserialized with the shared serializer options when it is
        // delivered.
        handlers.Subscriptions[handle.HandleId] = (change, token) => callback(change.Deserialize<T>(
            ExtensionConnection.SerializerOptions)!, token);
        // opened lets a caller learn the handle id before the registration is returned.
        opened?.Invoke(handle.HandleId);
        // Disposing the registration removes the stored callback.
        return new RemoteRegistration(connection, handle.HandleId,
            () => handlers.Subscriptions.TryRemove(handle.HandleId, out _));
    }

    /// <summary>
    /// A method-not-found error carrying the invalid-params code becomes ArgumentException, and
    /// each listed invocation error code maps to its own exception type; any other error yields
    /// null, so the caller's when filter fails and the original exception propagates.
    /// </summary>
    public static Exception? Translate(RemoteRpcException error) => error switch
    {
        RemoteMethodNotFoundException { ErrorCode: JsonRpcErrorCode.InvalidParams } => new ArgumentException(error.Message, error),
        RemoteInvocationException { ErrorCode: -32006 } => new DuplicateRegistrationException(error.Message),
        RemoteInvocationException { ErrorCode: -32005 } => new UnauthorizedAccessException(error.Message, error),
        RemoteInvocationException { ErrorCode: -32007 } => new UndeclaredTopicException(error.Message),
        RemoteInvocationException { ErrorCode: -32004 } => new System.ObjectDisposedException(error.Message, error),
        RemoteInvocationException { ErrorCode: -32012 } => new OAuthSignInRequiredException(error.Message),
        _ => null
    };
}

/// <summary>
/// The handle id supplied at construction is sent with every check.
/// </summary>
internal sealed class RemoteToolOperationPolicy(JsonRpc connection, Guid handleId) : IToolOperationPolicy
{
    public Task<OperationDecision> CheckAsync(ToolOperationIntent intent,
        System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(intent);
        return RemoteCalls.InvokeAsync<OperationDecision>(connection, "toolPolicy/check",
            new ToolPolicyCheck(handleId, intent),
            cancellationToken);
    }
}

/// <summary>
/// The handle id supplied at construction is sent with every progress report.
/// </summary>
internal sealed class RemoteToolProgress(JsonRpc connection, Guid handleId) : IToolProgressReporter
{
    public async ValueTask ReportAsync(ToolProgress progress, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(progress);
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "toolProgress/report",
            new ToolProgressReport(handleId, progress), cancellationToken).ConfigureAwait(false);
    }
}
