using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Taldenix.Agent.Extensions;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Host.ExtensionHost;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using StreamJsonRpc;

internal class Program
{
    /// <summary>
    /// Returns 0 after listing library names, 2 for bad arguments or a source folder outside the
    /// extension folder, 1 when compilation fails, and otherwise whatever ExtensionRuntime.RunAsync
    /// returns.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (args is [ "--supplied-libraries" ])
        {
            // The runtime supplies this list as full paths joined by the platform path separator;
            // when the data is absent, the empty string splits into nothing and no names are
            // printed.
            var supplied = (string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? string.Empty;
            // Two paths ending in the same file name, such as two copies of System.Linq.dll, print
            // once, and the output is sorted ordinally so it stays stable between runs.
            foreach (var name in supplied
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => Path.GetFileNameWithoutExtension(path))
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal))
            {
                await Console.Out.WriteLineAsync(name);
            }

            return 0;
        }

        if (args.Length != 3)
        {
            await Console.Error.WriteLineAsync(
                $"Usage: {typeof(Program).Assembly.GetName().Name} <extension folder> <source folder> <entry type>" +
                $"{Environment.NewLine}       {typeof(Program).Assembly.GetName().Name} --supplied-libraries");
            return 2;
        }

        var entryType = args[2];
        var platform = HostingPlatform.CreateHostPlatform();
        var output = platform.TakeProtocolOutput();
        PathRules.Use(SdkPlatform.CreatePathRules());
        HostOperatingSystem.Use(OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : "macos");
        // PathRules.Use must run first, because Resolve goes through PathRules.Current.
        var extensionFolder = PathRules.Current.Resolve(Path.GetFullPath(args[0]));
        // args[1] is taken relative to the extension folder, so "src" becomes the extension
        // folder's src subfolder.
        var sourceFolder = PathRules.Current.Resolve(Path.GetFullPath(Path.Combine(extensionFolder, args[1])));
        // The equality check requires the source folder to be strictly inside, so an args[1] of
        // "." is rejected even though it resolves to the extension folder itself.
        if (!PathContainment.IsWithin(sourceFolder, extensionFolder) || sourceFolder == extensionFolder)
        {
            await Console.Error.WriteLineAsync($"The source folder {args[1]} is outside the extension folder.");
            return 2;
        }

        var input = Console.OpenStandardInput();
        // The resolving handlers must be in place before the compiled assembly is loaded, so its
        // references to files in lib can be found at run time.
        ExtensionLibrary.Attach(extensionFolder, platform);
        var build = ExtensionCompiler.Compile(extensionFolder, sourceFolder, entryType);

        // A connection is opened only to send a single loadFailed notification; if the other side
        // has already gone, the lost connection is ignored and the exit code is still 1.
        if (build.Failure is { } failed)
        {
            using var connection = ExtensionConnection.Create(output, input);
            connection.StartListening();
            try { await connection.NotifyWithParameterObjectAsync("loadFailed", failed); }
            catch (ConnectionLostException) { }
            return 1;
        }

        // Loading from memory with the portable PDB alongside keeps file and line information for
        // the compiled extension.
        using var image = new MemoryStream(build.Image);
        using var symbols = new MemoryStream(build.Symbols);
        return await ExtensionRuntime.RunAsync(AssemblyLoadContext.Default.LoadFromStream(image, symbols), entryType, input, output);
    }
}

namespace Taldenix.Agent.Host.ExtensionHost
{
    /// <summary>
    /// A successful build has a null Failure; a failed build carries empty Image and Symbols
    /// arrays.
    /// </summary>
    internal sealed record ExtensionBuild(byte[] Image, byte[] Symbols, LoadFailedParams? Failure);

    internal static class ExtensionCompiler
    {
        /// <summary>
        /// Parsed as its own syntax tree with an empty path, so diagnostics raised here have no
        /// file and Describe reports them without a location.
        /// </summary>
        private const string GlobalUsings = """
            global using System;
            global using System.Collections.Generic;
            global using System.IO;
            global using System.Linq;
            global using System.Net.Http;
            global using System.Threading;
            global using System.Threading.Tasks;
            """;

