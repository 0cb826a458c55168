/*
 * Defines a versioned JSON export of the session store, writes it from rows and reads it back into
 * rows. Entities lists each entity with its ordered fields, and Mappings binds each entity and
 * field pair to a row property by reflection, with a JSON conversion chosen from the field's
 * format type and the property's type; both directions go through that table. WriteAsync first
 * builds a map from message ids to history-node text, then walks Entities in order, asks the rows
 * callback for each row type and writes one object per row. ReadAsync checks the header member by
 * member, accepts entities in any order but each exactly once, builds one row per record and
 * awaits the caller's add before reading on. CheckKeys separately tests a collection of rows
 * against the key, unique-index and reference rules of SessionRowKeys.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure
{
    public static class SessionExportFormat
    {
        /// <summary>
        /// Logs under the session store's source context rather than under this class, so export
        /// and import progress lines appear with the store's own entries.
        /// </summary>
        private static readonly ILogger Logger = Log.ForContext(
            "SourceContext", "Taldenix.Agent.Host.SessionStore");
        /// <summary>
        /// Member lists for Enum fields. For an int property the list is the whole encoding: the
        /// stored value is an index into it and the name at that index is what the file carries, so
        /// the order has to match the stored numbers. For a property of an enumeration type the
        /// conversion uses the enumeration's own names and the list is kept but not consulted.
        /// These fields must stay above Entities: static fields initialize in textual order, and
        /// Build reads them, so below it they would still be default arrays.
        /// </summary>
        private static readonly ImmutableArray<string> ConversationKinds = ["Session", "Worker", "Project"];
        private static readonly ImmutableArray<string> PermissionModes = ["ReadOnly", "Workspace", "Full"];
        private static readonly ImmutableArray<string> ContextReplacementStates = ["Prepared", "Accepted", "Rejected"];
        private static readonly ImmutableArray<string> ToolExecutionDispositions =
            ["Completed", "NotExecuted", "EffectsUnknown"];
        private static readonly ImmutableArray<string> InputOriginKinds = [
            "User", "Worker", "Application", "Communication", "ToolReturn", "HumanDismissal", "WorkStop"];
        private static readonly ImmutableArray<string> AttachmentKinds = ["Image", "Document", "Audio", "Other"];
        private static readonly ImmutableArray<string> PromptStates =
            ["Pending", "Claimed", "AwaitingReconciliation"];
        private static readonly ImmutableArray<string> ConversationMessageKinds = ["Notification", "Question", "Reply"];
        private static readonly ImmutableArray<string> ConversationQuestionStates = [
            "Open", "Answered", "TimedOut", "Cancelled", "RecipientUnavailable"];
        private static readonly ImmutableArray<string> HumanQuestionStates = ["Open", "Answered", "Dismissed"];
        private static readonly ImmutableArray<string> AttachmentClassifications =
            ["Image", "Pdf", "Office", "Text", "Other"];
        private static readonly ImmutableArray<string> AttachmentPreviewStatuses =
            ["ReadyImage", "GenericDocument", "UnavailableImage"];
        private static readonly ImmutableArray<string> UsagePurposes =
            ["Ordinary", "ProviderStarted", "Compaction"];
        private static readonly ImmutableArray<string> UsageReceiptStates = ["Pending", "Final", "Unknown"];

        /// <summary>The shipped format version.</summary>
        public const int Version = 2;

        /// <summary>The oldest readable format version.</summary>
        public const int OldestReadVersion = 1;

        /// <summary>
        /// Written as the header's format member and compared ordinally on read; a different
        /// identifier fails the header even when the version is in range.
        /// </summary>
        public const string FormatId = "taldenix.sessions";

        /// <summary>
        /// The format's definition. Entity order here is the order WriteAsync emits entities and
        /// the order in which ReadAsync looks for the first absent one; field order is the order
        /// each record's members are written, although the reader accepts them in any order.
        /// </summary>
        internal static readonly ImmutableArray<ExportEntity> Entities = Build();

        /// <summary>
        /// Built from Entities, so it must be declared after it: static initializers run top to
        /// bottom, and BuildMappings enumerating a still-default array would fail. A field that
        /// cannot bind to its property throws here, which surfaces as a type initialization failure
        /// on the first use of the class rather than partway through an export.
        /// </summary>
        private static readonly ImmutableDictionary<(string Entity, string Field), Mapping> Mappings = BuildMappings();

        /// <summary>
        /// Seven fractional digits carry every 100-nanosecond tick, so a timestamp round-trips to
        /// the exact tick. The Z is a literal, so every value is formatted from UTC ticks and
        /// parsed back as UTC.
        /// </summary>
        internal const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

        /// <summary>
        /// Import writes a progress line after every 10,000 records of an entity, besides the final
        /// count once each entity's array closes.
        /// </summary>
        private const int ProgressInterval = 10000;
        /// <summary>
        /// 64 KiB, 65,536 bytes, of pending output triggers a flush between records; a single
        /// record larger than that is still buffered whole before the check runs.
        /// </summary>
        private const int FlushThreshold = 64 * 1024;

        /// <summary>Writes every row of every entity as the format's JSON.</summary>
        /// <remarks>Rows stream out as they come; the whole document never sits in memory.
        /// A row the format cannot carry loudly is a bug in the export, so serializing one
        /// throws and the export stops rather than omitting it.</remarks>
        public static async Task WriteAsync(
            Stream destination,
            CoreDataStoreState source,
            DateTimeOffset exportedAt,
            Func<Type, CancellationToken, IAsyncEnumerable<object>> rows,
            IInferencePayloadCodec codec,
            CancellationToken cancellationToken = default)
        {
            // All four reference arguments are checked before the rows callback is first called or
            // anything is written, so a null fails without touching the destination.
            ArgumentNullException.ThrowIfNull(destination);
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(codec);
            // The plain-text lookup is built first, from full passes over model responses and
            // history nodes, because a chat message's text can live in either and both entities
            // come after chatMessages in export order. The rows callback is therefore asked for
            // those two row types twice, here and again when their own entities are written, and
            // the export relies on each call yielding the full set again.
            var nodeTexts = await MessageNodeTextsAsync(rows, cancellationToken).ConfigureAwait(false);
            // Utf8JsonWriter does not close the stream, so the destination stays the caller's;
            // disposal commits whatever is still buffered if the method leaves early.
            await using Utf8JsonWriter writer = new(destination);
            // Header members go out in the exact order ReadHeaderAsync demands: format,
            // formatVersion, exportedAt, then source with location and revision, then entities.
            // Reordering them here makes new files unreadable.
            writer.WriteStartObject();
            writer.WriteString("format", FormatId);
            writer.WriteNumber("formatVersion", Version);
            // The instant is converted to UTC before formatting, so the offset of exportedAt
            // changes the written clock time to UTC but not the instant, and the offset itself is
            // not kept.
            writer.WriteString("exportedAt",
                exportedAt.UtcDateTime.ToString(TimestampFormat, CultureInfo.InvariantCulture));
            // Records the store location and revision the rows came from; the reader checks that
            // both are strings and keeps neither.
            writer.WritePropertyName("source");
            writer.WriteStartObject();
            writer.WriteString("location", source.Location);
            writer.WriteString("revision", source.Revision);
            writer.WriteEndObject();
            writer.WritePropertyName("entities");
            writer.WriteStartObject();
            // One JSON array per entity, in Entities order. An entity with no rows still writes an
            // empty array, which the reader needs, since it rejects a file lacking any entity.
            foreach (var entity in Entities)
            {
                // Entity names are the JSON keys the reader looks up in its ordinal name index, so
                // renaming one here makes older exports fail as holding an unknown entity.
                writer.WritePropertyName(entity.Name);
                writer.WriteStartArray();
                long count = 0;
                // Rows are pulled per entity by row type and written as they arrive; count serves
                // only the log line.
                await foreach (var row in rows(entity.RowType, cancellationToken).ConfigureAwait(false))
                {
                    writer.WriteStartObject();
                    foreach (var field in entity.Fields)
                    {
                        writer.WritePropertyName(field.Name);
                        // Optional fields are the derived plain-text fields; their value comes
                        // from the row's type through PlainText rather than from the mapping, so
                        // the row's own PlainText property is never read on export. Every other
                        // field goes through its mapping, including retired ones, whose mapping
                        // writes false.
                        if (field.Optional)
                            WriteString(writer, PlainText(row, codec, nodeTexts));
                        else
                            Mappings[(entity.Name, field.Name)].Write(writer, row);
                    }
                    writer.WriteEndObject();
                    count++;
                    // Bound the writer's buffer: a large attachment makes one
                    // record megabytes long, and flushing between records keeps
                    // the whole document off memory.
                    if (writer.BytesPending >= FlushThreshold)
                        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                writer.WriteEndArray();
                // Logged once per entity after its array closes, also when the count is zero.
                Logger.Information("Exported {RowCount} {Entity} records", count, entity.Name);
            }
            // Closes the entities object first and then the root object, leaving the document the
            // reader expects to end right there.
            writer.WriteEndObject();
            writer.WriteEndObject();
            // Writes out whatever stayed below the flush threshold, with the cancellation token
            // that the flush done by disposal would not receive.
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the export's structure and hands each record to <paramref name="add"/>,
        /// which returns once the record is durable — the import's batches are <c>add</c>'s
        /// business, so the reader never holds more than one record and one string.
        /// </summary>
        public static async Task<ImmutableDictionary<string, long>> ReadAsync(
            Stream export,
            Func<object, CancellationToken, ValueTask> add,
            bool requirePlainText,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(export);
            ArgumentNullException.ThrowIfNull(add);
            // The reader is advanced one token at a time with ReadAsync; the helpers below each
            // read the token they check, and the value mappings work on the token already current.
            var reader = new ExportJsonReader(export);
            // The header is read in the writer's member order and leaves the reader just after the
            // entities property name; the version it returns decides which fields each record must
            // carry.
            long version = await ReadHeaderAsync(reader, cancellationToken).ConfigureAwait(false);
            // Keyed ordinally, so a file's entity name must match its declared name character for
            // character, with no case folding.
            var byName = Entities.ToDictionary(entity => entity.Name, StringComparer.Ordinal);
            // Holds each finished entity's record count and doubles as the set of entities already
            // read, for the duplicate check and the final missing check.
            Dictionary<string, long> counts = new(StringComparer.Ordinal);
            // The entities property name was consumed by the header read, so the next token has to
            // open the entities object.
            await Expect(reader, JsonTokenType.StartObject, "entities", cancellationToken).ConfigureAwait(false);
            while (true)
            {
                // Each pass reads either the end of the entities object or the next entity's name;
                // since each name is looked up, entities may appear in any order.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    throw Invalid("The export ends inside its entities.");
                // An empty entities object ends the loop at once and then fails the missing-entity
                // check on the first entity in Entities.
                if (reader.TokenType == JsonTokenType.EndObject)
                    break;
                // Inside the object just opened, the only other token the reader can deliver here
                // is a property name.
                string name = reader.GetString()!;
                if (!byName.TryGetValue(name, out var entity))
                    throw Invalid($"The export holds an unknown entity {name}.");
                // counts gains a name only after its array has been fully read, so a second array
                // under the same name is caught as soon as its name appears.
                if (counts.ContainsKey(name))
                    throw Invalid($"The export holds the entity {name} twice.");
                Logger.Information("Importing {Entity} records", name);
                await Expect(reader, JsonTokenType.StartArray, name, cancellationToken).ConfigureAwait(false);
                long index = 0;
                while (true)
                {
                    if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        throw Invalid($"The export ends inside its {name} records.");
                    // An empty array is a valid entity with zero records.
                    if (reader.TokenType == JsonTokenType.EndArray)
                        break;
                    // Anything inside the array other than an object fails with that record's
                    // index, counting from 0.
                    if (reader.TokenType != JsonTokenType.StartObject)
                        throw Record(name, index, "record", "it is not an object");
                    // The record is fully read and checked before add sees it, and add is awaited
                    // before the next record is read. A defect in one record therefore stops the
                    // import after every earlier record has already been handed over.
                    object record = await ReadRecordAsync(reader, entity, index, version, requirePlainText, cancellationToken).ConfigureAwait(false);
                    await add(record, cancellationToken).ConfigureAwait(false);
                    index++;
                    // index already counts the record just added, so with ProgressInterval at
                    // 10,000 a line is written after records 10,000, 20,000 and so on.
                    if (index % ProgressInterval is 0)
                        Logger.Information("Imported {RowCount} {Entity} records", index, name);
                }
                counts[name] = index;
                // The count lands with the batch's last row, so say so once more
                // rather than leave the log ending mid-entity.
                Logger.Information("Imported {RowCount} {Entity} records", index, name);
            }
            // Absence of a whole entity counts too: an export that dropped a table
            // imports as that table being empty unless the reader notices here.
            if (Entities.FirstOrDefault(entity => !counts.ContainsKey(entity.Name)) is { } missing)
                throw Invalid($"The export lacks the entity {missing.Name}.");
            // After the entities object closes, only the root object's end may follow, and then
            // nothing at all.
            await ReadEndAsync(reader, cancellationToken).ConfigureAwait(false);
            // Every entity in Entities has a count here; zero means the export held an empty array
            // for it.
            return counts.ToImmutableDictionary(StringComparer.Ordinal);
        }

        /// <summary>
        /// Builds one row from the object the reader has just opened: each member is matched by
        /// name to its mapping, values are set on a fresh row as they are read, and required fields
        /// are checked once the object closes. Members may come in any order.
        /// </summary>
        private static async Task<object> ReadRecordAsync(
            ExportJsonReader reader,
            ExportEntity entity,
            long index,
            long version,
            bool requirePlainText,
            CancellationToken cancellationToken)
        {
            // The row type needs a public parameterless constructor. Properties the record does
            // not name keep whatever that constructor leaves, which is the value a Defaulted
            // field, or a field newer than the export's version, reads as when absent.
            object row = Activator.CreateInstance(entity.RowType)!;
            // Names met so far in this record, used both to reject repeats and to find missing
            // fields afterwards.
            HashSet<string> seen = new(StringComparer.Ordinal);
            while (true)
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    throw Record(entity.Name, index, "record", "the export ends inside it");
                // An empty object reaches the missing-field check directly, so it fails unless
                // every field of the entity may be absent.
                if (reader.TokenType == JsonTokenType.EndObject)
                    break;
                string name = reader.GetString()!;
                // A name unknown for this entity fails before the duplicate check, so its value is
                // never read.
                if (!Mappings.TryGetValue((entity.Name, name), out var mapping))
                    throw Record(entity.Name, index, name, "the field is unknown");
                if (!seen.Add(name))
                    throw Record(entity.Name, index, name, "the field appears twice");
                // Moves onto the value's first token; the mapping reads that current token and
                // does not advance past it.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    throw Record(entity.Name, index, name, "the export ends before its value");
                // Conversion errors are rewrapped with the entity, record index and field name.
                // Example: an Int32 field holding 3000000000 overflows the checked narrowing and
                // fails as that record's invalid field with the overflow's message. Exceptions of
                // other types propagate unchanged.
                try
                {
                    mapping.Read(reader, row);
                }
                catch (Exception exception) when (exception is FormatException or InvalidOperationException
                    or ArgumentException or OverflowException)
                {
                    throw Record(entity.Name, index, name, exception.Message);
                }
            }
            // A field must appear unless it is retired, reads a default when absent, is newer than
            // the export's version, or is a plain-text field on an import that does not ask for
            // plain text. Example: in a version 1 export the Since2 fields historyStart and
            // clearedContextSequence may be absent; in a version 2 export their absence fails.
            var missing = entity.Fields.FirstOrDefault(field =>
                !seen.Contains(field.Name)
                && !field.Retired
                && !field.AbsentReadsDefault
                && version >= field.SinceVersion
                && (!field.Optional || requirePlainText));
            // A missing plain-text field points to exporting again rather than to a damaged
            // record, since only the writer derives it; any other missing field is reported as an
            // invalid record.
            if (missing is not null)
                throw missing.Optional
                    ? Invalid($"The export's {entity.Name} record {index} lacks {missing.Name}; export it again with this version.")
                    : Record(entity.Name, index, missing.Name, "the field is missing");
            // The row is returned with every named member set; whether rows agree with each other
            // is left to CheckKeys.
            return row;
        }

        /// <summary>The node text each message's plain text derives from.</summary>
        /// <remarks>A message's history node and its model response both point back
        /// at the message; either carries the text, and neither exists for every
        /// message, so the map has to be built before any record is written.</remarks>
        private static async Task<Dictionary<Guid, string>> MessageNodeTextsAsync(
            Func<Type, CancellationToken, IAsyncEnumerable<object>> rows,
            CancellationToken cancellationToken)
        {
            // Maps each model response id to the message it belongs to; a later row with the same
            // response id overwrites an earlier one.
            Dictionary<Guid, Guid> responseMessages = [];
            await foreach (var row in rows(typeof(ModelResponseRow), cancellationToken).ConfigureAwait(false))
            {
                var response = (ModelResponseRow)row;
                responseMessages[response.Id] = response.MessageId;
            }
            Dictionary<Guid, string> texts = [];
            // Each history node names its message directly or through its response. Example: a
            // node with no MessageId and ResponseId R, where response R belongs to message M,
            // stores its text under M. A node naming neither, or naming a response not seen above,
            // contributes nothing.
            await foreach (var row in rows(typeof(HistoryNodeRow), cancellationToken).ConfigureAwait(false))
            {
                var node = (HistoryNodeRow)row;
                // MessageId takes precedence over ResponseId when both are set. TryAdd keeps the
                // first node met for a message, so when several nodes point to one message the
                // node the rows callback yields first supplies the text.
                if ((node.MessageId ?? (node.ResponseId is { } response
                    && responseMessages.TryGetValue(response, out var message)
                        ? message : null)) is { } messageId)
                    texts.TryAdd(messageId, node.Text);
            }
            return texts;
        }

        /// <summary>
        /// Derives a plainText value from the row's type. A chat message combines its node text, or
        /// the empty string when no node was found, with its stored message payload decoded through
        /// the codec; a tool result payload derives it from its payload alone. Only chatMessages
        /// and toolResultPayloads declare an Optional field, and any other row type reaching here
        /// throws, which ends the export.
        /// </summary>
        private static string? PlainText(
            object row,
            IInferencePayloadCodec codec,
            Dictionary<Guid, string> nodeTexts) => row switch
        {
            ChatMessageRow message => MessagePlainText.Of(
                nodeTexts.GetValueOrDefault(message.Id, ""),
                codec.DecodeMessage(SessionRowCodec.StoredPayload(
                    message.MessageFormatKind, message.MessageFormatVersion, message.Message))),
            ToolResultPayloadRow payload => ToolResultText.PlainText(payload.Payload),
            _ => throw new InvalidOperationException($"{row.GetType().Name} has no plainText field."),
        };

        /// <summary>
        /// Writes JSON null for a missing value, so an absent plain text still occupies its member;
        /// the reader accepts it because Optional fields are nullable.
        /// </summary>
        private static void WriteString(Utf8JsonWriter writer, string? value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
                writer.WriteStringValue(value);
        }

        /// <summary>
        /// Reads one token and requires it to be of the expected type; the member name only feeds
        /// the message. An early end of the stream fails the same way as a wrong token.
        /// </summary>
        private static async Task Expect(
            ExportJsonReader reader, JsonTokenType expected, string member, CancellationToken cancellationToken)
        {
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || reader.TokenType != expected)
                throw Invalid($"The export's {member} member is not a JSON {expected}.");
        }

        /// <summary>
        /// Structural and record-level defects found by the reader's checks all surface as
        /// InvalidDataException.
        /// </summary>
        private static InvalidDataException Invalid(string message) => new(message);

        /// <summary>
        /// Example: a bad state in usageReceipts record 4 reads as the export's usageReceipts
        /// record 4 having an invalid state, followed by the conversion's own reason.
        /// </summary>
        private static InvalidDataException Record(string entity, long index, string field, string reason) =>
            new($"The export's {entity} record {index} has an invalid {field}: {reason}.");

        /// <summary>
        /// Walks the header in the writer's fixed order and fails on the first member out of place,
        /// so an extra or reordered header member is rejected rather than skipped.
        /// </summary>
        private static async Task<long> ReadHeaderAsync(ExportJsonReader reader, CancellationToken cancellationToken)
        {
            // The document must open with an object; an empty stream fails here as well.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.TokenType != JsonTokenType.StartObject)
                throw new InvalidDataException("The export is not a JSON object.");
            // The format id is held until the version has been read, so one message can report
            // both values when either is wrong. A wrong format whose version is not a number fails
            // on the number first.
            string format = await ReadStringMemberAsync(reader, "format", cancellationToken).ConfigureAwait(false);
            await ExpectNameAsync(reader, "formatVersion", cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.TokenType != JsonTokenType.Number)
                throw new InvalidDataException("The export's formatVersion is not a number.");
            // Accepted versions run from OldestReadVersion to Version inclusive, 1 and 2 with the
            // current constants; version 0 or 3 fails even when the format id matches.
            long version = reader.GetInt64();
            if (!string.Equals(format, FormatId, StringComparison.Ordinal)
                || version < OldestReadVersion || version > Version)
                throw new InvalidDataException(
                    $"The export is {format} version {version}; this Sessions version reads {FormatId} versions {OldestReadVersion} to {Version}.");
            // The export time is only required to be a string; it is not parsed as a timestamp and
            // its value is discarded.
            await ReadStringMemberAsync(reader, "exportedAt", cancellationToken).ConfigureAwait(false);
            await ExpectNameAsync(reader, "source", cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.TokenType != JsonTokenType.StartObject)
                throw new InvalidDataException("The export's source is not an object.");
            await ReadStringMemberAsync(reader, "location", cancellationToken).ConfigureAwait(false);
            await ReadStringMemberAsync(reader, "revision", cancellationToken).ConfigureAwait(false);
            // The source object must close right after revision; a third member, or location and
            // revision in the other order, fails.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.TokenType != JsonTokenType.EndObject)
                throw new InvalidDataException("The export's source holds a member other than location and revision.");
            // Only the name is consumed here; the entities object itself is opened by the Expect
            // call in ReadAsync.
            await ExpectNameAsync(reader, "entities", cancellationToken).ConfigureAwait(false);
            return version;
        }

        /// <summary>
        /// The entity loop has already consumed the entities object's end, so the next token must
        /// close the root object, and after that the reader must report no further token.
        /// </summary>
        private static async Task ReadEndAsync(ExportJsonReader reader, CancellationToken cancellationToken)
        {
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.TokenType != JsonTokenType.EndObject)
                throw new InvalidDataException("The export holds a member after its entities.");
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw new InvalidDataException("The export holds content after its document.");
        }

        /// <summary>
        /// Reads one named string member: the property name must match ordinally, then its value
        /// must be a JSON string, which is returned.
        /// </summary>
        private static async Task<string> ReadStringMemberAsync(
            ExportJsonReader reader, string name, CancellationToken cancellationToken)
        {
            await ExpectNameAsync(reader, name, cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.TokenType != JsonTokenType.String)
                throw new InvalidDataException($"The export's {name} is not a string.");
            return reader.GetString()!;
        }

        /// <summary>
        /// Requires the next token to be a property name equal, ordinally, to name. Any other token
        /// or name fails with the header message, so this suits header members only.
        /// </summary>
        private static async Task ExpectNameAsync(
            ExportJsonReader reader, string name, CancellationToken cancellationToken)
        {
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.TokenType != JsonTokenType.PropertyName
                || !string.Equals(reader.GetString(), name, StringComparison.Ordinal))
                throw new InvalidDataException($"The export's header lacks {name} in its place.");
        }

        // --- The format's definition -------------------------------------------------------

        private static ExportField F(
            string name,
            string property,
            ExportFieldType type,
            bool nullable = false,
            ImmutableArray<string> members = default) =>
            new(name, property, type, nullable, members.IsDefault ? [] : members, false, false, false);

        /// <summary>A derived plain-text field: the writer fills it, and the reader
        /// requires it only when the import asks for plain text.</summary>
        private static ExportField Optional(string name, string property) =>
            new(name, property, ExportFieldType.String, true, [], true, false, false);

        /// <summary>
        /// A field whose absence is allowed at every version, leaving the row's constructor
        /// default; it is written like any other field and is never nullable through this helper.
        /// </summary>
        private static ExportField Defaulted(string name, string property, ExportFieldType type) =>
            new(name, property, type, false, [], false, false, true);

        /// <summary>A field a format version added: the reader reads it where the
        /// export's version says the writer carried it, and treats the name's absence
        /// as a defect rather than as a record from before it.</summary>
        private static ExportField Since2(string name, string property, ExportFieldType type, bool nullable = false) =>
            new(name, property, type, nullable, [], false, false, false, 2);

        /// <summary>A field the reader holds nothing against and discards as it goes.</summary>
        /// <remarks>The name must still lead a JSON boolean, so an older export
        /// carrying it imports as one that never had it.</remarks>
        private static ExportField Retired(string name) =>
            new(name, string.Empty, ExportFieldType.Bool, false, [], false, true, false);

        /// <summary>
        /// An Enum field with its member list; whether the list or the enumeration's own names
        /// drive the conversion depends on the property's type, as Mapping.For decides.
        /// </summary>
        private static ExportField E(string name, string property, ImmutableArray<string> members, bool nullable = false) =>
            new(name, property, ExportFieldType.Enum, nullable, members, false, false, false);

        /// <summary>
        /// The params array is copied and the copy wrapped without a second copy, so an entity's
        /// field list is fixed once built.
        /// </summary>
        private static ExportEntity Entity(string name, Type rowType, params ExportField[] fields) =>
            new(name, rowType, ImmutableCollectionsMarshal.AsImmutableArray(fields.ToArray()));

        /// <summary>
        /// Declares every entity in export order; a field's first argument is its JSON member name
        /// and its second the row property reflected on. The project fields named with a retired
        /// prefix are ordinary fields, written and required like any other, unlike answeredByUser
        /// in conversationMessages, which goes through Retired. The sessions field
        /// projectStopOwnerId is built directly as a nullable field that reads a default when
        /// absent. Timestamp fields bound to properties ending in Ticks take whichever Timestamp
        /// conversion matches the property's type.
        /// </summary>
        private static ImmutableArray<ExportEntity> Build() =>
        [
            Entity("projects", typeof(ProjectRow),
                F("id", nameof(ProjectRow.Id), ExportFieldType.Uuid),
                F("workingDirectory", nameof(ProjectRow.WorkingDirectory), ExportFieldType.String),
                F("directories", nameof(ProjectRow.Directories), ExportFieldType.Json, nullable: true),
                F("position", nameof(ProjectRow.Position), ExportFieldType.Int64),
                F("revision", nameof(ProjectRow.Revision), ExportFieldType.Int64),
                F("archived", nameof(ProjectRow.Archived), ExportFieldType.Bool),
                F("retiredName", nameof(ProjectRow.Name), ExportFieldType.String, nullable: true),
                F("retiredAgentName", nameof(ProjectRow.AgentName), ExportFieldType.String, nullable: true),
                F("retiredIcon", nameof(ProjectRow.Icon), ExportFieldType.String, nullable: true),
                F("retiredColor", nameof(ProjectRow.Color), ExportFieldType.String, nullable: true),
                F("retiredInstructions", nameof(ProjectRow.Instructions), ExportFieldType.String, nullable: true),
                F("retiredDefaultModel", nameof(ProjectRow.DefaultModel), ExportFieldType.Json, nullable: true),
                E("retiredFilePermission", nameof(ProjectRow.FilePermission), PermissionModes, nullable: true)),
            Entity("sessions", typeof(SessionRow),
                E("kind", nameof(SessionRow.Kind), ConversationKinds),
                E("status", nameof(SessionRow.Status), ["Stopped", "Starting", "Ready", "Working"]),
                F("lifecycleRevision", nameof(SessionRow.LifecycleRevision), ExportFieldType.Int64),
                new("projectStopOwnerId", nameof(SessionRow.ProjectStopOwnerId), ExportFieldType.Uuid, Nullable: true,
                    [], false, false, true),
                F("currentContextId", nameof(SessionRow.CurrentContextId), ExportFieldType.Uuid, nullable: true),
                F("contextSelectionRevision", nameof(SessionRow.ContextSelectionRevision), ExportFieldType.Int64),
                F("headNodeId", nameof(SessionRow.HeadNodeId), ExportFieldType.Uuid, nullable: true),
                F("activitySequence", nameof(SessionRow.ActivitySequence), ExportFieldType.Int64),
                F("usageHistoryInitialized", nameof(SessionRow.UsageHistoryInitialized), ExportFieldType.Bool),
                F("hasUnmeasuredUsageHistory", nameof(SessionRow.HasUnmeasuredUsageHistory), ExportFieldType.Bool),
                F("originatingSessionId", nameof(SessionRow.OriginatingSessionId), ExportFieldType.Uuid, nullable: true),
                F("ownerPluginId", nameof(SessionRow.OwnerPluginId), ExportFieldType.String, nullable: true),
                F("workerSequence", nameof(SessionRow.WorkerSequence), ExportFieldType.Int64, nullable: true),
                F("workerConfiguration", nameof(SessionRow.WorkerConfiguration), ExportFieldType.Json, nullable: true),
                F("id", nameof(SessionRow.Id), ExportFieldType.Uuid),
                F("projectId", nameof(SessionRow.ProjectId), ExportFieldType.Uuid),
                F("sourceSessionId", nameof(SessionRow.SourceSessionId), ExportFieldType.Uuid, nullable: true),
                F("title", nameof(SessionRow.Title), ExportFieldType.String),
                F("focus", nameof(SessionRow.Focus), ExportFieldType.String),
                F("created", nameof(SessionRow.Created), ExportFieldType.Timestamp),
                F("updated", nameof(SessionRow.Updated), ExportFieldType.Timestamp),
                F("archived", nameof(SessionRow.Archived), ExportFieldType.Bool),
                F("position", nameof(SessionRow.Position), ExportFieldType.Int64),
                F("revision", nameof(SessionRow.Revision), ExportFieldType.Int64),
                F("model", nameof(SessionRow.Model), ExportFieldType.Json, nullable: true),
                E("mode", nameof(SessionRow.Mode), PermissionModes),
                F("allowRuntimeBackgroundWork", nameof(SessionRow.AllowRuntimeBackgroundWork), ExportFieldType.Bool),
                F("grants", nameof(SessionRow.Grants), ExportFieldType.Json),
                Defaulted("readGrants", nameof(SessionRow.ReadGrants), ExportFieldType.Json),
                Since2("historyStart", nameof(SessionRow.HistoryStart), ExportFieldType.Int32),
                Since2("clearedContextSequence", nameof(SessionRow.ClearedContextSequence),
                    ExportFieldType.Int64, nullable: true),
                F("primaryDirectory", nameof(SessionRow.PrimaryDirectory), ExportFieldType.String, nullable: true),
                F("createdWorkspaces", nameof(SessionRow.CreatedWorkspaces), ExportFieldType.Json),
                F("workspaceBlocked", nameof(SessionRow.WorkspaceBlocked), ExportFieldType.Bool),
                F("workspaceError", nameof(SessionRow.WorkspaceError), ExportFieldType.String, nullable: true),
                F("queueRevision", nameof(SessionRow.QueueRevision), ExportFieldType.Int64),
                F("nextPromptSequence", nameof(SessionRow.NextPromptSequence), ExportFieldType.Int64)),
            Entity("workerTurns", typeof(WorkerTurnRow),
                F("responseId", nameof(WorkerTurnRow.ResponseId), ExportFieldType.Uuid),
                F("workerId", nameof(WorkerTurnRow.WorkerId), ExportFieldType.Uuid),
                F("number", nameof(WorkerTurnRow.Number), ExportFieldType.Int64),
                F("prompt", nameof(WorkerTurnRow.Prompt), ExportFieldType.String),
                F("created", nameof(WorkerTurnRow.Created), ExportFieldType.Timestamp),
                F("started", nameof(WorkerTurnRow.Started), ExportFieldType.Timestamp, nullable: true),
                F("ended", nameof(WorkerTurnRow.Ended), ExportFieldType.Timestamp, nullable: true),
                F("activeTicks", nameof(WorkerTurnRow.ActiveTicks), ExportFieldType.Ticks),
                F("outcome", nameof(WorkerTurnRow.Outcome), ExportFieldType.Json, nullable: true),
                F("completionDigest", nameof(WorkerTurnRow.CompletionDigest), ExportFieldType.String, nullable: true)),
            Entity("sessionResume", typeof(SessionResumeRow),
                F("id", nameof(SessionResumeRow.Id), ExportFieldType.Uuid)),
            Entity("executionContexts", typeof(ExecutionContextRow),
                F("id", nameof(ExecutionContextRow.Id), ExportFieldType.Uuid),
                F("ownerId", nameof(ExecutionContextRow.OwnerId), ExportFieldType.Uuid),
                F("sequence", nameof(ExecutionContextRow.Sequence), ExportFieldType.Int64),
                F("storeVersion", nameof(ExecutionContextRow.StoreVersion), ExportFieldType.Int64),
                F("configuration", nameof(ExecutionContextRow.Configuration), ExportFieldType.Payload),
                F("configurationFormatVersion", nameof(ExecutionContextRow.ConfigurationFormatVersion), ExportFieldType.Int32),
                F("nativeHandle", nameof(ExecutionContextRow.NativeHandle), ExportFieldType.Json, nullable: true),
                F("sourceContextId", nameof(ExecutionContextRow.SourceContextId), ExportFieldType.Uuid, nullable: true)),
            Entity("contextDeltas", typeof(ContextDeltaRow),
                F("id", nameof(ContextDeltaRow.Id), ExportFieldType.Uuid),
                F("parentDeltaId", nameof(ContextDeltaRow.ParentDeltaId), ExportFieldType.Uuid, nullable: true),
                F("depth", nameof(ContextDeltaRow.Depth), ExportFieldType.Int32),
                F("formatKind", nameof(ContextDeltaRow.FormatKind), ExportFieldType.String),
                F("formatVersion", nameof(ContextDeltaRow.FormatVersion), ExportFieldType.Int32),
                F("header", nameof(ContextDeltaRow.Header), ExportFieldType.Bytes),
                F("entriesOffset", nameof(ContextDeltaRow.EntriesOffset), ExportFieldType.Int32, nullable: true),
                F("keptEntries", nameof(ContextDeltaRow.KeptEntries), ExportFieldType.Int32),
                F("entryCount", nameof(ContextDeltaRow.EntryCount), ExportFieldType.Int32),
                F("length", nameof(ContextDeltaRow.Length), ExportFieldType.Int32),
                F("sha256", nameof(ContextDeltaRow.Sha256), ExportFieldType.Bytes)),
            Entity("contextDeltaEntries", typeof(ContextDeltaEntryRow),
                F("deltaId", nameof(ContextDeltaEntryRow.DeltaId), ExportFieldType.Uuid),
                F("index", nameof(ContextDeltaEntryRow.Index), ExportFieldType.Int32),
                F("hash", nameof(ContextDeltaEntryRow.Hash), ExportFieldType.Bytes),
                F("data", nameof(ContextDeltaEntryRow.Data), ExportFieldType.Bytes)),
            Entity("contextCheckpoints", typeof(ContextCheckpointRow),
                F("id", nameof(ContextCheckpointRow.Id), ExportFieldType.Uuid),
                F("executionContextId", nameof(ContextCheckpointRow.ExecutionContextId), ExportFieldType.Uuid),
                F("storeVersion", nameof(ContextCheckpointRow.StoreVersion), ExportFieldType.Int64),
                F("contextDeltaId", nameof(ContextCheckpointRow.ContextDeltaId), ExportFieldType.Uuid),
                F("headNodeId", nameof(ContextCheckpointRow.HeadNodeId), ExportFieldType.Uuid, nullable: true)),
            Entity("nativeContextCheckpoints", typeof(NativeContextCheckpointRow),
                F("id", nameof(NativeContextCheckpointRow.Id), ExportFieldType.Uuid),
                F("executionContextId", nameof(NativeContextCheckpointRow.ExecutionContextId), ExportFieldType.Uuid),
                F("storeVersion", nameof(NativeContextCheckpointRow.StoreVersion), ExportFieldType.Int64),
                F("configuration", nameof(NativeContextCheckpointRow.Configuration), ExportFieldType.Payload),
                F("configurationFormatVersion", nameof(NativeContextCheckpointRow.ConfigurationFormatVersion), ExportFieldType.Int32),
                F("nativeHandle", nameof(NativeContextCheckpointRow.NativeHandle), ExportFieldType.Json),
                F("boundaryId", nameof(NativeContextCheckpointRow.BoundaryId), ExportFieldType.String, nullable: true),
                F("headNodeId", nameof(NativeContextCheckpointRow.HeadNodeId), ExportFieldType.Uuid, nullable: true),
                F("contextDeltaId", nameof(NativeContextCheckpointRow.ContextDeltaId), ExportFieldType.Uuid, nullable: true)),
            Entity("contextReplacements", typeof(ContextReplacementRow),
                F("id", nameof(ContextReplacementRow.Id), ExportFieldType.Uuid),
                F("executionContextId", nameof(ContextReplacementRow.ExecutionContextId), ExportFieldType.Uuid),
                F("originalCheckpointId", nameof(ContextReplacementRow.OriginalCheckpointId), ExportFieldType.Uuid),
                F("acceptedCheckpointId", nameof(ContextReplacementRow.AcceptedCheckpointId), ExportFieldType.Uuid, nullable: true),
                F("selectionRevision", nameof(ContextReplacementRow.SelectionRevision), ExportFieldType.Int64),
                F("configuration", nameof(ContextReplacementRow.Configuration), ExportFieldType.Payload),
                F("configurationFormatVersion", nameof(ContextReplacementRow.ConfigurationFormatVersion), ExportFieldType.Int32),
                F("proposal", nameof(ContextReplacementRow.Proposal), ExportFieldType.Payload),
                F("proposalFormatKind", nameof(ContextReplacementRow.ProposalFormatKind), ExportFieldType.String),
                F("proposalFormatVersion", nameof(ContextReplacementRow.ProposalFormatVersion), ExportFieldType.Int32),
                F("preContinuationMigrationProposal", nameof(ContextReplacementRow.PreContinuationMigrationProposal), ExportFieldType.Payload, nullable: true),
                E("state", nameof(ContextReplacementRow.State), ContextReplacementStates)),
            Entity("forkBoundaries", typeof(ForkBoundaryRow),
                F("id", nameof(ForkBoundaryRow.Id), ExportFieldType.Uuid),
                F("contextDeltaId", nameof(ForkBoundaryRow.ContextDeltaId), ExportFieldType.Uuid),
                F("sourceContextId", nameof(ForkBoundaryRow.SourceContextId), ExportFieldType.Uuid),
                F("configuration", nameof(ForkBoundaryRow.Configuration), ExportFieldType.Payload),
                F("configurationFormatVersion", nameof(ForkBoundaryRow.ConfigurationFormatVersion), ExportFieldType.Int32),
                F("headNodeId", nameof(ForkBoundaryRow.HeadNodeId), ExportFieldType.Uuid, nullable: true)),
            Entity("chatMessages", typeof(ChatMessageRow),
                F("id", nameof(ChatMessageRow.Id), ExportFieldType.Uuid),
                F("message", nameof(ChatMessageRow.Message), ExportFieldType.Payload),
                F("messageFormatKind", nameof(ChatMessageRow.MessageFormatKind), ExportFieldType.String),
                F("messageFormatVersion", nameof(ChatMessageRow.MessageFormatVersion), ExportFieldType.Int32),
                Optional("plainText", "PlainText")),
            Entity("modelResponses", typeof(ModelResponseRow),
                F("id", nameof(ModelResponseRow.Id), ExportFieldType.Uuid),
                E("originKind", nameof(ModelResponseRow.OriginKind), ConversationKinds),
                F("originId", nameof(ModelResponseRow.OriginId), ExportFieldType.Uuid),
                F("executionContextId", nameof(ModelResponseRow.ExecutionContextId), ExportFieldType.Uuid),
                F("execution", nameof(ModelResponseRow.Execution), ExportFieldType.Json),
                F("messageId", nameof(ModelResponseRow.MessageId), ExportFieldType.Uuid)),
            Entity("toolResultPayloads", typeof(ToolResultPayloadRow),
                F("id", nameof(ToolResultPayloadRow.Id), ExportFieldType.Uuid),
                F("payload", nameof(ToolResultPayloadRow.Payload), ExportFieldType.Payload),
                Optional("plainText", "PlainText")),
            Entity("toolResults", typeof(ToolResultRow),
                F("id", nameof(ToolResultRow.Id), ExportFieldType.Uuid),
                E("originKind", nameof(ToolResultRow.OriginKind), ConversationKinds),
                F("originId", nameof(ToolResultRow.OriginId), ExportFieldType.Uuid),
                F("runId", nameof(ToolResultRow.RunId), ExportFieldType.Uuid),
                F("invocationId", nameof(ToolResultRow.InvocationId), ExportFieldType.String),
                F("toolId", nameof(ToolResultRow.ToolId), ExportFieldType.String),
                F("feature", nameof(ToolResultRow.Feature), ExportFieldType.String, nullable: true),
                E("disposition", nameof(ToolResultRow.Disposition), ToolExecutionDispositions),
                F("payloadId", nameof(ToolResultRow.PayloadId), ExportFieldType.Uuid),
                F("retryFingerprint", nameof(ToolResultRow.RetryFingerprint), ExportFieldType.String)),
            Entity("toolProjections", typeof(ToolProjectionRow),
                F("id", nameof(ToolProjectionRow.Id), ExportFieldType.Uuid),
                F("toolResultId", nameof(ToolProjectionRow.ToolResultId), ExportFieldType.Uuid),
                F("ownerId", nameof(ToolProjectionRow.OwnerId), ExportFieldType.Uuid),
                F("executionContextId", nameof(ToolProjectionRow.ExecutionContextId), ExportFieldType.Uuid),
                F("sequence", nameof(ToolProjectionRow.Sequence), ExportFieldType.Int64),
                F("destination", nameof(ToolProjectionRow.Destination), ExportFieldType.Payload),
                F("payload", nameof(ToolProjectionRow.Payload), ExportFieldType.Payload),
                F("retryFingerprint", nameof(ToolProjectionRow.RetryFingerprint), ExportFieldType.String)),
            Entity("historyNodes", typeof(HistoryNodeRow),
                F("id", nameof(HistoryNodeRow.Id), ExportFieldType.Uuid),
                F("parentId", nameof(HistoryNodeRow.ParentId), ExportFieldType.Uuid, nullable: true),
                F("position", nameof(HistoryNodeRow.Position), ExportFieldType.Int32),
                F("anchor", nameof(HistoryNodeRow.Anchor), ExportFieldType.Uuid, nullable: true),
                E("originKind", nameof(HistoryNodeRow.OriginKind), ConversationKinds),
                F("originId", nameof(HistoryNodeRow.OriginId), ExportFieldType.Uuid),
                F("role", nameof(HistoryNodeRow.Role), ExportFieldType.String),
                F("text", nameof(HistoryNodeRow.Text), ExportFieldType.String),
                F("provenance", nameof(HistoryNodeRow.Provenance), ExportFieldType.Json, nullable: true),
                F("peer", nameof(HistoryNodeRow.Peer), ExportFieldType.Json, nullable: true),
                F("activitySequence", nameof(HistoryNodeRow.ActivitySequence), ExportFieldType.Int64, nullable: true),
                F("boundaryId", nameof(HistoryNodeRow.BoundaryId), ExportFieldType.Uuid, nullable: true),
                F("messageId", nameof(HistoryNodeRow.MessageId), ExportFieldType.Uuid, nullable: true),
                F("responseId", nameof(HistoryNodeRow.ResponseId), ExportFieldType.Uuid, nullable: true),
                F("toolResultId", nameof(HistoryNodeRow.ToolResultId), ExportFieldType.Uuid, nullable: true)),
            Entity("inputDeliveries", typeof(InputDeliveryRow),
                F("id", nameof(InputDeliveryRow.Id), ExportFieldType.Uuid),
                F("ownerId", nameof(InputDeliveryRow.OwnerId), ExportFieldType.Uuid),
                E("kind", nameof(InputDeliveryRow.Kind), InputOriginKinds),
                F("sequence", nameof(InputDeliveryRow.Sequence), ExportFieldType.Int64),
                F("text", nameof(InputDeliveryRow.Text), ExportFieldType.String),
                F("origin", nameof(InputDeliveryRow.Origin), ExportFieldType.Json),
                F("omittedAttachments", nameof(InputDeliveryRow.OmittedAttachments), ExportFieldType.Payload, nullable: true),
                F("omittedAttachmentsFormatKind", nameof(InputDeliveryRow.OmittedAttachmentsFormatKind), ExportFieldType.String, nullable: true),
                F("omittedAttachmentsFormatVersion", nameof(InputDeliveryRow.OmittedAttachmentsFormatVersion), ExportFieldType.Int32, nullable: true),
                F("attempts", nameof(InputDeliveryRow.Attempts), ExportFieldType.Json),
                F("discarded", nameof(InputDeliveryRow.Discarded), ExportFieldType.Bool),
                F("diagnostic", nameof(InputDeliveryRow.Diagnostic), ExportFieldType.String, nullable: true),
                F("provenance", nameof(InputDeliveryRow.Provenance), ExportFieldType.Json, nullable: true),
                F("activitySequence", nameof(InputDeliveryRow.ActivitySequence), ExportFieldType.Int64, nullable: true)),
            Entity("inputAttachments", typeof(InputAttachmentRow),
                F("inputId", nameof(InputAttachmentRow.InputId), ExportFieldType.Uuid),
                F("index", nameof(InputAttachmentRow.Index), ExportFieldType.Int32),
                E("kind", nameof(InputAttachmentRow.Kind), AttachmentKinds),
                F("fileName", nameof(InputAttachmentRow.FileName), ExportFieldType.String),
                F("data", nameof(InputAttachmentRow.Data), ExportFieldType.Bytes)),
            Entity("queuedPrompts", typeof(PromptQueueRow),
                F("promptId", nameof(PromptQueueRow.PromptId), ExportFieldType.Uuid),
                F("ownerId", nameof(PromptQueueRow.OwnerId), ExportFieldType.Uuid),
                F("sequence", nameof(PromptQueueRow.Sequence), ExportFieldType.Int64),
                E("state", nameof(PromptQueueRow.State), PromptStates),
                F("claimId", nameof(PromptQueueRow.ClaimId), ExportFieldType.Uuid, nullable: true)),
            Entity("conversationMessages", typeof(ConversationMessageRow),
                F("id", nameof(ConversationMessageRow.Id), ExportFieldType.Uuid),
                E("senderKind", nameof(ConversationMessageRow.SenderKind), ConversationKinds),
                F("senderId", nameof(ConversationMessageRow.SenderId), ExportFieldType.Uuid),
                F("runId", nameof(ConversationMessageRow.RunId), ExportFieldType.Uuid),
                F("invocationId", nameof(ConversationMessageRow.InvocationId), ExportFieldType.String),
                F("creatorPluginId", nameof(ConversationMessageRow.CreatorPluginId), ExportFieldType.String),
                F("request", nameof(ConversationMessageRow.Request), ExportFieldType.String),
                E("recipientKind", nameof(ConversationMessageRow.RecipientKind), ConversationKinds),
                F("recipientId", nameof(ConversationMessageRow.RecipientId), ExportFieldType.Uuid),
                E("kind", nameof(ConversationMessageRow.Kind), ConversationMessageKinds),
                F("text", nameof(ConversationMessageRow.Text), ExportFieldType.String),
                F("created", nameof(ConversationMessageRow.Created), ExportFieldType.Timestamp),
                F("revision", nameof(ConversationMessageRow.Revision), ExportFieldType.Int64),
                F("inputId", nameof(ConversationMessageRow.InputId), ExportFieldType.Uuid),
                F("replyTo", nameof(ConversationMessageRow.ReplyTo), ExportFieldType.Uuid, nullable: true),
                F("waitForReply", nameof(ConversationMessageRow.WaitForReply), ExportFieldType.Bool),
                F("deadline", nameof(ConversationMessageRow.Deadline), ExportFieldType.Timestamp, nullable: true),
                E("questionState", nameof(ConversationMessageRow.QuestionState), ConversationQuestionStates, nullable: true),
                F("outcomeInputId", nameof(ConversationMessageRow.OutcomeInputId), ExportFieldType.Uuid, nullable: true),
                Retired("answeredByUser")),
            Entity("humanQuestions", typeof(HumanQuestionRow),
                F("id", nameof(HumanQuestionRow.Id), ExportFieldType.Uuid),
                F("sessionId", nameof(HumanQuestionRow.SessionId), ExportFieldType.Uuid),
                F("runId", nameof(HumanQuestionRow.RunId), ExportFieldType.Uuid),
                F("invocationId", nameof(HumanQuestionRow.InvocationId), ExportFieldType.String),
                F("pluginId", nameof(HumanQuestionRow.PluginId), ExportFieldType.String),
                F("payload", nameof(HumanQuestionRow.Payload), ExportFieldType.Json),
                E("state", nameof(HumanQuestionRow.State), HumanQuestionStates),
                F("answer", nameof(HumanQuestionRow.Answer), ExportFieldType.Json, nullable: true),
                F("answerDisplay", nameof(HumanQuestionRow.AnswerDisplay), ExportFieldType.String, nullable: true),
                F("created", nameof(HumanQuestionRow.CreatedTicks), ExportFieldType.Timestamp),
                F("closed", nameof(HumanQuestionRow.ClosedTicks), ExportFieldType.Timestamp, nullable: true),
                F("relatedQuestionId", nameof(HumanQuestionRow.RelatedQuestionId), ExportFieldType.Uuid, nullable: true)),
            Entity("attachmentPreviews", typeof(PreviewRecordRow),
                F("id", nameof(PreviewRecordRow.Id), ExportFieldType.Uuid),
                F("name", nameof(PreviewRecordRow.Name), ExportFieldType.String),
                E("classification", nameof(PreviewRecordRow.Classification), AttachmentClassifications),
                F("mediaType", nameof(PreviewRecordRow.MediaType), ExportFieldType.String),
                F("originalLength", nameof(PreviewRecordRow.OriginalLength), ExportFieldType.Int64),
                E("status", nameof(PreviewRecordRow.Status), AttachmentPreviewStatuses),
                F("width", nameof(PreviewRecordRow.Width), ExportFieldType.Int32, nullable: true),
                F("height", nameof(PreviewRecordRow.Height), ExportFieldType.Int32, nullable: true),
                F("png", nameof(PreviewRecordRow.Png), ExportFieldType.Bytes, nullable: true),
                F("unavailableReason", nameof(PreviewRecordRow.UnavailableReason), ExportFieldType.String, nullable: true),
                F("sourcePath", nameof(PreviewRecordRow.SourcePath), ExportFieldType.String, nullable: true),
                F("snapshotPath", nameof(PreviewRecordRow.SnapshotPath), ExportFieldType.String, nullable: true)),
            Entity("pendingPreviewLinks", typeof(PendingPreviewLinkRow),
                F("inputId", nameof(PendingPreviewLinkRow.InputId), ExportFieldType.Uuid),
                F("position", nameof(PendingPreviewLinkRow.Position), ExportFieldType.Int32),
                F("previewId", nameof(PendingPreviewLinkRow.PreviewId), ExportFieldType.Uuid)),
            Entity("historyPreviewLinks", typeof(HistoryPreviewLinkRow),
                F("nodeId", nameof(HistoryPreviewLinkRow.NodeId), ExportFieldType.Uuid),
                F("position", nameof(HistoryPreviewLinkRow.Position), ExportFieldType.Int32),
                F("previewId", nameof(HistoryPreviewLinkRow.PreviewId), ExportFieldType.Uuid)),
            Entity("workerTurnPreviewLinks", typeof(WorkerTurnPreviewLinkRow),
                F("responseId", nameof(WorkerTurnPreviewLinkRow.ResponseId), ExportFieldType.Uuid),
                F("position", nameof(WorkerTurnPreviewLinkRow.Position), ExportFieldType.Int32),
                F("previewId", nameof(WorkerTurnPreviewLinkRow.PreviewId), ExportFieldType.Uuid)),
            Entity("contextMedia", typeof(ContextMediaRow),
                F("sourceId", nameof(ContextMediaRow.SourceId), ExportFieldType.Uuid),
                F("index", nameof(ContextMediaRow.Index), ExportFieldType.Int32),
                F("ownerId", nameof(ContextMediaRow.OwnerId), ExportFieldType.Uuid),
                F("data", nameof(ContextMediaRow.Data), ExportFieldType.Bytes)),
            Entity("contextPromptOriginals", typeof(ContextPromptOriginalRow),
                F("unitId", nameof(ContextPromptOriginalRow.UnitId), ExportFieldType.Uuid),
                F("ownerId", nameof(ContextPromptOriginalRow.OwnerId), ExportFieldType.Uuid),
                F("formatKind", nameof(ContextPromptOriginalRow.FormatKind), ExportFieldType.String),
                F("formatVersion", nameof(ContextPromptOriginalRow.FormatVersion), ExportFieldType.Int32),
                F("content", nameof(ContextPromptOriginalRow.Content), ExportFieldType.Bytes)),
            Entity("usageOperations", typeof(UsageOperationRow),
                F("ownerId", nameof(UsageOperationRow.OwnerId), ExportFieldType.Uuid),
                F("id", nameof(UsageOperationRow.Id), ExportFieldType.Uuid),
                F("parentRunId", nameof(UsageOperationRow.ParentRunId), ExportFieldType.Uuid, nullable: true),
                E("purpose", nameof(UsageOperationRow.Purpose), UsagePurposes),
                F("executionContextId", nameof(UsageOperationRow.ExecutionContextId), ExportFieldType.Uuid, nullable: true),
                F("route", nameof(UsageOperationRow.Route), ExportFieldType.Json),
                F("native", nameof(UsageOperationRow.Native), ExportFieldType.Bool),
                F("settled", nameof(UsageOperationRow.Settled), ExportFieldType.Bool),
                F("complete", nameof(UsageOperationRow.Complete), ExportFieldType.Bool),
                F("conflict", nameof(UsageOperationRow.Conflict), ExportFieldType.Bool),
                F("created", nameof(UsageOperationRow.CreatedTicks), ExportFieldType.Timestamp),
                F("updated", nameof(UsageOperationRow.UpdatedTicks), ExportFieldType.Timestamp)),
            Entity("usageReceipts", typeof(UsageReceiptRow),
                F("ownerId", nameof(UsageReceiptRow.OwnerId), ExportFieldType.Uuid),
                F("operationId", nameof(UsageReceiptRow.OperationId), ExportFieldType.Uuid),
                F("requestId", nameof(UsageReceiptRow.RequestId), ExportFieldType.String),
                F("route", nameof(UsageReceiptRow.Route), ExportFieldType.Json),
                F("inputTokens", nameof(UsageReceiptRow.InputTokens), ExportFieldType.Int64, nullable: true),
                F("outputTokens", nameof(UsageReceiptRow.OutputTokens), ExportFieldType.Int64, nullable: true),
                F("totalTokens", nameof(UsageReceiptRow.TotalTokens), ExportFieldType.Int64, nullable: true),
                F("cachedInputTokens", nameof(UsageReceiptRow.CachedInputTokens), ExportFieldType.Int64, nullable: true),
                F("cacheWriteInputTokens", nameof(UsageReceiptRow.CacheWriteInputTokens), ExportFieldType.Int64, nullable: true),
                F("reasoningOutputTokens", nameof(UsageReceiptRow.ReasoningOutputTokens), ExportFieldType.Int64, nullable: true),
                E("state", nameof(UsageReceiptRow.State), UsageReceiptStates),
                F("created", nameof(UsageReceiptRow.CreatedTicks), ExportFieldType.Timestamp),
                F("updated", nameof(UsageReceiptRow.UpdatedTicks), ExportFieldType.Timestamp)),
        ];

        /// <summary>Binds every entity's fields to their row properties, keyed by
        /// entity and field name.</summary>
        private static ImmutableDictionary<(string Entity, string Field), Mapping> BuildMappings()
        {
            // The builder's Add throws on a repeated entity and field pair, so a field name
            // declared twice in one entity fails at type initialization.
            var mappings = ImmutableDictionary.CreateBuilder<(string, string), Mapping>();
            foreach (var entity in Entities)
            {
                foreach (var field in entity.Fields)
                {
                    // Retired fields bind to no property; their mapping writes false and on read
                    // only checks that the value is a boolean before dropping it.
                    if (field.Retired)
                    {
                        mappings.Add((entity.Name, field.Name), Mapping.ForRetired(field));
                        continue;
                    }
                    // Only public instance properties qualify. A property name with no such
                    // property fails here, and Mapping.For rejects a property whose type or
                    // nullability the field type cannot carry.
                    var property = entity.RowType.GetProperty(
                                       field.Property, BindingFlags.Instance | BindingFlags.Public)
                                   ?? throw new InvalidOperationException(
                                       $"{entity.RowType.Name} has no property {field.Property} for {entity.Name}.{field.Name}.");
                    mappings.Add((entity.Name, field.Name), Mapping.For(entity, field, property));
                }
            }
            return mappings.ToImmutable();
        }

        /// <summary>The key defects between rows of different entities, which no
        /// property-level review sees: rows that agree on a key their table settled, and
        /// references to rows that do not exist.</summary>
        /// <returns>The first defect, or null when the rows keep their keys.</returns>
        public static string? CheckKeys(IEnumerable<object> rows)
        {
            // Rows are grouped by runtime type, so each rule sees exactly the rows of its row
            // type; a type with no rows gives an empty group, which passes every check.
            ArgumentNullException.ThrowIfNull(rows);
            var byRow = rows.ToLookup(row => row.GetType());
            // Value sets already built, keyed by row type and comma-joined column list, so a
            // reference to a table's key reuses the set built while checking that key.
            Dictionary<(Type, string), HashSet<string>> present = [];
            foreach (var rule in SessionRowKeys.Rules)
            {
                // Keys are compared through Value's joined text. Example: with a key of OwnerId
                // and Index, two rows both holding owner A and index 0 produce the same text, and
                // the second one is reported.
                HashSet<string> occupied = new(StringComparer.Ordinal);
                foreach (var row in byRow[rule.Row])
                {
                    if (!occupied.Add(Value(row, rule.Key)))
                        return $"Two {Name(rule.Row)} rows have the key {Describe(rule.Key, row)}.";
                }
                // Stored under this exact column order; a reference reuses it only when it names
                // the same columns in the same order.
                present[(rule.Row, string.Join(',', rule.Key))] = occupied;
                // Each unique index gets its own set over the same rows. Rows whose indexed
                // columns hold a null are skipped, so any number of them may coexist.
                foreach (var unique in rule.UniqueIndexes)
                {
                    HashSet<string> taken = new(StringComparer.Ordinal);
                    foreach (var row in byRow[rule.Row])
                    {
                        var value = Value(row, unique);
                        if (value is not null && !taken.Add(value))
                            return $"Two {Name(rule.Row)} rows share the unique value {Describe(unique, row)}.";
                    }
                }
            }
            // References are checked only after every rule's key set exists, so a rule may refer
            // to a table whose rule comes later in SessionRowKeys.Rules.
            foreach (var rule in SessionRowKeys.Rules)
            foreach (var reference in rule.References)
            {
                // A reference to columns that are no rule's key builds its principal set on first
                // use, leaving out principal rows with a null among those columns, and caches it
                // for later references to the same columns.
                var key = (reference.Principal, string.Join(',', reference.PrincipalColumns));
                if (!present.TryGetValue(key, out var held))
                    present[key] = held = new(
                        byRow[reference.Principal].Select(row => Value(row, reference.PrincipalColumns)).OfType<string>(),
                        StringComparer.Ordinal);
                foreach (var row in byRow[rule.Row])
                {
                    // A referencing row with a null in any of its columns refers to nothing and is
                    // not checked.
                    var value = Value(row, reference.Columns);
                    if (value is not null && !held.Contains(value))
                        return $"A {Name(rule.Row)} row with {Describe(reference.Columns, row)} refers to a {Name(reference.Principal)} row that does not exist.";
                }
            }
            // Null means every rule's keys, unique indexes and references held.
            return null;
        }

        /// <summary>The columns flattened to their text, the form SQL's equality uses; nulls stay outside.</summary>
        private static string? Value(object row, IReadOnlyList<string> columns)
        {
            // Each column is read by reflection and turned into invariant text; a null in any
            // column makes the whole value null, which callers treat as having no value.
            var parts = new string[columns.Count];
            for (int index = 0; index < columns.Count; index++)
            {
                var value = Property(row.GetType(), columns[index]).GetValue(row);
                if (value is null)
                    return null;
                // Invariant culture gives numbers one textual form whatever the machine's culture,
                // so equal values give equal text on every machine.
                parts[index] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            }
            // The unit separator keeps column boundaries apart. Example: columns holding 1 and 23
            // give text that differs from columns holding 12 and 3, where plain concatenation
            // would give 123 for both.
            return string.Join('\u001F', parts);
        }

        /// <summary>
        /// Renders each column as its name and value for defect messages, with a null shown as the
        /// word null, for example Index null.
        /// </summary>
        private static string Describe(IReadOnlyList<string> columns, object row) =>
            string.Join(", ", columns.Select(column =>
                $"{column} {Convert.ToString(Property(row.GetType(), column).GetValue(row), CultureInfo.InvariantCulture) ?? "null"}"));

        /// <summary>
        /// Looks the column up among the row type's public properties; a rule naming a property the
        /// row lacks throws InvalidOperationException instead of reporting a defect.
        /// </summary>
        private static PropertyInfo Property(Type row, string column) =>
            row.GetProperty(column) ?? throw new InvalidOperationException($"{row.Name} has no property {column}.");

        /// <summary>
        /// Uses the entity's export name in messages, falling back to the row type's name for a
        /// type not listed in Entities.
        /// </summary>
        private static string Name(Type row) =>
            Entities.FirstOrDefault(entity => entity.RowType == row)?.Name ?? row.Name;

        /// <summary>One field's bridge between its JSON form and its row property.</summary>
        private sealed class Mapping(
            ExportField field, PropertyInfo? property, Action<Utf8JsonWriter, object> write, Func<ExportJsonReader, object> read)
        {
            /// <summary>Writes the field from the row; an absent property writes the row itself, for a retired field.</summary>
            internal void Write(Utf8JsonWriter writer, object row)
            {
                // For a retired field the row itself stands in as the value, so the null check
                // passes and the write ignores it. A null property value writes JSON null whether
                // or not the field is nullable; nullability is enforced only on read.
                var value = property is null ? row : property.GetValue(row);
                if (value is null)
                    writer.WriteNullValue();
                else
                    write(writer, value);
            }

            /// <summary>Reads the already-started value into a row's property, or next to it for a retired field.</summary>
            /// <remarks>The token has been read off the reader because the file carries
            /// the name first; reading again here would step past it rather than onto it.</remarks>
            internal void Read(ExportJsonReader reader, object row)
            {
                // A JSON null is accepted only for nullable fields. A retired field is never
                // nullable, so a null there fails the record.
                if (reader.TokenType is JsonTokenType.Null)
                {
                    if (!field.Nullable)
                        throw new FormatException("it is null and the field is not nullable");
                    // For a value-type property this null lands in a Nullable<T>, since
                    // Mapping.For refuses a nullable field bound to a plain value type.
                    property?.SetValue(row, null);
                    return;
                }
                // read converts the current token without advancing; its failures are mostly
                // FormatException or OverflowException, which ReadRecordAsync rewraps with the
                // field's place.
                var value = read(reader);
                property?.SetValue(row, value);
            }

            /// <summary>The mapping for a field a retired format version carried.</summary>
            internal static Mapping ForRetired(ExportField field) =>
                new(field, null, (writer, _) => writer.WriteBooleanValue(false), reader => Boolean(reader));

            /// <summary>
            /// Picks the write and read pair from the field's format type and the property's type
            /// with Nullable&lt;T&gt; unwrapped; arms are tried in order and the first whose guard
            /// holds wins. Uuids travel in the hyphenated D form and parse only in it; Int32 reads
            /// go through a checked narrowing; Timestamp takes a DateTimeOffset or a long of ticks
            /// and reads back with a zero offset; Bytes travel as Base64, and bad Base64 fails with
            /// FormatException; an Enum over an int property writes the list entry at the stored
            /// index.
            /// </summary>
            internal static Mapping For(ExportEntity entity, ExportField field, PropertyInfo property)
            {
                // raw is the declared type and underlying is set only for Nullable<T>, so type is
                // the T the arms test; for string, byte[] and other reference types it equals raw.
                var raw = property.PropertyType;
                var underlying = Nullable.GetUnderlyingType(raw);
                var type = underlying ?? raw;
                // For value types the field's nullable flag must agree with the property: a
                // nullable Int64 field needs a long? property and a non-nullable one a plain long,
                // and either mismatch fails at build time. Reference-type properties skip this
                // check.
                if (raw.IsValueType && underlying is not null != field.Nullable)
                    throw Unsupported(entity, field, raw, "the nullability differs");
                (Action<Utf8JsonWriter, object> Write, Func<ExportJsonReader, object> Read)? conversion = (field.Type, type) switch
                {
                    (ExportFieldType.Uuid, _) when type == typeof(Guid) => (
                        (w, v) => w.WriteStringValue(((Guid)v).ToString("D")),
                        r => Guid.ParseExact(String(r), "D") ),
                    (ExportFieldType.Int32, _) when type == typeof(int) => (
                        (w, v) => w.WriteNumberValue((int)v),
                        r => checked((int)Number(r))),
                    // Ticks is the same signed 64-bit integer; the format
                    // names the unit, not a second encoding.
                    (ExportFieldType.Int64 or ExportFieldType.Ticks, _) when type == typeof(long) => (
                        (w, v) => w.WriteNumberValue((long)v),
                        r => Number(r)),
                    (ExportFieldType.Bool, _) when type == typeof(bool) => (
                        (w, v) => w.WriteBooleanValue((bool)v),
                        r => Boolean(r)),
                    // Payloads, JSON and plain strings all travel as the stored text.
                    (ExportFieldType.Json or ExportFieldType.String or ExportFieldType.Payload, _)
                        when type == typeof(string) => (
                            (w, v) => w.WriteStringValue((string)v),
                            r => String(r)),
                    (ExportFieldType.Json, _) when type == typeof(ModelSelection) => (
                        (w, v) => w.WriteStringValue(SessionRowCodec.WriteSelection((ModelSelection)v)),
                        r => SessionRowCodec.ReadSelection(String(r))
                             ?? throw new FormatException("the model selection is the JSON null") ),
                    (ExportFieldType.Timestamp, _) when type == typeof(DateTimeOffset) => (
                        (w, v) => w.WriteStringValue(Timestamp(((DateTimeOffset)v).UtcTicks)),
                        r => new DateTimeOffset(Ticks(String(r)), TimeSpan.Zero)),
                    (ExportFieldType.Timestamp, _) when type == typeof(long) => (
                        (w, v) => w.WriteStringValue(Timestamp((long)v)),
                        r => Ticks(String(r))),
                    (ExportFieldType.Bytes, _) when type == typeof(byte[]) => (
                        (w, v) => w.WriteStringValue(Convert.ToBase64String((byte[])v)),
                        r => Convert.FromBase64String(String(r))),
                    (ExportFieldType.Enum, _) when type.IsEnum => EnumConversion(entity, field, type),
                    (ExportFieldType.Enum, _) when type == typeof(int) => (
                        (w, v) => w.WriteStringValue(field.Members[(int)v]),
                        r => Member(field, String(r))),
                    _ => null,
                };
                // A pair of field type and property type that no arm covers fails while the
                // mappings are built, not when a row is first written.
                return conversion is { } value
                    ? new Mapping(field, property, value.Write, value.Read)
                    : throw Unsupported(entity, field, raw, "no conversion exists");
            }

            /// <summary>Binds an enumeration to its member names.</summary>
            /// <remarks>Assigned rather than numeric, so a member added later keeps
            /// exports written before it meaning the same rows. The enumeration's own names
            /// answer for its values: the SDK's enumerations hold more members than the
            /// format's lists (a fork starts in Attention), and each row value must travel.</remarks>
            private static (Action<Utf8JsonWriter, object> Write, Func<ExportJsonReader, object> Read) EnumConversion(
                ExportEntity entity, ExportField field, Type type)
            {
                // Writing fails with InvalidOperationException for a value that has no name of its
                // own, such as an undefined number, which stops the export. Reading compares names
                // ordinally, so a differently cased name fails.
                return (
                    (w, v) => w.WriteStringValue(
                        Enum.GetName(type, v)
                        ?? throw new InvalidOperationException($"{v} is not a member of {type.Name}.")),
                    r =>
                    {
                        // A token other than a string fails here with FormatException before any
                        // name is compared.
                        var member = String(r);
                        // The name is checked against the enumeration's names before parsing.
                        // Otherwise Enum.Parse would also accept numeric text such as "3", which
                        // the format never writes.
                        if (!Enum.GetNames(type).Contains(member, StringComparer.Ordinal))
                            throw new FormatException($"{member} is not a member of {type.Name}");
                        // Reached only with an exact declared name, so the parse resolves to that
                        // member.
                        return Enum.Parse(type, member);
                    });
            }

            /// <summary>The name's index in the format's member list; a name outside
            /// the list fails the read.</summary>
            private static int Member(ExportField field, string name)
            {
                // IndexOf uses default string equality, which is ordinal. Example: with members
                // Pending, Claimed and AwaitingReconciliation, Claimed reads as 1, while claimed
                // fails.
                var index = field.Members.IndexOf(name);
                if (index < 0)
                    throw new FormatException($"{name} is not one of {string.Join(", ", field.Members)}");
                return index;
            }

            /// <summary>
            /// Raised while mappings are built and names both sides of the failed binding; being an
            /// InvalidOperationException, it reports a definition mismatch, not a bad file.
            /// </summary>
            private static InvalidOperationException Unsupported(
                ExportEntity entity, ExportField field, Type type, string reason) =>
                new($"The format field {entity.Name}.{field.Name} ({field.Type}) cannot map to {entity.RowType.Name}.{field.Property} ({type.Name}): {reason}.");

            /// <summary>
            /// Accepts only a JSON string token; a number or boolean where text is expected fails
            /// instead of being converted, and the message completes Record's sentence, as in it is
            /// a JSON Number, not a string.
            /// </summary>
            private static string String(ExportJsonReader reader)
            {
                if (reader.TokenType is not JsonTokenType.String)
                    throw new FormatException($"it is a JSON {reader.TokenType}, not a string");
                return reader.GetString()!;
            }

            /// <summary>
            /// Requires a JSON number and reads it as a signed 64-bit integer; Int32 fields narrow
            /// it afterwards.
            /// </summary>
            private static long Number(ExportJsonReader reader)
            {
                if (reader.TokenType is not JsonTokenType.Number)
                    throw new FormatException($"it is a JSON {reader.TokenType}, not a number");
                return reader.GetInt64();
            }

            /// <summary>
            /// Accepts only true or false; it also checks retired fields, whose values are read and
            /// thrown away.
            /// </summary>
            private static bool Boolean(ExportJsonReader reader)
            {
                if (reader.TokenType is not (JsonTokenType.True or JsonTokenType.False))
                    throw new FormatException($"it is a JSON {reader.TokenType}, not a boolean");
                return reader.GetBoolean();
            }

            /// <summary>
            /// Formats ticks as a UTC instant with the shared format; ticks outside
            /// DateTimeOffset's range throw here and stop the export.
            /// </summary>
            private static string Timestamp(long ticks) =>
                new DateTimeOffset(ticks, TimeSpan.Zero).ToString(TimestampFormat, CultureInfo.InvariantCulture);

            /// <summary>Parsed strictly as the writer formatted it, so a file that
            /// picked up whitespace or another offset fails instead of drifting.</summary>
            private static long Ticks(string text) =>
                DateTimeOffset.ParseExact(
                        text, TimestampFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                    .UtcTicks;
        }

    }
}
