#pragma warning disable CS8618, CS0219, CS1591, CS0436

namespace Taldenix.Search.Service.Storage.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::Taldenix.Search.Service.Storage.MemoryDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261104184750_MemoryStorePostgreSql")]
    public partial class MemoryStorePostgreSql
        : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "context_replacements",
                schema: "memory",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    executioncontextid = table.Column<long>(type: "bigint", nullable: false),
                    acceptedcheckpointid = table.Column<long>(type: "bigint", nullable: false),
                    originalcheckpointid = table.Column<long>(type: "bigint", nullable: false),
                    index = table.Column<int>(type: "integer", nullable: false),
                    originaltext = table.Column<string>(type: "text", nullable: false),
                    ReplacementText = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                    {
                        table.PrimaryKey("PK_context_replacements", x => x.id);
                        table.ForeignKey(
                                name: "FK_context_replacements_context_checkpoints_executioncontextid~",
                                columns: x => new { x.executioncontextid, x.acceptedcheckpointid },
                                principalSchema: "memory",
                                principalTable: "context_checkpoints",
                                principalColumns: new[] { "executioncontextid", "id" },
                                onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                        table.ForeignKey(
                                name: "FK_context_replacements_context_checkpoints_executioncontexti~1",
                                columns: x => new { x.executioncontextid, x.originalcheckpointid },
                                principalSchema: "memory",
                                principalTable: "context_checkpoints",
                                principalColumns: new[] { "executioncontextid", "id" },
                                onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    });
}
}
}
