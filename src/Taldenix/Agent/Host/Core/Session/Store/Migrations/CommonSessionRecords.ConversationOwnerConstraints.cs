/*
 * Supplies the migration's target model from the context's model snapshot and a helper that puts
 * the key and foreign keys on a conversation owners table as it is created; the caller passes
 * column selectors from its own column type.
 */
using System;
using System.Linq.Expressions;
using Taldenix.Agent.Host.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace Taldenix.Agent.Host.Core.Session.Store.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261014230424_CommonSessionRecords")]
    public partial class CommonSessionRecords : Migration
    {
        /// <summary>The tables Up rebuilds take the shape of the current model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel
            => new Taldenix.Agent.Host.Infrastructure.Migrations.AgentDbContextModelSnapshot().Model;

        private static void AddConversationOwnerConstraints<TColumns>(
            CreateTableBuilder<TColumns> table,
            Expression<Func<TColumns, object>> kindAndId,
            Expression<Func<TColumns, object>> kindIdAndCurrentContextId,
            Expression<Func<TColumns, object>> headNodeId)
        {
            // The primary key is composite, over the columns picked by the kind-and-id selector.
            table.PrimaryKey("PK_conversation_owners", kindAndId);
            // The selected columns map in order onto OwnerKind, OwnerId and Id, so the referenced
            // execution context row must also match this row's values in the first two.
            table.ForeignKey(
                name: "FK_conversation_owners_execution_contexts_Kind_Id_CurrentContextId",
                columns: kindIdAndCurrentContextId,
                principalTable: "execution_contexts",
                principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                onDelete: ReferentialAction.Restrict);
            // Restrict blocks deleting a history node while an owner row names it here.
            table.ForeignKey(
                name: "FK_conversation_owners_history_nodes_HeadNodeId",
                column: headNodeId,
                principalTable: "history_nodes",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
