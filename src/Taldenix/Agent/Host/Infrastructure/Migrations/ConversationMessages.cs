/*
 * Adds a Kind column to input_deliveries and creates conversation_messages. That table records
 * messages between a sender and a recipient, each named by a kind and an id, and ties every
 * message to a run, an invocation and an input. Optional columns hold a reply target, a question
 * state with a deadline and an outcome input. Three indexes serve lookups by question state and
 * deadline and by sender, and one of them makes each sender's run and invocation pair unique. Down
 * drops the table and then removes the added column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Creates conversation_messages and the input kind that WorkerActiveTime finds.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261005030053_ConversationMessages")]
    public class ConversationMessages : Migration
    {
        /// <summary>Tables this step rebuilds take their shape from the next migration's model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new WorkerActiveTime().TargetModel;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so every delivery row that already exists receives the
            // default 0 when it is added.
            migrationBuilder.AddColumn<int>(
                name: "Kind",
                table: "input_deliveries",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Created and Deadline are stored as INTEGER longs. Deadline, QuestionState, ReplyTo
            // and OutcomeInputId are nullable, so a message can leave any of them NULL.
            migrationBuilder.CreateTable(
                name: "conversation_messages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Created = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatorPluginId = table.Column<string>(type: "TEXT", nullable: false),
                    Deadline = table.Column<long>(type: "INTEGER", nullable: true),
                    Delivery = table.Column<int>(type: "INTEGER", nullable: false),
                    InputId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvocationId = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    OutcomeInputId = table.Column<Guid>(type: "TEXT", nullable: true),
                    QuestionState = table.Column<int>(type: "INTEGER", nullable: true),
                    RecipientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RecipientKind = table.Column<int>(type: "INTEGER", nullable: false),
                    ReplyTo = table.Column<Guid>(type: "TEXT", nullable: true),
                    Request = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    RunId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SenderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SenderKind = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    WaitForReply = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_conversation_messages", x => x.Id);
                });

            // QuestionState leads this index, so a query for one state can read that state's rows
            // in Deadline order straight from the index.
            migrationBuilder.CreateIndex(
                name: "IX_conversation_messages_QuestionState_Deadline",
                table: "conversation_messages",
                columns: new[] { "QuestionState", "Deadline" });

            migrationBuilder.CreateIndex(
                name: "IX_conversation_messages_SenderKind_SenderId_QuestionState_WaitForReply",
                table: "conversation_messages",
                columns: new[] { "SenderKind", "SenderId", "QuestionState", "WaitForReply" });

            // Unique over all four columns. A second message for the same sender, RunId and
            // InvocationId fails on insert, so repeating an invocation cannot add a duplicate
            // message.
            migrationBuilder.CreateIndex(
                name: "IX_conversation_messages_SenderKind_SenderId_RunId_InvocationId",
                table: "conversation_messages",
                columns: new[] { "SenderKind", "SenderId", "RunId", "InvocationId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "conversation_messages");

            // Runs after the table drop, the reverse of Up. Any Kind values stored in
            // input_deliveries are lost when the column goes.
            migrationBuilder.DropColumn(
                name: "Kind",
                table: "input_deliveries");
        }
    }
}

