using System.Linq;

namespace Taldenix.Agent.Host.Core;

// One exception's failure, rendered as single-line text for logs. Inner causes
// are reported by type alone and frames without their file paths, because inner
// messages and local paths carry user content.
public static class ExceptionLogText
{
    // The top frames of this program's own code; framework frames say nothing
    // about where this code failed.
    public static string OwnFrames(System.Exception error)
    {
        // OwnFrames does not check for null itself; a null error fails on StackTrace inside
        // Frames.
        var own = Frames(error).Where(IsOwn).Take(LoggedFrames).ToArray();
        return own.Length == 0 ? "none" : string.Join(" | ", own);
    }

    // The top frames of any code, own or framework, top first.
    public static string Stack(System.Exception error)
    {
        System.ArgumentNullException.ThrowIfNull(error);

        string[] frames = Frames(error).Take(StackedFrames).ToArray();
        return frames.Length == 0 ? "none" : string.Join(" | ", frames);
    }

    // The failure's type and message.
    public static string Cause(System.Exception error)
    {
        System.ArgumentNullException.ThrowIfNull(error);
        // FullName is null for some generic and array types, so the short name stands in.
        return "(" + (error.GetType().FullName ?? error.GetType().Name) + "): " + error.Message;
    }

    // The failure's type, its wrapping chain and its own frames, without any message.
    public static string Shape(System.Exception error)
    {
        System.ArgumentNullException.ThrowIfNull(error);
        return "(" + (error.GetType().FullName ?? error.GetType().Name) + "); inner " + InnerTypes(error) + "; at " + OwnFrames(error);
    }

    // Type names of the wrapping chain — the shape an answer consumer needs
    // without the inner message and path content it carries.
    public static string InnerTypes(System.Exception error)
    {
        var chain = new System.Collections.Generic.List<string>();
        for (var inner = error.InnerException; inner is not null; inner = inner.InnerException)
        {
            // FullName is assumed non-null here, unlike in Cause and Shape.
            chain.Add(inner.GetType().FullName!);
        }
        return chain.Count == 0 ? "none" : string.Join(" <- ", chain);
    }

    // Each frame's method, top first, without the file and line that follow it.
    private static System.Collections.Generic.IEnumerable<string> Frames(System.Exception error)
    {
        // A stack trace may end lines with \r\n; Trim removes the \r left after splitting on \n.
        // An exception never thrown has no trace and gives "none".
        foreach (var line in (error.StackTrace ?? string.Empty).Split('\n'))
        {
            var frame = line.Trim();
            if (!frame.StartsWith("at ", System.StringComparison.Ordinal))
            {
                continue;
            }
            frame = frame["at ".Length..];
            int end = frame.IndexOf(" in ", System.StringComparison.Ordinal);
            // Example: "at A.B.C() in /src/x.cs:line 9" becomes "A.B.C()", dropping the local
            // path.
            yield return end < 0 ? frame : frame[..end];
        }
    }

    // Namespace prefixes, not assembly names: a stack frame names its namespace.
    private static readonly string[] OwnNamespaces = ["Taldenix.Agent.", "Taldenix.Inference."];

    private static bool IsOwn(string name)
    {
        return name is not null && OwnNamespaces.Any(prefix => name.StartsWith(prefix, System.StringComparison.Ordinal));
    }

    private const int LoggedFrames = 5;

    private const int StackedFrames = 10;
}
