using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// The identity values a flat application directory declares, read from its
/// <c>Info.plist</c>: the bundle identifier, the short version, the build number, and the executable.
/// </summary>
/// <param name="Identifier">CFBundleIdentifier.</param>
/// <param name="Version">CFBundleShortVersionString.</param>
/// <param name="Build">CFBundleVersion, the monotonic integer downgrade refusal orders by.</param>
/// <param name="Executable">CFBundleExecutable, the name Launcher execs inside the directory.</param>
public sealed record FlatAppIdentity(string Identifier, string Version, string Build, string Executable);

/// <summary>
/// Reads a flat application directory's identity and checks an upgrade's source against an
/// installed app's, the checks the updater applies before it stops the running app.
/// </summary>
/// <remarks>
/// A flat application directory is byte-compatible with an application bundle, without any of a
/// bundle's nesting:
///
/// <code>
/// &lt;root&gt;/
///   Info.plist            CFBundleIdentifier, CFBundleShortVersionString, CFBundleVersion,
///                         CFBundleExecutable
///   &lt;CFBundleExecutable&gt;  the module that must exist
///   taldenix.list        required entries the installer's deep verification still checks
/// </code>
///
/// <c>Info.plist</c> sits at the directory's root. The identifier, version, and build must
/// match the bundle the updated build was cut from.
/// </remarks>
public static class FlatAppDirectory
{
    /// <summary>The identifier every agent build declares.</summary>
    public const string BundleIdentifier = "com.dortevel.agent";

    private const string IdentifierKey = "CFBundleIdentifier";

    private const string ExecutableKey = "CFBundleExecutable";

    private const string VersionKey = "CFBundleShortVersionString";

    private const string BuildKey = "CFBundleVersion";

    /// <summary>The path an app's <c>Info.plist</c> lives at, under its root.</summary>
    /// <param name="root">The application root.</param>
    /// <returns>The Info.plist path.</returns>
    public static string InfoPlist(string root) => Path.Combine(root, "Info.plist");

    /// <summary>
    /// Reads an <c>Info.plist</c>'s bundle identifier, version, build, and executable.
    /// </summary>
    /// <param name="infoPlist">The Info.plist's bytes, read to the end and over which the caller keeps ownership.</param>
    /// <param name="cancellationToken">The token that cancels the read.</param>
    /// <returns>The identity.</returns>
    /// <exception cref="InvalidDataException">
    /// The plist is not an XML property list, is not a flat dictionary, or does not declare every
    /// required value as a plist string.
    /// </exception>
    /// <exception cref="IOException">The stream suffered an input-output failure.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was canceled.</exception>
    public static async Task<FlatAppIdentity> ReadIdentityAsync(
        Stream infoPlist,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(infoPlist);
        XDocument document;
        try
        {
            // DTD processing is prohibited and no resolver is set, so any DOCTYPE declaration
            // raises an XmlException. That exception is then reported as "not an XML property
            // list".
            using var xml = XmlReader.Create(
                infoPlist,
                new XmlReaderSettings
                {
                    Async = true,
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                });
            // LoadAsync needs Async = true on the reader. Cancellation surfaces as
            // OperationCanceledException, which the XmlException filter does not catch.
            document = await XDocument.LoadAsync(xml, LoadOptions.None, cancellationToken).ConfigureAwait(false);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("Info.plist is not an XML property list: " + exception.Message, exception);
        }

        // A document that loaded without an XmlException always has a root element, so the
        // null-forgiving operator holds here.
        var root = document.Root!;
        // XName.Get("plist") has an empty namespace, so a plist root in any namespace is refused.
        if (root.Name != XName.Get("plist"))
        {
            throw new InvalidDataException("Info.plist's root is not an unnamespaced plist element");
        }

        // Elements() counts only child elements. Text, whitespace and comments between them are
        // ignored.
        var roots = root.Elements().ToArray();
        if (roots.Length != 1 || roots[0].Name != XName.Get("dict"))
        {
            throw new InvalidDataException("Info.plist's plist does not hold exactly one dict");
        }

        var children = roots[0].Elements().ToArray();
        // An odd count means some key lacks a value; for example, five children make two pairs and
        // a stray key.
        if (children.Length % 2 != 0)
        {
            throw new InvalidDataException("Info.plist's dict has a key without a value");
        }

        var pairs = new Dictionary<string, XElement>(StringComparer.Ordinal);
        for (var i = 0; i < children.Length; i += 2)
        {
            var key = children[i];
            // A key with nested elements is refused because its Value would concatenate the text
            // of its descendants.
            if (key.Name != XName.Get("key") || key.HasElements)
            {
                throw new InvalidDataException("Info.plist's dict does not alternate key and value elements");
            }

            // This catches two keys in a row, which the even count alone would let pass when a
            // value is missing elsewhere.
            if (children[i + 1].Name == XName.Get("key"))
            {
                throw new InvalidDataException("Info.plist's key " + key.Value + " has no value");
            }

            // Keys compare ordinally. A repeated key is refused rather than letting the last one
            // win, so a plist cannot declare two identities.
            if (!pairs.TryAdd(key.Value, children[i + 1]))
            {
                throw new InvalidDataException("Info.plist has the key " + key.Value + " more than once");
            }
        }

        // Arguments follow the record's order (identifier, version, build, executable), whatever
        // order the keys have in the plist.
        return new FlatAppIdentity(
            Required(pairs, IdentifierKey),
            Required(pairs, VersionKey),
            Required(pairs, BuildKey),
            Required(pairs, ExecutableKey));
    }

