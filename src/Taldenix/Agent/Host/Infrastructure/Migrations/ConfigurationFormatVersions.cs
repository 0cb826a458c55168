using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>
    /// Adds the format version of the stored execution configuration to the three tables that hold
    /// one; rows written before it read as version 0.
    /// </summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260930144955_ConfigurationFormatVersions")]
    public class ConfigurationFormatVersions : Migration
    {
        private static readonly string[] Tables = ["native_context_checkpoints", "execution_contexts", "context_replacements"];

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables)
                migrationBuilder.AddColumn<int>(name: "ConfigurationFormatVersion", table: table, type: "INTEGER", nullable: false, defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables)
                migrationBuilder.DropColumn(name: "ConfigurationFormatVersion", table: table);
        }
    }
}
