/*
 * Builds the library pack and the language pack for Tesseract on each supported runtime
 * identifier. Both packs share one artifact prefix and the same capability and backend settings.
 * The roles they declare, "library" and "language/eng", are the keys the engine uses to find files
 * and installed languages.
 */
using Taldenix.Inference.Tensor.Common;
using System.Collections.Generic;

namespace Taldenix.Search.Service.Processing.Engines.Tesseract {
internal static class TesseractPacks {
    private const string Apache = "Apache-2.0";
    /// <summary>
    /// Returns null for any other runtime identifier, which yields an engine that reports itself
    /// unavailable. The supported identifiers differ only in payload, library file name, length and
    /// hash.
    /// </summary>
    internal static (TensorModelPackDefinition engine, TensorModelPackDefinition language)? For (string rid) => rid switch {"osx-arm64" => Pack(rid, "e3dbe3336fd5", "libtesseract.dylib", 5329456, "57ac3ffbf01a671bdf89a8d889e1762472b5a32fa0358039cd26baadb1adcd61"),"linux-x64" => Pack(rid, "8fc1b2cddf7f", "libtesseract.so", 7218704, "b3a5aa8db35a3fb81b6ae6873ab522e69f16ac13d6a11d96d178ce3bfaf02960"),"win-x64" => Pack(rid, "0456762024b7", "tesseract.dll", 10190598, "41b146e8e35a000e77ed499f9f9735cd382a117b6c4c721b5cfbf68f2318e0ff"),_ => null};
    static (TensorModelPackDefinition engine, TensorModelPackDefinition language) Pack (
        string rid, string payload, string library, long libraryLength, string librarySha256) {
			// Artifacts from both packs use this prefix, which combines the runtime identifier and
			// payload.
			string prefix = $"search-ocr-tesseract-{rid}-{payload}";
			// The "library" role is the key ReadTextAsync reads for the native library path. The
			// license files ship alongside it.
			TensorModelPackDefinition engine = new() { Key = new TensorModelKey($"search-ocr-tesseract-{rid}",payload), Capability = TensorCapability.TextRecognition, RuntimeArchitecture = "tesseract-5", License="Apache-2.0 AND BSD-2-Clause", ProjectUri = new("https://github.com/tesseract-ocr/tesseract"), SupportedBackends = new HashSet<TensorBackendKind> {TensorBackendKind.Cpu }, Artifacts = [PackedEngine.Published(prefix,"library",library,libraryLength,librarySha256,"Apache-2.0 AND BSD-2-Clause"),PackedEngine.Published(prefix,"license/tesseract","licenses/tesseract-LICENSE",11358,"cfc7749b96f63bd31c3c42b5c471bf756814053e847c10f3eb003417bc523d30",Apache),PackedEngine.Published(prefix,"license/leptonica","licenses/leptonica-LICENSE",1521,"87829abb5bbb00b55a107365da89e9a33f86c4250169e5a1e5588505be7d5806","BSD-2-Clause")]};
			// The "language/eng" role becomes the installed code "eng", and its tessdata file's
			// folder becomes the data directory given to Init3.
			TensorModelPackDefinition language = new() { Key=new TensorModelKey($"search-ocr-tessdata-{rid}",payload),Capability=TensorCapability.TextRecognition,RuntimeArchitecture="tesseract-5",License=Apache,ProjectUri=new("https://github.com/tesseract-ocr/tessdata_fast"),SupportedBackends=new HashSet<TensorBackendKind>{TensorBackendKind.Cpu},Artifacts=[PackedEngine.Published(prefix,"language/eng","tessdata/eng.traineddata",4113088,"7d4322bd2a7749724879683fc3912cb542f19906c83bcc1a52132556427170b2",Apache),PackedEngine.Published(prefix,"license/tessdata","licenses/tessdata_fast-LICENSE",11358,"cfc7749b96f63bd31c3c42b5c471bf756814053e847c10f3eb003417bc523d30",Apache)]};
			return (engine, language);
	}}
}
