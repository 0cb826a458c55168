// Stand-in for TensorSharp's media codecs (TensorSharp is outside code that no registry serves):
// encodes 8-bit grey, RGB or RGBA pixels as a PNG (zlib-compressed scanlines with no filtering).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace TensorSharp.Models.Media;

public static class MediaCodecs
{
    public static class Image
    {
        public static byte[] EncodePng(byte[] pixels, int width, int height, int channels)
        {
            if (channels is not (1 or 3 or 4) || width <= 0 || height <= 0 || pixels.Length != (long)width * height * channels)
                throw new ArgumentException("The pixels do not match the image size and channel count.");
            using var output = new MemoryStream();
            output.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;
            header[9] = channels switch { 1 => 0, 3 => 2, _ => 6 };
            Chunk(output, "IHDR", header);
            using (var data = new MemoryStream())
            {
                using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true))
                    for (var row = 0; row < height; row++)
                    {
                        zlib.WriteByte(0);
                        zlib.Write(pixels, row * width * channels, width * channels);
                    }
                Chunk(output, "IDAT", data.ToArray());
            }
            Chunk(output, "IEND", []);
            return output.ToArray();
        }

        private static void Chunk(Stream output, string type, byte[] data)
        {
            Span<byte> number = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            output.Write(number);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            output.Write(typeBytes);
            output.Write(data);
            BinaryPrimitives.WriteUInt32BigEndian(number, Crc32([.. typeBytes, .. data]));
            output.Write(number);
        }

        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
