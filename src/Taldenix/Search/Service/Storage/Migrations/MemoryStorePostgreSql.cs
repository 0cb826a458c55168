/*
 * Creates and removes the whole PostgreSQL schema of the memory store as one Entity Framework Core
 * migration. Up first ensures the memory schema, the pg_trgm extension and a sequence, then
 * creates the tables in an order where each inline foreign key points only at the same table or an
 * earlier one, and adds the remaining keys once every table exists. Raw SQL then makes every
 * foreign key deferrable, adds a path-digest function with expression indexes, and installs
 * trigger functions that queue indexing work, keep source counters and release files nothing
 * holds. Down undoes these steps in reverse dependency order, driven by the same Triggers list
 * that Up uses.
 */
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using NpgsqlTypes;
#nullable disable

namespace Taldenix.Search.Service.Storage.Migrations {
	public partial class MemoryStorePostgreSql : Migration {
		/// <summary>
		/// Builds the whole store the model describes: the schema, pg_trgm, the worker sequence and
		/// every table with its keys and indexes, then the path digest with its indexes and the
		/// triggers that Down removes.
		/// </summary>
		protected override void Up(MigrationBuilder migrationBuilder) {
			// Every table, sequence, function and index below names this schema explicitly.
			// EnsureSchema creates it only when it is absent, so running against a database that
			// already has the schema does not fail at this step.
			migrationBuilder.EnsureSchema(
				name: "memory");

			// Enables the pg_trgm extension on the database. It must exist before
			// ix_index_names_trigram is built, because that index uses the gin_trgm_ops operator
			// class the extension provides.
			migrationBuilder.AlterDatabase()
				.Annotation("Npgsql:PostgresExtension:pg_trgm", ",,");

			// With startValue and minValue both 0, the first nextval on this sequence returns 0
			// and later calls return 1, 2 and so on, so 0 is a real value rather than an unset
			// marker. No column default in this migration draws from it, and Down drops it only
			// after every table is gone.
			migrationBuilder.CreateSequence(
				name: "worker_sequence",
				schema: "memory",
				startValue: 0L,
				minValue: 0L);

			// Each message body is text stored with its own format kind and version, and plaintext
			// is nullable. model_responses and history_nodes both refer to these rows with
			// RESTRICT, so a chat message cannot be deleted while either still points at it.
			migrationBuilder.CreateTable(
				name: "chat_messages",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					message = table.Column<string>(type: "text", nullable: false),
					messageformatkind = table.Column<string>(type: "text", nullable: false),
					messageformatversion = table.Column<int>(type: "integer", nullable: false),
					plaintext = table.Column<string>(type: "text", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_chat_messages", x => x.id);
				});

			// Deltas form chains through parentdeltaid, a nullable self-reference; a null parent
			// marks the start of a chain. Each delta stores a binary header and a sha256 as bytea
			// plus integer depth, length and entry counts, while its entries live in
			// context_delta_entries.
			migrationBuilder.CreateTable(
				name: "context_deltas",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					depth = table.Column<int>(type: "integer", nullable: false),
					entriesoffset = table.Column<int>(type: "integer", nullable: true),
					entrycount = table.Column<int>(type: "integer", nullable: false),
					formatkind = table.Column<string>(type: "text", nullable: false),
					formatversion = table.Column<int>(type: "integer", nullable: false),
					header = table.Column<byte[]>(type: "bytea", nullable: false),
					keptentries = table.Column<int>(type: "integer", nullable: false),
					length = table.Column<int>(type: "integer", nullable: false),
					parentdeltaid = table.Column<Guid>(type: "uuid", nullable: true),
					sha256 = table.Column<byte[]>(type: "bytea", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_context_deltas", x => x.id);
					// RESTRICT on the self-reference means a delta with children cannot be deleted
					// until its children are, so removing a chain has to go from the leaves back
					// toward the root. Checkpoints, fork boundaries and native checkpoints that
					// name a delta block its deletion in the same way.
					table.ForeignKey(
						name: "FK_context_deltas_context_deltas_parentdeltaid",
						column: x => x.parentdeltaid,
						principalSchema: "memory",
						principalTable: "context_deltas",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Keyed by (sourceid, index), so each source holds at most one blob per index. ownerid
			// gets its own index, IX_context_media_ownerid, but no foreign key, so nothing in the
			// database ties it to an existing row.
			migrationBuilder.CreateTable(
				name: "context_media",
				schema: "memory",
				columns: table => new
				{
					sourceid = table.Column<Guid>(type: "uuid", nullable: false),
					index = table.Column<int>(type: "integer", nullable: false),
					data = table.Column<byte[]>(type: "bytea", nullable: false),
					ownerid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_context_media", x => new { x.sourceid, x.index });
				});

			// One original per unitid, stored as bytes with a format kind and version beside them;
			// like context_media it carries an indexed ownerid that no foreign key checks.
			migrationBuilder.CreateTable(
				name: "context_prompt_originals",
				schema: "memory",
				columns: table => new
				{
					unitid = table.Column<Guid>(type: "uuid", nullable: false),
					content = table.Column<byte[]>(type: "bytea", nullable: false),
					formatkind = table.Column<string>(type: "text", nullable: false),
					formatversion = table.Column<int>(type: "integer", nullable: false),
					ownerid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_context_prompt_originals", x => x.unitid);
				});

			// Holds messages between senders and recipients, with created and deadline as bigint
			// values and a revision counter. The table has no foreign keys: replyto, inputid and
			// outcomeinputid are plain uuids, and uniqueness of (senderid, runid, invocationid)
			// comes from an index, not from the primary key.
			migrationBuilder.CreateTable(
				name: "conversation_messages",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					created = table.Column<long>(type: "bigint", nullable: false),
					creatorpluginid = table.Column<string>(type: "text", nullable: false),
					deadline = table.Column<long>(type: "bigint", nullable: true),
					inputid = table.Column<Guid>(type: "uuid", nullable: false),
					invocationid = table.Column<string>(type: "text", nullable: false),
					kind = table.Column<int>(type: "integer", nullable: false),
					outcomeinputid = table.Column<Guid>(type: "uuid", nullable: true),
					questionstate = table.Column<int>(type: "integer", nullable: true),
					recipientid = table.Column<Guid>(type: "uuid", nullable: false),
					recipientkind = table.Column<int>(type: "integer", nullable: false),
					replyto = table.Column<Guid>(type: "uuid", nullable: true),
					request = table.Column<string>(type: "text", nullable: false),
					revision = table.Column<long>(type: "bigint", nullable: false),
					runid = table.Column<Guid>(type: "uuid", nullable: false),
					senderid = table.Column<Guid>(type: "uuid", nullable: false),
					senderkind = table.Column<int>(type: "integer", nullable: false),
					text = table.Column<string>(type: "text", nullable: false),
					waitforreply = table.Column<bool>(type: "boolean", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_conversation_messages", x => x.id);
				});

			// No foreign keys: sessionid, runid and relatedquestionid are plain uuids.
			// createdticks is required and closedticks nullable, and the unique index on
			// (sessionid, runid, invocationid) allows one question per invocation within a run and
			// session.
			migrationBuilder.CreateTable(
				name: "human_questions",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					answer = table.Column<string>(type: "text", nullable: true),
					answerdisplay = table.Column<string>(type: "text", nullable: true),
					closedticks = table.Column<long>(type: "bigint", nullable: true),
					createdticks = table.Column<long>(type: "bigint", nullable: false),
					invocationid = table.Column<string>(type: "text", nullable: false),
					payload = table.Column<string>(type: "text", nullable: false),
					pluginid = table.Column<string>(type: "text", nullable: false),
					relatedquestionid = table.Column<Guid>(type: "uuid", nullable: true),
					runid = table.Column<Guid>(type: "uuid", nullable: false),
					sessionid = table.Column<Guid>(type: "uuid", nullable: false),
					state = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_human_questions", x => x.id);
				});

			// Keyed only by mutationid, so recording an outcome twice for the same mutation fails
			// with a key violation instead of adding a second row; requestsha256 and result are
			// nullable, while state is required.
			migrationBuilder.CreateTable(
				name: "mutation_outcomes",
				schema: "memory",
				columns: table => new
				{
					mutationid = table.Column<Guid>(type: "uuid", nullable: false),
					requestsha256 = table.Column<string>(type: "text", nullable: true),
					result = table.Column<string>(type: "text", nullable: true),
					state = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_mutation_outcomes", x => x.mutationid);
				});

			// width, height and png are all nullable, so a record can exist with no rendered
			// image; originallength is bigint, so sizes past 2 GiB fit. Deleting a preview is
			// refused while worker_turn_preview_links, history_preview_links or
			// pending_preview_links rows point at it, but it cascades through message_attachments
			// and session_attachment_grants.
			migrationBuilder.CreateTable(
				name: "preview_records",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					classification = table.Column<int>(type: "integer", nullable: false),
					height = table.Column<int>(type: "integer", nullable: true),
					mediatype = table.Column<string>(type: "text", nullable: false),
					name = table.Column<string>(type: "text", nullable: false),
					originallength = table.Column<long>(type: "bigint", nullable: false),
					png = table.Column<byte[]>(type: "bytea", nullable: true),
					snapshotpath = table.Column<string>(type: "text", nullable: true),
					sourcepath = table.Column<string>(type: "text", nullable: true),
					status = table.Column<int>(type: "integer", nullable: false),
					unavailablereason = table.Column<string>(type: "text", nullable: true),
					width = table.Column<int>(type: "integer", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_preview_records", x => x.id);
				});

			// Only accountkey and workingdirectory are required text; position and revision are
			// bigint counters. workingdirectory is indexed by digest in
			// IX_projects_workingdirectory, not by value. Sessions refer to projects with
			// RESTRICT, so a project with sessions cannot be deleted, while records pointing at it
			// have their projectid set to null.
			migrationBuilder.CreateTable(
				name: "projects",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					accountkey = table.Column<string>(type: "text", nullable: false),
					agentname = table.Column<string>(type: "text", nullable: true),
					archived = table.Column<bool>(type: "boolean", nullable: false),
					color = table.Column<string>(type: "text", nullable: true),
					defaultmodel = table.Column<string>(type: "text", nullable: true),
					directories = table.Column<string>(type: "text", nullable: true),
					filepermission = table.Column<int>(type: "integer", nullable: true),
					icon = table.Column<string>(type: "text", nullable: true),
					instructions = table.Column<string>(type: "text", nullable: true),
					name = table.Column<string>(type: "text", nullable: true),
					position = table.Column<long>(type: "bigint", nullable: false),
					revision = table.Column<long>(type: "bigint", nullable: false),
					workingdirectory = table.Column<string>(type: "text", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_projects", x => x.id);
				});

			// itemcount, pendingcount and unavailablecount default to 0 and are then kept by
			// update_source_counts on index_items. For example, inserting an index item with state
			// 0 for a source adds 1 to itemcount and pendingcount; updating it to state 2 takes 1
			// from pendingcount and adds 1 to unavailablecount, leaving itemcount as it was;
			// deleting it then takes 1 from itemcount and unavailablecount.
			migrationBuilder.CreateTable(
				name: "sources",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					application = table.Column<string>(type: "text", nullable: true),
					availability = table.Column<int>(type: "integer", nullable: false),
					draft = table.Column<bool>(type: "boolean", nullable: false),
					exclusions = table.Column<string>(type: "text", nullable: false),
					itemcount = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
					kind = table.Column<int>(type: "integer", nullable: false),
					name = table.Column<string>(type: "text", nullable: false),
					pendingcount = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
					revision = table.Column<long>(type: "bigint", nullable: false),
					rootpath = table.Column<string>(type: "text", nullable: true),
					unavailablecount = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
					unavailablereason = table.Column<string>(type: "text", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_sources", x => x.id);
				});

			// A payload can back at most one tool result, since IX_tool_results_payloadid is
			// unique, and tool_results refer to it with RESTRICT, so a payload cannot be deleted
			// while a tool result still uses it.
			migrationBuilder.CreateTable(
				name: "tool_result_payloads",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					payload = table.Column<string>(type: "text", nullable: false),
					plaintext = table.Column<string>(type: "text", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tool_result_payloads", x => x.id);
				});

			// messageid is both required and unique (IX_model_responses_messageid), giving a
			// one-to-one link to chat_messages. originkind and originid have no foreign key and
			// are indexed together in that order.
			migrationBuilder.CreateTable(
				name: "model_responses",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					execution = table.Column<string>(type: "text", nullable: false),
					executioncontextid = table.Column<Guid>(type: "uuid", nullable: false),
					messageid = table.Column<Guid>(type: "uuid", nullable: false),
					originid = table.Column<Guid>(type: "uuid", nullable: false),
					originkind = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_model_responses", x => x.id);
					// RESTRICT keeps the chat message while a response names it; to delete both,
					// the response row has to be deleted first.
					table.ForeignKey(
						name: "FK_model_responses_chat_messages_messageid",
						column: x => x.messageid,
						principalSchema: "memory",
						principalTable: "chat_messages",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Entries are keyed by (deltaid, index), so one delta cannot hold two entries at the
			// same index; each entry carries its data and a hash as bytea.
			migrationBuilder.CreateTable(
				name: "context_delta_entries",
				schema: "memory",
				columns: table => new
				{
					deltaid = table.Column<Guid>(type: "uuid", nullable: false),
					index = table.Column<int>(type: "integer", nullable: false),
					data = table.Column<byte[]>(type: "bytea", nullable: false),
					hash = table.Column<byte[]>(type: "bytea", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_context_delta_entries", x => new { x.deltaid, x.index });
					// CASCADE means deleting a delta removes all of its entries in the same
					// statement, unlike the RESTRICT keys that checkpoints and fork boundaries
					// hold on the same delta, which block the delete instead.
					table.ForeignKey(
						name: "FK_context_delta_entries_context_deltas_deltaid",
						column: x => x.deltaid,
						principalSchema: "memory",
						principalTable: "context_deltas",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// A repository belongs to one source and is deleted with it through CASCADE, which in
			// turn deletes its branches, its worktrees and the files whose repositoryid names it.
			// commondirectory is indexed by digest together with sourceid in
			// IX_git_repositories_sourceid_commondirectory.
			migrationBuilder.CreateTable(
				name: "git_repositories",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					commondirectory = table.Column<string>(type: "text", nullable: false),
					objectformat = table.Column<string>(type: "text", nullable: false),
					sourceid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_git_repositories", x => x.id);
					table.ForeignKey(
						name: "FK_git_repositories_sources_sourceid",
						column: x => x.sourceid,
						principalSchema: "memory",
						principalTable: "sources",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// history_nodes_index reads transcriptsourceid from the row with singleton = 1 each
			// time a node carrying a message is inserted, so that row's value decides which source
			// new transcript index items are counted under.
			migrationBuilder.CreateTable(
				name: "store_identity",
				schema: "memory",
				columns: table => new
				{
					singleton = table.Column<int>(type: "integer", nullable: false),
					attachmentsfolder = table.Column<string>(type: "text", nullable: true),
					importoperationid = table.Column<Guid>(type: "uuid", nullable: true),
					lastopenattemptid = table.Column<string>(type: "text", nullable: true),
					lastopenoperationid = table.Column<string>(type: "text", nullable: true),
					lastopenpackagefingerprint = table.Column<string>(type: "text", nullable: true),
					lastopenpluginid = table.Column<string>(type: "text", nullable: true),
					lastopenpluginversion = table.Column<string>(type: "text", nullable: true),
					lastopenservicebuilddigest = table.Column<string>(type: "text", nullable: true),
					ocrlanguages = table.Column<string>(type: "text", nullable: false),
					processingrevision = table.Column<long>(type: "bigint", nullable: false),
					readablefrom = table.Column<string>(type: "text", nullable: true),
					storeid = table.Column<string>(type: "text", nullable: false),
					transcriptsourceid = table.Column<Guid>(type: "uuid", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_store_identity", x => x.singleton);
					// Unquoted, Singleton folds to the lowercase column singleton, so the check
					// reads the key column. Inserting a second row with singleton 2 fails this
					// check, and a second row with 1 fails the primary key, so the table holds at
					// most one row.
					table.CheckConstraint("CK_store_identity_Singleton", "Singleton = 1");
					// SET NULL keeps the identity row when the transcript source is deleted and
					// only clears transcriptsourceid. After that, history_nodes_index inserts
					// index items with a null sourceid, and update_source_counts skips them
					// because it only touches rows whose sourceid is not null.
					table.ForeignKey(
						name: "FK_store_identity_sources_transcriptsourceid",
						column: x => x.transcriptsourceid,
						principalSchema: "memory",
						principalTable: "sources",
						principalColumn: "id",
						onDelete: ReferentialAction.SetNull);
				});

			// Unique on (runid, invocationid) and on payloadid through their indexes, so a run
			// records one result per invocation and no two results share a payload.
			// retryfingerprint is required here and also forms part of the unique key on
			// tool_projections.
			migrationBuilder.CreateTable(
				name: "tool_results",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					disposition = table.Column<int>(type: "integer", nullable: false),
					feature = table.Column<string>(type: "text", nullable: true),
					invocationid = table.Column<string>(type: "text", nullable: false),
					originid = table.Column<Guid>(type: "uuid", nullable: false),
					originkind = table.Column<int>(type: "integer", nullable: false),
					payloadid = table.Column<Guid>(type: "uuid", nullable: false),
					retryfingerprint = table.Column<string>(type: "text", nullable: false),
					runid = table.Column<Guid>(type: "uuid", nullable: false),
					toolid = table.Column<string>(type: "text", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tool_results", x => x.id);
					table.ForeignKey(
						name: "FK_tool_results_tool_result_payloads_payloadid",
						column: x => x.payloadid,
						principalSchema: "memory",
						principalTable: "tool_result_payloads",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// refname is indexed by digest together with repositoryid, and commitid is nullable
			// text. Deleting a branch cascades to the file_commits rows that name it and only
			// clears branchid on git_worktrees, leaving the worktree in place.
			migrationBuilder.CreateTable(
				name: "git_branches",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					commitid = table.Column<string>(type: "text", nullable: true),
					refname = table.Column<string>(type: "text", nullable: false),
					repositoryid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_git_branches", x => x.id);
					table.ForeignKey(
						name: "FK_git_branches_git_repositories_repositoryid",
						column: x => x.repositoryid,
						principalSchema: "memory",
						principalTable: "git_repositories",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// The two keys act differently: losing the branch only clears branchid (SET NULL),
			// while losing the repository deletes the worktree (CASCADE), which in turn removes
			// its worktree_files rows and the files whose worktreeid names it.
			migrationBuilder.CreateTable(
				name: "git_worktrees",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					branchid = table.Column<Guid>(type: "uuid", nullable: true),
					commitid = table.Column<string>(type: "text", nullable: true),
					path = table.Column<string>(type: "text", nullable: false),
					repositoryid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_git_worktrees", x => x.id);
					table.ForeignKey(
						name: "FK_git_worktrees_git_branches_branchid",
						column: x => x.branchid,
						principalSchema: "memory",
						principalTable: "git_branches",
						principalColumn: "id",
						onDelete: ReferentialAction.SetNull);
					table.ForeignKey(
						name: "FK_git_worktrees_git_repositories_repositoryid",
						column: x => x.repositoryid,
						principalSchema: "memory",
						principalTable: "git_repositories",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// Keyed by (nodeid, position) with no other columns, so each preview-link position is
			// queued at most once; history_preview_links_attach inserts with ON CONFLICT DO
			// NOTHING, so a repeated insert for the same position is ignored. The key to
			// history_nodes is added once that table exists, as
			// FK_attachment_queue_history_nodes_nodeid.
			migrationBuilder.CreateTable(
				name: "attachment_queue",
				schema: "memory",
				columns: table => new
				{
					nodeid = table.Column<Guid>(type: "uuid", nullable: false),
					position = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_attachment_queue", x => new { x.nodeid, x.position });
				});

			// Keyed by responseid, with (workerid, number) unique, so each worker's turn numbers
			// do not repeat. created, started, ended and activeticks are bigint values, with
			// started and ended nullable. The workerid key to sessions is added after sessions is
			// created.
			migrationBuilder.CreateTable(
				name: "background_worker_turns",
				schema: "memory",
				columns: table => new
				{
					responseid = table.Column<Guid>(type: "uuid", nullable: false),
					activeticks = table.Column<long>(type: "bigint", nullable: false),
					completiondigest = table.Column<string>(type: "text", nullable: true),
					created = table.Column<long>(type: "bigint", nullable: false),
					ended = table.Column<long>(type: "bigint", nullable: true),
					number = table.Column<long>(type: "bigint", nullable: false),
					outcome = table.Column<string>(type: "text", nullable: true),
					prompt = table.Column<string>(type: "text", nullable: false),
					started = table.Column<long>(type: "bigint", nullable: true),
					workerid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_background_worker_turns", x => x.responseid);
				});

			// An ordered list of previews per worker turn, keyed by (responseid, position). Both
			// keys are RESTRICT, so neither the turn nor a linked preview can be deleted while a
			// link row remains.
			migrationBuilder.CreateTable(
				name: "worker_turn_preview_links",
				schema: "memory",
				columns: table => new
				{
					responseid = table.Column<Guid>(type: "uuid", nullable: false),
					position = table.Column<int>(type: "integer", nullable: false),
					previewid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_worker_turn_preview_links", x => new { x.responseid, x.position });
					table.ForeignKey(
						name: "FK_worker_turn_preview_links_background_worker_turns_responseid",
						column: x => x.responseid,
						principalSchema: "memory",
						principalTable: "background_worker_turns",
						principalColumn: "responseid",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_worker_turn_preview_links_preview_records_previewid",
						column: x => x.previewid,
						principalSchema: "memory",
						principalTable: "preview_records",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Each checkpoint belongs to one execution context and names a delta, and
			// (executioncontextid, storeversion) is unique, so a context has at most one
			// checkpoint per store version. The keys to execution_contexts and history_nodes are
			// added near the end of Up.
			migrationBuilder.CreateTable(
				name: "context_checkpoints",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					contextdeltaid = table.Column<Guid>(type: "uuid", nullable: false),
					executioncontextid = table.Column<Guid>(type: "uuid", nullable: false),
					headnodeid = table.Column<Guid>(type: "uuid", nullable: true),
					storeversion = table.Column<long>(type: "bigint", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_context_checkpoints", x => x.id);
					// Lets context_replacements reference (executioncontextid, id) as a pair;
					// PostgreSQL requires a unique constraint on exactly the columns a composite
					// foreign key points at, even though id alone is already the primary key.
					table.UniqueConstraint("AK_context_checkpoints_executioncontextid_id", x => new { x.executioncontextid, x.id });
					table.ForeignKey(
						name: "FK_context_checkpoints_context_deltas_contextdeltaid",
						column: x => x.contextdeltaid,
						principalSchema: "memory",
						principalTable: "context_deltas",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Both checkpoint references include executioncontextid, so each checkpoint a
			// replacement names must belong to the replacement's own execution context; a
			// checkpoint id from another context fails the key even though that id exists.
			// originalcheckpointid is also unique on its own, so a checkpoint can be the original
			// of only one replacement.
			migrationBuilder.CreateTable(
				name: "context_replacements",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					acceptedcheckpointid = table.Column<Guid>(type: "uuid", nullable: true),
					configuration = table.Column<string>(type: "text", nullable: false),
					configurationformatversion = table.Column<int>(type: "integer", nullable: false),
					executioncontextid = table.Column<Guid>(type: "uuid", nullable: false),
					originalcheckpointid = table.Column<Guid>(type: "uuid", nullable: false),
					precontinuationmigrationproposal = table.Column<string>(type: "text", nullable: true),
					proposal = table.Column<string>(type: "text", nullable: false),
					proposalformatkind = table.Column<string>(type: "text", nullable: false),
					proposalformatversion = table.Column<int>(type: "integer", nullable: false),
					selectionrevision = table.Column<long>(type: "bigint", nullable: false),
					state = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_context_replacements", x => x.id);
					// acceptedcheckpointid is nullable, and under PostgreSQL's default MATCH
					// SIMPLE a composite key with any null column is not checked, so a replacement
					// with no accepted checkpoint passes; once it is set, the pair (context,
					// accepted) must match a checkpoint row.
					table.ForeignKey(
						name: "FK_context_replacements_context_checkpoints_executioncontextid~",
						columns: x => new { x.executioncontextid, x.acceptedcheckpointid },
						principalSchema: "memory",
						principalTable: "context_checkpoints",
						principalColumns: new[] { "executioncontextid", "id" },
						onDelete: ReferentialAction.Restrict);
					// Both columns of this pair are required, so it is checked on every row, and
					// RESTRICT keeps the original checkpoint from being deleted while the
					// replacement exists.
					table.ForeignKey(
						name: "FK_context_replacements_context_checkpoints_executioncontexti~1",
						columns: x => new { x.executioncontextid, x.originalcheckpointid },
						principalSchema: "memory",
						principalTable: "context_checkpoints",
						principalColumns: new[] { "executioncontextid", "id" },
						onDelete: ReferentialAction.Restrict);
				});

			// Each context has one owner, and (ownerid, sequence) is unique, so an owner's
			// contexts are numbered without repeats. sourcecontextid is a plain nullable uuid with
			// no key. The ownerid key to sessions is added after sessions is created.
			migrationBuilder.CreateTable(
				name: "execution_contexts",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					configuration = table.Column<string>(type: "text", nullable: false),
					configurationformatversion = table.Column<int>(type: "integer", nullable: false),
					nativehandle = table.Column<string>(type: "text", nullable: true),
					ownerid = table.Column<Guid>(type: "uuid", nullable: false),
					sequence = table.Column<long>(type: "bigint", nullable: false),
					sourcecontextid = table.Column<Guid>(type: "uuid", nullable: true),
					storeversion = table.Column<long>(type: "bigint", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_execution_contexts", x => x.id);
					// Makes (ownerid, id) referenceable as a pair; sessions and tool_projections
					// point at it, so a referencing row cannot name a context that belongs to a
					// different owner.
					table.UniqueConstraint("AK_execution_contexts_ownerid_id", x => new { x.ownerid, x.id });
				});

			// A projection names its tool result, an execution context and that context's owner.
			// Two unique indexes apply: (toolresultid, destination, retryfingerprint) and
			// (toolresultid, sequence).
			migrationBuilder.CreateTable(
				name: "tool_projections",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					destination = table.Column<string>(type: "text", nullable: false),
					executioncontextid = table.Column<Guid>(type: "uuid", nullable: false),
					ownerid = table.Column<Guid>(type: "uuid", nullable: false),
					payload = table.Column<string>(type: "text", nullable: false),
					retryfingerprint = table.Column<string>(type: "text", nullable: false),
					sequence = table.Column<long>(type: "bigint", nullable: false),
					toolresultid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tool_projections", x => x.id);
					// Both columns are required, so this pair is checked on every row:
					// executioncontextid must belong to a context whose ownerid equals this row's
					// ownerid.
					table.ForeignKey(
						name: "FK_tool_projections_execution_contexts_ownerid_executioncontex~",
						columns: x => new { x.ownerid, x.executioncontextid },
						principalSchema: "memory",
						principalTable: "execution_contexts",
						principalColumns: new[] { "ownerid", "id" },
						onDelete: ReferentialAction.Restrict);
					// RESTRICT: a tool result with projections cannot be deleted until the
					// projections are.
					table.ForeignKey(
						name: "FK_tool_projections_tool_results_toolresultid",
						column: x => x.toolresultid,
						principalSchema: "memory",
						principalTable: "tool_results",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Records the commit a file has on a branch, one row per (fileid, branchid). Deleting
			// either the branch or the file removes the row by CASCADE; the key to files is added
			// after files is created.
			migrationBuilder.CreateTable(
				name: "file_commits",
				schema: "memory",
				columns: table => new
				{
					fileid = table.Column<Guid>(type: "uuid", nullable: false),
					branchid = table.Column<Guid>(type: "uuid", nullable: false),
					commitid = table.Column<string>(type: "text", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_file_commits", x => new { x.fileid, x.branchid });
					table.ForeignKey(
						name: "FK_file_commits_git_branches_branchid",
						column: x => x.branchid,
						principalSchema: "memory",
						principalTable: "git_branches",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// recordid is both primary key and, through FK_files_records_recordid, a reference to
			// records.id, so every file row shares its id with a records row and is deleted with
			// that record. The location columns repositoryid, worktreeid and path are nullable,
			// and the check below limits how they combine.
			migrationBuilder.CreateTable(
				name: "files",
				schema: "memory",
				columns: table => new
				{
					recordid = table.Column<Guid>(type: "uuid", nullable: false),
					bytelength = table.Column<long>(type: "bigint", nullable: false),
					gitmode = table.Column<string>(type: "text", nullable: true),
					gitobjectid = table.Column<string>(type: "text", nullable: true),
					mediatype = table.Column<string>(type: "text", nullable: false),
					missing = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
					modifiedticks = table.Column<long>(type: "bigint", nullable: true),
					path = table.Column<string>(type: "text", nullable: true),
					relativepath = table.Column<string>(type: "text", nullable: false),
					repositoryid = table.Column<Guid>(type: "uuid", nullable: true),
					sha256 = table.Column<string>(type: "text", nullable: false),
					sourceid = table.Column<Guid>(type: "uuid", nullable: true),
					transcript = table.Column<string>(type: "text", nullable: true),
					worktreeid = table.Column<Guid>(type: "uuid", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_files", x => x.recordid);
					// When gitobjectid is set, the row must name a repository and leave worktreeid
					// and path null; when gitobjectid is null the check passes whatever the other
					// columns hold. For example, gitobjectid set with a path fails, while
					// gitobjectid null with both worktreeid and path set passes.
					table.CheckConstraint("CK_files_Location", "(GitObjectId IS NULL) OR (RepositoryId IS NOT NULL AND WorktreeId IS NULL AND Path IS NULL)");
					// CASCADE from repositories and worktrees deletes file rows directly, but such
					// a delete does not remove the matching records row, because the key runs from
					// files to records and not the other way.
					table.ForeignKey(
						name: "FK_files_git_repositories_repositoryid",
						column: x => x.repositoryid,
						principalSchema: "memory",
						principalTable: "git_repositories",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
					table.ForeignKey(
						name: "FK_files_git_worktrees_worktreeid",
						column: x => x.worktreeid,
						principalSchema: "memory",
						principalTable: "git_worktrees",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
					// SET NULL: deleting a source keeps its files and clears sourceid, and
					// message_attachments_release only releases files whose sourceid is null, so
					// such files become releasable once their last attachment goes.
					table.ForeignKey(
						name: "FK_files_sources_sourceid",
						column: x => x.sourceid,
						principalSchema: "memory",
						principalTable: "sources",
						principalColumn: "id",
						onDelete: ReferentialAction.SetNull);
				});

			// Join table between worktrees and files keyed by (worktreeid, fileid). Both keys
			// cascade, so removing a worktree or a file removes its membership rows, and each
			// removed row is a row-level DELETE on this table.
			migrationBuilder.CreateTable(
				name: "worktree_files",
				schema: "memory",
				columns: table => new
				{
					worktreeid = table.Column<Guid>(type: "uuid", nullable: false),
					fileid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_worktree_files", x => new { x.worktreeid, x.fileid });
					table.ForeignKey(
						name: "FK_worktree_files_files_fileid",
						column: x => x.fileid,
						principalSchema: "memory",
						principalTable: "files",
						principalColumn: "recordid",
						onDelete: ReferentialAction.Cascade);
					table.ForeignKey(
						name: "FK_worktree_files_git_worktrees_worktreeid",
						column: x => x.worktreeid,
						principalSchema: "memory",
						principalTable: "git_worktrees",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// A boundary names a delta and a source context; sourcecontextid has no foreign key.
			// headnodeid gets its key to history_nodes only after that table exists, while
			// history_nodes.boundaryid points back here, forming one of the cycles Down breaks
			// first.
			migrationBuilder.CreateTable(
				name: "fork_boundaries",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					configuration = table.Column<string>(type: "text", nullable: false),
					configurationformatversion = table.Column<int>(type: "integer", nullable: false),
					contextdeltaid = table.Column<Guid>(type: "uuid", nullable: false),
					headnodeid = table.Column<Guid>(type: "uuid", nullable: true),
					sourcecontextid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_fork_boundaries", x => x.id);
					table.ForeignKey(
						name: "FK_fork_boundaries_context_deltas_contextdeltaid",
						column: x => x.contextdeltaid,
						principalSchema: "memory",
						principalTable: "context_deltas",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Nodes link to other nodes through parentid and anchor, and a node may name one chat
			// message, model response, tool result and fork boundary; the unique indexes on those
			// four columns keep any of them from being shared by two nodes. originid must name a
			// session once that key is added near the end of Up.
			migrationBuilder.CreateTable(
				name: "history_nodes",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					activitysequence = table.Column<long>(type: "bigint", nullable: true),
					anchor = table.Column<Guid>(type: "uuid", nullable: true),
					boundaryid = table.Column<Guid>(type: "uuid", nullable: true),
					messageid = table.Column<Guid>(type: "uuid", nullable: true),
					originid = table.Column<Guid>(type: "uuid", nullable: false),
					originkind = table.Column<int>(type: "integer", nullable: false),
					parentid = table.Column<Guid>(type: "uuid", nullable: true),
					peer = table.Column<string>(type: "text", nullable: true),
					position = table.Column<int>(type: "integer", nullable: false),
					provenance = table.Column<string>(type: "text", nullable: true),
					responseid = table.Column<Guid>(type: "uuid", nullable: true),
					role = table.Column<string>(type: "text", nullable: false),
					text = table.Column<string>(type: "text", nullable: false),
					toolresultid = table.Column<Guid>(type: "uuid", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_history_nodes", x => x.id);
					table.ForeignKey(
						name: "FK_history_nodes_chat_messages_messageid",
						column: x => x.messageid,
						principalSchema: "memory",
						principalTable: "chat_messages",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_history_nodes_fork_boundaries_boundaryid",
						column: x => x.boundaryid,
						principalSchema: "memory",
						principalTable: "fork_boundaries",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_history_nodes_history_nodes_anchor",
						column: x => x.anchor,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					// RESTRICT on parentid means a node with children cannot be deleted, so
					// removal has to start from the leaves; sessions, checkpoints and fork
					// boundaries that use a node as their head also block its deletion.
					table.ForeignKey(
						name: "FK_history_nodes_history_nodes_parentid",
						column: x => x.parentid,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_history_nodes_model_responses_responseid",
						column: x => x.responseid,
						principalSchema: "memory",
						principalTable: "model_responses",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_history_nodes_tool_results_toolresultid",
						column: x => x.toolresultid,
						principalSchema: "memory",
						principalTable: "tool_results",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Ordered previews per node, keyed by (nodeid, position). Each inserted link is copied
			// into attachment_queue by the insert trigger unless the setting taldenix.full_import
			// is 'on'. When it is unset, current_setting with missing_ok true returns null, and
			// null IS DISTINCT FROM 'on' is true, so the link is still queued; only the exact text
			// 'on' skips it.
			migrationBuilder.CreateTable(
				name: "history_preview_links",
				schema: "memory",
				columns: table => new
				{
					nodeid = table.Column<Guid>(type: "uuid", nullable: false),
					position = table.Column<int>(type: "integer", nullable: false),
					previewid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_history_preview_links", x => new { x.nodeid, x.position });
					table.ForeignKey(
						name: "FK_history_preview_links_history_nodes_nodeid",
						column: x => x.nodeid,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_history_preview_links_preview_records_previewid",
						column: x => x.previewid,
						principalSchema: "memory",
						principalTable: "preview_records",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Links a history node to a file and a preview at a position. All three keys cascade,
			// so deleting the node, the file or the preview removes the attachment row, and that
			// delete lets message_attachments_release drop the file's record when the file has no
			// source and no commit, worktree or attachment still holds it.
			migrationBuilder.CreateTable(
				name: "message_attachments",
				schema: "memory",
				columns: table => new
				{
					messageid = table.Column<Guid>(type: "uuid", nullable: false),
					position = table.Column<int>(type: "integer", nullable: false),
					fileid = table.Column<Guid>(type: "uuid", nullable: false),
					previewid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_message_attachments", x => new { x.messageid, x.position });
					table.ForeignKey(
						name: "FK_message_attachments_files_fileid",
						column: x => x.fileid,
						principalSchema: "memory",
						principalTable: "files",
						principalColumn: "recordid",
						onDelete: ReferentialAction.Cascade);
					table.ForeignKey(
						name: "FK_message_attachments_history_nodes_messageid",
						column: x => x.messageid,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
					table.ForeignKey(
						name: "FK_message_attachments_preview_records_previewid",
						column: x => x.previewid,
						principalSchema: "memory",
						principalTable: "preview_records",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// Unlike context_checkpoints, contextdeltaid here is nullable and boundaryid is free
			// text. (executioncontextid, storeversion) is unique, while (executioncontextid,
			// boundaryid, storeversion) has an ordinary index. The context, delta and head node
			// keys are all RESTRICT.
			migrationBuilder.CreateTable(
				name: "native_context_checkpoints",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					boundaryid = table.Column<string>(type: "text", nullable: true),
					configuration = table.Column<string>(type: "text", nullable: false),
					configurationformatversion = table.Column<int>(type: "integer", nullable: false),
					contextdeltaid = table.Column<Guid>(type: "uuid", nullable: true),
					executioncontextid = table.Column<Guid>(type: "uuid", nullable: false),
					headnodeid = table.Column<Guid>(type: "uuid", nullable: true),
					nativehandle = table.Column<string>(type: "text", nullable: false),
					storeversion = table.Column<long>(type: "bigint", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_native_context_checkpoints", x => x.id);
					table.ForeignKey(
						name: "FK_native_context_checkpoints_context_deltas_contextdeltaid",
						column: x => x.contextdeltaid,
						principalSchema: "memory",
						principalTable: "context_deltas",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_native_context_checkpoints_execution_contexts_executioncont~",
						column: x => x.executioncontextid,
						principalSchema: "memory",
						principalTable: "execution_contexts",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_native_context_checkpoints_history_nodes_headnodeid",
						column: x => x.headnodeid,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Many tables hang from sessions: execution contexts, input deliveries, usage rows,
			// records and background worker turns all reference it. createdworkspaces and
			// readgrants default to the text '[]' and status defaults to 1, so inserts that omit
			// them still satisfy NOT NULL.
			migrationBuilder.CreateTable(
				name: "sessions",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					accountkey = table.Column<string>(type: "text", nullable: false),
					activitysequence = table.Column<long>(type: "bigint", nullable: false),
					allowruntimebackgroundwork = table.Column<bool>(type: "boolean", nullable: false),
					archived = table.Column<bool>(type: "boolean", nullable: false),
					contextselectionrevision = table.Column<long>(type: "bigint", nullable: false),
					created = table.Column<long>(type: "bigint", nullable: false),
					createdworkspaces = table.Column<string>(type: "text", nullable: false, defaultValue: "[]"),
					currentcontextid = table.Column<Guid>(type: "uuid", nullable: true),
					focus = table.Column<string>(type: "text", nullable: false),
					grants = table.Column<string>(type: "text", nullable: false),
					hasunmeasuredusagehistory = table.Column<bool>(type: "boolean", nullable: false),
					headnodeid = table.Column<Guid>(type: "uuid", nullable: true),
					kind = table.Column<int>(type: "integer", nullable: false),
					lifecyclerevision = table.Column<long>(type: "bigint", nullable: false),
					mode = table.Column<int>(type: "integer", nullable: false),
					model = table.Column<string>(type: "text", nullable: true),
					nextpromptsequence = table.Column<long>(type: "bigint", nullable: false),
					originatingsessionid = table.Column<Guid>(type: "uuid", nullable: true),
					ownerpluginid = table.Column<string>(type: "text", nullable: true),
					position = table.Column<long>(type: "bigint", nullable: false),
					primarydirectory = table.Column<string>(type: "text", nullable: true),
					projectid = table.Column<Guid>(type: "uuid", nullable: false),
					projectstopownerid = table.Column<Guid>(type: "uuid", nullable: true),
					queuerevision = table.Column<long>(type: "bigint", nullable: false),
					readgrants = table.Column<string>(type: "text", nullable: false, defaultValue: "[]"),
					revision = table.Column<long>(type: "bigint", nullable: false),
					sourcesessionid = table.Column<Guid>(type: "uuid", nullable: true),
					status = table.Column<int>(type: "integer", nullable: false, defaultValue: 1),
					title = table.Column<string>(type: "text", nullable: false),
					updated = table.Column<long>(type: "bigint", nullable: false),
					usagehistoryinitialized = table.Column<bool>(type: "boolean", nullable: false),
					workerconfiguration = table.Column<string>(type: "text", nullable: true),
					workersequence = table.Column<long>(type: "bigint", nullable: true),
					workspaceblocked = table.Column<bool>(type: "boolean", nullable: false),
					workspaceerror = table.Column<string>(type: "text", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_sessions", x => x.id);
					// Composite key from (id, currentcontextid) to execution_contexts (ownerid,
					// id): the current context must be one whose owner is this very session.
					// currentcontextid is nullable, so a session with no current context skips the
					// check under MATCH SIMPLE.
					table.ForeignKey(
						name: "FK_sessions_execution_contexts_id_currentcontextid",
						columns: x => new { x.id, x.currentcontextid },
						principalSchema: "memory",
						principalTable: "execution_contexts",
						principalColumns: new[] { "ownerid", "id" },
						onDelete: ReferentialAction.Restrict);
					// headnodeid closes a cycle with history_nodes.originid, which points back to
					// sessions; Down drops this key before dropping either table.
					table.ForeignKey(
						name: "FK_sessions_history_nodes_headnodeid",
						column: x => x.headnodeid,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_sessions_projects_projectid",
						column: x => x.projectid,
						principalSchema: "memory",
						principalTable: "projects",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					// Self-reference: a session can name the session it originated from, and
					// RESTRICT stops that origin from being deleted while such a session exists.
					// sourcesessionid and projectstopownerid have no key.
					table.ForeignKey(
						name: "FK_sessions_sessions_originatingsessionid",
						column: x => x.originatingsessionid,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Each delivery belongs to a session, and (ownerid, sequence) is unique, so deliveries
			// are numbered per session without repeats. attempts and origin are required text,
			// while omittedattachments and its format kind and version are all nullable.
			migrationBuilder.CreateTable(
				name: "input_deliveries",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					activitysequence = table.Column<long>(type: "bigint", nullable: true),
					attempts = table.Column<string>(type: "text", nullable: false),
					diagnostic = table.Column<string>(type: "text", nullable: true),
					discarded = table.Column<bool>(type: "boolean", nullable: false),
					kind = table.Column<int>(type: "integer", nullable: false),
					omittedattachments = table.Column<string>(type: "text", nullable: true),
					omittedattachmentsformatkind = table.Column<string>(type: "text", nullable: true),
					omittedattachmentsformatversion = table.Column<int>(type: "integer", nullable: true),
					origin = table.Column<string>(type: "text", nullable: false),
					ownerid = table.Column<Guid>(type: "uuid", nullable: false),
					provenance = table.Column<string>(type: "text", nullable: true),
					sequence = table.Column<long>(type: "bigint", nullable: false),
					text = table.Column<string>(type: "text", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_input_deliveries", x => x.id);
					// Lets prompt_queue reference (ownerid, id) as a pair, so a queued prompt must
					// be a delivery of the same session named in the queue row.
					table.UniqueConstraint("AK_input_deliveries_ownerid_id", x => new { x.ownerid, x.id });
					// RESTRICT: a session with deliveries cannot be deleted, and each delivery is
					// in turn held by its attachments, pending preview links and queue row.
					table.ForeignKey(
						name: "FK_input_deliveries_sessions_ownerid",
						column: x => x.ownerid,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Rows of kind 'file' pair with a files row of the same id. The session, project and
			// message links all use SET NULL, so deleting any of those keeps the record and clears
			// the link.
			migrationBuilder.CreateTable(
				name: "records",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false),
					accountkey = table.Column<string>(type: "text", nullable: true),
					createdticks = table.Column<long>(type: "bigint", nullable: false),
					kind = table.Column<string>(type: "text", nullable: false),
					messageid = table.Column<Guid>(type: "uuid", nullable: true),
					projectid = table.Column<Guid>(type: "uuid", nullable: true),
					revision = table.Column<long>(type: "bigint", nullable: false),
					sessionid = table.Column<Guid>(type: "uuid", nullable: true),
					text = table.Column<string>(type: "text", nullable: true),
					title = table.Column<string>(type: "text", nullable: false),
					updatedticks = table.Column<long>(type: "bigint", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_records", x => x.id);
					// Kind folds to the lowercase column kind, and the comparison is
					// case-sensitive, so 'Memory' or 'FILE' is rejected; only the exact texts
					// 'memory' and 'file' pass.
					table.CheckConstraint("CK_records_Kind", "Kind IN ('memory','file')");
					table.ForeignKey(
						name: "FK_records_history_nodes_messageid",
						column: x => x.messageid,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.SetNull);
					table.ForeignKey(
						name: "FK_records_projects_projectid",
						column: x => x.projectid,
						principalSchema: "memory",
						principalTable: "projects",
						principalColumn: "id",
						onDelete: ReferentialAction.SetNull);
					table.ForeignKey(
						name: "FK_records_sessions_sessionid",
						column: x => x.sessionid,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.SetNull);
				});

			// One grant per (session, preview) pair with the path as data; deleting either the
			// session or the preview deletes the grant.
			migrationBuilder.CreateTable(
				name: "session_attachment_grants",
				schema: "memory",
				columns: table => new
				{
					sessionid = table.Column<Guid>(type: "uuid", nullable: false),
					previewid = table.Column<Guid>(type: "uuid", nullable: false),
					path = table.Column<string>(type: "text", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_session_attachment_grants", x => new { x.sessionid, x.previewid });
					table.ForeignKey(
						name: "FK_session_attachment_grants_preview_records_previewid",
						column: x => x.previewid,
						principalSchema: "memory",
						principalTable: "preview_records",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
					table.ForeignKey(
						name: "FK_session_attachment_grants_sessions_sessionid",
						column: x => x.sessionid,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// Holds only a session id, and that id is both primary key and foreign key, so each
			// session appears at most once and its row is deleted with the session.
			migrationBuilder.CreateTable(
				name: "session_resume",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_session_resume", x => x.id);
					table.ForeignKey(
						name: "FK_session_resume_sessions_id",
						column: x => x.id,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// Keyed by (ownerid, id), so operation ids only need to be unique within one session,
			// and usage_receipts reference this pair. executioncontextid and parentrunid are plain
			// nullable uuids, and RESTRICT keeps a session with operations from being deleted.
			migrationBuilder.CreateTable(
				name: "usage_operations",
				schema: "memory",
				columns: table => new
				{
					ownerid = table.Column<Guid>(type: "uuid", nullable: false),
					id = table.Column<Guid>(type: "uuid", nullable: false),
					complete = table.Column<bool>(type: "boolean", nullable: false),
					conflict = table.Column<bool>(type: "boolean", nullable: false),
					createdticks = table.Column<long>(type: "bigint", nullable: false),
					executioncontextid = table.Column<Guid>(type: "uuid", nullable: true),
					native = table.Column<bool>(type: "boolean", nullable: false),
					parentrunid = table.Column<Guid>(type: "uuid", nullable: true),
					purpose = table.Column<int>(type: "integer", nullable: false),
					route = table.Column<string>(type: "text", nullable: false),
					settled = table.Column<bool>(type: "boolean", nullable: false),
					updatedticks = table.Column<long>(type: "bigint", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_usage_operations", x => new { x.ownerid, x.id });
					table.ForeignKey(
						name: "FK_usage_operations_sessions_ownerid",
						column: x => x.ownerid,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// One summary per session, keyed by ownerid and deleted with the session by CASCADE.
			// Every token count is a nullable bigint, so a count can be absent rather than stored
			// as 0.
			migrationBuilder.CreateTable(
				name: "usage_summaries",
				schema: "memory",
				columns: table => new
				{
					ownerid = table.Column<Guid>(type: "uuid", nullable: false),
					cachewriteinputtokens = table.Column<long>(type: "bigint", nullable: true),
					cachedinputtokens = table.Column<long>(type: "bigint", nullable: true),
					coverage = table.Column<int>(type: "integer", nullable: false),
					hasunmeasuredhistory = table.Column<bool>(type: "boolean", nullable: false),
					inputtokens = table.Column<long>(type: "bigint", nullable: true),
					knowninputtokens = table.Column<long>(type: "bigint", nullable: true),
					knownoutputtokens = table.Column<long>(type: "bigint", nullable: true),
					knowntotaltokens = table.Column<long>(type: "bigint", nullable: true),
					outputtokens = table.Column<long>(type: "bigint", nullable: true),
					reasoningoutputtokens = table.Column<long>(type: "bigint", nullable: true),
					totaltokens = table.Column<long>(type: "bigint", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_usage_summaries", x => x.ownerid);
					table.ForeignKey(
						name: "FK_usage_summaries_sessions_ownerid",
						column: x => x.ownerid,
						principalSchema: "memory",
						principalTable: "sessions",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// Attachments of a delivery keyed by (inputid, index), holding the bytes, file name
			// and kind; RESTRICT means a delivery with attachments cannot be deleted until they
			// are.
			migrationBuilder.CreateTable(
				name: "input_attachments",
				schema: "memory",
				columns: table => new
				{
					inputid = table.Column<Guid>(type: "uuid", nullable: false),
					index = table.Column<int>(type: "integer", nullable: false),
					data = table.Column<byte[]>(type: "bytea", nullable: false),
					filename = table.Column<string>(type: "text", nullable: false),
					kind = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_input_attachments", x => new { x.inputid, x.index });
					table.ForeignKey(
						name: "FK_input_attachments_input_deliveries_inputid",
						column: x => x.inputid,
						principalSchema: "memory",
						principalTable: "input_deliveries",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// Same shape as history_preview_links but hanging from an input delivery instead of a
			// history node; both keys are RESTRICT.
			migrationBuilder.CreateTable(
				name: "pending_preview_links",
				schema: "memory",
				columns: table => new
				{
					inputid = table.Column<Guid>(type: "uuid", nullable: false),
					position = table.Column<int>(type: "integer", nullable: false),
					previewid = table.Column<Guid>(type: "uuid", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_pending_preview_links", x => new { x.inputid, x.position });
					table.ForeignKey(
						name: "FK_pending_preview_links_input_deliveries_inputid",
						column: x => x.inputid,
						principalSchema: "memory",
						principalTable: "input_deliveries",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
					table.ForeignKey(
						name: "FK_pending_preview_links_preview_records_previewid",
						column: x => x.previewid,
						principalSchema: "memory",
						principalTable: "preview_records",
						principalColumn: "id",
						onDelete: ReferentialAction.Restrict);
				});

			// One queue row per prompt, keyed by promptid, and (ownerid, sequence) is unique, so
			// each session's queue has a strict order. claimid is nullable.
			migrationBuilder.CreateTable(
				name: "prompt_queue",
				schema: "memory",
				columns: table => new
				{
					promptid = table.Column<Guid>(type: "uuid", nullable: false),
					claimid = table.Column<Guid>(type: "uuid", nullable: true),
					ownerid = table.Column<Guid>(type: "uuid", nullable: false),
					sequence = table.Column<long>(type: "bigint", nullable: false),
					state = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_prompt_queue", x => x.promptid);
					// Both columns are required, so each queued prompt must be an input delivery
					// owned by the session given in ownerid; a delivery belonging to another
					// session fails the key.
					table.ForeignKey(
						name: "FK_prompt_queue_input_deliveries_ownerid_promptid",
						columns: x => new { x.ownerid, x.promptid },
						principalSchema: "memory",
						principalTable: "input_deliveries",
						principalColumns: new[] { "ownerid", "id" },
						onDelete: ReferentialAction.Restrict);
				});

			// Work items for the search index, with an identity bigint id filled by the database
			// when omitted. history_nodes_index adds one with kind 0 and state 0 for each new node
			// carrying a message, and update_source_counts counts state 0 as pending and state 2
			// as unavailable for the item's source.
			migrationBuilder.CreateTable(
				name: "index_items",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false)
						.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
					indexedrevision = table.Column<long>(type: "bigint", nullable: true),
					kind = table.Column<int>(type: "integer", nullable: false),
					messageid = table.Column<Guid>(type: "uuid", nullable: true),
					reason = table.Column<string>(type: "text", nullable: true),
					recordid = table.Column<Guid>(type: "uuid", nullable: true),
					sourceid = table.Column<Guid>(type: "uuid", nullable: true),
					state = table.Column<int>(type: "integer", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_index_items", x => x.id);
					// Exactly one target: each side is true when its column is null, and <>
					// rejects both null (true <> true) and both set (false <> false). An item with
					// only messageid passes, since false <> true.
					table.CheckConstraint("CK_index_items_Target", "(MessageId IS NULL) <> (RecordId IS NULL)");
					// Deleting the history node or the record deletes the item and, through
					// index_chunks, its chunks, terms and vectors, while index_names rows go with
					// the item directly.
					table.ForeignKey(
						name: "FK_index_items_history_nodes_messageid",
						column: x => x.messageid,
						principalSchema: "memory",
						principalTable: "history_nodes",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
					table.ForeignKey(
						name: "FK_index_items_records_recordid",
						column: x => x.recordid,
						principalSchema: "memory",
						principalTable: "records",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
					// SET NULL on sourceid is an UPDATE of the item, so it passes through
					// update_source_counts; any update that moves an item from source A to source
					// B takes 1 off A's counts and adds 1 to B's according to the old and new
					// states.
					table.ForeignKey(
						name: "FK_index_items_sources_sourceid",
						column: x => x.sourceid,
						principalSchema: "memory",
						principalTable: "sources",
						principalColumn: "id",
						onDelete: ReferentialAction.SetNull);
				});

			// Keyed by (ownerid, operationid, requestid), so one operation can hold several
			// receipts told apart by requestid; the composite key requires the operation to exist
			// under the same owner.
			migrationBuilder.CreateTable(
				name: "usage_receipts",
				schema: "memory",
				columns: table => new
				{
					ownerid = table.Column<Guid>(type: "uuid", nullable: false),
					operationid = table.Column<Guid>(type: "uuid", nullable: false),
					requestid = table.Column<string>(type: "text", nullable: false),
					cachewriteinputtokens = table.Column<long>(type: "bigint", nullable: true),
					cachedinputtokens = table.Column<long>(type: "bigint", nullable: true),
					createdticks = table.Column<long>(type: "bigint", nullable: false),
					inputtokens = table.Column<long>(type: "bigint", nullable: true),
					outputtokens = table.Column<long>(type: "bigint", nullable: true),
					reasoningoutputtokens = table.Column<long>(type: "bigint", nullable: true),
					route = table.Column<string>(type: "text", nullable: false),
					state = table.Column<int>(type: "integer", nullable: false),
					totaltokens = table.Column<long>(type: "bigint", nullable: true),
					updatedticks = table.Column<long>(type: "bigint", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_usage_receipts", x => new { x.ownerid, x.operationid, x.requestid });
					table.ForeignKey(
						name: "FK_usage_receipts_usage_operations_ownerid_operationid",
						columns: x => new { x.ownerid, x.operationid },
						principalSchema: "memory",
						principalTable: "usage_operations",
						principalColumns: new[] { "ownerid", "id" },
						onDelete: ReferentialAction.Restrict);
				});

			// Pieces of an index item with an identity id; startbyte and bytelength are nullable,
			// and each chunk may have at most one index_terms row and one index_vectors row, both
			// keyed by chunkid.
			migrationBuilder.CreateTable(
				name: "index_chunks",
				schema: "memory",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false)
						.Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
					bytelength = table.Column<int>(type: "integer", nullable: true),
					excerpt = table.Column<string>(type: "text", nullable: true),
					itemid = table.Column<long>(type: "bigint", nullable: false),
					location = table.Column<string>(type: "text", nullable: false),
					matchkind = table.Column<int>(type: "integer", nullable: false),
					startbyte = table.Column<long>(type: "bigint", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_index_chunks", x => x.id);
					// Chunks go with their item, and terms and vectors with their chunk, so
					// deleting one index item clears everything derived from it in a single
					// statement.
					table.ForeignKey(
						name: "FK_index_chunks_index_items_itemid",
						column: x => x.itemid,
						principalSchema: "memory",
						principalTable: "index_items",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			migrationBuilder.CreateTable(
				name: "index_names",
				schema: "memory",
				columns: table => new
				{
					itemid = table.Column<long>(type: "bigint", nullable: false),
					searchname = table.Column<string>(type: "text", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_index_names", x => x.itemid);
					// Keyed by itemid, so each item has at most one search name, deleted with the
					// item.
					table.ForeignKey(
						name: "FK_index_names_index_items_itemid",
						column: x => x.itemid,
						principalSchema: "memory",
						principalTable: "index_items",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// document is a stored generated tsvector computed with the 'simple' configuration
			// from searchtext, so PostgreSQL recomputes it whenever searchtext is written and it
			// cannot be set directly. 'simple' lowercases words without stemming or stop words, so
			// 'Running' is stored as 'running', not 'run'.
			migrationBuilder.CreateTable(
				name: "index_terms",
				schema: "memory",
				columns: table => new
				{
					chunkid = table.Column<long>(type: "bigint", nullable: false),
					document = table.Column<NpgsqlTsVector>(type: "tsvector", nullable: false, computedColumnSql: "to_tsvector('simple'::regconfig, searchtext)", stored: true),
					searchtext = table.Column<string>(type: "text", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_index_terms", x => x.chunkid);
					table.ForeignKey(
						name: "FK_index_terms_index_chunks_chunkid",
						column: x => x.chunkid,
						principalSchema: "memory",
						principalTable: "index_chunks",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// One vector per chunk stored as raw bytes, with the model name beside it;
			// IX_index_vectors_model lets rows be selected by model.
			migrationBuilder.CreateTable(
				name: "index_vectors",
				schema: "memory",
				columns: table => new
				{
					chunkid = table.Column<long>(type: "bigint", nullable: false),
					model = table.Column<string>(type: "text", nullable: false),
					vector = table.Column<byte[]>(type: "bytea", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_index_vectors", x => x.chunkid);
					table.ForeignKey(
						name: "FK_index_vectors_index_chunks_chunkid",
						column: x => x.chunkid,
						principalSchema: "memory",
						principalTable: "index_chunks",
						principalColumn: "id",
						onDelete: ReferentialAction.Cascade);
				});

			// Unique (workerid, number): inserting a second turn numbered 3 for the same worker
			// fails, while another worker may also have a turn 3.
			migrationBuilder.CreateIndex(
				name: "IX_background_worker_turns_workerid_number",
				schema: "memory",
				table: "background_worker_turns",
				columns: new[] { "workerid", "number" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_context_checkpoints_contextdeltaid",
				schema: "memory",
				table: "context_checkpoints",
				column: "contextdeltaid");

			// Unique per context and store version; the leading column also serves lookups by
			// executioncontextid alone.
			migrationBuilder.CreateIndex(
				name: "IX_context_checkpoints_executioncontextid_storeversion",
				schema: "memory",
				table: "context_checkpoints",
				columns: new[] { "executioncontextid", "storeversion" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_context_checkpoints_headnodeid",
				schema: "memory",
				table: "context_checkpoints",
				column: "headnodeid");

			migrationBuilder.CreateIndex(
				name: "IX_context_deltas_parentdeltaid",
				schema: "memory",
				table: "context_deltas",
				column: "parentdeltaid");

			migrationBuilder.CreateIndex(
				name: "IX_context_media_ownerid",
				schema: "memory",
				table: "context_media",
				column: "ownerid");

			migrationBuilder.CreateIndex(
				name: "IX_context_prompt_originals_ownerid",
				schema: "memory",
				table: "context_prompt_originals",
				column: "ownerid");

			migrationBuilder.CreateIndex(
				name: "IX_context_replacements_executioncontextid_acceptedcheckpointid",
				schema: "memory",
				table: "context_replacements",
				columns: new[] { "executioncontextid", "acceptedcheckpointid" });

			migrationBuilder.CreateIndex(
				name: "IX_context_replacements_executioncontextid_originalcheckpointid",
				schema: "memory",
				table: "context_replacements",
				columns: new[] { "executioncontextid", "originalcheckpointid" });

			migrationBuilder.CreateIndex(
				name: "IX_context_replacements_executioncontextid_state",
				schema: "memory",
				table: "context_replacements",
				columns: new[] { "executioncontextid", "state" });

			// Unique on the original checkpoint alone, stricter than the composite key that also
			// checks it: no two replacements, even in different contexts, may share an original.
			migrationBuilder.CreateIndex(
				name: "IX_context_replacements_originalcheckpointid",
				schema: "memory",
				table: "context_replacements",
				column: "originalcheckpointid",
				unique: true);

			// Leads with questionstate and then deadline, so rows in one question state can be
			// scanned in deadline order; rows with null values are still indexed.
			migrationBuilder.CreateIndex(
				name: "IX_conversation_messages_questionstate_deadline",
				schema: "memory",
				table: "conversation_messages",
				columns: new[] { "questionstate", "deadline" });

			migrationBuilder.CreateIndex(
				name: "IX_conversation_messages_recipientid",
				schema: "memory",
				table: "conversation_messages",
				column: "recipientid");

			migrationBuilder.CreateIndex(
				name: "IX_conversation_messages_replyto",
				schema: "memory",
				table: "conversation_messages",
				column: "replyto");

			migrationBuilder.CreateIndex(
				name: "IX_conversation_messages_senderid_questionstate_waitforreply",
				schema: "memory",
				table: "conversation_messages",
				columns: new[] { "senderid", "questionstate", "waitforreply" });

			// Unique (senderid, runid, invocationid): a sender gets one message per invocation in
			// a run, so a repeated insert from the same invocation fails instead of adding a
			// duplicate.
			migrationBuilder.CreateIndex(
				name: "IX_conversation_messages_senderid_runid_invocationid",
				schema: "memory",
				table: "conversation_messages",
				columns: new[] { "senderid", "runid", "invocationid" },
				unique: true);

			// Unique (ownerid, sequence): two contexts of one session cannot share a sequence
			// number.
			migrationBuilder.CreateIndex(
				name: "IX_execution_contexts_ownerid_sequence",
				schema: "memory",
				table: "execution_contexts",
				columns: new[] { "ownerid", "sequence" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_file_commits_branchid",
				schema: "memory",
				table: "file_commits",
				column: "branchid");

			migrationBuilder.CreateIndex(
				name: "IX_files_repositoryid",
				schema: "memory",
				table: "files",
				column: "repositoryid");

			migrationBuilder.CreateIndex(
				name: "IX_files_sourceid",
				schema: "memory",
				table: "files",
				column: "sourceid");

			migrationBuilder.CreateIndex(
				name: "IX_files_worktreeid",
				schema: "memory",
				table: "files",
				column: "worktreeid");

			migrationBuilder.CreateIndex(
				name: "IX_fork_boundaries_contextdeltaid",
				schema: "memory",
				table: "fork_boundaries",
				column: "contextdeltaid");

			migrationBuilder.CreateIndex(
				name: "IX_fork_boundaries_headnodeid",
				schema: "memory",
				table: "fork_boundaries",
				column: "headnodeid");

			migrationBuilder.CreateIndex(
				name: "IX_git_branches_repositoryid",
				schema: "memory",
				table: "git_branches",
				column: "repositoryid");

			migrationBuilder.CreateIndex(
				name: "IX_git_repositories_sourceid",
				schema: "memory",
				table: "git_repositories",
				column: "sourceid");

			migrationBuilder.CreateIndex(
				name: "IX_git_worktrees_branchid",
				schema: "memory",
				table: "git_worktrees",
				column: "branchid");

			migrationBuilder.CreateIndex(
				name: "IX_git_worktrees_repositoryid",
				schema: "memory",
				table: "git_worktrees",
				column: "repositoryid");

			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_anchor",
				schema: "memory",
				table: "history_nodes",
				column: "anchor");

			// Unique while nullable: PostgreSQL treats nulls as distinct in a unique index, so any
			// number of nodes may have no boundary but no two may share one; the same holds for
			// messageid, responseid and toolresultid below.
			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_boundaryid",
				schema: "memory",
				table: "history_nodes",
				column: "boundaryid",
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_messageid",
				schema: "memory",
				table: "history_nodes",
				column: "messageid",
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_originid",
				schema: "memory",
				table: "history_nodes",
				column: "originid");

			// Column order originkind, originid, activitysequence lets lookups that fix kind and
			// id read nodes in activitysequence order.
			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_originkind_originid_activitysequence",
				schema: "memory",
				table: "history_nodes",
				columns: new[] { "originkind", "originid", "activitysequence" });

			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_parentid",
				schema: "memory",
				table: "history_nodes",
				column: "parentid");

			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_responseid",
				schema: "memory",
				table: "history_nodes",
				column: "responseid",
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_history_nodes_toolresultid",
				schema: "memory",
				table: "history_nodes",
				column: "toolresultid",
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_history_preview_links_previewid",
				schema: "memory",
				table: "history_preview_links",
				column: "previewid");

			// Unique (sessionid, runid, invocationid): a second question from the same invocation
			// in the same run and session is rejected.
			migrationBuilder.CreateIndex(
				name: "IX_human_questions_sessionid_runid_invocationid",
				schema: "memory",
				table: "human_questions",
				columns: new[] { "sessionid", "runid", "invocationid" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_human_questions_sessionid_state",
				schema: "memory",
				table: "human_questions",
				columns: new[] { "sessionid", "state" });

			migrationBuilder.CreateIndex(
				name: "IX_human_questions_state_pluginid",
				schema: "memory",
				table: "human_questions",
				columns: new[] { "state", "pluginid" });

			migrationBuilder.CreateIndex(
				name: "IX_index_chunks_itemid",
				schema: "memory",
				table: "index_chunks",
				column: "itemid");

			// Filtered unique index: a history node can have at most one index item, and rows
			// whose messageid is null are left out of the index; MessageId in the filter folds to
			// the column messageid.
			migrationBuilder.CreateIndex(
				name: "IX_index_items_messageid",
				schema: "memory",
				table: "index_items",
				column: "messageid",
				unique: true,
				filter: "MessageId IS NOT NULL");

			migrationBuilder.CreateIndex(
				name: "IX_index_items_recordid",
				schema: "memory",
				table: "index_items",
				column: "recordid",
				unique: true,
				filter: "RecordId IS NOT NULL");

			migrationBuilder.CreateIndex(
				name: "IX_index_items_sourceid_state",
				schema: "memory",
				table: "index_items",
				columns: new[] { "sourceid", "state" });

			// (state, id) lets items in one state be read in id order, which for
			// identity-generated ids is increasing.
			migrationBuilder.CreateIndex(
				name: "IX_index_items_state_id",
				schema: "memory",
				table: "index_items",
				columns: new[] { "state", "id" });

			// GIN index with gin_trgm_ops from pg_trgm, which lets similarity searches and LIKE or
			// ILIKE patterns, including ones with a leading wildcard, on searchname use the index
			// instead of scanning every name.
			migrationBuilder.CreateIndex(
				name: "ix_index_names_trigram",
				schema: "memory",
				table: "index_names",
				column: "searchname")
				.Annotation("Npgsql:IndexMethod", "gin")
				.Annotation("Npgsql:IndexOperators", new[] { "gin_trgm_ops" });

			// GIN over the stored tsvector, so full-text matches with @@ against document can use
			// the index.
			migrationBuilder.CreateIndex(
				name: "ix_index_terms_document",
				schema: "memory",
				table: "index_terms",
				column: "document")
				.Annotation("Npgsql:IndexMethod", "gin");

			migrationBuilder.CreateIndex(
				name: "IX_index_vectors_model",
				schema: "memory",
				table: "index_vectors",
				column: "model");

			// Unique (ownerid, sequence): two deliveries of one session cannot share a sequence
			// number.
			migrationBuilder.CreateIndex(
				name: "IX_input_deliveries_ownerid_sequence",
				schema: "memory",
				table: "input_deliveries",
				columns: new[] { "ownerid", "sequence" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_message_attachments_fileid",
				schema: "memory",
				table: "message_attachments",
				column: "fileid");

			migrationBuilder.CreateIndex(
				name: "IX_message_attachments_previewid",
				schema: "memory",
				table: "message_attachments",
				column: "previewid");

			migrationBuilder.CreateIndex(
				name: "IX_model_responses_messageid",
				schema: "memory",
				table: "model_responses",
				column: "messageid",
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_model_responses_originkind_originid",
				schema: "memory",
				table: "model_responses",
				columns: new[] { "originkind", "originid" });

			migrationBuilder.CreateIndex(
				name: "IX_native_context_checkpoints_contextdeltaid",
				schema: "memory",
				table: "native_context_checkpoints",
				column: "contextdeltaid");

			migrationBuilder.CreateIndex(
				name: "IX_native_context_checkpoints_executioncontextid_boundaryid_st~",
				schema: "memory",
				table: "native_context_checkpoints",
				columns: new[] { "executioncontextid", "boundaryid", "storeversion" });

			// Unique (executioncontextid, storeversion): a context has at most one native
			// checkpoint per store version.
			migrationBuilder.CreateIndex(
				name: "IX_native_context_checkpoints_executioncontextid_storeversion",
				schema: "memory",
				table: "native_context_checkpoints",
				columns: new[] { "executioncontextid", "storeversion" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_native_context_checkpoints_headnodeid",
				schema: "memory",
				table: "native_context_checkpoints",
				column: "headnodeid");

			migrationBuilder.CreateIndex(
				name: "IX_pending_preview_links_previewid",
				schema: "memory",
				table: "pending_preview_links",
				column: "previewid");

			migrationBuilder.CreateIndex(
				name: "IX_projects_accountkey_archived_position",
				schema: "memory",
				table: "projects",
				columns: new[] { "accountkey", "archived", "position" });

			migrationBuilder.CreateIndex(
				name: "IX_projects_archived",
				schema: "memory",
				table: "projects",
				column: "archived");

			// Covers the pair the composite key to input_deliveries checks; promptid alone is
			// already unique as the primary key.
			migrationBuilder.CreateIndex(
				name: "IX_prompt_queue_ownerid_promptid",
				schema: "memory",
				table: "prompt_queue",
				columns: new[] { "ownerid", "promptid" });

			// Unique (ownerid, sequence): no two queued prompts of one session share a position in
			// its queue.
			migrationBuilder.CreateIndex(
				name: "IX_prompt_queue_ownerid_sequence",
				schema: "memory",
				table: "prompt_queue",
				columns: new[] { "ownerid", "sequence" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_records_kind_accountkey",
				schema: "memory",
				table: "records",
				columns: new[] { "kind", "accountkey" });

			migrationBuilder.CreateIndex(
				name: "IX_records_messageid",
				schema: "memory",
				table: "records",
				column: "messageid");

			migrationBuilder.CreateIndex(
				name: "IX_records_projectid",
				schema: "memory",
				table: "records",
				column: "projectid");

			migrationBuilder.CreateIndex(
				name: "IX_records_sessionid",
				schema: "memory",
				table: "records",
				column: "sessionid");

			migrationBuilder.CreateIndex(
				name: "IX_session_attachment_grants_previewid",
				schema: "memory",
				table: "session_attachment_grants",
				column: "previewid");

			migrationBuilder.CreateIndex(
				name: "IX_sessions_accountkey_activitysequence",
				schema: "memory",
				table: "sessions",
				columns: new[] { "accountkey", "activitysequence" });

			migrationBuilder.CreateIndex(
				name: "IX_sessions_accountkey_archived",
				schema: "memory",
				table: "sessions",
				columns: new[] { "accountkey", "archived" });

			migrationBuilder.CreateIndex(
				name: "IX_sessions_accountkey_projectid",
				schema: "memory",
				table: "sessions",
				columns: new[] { "accountkey", "projectid" });

			migrationBuilder.CreateIndex(
				name: "IX_sessions_headnodeid",
				schema: "memory",
				table: "sessions",
				column: "headnodeid");

			// Covers the pair the composite key to execution_contexts checks from this side, since
			// PostgreSQL does not index referencing columns by itself.
			migrationBuilder.CreateIndex(
				name: "IX_sessions_id_currentcontextid",
				schema: "memory",
				table: "sessions",
				columns: new[] { "id", "currentcontextid" });

			migrationBuilder.CreateIndex(
				name: "IX_sessions_originatingsessionid",
				schema: "memory",
				table: "sessions",
				column: "originatingsessionid");

			migrationBuilder.CreateIndex(
				name: "IX_sessions_projectid_archived_updated",
				schema: "memory",
				table: "sessions",
				columns: new[] { "projectid", "archived", "updated" });

			// Filtered unique: sessions with a worker sequence must each have a different one,
			// while any number of sessions may leave it null; WorkerSequence folds to
			// workersequence.
			migrationBuilder.CreateIndex(
				name: "IX_sessions_workersequence",
				schema: "memory",
				table: "sessions",
				column: "workersequence",
				unique: true,
				filter: "WorkerSequence IS NOT NULL");

			// Unique only among sources with kind 1: two kind-1 sources cannot share an
			// application value, while sources of other kinds are unconstrained and null
			// applications never collide.
			migrationBuilder.CreateIndex(
				name: "IX_sources_application",
				schema: "memory",
				table: "sources",
				column: "application",
				unique: true,
				filter: "Kind = 1");

			migrationBuilder.CreateIndex(
				name: "IX_store_identity_transcriptsourceid",
				schema: "memory",
				table: "store_identity",
				column: "transcriptsourceid");

			migrationBuilder.CreateIndex(
				name: "IX_tool_projections_ownerid_executioncontextid",
				schema: "memory",
				table: "tool_projections",
				columns: new[] { "ownerid", "executioncontextid" });

			// Unique (toolresultid, destination, retryfingerprint): projecting the same result
			// again to the same destination with the same fingerprint is rejected, while a new
			// fingerprint is allowed.
			migrationBuilder.CreateIndex(
				name: "IX_tool_projections_toolresultid_destination_retryfingerprint",
				schema: "memory",
				table: "tool_projections",
				columns: new[] { "toolresultid", "destination", "retryfingerprint" },
				unique: true);

			// Unique (toolresultid, sequence): projections of one result each take a distinct
			// sequence number.
			migrationBuilder.CreateIndex(
				name: "IX_tool_projections_toolresultid_sequence",
				schema: "memory",
				table: "tool_projections",
				columns: new[] { "toolresultid", "sequence" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_tool_results_feature_toolid",
				schema: "memory",
				table: "tool_results",
				columns: new[] { "feature", "toolid" });

			migrationBuilder.CreateIndex(
				name: "IX_tool_results_payloadid",
				schema: "memory",
				table: "tool_results",
				column: "payloadid",
				unique: true);

			// Unique (runid, invocationid): one tool result per invocation in a run.
			migrationBuilder.CreateIndex(
				name: "IX_tool_results_runid_invocationid",
				schema: "memory",
				table: "tool_results",
				columns: new[] { "runid", "invocationid" },
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_worker_turn_preview_links_previewid",
				schema: "memory",
				table: "worker_turn_preview_links",
				column: "previewid");

			migrationBuilder.CreateIndex(
				name: "IX_worktree_files_fileid",
				schema: "memory",
				table: "worktree_files",
				column: "fileid");

			// Keys whose principal table is created after the dependent table are added here, once
			// both exist. They must come before the DO block that follows, which only alters the
			// keys present when it runs. Deferral postpones checks on inserted or updated
			// referencing rows; ON DELETE RESTRICT is still checked at once, since PostgreSQL does
			// not defer RESTRICT.
			migrationBuilder.AddForeignKey(
				name: "FK_attachment_queue_history_nodes_nodeid",
				schema: "memory",
				table: "attachment_queue",
				column: "nodeid",
				principalSchema: "memory",
				principalTable: "history_nodes",
				principalColumn: "id",
				onDelete: ReferentialAction.Cascade);

			migrationBuilder.AddForeignKey(
				name: "FK_background_worker_turns_sessions_workerid",
				schema: "memory",
				table: "background_worker_turns",
				column: "workerid",
				principalSchema: "memory",
				principalTable: "sessions",
				principalColumn: "id",
				onDelete: ReferentialAction.Restrict);

			migrationBuilder.AddForeignKey(
				name: "FK_context_checkpoints_execution_contexts_executioncontextid",
				schema: "memory",
				table: "context_checkpoints",
				column: "executioncontextid",
				principalSchema: "memory",
				principalTable: "execution_contexts",
				principalColumn: "id",
				onDelete: ReferentialAction.Restrict);

			migrationBuilder.AddForeignKey(
				name: "FK_context_checkpoints_history_nodes_headnodeid",
				schema: "memory",
				table: "context_checkpoints",
				column: "headnodeid",
				principalSchema: "memory",
				principalTable: "history_nodes",
				principalColumn: "id",
				onDelete: ReferentialAction.Restrict);

			migrationBuilder.AddForeignKey(
				name: "FK_context_replacements_execution_contexts_executioncontextid",
				schema: "memory",
				table: "context_replacements",
				column: "executioncontextid",
				principalSchema: "memory",
				principalTable: "execution_contexts",
				principalColumn: "id",
				onDelete: ReferentialAction.Restrict);

			// Together with the composite keys from sessions, this makes sessions and
			// execution_contexts refer to each other. Inserting the session with currentcontextid
			// null, then the context, then setting currentcontextid satisfies both keys without
			// deferral.
			migrationBuilder.AddForeignKey(
				name: "FK_execution_contexts_sessions_ownerid",
				schema: "memory",
				table: "execution_contexts",
				column: "ownerid",
				principalSchema: "memory",
				principalTable: "sessions",
				principalColumn: "id",
				onDelete: ReferentialAction.Restrict);

			migrationBuilder.AddForeignKey(
				name: "FK_file_commits_files_fileid",
				schema: "memory",
				table: "file_commits",
				column: "fileid",
				principalSchema: "memory",
				principalTable: "files",
				principalColumn: "recordid",
				onDelete: ReferentialAction.Cascade);

			// Makes every files row depend on a records row with the same id. Deleting the record
			// cascades to the file, then to its file_commits, worktree_files and
			// message_attachments rows, and also to any index item for that record; the release
			// functions rely on this by deleting only the record.
			migrationBuilder.AddForeignKey(
				name: "FK_files_records_recordid",
				schema: "memory",
				table: "files",
				column: "recordid",
				principalSchema: "memory",
				principalTable: "records",
				principalColumn: "id",
				onDelete: ReferentialAction.Cascade);

			migrationBuilder.AddForeignKey(
				name: "FK_fork_boundaries_history_nodes_headnodeid",
				schema: "memory",
				table: "fork_boundaries",
				column: "headnodeid",
				principalSchema: "memory",
				principalTable: "history_nodes",
				principalColumn: "id",
				onDelete: ReferentialAction.Restrict);

			// originid must name a session, and with RESTRICT a session that still has history
			// nodes cannot be deleted; this key and sessions.headnodeid form the cycle Down breaks
			// before dropping tables.
			migrationBuilder.AddForeignKey(
				name: "FK_history_nodes_sessions_originid",
				schema: "memory",
				table: "history_nodes",
				column: "originid",
				principalSchema: "memory",
				principalTable: "sessions",
				principalColumn: "id",
				onDelete: ReferentialAction.Restrict);

			// Every foreign key may be deferred, so an import that sets its constraints deferred
			// can insert rows before the rows they refer to; outside it they are checked at once.
			migrationBuilder.Sql("""
				DO $$
				DECLARE c record;
				BEGIN
				  FOR c IN SELECT conrelid::regclass AS tbl, conname FROM pg_constraint WHERE contype = 'f' AND connamespace = 'memory'::regnamespace LOOP
				    EXECUTE format('ALTER TABLE %s ALTER CONSTRAINT %I DEFERRABLE INITIALLY IMMEDIATE', c.tbl, c.conname);
				  END LOOP;
				END $$;
				""");
			// Path lookups compare a digest of the path before the path itself, so long paths
			// stay indexable.
			migrationBuilder.Sql("CREATE FUNCTION memory.path_digest(value text) RETURNS bytea LANGUAGE sql IMMUTABLE STRICT PARALLEL SAFE AS $$ SELECT sha256(convert_to(value, 'UTF8')) $$;");
			// The index holds the 32-byte SHA-256 digest rather than the raw path, so entry size
			// is fixed however long the path is and stays under the btree entry size limit. A
			// query reaches it only by writing memory.path_digest(workingdirectory) in the same
			// form. path_digest is IMMUTABLE, which PostgreSQL requires of functions in index
			// expressions, and STRICT, so a null path yields a null digest.
			migrationBuilder.Sql("CREATE INDEX \"IX_projects_workingdirectory\" ON memory.projects (memory.path_digest(workingdirectory));");
			migrationBuilder.Sql("CREATE INDEX \"IX_git_repositories_sourceid_commondirectory\" ON memory.git_repositories (sourceid, memory.path_digest(commondirectory));");
			migrationBuilder.Sql("CREATE INDEX \"IX_git_branches_repositoryid_refname\" ON memory.git_branches (repositoryid, memory.path_digest(refname));");
			migrationBuilder.Sql("CREATE INDEX \"IX_git_worktrees_repositoryid_path\" ON memory.git_worktrees (repositoryid, memory.path_digest(path));");
			migrationBuilder.Sql("CREATE INDEX \"IX_files_Path\" ON memory.files (memory.path_digest(path));");
			// Partial index over files that have a repository, keyed by repository, digest of
			// relativepath and gitobjectid, so the same relative path with a different object id
			// is a separate entry.
			migrationBuilder.Sql("CREATE INDEX \"IX_files_Committed\" ON memory.files (repositoryid, memory.path_digest(relativepath), gitobjectid) WHERE repositoryid IS NOT NULL;");
			// Partial index over worktree files only, keyed by worktree and digest of
			// relativepath; rows with a null worktreeid are left out.
			migrationBuilder.Sql("CREATE INDEX \"IX_files_Worktree\" ON memory.files (worktreeid, memory.path_digest(relativepath)) WHERE worktreeid IS NOT NULL;");
			// A history node that carries a chat message is queued for indexing under the store's
			// transcript source, except during a full import, which queues what it imports itself.
			migrationBuilder.Sql("""
				CREATE FUNCTION memory.history_nodes_index() RETURNS trigger LANGUAGE plpgsql AS $$
				BEGIN
				  IF NEW.messageid IS NOT NULL AND current_setting('taldenix.full_import', true) IS DISTINCT FROM 'on' THEN
				    INSERT INTO memory.index_items(kind, messageid, sourceid, state)
				    VALUES (0, NEW.id, (SELECT transcriptsourceid FROM memory.store_identity WHERE singleton = 1), 0);
				  END IF;
				  RETURN NULL;
				END $$;
				""");
			// A new preview link queues its attachment for the attachment linker (a full import
			// queues its own).
			migrationBuilder.Sql("""
				CREATE FUNCTION memory.history_preview_links_attach() RETURNS trigger LANGUAGE plpgsql AS $$
				BEGIN
				  IF current_setting('taldenix.full_import', true) IS DISTINCT FROM 'on' THEN
				    INSERT INTO memory.attachment_queue(nodeid, position) VALUES (NEW.nodeid, NEW.position) ON CONFLICT DO NOTHING;
				  END IF;
				  RETURN NULL;
				END $$;
				""");
			// Keeps each source's item, pending (state 0) and unavailable (state 2) counts in step
			// with its index items.
			migrationBuilder.Sql("""
				CREATE FUNCTION memory.update_source_counts() RETURNS trigger LANGUAGE plpgsql AS $$
				BEGIN
				  IF TG_OP <> 'INSERT' AND OLD.sourceid IS NOT NULL THEN
				    UPDATE memory.sources SET itemcount = itemcount - 1, pendingcount = pendingcount - (OLD.state = 0)::int,
				      unavailablecount = unavailablecount - (OLD.state = 2)::int WHERE id = OLD.sourceid;
				  END IF;
				  IF TG_OP <> 'DELETE' AND NEW.sourceid IS NOT NULL THEN
				    UPDATE memory.sources SET itemcount = itemcount + 1, pendingcount = pendingcount + (NEW.state = 0)::int,
				      unavailablecount = unavailablecount + (NEW.state = 2)::int WHERE id = NEW.sourceid;
				  END IF;
				  RETURN NULL;
				END $$;
				""");
			// A Git file that loses its last commit and worktree, and a file outside every source
			// that loses its last attachment, is released unless something else still holds it.
			foreach (var (function, condition) in new[] {
				("file_commits_release", "f.repositoryid IS NOT NULL"),
				("worktree_files_release", "f.repositoryid IS NOT NULL"),
				("message_attachments_release", "f.sourceid IS NULL") })
				migrationBuilder.Sql($"""
					CREATE FUNCTION memory.{function}() RETURNS trigger LANGUAGE plpgsql AS $$
					BEGIN
					  DELETE FROM memory.records r WHERE r.id = OLD.fileid
					    AND EXISTS (SELECT 1 FROM memory.files f WHERE f.recordid = OLD.fileid AND {condition})
					    AND NOT EXISTS (SELECT 1 FROM memory.file_commits c WHERE c.fileid = OLD.fileid)
					    AND NOT EXISTS (SELECT 1 FROM memory.worktree_files w WHERE w.fileid = OLD.fileid)
					    AND NOT EXISTS (SELECT 1 FROM memory.message_attachments a WHERE a.fileid = OLD.fileid);
					  RETURN NULL;
					END $$;
					""");
			// Attaches each (table, name, function) entry of Triggers as an AFTER row trigger,
			// choosing events from the table name: index_items gets INSERT OR UPDATE OR DELETE,
			// which update_source_counts tells apart through TG_OP; history_nodes and
			// history_preview_links get INSERT; every other table gets DELETE, matching the
			// release functions, which read only OLD. Because the triggers run AFTER, each
			// function's RETURN NULL cancels nothing. The functions must already exist, so this
			// loop comes last.
			foreach (var (table, name, function) in Triggers)
				migrationBuilder.Sql($"CREATE TRIGGER {name} AFTER {(table is "index_items" ? "INSERT OR UPDATE OR DELETE" : table is "history_nodes" or "history_preview_links" ? "INSERT" : "DELETE")} ON memory.{table} FOR EACH ROW EXECUTE FUNCTION memory.{function}();");
		}

		/// <summary>
		/// Reverses this migration's schema, undoing dependent objects before the tables they sit
		/// on; the step order below is what lets each DROP succeed without CASCADE.
		/// </summary>
		protected override void Down(MigrationBuilder migrationBuilder) {
			// Each trigger must be dropped before its function, because PostgreSQL refuses to drop
			// a function a trigger still uses.
			foreach (var (table, name, function) in Triggers) {
				// Names come from the same Triggers list Up used, so a trigger added there is
				// dropped here too; the ON clause is required because PostgreSQL trigger names are
				// unique only per table.
				migrationBuilder.Sql($"DROP TRIGGER {name} ON memory.{table};");
				// The empty argument list matches the zero-argument signature the trigger
				// functions were created with.
				migrationBuilder.Sql($"DROP FUNCTION memory.{function}();");
			}
			// These are raw-SQL indexes with quoted mixed-case names, so they are dropped by exact
			// name rather than through the migration builder's index helpers.
			string[] indexes = [
				"IX_projects_workingdirectory", "IX_git_repositories_sourceid_commondirectory",
				"IX_git_branches_repositoryid_refname", "IX_git_worktrees_repositoryid_path",
				"IX_files_Path", "IX_files_Committed", "IX_files_Worktree"
			];
			// Quoting keeps the exact case: unquoted, memory.IX_files_Path would fold to
			// ix_files_path and not match the index.
			foreach (var index in indexes)
				migrationBuilder.Sql($"DROP INDEX memory.\"{index}\";");
			// Dropped after the indexes, since PostgreSQL will not drop a function that an index
			// expression still depends on.
			migrationBuilder.Sql("DROP FUNCTION memory.path_digest(text);");
			// These three links form a cycle among fork_boundaries, sessions, history_nodes and
			// execution_contexts; removing them first lets the tables below drop in a fixed order.
			migrationBuilder.DropForeignKey("FK_fork_boundaries_history_nodes_headnodeid", "fork_boundaries", schema: "memory");
			// sessions.headnodeid points at history_nodes while history_nodes.originid points back
			// at sessions; with this key gone, only history_nodes depends on sessions. The
			// fork_boundaries key just before breaks the same kind of loop with
			// history_nodes.boundaryid.
			migrationBuilder.DropForeignKey("FK_sessions_history_nodes_headnodeid", "sessions", schema: "memory");
			// execution_contexts.ownerid and the composite key from sessions point at each other's
			// tables; with this key gone, sessions can be dropped before execution_contexts.
			migrationBuilder.DropForeignKey("FK_execution_contexts_sessions_ownerid", "execution_contexts", schema: "memory");
			// Child tables come before the tables they reference, so no DROP TABLE hits a foreign
			// key still pointing at it.
			migrationBuilder.DropTable("attachment_queue", schema: "memory");
			// DROP TABLE removes rows without firing row triggers or cascades, so only the order
			// matters: no other table may still hold a key pointing at the one being dropped.
			migrationBuilder.DropTable("context_delta_entries", schema: "memory");
			migrationBuilder.DropTable("context_media", schema: "memory");
			migrationBuilder.DropTable("context_prompt_originals", schema: "memory");
			// Dropped before context_checkpoints, whose alternate key its two composite keys rely
			// on.
			migrationBuilder.DropTable("context_replacements", schema: "memory");
			migrationBuilder.DropTable("conversation_messages", schema: "memory");
			migrationBuilder.DropTable("file_commits", schema: "memory");
			migrationBuilder.DropTable("history_preview_links", schema: "memory");
			migrationBuilder.DropTable("human_questions", schema: "memory");
			migrationBuilder.DropTable("index_names", schema: "memory");
			migrationBuilder.DropTable("index_terms", schema: "memory");
			migrationBuilder.DropTable("index_vectors", schema: "memory");
			migrationBuilder.DropTable("input_attachments", schema: "memory");
			migrationBuilder.DropTable("message_attachments", schema: "memory");
			migrationBuilder.DropTable("mutation_outcomes", schema: "memory");
			// References execution_contexts, context_deltas and history_nodes, so it goes before
			// all three.
			migrationBuilder.DropTable("native_context_checkpoints", schema: "memory");
			migrationBuilder.DropTable("pending_preview_links", schema: "memory");
			migrationBuilder.DropTable("prompt_queue", schema: "memory");
			migrationBuilder.DropTable("session_attachment_grants", schema: "memory");
			migrationBuilder.DropTable("session_resume", schema: "memory");
			// References sources through transcriptsourceid, so it must go before sources.
			migrationBuilder.DropTable("store_identity", schema: "memory");
			migrationBuilder.DropTable("tool_projections", schema: "memory");
			migrationBuilder.DropTable("usage_receipts", schema: "memory");
			migrationBuilder.DropTable("usage_summaries", schema: "memory");
			migrationBuilder.DropTable("worker_turn_preview_links", schema: "memory");
			migrationBuilder.DropTable("worktree_files", schema: "memory");
			// Can go now that context_replacements is gone; its own keys point at
			// execution_contexts, history_nodes and context_deltas, which are dropped later.
			migrationBuilder.DropTable("context_checkpoints", schema: "memory");
			// Goes after index_terms and index_vectors, which reference it, and before
			// index_items, which it references.
			migrationBuilder.DropTable("index_chunks", schema: "memory");
			migrationBuilder.DropTable("input_deliveries", schema: "memory");
			migrationBuilder.DropTable("usage_operations", schema: "memory");
			migrationBuilder.DropTable("background_worker_turns", schema: "memory");
			migrationBuilder.DropTable("preview_records", schema: "memory");
			// Goes after file_commits, worktree_files and message_attachments, and before records,
			// git_worktrees, git_repositories and sources, which it references.
			migrationBuilder.DropTable("files", schema: "memory");
			// References history_nodes, records and sources, so it must precede all three.
			migrationBuilder.DropTable("index_items", schema: "memory");
			migrationBuilder.DropTable("git_worktrees", schema: "memory");
			migrationBuilder.DropTable("records", schema: "memory");
			migrationBuilder.DropTable("git_branches", schema: "memory");
			migrationBuilder.DropTable("git_repositories", schema: "memory");
			migrationBuilder.DropTable("sources", schema: "memory");
			// Goes once records, index_items, attachment_queue, the link tables, the checkpoint
			// tables and the sessions head key are gone, and before fork_boundaries,
			// model_responses, tool_results and chat_messages, which it references.
			migrationBuilder.DropTable("history_nodes", schema: "memory");
			migrationBuilder.DropTable("fork_boundaries", schema: "memory");
			// References chat_messages, so it precedes that table.
			migrationBuilder.DropTable("model_responses", schema: "memory");
			// Everything that referenced tool results is already gone, and it must precede
			// tool_result_payloads, which it references.
			migrationBuilder.DropTable("tool_results", schema: "memory");
			migrationBuilder.DropTable("context_deltas", schema: "memory");
			migrationBuilder.DropTable("chat_messages", schema: "memory");
			migrationBuilder.DropTable("tool_result_payloads", schema: "memory");
			// Goes after every table that references it and before execution_contexts, now that
			// the key from execution_contexts to sessions has been removed.
			migrationBuilder.DropTable("sessions", schema: "memory");
			migrationBuilder.DropTable("execution_contexts", schema: "memory");
			// Last among the tables, since sessions and records, which referenced it, are already
			// gone.
			migrationBuilder.DropTable("projects", schema: "memory");
			// Dropped last, after every table that might draw values from it.
			migrationBuilder.DropSequence(name: "worker_sequence", schema: "memory");
		}
	}
}
