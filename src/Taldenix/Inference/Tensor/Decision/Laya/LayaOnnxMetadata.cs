/*
 * Walks an ONNX model's protobuf bytes with a small hand-written reader, collecting custom
 * metadata entries and each graph input's declared shape, then checks them against the configured
 * maximum length. Validate drives the walk: Fields yields tag-delimited fields lazily, Children
 * moves the shared stream to a length-delimited field's payload, and Varint and Text decode
 * integers and strings. All of these share one stream position and one field counter. Nested
 * enumeration therefore relies on Fields restoring Position after each yielded field. Any
 * malformed model, external weight, non-fixed dimension or mismatch ends in an exception instead
 * of a return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Taldenix.Inference.Tensor.Decision.Laya;

// Validates exporter-owned metadata and fixed input shapes by reading the
// ONNX protobuf directly.
internal sealed class LayaOnnxMetadata
{
    private readonly Stream _stream;
    /// <summary>
    /// Running count of fields decoded by this reader across every nested walk; once it passes
    /// 1,000,000, Fields stops the whole validation.
    /// </summary>
    private int _fields;

    public LayaOnnxMetadata(Stream stream) => _stream = stream;

    /// <summary>
    /// Reads from the stream's current Position up to its Length, and nested walks set Position
    /// freely, so the stream must be seekable. Returns normally only when the metadata and the four
    /// fixed inputs agree with maximumLength; otherwise it throws.
    /// </summary>
    internal static void Validate(Stream stream, int maximumLength)
    {
        var reader = new LayaOnnxMetadata(stream);
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        var inputs = new Dictionary<string, long[]>(StringComparer.Ordinal);
        var sawGraph = false;
        foreach (var field in reader.Fields(stream.Length))
        {
            // Top-level field 14 entries are key/value pairs, with the key in child 1 and the
            // value in child 2. Both must be present, and a repeated key is rejected rather than
            // overwritten.
            if (field.Number == 14)
            {
                string? key = null;
                string? value = null;
                foreach (var child in reader.Children(field))
                {
                    if (child.Number == 1) key = reader.Text(child);
                    if (child.Number == 2) value = reader.Text(child);
                }
                if (key is null || value is null || !metadata.TryAdd(key, value))
                {
                    throw new InvalidDataException("Invalid ONNX metadata map.");
                }
            }
            else if (field.Number == 7)
            {
                // Field 7 holds the graph; a second occurrence is rejected so that shapes from two
                // graphs are never mixed.
                if (sawGraph) throw new InvalidDataException("Duplicate ONNX graph.");
                sawGraph = true;
                foreach (var graphField in reader.Children(field))
                {
                    if (graphField.Number == 5)
                    {
                        foreach (var initializerField in reader.Children(graphField))
                        {
                            // Inside an initializer, any child 13 or a nonzero child 14 means the
                            // tensor data lives outside the file, and the model is refused.
                            if (
                                initializerField.Number == 13
                                || (
                                    initializerField.Number == 14
                                    && initializerField.Value != 0
                                    )
                            )
                            {
                                throw new InvalidDataException(
                                    "Laya requires embedded ONNX weights."
                                );
                            }
                        }
                    }
                    // Only graph field 11 entries are treated as inputs. Each needs a name in
                    // child 1 and a shape reached through children 2, 1 and 2 in turn.
                    if (graphField.Number != 11) continue;
                    string? name = null;
                    long[]? dimensions = null;
                    foreach (var valueField in reader.Children(graphField))
                    {
                        if (valueField.Number == 1) name = reader.Text(valueField);
                        if (valueField.Number != 2) continue;
                        foreach (var typeField in reader.Children(valueField))
                        {
                            if (typeField.Number != 1) continue;
                            foreach (var tensorField in reader.Children(typeField))
                            {
                                if (tensorField.Number != 2) continue;
                                var values = new List<long>();
                                foreach (var dimensionField in reader.Children(tensorField))
                                {
                                    if (dimensionField.Number != 1) continue;
                                    long? dimension = null;
                                    foreach (var part in reader.Children(dimensionField))
                                    {
                                        // A dimension takes its value from a varint child 1, while
                                        // a child 2 is a named, non-fixed dimension and fails at
                                        // once. The checked cast throws OverflowException for
                                        // varints above long.MaxValue, such as a negative number
                                        // encoded in ten bytes.
                                        if (part.Number == 1 && part.Wire == 0)
                                            dimension = checked((long)part.Value);
                                        if (part.Number == 2)
                                            throw new InvalidDataException(
                                                "Laya requires fixed ONNX input dimensions."
                                            );
                                    }
                                    values.Add(
                                        dimension
                                            ?? throw new InvalidDataException(
                                                "Missing ONNX dimension."
                                            )
                                    );
                                    // Rank is capped at 8 while reading, so an oversized dimension
                                    // list fails before it is fully built.
                                    if (values.Count > 8)
                                        throw new InvalidDataException(
                                            "Unexpected ONNX input rank."
                                        );
                                }
                                // If a type carries several shapes, the last one read wins.
                                dimensions = [.. values];
                            }
                        }
                    }
                    // An input with no shape leaves dimensions null and is rejected, as is a
                    // repeated input name.
                    if (name is null || dimensions is null || !inputs.TryAdd(name, dimensions))
                    {
                        throw new InvalidDataException("Invalid ONNX input.");
                    }
                }
            }
        }
        // NumberStyles.None accepts digits only, so "512" parses while " 512", "+512" and "-1"
        // fail, and the positive check rejects "0". Values above int.MaxValue also fail.
        int ReadInt(string key) =>
            !metadata.TryGetValue(key, out var value)
            || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            || parsed <= 0
                ? throw new InvalidDataException("Missing or invalid Laya ONNX metadata.")
                : parsed;
        var modelMaximumLength = ReadInt(LayaOnnxModel.MaximumLengthKey);
        var maximumOptions = ReadInt(LayaOnnxModel.MaximumOptionsKey);
        // The export version and source hash only have to exist; their values are not inspected.
        if (
            !sawGraph
            || modelMaximumLength != maximumLength
            || !metadata.ContainsKey(LayaOnnxModel.ExportVersionKey)
            || !metadata.ContainsKey(LayaOnnxModel.SourceHashKey)
        )
        {
            throw new InvalidDataException(
                "Laya ONNX metadata disagrees with the agent configuration."
            );
        }
        // Each of these inputs must be declared as exactly [1, n], where n is the model's maximum
        // length for token inputs and its maximum option count for marker inputs. Other inputs,
        // such as qtype, are not shape-checked here.
        foreach (var (input, length) in new (string, int)[]
        {
            ("input_ids", modelMaximumLength),
            ("attention_mask", modelMaximumLength),
            ("marker_pos", maximumOptions),
            ("marker_mask", maximumOptions),
        })
        {
            if (
                !inputs.TryGetValue(input, out var dimensions)
                || dimensions.Length != 2
                || dimensions[0] != 1
                || dimensions[1] != length
            )
            {
                throw new InvalidDataException(
                    "Laya ONNX input shapes do not match its metadata."
                );
            }
        }
    }

    /// <summary>
    /// Seeks to the payload start eagerly but returns the lazy Fields iterator, bounded by the
    /// payload end. Only length-delimited fields (wire type 2) can have children.
    /// </summary>
    private IEnumerable<Field> Children(Field field)
    {
        if (field.Wire != 2)
            throw new InvalidDataException("Invalid ONNX protobuf message.");
        _stream.Position = field.Start;
        return Fields(field.End);
    }

    /// <summary>
    /// Yields one Field per tag until end, reading lazily from the shared stream. After each yield
    /// it seeks to the field's finish, so a consumer that walked into the field's children still
    /// resumes at the next sibling.
    /// </summary>
    private IEnumerable<Field> Fields(long end)
    {
        while (_stream.Position < end)
        {
            if (++_fields > 1_000_000)
            {
                throw new InvalidDataException("ONNX metadata exceeds the field budget.");
            }
            var key = Varint(end);
            // The tag packs number << 3 | wire. For example, tag byte 0x72 (114) gives wire 2 and
            // number 14.
            var wire = (int)(key & 7);
            var number = checked((int)(key >> 3));
            if (number == 0)
            {
                throw new InvalidDataException("Invalid ONNX field.");
            }
            // For wire 0, Value keeps the integer itself; for wire 2 it keeps the payload length.
            // Fixed 64-bit and 32-bit fields are skipped with Value 0, and wire types 3 and 4 are
            // rejected.
            var value = wire is 0 or 2 ? Varint(end) : 0UL;
            var start = _stream.Position;
            var finish = wire switch
            {
                0 => start,
                1 => checked(start + 8),
                2 => checked(start + (long)value),
                5 => checked(start + 4),
                _ => throw new InvalidDataException("Unsupported protobuf wire type."),
            };
            // A length reaching past the enclosing end is rejected before any payload is read.
            if (finish > end)
            {
                throw new InvalidDataException("Truncated ONNX metadata.");
            }
            yield return new Field(number, wire, start, finish, value);
            _stream.Position = finish;
        }
    }

    /// <summary>
    /// Decodes a base-128 varint, low bits first, of at most ten bytes without reading past end.
    /// For example, bytes 0xAC 0x02 give 0x2C | (0x02 &lt;&lt; 7) = 44 + 256 = 300.
    /// </summary>
    private ulong Varint(long end)
    {
        ulong result = 0;
        for (var shift = 0; shift < 70; shift += 7)
        {
            if (_stream.Position >= end)
            {
                throw new InvalidDataException("Truncated protobuf integer.");
            }
            var value = _stream.ReadByte();
            // At shift 63 only one bit of a ulong remains, so the tenth byte must be 0 or 1;
            // anything larger, including a set continuation bit, would overflow. A ReadByte result
            // of -1 means the stream ended early.
            if (value < 0 || (shift == 63 && value > 1))
            {
                throw new InvalidDataException("Invalid protobuf integer.");
            }
            result |= (ulong)(value & 0x7f) << shift;
            if ((value & 0x80) == 0)
            {
                return result;
            }
        }
        throw new InvalidDataException("Invalid protobuf integer.");
    }

    private string Text(Field field)
    {
        // Strings are limited to 1,048,576 bytes and decoded with a UTF8Encoding that throws on
        // invalid byte sequences instead of substituting characters.
        if (field.Wire != 2 || field.End - field.Start > 1_048_576)
        {
            throw new InvalidDataException("Invalid ONNX metadata string.");
        }
        _stream.Position = field.Start;
        var bytes = new byte[checked((int)(field.End - field.Start))];
        _stream.ReadExactly(bytes);
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    /// <summary>
    /// Start and End bound the payload as stream positions. For wire 0 they are equal and Value
    /// holds the integer.
    /// </summary>
    private readonly record struct Field(
        int Number,
        int Wire,
        long Start,
        long End,
        ulong Value
    );
}