    /// <summary>
    /// Reads an application directory's <c>Info.plist</c> by path.
    /// </summary>
    /// <param name="root">The application directory.</param>
    /// <param name="cancellationToken">The token that cancels the read.</param>
    /// <returns>The identity.</returns>
    /// <exception cref="InvalidDataException">The plist could not be read as a flat dictionary of strings.</exception>
    /// <exception cref="IOException">The plist could not be opened or read.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was canceled.</exception>
    public static async Task<FlatAppIdentity> ReadAsync(string root, CancellationToken cancellationToken)
    {
        // A missing file or directory throws FileNotFoundException or DirectoryNotFoundException,
        // both IOExceptions. A permissions failure throws UnauthorizedAccessException instead.
        await using var stream = File.OpenRead(InfoPlist(root));
        return await ReadIdentityAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads an application directory's <c>Info.plist</c> by path, treating an unreadable plist as
    /// no identity.
    /// </summary>
    /// <remarks>
    /// The plist may arrive with a download that is corrupt: a malformed or unreadable plist must be
    /// a refused data point, never a crashed updater.
    /// </remarks>
    /// <param name="root">The application directory.</param>
    /// <param name="cancellationToken">The token that cancels the read.</param>
    /// <returns>The identity, or <c>null</c> when the plist is absent or unreadable.</returns>
    public static async Task<FlatAppIdentity?> TryReadAsync(string root, CancellationToken cancellationToken)
    {
        // Only invalid data, IOException and UnauthorizedAccessException become null. Cancellation
        // and every other exception propagate.
        try
        {
            return await ReadAsync(root, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Applies the updater's downgrade checks to a candidate application directory against
    /// the installed one: the candidate must pass <see cref="CheckTree"/>, and its build number
    /// must exceed the installed one's.
    /// </summary>
    /// <remarks>
    /// First the candidate's tree alone is inspected, including what <paramref name="refusal"/>
    /// objects to; then the pair, which a candidate built from an older revision fails.
    /// </remarks>
    /// <param name="candidate">The staged candidate application directory.</param>
    /// <param name="installed">The installed application directory.</param>
    /// <param name="executable">The executable name Launcher execs, every build's own.</param>
    /// <param name="refusal">The payload's refusal of a tree, or <c>null</c> where the tree is trusted.</param>
    /// <returns>
    /// The candidate's version and the candidate's and installed build numbers where the
    /// candidate is acceptable, otherwise <c>null</c>.
    /// </returns>
    public static (string Version, string CandidateBuild, string InstalledBuild)? Check(
        string candidate,
        string installed,
        string executable,
        Func<string, string?> refusal)
    {
        // The candidate is checked first, so a refused candidate is turned away without the
        // installed plist ever being read.
        var proposed = CheckTree(candidate, executable, refusal);
        if (proposed is null)
        {
            return null;
        }

        // Read throws rather than returning null, so an absent or malformed installed plist raises
        // instead of refusing.
        var current = Read(installed);
        // Builds compare as ulong, so "10" beats "9" where string order would not. Equal builds
        // are refused; reinstalling build 42 over build 42 fails.
        return TryBuild(proposed.Build, out var proposedBuild)
            && TryBuild(current.Build, out var currentBuild)
            && proposedBuild > currentBuild
            ? (proposed.Version, proposed.Build, current.Build)
            : null;
    }

    /// <summary>
    /// Applies the checks that one tree carries on its own to an application directory:
    /// the fleet's bundle identifier, the executable its own build declares, a version, and a
    /// well-formed build number, and what the payload's own inspector objects to.
    /// </summary>
    /// <param name="tree">The application directory being asked about.</param>
    /// <param name="executable">The executable name Launcher execs, every build's own.</param>
    /// <param name="refusal">The payload's refusal of a tree, or <c>null</c> where the tree is trusted.</param>
    /// <returns>The tree's own identity where the checks pass, otherwise <c>null</c>.</returns>
    public static FlatAppIdentity? CheckTree(string tree, string executable, Func<string, string?> refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        // A missing or malformed plist is refused as no identity, so only a readable tree reaches
        // the checks below.
        var identity = TryReadAsync(tree, CancellationToken.None).GetAwaiter().GetResult();
        if (identity is null)
        {
            return null;
        }

        // The version only has to be non-empty. The build must parse as plain decimal digits,
        // though its value is not compared here.
        if (identity.Identifier != BundleIdentifier
            || identity.Executable != executable
            || identity.Version.Length == 0
            || !TryBuild(identity.Build, out _))
        {
            return null;
        }

        // The refusal runs only after the identity checks pass; any non-null reason refuses the
        // tree.
        var reason = refusal(tree);
        if (reason is not null)
        {
            Console.Error.WriteLine("The tree is refused: " + reason + ".");
            return null;
        }

        return identity;
    }

    /// <summary>
    /// Parses a taldenix.list: one entry per line, the kind then the tree-relative path. Empty
    /// lines are skipped; a line whose kind is not file, dir, exe, or lib, or that has no path,
    /// is malformed.
    /// </summary>
    /// <param name="list">The list's bytes, read to the end.</param>
    /// <returns>The entries the installer checks.</returns>
    /// <exception cref="InvalidOperationException">A line is malformed.</exception>
    public static IReadOnlyList<(string Kind, string Path)> ReadRequiredEntries(Stream list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // BOM detection is on and bufferSize -1 takes the default size. leaveOpen keeps the stream
        // the caller's to dispose.
        using var reader = new StreamReader(list, Encoding.UTF8, true, -1, leaveOpen: true);
        var entries = new List<(string Kind, string Path)>();
        // ReadLine splits on \n, \r and \r\n, and a final line without a terminator is still
        // returned.
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0)
            {
                continue;
            }

            // Only the first space splits the line, so the path may contain spaces; "file a b.txt"
            // gives the path "a b.txt".
            var space = line.IndexOf(' ', StringComparison.Ordinal);
            // A leading space (index 0) or no space at all (-1) leaves the kind empty, which the
            // next check rejects.
            var kind = space > 0 ? line[..space] : string.Empty;
            // A trailing space means an empty path. Further spaces after the first stay in the
            // path, so "file  x" gives " x".
            if (kind is not ("file" or "dir" or "exe" or "lib") || space == line.Length - 1)
            {
                throw new InvalidOperationException("The required-entries line \"" + line + "\" is malformed.");
            }

            entries.Add((kind, line[(space + 1)..]));
        }

        return entries;
    }

    /// <summary>
    /// Reads the identity of a directory the caller has already established is safe to read.
    /// </summary>
    /// <param name="root">The application directory.</param>
    /// <returns>The identity.</returns>
    private static FlatAppIdentity Read(string root) =>
        ReadAsync(root, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Reads a build number, rejecting anything but non-negative decimal digits: a plist's
    /// CFBundleVersion is the number the downgrade check orders by, and this comparison is not
    /// <see cref="Version"/>'s, so a version string nothing produces is a refused reading.
    /// </summary>
    /// <param name="text">The build number string.</param>
    /// <param name="build">The parsed number.</param>
    /// <returns><c>true</c> where the text was a well-formed build number.</returns>
    private static bool TryBuild(string text, out ulong build) =>
        ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out build);

    /// <summary>
    /// The value must be a plain string element. Its text may be empty, and CheckTree later rejects
    /// an empty version.
    /// </summary>
    private static string Required(Dictionary<string, XElement> pairs, string key)
    {
        if (!pairs.TryGetValue(key, out var value))
        {
            throw new InvalidDataException("Info.plist has no " + key);
        }

        // HasElements refuses a string with nested markup, whose Value would merge the text of its
        // children.
        if (value.Name != XName.Get("string") || value.HasElements)
        {
            throw new InvalidDataException("Info.plist's " + key + " is not a string");
        }

        return value.Value;
    }
}
