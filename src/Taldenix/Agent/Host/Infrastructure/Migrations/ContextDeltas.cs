/*
 * Moves checkpoint contexts, model response messages and tool result payloads out of inline
 * columns and into their own tables. Up adds the link columns and new tables, copies each inline
 * value with raw SQL into a row keyed by its owner's Id, and drops the inline columns. Only after
 * that does it add the entry table, indexes and foreign keys. The order matters: the copy needs
 * both the old columns and the new tables, and the foreign keys hold only once every link column
 * names a copied row. Down removes the keys, tables, indexes and link columns and re-adds the
 * inline columns, but it runs no SQL, so copied contents are not moved back.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ContextDeltas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The inline context, message and payload columns are dropped only after their
            // contents are copied into the new tables further down.
            migrationBuilder.DropColumn(name: "PreContinuationMigrationMessage", table: "model_responses");

            // Only the Context column feeds the delta copy below, so this column is dropped
            // without being read.
            migrationBuilder.DropColumn(name: "PreContinuationMigrationContext", table: "context_checkpoints");

            // Existing tool_results rows get the all-zero Guid until the copy below points each
            // at its own payload, the Id the foreign key added below expects in tool_result_payloads.
            migrationBuilder.AddColumn<Guid>(
                name: "PayloadId",
                table: "tool_results",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // The native checkpoint link is added as nullable with no default; the copy below
            // points only the rows that hold a context at a delta.
            migrationBuilder.DropColumn(name: "PreContinuationMigrationContext", table: "native_context_checkpoints");

            // Rows whose Context is NULL keep NULL here, because the copy skips them. Such
            // checkpoints have no delta at all.
            migrationBuilder.AddColumn<Guid>(
                name: "ContextDeltaId",
                table: "native_context_checkpoints",
                type: "TEXT",
                nullable: true);

            // Existing model_responses rows get the all-zero Guid until the copy below points each
            // at its own message, the Id the foreign key added below expects in model_response_messages.
            migrationBuilder.AddColumn<Guid>(
                name: "MessageId",
                table: "model_responses",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Existing checkpoint rows get the all-zero Guid here until the copy below points each
            // at its own delta, the Id the foreign key added further down expects in context_deltas.
            migrationBuilder.AddColumn<Guid>(
                name: "ContextDeltaId",
                table: "context_checkpoints",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Each row is one stored context. ParentDeltaId lets a delta build on an earlier one,
            // and Depth counts those steps. Rows copied from the checkpoint tables all get Depth
            // 0, no parent, EntryCount and KeptEntries 0, and EntriesOffset left NULL. Their whole
            // content sits in Header, with Length and Sha256 taken from those same bytes.
            migrationBuilder.CreateTable(
                name: "context_deltas",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ParentDeltaId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Depth = table.Column<int>(type: "INTEGER", nullable: false),
                    FormatKind = table.Column<string>(type: "TEXT", nullable: false),
                    FormatVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<byte[]>(type: "BLOB", nullable: false),
                    EntriesOffset = table.Column<int>(type: "INTEGER", nullable: true),
                    Length = table.Column<int>(type: "INTEGER", nullable: false),
                    EntryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    KeptEntries = table.Column<int>(type: "INTEGER", nullable: false),
                    Header = table.Column<byte[]>(type: "BLOB", nullable: false)
                },
                constraints: table =>
                {
                    // Copied deltas take their checkpoint's Id. A context_checkpoints row and a
                    // native_context_checkpoints row sharing an Id would therefore collide on this
                    // key during the copy.
                    table.PrimaryKey("PK_context_deltas", x => x.Id);
                    // With Restrict, a delta cannot be deleted while another delta still names it
                    // as parent, so a chain has to be removed from its newest end.
                    table.ForeignKey(
                        name: "FK_context_deltas_context_deltas_ParentDeltaId",
                        column: x => x.ParentDeltaId,
                        principalTable: "context_deltas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds one row per model response, under that response's own Id, with the message
            // text and its format kind and version moved over unchanged.
            migrationBuilder.CreateTable(
                name: "model_response_messages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    MessageFormatKind = table.Column<string>(type: "TEXT", nullable: false),
                    MessageFormatVersion = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The copy reuses each model_responses Id here, so this key is unique only
                    // because those Ids already are.
                    table.PrimaryKey("PK_model_response_messages", x => x.Id);
                });

            // Holds one row per tool result, under that result's own Id, with the payload text
            // moved over unchanged.
            migrationBuilder.CreateTable(
                name: "tool_result_payloads",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The copy reuses each tool_results Id here, so this key is unique only
                    // because those Ids already are.
                    table.PrimaryKey("PK_tool_result_payloads", x => x.Id);
                });

            // Each stored context becomes a delta stored whole (no entries), as the delta store
            // reads one: its UTF-8 bytes in Header, their length and SHA-256. Each message and
            // payload keeps the Id of its row, which then points at it.
            migrationBuilder.Sql("""
                INSERT INTO context_deltas (Id, Depth, FormatKind, FormatVersion, Sha256, Length, EntryCount, KeptEntries, Header)
                SELECT Id, 0, Kind, Version, sha256(Bytes), length(Bytes), 0, 0, Bytes FROM (
                    SELECT Id, ContextFormatKind AS Kind, ContextFormatVersion AS Version, CAST(Context AS BLOB) AS Bytes FROM context_checkpoints
                    UNION ALL
                    SELECT Id, ContextFormatKind, ContextFormatVersion, CAST(Context AS BLOB) FROM native_context_checkpoints WHERE Context IS NOT NULL);
                UPDATE context_checkpoints SET ContextDeltaId = Id;
                UPDATE native_context_checkpoints SET ContextDeltaId = Id WHERE Context IS NOT NULL;
                INSERT INTO model_response_messages (Id, Message, MessageFormatKind, MessageFormatVersion)
                SELECT Id, Message, MessageFormatKind, MessageFormatVersion FROM model_responses;
                UPDATE model_responses SET MessageId = Id;
                INSERT INTO tool_result_payloads (Id, Payload) SELECT Id, Payload FROM tool_results;
                UPDATE tool_results SET PayloadId = Id;
                """);

            // By this point every copied row carries its owner's Id, and every link column has
            // been set to that Id. For example, a checkpoint with Id X and Context "abc" now has a
            // delta X with Length 3, Header holding those three bytes, and ContextDeltaId X. The
            // inline columns are no longer needed.
            migrationBuilder.DropColumn(name: "Context", table: "native_context_checkpoints");

            // The format kind and version now live on the delta as FormatKind and FormatVersion.
            migrationBuilder.DropColumn(name: "ContextFormatKind", table: "native_context_checkpoints");

            migrationBuilder.DropColumn(name: "ContextFormatVersion", table: "native_context_checkpoints");

            // The message text now lives in model_response_messages under the response's Id.
            migrationBuilder.DropColumn(name: "Message", table: "model_responses");

            // The format kind and version moved with the message, so they are dropped here as
            // well.
            migrationBuilder.DropColumn(name: "MessageFormatKind", table: "model_responses");

            migrationBuilder.DropColumn(name: "MessageFormatVersion", table: "model_responses");

            // The context bytes now live in context_deltas.Header, reached through ContextDeltaId.
            migrationBuilder.DropColumn(name: "Context", table: "context_checkpoints");

            // The format kind and version now live on the delta row.
            migrationBuilder.DropColumn(name: "ContextFormatKind", table: "context_checkpoints");

            migrationBuilder.DropColumn(name: "ContextFormatVersion", table: "context_checkpoints");

            // The payload now lives in tool_result_payloads under the result's Id.
            migrationBuilder.DropColumn(name: "Payload", table: "tool_results");

            // Entries are created after the copy because the copy writes none: every migrated
            // delta has EntryCount 0 and keeps its whole content in Header.
            migrationBuilder.CreateTable(
                name: "context_delta_entries",
                columns: table => new
                {
                    DeltaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false),
                    Data = table.Column<byte[]>(type: "BLOB", nullable: false),
                    Hash = table.Column<byte[]>(type: "BLOB", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one entry for each index within each delta, while
                    // different deltas can reuse the same index numbers.
                    table.PrimaryKey("PK_context_delta_entries", x => new { x.DeltaId, x.Index });
                    // Cascade means deleting a delta also deletes its entries. This differs from
                    // the Restrict rules that protect deltas still referenced by checkpoints or
                    // child deltas.
                    table.ForeignKey(
                        name: "FK_context_delta_entries_context_deltas_DeltaId",
                        column: x => x.DeltaId,
                        principalTable: "context_deltas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each new link column gets its own index, so a join or lookup by the linked Id does
            // not have to scan the owning table.
            migrationBuilder.CreateIndex(
                name: "IX_tool_results_PayloadId",
                table: "tool_results",
                column: "PayloadId");

            // NULL values are indexed too, so checkpoints without a context stay in this index.
            migrationBuilder.CreateIndex(
                name: "IX_native_context_checkpoints_ContextDeltaId",
                table: "native_context_checkpoints",
                column: "ContextDeltaId");

            migrationBuilder.CreateIndex(
                name: "IX_model_responses_MessageId",
                table: "model_responses",
                column: "MessageId");

            migrationBuilder.CreateIndex(
                name: "IX_context_checkpoints_ContextDeltaId",
                table: "context_checkpoints",
                column: "ContextDeltaId");

            // Indexes the parent link so that finding the children of a delta, and the Restrict
            // check when deleting one, can look up ParentDeltaId directly.
            migrationBuilder.CreateIndex(
                name: "IX_context_deltas_ParentDeltaId",
                table: "context_deltas",
                column: "ParentDeltaId");

            // Foreign keys come last, after the copy has set every ContextDeltaId to an existing
            // delta Id. With Restrict, a delta cannot be deleted while a checkpoint still points
            // at it.
            migrationBuilder.AddForeignKey(
                name: "FK_context_checkpoints_context_deltas_ContextDeltaId",
                table: "context_checkpoints",
                column: "ContextDeltaId",
                principalTable: "context_deltas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // With Restrict, a message row cannot be deleted while its model response still points
            // at it.
            migrationBuilder.AddForeignKey(
                name: "FK_model_responses_model_response_messages_MessageId",
                table: "model_responses",
                column: "MessageId",
                principalTable: "model_response_messages",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // ContextDeltaId is nullable here, so native checkpoints without a context satisfy
            // this key by holding NULL.
            migrationBuilder.AddForeignKey(
                name: "FK_native_context_checkpoints_context_deltas_ContextDeltaId",
                table: "native_context_checkpoints",
                column: "ContextDeltaId",
                principalTable: "context_deltas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // With Restrict, a payload row cannot be deleted while its tool result still points at
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_tool_results_tool_result_payloads_PayloadId",
                table: "tool_results",
                column: "PayloadId",
                principalTable: "tool_result_payloads",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys are dropped first, so the tables they point at can be dropped below
            // without tripping a constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_context_checkpoints_context_deltas_ContextDeltaId",
                table: "context_checkpoints");

            migrationBuilder.DropForeignKey(
                name: "FK_model_responses_model_response_messages_MessageId",
                table: "model_responses");

            migrationBuilder.DropForeignKey(
                name: "FK_native_context_checkpoints_context_deltas_ContextDeltaId",
                table: "native_context_checkpoints");

            migrationBuilder.DropForeignKey(
                name: "FK_tool_results_tool_result_payloads_PayloadId",
                table: "tool_results");

            // Entries go before context_deltas, since their DeltaId key points into that table.
            migrationBuilder.DropTable(
                name: "context_delta_entries");

            migrationBuilder.DropTable(
                name: "model_response_messages");

            migrationBuilder.DropTable(
                name: "tool_result_payloads");

            // context_deltas is dropped last among the new tables, after everything that
            // referenced it is gone, including its own parent link, which goes with the table.
            migrationBuilder.DropTable(
                name: "context_deltas");

            // Each index is dropped before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_tool_results_PayloadId",
                table: "tool_results");

            migrationBuilder.DropIndex(
                name: "IX_native_context_checkpoints_ContextDeltaId",
                table: "native_context_checkpoints");

            migrationBuilder.DropIndex(
                name: "IX_model_responses_MessageId",
                table: "model_responses");

            migrationBuilder.DropIndex(
                name: "IX_context_checkpoints_ContextDeltaId",
                table: "context_checkpoints");

            // The link column is dropped before the inline column returns, so for a moment the row
            // holds neither.
            migrationBuilder.DropColumn(name: "PayloadId", table: "tool_results");

            // The column is not nullable, so a default is given for the existing rows to take when
            // it is added.
            migrationBuilder.AddColumn<string>(
                name: "Payload",
                table: "tool_results",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.DropColumn(name: "ContextDeltaId", table: "native_context_checkpoints");

            // This column comes back nullable with no default and no contents, since Up read
            // nothing from it.
            migrationBuilder.AddColumn<string>(
                name: "PreContinuationMigrationContext",
                table: "native_context_checkpoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.DropColumn(name: "MessageId", table: "model_responses");

            // Non-null message columns get defaults so that existing response rows can take them.
            migrationBuilder.AddColumn<string>(
                name: "MessageFormatKind",
                table: "model_responses",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.DropColumn(name: "ContextDeltaId", table: "context_checkpoints");

            // Non-null context columns get defaults so that existing checkpoint rows can take
            // them.
            migrationBuilder.AddColumn<string>(
                name: "ContextFormatKind",
                table: "context_checkpoints",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // The native checkpoint's context columns all come back nullable, matching the rows Up
            // skipped for having no Context.
            migrationBuilder.AddColumn<string>(
                name: "Context",
                table: "native_context_checkpoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ContextFormatKind",
                table: "native_context_checkpoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ContextFormatVersion",
                table: "native_context_checkpoints",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Message",
                table: "model_responses",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "MessageFormatVersion",
                table: "model_responses",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // This column comes back nullable and holds nothing for existing rows.
            migrationBuilder.AddColumn<string>(
                name: "PreContinuationMigrationMessage",
                table: "model_responses",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Context",
                table: "context_checkpoints",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "ContextFormatVersion",
                table: "context_checkpoints",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // This column comes back nullable and holds nothing for existing rows, like its
            // counterpart on native_context_checkpoints.
            migrationBuilder.AddColumn<string>(
                name: "PreContinuationMigrationContext",
                table: "context_checkpoints",
                type: "TEXT",
                nullable: true);
        }
    }
}
