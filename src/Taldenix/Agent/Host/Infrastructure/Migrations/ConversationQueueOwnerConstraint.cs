/*
 * Up makes every prompt_queue row reference an input_deliveries row with the same OwnerKind and
 * OwnerId and an Id equal to its PromptId, adding an index on those columns first and the foreign
 * key second; Down removes the two in reverse order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ConversationQueueOwnerConstraint : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This index covers the same three columns that the foreign key below uses.
            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_OwnerKind_OwnerId_PromptId",
                table: "prompt_queue",
                columns: new[] { "OwnerKind", "OwnerId", "PromptId" });

            // With Restrict, deleting a delivery that a queue row still references fails, and a
            // queue row whose owner differs from its delivery's owner is rejected.
            migrationBuilder.AddForeignKey(
                name: "FK_prompt_queue_input_deliveries_OwnerKind_OwnerId_PromptId",
                table: "prompt_queue",
                columns: new[] { "OwnerKind", "OwnerId", "PromptId" },
                principalTable: "input_deliveries",
                principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped before its index, mirroring Up.
            migrationBuilder.DropForeignKey(
                name: "FK_prompt_queue_input_deliveries_OwnerKind_OwnerId_PromptId",
                table: "prompt_queue");

            migrationBuilder.DropIndex(
                name: "IX_prompt_queue_OwnerKind_OwnerId_PromptId",
                table: "prompt_queue");
        }
    }
}
