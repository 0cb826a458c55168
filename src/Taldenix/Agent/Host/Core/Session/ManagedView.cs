namespace Taldenix.Agent.Host.Core.Session;


using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common;

/// <summary>A volatile, lock-free cell holding the current snapshot of an SDK view.</summary>
/// <typeparam name="T">View type.</typeparam>
internal sealed class ManagedView<T> where T : class
{
  /// <summary>
  /// Reads and writes go only through Volatile, so a reader never sees a snapshot before the writes
  /// that built it.
  /// </summary>
  private T current;

  /// <summary>Create the cell, optionally already showing a value.</summary>
  /// <param name="initial">Initial value.</param>
  public ManagedView(T initial)
  {
    this.current = initial;
  }

  /// <summary>Return the current snapshot, acquire-ordered against snapshot publication.</summary>
  public T Current => Volatile.Read(ref this.current);

  /// <summary>Publish a freshly built snapshot, release-ordered against readers.</summary>
  /// <param name="snapshot">New snapshot.</param>
  internal void SetCurrent(T snapshot) => Volatile.Write(ref this.current, snapshot);
}

/// <summary>Observable change produced by a committed view operation.</summary>
/// <typeparam name="T">View type.</typeparam>
/// <param name="Changed">Visible views, paired with whether each is new.</param>
/// <param name="Removed">Views removed since the previous snapshot.</param>
internal sealed record ViewChanges<T>(List<(T View, bool Created)> Changed, List<T> Removed)
{
  /// <summary>Send the removed views, then the changed views, to a change feed.</summary>
  /// <typeparam name="TEvent">Feed event type.</typeparam>
  /// <param name="feed">Target change feed.</param>
  /// <param name="change">Builds one feed event from its change kind and view.</param>
  public void Send<TEvent>(ChangeFeed<TEvent> feed, Func<RosterChangeKind, T, TEvent> change)
  {
    // Removals go out before additions and updates, so a feed consumer sees a view leave before a
    // replacement is added.
    foreach (T view in Removed)
      feed.SendAsync(change(RosterChangeKind.Removed, view), null);
    foreach ((T view, bool created) in Changed)
      feed.SendAsync(change(created ? RosterChangeKind.Added : RosterChangeKind.Updated, view), null);
  }
}

/// <summary>Inference payload codec helpers for stored sessions.</summary>
internal static class SessionPayloads
{
  /// <summary>Encode one provider context as a settled payload.</summary>
  /// <param name="codec">Internal payload codec.</param>
  /// <param name="context">Live provider context.</param>
  /// <returns>Internal encoded snapshot, never a facade object.</returns>
  internal static Taldenix.Agent.Host.Core.Inference.InferencePayload Settled(
    this Taldenix.Agent.Host.Inference.Contracts.IInferencePayloadCodec codec, Taldenix.Inference.Connect.LLM.LlmAgentContext context)
  {
    System.ArgumentNullException.ThrowIfNull(context);
    // Going through a conversation restore and capture normalizes the live context before
    // encoding, so the stored payload never holds the caller's object.
    var conversation = new Taldenix.Agent.Host.Core.Agent.AgentConversation();
    conversation.Restore(context);
    return codec.EncodeSettledContext(conversation.Capture());
  }

  /// <summary>Decode one protected snapshot for a provider operation.</summary>
  /// <param name="codec">Internal payload codec.</param>
  /// <param name="payload">Protected snapshot.</param>
  /// <returns>Decoded provider context.</returns>
  internal static Taldenix.Inference.Connect.LLM.LlmAgentContext Context(
    this Taldenix.Agent.Host.Inference.Contracts.IInferencePayloadCodec codec, Taldenix.Agent.Host.Core.Inference.InferencePayload payload)
  {
    // The decoded context is passed through the same restore and capture round trip used when
    // encoding, so callers receive a fresh context in the same normalized form.
    var conversation = new Taldenix.Agent.Host.Core.Agent.AgentConversation();
    conversation.Restore(codec.DecodeContext(payload));
    return conversation.Capture();
  }

  /// <summary>Encode one generated assistant response for persistence.</summary>
  /// <param name="codec">Internal payload codec.</param>
  /// <param name="message">Generated message from one model publication.</param>
  /// <returns>Settled internal encoded response.</returns>
  internal static Taldenix.Agent.Host.Core.Inference.InferencePayload SettledResponse(
    this Taldenix.Agent.Host.Inference.Contracts.IInferencePayloadCodec codec, Taldenix.Inference.Connect.LLM.LlmChatMessage message)
  {
    System.ArgumentNullException.ThrowIfNull(message);
    // Only assistant messages count as model responses; the role is compared ordinally, so
    // "Assistant" is rejected.
    if (!string.Equals(message.Role, "assistant", StringComparison.Ordinal))
      throw new ArgumentException("A model response must be an assistant message.", nameof(message));
    return codec.EncodeSettledMessage(message);
  }

