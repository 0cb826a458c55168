/*
 * Wraps the native Tesseract OCR library as a text recognition engine built on two packs: one for
 * the library and one for language data. The constructor reads installed language codes from the
 * language pack's artifact roles. ListLanguagesAsync and ReadTextAsync then check requested codes
 * against that set before any native work starts. ReadTextAsync holds an engine use while
 * Recognize runs on the thread pool. Recognize loads the library, drives the create, init, set
 * image, recognize and get text calls in order, and releases each native resource in reverse
 * order.
 */
using Taldenix.Inference.Tensor.Common;
using Taldenix.Search.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Search.Service.Processing.Engines.Tesseract {
internal sealed class TesseractEngine : PackedEngine, ITextRecognitionEngine {
    /// <summary>
    /// Maps the codes callers pass to Tesseract's native codes; only "en" to "eng" is known, so any
    /// other requested code is rejected.
    /// </summary>
    static readonly Dictionary<string,string> Codes = new(System.StringComparer.Ordinal) { ["en"]="eng" };
    internal const string LanguageRole="language/";
    /// <summary>
    /// Native codes taken from language pack roles with the "language/" prefix removed, so a role
    /// of "language/eng" gives "eng"; this set is empty when there are no packs.
    /// </summary>
    readonly System.Collections.Generic.IReadOnlySet<string> installedCodes;
    /// <summary>
    /// The library pack is kept in the program folder and the language pack in the language folder;
    /// a platform with no packs gets an engine that reports itself unavailable.
    /// </summary>
    internal TesseractEngine((TensorModelPackDefinition engine, TensorModelPackDefinition language)? packs, string programFolder, string languageFolder)
        : base("Tesseract", packs is { } pair ? [new EnginePack(pair.engine, programFolder), new EnginePack(pair.language, languageFolder)] : [])
        => installedCodes = packs?.language.Artifacts.Where(artifact => artifact.Role.StartsWith(LanguageRole, System.StringComparison.Ordinal))
            .Select(artifact => artifact.Role[LanguageRole.Length..]).ToHashSet(System.StringComparer.Ordinal) ?? [];
    /// <summary>
    /// Returns the caller codes whose native code is installed, sorted ordinally, but only when the
    /// installation reads as Installed; otherwise it returns an empty list.
    /// </summary>
    public async Task<System.Collections.Generic.IReadOnlyList<string>> ListLanguagesAsync(System.Threading.CancellationToken cancellationToken=default) { return (await ReadInstallationAsync(cancellationToken).ConfigureAwait(false)).State==EngineInstallState.Installed?[.. Codes.Where(language=>installedCodes.Contains(language.Value)).Select(language=>language.Key).Order(System.StringComparer.Ordinal)]:[]; }
    public async Task<string> ReadTextAsync(RgbPixels image,System.Collections.Generic.IReadOnlyList<string> languages,System.Threading.CancellationToken cancellationToken =default) {
		var codes=new System.Collections.Generic.List<string>(languages.Count);
		// Each requested code must both map and be installed, or the whole call fails; duplicate
		// codes are kept.
		foreach(string code in languages) {if(!Codes.TryGetValue(code,out string? nativeCode) || !installedCodes.Contains(nativeCode)) throw new EngineUnavailableException("The selected OCR languages are not installed.",null); codes.Add(nativeCode);}
		// An empty language list is rejected the same way as an unknown language.
		if(codes.Count==0) throw new EngineUnavailableException("The selected OCR languages are not installed.",null);
		// The use stays open until the awaited recognition finishes, so the artifact paths stay
		// valid for the native call.
		await using EngineUse use=await EnterAsync(cancellationToken).ConfigureAwait(false);
			// Tesseract gets one data directory, taken from the first language's file, and looks
			// up every selected language there.
			string languageDirectory=Path.GetDirectoryName(use.Artifacts[LanguageRole+codes[0]])!;
		string library=use.Artifacts["library"];
		// Codes are joined with '+', so ["eng"] gives "eng" and codes A and B give "A+B". The
		// blocking native work runs on the thread pool.
		return await Task.Run(()=>Recognize(library,languageDirectory,image,string.Join('+',codes),cancellationToken),cancellationToken).ConfigureAwait(false);
	}
    static string Recognize(string libraryPath,string languageDirectory,RgbPixels image,string selected,CancellationToken token) {
		token.ThrowIfCancellationRequested();
		nint library;
		// A missing or wrong-format library is reported as unavailable rather than surfacing
		// loader exceptions.
		try { library=NativeLibrary.Load(libraryPath); } catch(Exception exception) when(exception is DllNotFoundException or BadImageFormatException) {throw new EngineUnavailableException("Image OCR is unavailable.",exception);}
		try {
			// A missing export also means unavailable, so a library without these entry points
			// fails before any native object is created.
			T Symbol<T>(string name) where T:Delegate { try {return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library,name)); } catch(EntryPointNotFoundException exception) {throw new EngineUnavailableException("Image OCR is unavailable.",exception);}}
			var create=Symbol<Create>("TessBaseAPICreate");var destroy=Symbol<Delete>("TessBaseAPIDelete");var initialize=Symbol<Initialize>("TessBaseAPIInit3");var setImage=Symbol<SetImage>("TessBaseAPISetImage");var recognize=Symbol<RecognizeImage>("TessBaseAPIRecognize");var text=Symbol<GetText>("TessBaseAPIGetUTF8Text");var deleteText=Symbol<Delete>("TessDeleteText");var createMonitor=Symbol<Create>("TessMonitorCreate");var deleteMonitor=Symbol<Delete>("TessMonitorDelete");var setMonitor=Symbol<SetCancel>("TessMonitorSetCancelFunc");
			nint api=create();
			if(api==0) throw new IOException("Image OCR is unavailable.");
			try {
				// Init3 returns nonzero when it cannot load the data for the selected languages.
				if(initialize(api,languageDirectory,selected)!=0) throw new IOException("The selected OCR languages could not be loaded.");
				token.ThrowIfCancellationRequested();
				nint monitor=createMonitor();
				if(monitor==0) throw new IOException("Image OCR is unavailable.");
				try {
					// The monitor calls this during recognition, and returning true asks Tesseract
					// to stop once the token is cancelled.
					Cancel cancel=(_,_)=>token.IsCancellationRequested;
					setMonitor(monitor,cancel);
					// Pinning stops the garbage collector from moving the pixel array while native
					// code reads it.
					var pixels=GCHandle.Alloc(image.Pixels,GCHandleType.Pinned);
					// Depth is 3 bytes per pixel and stride is width times 3, so width 1000 gives
					// 3000; checked throws on overflow. KeepAlive keeps the callback delegate
					// alive until recognition returns. Cancellation is checked before status, so a
					// cancelled run throws OperationCanceledException instead of IOException.
					try { setImage(api,pixels.AddrOfPinnedObject(),image.Width,image.Height,3,checked(image.Width*3)); int status=recognize(api,monitor);GC.KeepAlive(cancel);token.ThrowIfCancellationRequested(); if(status!=0) throw new IOException("Image text could not be recognized.");
					nint output=text(api);if(output==0) throw new IOException("Image text could not be recognized.");
					// A null result becomes empty, CRLF becomes LF, and the native string is
					// always freed with TessDeleteText.
					try {return (Marshal.PtrToStringUTF8(output)??"").Replace("\r\n","\n",System.StringComparison.Ordinal).Trim();} finally {deleteText(output);}}
					finally {pixels.Free();}
				} finally {deleteMonitor(monitor);}
			} finally {destroy(api);}
		} finally {NativeLibrary.Free(library);}
	}
	/// <summary>
	/// Cdecl delegate shapes for the Tesseract C API exports resolved in Recognize.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Create(); [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Delete(nint handle);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Initialize(nint api,[MarshalAs(UnmanagedType.LPUTF8Str)] string path,[MarshalAs(UnmanagedType.LPUTF8Str)] string language);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetImage(nint api,nint pixels,int width,int height,int depth,int stride);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RecognizeImage(nint api,nint monitor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GetText(nint api);
	/// <summary>
	/// The bool is marshalled as a single byte to match the native callback's return type.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool Cancel(nint context,int words);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetCancel(nint monitor,Cancel cancel);
}
}
