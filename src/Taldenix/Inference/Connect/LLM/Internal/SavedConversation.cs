using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>The single consumer copy of a connection's conversation for one model, whose estimator and estimate telemetry are shared by every consumer.</summary>
internal sealed class SavedConversation
{
  private readonly string _connectionId;
  private readonly LlmConnection _connection;
  private readonly ILlmContextEstimator _estimator;
  private readonly LearnedModelContext _learned;
  private readonly LlmAgentExecutionOptions _execution;
  private readonly string _framing;
  private readonly IInferenceResourceAccess? _resources;
  private readonly Func<string, LlmModel> _model;
  private readonly Lock _sync = new();
  private readonly Dictionary<string, long> _recordedAt = new(StringComparer.Ordinal);
  private LlmAgentContext _saved;
  private long? _reportedTokens;
  private long _reportedMark;
  private long _sequence;
  private long? _firstStepEstimate;
  private bool _resumedUnmeasured;

  internal SavedConversation(
      string connectionId,
      LlmConnection connection,
      ILlmContextEstimator estimator,
      LearnedModelContext learned,
      LlmAgentExecutionOptions execution,
      string framing,
      IInferenceResourceAccess? resources,
      Func<string, LlmModel> model,
      LlmAgentContext history)
  {
    _connectionId = connectionId;
    _connection = connection;
    _estimator = estimator;
    _learned = learned;
    _execution = execution;
    _framing = framing;
    _resources = resources;
    _model = model;
    _saved = history;
  }

  /// <summary>The saved conversation.</summary>
  internal LlmAgentContext Saved
  {
    get
    {
      lock (_sync)
      {
        return _saved;
      }
    }
  }

  /// <summary>Updates one saved entry under the entry id, whichever consumer wrote it.</summary>
  internal void Upsert(LlmAgentContextEntry entry)
  {
    lock (_sync)
    {
      // Entries are copied before being changed, so a reader that took Saved earlier keeps an
      // unchanged snapshot and never sees a partial edit.
      var entries = _saved.Entries.ToList();
      var existing = entries.FindIndex(existing => existing.Id == entry.Id);

      if (existing >= 0)
      {
        entries[existing] = entry;
      }
      else
      {
        entries.Add(entry);
      }

      // Revision is checked, so running past long.MaxValue throws instead of wrapping to a
      // negative value that would look older.
      _saved = _saved with { Entries = entries, Revision = checked(_saved.Revision + 1) };
      // Each write gets a new sequence mark, so an entry that was rewritten after the last
      // provider report counts as unmeasured again, even if it was first recorded before that
      // report.
      _recordedAt[entry.Id] = ++_sequence;
    }
  }

  /// <summary>Removes one saved entry.</summary>
  internal void Remove(string id)
  {
    lock (_sync)
    {
      _saved = _saved with
      {
        Entries = [.. _saved.Entries.Where(entry => entry.Id != id)],
        Revision = checked(_saved.Revision + 1),
      };
      _recordedAt.Remove(id);
    }
  }

  /// <summary>Installs a new saved conversation, replacing the saved history unless continuing from it, and clears the report baseline, returning its revision.</summary>
  internal long Install(LlmAgentContext opening, bool replaceHistory, bool resumedNatively)
  {
    lock (_sync)
    {
      if (replaceHistory)
      {
        // The revision grows from the current saved one, not from the opening's, so it never goes
        // back even when the opening carries an older revision.
        _saved = opening with { Revision = checked(_saved.Revision + 1) };
      }

      // After a native resume, no estimate is given until a provider report arrives. The local
      // count cannot see what the provider kept.
      _resumedUnmeasured = resumedNatively;
      _reportedTokens = null;
      // Clearing the marks while _reportedTokens is null means nothing is measured against the old
      // baseline. The next status falls back to a full local count.
      _recordedAt.Clear();
      _firstStepEstimate = null;
      return _saved.Revision;
    }
  }

