/*
 * Maps row types to SQLite tables through EF Core's ModelBuilder, in three static groups that
 * share no state. Each group's Configure adds its own entities to the builder it is given.
 */
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Durable tool results, their payloads and their projections.</summary>
internal static class ToolResultRows
{
	internal static void Configure(ModelBuilder model)
	{
		model.Entity<ToolResultRow>(result =>
		{
			result.ToTable("tool_results");
			// Composite index in the order Feature, then ToolId, so it serves lookups by Feature
			// alone or by both.
			result.HasIndex(row => new { row.Feature, row.ToolId });
		});
		model.Entity<ToolResultPayloadRow>(payload =>
		{
			payload.ToTable("tool_result_payloads");
			// PlainText stays on the class but gets no column, so it is never stored or loaded.
			payload.Ignore(row => row.PlainText);
		});
		model.Entity<ToolProjectionRow>().ToTable("tool_projections");
	}
}

/// <summary>Usage operations and their receipts.</summary>
internal static class UsageRows
{
	internal static void Configure(ModelBuilder model)
	{
		model.Entity<UsageOperationRow>().ToTable("usage_operations");
		model.Entity<UsageReceiptRow>().ToTable("usage_receipts");
	}
}

/// <summary>Background worker turns and their preview links.</summary>
internal static class WorkerRows
{
	internal static void Configure(ModelBuilder model)
	{
		model.Entity<WorkerTurnRow>().ToTable("background_worker_turns");
		model.Entity<WorkerTurnPreviewLinkRow>(link =>
		{
			link.ToTable("worker_turn_preview_links");
			// Lets preview links be found by PreviewId.
			link.HasIndex(row => row.PreviewId);
		});
	}
}
