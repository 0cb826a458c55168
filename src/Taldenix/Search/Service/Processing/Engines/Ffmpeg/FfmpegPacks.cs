/*
 * Maps a runtime identifier to a media-decoding pack that lists the ffmpeg and ffprobe executables
 * and two license files, each with a fixed length and SHA-256 hash. For returns null for any
 * runtime other than the three listed, so callers must handle having no pack. Pack derives the key
 * and every artifact's prefix from the same runtime and payload strings.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Search.Service.Processing.Engines.Ffmpeg;

/// <summary>Immutable FFmpeg and ffprobe artifact definitions for each supported runtime target.</summary>
internal static class FfmpegPacks
{
   private const string Lgpl = "LGPL-2.1-or-later";

   /// <summary>
   /// Only win-x64 passes an executable extension; the other two pass an empty string, so their
   /// artifact files are plain ffmpeg and ffprobe.
   /// </summary>
   internal static TensorModelPackDefinition? For(string rid) => rid switch
   {
      "osx-arm64" => Pack(rid, "e3dbe3336fd5-r2", "",
         21760976, "7eb02d3afd1bcd6b1efde6fd316c5573c2bc6236fb5abab4a0b3fcd689b8dcf1",
         21586704, "130e0182df263478d605416e20124272151ced98c7febc27e94503419a510351"),
      "linux-x64" => Pack(rid, "8fc1b2cddf7f", "",
         24158024, "75ba669f8c42a1f3fb380e20934afc6d9608ac5c357fbebf48b7a6a5d78417f6",
         23965352, "e22b7297a2a2d365de43280de74d561c6bb84766cd0904730a65aa296e0b1ed1"),
      "win-x64" => Pack(rid, "0456762024b7", ".exe",
         24031232, "f491ec2af6c9ef252969394750ec1d73e2453fef5517f1f7c698b9806aa9eeff",
         23849984, "4f51543ee19aae417dc9fbfe9c983d0be119e1444bdaef19c2dc7352c2492be3"),
      _ => null,
   };

   private static TensorModelPackDefinition Pack(
      string rid,
      string payload,
      string extension,
      long ffmpegLength,
      string ffmpegSha256,
      long ffprobeLength,
      string ffprobeSha256)
   {
      // For example, linux-x64 with payload 8fc1b2cddf7f gives prefix
      // search-media-ffmpeg-linux-x64-8fc1b2cddf7f. The key instead takes the runtime-based name
      // and the payload as separate arguments.
      string prefix = "search-media-ffmpeg-" + rid + "-" + payload;
      return new()
      {
         Key = new TensorModelKey("search-media-ffmpeg-" + rid, payload),
         Capability = TensorCapability.MediaDecoding,
         RuntimeArchitecture = "ffmpeg-9",
         License = Lgpl,
         ProjectUri = new Uri("https://ffmpeg.org/"),
         SupportedBackends = new HashSet<TensorBackendKind> { TensorBackendKind.Cpu },
         Artifacts =
         [
            PackedEngine.Published(prefix, "ffmpeg", "ffmpeg" + extension, ffmpegLength, ffmpegSha256, Lgpl),
            PackedEngine.Published(prefix, "ffprobe", "ffprobe" + extension, ffprobeLength, ffprobeSha256, Lgpl),
            PackedEngine.Published(prefix, "license/ffmpeg", "licenses/ffmpeg-LICENSE", 26517,
               "246041b6ecf9bc32d718a62c57877c78b5eb397b6467e74ed7ae2626ab189c30", Lgpl),
            PackedEngine.Published(prefix, "notice/ffmpeg-patch", "licenses/ffmpeg-compiler-annotations.patch", 4135,
               "cd2c8ae79c9eefc434980955ffcb293050d23f3e2504782fcb078e4034fdb64e", Lgpl),
         ],
      };
   }
}
