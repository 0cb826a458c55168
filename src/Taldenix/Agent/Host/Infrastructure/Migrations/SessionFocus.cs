using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Adds the session focus column that HumanQuestions finds.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261007011759_SessionFocus")]
    public class SessionFocus : Migration
    {
        /// <summary>Tables this step rebuilds take their shape from the next migration's model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new HumanQuestions().TargetModel;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Focus",
                table: "sessions",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Focus",
                table: "sessions");
        }
    }
}

