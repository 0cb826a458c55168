/*
 * Creates the tool_results table in the Baseline migration's Up step, tying each text-keyed row to
 * one conversation owner through the composite (OwnerKind, OwnerId) pair.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Taldenix.Agent.Host.Infrastructure.Migrations;

public partial class Baseline : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            "tool_results",
            table => new
            {
                Id = table.Column<string>(type: "TEXT", nullable: false),
                OwnerKind = table.Column<string>(type: "TEXT", nullable: false),
                OwnerId = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Id alone is the primary key, so the same Id cannot appear under two owners.
                table.PrimaryKey(
                    "PK_tool_results",
                    x => x.Id);

                // Since Id is already unique, this triple is unique too, giving other tables a
                // composite key to reference a result together with its owner.
                table.UniqueConstraint(
                    "AK_tool_results_OwnerKind_OwnerId_Id",
                    x => new
                    {
                        x.OwnerKind,
                        x.OwnerId,
                        x.Id
                    });

                // Restrict makes deleting a conversation_owners row fail while any tool result
                // still points at its (Kind, Id).
                table.ForeignKey(
                    "FK_tool_results_conversation_owners_OwnerKind_OwnerId",
                    x => new
                    {
                        x.OwnerKind,
                        x.OwnerId
                    },
                    "conversation_owners",
                    [
                        "Kind",
                        "Id"
                    ],
                    onDelete: ReferentialAction.Restrict);
            });
    }
}
