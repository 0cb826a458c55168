/*
 * Adds the key constraints for the memory.sessions table when the migration is applied. It first
 * sets id as the primary key, then adds four foreign keys, to execution contexts, history nodes,
 * projects and other sessions. Each foreign key uses Restrict, so a referenced row can't be
 * deleted while a session still points at it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Taldenix.Search.Service.Storage.Migrations
{
    /// <inheritdoc />
    public partial class MemoryStorePostgreSql : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The primary key must exist before the self-referencing key below, since PostgreSQL
            // lets a foreign key point only at a primary or unique key.
            migrationBuilder.AddPrimaryKey(
                name: "PK_sessions",
                schema: "memory",
                table: "sessions",
                column: "id");

            // Pairing the session's own id with currentcontextid against (ownerid, id) forces the
            // current context to be one the session owns. For example, session 5 may point at
            // context 9 only if that context's ownerid is 5. Under PostgreSQL's default matching,
            // a row with a null currentcontextid is not checked.
            migrationBuilder.AddForeignKey(
                name: "FK_sessions_execution_contexts_id_currentcontextid",
                schema: "memory",
                table: "sessions",
                columns: new[] { "id", "currentcontextid" },
                principalSchema: "memory",
                principalTable: "execution_contexts",
                principalColumns: new[] { "ownerid", "id" },
                onDelete: ReferentialAction.Restrict,
                onUpdate: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_sessions_history_nodes_headnodeid",
                schema: "memory",
                table: "sessions",
                column: "headnodeid",
                principalSchema: "memory",
                principalTable: "history_nodes",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict,
                onUpdate: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_sessions_projects_projectid",
                schema: "memory",
                table: "sessions",
                column: "projectid",
                principalSchema: "memory",
                principalTable: "projects",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict,
                onUpdate: ReferentialAction.NoAction);

            // originatingsessionid must name an existing session, and a session that others
            // originated from can't be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_sessions_sessions_originatingsessionid",
                schema: "memory",
                table: "sessions",
                column: "originatingsessionid",
                principalSchema: "memory",
                principalTable: "sessions",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict,
                onUpdate: ReferentialAction.NoAction);
        }
    }
}
