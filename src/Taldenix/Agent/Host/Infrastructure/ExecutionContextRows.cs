using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the live-execution context domain. The mutable context version
/// is the concurrency token checked whenever its relation rows change.</summary>
internal static class ExecutionContextRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<ExecutionContextRow>(context =>
        {
            context.ToTable("execution_contexts");
            // Pairs the owner with the Id so dependents can reference a context only together with
            // its owner.
            context.HasAlternateKey(row => new { row.OwnerId, row.Id });
            // Relation-row changes re-check this version, so two writers cannot both apply against
            // the same context state.
            context.Property(row => row.StoreVersion).IsConcurrencyToken();
        });

        model.Entity<ContextCheckpointRow>().ToTable("context_checkpoints");
        model.Entity<ModelResponseRow>(response =>
        {
            response.ToTable("model_responses");
            response.HasIndex(row => new { row.OriginKind, row.OriginId });
        });
        model.Entity<ChatMessageRow>(message =>
        {
            message.ToTable("chat_messages");
            // PlainText is derived from the stored message, not a column of its own.
            message.Ignore(row => row.PlainText);
        });
        model.Entity<NativeContextCheckpointRow>(checkpoint =>
        {
            checkpoint.ToTable("native_context_checkpoints");
            // Finds the native checkpoint for a boundary at a given context version.
            checkpoint.HasIndex(row => new
            {
                row.ExecutionContextId,
                row.BoundaryId,
                row.StoreVersion,
            });
        });
    }
}
