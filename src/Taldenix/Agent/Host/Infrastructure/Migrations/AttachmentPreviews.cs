/*
 * Adds attachment preview storage to the schema. Up creates preview_records first, then two link
 * tables that tie a preview to a numbered position under either a history node or an input
 * delivery, then indexes on each link table's PreviewId. Down removes the same three tables, link
 * tables first. preview_records must exist before the link tables because both declare foreign
 * keys to it, and history_nodes and input_deliveries must already exist when Up runs. All four
 * foreign keys use Restrict, so a parent row that a link still references cannot be deleted.
 */
#pragma warning disable 1591

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AttachmentPreviews : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Id is the only key; Width, Height, Png and UnavailableReason are nullable, so a
            // record can be stored without any image data or dimensions.
            migrationBuilder.CreateTable(
                name: "preview_records",
                columns: table => new
                {
                    Id = table.Column<global::System.Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Classification = table.Column<int>(type: "INTEGER", nullable: false),
                    MediaType = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalLength = table.Column<long>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: true),
                    Height = table.Column<int>(type: "INTEGER", nullable: true),
                    Png = table.Column<byte[]>(type: "BLOB", nullable: true),
                    UnavailableReason = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_preview_records", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "history_preview_links",
                columns: table => new
                {
                    NodeId = table.Column<global::System.Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    PreviewId = table.Column<global::System.Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on node and position allows one preview per slot of a node. PreviewId
                    // is not unique, so the same preview record can be linked from several slots
                    // or nodes.
                    table.PrimaryKey("PK_history_preview_links", x => new { x.NodeId, x.Position });
                    // Restrict refuses to delete a history node that still has preview links; its
                    // links must be removed first.
                    table.ForeignKey(
                        name: "FK_history_preview_links_history_nodes_NodeId",
                        column: x => x.NodeId,
                        principalTable: "history_nodes",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_history_preview_links_preview_records_PreviewId",
                        column: x => x.PreviewId,
                        principalTable: "preview_records",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pending_preview_links",
                columns: table => new
                {
                    InputId = table.Column<global::System.Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    PreviewId = table.Column<global::System.Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Same key shape as history_preview_links, with an input delivery in place of
                    // a history node; a delivery's links must be removed before the delivery
                    // itself can be deleted.
                    table.PrimaryKey("PK_pending_preview_links", x => new { x.InputId, x.Position });
                    table.ForeignKey(
                        name: "FK_pending_preview_links_input_deliveries_InputId",
                        column: x => x.InputId,
                        principalTable: "input_deliveries",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_pending_preview_links_preview_records_PreviewId",
                        column: x => x.PreviewId,
                        principalTable: "preview_records",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                });

            // The composite primary keys already index NodeId and InputId as leading columns, so
            // only PreviewId needs its own index, for finding or checking links from the preview
            // side.
            migrationBuilder.CreateIndex(
                name: "IX_history_preview_links_PreviewId",
                table: "history_preview_links",
                column: "PreviewId");

            migrationBuilder.CreateIndex(
                name: "IX_pending_preview_links_PreviewId",
                table: "pending_preview_links",
                column: "PreviewId");
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Link tables are dropped before preview_records because both hold foreign keys to it.
            migrationBuilder.DropTable(
                name: "history_preview_links");

            migrationBuilder.DropTable(
                name: "pending_preview_links");

            migrationBuilder.DropTable(
                name: "preview_records");
        }
    }
}