  /// <summary>Records one provider report as the calibration baseline and, when the connection's first model call produced no report, as its limit observation.</summary>
  internal void ObserveReport(string modelId, int inputTokens, int? outputTokens)
  {
    lock (_sync)
    {
      // Input and output are summed as long. The reply becomes part of the next turn's context,
      // and the sum of two ints cannot overflow. With 1200 input and 300 output, the baseline is
      // 1500.
      _reportedTokens = (long)inputTokens + (outputTokens ?? 0);
      // Entries with a mark above this were written after the report, so they are counted locally
      // on top of the baseline.
      _reportedMark = _sequence;
      _resumedUnmeasured = false;

      // The first-step estimate is a full local count taken when no report existed. Pairing it
      // once with the real input count gives the learner one calibration sample. It is then
      // cleared, so later reports never reuse it.
      if (_firstStepEstimate is { } estimate
          && Limits(modelId) is { } limits)
      {
        _learned.ObserveReport(_connectionId, modelId, estimate, inputTokens, limits.UsableWindow);
      }

      _firstStepEstimate = null;
    }
  }

  /// <summary>Reads the status of the saved conversation as the connection's copy counts it, resolving resources under the estimator's alias rules and calibrating both figures.</summary>
  internal async Task<LlmAgentContextStatus> StatusAsync(
      string modelId,
      LlmChatMessage? input,
      bool observe,
      CancellationToken cancellationToken)
  {
    LlmAgentContext context;
    long? reportedTokens;
    bool resumedUnmeasured;
    LlmChatMessage[] unmeasured;

    // The snapshot is taken under the lock, and the slow resolve and estimate calls run outside
    // it, so writers are not blocked.
    lock (_sync)
    {
      context = _saved;
      reportedTokens = _reportedTokens;
      resumedUnmeasured = _resumedUnmeasured;
      unmeasured = context.Entries
          .Where(entry => _recordedAt.TryGetValue(entry.Id, out var mark) && mark > _reportedMark)
          .Select(entry => entry.Message)
          .ToArray();
    }

    var added = input is null ? Array.Empty<LlmChatMessage>() : new[] { input };
    var resources = await ResolveAsync(context, added, cancellationToken).ConfigureAwait(false);
    ContextEstimate? estimate;

    // A natively resumed conversation with no report yet has no trustworthy count, so the estimate
    // is reported as absent rather than guessed.
    if (resumedUnmeasured && reportedTokens is null)
    {
      estimate = null;
    }
    else if (reportedTokens is { } reported)
    {
      // Only the correction-scaled local count of the unmeasured entries and the new input is
      // added to the reported figure. With a baseline of 1500 and a corrected delta of 80, the
      // estimate is 1580.
      LlmChatMessage[] pending = [.. unmeasured, .. added];
      var delta = await LocalAsync(
          modelId,
          instructions: null,
          pending,
          resources,
          cancellationToken).ConfigureAwait(false);
      // Partial is true when nothing is pending, meaning the figure is the bare report with no
      // local part added.
      estimate = new ContextEstimate(reported + Correct(modelId, delta), IncludesProviderReport: true, EntirelyReported: pending.Length == 0);
    }
    else
    {
      var framing = _framing;
      var full = await LocalAsync(
          modelId,
          framing,
          [.. context.Entries.Select(entry => entry.Message), .. added],
          resources,
          cancellationToken).ConfigureAwait(false);

      // Only observing callers store this count. It is kept for ObserveReport to pair with the
      // next provider report.
      if (observe)
      {
        lock (_sync)
        {
          _firstStepEstimate = full;
        }
      }

      estimate = new ContextEstimate(Correct(modelId, full), IncludesProviderReport: false, EntirelyReported: false);
    }

    var model = _model(modelId);
    var policy = ManagedAgentPolicy.Normalize(_execution, model).ContextPolicy;
    return ManagedAgentPolicy.Status(
        modelId,
        context.Revision,
        estimate,
        policy,
        model,
        _learned.Limit(_connectionId, _connection, modelId));
  }

