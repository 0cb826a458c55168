using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Taldenix.Search.Service.Storage;

// === The complete Memory model, derived rather than declared ===

/// <summary>
/// One column's identity: the CLR type its value travels as (with any <c>Nullable&lt;T&gt;</c>
/// removed), whether the column is optional, and the property that reads it out.
/// </summary>
internal sealed record MemoryTransferField(string Name, Type Kind, bool Nullable, IProperty Property)
{
    // An enum's kind spells out its underlying integer type as well.
    internal string KindName => Kind.IsEnum
        ? Kind.FullName + ":" + Enum.GetUnderlyingType(Kind).FullName
        : Kind.FullName!;
}

/// <summary>One table, exactly as Memory's model declares it: its mapped columns and primary key.</summary>
internal sealed record MemoryTransferTable(string Name, IEntityType Entity, IReadOnlyList<MemoryTransferField> Fields, IReadOnlyList<string> Key);

/// <summary>
/// The Memory model as one flat, ordered inventory of tables and columns, built from the model
/// itself.  Its fingerprint hashes every table's name, columns, kinds, nullability and key.
/// </summary>
internal sealed class MemoryTransferModel
{
    /// <summary>
    /// Every table here must be mapped by the model; Create fails by name on a missing one. Tables
    /// the model maps but this list leaves out are never inventoried.
    /// </summary>
    private static readonly string[] TableNames =
    [
        "projects",
        "sessions",
        "session_resume",
        "background_worker_turns",
        "worker_turn_preview_links",
        "usage_operations",
        "usage_receipts",
        "execution_contexts",
        "context_checkpoints",
        "native_context_checkpoints",
        "context_replacements",
        "model_responses",
        "chat_messages",
        "context_deltas",
        "context_delta_entries",
        "history_nodes",
        "fork_boundaries",
        "tool_results",
        "tool_result_payloads",
        "tool_projections",
        "context_media",
        "context_prompt_originals",
        "preview_records",
        "pending_preview_links",
        "history_preview_links",
        "input_deliveries",
        "input_attachments",
        "prompt_queue",
        "conversation_messages",
        "human_questions",
        "usage_summaries",
        "session_attachment_grants",
        "sources",
        "git_repositories",
        "git_branches",
        "git_worktrees",
        "records",
        "files",
        "file_commits",
        "worktree_files",
        "message_attachments",
        "attachment_queue",
        "index_items",
        "index_chunks",
        "index_vectors",
        "mutation_outcomes",
    ];

    private MemoryTransferModel(IReadOnlyList<MemoryTransferTable> tables)
    {
        Tables = tables;
        Fingerprint = FingerprintOf(tables);
    }

    internal IReadOnlyList<MemoryTransferTable> Tables { get; }
    internal string Fingerprint { get; }

    internal static MemoryTransferModel Create(IModel model)
    {
        // Entities without a table, such as keyless or view-mapped types, are skipped.
        Dictionary<string, IEntityType> entities = new(StringComparer.Ordinal);
        foreach (IEntityType entity in model.GetEntityTypes())
            if (entity.GetTableName() is { } tableName) entities[tableName] = entity;

        // A shortfall in this list fails with its name, not with an unexplained gap in transfer.
        List<MemoryTransferTable> tables = new(TableNames.Length);
        // Ordinal ordering makes the table order, and so the fingerprint, independent of how this
        // list is written.
        foreach (string name in TableNames.Order(StringComparer.Ordinal))
        {
            if (!entities.TryGetValue(name, out IEntityType? entity))
                throw new InvalidOperationException($"The Memory model maps no table {name}.");
            tables.Add(Table(name, entity));
        }
        return new(tables);
    }

    private static MemoryTransferTable Table(string name, IEntityType entity)
    {
        List<MemoryTransferField> fields = [];
        // Columns are sorted ordinally by property name, so declaration order never changes the
        // fingerprint.
        foreach (IProperty property in entity.GetProperties().OrderBy(property => property.Name, StringComparer.Ordinal))
        {
            // A shadow property has no CLR value this inventory could read back out.
            if (property.IsShadowProperty())
                throw new InvalidOperationException($"{name}.{property.Name} is a shadow property with no CLR value.");
            // int? and int share one kind; optionality is carried separately by the Nullable flag.
            Type kind = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
            fields.Add(new(property.Name, kind, property.IsNullable, property));
        }
        // The key keeps the primary key's own column order, because a reordered composite key
        // changes the fingerprint.
        return new(name, entity, fields, entity.FindPrimaryKey()?.Properties.Select(property => property.Name).ToArray() ?? throw new InvalidOperationException($"The table {name} has no primary key."));
    }

    private static string FingerprintOf(IReadOnlyList<MemoryTransferTable> tables)
    {
        ArrayBufferWriter<byte> bytes = new();
        // A fixed encoder makes the same model always produce the same bytes.
        using (Utf8JsonWriter writer = new(bytes, new JsonWriterOptions { Encoder = JsonSerializerOptions.Default.Encoder }))
        {
            // A column's value kind, nullability, table order, and key all enter the fingerprint.
            writer.WriteStartArray();
            foreach (MemoryTransferTable table in tables)
            {
                writer.WriteStartObject();
                writer.WriteString("name", table.Name);
                writer.WriteStartArray("fields");
                foreach (MemoryTransferField field in table.Fields)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", field.Name);
                    writer.WriteString("kind", field.KindName);
                    writer.WriteBoolean("nullable", field.Nullable);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteStartArray("key");
                foreach (string name in table.Key) writer.WriteStringValue(name);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The result is 64 lowercase hex characters from the 32-byte SHA-256 digest.
        return Convert.ToHexStringLower(SHA256.HashData(bytes.WrittenSpan));
    }
}
