using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>One addable result unit: its text and where its entry lands in the page's
/// <c>data</c> JSON. A tool flattens its results into these.</summary>
internal sealed record PageUnit(string Text, string Array, JsonNode Entry);

/// <summary>The resume point of a paginated tool: the next unit index and the run it belongs to.</summary>
internal sealed record PageCursor(int Next, Guid? RunId) : ICursorState
{
	/// <summary>
	/// The estimate is a fixed constant, since the state holds only an int and an optional Guid.
	/// </summary>
	public long EstimatedBytes => CursorStateSize.Estimate(0, 1);
}

/// <summary>
/// Offset pagination for tools whose results have a stable order.
/// </summary>
internal sealed class BuildPager
{
	private readonly CursorStore cursors;

	public BuildPager(CursorStore cursors)
		=> this.cursors = cursors;

	/// <summary>
	/// The read-side preamble every paginated tool needs: the request, the cursor key (which
	/// binds owner, tool, and request body), and -- on a continuation call -- the resumed offset
	/// and run. A non-null diagnostic ends the call without enumerating.
	/// </summary>
	public ToolDiagnostic? Begin(JsonElement input,
		ConversationOwner owner, string toolId,
		out PageRequest page, out CursorKey key, out PageCursor? resume)
	{
		// Hashing the whole input binds the cursor to this exact request, so a cursor cannot be
		// replayed against a different query body.
		key = new CursorKey(owner, toolId, CursorQuery.Hash(input));
		resume = null;
		page = PageRequest.Read(input);
		if (page.Cursor is not { } token)
		{
			return null;
		}

		// Take is keyed as well as tokened, so a cursor issued to another owner, tool or request
		// is not returned as a match.
		var taken = cursors.Take(token, key);
		if (ToolErrors.ForCursor(taken) is { } rejected)
		{
			return rejected;
		}

		// A cursor that matched but carries another tool's state type is reported as expired
		// rather than trusted as an offset.
		if (taken.State is not PageCursor last)
		{
			return ToolErrors.ExpiredCursor();
		}

		resume = last;
		return null;
	}

	/// <summary>
	/// The read-side tail: appends the units that fit, and issues -- or fails to issue -- the
	/// continuation.
	/// </summary>
	public void Fill(ToolResultBuilder result, JsonObject data,
		IReadOnlyList<PageUnit> units, int start, CursorKey key, Guid? runId)
	{
		if (AddUnits(result, data, units, start) is not { } next)
		{
			return;
		}

		// The cursor records the run so a continuation can tell whether the results it pages still
		// belong to the same run.
		var offer = cursors.Add(key, new PageCursor(next, runId));
		if (offer.CursorId is { } cursorId)
		{
			result.Continuation = cursorId;
			return;
		}

		// The remainder was never offered, so the result must not pretend the query is complete.
		result.Status = ToolStatus.Partial;
		result.Diagnostic = ToolErrors.CursorLimit(CursorStoreLimits.Default);
	}

	/// <summary>
	/// Adds units until the budget stops.
	/// Returns the first skipped index, or null when all fit.
	/// </summary>
	public static int? AddUnits(ToolResultBuilder result, JsonObject data, IReadOnlyList<PageUnit> units, int start)
	{
		ArgumentNullException.ThrowIfNull(result);
		ArgumentNullException.ThrowIfNull(units);
		for (var index = start; index < units.Count; index++)
		{
			var unit = units[index];
			// The budget check comes before Append, so a unit that does not fit leaves no
			// half-written entry in data, and its index is where the next page starts.
			if (!result.TryAddUnit(unit.Text))
			{
				return index;
			}

			// The entry is cloned because a JsonNode can have only one parent; the same unit may
			// be appended again on a later page.
			Append(data, unit.Array, unit.Entry.DeepClone());
		}

		return null;
	}

	/// <summary>Appends an entry to an array at a dotted path below the data root, creating the array.</summary>
	private static void Append(JsonObject data, string path, JsonNode entry)
	{
		// "a.b" creates object a and array b inside it; a path without dots names an array
		// directly under data.
		var segments = path.Split('.');
		var node = data;
		foreach (var segment in segments[..^1])
		{
			// A segment already holding a non-object value is replaced by an empty object.
			if (node[segment] is not JsonObject child)
			{
				node[segment] = child = new JsonObject();
			}

			node = child;
		}

		if (node[segments[^1]] is not JsonArray list)
		{
			node[segments[^1]] = list = new JsonArray();
		}

		list.Add(entry);
	}
}