  /// <summary>Project one internal response to its public audit shape.</summary>
  /// <param name="codec">Internal payload codec.</param>
  /// <param name="response">Internal stored response.</param>
  /// <returns>Public immutable item.</returns>
  internal static Taldenix.Agent.Sdk.StoredModelResponse ToSdk(
    this Taldenix.Agent.Host.Inference.Contracts.IInferencePayloadCodec codec, StoredResponse response)
    => new(response.Id, response.Owner, response.Execution,
      Taldenix.Agent.Host.Core.Inference.InferenceMirror.ToSdk(codec.DecodeMessage(response.Message)));

  /// <summary>Project one internal page to the immutable public page.</summary>
  /// <param name="codec">Internal payload codec.</param>
  /// <param name="transcript">Internal stored page.</param>
  /// <returns>Public immutable page.</returns>
  internal static Taldenix.Agent.Sdk.TranscriptResult ToSdk(
    this Taldenix.Agent.Host.Inference.Contracts.IInferencePayloadCodec codec, StoredTranscript transcript)
    => new(transcript.Entries.Select(entry =>
    {
      var value = new Taldenix.Agent.Sdk.TranscriptEntry(
        entry.Id, entry.Sequence, entry.Role, entry.Text, entry.Response is { } response ? codec.ToSdk(response) : null,
        entry.ToolResults, entry.ForkPoint)
      {
        Provenance = entry.Provenance,
        // Previews are copied into a new array, so the public entry does not share the stored
        // collection.
        Previews = [.. entry.Previews.Select(ChatMessage.PreviewMetadataOf)],
        ActivityTitle = entry.ActivityTitle,
        ActivityText = entry.ActivityText,
      };
      return value;
    }).ToArray().AsReadOnly(), transcript.NextCursor);

  /// <summary>Project one internal context to its public audit shape.</summary>
  /// <param name="codec">Internal payload codec.</param>
  /// <param name="context">Internal stored context.</param>
  /// <returns>Public immutable snapshot.</returns>
  internal static Taldenix.Agent.Sdk.ModelContextSnapshot ToSdk(
    this Taldenix.Agent.Host.Inference.Contracts.IInferencePayloadCodec codec, StoredModelContext context)
    => new(context.Execution, context.Context is { } value
      ? Taldenix.Agent.Host.Core.Inference.InferenceMirror.ToSdk(codec.Context(value))
      : null, context.Provenance);

  /// <summary>Pin omitted attachment envelopes to the payload codec that will encode them.</summary>
  /// <param name="codec">Internal payload codec.</param>
  /// <returns>Pure omission policy for explicitly released attachments.</returns>
  internal static AttachmentOmission Omission(
    this Taldenix.Agent.Host.Inference.Contracts.IInferencePayloadCodec codec)
    => released =>
    {
      ArgumentNullException.ThrowIfNull(released);
      // Sorting by index then requiring index == position means the indexes must be exactly
      // 0..n-1: no gaps or duplicates, so indexes 0, 2 or 0, 0, 1 are rejected, while an empty set
      // passes.
      ReleasedAttachment[] attachments = released.OrderBy(attachment => attachment.Index).ToArray();
      for (int position = 0; position < attachments.Length; position++)
        if (attachments[position].Index != position)
          throw new InvalidDataException("Released attachments must hold every position of the input's attachments.");
      // The attachments are run through an encode and decode with empty data so the omitted
      // envelopes come out in the exact shape this codec produces, which is then encoded as the
      // omission.
      var omitted = codec.DecodeMessage(
        codec.EncodeSettledMessage(new Taldenix.Inference.Connect.LLM.LlmChatMessage("user", string.Empty)
      {
        Attachments = [.. attachments.Select(attachment => new Taldenix.Inference.Common.LLM.LlmAttachment
        {
          Kind = Taldenix.Agent.Host.Core.Inference.InferenceMirror.ToLibrary(attachment.Kind),
          FileName = attachment.FileName, Data = ReadOnlyMemory<byte>.Empty
        })]
      })).OmittedAttachments;
      return codec.EncodeOmittedAttachments(omitted);
    };
}

