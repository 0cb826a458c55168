/*
 * Sets the keys of two tables in the memory schema during table creation: execution_contexts gets
 * a primary key and a unique (ownerid, id) pair, and tool_projections gets foreign keys to that
 * pair and to tool_results.id.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Taldenix.Search.Service.Storage;

#nullable disable

namespace Taldenix.Search.Service.Storage.Migrations;

/// <inheritdoc />
public partial class MemoryStorePostgreSql : Migration
{
    [Serializable]
    private sealed partial class hh
    {
        internal void csf(CreateTableBuilder<dc> table)
        {
            table.PrimaryKey("PK_execution_contexts", x => x.id);
            // The unique (ownerid, id) pair gives the composite foreign key on tool_projections
            // the target it needs.
            table.UniqueConstraint("AK_execution_contexts_ownerid_id", x => new { x.ownerid, x.id });
        }

        internal void csh(CreateTableBuilder<de> table)
        {
            table.PrimaryKey("PK_tool_projections", x => x.id);
            // Matching ownerid as well ties each projection to a context of the same owner, and
            // Restrict blocks deleting a context that projections still reference.
            table.ForeignKey(
                name: "FK_tool_projections_execution_contexts_ownerid_executioncontex~",
                columns: x => new { x.ownerid, x.executioncontextid },
                principalTable: "execution_contexts",
                principalColumns: new[] { "ownerid", "id" },
                principalSchema: "memory",
                onDelete: ReferentialAction.Restrict);
            // Restrict likewise blocks deleting a tool result that any projection references.
            table.ForeignKey(
                name: "FK_tool_projections_tool_results_toolresultid",
                column: x => x.toolresultid,
                principalTable: "tool_results",
                principalColumn: "id",
                principalSchema: "memory",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
