/*
 * Adds two tables of binary content that belongs to an owner. context_media holds numbered Data
 * blobs for each SourceId. context_prompt_originals holds one Content blob for each UnitId,
 * together with a format kind and a format version. Both tables carry OwnerKind and OwnerId and
 * are indexed on that pair, so all rows of one owner can be found without a table scan; no foreign
 * key ties these columns to any other table. Down drops both tables, and their indexes go with
 * them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Creates chat_messages, context_media and context_prompt_originals, which ConversationOwnerInputs links to.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261004191301_ChatMessagesAndContextMedia")]
    public class ChatMessagesAndContextMedia : Migration
    {
        /// <summary>Tables this step rebuilds take their shape from the next migration's model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new ConversationOwnerInputs().TargetModel;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "context_media",
                columns: table => new
                {
                    SourceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false),
                    Data = table.Column<byte[]>(type: "BLOB", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets one SourceId hold many blobs, told apart by Index.
                    // Writing a second blob with the same SourceId and Index fails on insert.
                    table.PrimaryKey("PK_context_media", x => new { x.SourceId, x.Index });
                });

            migrationBuilder.CreateTable(
                name: "context_prompt_originals",
                columns: table => new
                {
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Content = table.Column<byte[]>(type: "BLOB", nullable: false),
                    FormatKind = table.Column<string>(type: "TEXT", nullable: false),
                    FormatVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // UnitId alone is the key, so each unit keeps exactly one original, and a
                    // second insert for the same UnitId fails.
                    table.PrimaryKey("PK_context_prompt_originals", x => x.UnitId);
                });

            // OwnerKind leads in both owner indexes. A query that filters on OwnerKind, or on
            // OwnerKind and OwnerId, can use them; one that filters on OwnerId alone cannot use
            // them as a prefix.
            migrationBuilder.CreateIndex(
                name: "IX_context_media_OwnerKind_OwnerId",
                table: "context_media",
                columns: new[] { "OwnerKind", "OwnerId" });

            migrationBuilder.CreateIndex(
                name: "IX_context_prompt_originals_OwnerKind_OwnerId",
                table: "context_prompt_originals",
                columns: new[] { "OwnerKind", "OwnerId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "context_media");

            migrationBuilder.DropTable(
                name: "context_prompt_originals");
        }
    }
}

