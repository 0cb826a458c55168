/*
 * Creates two tables in the "memory" schema when the migration is applied: one holding a row per
 * operation run for an owner, and one recording numbered attachment positions per input delivery.
 * Each table has a foreign key to a parent table (sessions, input_deliveries) that must already
 * exist when this runs, and deleting a parent row deletes its child rows.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable enable

namespace Taldenix.Search.Service.Storage.Migrations
{
	[DbContext(typeof(Taldenix.Search.Service.Storage.Pgsql.MemoryDbContext))]
	[Migration("20261104184750_MemoryStorePostgreSql")]
	public partial class MemoryStorePostgreSql : Migration
	{
		/// <inheritdoc />
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The *json columns are plain text rather than jsonb, so PostgreSQL stores their
			// contents without checking that they are valid JSON.
			migrationBuilder.CreateTable(
				name: "usage_operations",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<string>(type: "text", nullable: false),
					ownerid = table.Column<string>(type: "text", nullable: false),
					operationname = table.Column<string>(type: "text", nullable: false),
					startedatutc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
					completedatutc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
					succeeded = table.Column<bool>(type: "boolean", nullable: false),
					durationms = table.Column<long>(type: "bigint", nullable: false),
					statuscodehint = table.Column<int>(type: "integer", nullable: true),
					attemptnumber = table.Column<int>(type: "integer", nullable: false),
					faulted = table.Column<bool>(type: "boolean", nullable: false),
					errorcode = table.Column<string>(type: "text", nullable: true),
					timingsjson = table.Column<string>(type: "text", nullable: true),
					inputsjson = table.Column<string>(type: "text", nullable: true),
					outputsjson = table.Column<string>(type: "text", nullable: true),
					quotasjson = table.Column<string>(type: "text", nullable: true)
				},
				constraints: table =>
				{
					// With ownerid first in the composite key, the same id may repeat under
					// different owners but only once per owner.
					table.PrimaryKey("PK_usage_operations", x => new { x.ownerid, x.id });
					// Deleting a sessions row also deletes every usage row whose ownerid matches
					// its id.
					table.ForeignKey(
						name: "FK_usage_operations_sessions_ownerid",
						column: x => x.ownerid,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// An attachment row carries only its input and its position, with no other data.
			migrationBuilder.CreateTable(
				name: "input_attachments",
				schema: "memory",
				columns: table => new
				{
					inputid = table.Column<string>(type: "text", nullable: false),
					index = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					// Each index appears at most once per input, so (A, 0) and (A, 1) can coexist
					// but a second (A, 0) is rejected.
					table.PrimaryKey("PK_input_attachments", x => new { x.inputid, x.index });
					// Removing an input_deliveries row removes all attachment rows that reference
					// it.
					table.ForeignKey(
						name: "FK_input_attachments_input_deliveries_inputid",
						column: x => x.inputid,
						principalSchema: "memory",
						principalTable: "input_deliveries",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});
		}
	}
}
