/*
 * Creates the memory.usage_receipts table in PostgreSQL, where each receipt row belongs to an
 * owner, an operation and a request, and ties every row to its parent usage_operations row.
 */
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Taldenix.Search.Service.Storage.Migrations;

[DbContext(typeof(MemoryDbContext))]
[Migration("20261104184750_MemoryStorePostgreSql")]
public partial class MemoryStorePostgreSql : Migration {
	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder) {
		// The ulong values are stored as signed bigint columns, and id is filled by an identity
		// column when no value is supplied.
		migrationBuilder.CreateTable(name: "usage_receipts", schema: "memory", columns: table => new
		{ id = table.Column<ulong>(type: "bigint", nullable: false).Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn), ownerid = table.Column<ulong>(type: "bigint", nullable: false), operationid = table.Column<ulong>(type: "bigint", nullable: false), requestid = table.Column<ulong>(type: "bigint", nullable: false) }, constraints: table => {
			// The composite key allows at most one receipt per request within an owner's
			// operation, so inserting the same triple twice fails.
			table.PrimaryKey(name: "PK_usage_receipts", x => new {
				x.ownerid,
				x.operationid,
				x.requestid
			});
			// Deleting a usage_operations row also deletes its receipts.
			table.ForeignKey(name: "FK_usage_receipts_usage_operations_ownerid_operationid", columns: x => new {
				x.ownerid,
				x.operationid
			}, principalSchema: "memory", principalTable: "usage_operations", principalColumns: new[] { "ownerid", "id" }, onDelete: ReferentialAction.Cascade);
		});
	}
}
