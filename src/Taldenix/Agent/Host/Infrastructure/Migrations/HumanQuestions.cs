/*
 * Moves pending and answered user requests out of tool_results into a new human_questions table,
 * and can also drop that table to return to the old layout. Up first builds the table and its
 * indexes. It then copies every tool_results row with a UserRequest, rewriting the request as a
 * JSON payload, mapping the old request state and deadline to a new State, and taking the answer
 * from the matching input_deliveries row of kind 4. After that it repoints those deliveries at the
 * question, clears deadlines on related conversation cards that are still open, and finally drops
 * the legacy request columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class HumanQuestions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The table must exist before the SQL copy below fills it. Guids are stored as TEXT
            // and tick counts as INTEGER. The copy writes every column except AnswerDisplay, so
            // migrated rows keep it null.
            migrationBuilder.CreateTable(
                name: "human_questions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RunId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvocationId = table.Column<string>(type: "TEXT", nullable: false),
                    PluginId = table.Column<string>(type: "TEXT", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    Answer = table.Column<string>(type: "TEXT", nullable: true),
                    AnswerDisplay = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    ClosedTicks = table.Column<long>(type: "INTEGER", nullable: true),
                    RelatedQuestionId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The copy reuses tool_results.Id as the question Id, so each source
                    // tool-result row yields at most one question.
                    table.PrimaryKey("PK_human_questions", x => x.Id);
                });

            // If two legacy rows with a UserRequest share the same OriginId, RunId and
            // InvocationId, the INSERT below hits this unique index and the migration fails.
            migrationBuilder.CreateIndex(
                name: "IX_human_questions_SessionId_RunId_InvocationId",
                table: "human_questions",
                columns: new[] { "SessionId", "RunId", "InvocationId" },
                unique: true);

            // Serves lookups of a session's questions by state, for example all open questions
            // (State 0) in one session.
            migrationBuilder.CreateIndex(
                name: "IX_human_questions_SessionId_State",
                table: "human_questions",
                columns: new[] { "SessionId", "State" });

            // Legacy tool-result waits become durable question records keyed
            // by the source tool-result row identifier. Requests that were
            // never armed or whose deadline has passed are closed rather than
            // left waiting.
            migrationBuilder.Sql(
                "INSERT INTO human_questions (Id, SessionId, RunId, InvocationId, PluginId, Payload, State, Answer, CreatedTicks, ClosedTicks, RelatedQuestionId)\n" +
                "SELECT Id, SessionId, RunId, InvocationId, 'taldenix.questions', Payload, State,\n" +
                "       CASE WHEN State = 1 THEN Answer END,\n" +
                "       CreatedTicks, CASE WHEN State = 0 THEN NULL ELSE CreatedTicks END, RelatedQuestionId\n" +
                "FROM (\n" +
                "    SELECT t.Id AS Id, t.OriginId AS SessionId, t.RunId AS RunId, t.InvocationId AS InvocationId,\n" +
                "        json_object(\n" +
                "            'kind', CASE json_extract(t.UserRequest, '$.Kind') WHEN 0 THEN 'question' WHEN 1 THEN 'blocker' ELSE 'action' END,\n" +
                "            'message', json_extract(t.UserRequest, '$.Message'),\n" +
                "            'choices', json(COALESCE(json_extract(t.UserRequest, '$.Choices'), '[]')),\n" +
                "            'multiple', json(CASE WHEN json_extract(t.UserRequest, '$.Multiple') THEN 'true' ELSE 'false' END),\n" +
                "            'recommended', json('[]'),\n" +
                "            'relatedQuestion', CASE WHEN json_extract(t.UserRequest, '$.RelatedQuestion') IS NULL THEN NULL ELSE json_object(\n" +
                "                'id', json_extract(t.UserRequest, '$.RelatedQuestion.Id'),\n" +
                "                'worker', json_extract(t.UserRequest, '$.RelatedQuestion.Source.Owner.Id'),\n" +
                "                'parent', json_extract(t.UserRequest, '$.RelatedQuestion.Recipient.Id'),\n" +
                "                'text', json_extract(t.UserRequest, '$.RelatedQuestion.Text')) END) AS Payload,\n" +
                "        CASE\n" +
                "            WHEN t.RequestState = 2 THEN 1\n" +
                "            WHEN t.RequestState = 0 AND t.RequestCreatedTicks IS NOT NULL\n" +
                "                 AND (t.RequestDeadlineTicks IS NULL OR t.RequestDeadlineTicks > n.Now) THEN 0\n" +
                "            ELSE 2\n" +
                "        END AS State,\n" +
                "        (SELECT json_object(\n" +
                "                'choices', json(COALESCE(json_extract(d.Origin, '$.UserAnswer.Choices'), '[]')),\n" +
                "                'text', json_extract(d.Origin, '$.UserAnswer.Text'))\n" +
                "            FROM input_deliveries d WHERE upper(json_extract(d.Origin, '$.UserRequestId')) = t.Id AND d.Kind = 4) AS Answer,\n" +
                "        COALESCE(t.RequestCreatedTicks, n.Now) AS CreatedTicks,\n" +
                "        upper(json_extract(t.UserRequest, '$.RelatedQuestionId')) AS RelatedQuestionId\n" +
                "    FROM tool_results t,\n" +
                "         (SELECT CAST(strftime('%s', 'now') AS INTEGER) * 10000000 + 621355968000000000 AS Now) n\n" +
                "    WHERE t.UserRequest IS NOT NULL);");

            // Answer deliveries point at the durable question rather than the
            // exact source tool-result row. The legacy answer copy is dropped;
            // the answer now lives on the question record.
            migrationBuilder.Sql(
                "UPDATE input_deliveries\n" +
                "SET Origin = json_remove(json_set(Origin, '$.HumanQuestionId', json_extract(Origin, '$.UserRequestId'), '$.PluginId', 'taldenix.questions'), '$.UserRequestId', '$.UserAnswer')\n" +
                "WHERE Kind = 4;");

            // Structured records subsume the question lifecycle projection.
            // Related conversation cards still waiting on an open question
            // lose their legacy deadline.
            migrationBuilder.Sql(
                "UPDATE conversation_messages SET Deadline = NULL\n" +
                "WHERE QuestionState = 0\n" +
                "  AND Id IN (SELECT RelatedQuestionId FROM human_questions WHERE State = 0 AND RelatedQuestionId IS NOT NULL);");

            // This index covers ActivitySequence, so it is dropped before that column. All the
            // drops come after the SQL statements, because the copy reads RequestState,
            // RequestCreatedTicks, RequestDeadlineTicks and UserRequest.
            migrationBuilder.DropIndex(
                name: "IX_tool_results_OriginKind_OriginId_ActivitySequence",
                table: "tool_results");

            // The question copy never reads ActivitySequence, and it goes once its index is gone.
            migrationBuilder.DropColumn(
                name: "ActivitySequence",
                table: "tool_results");

            // The copy has already used this value for CreatedTicks, with the current time as the
            // fallback, and for the open test, since a request with no created ticks is never kept
            // open.
            migrationBuilder.DropColumn(
                name: "RequestCreatedTicks",
                table: "tool_results");

            // Past deadlines were already applied during the copy. A row whose deadline is at or
            // before the migration time was closed with State 2.
            migrationBuilder.DropColumn(
                name: "RequestDeadlineTicks",
                table: "tool_results");

            // Its values now survive only as the mapped State: legacy 2 became 1, an armed legacy
            // 0 with no passed deadline stayed 0, and every other value became 2.
            migrationBuilder.DropColumn(
                name: "RequestState",
                table: "tool_results");

            // Dropped last, after the JSON payload, the answer lookup key and RelatedQuestionId
            // have all been taken from it.
            migrationBuilder.DropColumn(
                name: "UserRequest",
                table: "tool_results");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every question record. The input_deliveries Origin rewrite and
            // the cleared conversation deadlines are not reversed here.
            migrationBuilder.DropTable(
                name: "human_questions");

            // The legacy columns come back empty. Nothing is copied back from human_questions,
            // since that table is already gone.
            migrationBuilder.AddColumn<long>(
                name: "ActivitySequence",
                table: "tool_results",
                type: "INTEGER",
                nullable: true);

            // Nullable, so the restored rows get null.
            migrationBuilder.AddColumn<long>(
                name: "RequestCreatedTicks",
                table: "tool_results",
                type: "INTEGER",
                nullable: true);

            // Nullable, so every restored row has no deadline.
            migrationBuilder.AddColumn<long>(
                name: "RequestDeadlineTicks",
                table: "tool_results",
                type: "INTEGER",
                nullable: true);

            // Non-nullable with a default of 0, so every existing tool_results row comes back with
            // RequestState 0.
            migrationBuilder.AddColumn<int>(
                name: "RequestState",
                table: "tool_results",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Nullable, so all restored rows have no user request. The SQL copy in Up would
            // therefore find nothing to copy if it were run again.
            migrationBuilder.AddColumn<string>(
                name: "UserRequest",
                table: "tool_results",
                type: "TEXT",
                nullable: true);

            // Created only after ActivitySequence has been re-added, because the index includes
            // that column.
            migrationBuilder.CreateIndex(
                name: "IX_tool_results_OriginKind_OriginId_ActivitySequence",
                table: "tool_results",
                columns: new[] { "OriginKind", "OriginId", "ActivitySequence" });
        }
    }
}