/// <summary>Exact Execution snapshot, provider binding, and native resume position required to move an
/// established SDK-owned Session ID to one new provider.</summary>
/// <param name="Restoration">Explicit resume model.</param>
/// <param name="Configuration">Frozen provider thread identity. Null means None.</param>
/// <param name="Resume">Native resume position for NativeResume. Null for all other models.</param>
internal sealed record SessionProviderHandoff(
  SessionProviderRestoration Restoration,
  ExecutionContextConfiguration? Configuration,
  NativeContextHandle? Resume)
{
  /// <summary>Validate the live selection against the exact acknowledged durable state and select the one
  /// resume model available to the destination process.</summary>
  /// <param name="context">Bound Chat Execution Context.</param>
  /// <param name="capabilities">Self-reported live provider capabilities.</param>
  /// <param name="sessionId">SDK-owned Session ID.</param>
  /// <param name="threadId">Live provider thread.</param>
  /// <returns>Opaque handoff ready for a private provider-to-provider resume.</returns>
  internal static SessionProviderHandoff For(
    StoredExecutionContext context,
    Taldenix.Inference.Connect.LLM.LlmAgentCapabilities capabilities,
    string sessionId,
    string threadId)
  {
    ArgumentNullException.ThrowIfNull(context);
    ArgumentNullException.ThrowIfNull(capabilities);
    ExecutionContextConfiguration configuration = context.Configuration;
    // The live provider must still be the exact session, thread and ownership that was
    // acknowledged durably; any drift means the stored state describes a different binding, so no
    // resume model is chosen.
    if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(threadId) ||
        configuration.LlmSessionId != sessionId || configuration.LlmThreadId != threadId ||
        configuration.Ownership != Taldenix.Agent.Host.Core.Agent.ConnectionAbilities.OwnershipOf(capabilities))
      throw new InvalidOperationException("The live provider does not match its acknowledged execution context.");
    // Host-owned providers resume only from host history, never natively, so they need an
    // acknowledged portable context and a provider that can capture context.
    if (configuration.Ownership == LlmAgentOwnership.Host)
    {
      if (capabilities.SupportsContextCapture == Taldenix.Inference.Common.InferenceSupport.Unsupported ||
          context.CurrentPortableContext is null)
        throw new NotSupportedException("The managed provider has no acknowledged complete context for handoff.");
      return new(SessionProviderRestoration.HostHistory, configuration, null);
    }
    if (capabilities.SupportsNativeResume != Taldenix.Inference.Common.InferenceSupport.Unsupported)
    {
      // A stored native handle wins. With neither a handle nor a checkpoint, a handle is built
      // from the live session and thread; a checkpoint without a handle yields no native position,
      // and selection falls through to the opening-context route.
      NativeContextHandle? resume = context.NativeHandle ?? (context.NativeCheckpoint is null
        ? new NativeContextHandle(sessionId, threadId, null)
        : null);
      if (resume is not null)
      {
        // A stored handle can name a different binding than the one just validated, so it is
        // rejected rather than resumed against the wrong thread.
        if (resume.SessionId != sessionId || resume.ThreadId != threadId)
          throw new InvalidOperationException("The native resume position belongs to a different provider binding.");
        return new(SessionProviderRestoration.NativeResume, configuration, resume);
      }
    }
    // Recreating from an opening context needs capture, explicit import support and a stored
    // portable context; missing any one leaves no way to resume.
    if (capabilities.SupportsContextCapture != Taldenix.Inference.Common.InferenceSupport.Unsupported &&
        capabilities.ContextImport == Taldenix.Inference.Connect.LLM.LlmAgentContextImport.OpeningContext &&
        context.CurrentPortableContext is not null)
      return new(SessionProviderRestoration.OpeningContext, configuration, null);
    throw new NotSupportedException("The bound provider cannot resume or recreate its exported context. Retry handoff after changing the binding.");
  }

  /// <summary>No provider binding restoration.</summary>
  internal static SessionProviderHandoff None { get; }
    = new(SessionProviderRestoration.None, null, null);

  /// <summary>Reject incomplete or internally contradictory provider binding selections.</summary>
  internal void RequireIdentity()
  {
    // Outside None, the binding must be complete and HostHistory must coincide exactly with host
    // ownership; None must carry no configuration or resume position, which keeps the shared None
    // instance the only empty form.
    if (!Enum.IsDefined(Restoration) || (Restoration != SessionProviderRestoration.None
      && (Configuration is null || !Configuration.Ownership.IsKnown ||
        string.IsNullOrWhiteSpace(Configuration.LlmSessionId) || string.IsNullOrWhiteSpace(Configuration.LlmThreadId) ||
        ((Restoration == SessionProviderRestoration.HostHistory) !=
          (Configuration.Ownership == LlmAgentOwnership.Host)))) ||
      (Restoration == SessionProviderRestoration.None && (Configuration is not null || Resume is not null)))
      throw new InvalidOperationException("Provider handoff has no valid binding identity.");
    if (Restoration == SessionProviderRestoration.NativeResume)
    {
      // Configuration is known non-null here because the check above rejects any non-None
      // restoration without one.
      if (Resume is not { } resume || resume.SessionId != Configuration!.LlmSessionId ||
          resume.ThreadId != Configuration.LlmThreadId)
        throw new InvalidOperationException("Provider handoff has no matching native resume position.");
    }
    else if (Resume is not null)
      throw new InvalidOperationException("Only native resume handoff can carry a resume position.");
  }
}
