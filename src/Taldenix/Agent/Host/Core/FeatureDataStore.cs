using System.IO;

namespace Taldenix.Agent.Host.Core;

// Every path under <root>/data-store/<feature id> belongs to that feature and nothing
// else.
//
// One id names one store. Nothing clears a folder when its id is retired, and nothing
// checks an id against the others, so a reused or misspelled id would hand two
// features a single folder of each other's files.
internal static class FeatureDataStore
{
    // The folder that holds every feature's store.
    internal const string FolderName = "data-store";

    // The agent's own folder under a project. The store folder inside it ignores
    // itself, so whatever a feature writes there stays out of git.
    private const string AgentFolder = ".agent-ds";

    internal const string IgnoreFile = ".gitignore";

    // Whether a path is a working folder's store folder or lies inside one.
    internal static bool InWorkingFolderStore(string path)
    {
        // A trailing separator must not hide the folder from the path below it, and
        // the scan walks the path's own directory chain outward (comparing case-
        // sensitively, as a case-sensitive filesystem demands): any data-store
        // ancestor counts, which catches the store's own files and its folder as a
        // Remove target alike.
        for (string current = System.IO.Path.TrimEndingDirectorySeparator(path);
             !string.IsNullOrEmpty(current);
             current = System.IO.Path.GetDirectoryName(current)!)
        {
            // Both names must match together: a folder named data-store counts only when its
            // parent is named .agent-ds.
            if (string.Equals(System.IO.Path.GetFileName(current), FolderName, System.StringComparison.Ordinal)
                && string.Equals(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(current)!), AgentFolder, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    // Whether a path is the agent's own folder and holds a store folder.
    internal static bool HoldsWorkingFolderStore(string path)
    {
        return string.Equals(
                System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path)),
                AgentFolder, System.StringComparison.Ordinal)
            && System.IO.Directory.Exists(System.IO.Path.Combine(path, FolderName));
    }

    internal static string StoreFolder(string workingFolder)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(workingFolder);
        return System.IO.Path.Combine(workingFolder, AgentFolder, FolderName);
    }

    // A store created here keeps the agent's contents out of its project's git:
    // the store folder is ignored before the first write into it.
    internal static string Ensure(string workingFolder, string featureId)
    {
        string path = PathFor(workingFolder, featureId);
        // The ignore file goes into the shared store folder, one level above the feature's own
        // folder, so one file covers every feature.
        EnsureIgnored(System.IO.Path.GetDirectoryName(path)!);
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    internal static void EnsureIgnored(string root)
    {
        System.IO.Directory.CreateDirectory(root);
        try
        {
            // Created whole or not at all: CreateNew arbitrates between two threads
            // too, where an exists-check does not.
            using var stream = new FileStream(
                System.IO.Path.Combine(root, IgnoreFile),
                FileMode.CreateNew, FileAccess.Write);
            // A lone "*" ignores everything in the folder, the ignore file included.
            stream.Write("*\n"u8);
        }
        catch (IOException) when (System.IO.File.Exists(System.IO.Path.Combine(root, IgnoreFile)))
        {
            // Another store folder raced this one; its file says the same thing.
        }
    }

    // What any engine asks for: an absolute root, so a launcher given a relative path
    // cannot make a store's own folder depend on its working directory.
    internal static string PathFor(string workingFolder, string featureId)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(workingFolder);
        if (!System.IO.Path.IsPathFullyQualified(workingFolder))
        {
            throw new System.ArgumentException("A data store needs an absolute working folder.", nameof(workingFolder));
        }
        return System.IO.Path.Combine(StoreFolder(workingFolder), Segment(featureId));
    }

    internal static string EnsureProject(string location, System.Guid projectId, string featureId)
    {
        if (projectId == System.Guid.Empty)
        {
            throw new System.ArgumentException("A data store needs a project ID.", nameof(projectId));
        }

        string path = System.IO.Path.Combine(
            Root(location), "projects", projectId.ToString(), Segment(featureId));
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    internal static string EnsureUser(string root, string featureId)
    {
        string path = UserPath(root, featureId);
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    internal static string UserPath(string root, string featureId)
    {
        return System.IO.Path.Combine(Root(root), "user", Segment(featureId));
    }

    private static string Root(string root)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(root);
        if (!System.IO.Path.IsPathFullyQualified(root))
        {
            throw new System.ArgumentException("A data store needs an absolute root.", nameof(root));
        }
        return root;
    }

    internal static string Segment(string featureId)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        // Rejecting separators, "." and ".." keeps the id to one folder level inside its parent;
        // "a/b" or ".." would reach another feature's store or leave the store root.
        if (featureId.Contains('/', System.StringComparison.Ordinal)
            || featureId.Contains('\\', System.StringComparison.Ordinal)
            || featureId is "." or "..")
        {
            throw new System.ArgumentException("A feature ID cannot name a path.", nameof(featureId));
        }
        return featureId;
    }
}
