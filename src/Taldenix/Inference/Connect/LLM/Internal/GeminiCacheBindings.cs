/*
 * Tracks, for each connection id, the connection settings that cache operations run under, and
 * remembers cache receipts seen under those settings so later steps can detect changed settings,
 * deletions or uncertain results. A caller takes a sequence from BeginOperation, gets a Binding
 * from Select, captures an Admission, then narrows it with SelectReference or Admit, and reports
 * mutations through ChangedResource. Each method except BeginOperation runs under one lock. Most
 * methods re-validate through Check, which throws when the binding's epoch or settings moved since
 * capture. After Clear, Select and Check throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class GeminiCacheBindings
{
	/// <summary>
	/// Guards _bindings, _stopped and all mutable Binding and Observation state; Check re-enters it
	/// from already locked callers, which Lock permits.
	/// </summary>
	private readonly Lock _gate = new();
	private readonly Dictionary<string, Binding> _bindings = new(StringComparer.Ordinal);
	/// <summary>
	/// Shared by operation sequences and mutation stamps, so the two are comparable: a mutation
	/// stamped 8 is newer than an operation begun at 5.
	/// </summary>
	private long _sequence;
	private bool _stopped;

	internal long BeginOperation() => Interlocked.Increment(ref _sequence);

	internal Binding Select(string connectionId, LlmConnection frozen, long sequence)
	{
		using var _ = _gate.EnterScope();
		ObjectDisposedException.ThrowIf(_stopped, this);
		if (!_bindings.TryGetValue(connectionId, out var binding))
		{
			binding = new Binding(frozen);
			_bindings.Add(connectionId, binding);
		}
		// Settings differ: an older operation (sequence 4 against a binding already at 6) must not
		// roll back newer settings, so it throws. Otherwise the epoch and scope change, which
		// makes every earlier Admission fail Check.
		if (!SameSelection(binding.Connection, frozen))
		{
			if (sequence < binding.Sequence)
				throw Changed();
			binding.Connection = frozen;
			binding.Epoch++;
			binding.Scope = Guid.NewGuid().ToString("N");
			binding.NativeProject = null;
		}
		// The binding's sequence only rises, so later stale callers are still detected.
		binding.Sequence = Math.Max(sequence, binding.Sequence);
		// Drops expired references; ToArray avoids changing the dictionary while enumerating it.
		foreach (var reference in binding.Observed.Keys.Where(reference => reference.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow).ToArray())
			binding.Observed.Remove(reference);
		return binding;
	}

	internal Admission Capture(Binding binding, LlmConnection snapshot, long sequence)
	{
		using var _ = _gate.EnterScope();
		// Compares against the binding's current settings only; it does not check the stop flag or
		// the sequence.
		if (!SameSelection(binding.Connection, snapshot))
			throw Changed();
		return new Admission(this, binding, snapshot, binding.Epoch, binding.Scope, null, sequence);
	}

	internal void ObserveNativeProject(Admission admission, string project)
	{
		using var _ = _gate.EnterScope();
		Check(admission);
		// The first project recorded stays until the epoch changes; a different one afterwards
		// throws.
		if (admission.Binding.NativeProject is { } current && current != project)
			throw Changed();
		admission.Binding.NativeProject = project;
	}

	internal Admission SelectReference(Admission operation, LlmExplicitCacheReference reference, bool allowDeleted)
	{
		using var _ = _gate.EnterScope();
		Check(operation);
		if (reference.ExpiresAt is { } local && local <= DateTimeOffset.UtcNow)
			throw new LlmContextCacheUnavailableException(LlmContextCacheUnavailableReason.Expired, reference, null, null, null);
		operation.Binding.Observed.TryGetValue(reference, out var proof);
		// A proof from an earlier epoch, or one marked uncertain, counts as no local knowledge.
		if (proof is null || proof.Epoch != operation.Epoch || proof.Uncertain)
			proof = null;
		if (proof is { Deleted: true } && !allowDeleted)
			throw new LlmContextCacheUnavailableException(LlmContextCacheUnavailableReason.Missing, reference, null, null, null);
		return operation with { Reference = reference, Proof = proof, AllowDeleted = allowDeleted };
	}

	internal Admission Admit(Admission operation, LlmContextCache receipt, Action ownerFence, bool afterMutation = false)
	{
		using var _ = _gate.EnterScope();
		Check(operation);
		// The receipt must belong to this binding's scope, and its reference must carry the same
		// expiry as the receipt.
		if (receipt.Reference.ScopeId != operation.Scope || receipt.Reference.ExpiresAt != receipt.ExpiresAt)
			throw new InvalidOperationException("The observed cache receipt does not match the admitted scope.");
		// Rejects a receipt for a resource and model that were mutated after this operation began,
		// e.g. operation at 5, deletion stamped 8. Callers that report the mutation themselves
		// pass afterMutation to skip this.
		if (!afterMutation && operation.Binding.Observed.Values.Any(observed =>
			observed.Receipt.Reference.ResourceName == receipt.Reference.ResourceName &&
			observed.Receipt.Reference.ModelId == receipt.Reference.ModelId &&
			observed.MutationSequence > operation.Sequence))
			throw Changed();
		// A valid observation from this epoch is reused, so its recorded state is kept. In both
		// branches ownerFence runs under the lock before the result is returned.
		if (operation.Binding.Observed.TryGetValue(receipt.Reference, out var existing) &&
			existing.Epoch == operation.Epoch && !existing.Deleted && !existing.Uncertain)
		{
			ownerFence();
			return operation with { Reference = receipt.Reference, Proof = existing };
		}
		ownerFence();
		var observation = new Observation(receipt, operation.Epoch);
		operation.Binding.Observed[receipt.Reference] = observation;
		return operation with { Reference = receipt.Reference, Proof = observation };
	}

	internal Admission ChangedResource(Admission operation, bool deleted, bool uncertain, Action ownerFence)
	{
		using var _ = _gate.EnterScope();
		// When the outcome is uncertain, Check and the fence are skipped, so the uncertainty can
		// still be recorded. A stale epoch or changed settings then returns the admission
		// unchanged.
		if (!uncertain)
		{
			Check(operation);
			ownerFence();
		}
		if (operation.Epoch != operation.Binding.Epoch || !SameSelection(operation.Binding.Connection, operation.Connection))
			return operation;
		// Drawn from the shared counter, so Admit treats this mutation as newer than any operation
		// begun earlier.
		var sequence = Interlocked.Increment(ref _sequence);
		// Marks every observation of the same resource name and model, whatever its epoch or
		// scope.
		foreach (var observed in operation.Binding.Observed.Values.Where(observed =>
			observed.Receipt.Reference.ResourceName == operation.Reference.ResourceName &&
			observed.Receipt.Reference.ModelId == operation.Reference.ModelId))
		{
			observed.Deleted = deleted;
			observed.Uncertain = uncertain;
			observed.MutationSequence = sequence;
		}
		return operation with { Proof = null };
	}

	internal void Check(Admission admission)
	{
		using var _ = _gate.EnterScope();
		ObjectDisposedException.ThrowIf(_stopped, this);
		// Fails on a new epoch, changed settings, an uncertain proof, or a deleted proof that was
		// not explicitly allowed.
		if (admission.Epoch != admission.Binding.Epoch || !SameSelection(admission.Binding.Connection, admission.Connection) ||
			admission.Proof is { Uncertain: true } || admission.Proof is { Deleted: true } && !admission.AllowDeleted)
			throw Changed();
		if (admission.Reference?.ExpiresAt is { } local && local <= DateTimeOffset.UtcNow)
			throw new LlmContextCacheUnavailableException(LlmContextCacheUnavailableReason.Expired, admission.Reference, null, null, null);
	}

	internal void Clear()
	{
		using var _ = _gate.EnterScope();
		// Stopping is permanent; nothing resets the flag.
		_stopped = true;
		_bindings.Clear();
	}

	/// <summary>
	/// Dictionaries are equal when counts match and every key has an equal value; provider options
	/// use JSON deep equality.
	/// </summary>
	private static bool SameSelection(LlmConnection left, LlmConnection right) =>
		left.Version == right.Version && left.Transport == right.Transport && left.Endpoint == right.Endpoint &&
		left.Credential == right.Credential && left.Vertex == right.Vertex && left.ChatCompletions == right.ChatCompletions &&
		left.CacheCredentialEvidence == right.CacheCredentialEvidence &&
		SameOverrides(left.CapabilityOverrides, right.CapabilityOverrides) &&
		left.ModelCapabilityOverrides.Count == right.ModelCapabilityOverrides.Count &&
		left.ModelCapabilityOverrides.All(pair => right.ModelCapabilityOverrides.TryGetValue(pair.Key, out var other) && SameOverrides(pair.Value, other)) &&
		left.AdditionalHeaders.Count == right.AdditionalHeaders.Count &&
		left.AdditionalHeaders.All(pair => right.AdditionalHeaders.TryGetValue(pair.Key, out var other) && pair.Value == other) &&
		left.ProviderOptions.Count == right.ProviderOptions.Count &&
		left.ProviderOptions.All(pair => right.ProviderOptions.TryGetValue(pair.Key, out var other) && System.Text.Json.JsonElement.DeepEquals(pair.Value, other));

	/// <summary>
	/// Null equals only null. ReasoningLevels are nulled out for the record comparison and compared
	/// as sets on their own.
	/// </summary>
	private static bool SameOverrides(LlmCapabilityOverrides? left, LlmCapabilityOverrides? right) =>
		left is null || right is null
			? left is null && right is null
			: left with { ReasoningLevels = null } == right with { ReasoningLevels = null } &&
				(left.ReasoningLevels is null || right.ReasoningLevels is null
					? left.ReasoningLevels is null && right.ReasoningLevels is null
					: left.ReasoningLevels.SetEquals(right.ReasoningLevels));

	private static InvalidOperationException Changed() =>
		new("The selected cache binding changed during the admitted operation.");

	/// <summary>
	/// Mutable per-connection state. Epoch and Scope change together when the settings change.
	/// </summary>
	internal sealed class Binding(LlmConnection connection)
	{
		internal LlmConnection Connection { get; set; } = connection;
		internal long Sequence { get; set; }
		internal long Epoch { get; set; }
		internal string Scope { get; set; } = Guid.NewGuid().ToString("N");
		internal string? NativeProject { get; set; }
		internal Dictionary<LlmExplicitCacheReference, Observation> Observed { get; } = [];
	}

	/// <summary>
	/// One receipt seen under a given epoch; ChangedResource later flags it and stamps its
	/// MutationSequence.
	/// </summary>
	internal sealed class Observation(LlmContextCache receipt, long epoch)
	{
		internal LlmContextCache Receipt { get; } = receipt;
		internal long Epoch { get; } = epoch;
		internal bool Deleted { get; set; }
		internal bool Uncertain { get; set; }
		internal long MutationSequence { get; set; }
	}

	/// <summary>
	/// Immutable snapshot of a binding at capture time; later steps derive new copies with `with`.
	/// </summary>
	internal sealed record Admission(
		GeminiCacheBindings Owner,
		Binding Binding,
		LlmConnection Connection,
		long Epoch,
		string Scope,
		LlmExplicitCacheReference? Reference,
		long Sequence,
		Observation? Proof = null,
		bool AllowDeleted = false)
	{
		/// <summary>
		/// Besides the owner's checks, the connection passed in must match the captured one, and a
		/// given reference must equal the admitted one.
		/// </summary>
		internal void Check(LlmConnection connection, LlmExplicitCacheReference? reference = null)
		{
			Owner.Check(this);
			if (!SameSelection(Connection, connection) || reference is not null && Reference != reference)
				throw Changed();
		}
	}
}
