/*
 * Holds the state of one unit of session work against MemorySessionStore, sending every call with
 * this transaction's id. Rows read from the store become tracked objects keyed by type and key
 * columns. For each key, the last DTO known to the store, or already queued for it, is kept as a
 * baseline. Callers edit tracked objects or call Insert/Update/Delete. Changes diffs every tracked
 * row against its baseline and adds the explicitly queued context writes, commits and preview
 * releases. WriteAsync drains all of that into one store call.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

internal sealed class SessionTransaction(MemorySessionStore store, Guid id)
{
  /// <summary>
  /// Live row objects. The key string is the row's key column values joined with '/'.
  /// </summary>
  private readonly Dictionary<(Type Type, string Key), object> rows = [];
  /// <summary>
  /// Baseline DTO per tracked key, against which edits are detected.
  /// </summary>
  private readonly Dictionary<(Type Type, string Key), TranscriptRowDto> written = [];
  private readonly List<RowChange> changes = [];
  private readonly List<ContextWriteDto> contexts = [];
  private readonly List<ContextCommitDto> commits = [];
  private readonly HashSet<Guid> releasedPreviews = [];
  /// <summary>
  /// Read names already performed, used via FirstRead to avoid repeating a read.
  /// </summary>
  private readonly HashSet<string> reads = [];
  /// <summary>
  /// Key property list per row type, taken from SessionRowKeys.Rules in declared order.
  /// </summary>
  private static readonly Dictionary<Type, PropertyInfo[]> Keys = SessionRowKeys.Rules.ToDictionary(
    rule => rule.Row,
    rule => rule.Key.Select(name => rule.Row.GetProperty(name)!).ToArray());

  internal Guid Id => id;
  internal Dictionary<Guid, ContextChainDto> Chains { get; } = [];

  internal Task<TResult> CallAsync<TArgs, TResult>(string operation, TArgs arguments, CancellationToken token)
    => store.SendAsync<TArgs, TResult>(operation, arguments, id, token);
  internal async Task ReadAsync<TArgs>(string family, TArgs arguments, CancellationToken token) where TArgs : notnull
  {
    var rowSet = await CallAsync<TArgs, SessionRowSet>("sessions.read." + family, arguments, token).ConfigureAwait(false);
    Keep(rowSet.Rows);
  }

  internal async Task<ForkSourceRows> ReadForkSourceAsync(ForkSourceReadArguments arguments, CancellationToken token)
  {
    var result = await CallAsync<ForkSourceReadArguments, ForkSourceRows>("sessions.read.forkSource", arguments, token).ConfigureAwait(false);
    Keep(result.Rows);
    foreach (var chain in result.Contexts)
      Chains[chain.Delta.Id] = chain;
    return result;
  }

  /// <summary>
  /// Already-tracked keys are skipped, so a later read never overwrites rows edited in this
  /// transaction. The baseline is a round trip through ToDto rather than the incoming DTO. That way
  /// an untouched row compares equal even though list columns and time offsets do not survive
  /// copying.
  /// </summary>
  internal void Keep(IEnumerable<TranscriptRowDto> read)
  {
    var turns = new List<WorkerTurnRow>();
    foreach (var dto in read)
    {
      if (!SessionRowWire.HasRow(dto))
        continue;
      var row = SessionRowWire.FromDto(dto);
      var key = KeyOf(row);
      if (rows.ContainsKey(key))
        continue;
      rows[key] = row;
      written[key] = SessionRowWire.ToDto(row);
      if (row is WorkerTurnRow turn)
        turns.Add(turn);
    }
    // Turns are attached after all rows are loaded, so a parent arriving later in the same batch
    // is still found. Duplicates by ResponseId are ignored and the list is kept ordered by Number.
    foreach (var turn in turns)
    {
      var parent = Get<SessionRow>(turn.WorkerId);
      if (parent is not null && parent.Turns.All(existing => existing.ResponseId != turn.ResponseId))
      {
        parent.Turns.Add(turn);
        parent.Turns.Sort((left, right) => left.Number.CompareTo(right.Number));
      }
    }
  }

  internal bool FirstRead(string read) => reads.Add(read);
  /// <summary>
  /// The key must be formatted as KeyOf formats it, e.g. (id, 3) gives "id/3". The type must be the
  /// row's exact runtime type, not a base type.
  /// </summary>
  internal T? Get<T>(params object[] key) where T : class
    => rows.GetValueOrDefault((typeof(T), string.Join('/', key.Select(value => value.ToString()))!)) as T;
  internal IEnumerable<T> All<T>() where T : class => rows.Values.OfType<T>();
  internal void Insert(object row)
  {
    var key = KeyOf(row);
    rows[key] = row;
    Append(RowChangeKind.Insert, key, SessionRowWire.ToDto(row));
  }

  /// <summary>
  /// Writing back a row whose columns equal the baseline records nothing.
  /// </summary>
  internal void Update(object row)
  {
    var key = KeyOf(row);
    var dto = SessionRowWire.ToDto(row);
    if (written.TryGetValue(key, out var original) && SameColumns(original, dto))
      return;
    rows[key] = row;
    Append(RowChangeKind.Update, key, dto);
  }

  /// <summary>
  /// The row leaves tracking, so the later diff in Changes does not re-emit it as an update.
  /// </summary>
  internal void Delete(object row)
  {
    var key = KeyOf(row);
    rows.Remove(key);
    written.Remove(key);
    changes.Add(new(RowChangeKind.Delete, SessionRowWire.ToDto(row)));
  }
  /// <summary>
  /// Stops tracking a row without recording any change.
  /// </summary>
  internal void Untrack<T>(params object[] key) where T : class
  {
    var typed = (typeof(T), string.Join('/', key.Select(value => value.ToString())));
    rows.Remove(typed);
    written.Remove(typed);
  }

  /// <summary>
  /// Queues a change directly, bypassing tracking and baselines.
  /// </summary>
  internal void Write(RowChangeKind kind, TranscriptRowDto row) => changes.Add(new(kind, row));
  internal void WriteContext(Guid placeholder, Guid? parentDeltaId, ContextSplitDto split)
    => contexts.Add(new(placeholder, parentDeltaId, split));
  internal void Commit(ContextCommitDto commit) => commits.Add(commit);
  internal void ReleasePreviews(IEnumerable<Guid> previews) => releasedPreviews.UnionWith(previews);
  /// <summary>
  /// Each differing tracked row is appended once and its baseline moved, so a second call adds
  /// nothing new. It still returns changes queued earlier, because nothing is cleared here.
  /// </summary>
  internal SessionChanges Changes()
  {
    foreach (var (rowKey, row) in rows)
    {
      var dto = SessionRowWire.ToDto(row);
      if (!written.TryGetValue(rowKey, out var original) || !SameColumns(original, dto))
        Append(RowChangeKind.Update, rowKey, dto);
    }
    return new([.. contexts], [.. commits], [.. changes], [.. releasedPreviews]);
  }

  /// <summary>
  /// Same test as Changes, without appending or moving baselines.
  /// </summary>
  internal bool Changed => contexts.Count != 0 || commits.Count != 0 || changes.Count != 0 || releasedPreviews.Count != 0
    || rows.Any(pair => !written.TryGetValue(pair.Key, out var original) || !SameColumns(original, SessionRowWire.ToDto(pair.Value)));

  internal Task<SessionWriteResult> WriteAsync(
    string method,
    IReadOnlyList<Guid> queueOwners,
    CancellationToken token,
    Guid? forkSessionId = null)
    => CallAsync<SessionWriteArguments, SessionWriteResult>(
      "sessions." + method,
      new(TakeChanges(), queueOwners, forkSessionId),
      token);

  /// <summary>
  /// Queues are emptied but tracked rows and baselines stay. Later edits therefore diff against
  /// what was just taken.
  /// </summary>
  internal SessionChanges TakeChanges()
  {
    var changes = Changes();
    contexts.Clear();
    commits.Clear();
    this.changes.Clear();
    releasedPreviews.Clear();
    return changes;
  }

  /// <summary>
  /// Moving the baseline here is what stops Changes from emitting the same row again.
  /// </summary>
  private void Append(RowChangeKind kind, (Type Type, string Key) key, TranscriptRowDto dto)
  {
    written[key] = dto;
    changes.Add(new(kind, dto));
  }
  private static (Type Type, string Key) KeyOf(object row)
    => (row.GetType(), string.Join('/', Keys[row.GetType()].Select(property => property.GetValue(row)?.ToString())));

  /// <summary>
  /// Compares all public instance properties. Byte arrays are compared by content, since array
  /// Equals is reference equality. DTOs of different types never match.
  /// </summary>
  private static bool SameColumns(TranscriptRowDto left, TranscriptRowDto right)
  {
    if (left.GetType() != right.GetType())
      return false;
    foreach (var property in left.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
    {
      var expected = property.GetValue(left);
      var actual = property.GetValue(right);
      if (expected is byte[] expectedBytes && actual is byte[] actualBytes)
      {
        if (expectedBytes.AsSpan().SequenceEqual(actualBytes))
          continue;
        return false;
      }
      if (!Equals(expected, actual))
        return false;
    }
    return true;
  }
}
