/*
 * Maps each session row rule onto the Entity Framework model: its key, its unique indexes and its
 * foreign keys. Delete behavior and inverse collection navigations come from the two lookup tables
 * below.
 */
using System.Collections.Frozen;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Taldenix.Agent.Host.Infrastructure;

internal static class SessionRowModel
{
    /// <summary>
    /// These pairs are looked up as (row holding the reference, referenced row); those pairs
    /// cascade deletes and every other reference restricts them.
    /// </summary>
    private static readonly (Type Principal, Type Dependent)[] Cascades =
    [
        (typeof(ContextDeltaEntryRow), typeof(ContextDeltaRow)),
        (typeof(SessionResumeRow), typeof(SessionRow)),
    ];

    private static readonly Dictionary<(Type Dependent, Type Principal), string> Navigations = new()
    {
        [(typeof(WorkerTurnRow), typeof(SessionRow))] = nameof(SessionRow.Turns),
    };

    internal static void Configure(ModelBuilder model)
    {
        var rows = SessionRowKeys.Rules.ToDictionary(static rule => rule.Row, static rule => rule.Key);
        foreach (var row in SessionRowKeys.Rules)
        {
            var entity = model.Entity(row.Row);
            entity.HasKey([.. row.Key]);
            foreach (var index in row.UniqueIndexes)
            {
                entity.HasIndex([.. index]).IsUnique();
            }
            foreach (var reference in row.References)
            {
                // A pair absent from Navigations gives null, so no collection navigation is mapped
                // on the principal for that reference.
                var relation = entity.HasOne(reference.Principal, null)
                    .WithMany(Navigations.GetValueOrDefault((row.Row, reference.Principal)))
                    .HasForeignKey([.. reference.Columns]);
                // An alternate principal key is declared only when the referenced columns differ,
                // by ordinal comparison and in order, from the principal's own key; a referenced
                // type without a rule of its own makes this lookup throw.
                if (!reference.PrincipalColumns.SequenceEqual(rows[reference.Principal], StringComparer.Ordinal))
                {
                    relation.HasPrincipalKey([.. reference.PrincipalColumns]);
                }
                relation.OnDelete(Cascades.Contains((row.Row, reference.Principal))
                    ? DeleteBehavior.Cascade
                    : DeleteBehavior.Restrict);
            }
        }
    }
}