        /// <summary>
        /// assemblyName receives the entry type argument from Main; each early failure returns a
        /// Compile-stage failure with no diagnostics.
        /// </summary>
        public static ExtensionBuild Compile(string extensionFolder, string sourceFolder, string assemblyName)
        {
            if (!Directory.Exists(sourceFolder))
                return Failed($"The source folder {Relative(extensionFolder, sourceFolder)} does not exist.");

            var files = Directory.GetFiles(sourceFolder, "*.cs", SearchOption.AllDirectories);
            if (files.Length == 0)
                return Failed($"The source folder {Relative(extensionFolder, sourceFolder)} contains no C# files.");

            var libraryFolder = ExtensionLibrary.PathIn(extensionFolder);
            if (Directory.Exists(libraryFolder))
            {
                // Libraries are checked in all subfolders and the extension match ignores case, so
                // "Foo.DLL" is inspected too, while References adds only the top-level files of
                // lib.
                foreach (var library in Directory.EnumerateFiles(libraryFolder, "*", SearchOption.AllDirectories).Where(path => path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                {
                    // The first library that throws BadImageFormatException or FileLoadException
                    // fails the whole build; any other exception is not caught here.
                    try { InferenceAssemblyCompatibility.InspectLibrary(library); }
                    catch (Exception error) when (
                        error is BadImageFormatException or FileLoadException)
                    {
                        return Failed($"{Relative(extensionFolder, library)}: {error.Message}");
                    }
                }
            }

            var options = new Microsoft.CodeAnalysis.CSharp.CSharpParseOptions(Microsoft.CodeAnalysis.CSharp.LanguageVersion.Latest);
            List<Microsoft.CodeAnalysis.SyntaxTree> trees =
            [
                Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(GlobalUsings, options, "")
            ];

            foreach (var file in files)
            {
                // Reading as UTF-8 with canBeEmbedded lets the source text be stored in the PDB,
                // and the file path becomes the tree path used by Describe.
                using var stream = File.OpenRead(file);
                trees.Add(Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(
                    Microsoft.CodeAnalysis.Text.SourceText.From(stream, System.Text.Encoding.UTF8, canBeEmbedded: true), options, file));
            }

            // Built as a library rather than an executable, with release optimisation and nullable
            // annotations enabled for all extension code.
            var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(
                assemblyName,
                trees,
                References(extensionFolder),
                new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(
                    Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: Microsoft.CodeAnalysis.OptimizationLevel.Release,
                    nullableContextOptions: Microsoft.CodeAnalysis.NullableContextOptions.Enable));

            using var image = new MemoryStream();
            using var symbols = new MemoryStream();
            var emit = compilation.Emit(
                image,
                symbols,
                options: new Microsoft.CodeAnalysis.Emit.EmitOptions(
                    debugInformationFormat: Microsoft.CodeAnalysis.Emit.DebugInformationFormat.PortablePdb));

            if (emit.Success)
                return new ExtensionBuild(image.ToArray(), symbols.ToArray(), null);

            // Hidden and informational diagnostics are dropped; with 2 errors and 3 warnings the
            // message reads "Compilation failed with 2 error(s)." and carries all 5 diagnostics.
            var diagnostics = emit.Diagnostics
                .Where(diagnostic => diagnostic.Severity is Microsoft.CodeAnalysis.DiagnosticSeverity.Error
                    or Microsoft.CodeAnalysis.DiagnosticSeverity.Warning)
                .Select(diagnostic => Describe(extensionFolder, diagnostic))
                .ToArray();
            var errors = diagnostics.Count(diagnostic => diagnostic.Severity == LoadDiagnosticSeverity.Error);
            return new ExtensionBuild([], [], new LoadFailedParams(
                LoadFailureStage.Compile,
                $"Compilation failed with {errors} error(s).",
                diagnostics));
        }

        private static List<Microsoft.CodeAnalysis.MetadataReference> References(string extensionFolder)
        {
            var supplied = ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            // Names compare without case, so a lib file such as system.runtime.dll is skipped
            // because the runtime already supplies System.Runtime.
            var names = new HashSet<string>(supplied.Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
            var references = supplied
                .Select(path => Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path))
                .ToList<Microsoft.CodeAnalysis.MetadataReference>();

            var libraryFolder = ExtensionLibrary.PathIn(extensionFolder);
            if (!Directory.Exists(libraryFolder))
                return references;

            foreach (var path in Directory.GetFiles(libraryFolder, "*.dll"))
            {
                // Only the top level of lib is scanned, and native DLLs are left out because they
                // cannot be metadata references.
                if (names.Contains(Path.GetFileNameWithoutExtension(path)) || !IsManaged(path))
                    continue;

                references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
            }

            return references;
        }

        /// <summary>
        /// AssemblyName.GetAssemblyName throws BadImageFormatException for a file without managed
        /// metadata; other exceptions are not caught and reach the caller.
        /// </summary>
        private static bool IsManaged(string path)
        {
            try
            {
                AssemblyName.GetAssemblyName(path);
                return true;
            }
            catch (BadImageFormatException) { return false; }
        }

        private static LoadDiagnostic Describe(string extensionFolder, Microsoft.CodeAnalysis.Diagnostic diagnostic)
        {
            var severity = diagnostic.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error
                ? LoadDiagnosticSeverity.Error
                : LoadDiagnosticSeverity.Warning;
            var message = diagnostic.GetMessage(System.Globalization.CultureInfo.InvariantCulture);
            var span = diagnostic.Location.GetLineSpan();
            // Diagnostics outside source, or from the unnamed global-usings tree, get an empty
            // file and no line or column.
            return !diagnostic.Location.IsInSource || string.IsNullOrEmpty(span.Path)
                ? new LoadDiagnostic(severity, diagnostic.Id, message, string.Empty, null, null)
                : new LoadDiagnostic(
                    severity,
                    diagnostic.Id,
                    message,
                    Relative(extensionFolder, span.Path),
                    span.StartLinePosition.Line + 1,
                    span.StartLinePosition.Character + 1);
        }

        /// <summary>
        /// Separators are normalised to '/', so on Windows "src\Main.cs" is reported as
        /// "src/Main.cs".
        /// </summary>
        private static string Relative(string extensionFolder, string path) =>
            Path.GetRelativePath(extensionFolder, path).Replace(Path.DirectorySeparatorChar, '/');

        private static ExtensionBuild Failed(string message) =>
            new([], [], new LoadFailedParams(LoadFailureStage.Compile, message, []));
    }

    internal static class ExtensionLibrary
    {
        public static string PathIn(string extensionFolder) =>
            Path.Combine(extensionFolder, "lib");

        /// <summary>
        /// Both handlers are added to the default load context and fire only when its normal
        /// probing fails, so assemblies the runtime already supplies are never taken from lib.
        /// </summary>
        public static void Attach(string extensionFolder, IHostPlatform platform)
        {
            var library = PathIn(extensionFolder);
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                // Only the top level of lib is searched, by simple name plus ".dll"; returning
                // null lets resolution fail as usual.
                var path = Path.Combine(library, name.Name + ".dll");
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };

            // Candidate names are tried in order and the first file that exists is loaded.
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
            {
                foreach (var candidate in NativeNames(name, platform))
                {
                    var path = Path.Combine(library, candidate);
                    if (File.Exists(path))
                        return NativeLibrary.Load(path);
                }

                // A zero handle means no match, leaving the runtime to report the library as not
                // found.
                return nint.Zero;
            };
        }

        /// <summary>
        /// With a suffix of ".so", the name "sqlite" yields "sqlite", "sqlite.so" and
        /// "libsqlite.so", in that order.
        /// </summary>
        private static IEnumerable<string> NativeNames(string name, IHostPlatform platform)
        {
            var suffix = platform.NativeLibrarySuffix;
            yield return name;
            yield return name + suffix;
            yield return "lib" + name + suffix;
        }
    }
}
