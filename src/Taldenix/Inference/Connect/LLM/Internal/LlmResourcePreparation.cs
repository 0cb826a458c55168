/*
 * Turns the logical resource references in an LLM chat request into inline attachment bytes by
 * reading them through caller-owned resource access, and shapes every failure along the way into
 * resource-operation exceptions. Inline preparation reads the current selection, may append
 * selected resources to the last real user prompt, opens each distinct reference through a
 * preparation instance, reads it fully, and rewrites the request with inline copies. Workspace and
 * session are read again and compared around each await, and a fence plus cancellation check runs
 * between steps. Opened read handles stay on the instance until a single memoized retirement
 * disposes them; streaming and projection helpers always run that disposal and merge its errors
 * with the operation's own.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Owns the read handles opened for one request; DisposeAsync must run once preparation is done,
/// whether it succeeded or failed.
/// </summary>
internal sealed class LlmResourcePreparation : IAsyncDisposable
{
    /// <summary>
    /// The request is null only for instances made by ForNamedReads.
    /// </summary>
    private LlmResourcePreparation(LlmChatRequest? request = null) => _request = request;
    internal LlmChatRequest Request
    {
        // Throws for a named-read instance, which has no request to rewrite.
        get => _request ?? throw new InvalidOperationException("A named resource reader has no chat request.");
        private set => _request = value;
    }
    /// <summary>
    /// Set only by PrepareInlineAsync, from the selection it read.
    /// </summary>
    internal InferenceResourceSelectionVersion? SelectionVersion { get; private set; }
    /// <summary>
    /// Every handle returned by OpenNamedAsync is kept here until retirement; handles whose
    /// disposal failed stay in the list afterwards.
    /// </summary>
    private readonly List<(IInferenceResourceReadHandle Handle, InferenceResourceReference Reference)> _handles = [];
    /// <summary>
    /// Guards _retirement so concurrent DisposeAsync calls share one retirement task.
    /// </summary>
    private readonly object _gate = new();
    private Task? _retirement;
    /// <summary>
    /// Workspace and session pinned for this instance; every later read is compared against it.
    /// </summary>
    private Scope? _readScope;
    private LlmChatRequest? _request;

    /// <summary>
    /// Creates an instance with no request, for callers that only use OpenNamedAsync and
    /// VerifyRead.
    /// </summary>
    internal static LlmResourcePreparation ForNamedReads() => new();

    /// <summary>
    /// Attaches receipts of resources committed earlier to an error so that they are reported. With
    /// no receipts the error is returned unchanged. For an AggregateException only the first inner
    /// exception receives them, recursively, and the rest keep their place.
    /// </summary>
    internal static Exception WithGeneratedResources(Exception error,
        IReadOnlyList<InferenceResourceCommitResult> previous) =>
        previous.Count == 0 ? error
        : error is AggregateException aggregate
            ? new AggregateException("The operation and cleanup failed.",
                aggregate.InnerExceptions.Select((cause, index) =>
                    index == 0 ? WithGeneratedResources(cause, previous) : cause))
            : Preserve((error as InferenceResourceOperationException)?.Failure
                ?? (error as InferenceResourceOperationCanceledException)?.Failure,
                previous, error);

    /// <summary>
    /// Merges the earlier receipts with any the failure already carries. Example: previous [A,B]
    /// and generated [A,B,C] returns the error as is; previous [A,B] and generated [B] gives [A,B];
    /// previous [A] and generated [C] gives [A,C].
    /// </summary>
    private static Exception Preserve(
        InferenceResourceOperationFailure? failure,
        IReadOnlyList<InferenceResourceCommitResult> previous, Exception error)
    {
        // A non-resource error carries no receipts, so it counts as an empty list.
        var generated = failure?.GeneratedResources ?? [];
        if (generated.Count >= previous.Count &&
            SameReceipts(generated.Take(previous.Count), previous))
            return error;
        // An empty generated list matches the empty tail of previous, so previous is used alone.
        var combined = previous.Count >= generated.Count &&
            SameReceipts(previous.Skip(previous.Count - generated.Count), generated) ? previous
            : [.. previous, .. generated];
        // An error without a failure record is described as a Read-phase failure.
        var original = failure ?? new InferenceResourceOperationFailure(
            InferenceResourceOperationPhase.Read);
        var preserved = original with { GeneratedResources = combined.ToArray() };
        // Cancellation stays a cancellation with its own token; otherwise the failure code is
        // taken from the error when it has one, else BackendUnavailable.
        Exception result = error is OperationCanceledException canceled
            ? new InferenceResourceOperationCanceledException(preserved, canceled.CancellationToken, error)
            : new InferenceResourceOperationException(
                error is InferenceResourceOperationException operation ? operation.Code
                    : error is InferenceException inference
                        ? inference.Code : InferenceFailureCode.BackendUnavailable,
                "The operation failed after committing resources.", preserved, error);
        // A rebuilt cleanup-phase failure goes through AsCleanupFailure, which passes the original
        // error as the owner to retain on it.
        return failure?.Phase == InferenceResourceOperationPhase.Cleanup
            ? AsCleanupFailure(result, null, error) : result;
    }

    /// <summary>
    /// Zip stops at the shorter sequence; callers line up equal lengths with Take and Skip.
    /// Selected resources are compared in order.
    /// </summary>
    private static bool SameReceipts(IEnumerable<InferenceResourceCommitResult> left,
        IEnumerable<InferenceResourceCommitResult> right) =>
        left.Zip(right).All(pair =>
            pair.First.Resource == pair.Second.Resource &&
            pair.First.Selection.WorkspaceId == pair.Second.Selection.WorkspaceId &&
            pair.First.Selection.SessionId == pair.Second.Selection.SessionId &&
            pair.First.Selection.Revision == pair.Second.Selection.Revision &&
            pair.First.Selection.SelectedResources.SequenceEqual(pair.Second.Selection.SelectedResources));

    /// <summary>
    /// Distinct references from non-continuation messages, in the order they first appear; a
    /// resource used twice is read once.
    /// </summary>
    internal static IEnumerable<InferenceResourceReference> NamedReferences(LlmChatRequest request) =>
        References(request).Distinct();

    /// <summary>
    /// Named reads need a well-formed reference and an access object from the caller.
    /// </summary>
    internal static void ValidateNamedReference(InferenceResourceReference reference,
        IInferenceResourceAccess? access)
    {
        ValidateReference(reference);
        if (access is null)
            throw new ArgumentException("Logical media requires explicit caller-owned resource access.",
                nameof(access));
    }

    /// <summary>
    /// Looks up the descriptor, runs the caller's preflight on it, then opens the handle. After
    /// every property read from the handle the fence, the cancellation and the scope are checked
    /// again, so a scope change seen at any point aborts the read. Returns merged metadata and a
    /// counting wrapper over the content.
    /// </summary>
    internal async Task<(InferenceResourceDescriptor Descriptor, CountingReadStream Content)>
        OpenNamedAsync(IInferenceResourceAccess access, InferenceResourceReference reference,
            Action<InferenceResourceDescriptor> preflight, Action fence, CancellationToken token)
    {
        // The first call pins the scope; later calls reuse it, so all reads of one instance must
        // see the same workspace and session.
        var scope = _readScope ??= ReadScope(access, fence, token);
        var descriptor = await RequireDescriptorAsync(access, reference, scope, fence, token).ConfigureAwait(false);
        // The preflight runs before the handle is opened, so a rejected resource is never opened.
        preflight(descriptor);
        Check(fence, token);
        var handle = await access.OpenReadAsync(reference, token).ConfigureAwait(false);
        ArgumentNullException.ThrowIfNull(handle);
        // Recorded before any further check, so a handle whose later validation throws is still
        // disposed at retirement.
        _handles.Add((handle, reference));
        Check(fence, token);
        var observed = handle.Resource;
        Check(fence, token);
        CheckScope(access, scope, fence, token);
        observed = ValidateDescriptor(observed, reference, scope);
        // The handle may not contradict the lookup on any fact both report.
        ValidateImmutableFacts(descriptor, observed);
        var content = handle.Content;
        Check(fence, token);
        CheckScope(access, scope, fence, token);
        if (content is null || !content.CanRead)
            throw new InvalidOperationException("The resource handle has no readable content.");
        Check(fence, token);
        CheckScope(access, scope, fence, token);
        // Lookup values win and the handle only fills gaps. Example: lookup FileName null with
        // handle "a.pdf" gives "a.pdf".
        var resourceDescriptor = descriptor with
        {
            FileName = descriptor.FileName ?? observed.FileName,
            ContentType = descriptor.ContentType ?? observed.ContentType,
            Bytes = descriptor.Bytes ?? observed.Bytes
        };
        return (resourceDescriptor, new CountingReadStream(content, fence, token));
    }

    /// <summary>
    /// Called after the content was read to its end. Example: descriptor Bytes 10 with 9 bytes read
    /// throws; a null Bytes skips the count check. An instance that never opened a resource has no
    /// pinned scope and throws the scope error.
    /// </summary>
    internal void VerifyRead(IInferenceResourceAccess access,
        InferenceResourceDescriptor descriptor, CountingReadStream content,
        Action fence, CancellationToken token)
    {
        Check(fence, token);
        CheckScope(access, _readScope ?? throw InvalidScope(), fence, token);
        if (descriptor.Bytes is { } expected && content.BytesRead != expected)
            throw new InvalidOperationException(
                "The resource content does not match its observed byte count.");
    }

    /// <summary>
    /// When both the request and the operation supply access they must be the same instance. Every
    /// reference, including those in continuation messages, must be well formed, and any reference
    /// at all needs some access.
    /// </summary>
    internal static void ValidateArguments(LlmChatRequest request,
        IInferenceResourceAccess? admittedResources = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Resources is { } resources && admittedResources is not null &&
            !ReferenceEquals(resources, admittedResources))
            throw new ArgumentException(
                "The request and operation must borrow the same resource access.",
                nameof(request));
        foreach (var reference in References(request))
            ValidateReference(reference);
        if (References(request).Any() && request.Resources is null && admittedResources is null)
            throw new ArgumentException(
                "Logical resources require explicit caller-owned access.",
                nameof(request));
    }

    /// <summary>
    /// Scope is captured before the await and checked after it, so a selection from another
    /// workspace or session is rejected. The returned selection holds copied references.
    /// </summary>
    internal static async Task<InferenceResourceSelection> ReadSelectionAsync(
        IInferenceResourceAccess access, Action fence, CancellationToken token)
    {
        var scope = ReadScope(access, fence, token);
        var selection = await access.GetSelectionAsync(token).ConfigureAwait(false);
        Check(fence, token);
        CheckScope(access, scope, fence, token);
        ValidateSelection(selection, scope);
        return new InferenceResourceSelection(selection.WorkspaceId, selection.SessionId,
            selection.Revision, [.. selection.SelectedResources.Select(LlmAttachments.CopyResource)]);
    }

    /// <summary>
    /// Checks that the access still reports the workspace and session of a stored selection
    /// version; the revision is not compared here.
    /// </summary>
    internal static void ValidateScope(IInferenceResourceAccess access,
        InferenceResourceSelectionVersion expected, Action fence, CancellationToken token)
    {
        var scope = new Scope(expected.WorkspaceId, expected.SessionId);
        CheckScope(access, scope, fence, token);
    }

    /// <summary>
    /// Captures a fresh scope from the access for a single lookup.
    /// </summary>
    internal static async Task<InferenceResourceDescriptor>
        RequireDescriptorAsync(IInferenceResourceAccess access, InferenceResourceReference reference,
            Action fence, CancellationToken token)
    {
        var scope = ReadScope(access, fence, token);
        return await RequireDescriptorAsync(access, reference, scope, fence, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Scope is checked before and after the lookup; the reference must belong to the scope's
    /// workspace and the descriptor is validated against it.
    /// </summary>
    private static async Task<InferenceResourceDescriptor>
        RequireDescriptorAsync(IInferenceResourceAccess access, InferenceResourceReference reference,
            Scope scope, Action fence, CancellationToken token)
    {
        CheckScope(access, scope, fence, token);
        ValidateReference(reference);
        if (reference.WorkspaceId != scope.WorkspaceId)
            throw InvalidScope();
        var descriptor = await access.GetAsync(reference, token).ConfigureAwait(false);
        Check(fence, token);
        CheckScope(access, scope, fence, token);
        return ValidateDescriptor(descriptor, reference, scope);
    }

    /// <summary>
    /// A null selection clears both the selected resources and the version.
    /// </summary>
    internal static LlmAgentContext Adopt(LlmAgentContext context,
        InferenceResourceSelection? selection) => context with
        {
            SelectedResources = selection?.SelectedResources ?? [],
            ResourceSelectionVersion = selection is null ? null
                : new(selection.WorkspaceId, selection.SessionId, selection.Revision)
        };

    /// <summary>
    /// An imported context is accepted only if its stored version matches the live workspace,
    /// session and revision and its selected list matches in order. Then every selected resource
    /// and every reference in any entry, continuation messages included, must still resolve to a
    /// descriptor.
    /// </summary>
    internal static async Task ValidateContextAsync(LlmAgentContext context,
        InferenceResourceSelection? selection, IInferenceResourceAccess? access,
        Action fence, CancellationToken token)
    {
        var scope = ReadScope(access, fence, token);
        ValidateSelection(selection, scope);
        // The null-forgiving selection is safe here because ValidateSelection has already thrown
        // on null.
        if (context.ResourceSelectionVersion is not { } version ||
            version.WorkspaceId != scope.WorkspaceId || version.SessionId != scope.SessionId ||
            version.Revision != selection!.Revision ||
            !context.SelectedResources.SequenceEqual(selection.SelectedResources))
            throw new ArgumentException(
                "The imported resource selection does not match the current caller-owned snapshot.",
                nameof(context));
        // A throwaway request lets References walk the entries; its model id is never sent
        // anywhere.
        var request = new LlmChatRequest
        {
            ModelId = "context",
            Messages = [.. context.Entries.Select(entry => entry.Message)]
        };
        // access cannot be null here because ReadScope threw on null above.
        foreach (var reference in context.SelectedResources.Concat(References(request, false)).Distinct())
            await RequireDescriptorAsync(access!, reference, scope, fence, token).ConfigureAwait(false);
        Check(fence, token);
    }

    /// <summary>
    /// Every session resource in the tool output must be in the current selection and resolvable;
    /// any error, including cancellation, leaves as a resource failure.
    /// </summary>
    internal static async Task AuthorizeToolOutputAsync(LlmToolOutput output,
        IInferenceResourceAccess access, Action fence, CancellationToken token)
    {
        try
        {
            var selection = await ReadSelectionAsync(access, fence, token).ConfigureAwait(false);
            var scope = new Scope(selection.WorkspaceId, selection.SessionId);
            ValidateToolSelection(output, selection);
            foreach (var part in output.Parts.OfType<LlmToolOutputSessionResource>())
                await RequireDescriptorAsync(access, part.Resource, scope, fence, token)
                    .ConfigureAwait(false);
            Check(fence, token);
        }
        catch (Exception error)
        {
            ExceptionDispatchInfo.Capture(AsResourceFailure(error, token)).Throw();
            // Unreachable; the line before always throws, and this satisfies the compiler.
            throw;
        }
    }

    /// <summary>
    /// Membership only; a selected resource need not be referenced by the output.
    /// </summary>
    private static void ValidateToolSelection(LlmToolOutput output,
        InferenceResourceSelection selection)
    {
        if (output.Parts.OfType<LlmToolOutputSessionResource>()
            .Any(part => !selection.SelectedResources.Contains(part.Resource)))
            throw new ArgumentException(
                "A registered tool artifact must already be selected in the caller-owned session.",
                nameof(output));
    }

    /// <summary>
    /// Searches aggregates recursively, so a wrapped resource failure anywhere in the tree counts.
    /// </summary>
    internal static bool IsResourceFailure(Exception error) =>
        error is InferenceResourceOperationException or InferenceResourceOperationCanceledException ||
        error is AggregateException aggregate &&
        aggregate.InnerExceptions.Any(IsResourceFailure);
    internal static bool IsCleanupFailure(Exception error) =>
        error is InferenceResourceOperationException { Failure.Phase: InferenceResourceOperationPhase.Cleanup }
            or InferenceResourceOperationCanceledException { Failure.Phase: InferenceResourceOperationPhase.Cleanup } ||
        error is AggregateException aggregate && aggregate.InnerExceptions.Any(IsCleanupFailure);
    /// <summary>
    /// Follows the InnerException chain while it stays a cleanup-phase failure. Example: X wrapping
    /// cleanup A wrapping cleanup B wrapping an IOException returns B.
    /// </summary>
    internal static Exception CleanupCause(Exception error)
    {
        while (error.InnerException is
               InferenceResourceOperationException { Failure.Phase: InferenceResourceOperationPhase.Cleanup }
               or InferenceResourceOperationCanceledException
               { Failure.Phase: InferenceResourceOperationPhase.Cleanup })
            error = error.InnerException;
        return error;
    }

    /// <summary>
    /// An existing cleanup failure is kept and only gains the owner; anything else is wrapped as a
    /// Cleanup-phase failure naming the optional reference.
    /// </summary>
    internal static Exception AsCleanupFailure(Exception cleanup,
        InferenceResourceReference? reference = null, object? refusedOwner = null)
    {
        if (IsCleanupFailure(cleanup))
        {
            if (refusedOwner is not null) RetainCleanupOwner(cleanup, refusedOwner);
            return cleanup;
        }
        var failure = new InferenceResourceOperationFailure(InferenceResourceOperationPhase.Cleanup,
            reference);
        Exception result = cleanup is OperationCanceledException canceled
            ? new InferenceResourceOperationCanceledException(failure, canceled.CancellationToken,
                cleanup)
            : new InferenceResourceOperationException(InferenceFailureCode.BackendUnavailable,
                "The owned resource could not be released.", failure, cleanup);
        if (refusedOwner is not null) RetainCleanupOwner(result, refusedOwner);
        return result;
    }

    /// <summary>
    /// For an aggregate, the first cleanup-phase inner exception receives the owner; any other
    /// exception is left unchanged.
    /// </summary>
    private static void RetainCleanupOwner(Exception failure, object owner)
    {
        switch (failure)
        {
            case InferenceResourceOperationException { Failure.Phase: InferenceResourceOperationPhase.Cleanup } operation:
                operation.RetainCleanupOwner(owner);
                break;
            case InferenceResourceOperationCanceledException { Failure.Phase: InferenceResourceOperationPhase.Cleanup } canceled:
                canceled.RetainCleanupOwner(owner);
                break;
            case AggregateException aggregate:
                RetainCleanupOwner(aggregate.InnerExceptions.First(IsCleanupFailure), owner);
                break;
        }
    }

    /// <summary>
    /// Labels an error as a Read-phase failure unless it already is a resource failure. A
    /// cancellation carries the supplied token, not the token of the exception.
    /// </summary>
    internal static Exception AsResourceFailure(Exception error, CancellationToken token)
    {
        if (IsResourceFailure(error)) return error;
        var failure = new InferenceResourceOperationFailure(InferenceResourceOperationPhase.Read);
        return error is OperationCanceledException
            ? new InferenceResourceOperationCanceledException(failure, token, error)
            : new InferenceResourceOperationException(InferenceFailureCode.BackendUnavailable,
                "The admitted resource operation failed.", failure, error);
    }

    /// <summary>
    /// Thrown when preparation and the disposal after it both failed; Original keeps the
    /// preparation error apart from the cleanup error.
    /// </summary>
    internal sealed class PreparationFailure(IEnumerable<Exception> errors, Exception? original = null)
        : AggregateException("The resource input operation and owned cleanup failed.", errors)
    {
        internal Exception? Original { get; } = original;
    }

    /// <summary>
    /// Record equality lets CheckScope compare workspace and session together.
    /// </summary>
    private sealed record Scope(string WorkspaceId, string SessionId);

    /// <summary>
    /// Forward-only, read-only wrapper that counts bytes delivered and runs the fence and the
    /// owner-token check before and after each read.
    /// </summary>
    internal sealed class CountingReadStream(Stream inner, Action fence, CancellationToken owner)
        : Stream
    {
        internal long BytesRead { get; private set; }
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Check(fence, owner);
            var result = inner.Read(buffer, offset, count);
            // checked makes an overflowing count throw OverflowException instead of wrapping.
            BytesRead = checked(BytesRead + result);
            Check(fence, owner);
            return result;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            Check(fence, owner);
            // The caller's token goes to the inner stream, while the checks around it use the
            // owner token.
            var result = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            BytesRead = checked(BytesRead + result);
            Check(fence, owner);
            return result;
        }

        /// <summary>
        /// The array overload goes through the memory overload, so counting and checks happen once
        /// per read.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count,
            CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// The completion event is held back until disposal and a final cancellation check have passed,
    /// so a consumer sees it only after the resources were released. The fence is a no-op on this
    /// path.
    /// </summary>
    internal static async IAsyncEnumerable<LlmStreamEvent> StreamInlineAsync(LlmChatRequest request,
        Action<LlmChatRequest> validate,
        Func<LlmChatRequest, CancellationToken,
            IAsyncEnumerable<LlmStreamEvent>> stream,
        [EnumeratorCancellation] CancellationToken token)
    {
        request = ClientTools.Snapshot(request);
        validate(request);
        LlmResourcePreparation? resources = null;
        IAsyncEnumerator<LlmStreamEvent>? source = null;
        Exception? failure = null;
        LlmChatCompletionEvent? completion = null;
        try
        {
            try
            {
                resources = await PrepareInlineAsync(request, static () => { },
                    token).ConfigureAwait(false);
                source = stream(resources.Request, token).GetAsyncEnumerator(token);
            }
            catch (Exception error)
            {
                // Kept so the cleanup code in finally can put it ahead of any disposal errors.
                failure = AsResourceFailure(error, token);
                ExceptionDispatchInfo.Capture(failure).Throw();
                throw;
            }
            while (true)
            {
                bool remaining;
                try { remaining = await source.MoveNextAsync().ConfigureAwait(false); }
                catch (Exception error)
                { failure = AsResourceFailure(error, token); ExceptionDispatchInfo.Capture(failure).Throw(); throw; }
                if (!remaining) break;
                // Withheld here and yielded only after cleanup succeeds.
                if (source.Current is LlmChatCompletionEvent terminal) { completion = terminal; continue; }
                yield return source.Current;
            }
        }
        finally
        {
            // The source stream is disposed before the preparation. A source disposal error
            // becomes a cleanup failure that retains the source; preparation errors are already
            // shaped by RetireAsync. With no cleanup errors, any pending exception propagates
            // unchanged.
            var cleanup = new List<Exception>();
            if (source is not null)
            {
                try { await source.DisposeAsync().ConfigureAwait(false); }
                catch (Exception error) { cleanup.Add(AsCleanupFailure(error, null, source)); }
            }
            if (resources is not null)
            {
                try { await resources.DisposeAsync().ConfigureAwait(false); }
                catch (Exception error) { cleanup.Add(error); }
            }
            if (cleanup.Count > 0)
            {
                // The operation's failure comes first, so a single cleanup error on a clean run is
                // rethrown alone while two or more errors become an aggregate.
                if (failure is not null) cleanup.Insert(0, failure);
                if (cleanup.Count == 1) ExceptionDispatchInfo.Capture(cleanup[0]).Throw();
                ExceptionDispatchInfo.Capture(new AggregateException(cleanup)).Throw();
            }
        }
        // Cancellation that arrives after cleanup still drops the completion and surfaces as a
        // resource failure.
        try { token.ThrowIfCancellationRequested(); }
        catch (OperationCanceledException error)
        { ExceptionDispatchInfo.Capture(AsResourceFailure(error, token)).Throw(); throw; }
        if (completion is not null) yield return completion;
    }

    /// <summary>
    /// Prepares a snapshot, projects the rewritten request, and always disposes the preparation. An
    /// operation failure and a cleanup failure together become one AggregateException; result is
    /// returned only when neither occurred.
    /// </summary>
    internal static async Task<T> ProjectInlineAsync<T>(LlmChatRequest request,
        Func<LlmChatRequest, T> project, Action fence, CancellationToken token,
        bool includeSelection = true)
    {
        LlmResourcePreparation? resources = null;
        Exception? failure = null;
        var result = default(T)!;
        try
        {
            resources = await PrepareInlineAsync(ClientTools.Snapshot(request), fence, token,
                includeSelection).ConfigureAwait(false);
            result = project(resources.Request);
            Check(fence, token);
        }
        catch (Exception error)
        {
            failure = AsResourceFailure(error, token);
        }
        try
        {
            if (resources is not null) await resources.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception cleanup)
        {
            failure = failure is null ? cleanup : new AggregateException(failure, cleanup);
        }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // A last check after disposal, so a fence or cancellation that trips during cleanup still
        // fails the call.
        Check(fence, token);
        return result;
    }

    /// <summary>
    /// On success the caller owns the returned instance and must dispose it. On failure the
    /// instance is disposed here and the error names the phase, the resource being handled and the
    /// bytes already read.
    /// </summary>
    internal static async Task<LlmResourcePreparation> PrepareInlineAsync(
        LlmChatRequest request, Action fence, CancellationToken token,
        bool includeSelection = true)
    {
        // Combines the fence with cancellation so it can be passed on as one action.
        Action guarded = () => Check(fence, token);
        ValidateArguments(request);
        var preparation = new LlmResourcePreparation(request);
        // phase, activeReference and activeStream track progress so the catch block can describe
        // where the failure happened.
        var phase = InferenceResourceOperationPhase.OpenRead;
        InferenceResourceReference? activeReference = null;
        CountingReadStream? activeStream = null;
        try
        {
            var access = request.Resources ?? throw new ArgumentException(
                "Inline resources require caller-owned access.", nameof(request));
            var selection = await ReadSelectionAsync(access, guarded, token)
                .ConfigureAwait(false);
            // With includeSelection off, nothing is appended, but tool-result session resources
            // must already be in the selection.
            if (includeSelection) request = AppendSelection(request, selection);
            else foreach (var part in request.Messages.SelectMany(message => ClientTools.Functions(message.ToolResults)))
                    ValidateToolSelection(part.Output, selection);
            // Pinned here so each OpenNamedAsync call compares against the scope of the selection
            // that was read.
            preparation._readScope = new Scope(selection.WorkspaceId, selection.SessionId);
            preparation.SelectionVersion = new(selection.WorkspaceId, selection.SessionId,
                selection.Revision);
            var attachments = new Dictionary<InferenceResourceReference, LlmAttachment>();
            // NamedReferences is distinct, so Add below never meets a duplicate key.
            foreach (var reference in NamedReferences(request))
            {
                activeReference = reference;
                phase = InferenceResourceOperationPhase.OpenRead;
                var opened = await preparation.OpenNamedAsync(access, reference, descriptor =>
                {
                    // A resource with no usable file name from lookup or handle is refused before
                    // it is read.
                    if (string.IsNullOrWhiteSpace(descriptor.FileName))
                        throw new NotSupportedException(
                            "The attachment destination requires an observed resource filename.");
                }, guarded, token).ConfigureAwait(false);
                activeStream = opened.Content;
                phase = InferenceResourceOperationPhase.Read;
                // The whole content is buffered, and VerifyRead then compares its length with the
                // descriptor.
                using var memory = new MemoryStream();
                await activeStream.CopyToAsync(memory, token).ConfigureAwait(false);
                preparation.VerifyRead(access, opened.Descriptor, activeStream,
                    guarded, token);
                // A content type starting with image/ in any case becomes an image; a missing one
                // becomes a document.
                attachments.Add(reference, new LlmAttachment
                {
                    Kind = opened.Descriptor.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
                        ? LlmBinaryKind.Image : LlmBinaryKind.Document,
                    FileName = opened.Descriptor.FileName,
                    MediaType = opened.Descriptor.ContentType,
                    Data = memory.ToArray()
                });
                // Cleared so a failure on the next resource does not report this stream's byte
                // count.
                activeStream = null;
            }
            // Resources is cleared so the rewritten request no longer carries the caller's access.
            // Only non-continuation messages are rewritten, the same set NamedReferences walked,
            // so every dictionary lookup finds its entry.
            preparation.Request = request with
            {
                Resources = null,
                Messages = [.. request.Messages.Select(message =>
                    message.ContinuationState is null ? message with
                    {
                        Attachments = [.. message.Attachments.Select(attachment =>
                            attachment is LlmResourceAttachment resource
                                ? attachments[resource.Resource]
                                : attachment)],
                        ToolResults = [.. message.ToolResults.Select(result =>
                            result is LlmToolResult inline ? inline with
                            {
                                Output = inline.Output with
                                {
                                    Parts = [.. inline.Output.Parts.Select(part =>
                                        part is LlmToolOutputSessionResource resource
                                            ? ToToolPart(attachments[resource.Resource])
                                            : part)]
                                }
                            } : result)]
                    } : message)]
            };
            guarded();
            return preparation;
        }
        catch (Exception error)
        {
            // Disposal runs after the error is shaped; if it also fails, both travel in a
            // PreparationFailure.
            var subject = AsInputFailure(error, phase, activeReference,
                activeStream?.BytesRead, token);
            try { await preparation.DisposeAsync().ConfigureAwait(false); }
            catch (Exception cleanup)
            { throw new PreparationFailure([subject, cleanup], subject); }
            ExceptionDispatchInfo.Capture(subject).Throw();
            throw;
        }
    }

    /// <summary>
    /// Converts a buffered attachment into a tool-output binary part, with the media type resolved
    /// from the attachment.
    /// </summary>
    private static LlmToolOutputBinary ToToolPart(LlmAttachment attachment) =>
        new(attachment.Kind, LlmAttachments.ResolveMediaType(attachment), attachment.Data,
            attachment.FileName);

    /// <summary>
    /// Like AsResourceFailure, but records the given phase, reference and bytes read, and keeps the
    /// token of the cancellation exception.
    /// </summary>
    internal static Exception AsInputFailure(Exception error, InferenceResourceOperationPhase phase,
        InferenceResourceReference? reference, long? bytesRead, CancellationToken token)
    {
        if (IsResourceFailure(error)) return error;
        var failure = new InferenceResourceOperationFailure(phase, reference, BytesTransferred: bytesRead);
        return error is OperationCanceledException canceled
            ? new InferenceResourceOperationCanceledException(failure, canceled.CancellationToken, error)
            : new InferenceResourceOperationException(InferenceFailureCode.BackendUnavailable,
                "The resource could not be supplied to the selected destination.", failure, error);
    }

    /// <summary>
    /// Selected resources not yet referenced by a non-continuation message are appended to the last
    /// user message that is not a continuation. Example: with messages [user u1, assistant, user
    /// u2], selection [R1,R2] and R1 already on u1, R2 is added to u2.
    /// </summary>
    internal static LlmChatRequest AppendSelection(LlmChatRequest request,
        InferenceResourceSelection selection)
    {
        var present = References(request).ToHashSet();
        var missing = selection.SelectedResources.Where(reference => !present.Contains(reference)).ToArray();
        if (missing.Length == 0) return request;
        var actualPrompt = -1;
        for (var index = request.Messages.Count - 1; index >= 0; index--)
        {
            var candidate = request.Messages[index];
            if (candidate?.Role == "user" && candidate.ContinuationState is null)
            {
                actualPrompt = index;
                break;
            }
        }
        if (actualPrompt < 0)
            throw new ArgumentException(
                "Selected resources require an actual supplied user prompt.",
                nameof(request));
        // Works on a copied array so the list in the incoming request is not changed.
        var messages = request.Messages.ToArray();
        messages[actualPrompt] = messages[actualPrompt] with
        {
            Attachments = [.. messages[actualPrompt].Attachments,
                .. missing.Select(reference => new LlmResourceAttachment(reference))]
        };
        return request with { Messages = messages };
    }

    /// <summary>
    /// Collects references from attachments and from session-resource parts of tool results; with
    /// actualOnly, continuation messages are skipped. Duplicates are kept.
    /// </summary>
    private static IEnumerable<InferenceResourceReference> References(LlmChatRequest request, bool actualOnly = true) =>
        request.Messages.Where(message => !actualOnly || message.ContinuationState is null).SelectMany(message =>
            message.Attachments.OfType<LlmResourceAttachment>().Select(part => part.Resource)
                .Concat(message.ToolResults.OfType<LlmToolResult>()
                    .SelectMany(result => result.Output.Parts).OfType<LlmToolOutputSessionResource>()
                    .Select(part => part.Resource)));

    /// <summary>
    /// Each property is read once with a check around it; a null or empty workspace or session
    /// throws.
    /// </summary>
    private static Scope ReadScope(IInferenceResourceAccess? access, Action fence, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(access);
        Check(fence, token);
        var workspace = access.WorkspaceId;
        Check(fence, token);
        var session = access.SessionId;
        Check(fence, token);
        ArgumentException.ThrowIfNullOrEmpty(workspace, nameof(workspace));
        ArgumentException.ThrowIfNullOrEmpty(session, nameof(session));
        return new Scope(workspace, session);
    }

    /// <summary>
    /// Re-reads the scope through ReadScope, so this also runs the fence and cancellation checks.
    /// </summary>
    private static void CheckScope(IInferenceResourceAccess access, Scope scope,
        Action fence, CancellationToken token)
    {
        var observed = ReadScope(access, fence, token);
        if (observed != scope) throw InvalidScope();
    }

    /// <summary>
    /// A fact contradicts only when both sides report it. Example: lookup Bytes 10 with handle null
    /// passes; with handle 12 it throws.
    /// </summary>
    private static void ValidateImmutableFacts(InferenceResourceDescriptor? lookup,
        InferenceResourceDescriptor handle)
    {
        if (lookup is { SessionId: { } sessionId } && handle.SessionId is { } actualSessionId &&
            sessionId != actualSessionId ||
            lookup is { FileName: { } fileName } && handle.FileName is { } actualFileName &&
            fileName != actualFileName ||
            lookup is { ContentType: { } contentType } && handle.ContentType is { } actualContentType &&
            contentType != actualContentType ||
            lookup is { Bytes: { } bytes } && handle.Bytes is { } actualBytes &&
            bytes != actualBytes)
            throw new InvalidOperationException(
                "The resource handle contradicts the observed immutable content metadata.");
    }

    private static void ValidateReference(InferenceResourceReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentException.ThrowIfNullOrEmpty(reference.WorkspaceId);
        ArgumentException.ThrowIfNullOrEmpty(reference.Id);
    }

    /// <summary>
    /// Revision must be non-negative, and every selected reference must be well formed, in the
    /// scope's workspace and listed once.
    /// </summary>
    private static void ValidateSelection(InferenceResourceSelection? selection, Scope scope)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.WorkspaceId != scope.WorkspaceId || selection.SessionId != scope.SessionId ||
            selection.Revision < 0) throw InvalidScope();
        ArgumentNullException.ThrowIfNull(selection.SelectedResources);
        var seen = new HashSet<InferenceResourceReference>();
        foreach (var reference in selection.SelectedResources)
        {
            ValidateReference(reference);
            if (reference.WorkspaceId != scope.WorkspaceId || !seen.Add(reference))
                throw InvalidScope();
        }
    }

    /// <summary>
    /// A descriptor may leave its session out, but a stated session must match; negative byte
    /// counts are rejected. Returns a copy holding a copied reference.
    /// </summary>
    private static InferenceResourceDescriptor ValidateDescriptor(
        InferenceResourceDescriptor? descriptor, InferenceResourceReference reference, Scope scope)
    {
        if (descriptor is null)
            throw new InvalidOperationException("The referenced committed content is unavailable.");
        if (descriptor.Reference != reference || reference.WorkspaceId != scope.WorkspaceId ||
            descriptor.SessionId is { } sessionId && sessionId != scope.SessionId ||
            descriptor.Bytes is < 0)
            throw InvalidScope();
        return new InferenceResourceDescriptor(LlmAttachments.CopyResource(descriptor.Reference),
            descriptor.SessionId, descriptor.FileName, descriptor.ContentType, descriptor.Bytes);
    }

    private static ArgumentException InvalidScope() =>
        new("The resource does not belong to the admitted workspace/session scope.");

    /// <summary>
    /// Cancellation is checked both before and after the fence, so a cancellation that arrives
    /// while the fence runs is still seen.
    /// </summary>
    internal static void Check(Action fence, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        fence();
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Idempotent: every call returns the same retirement task, including its failure, so a failed
    /// disposal is not retried here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_gate) return new ValueTask(_retirement ??= RetireAsync());
    }

    /// <summary>
    /// Tries to dispose every handle even after earlier failures. A handle whose disposal failed
    /// stays in _handles and is attached as the owner of its cleanup failure. The request's access
    /// is cleared either way; one error is rethrown alone and several become an aggregate.
    /// </summary>
    private async Task RetireAsync()
    {
        var errors = new List<Exception>();
        var retained = new List<(IInferenceResourceReadHandle Handle, InferenceResourceReference Reference)>();
        foreach (var opened in _handles)
        {
            try { await opened.Handle.DisposeAsync().ConfigureAwait(false); }
            catch (Exception error)
            {
                retained.Add(opened);
                errors.Add(AsCleanupFailure(error, opened.Reference, opened.Handle));
            }
        }
        _handles.Clear();
        _handles.AddRange(retained);
        if (_request is not null) _request = _request with { Resources = null };
        if (errors.Count > 0)
        {
            if (errors.Count == 1) ExceptionDispatchInfo.Capture(errors[0]).Throw();
            throw new AggregateException(errors);
        }
    }
}
