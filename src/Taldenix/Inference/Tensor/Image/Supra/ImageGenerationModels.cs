/*
 * Reads a safetensors header: an 8-byte length prefix, then that many bytes of JSON, taken through
 * a MetadataReadStream wrapper capped at maximumBytes. Read sorts the JSON properties into
 * free-form string metadata from "__metadata__" and tensor entries, checking each entry's dtype,
 * shape and offsets before it is kept. Dtype supplies the canonical dtype name and element size
 * that the byte-count check uses. Both maps use ordinal keys and are returned read-only, along
 * with the data offset that every entry's Begin and End are relative to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Image.Supra;

/// <summary>The header of a .safetensors file: the tensor index and the file's free-form metadata.</summary>
internal sealed record SafetensorsHeader(
    IReadOnlyDictionary<string, SafetensorsTensorEntry> Tensors,
    IReadOnlyDictionary<string, string> Metadata,
    long DataOffset)
{
    /// <summary>
    /// Reads the header of <paramref name="stream"/>, which must be positioned at its start. The header
    /// length is checked against what the stream can still supply before the header buffer is sized,
    /// and every tensor's offsets and element count are validated against the data section while parsing.
    /// </summary>
    internal static SafetensorsHeader Read(Stream stream, int maximumBytes = 16777216)
    {
        using MetadataReadStream metadataStream = new(stream, maximumBytes);
        long fileLength = metadataStream.Length;
        Span<byte> lengthBytes = stackalloc byte[8];
        metadataStream.ReadExactly(lengthBytes);
        ulong declaredLength = BitConverter.ToUInt64(lengthBytes);

        // The header must fit both what the wrapper says remains and the file minus the prefix;
        // Math.Max clamps a negative bound to 0 before the ulong cast. For example, a 100-byte
        // file allows at most 92, so a declared 93 is rejected.
        if (declaredLength == 0 || declaredLength > (ulong)Math.Max(0, Math.Min(metadataStream.Remaining, fileLength - sizeof(ulong))))
        {
            throw new InvalidDataException($"The safetensors header length {declaredLength} is out of range for a {fileLength}-byte file.");
        }

        byte[] headerBytes = new byte[declaredLength];
        metadataStream.ReadExactly(headerBytes);
        // With a declared length of 92, dataOffset is 100 and every tensor's offsets count from
        // there.
        long dataOffset = sizeof(ulong) + (long)declaredLength;
        // This can be zero, in which case only empty tensors at offset 0 pass the range check.
        long dataLength = fileLength - dataOffset;

        Dictionary<string, SafetensorsTensorEntry> tensors = new(StringComparer.Ordinal);
        Dictionary<string, string> metadata = new(StringComparer.Ordinal);
        using JsonDocument document = JsonDocument.Parse(headerBytes);

        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            // This key is never a tensor; a non-object value is skipped. Values become text
            // through ToString, and a repeated key overwrites the earlier one.
            if (property.NameEquals("__metadata__"))
            {
                if (property.Value.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty item in property.Value.EnumerateObject())
                    {
                        metadata[item.Name] = item.Value.ToString();
                    }
                }

                continue;
            }

            (string dtypeName, int bytesPerElement) = Dtype(property.Value.GetProperty("dtype").GetString());
            JsonElement shapeElement = property.Value.GetProperty("shape");
            long[] shape = new long[shapeElement.GetArrayLength()];
            int shapeIndex = 0;

            foreach (JsonElement dimension in shapeElement.EnumerateArray())
            {
                shape[shapeIndex++] = dimension.GetInt64();
            }

            // Zero dimensions are allowed and give an element count of 0.
            if (System.Linq.Enumerable.Any(shape, dimension => dimension < 0))
            {
                throw new InvalidDataException("Negative safetensors dimension.");
            }

            JsonElement offsets = property.Value.GetProperty("data_offsets");
            long begin = offsets[0].GetInt64();
            long end = offsets[1].GetInt64();

            // End is exclusive and may equal dataLength.
            if (begin < 0 || end < begin || end > dataLength)
            {
                throw new InvalidDataException($"The safetensors tensor '{property.Name}' has data_offsets [{begin},{end}] outside the {dataLength}-byte data section.");
            }

            // An empty shape is a scalar, so the count stays 1.
            long elementCount = 1;

            foreach (long dimension in shape)
            {
                // Checked arithmetic turns an absurd shape into an OverflowException rather than a
                // wrapped count.
                elementCount = checked(elementCount * dimension);
            }

            long expectedBytes = checked(elementCount * bytesPerElement);

            // Shape [2,3] as F16 is 6 elements of 2 bytes, so end minus begin must be exactly 12.
            if (end - begin != expectedBytes)
            {
                throw new InvalidDataException($"The safetensors tensor '{property.Name}' holds {end - begin} bytes; {dtypeName} of its shape needs {expectedBytes}.");
            }

            // JsonDocument accepts repeated property names, so duplicates are caught here.
            if (!tensors.TryAdd(property.Name, new SafetensorsTensorEntry(dtypeName, shape, begin, end)))
            {
                throw new InvalidDataException("Duplicate safetensors tensor name.");
            }
        }

        return new SafetensorsHeader(
            new ReadOnlyDictionary<string, SafetensorsTensorEntry>(tensors),
            new ReadOnlyDictionary<string, string>(metadata),
            dataOffset);
    }

    private static (string Name, int BytesPerElement) Dtype(string? value)
    {
        // Matching is case-insensitive, aliases collapse to one name, and a null or unknown dtype
        // throws NotSupportedException.
        return value?.ToUpperInvariant() switch
        {
            "F64" or "FLOAT64" => ("F64", 8),
            "F32" or "FLOAT32" => ("F32", 4),
            "F16" or "FLOAT16" => ("F16", 2),
            "BF16" or "BFLOAT16" => ("BF16", 2),
            "I64" or "INT64" => ("I64", 8),
            "I32" or "INT32" => ("I32", 4),
            "I16" or "INT16" => ("I16", 2),
            "INT8" or "I8" => ("I8", 1),
            "UINT8" or "U8" => ("U8", 1),
            "BOOL" => ("BOOL", 1),
            "F8_E4M3" or "F8_E4M3FN" => ("F8_E4M3", 1),
            "F8_E5M2" or "F8_E5M2FNUZ" => ("F8_E5M2", 1),
            _ => throw new NotSupportedException($"Unknown safetensors dtype '{value}'.")
        };
    }
}

/// <summary>One tensor's entry: its normalized dtype, shape, and its byte range relative to the data section.</summary>
internal sealed record SafetensorsTensorEntry(string Dtype, long[] Shape, long Begin, long End)
{
}