  /// <summary>A candidate's count with the safety margin applied, for compaction planning and the pre-request gate.</summary>
  internal async ValueTask<long> MeasureAsync(
      LlmAgentContext context,
      string modelId,
      IReadOnlyList<LlmChatMessage> added,
      CancellationToken cancellationToken)
  {
    var local = await EstimateAsync(context, modelId, added, cancellationToken).ConfigureAwait(false);
    // The corrected estimate gets the policy margin before use, so planning and the gate are more
    // cautious than the status figure.
    return ManagedAgentPolicy.WithMargin(new ContextEstimate(Correct(modelId, local), false, false)).Tokens;
  }

  /// <summary>Estimates a transcript as the shared estimator counts it, resolving resources so uploaded documents contribute their content size rather than their reference length.</summary>
  internal async ValueTask<long> EstimateAsync(
      LlmAgentContext context,
      string modelId,
      IReadOnlyList<LlmChatMessage> added,
      CancellationToken cancellationToken)
  {
    var resources = await ResolveAsync(context, added, cancellationToken).ConfigureAwait(false);
    var framing = _framing;
    var all = new List<LlmChatMessage>();
    all.AddRange(context.Entries.Select(entry => entry.Message));
    all.AddRange(added);
    return await LocalAsync(modelId, framing, all.ToArray(), resources, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Estimates free text under the connection's aliases so truncation planning counts raw output the way the conversation does.</summary>
  internal async ValueTask<long?> EstimateTextAsync(string modelId, string text, CancellationToken cancellationToken)
  {
    var local = await LocalAsync(
        modelId,
        instructions: null,
        [new LlmChatMessage("user", text)],
        ResourceSizes.None,
        cancellationToken).ConfigureAwait(false);
    return _learned.CorrectText(_connectionId, modelId, local);
  }

  /// <summary>The document limits of a model under the connection's declared ceiling and local policy.</summary>
  internal CompactionLimits Limits(string modelId)
  {
    var model = _model(modelId);
    var ceiling = _learned.Limit(_connectionId, _connection, modelId);
    return CompactionLimits.For(
        model.MaxContextTokens,
        ceiling,
        model.MaxOutputTokens,
        ManagedAgentPolicy.Normalize(_execution, model).ContextPolicy);
  }

  /// <summary>The connection's three window sources for a model: its declared length, its learned ceiling, and the local policy cap.</summary>
  internal (long? Declared, long? Learned, long? LocalCap) WindowSources(string modelId)
  {
    var model = _model(modelId);
    return (
        model.MaxContextTokens,
        _learned.Limit(_connectionId, _connection, modelId),
        ManagedAgentPolicy.Normalize(_execution, model).ContextPolicy.MaxContextTokens);
  }

  private long Correct(string modelId, long local) => _learned.Correct(_connectionId, modelId, local);

  private async ValueTask<long> LocalAsync(
      string modelId,
      string? instructions,
      LlmChatMessage[] messages,
      IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources,
      CancellationToken cancellationToken)
  {
    // An empty request costs nothing, so the estimator is not called. A null estimate also counts
    // as zero.
    if (messages.Length == 0 && string.IsNullOrWhiteSpace(instructions))
    {
      return 0;
    }

    var request = new LlmChatRequest
    {
      ModelId = modelId,
      Instructions = instructions,
      Messages = messages,
    };
    var estimate = await _estimator.EstimateAsync(_connection, request, resources, cancellationToken).ConfigureAwait(false);
    return estimate?.Tokens ?? 0;
  }

  /// <summary>Resolves every resource a transcript references to its real content size, stubs where no resolver is installed.</summary>
  private async Task<IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor>> ResolveAsync(
      LlmAgentContext context,
      IReadOnlyList<LlmChatMessage> added,
      CancellationToken cancellationToken)
  {
    var references = context.Entries.Select(entry => entry.Message).SelectMany(ResourceSizes.References)
        .Concat(context.SelectedResources)
        .Concat(added.SelectMany(ResourceSizes.References))
        .ToArray();
    // With no resource access, or no references at all, the stub sizes are used and no resolve
    // call is made.
    return _resources is not null && references.Length != 0
        ? await ResourceSizes.ResolveAsync(_resources, references, cancellationToken).ConfigureAwait(false)
        : ResourceSizes.None;
  }
}
