/*
 * Decides whether a Mach-O file holds a slice that the current process architecture can load. It
 * returns null when one exists and otherwise the tail of a sentence describing the problem.
 * Incompatibility reads the slice list and picks the first slice that matches the host CPU. For
 * arm64 it then walks that slice's load commands looking for a code signature. Every read goes
 * through ReadAt, whose bounds check turns a short file into EndOfStreamException, which becomes a
 * message.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Checks whether a Mach-O image holds a slice this process can load.</summary>
internal static partial class MachOImage
{
    private const uint ThinMagic32 = 0xFEEDFACE;
    private const uint ThinMagic64 = 0xFEEDFACF;
    private const uint FatMagic32 = 0xCAFEBABE;
    private const uint FatMagic64 = 0xCAFEBABF;
    private const int CpuTypeX86 = 7;
    private const int CpuTypeArm = 12;
    private const int CpuTypeX8664 = CpuTypeX86 | 0x01000000;
    private const int CpuTypeArm64 = CpuTypeArm | 0x01000000;
    private const int CpuSubtypeArm64E = 2;
    /// <summary>
    /// The top byte of a CPU subtype holds capability flags; masking it off makes 0x80000002
    /// compare equal to the arm64e subtype 2.
    /// </summary>
    private const int CpuSubtypeFeatureMask = unchecked((int)0xFF000000);
    private const uint LoadCommandCodeSignature = 0x1D;
    private const int HeaderSize64 = 32;
    private const int MaximumSlices = 64;

    /// <summary>
    /// Hosts other than x64 and arm64 get null without the file being opened; errors from opening
    /// the file reach the caller.
    /// </summary>
    internal static string? Incompatibility(string path, Architecture host, CancellationToken cancellationToken = default)
    {
        var hostCpu = host switch
        {
            Architecture.X64 => CpuTypeX8664,
            Architecture.Arm64 => CpuTypeArm64,
            _ => 0
        };
        if (hostCpu == 0) return null;
        cancellationToken.ThrowIfCancellationRequested();
        using var stream = File.OpenRead(path);
        try
        {
            var slices = ReadSlices(stream);
            if (slices.Count == 0) return "is not a Mach-O image.";
            // An arm64 host skips arm64e slices. For example, an arm64 host and a file with x86_64
            // and arm64e slices gives "contains no arm64 slice this process can load (found
            // x86_64, arm64e)."
            var selected = slices.FirstOrDefault(slice => slice.CpuType == hostCpu && (slice.CpuType != CpuTypeArm64 || (slice.CpuSubtype & ~CpuSubtypeFeatureMask) != CpuSubtypeArm64E));
            if (selected is null) return $"contains no {ArchitectureName(hostCpu, 0)} slice this process can load (found {string.Join(", ", slices.Select(slice => ArchitectureName(slice.CpuType, slice.CpuSubtype)))}).";
            cancellationToken.ThrowIfCancellationRequested();
            if (selected.CpuType == CpuTypeArm64 && !HasCodeSignature(stream, selected.Offset)) return "has an arm64 slice without a code signature; macOS does not run unsigned arm64 code (an ad-hoc signature is sufficient).";
            return null;
        }
        catch (EndOfStreamException) { return "is a truncated or malformed Mach-O image."; }
        catch (InvalidDataException error) { return $"is a malformed Mach-O image: {error.Message}"; }
    }

    /// <summary>
    /// Reads the 64-bit header at the slice offset, taking the load command count from byte 16 and
    /// the total command size from byte 20. It then steps from command to command by each command's
    /// own size. Every step must stay within the declared total, and a size under 8 is rejected so
    /// that the walk always moves forward.
    /// </summary>
    private static bool HasCodeSignature(FileStream stream, long offset)
    {
        Span<byte> header = stackalloc byte[HeaderSize64];
        ReadAt(stream, offset, header);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != ThinMagic64) throw new InvalidDataException("the arm64 slice has no 64-bit header.");
        var commandCount = BinaryPrimitives.ReadUInt32LittleEndian(header[16..]);
        var commandsSize = BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
        Span<byte> command = stackalloc byte[8];
        var at = offset + HeaderSize64;
        var end = at + commandsSize;
        for (uint index = 0; index < commandCount; index++)
        {
            if (at + command.Length > end) throw new InvalidDataException("load commands exceed their declared size.");
            ReadAt(stream, at, command);
            var kind = BinaryPrimitives.ReadUInt32LittleEndian(command);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(command[4..]);
            if (kind == LoadCommandCodeSignature) return true;
            if (size < command.Length) throw new InvalidDataException("a load command is smaller than its header.");
            at += size;
        }
        return false;
    }

    private static void ReadAt(FileStream stream, long offset, Span<byte> destination)
    {
        // Rejecting negative offsets and reads past the end here gives every truncation the same
        // exception type instead of a short read.
        if (offset < 0 || offset + destination.Length > stream.Length) throw new EndOfStreamException();
        stream.Position = offset;
        stream.ReadExactly(destination);
    }

    private static string ArchitectureName(int cpuType, int cpuSubtype) => cpuType switch
    {
        CpuTypeArm64 when (cpuSubtype & ~CpuSubtypeFeatureMask) == CpuSubtypeArm64E => "arm64e",
        CpuTypeArm64 => "arm64",
        CpuTypeX8664 => "x86_64",
        CpuTypeX86 => "i386",
        CpuTypeArm => "arm",
        _ => "cputype 0x" + cpuType.ToString("x", CultureInfo.InvariantCulture)
    };

    private sealed record Slice(int CpuType, int CpuSubtype, long Offset);
}
