/*
 * Decides tool calls and single tool operations against blocking rules and the session's execution
 * policy. The call-level Decide runs fixed checks in order and returns at the first that answers:
 * rules, the data store, the read only exception and block, readable roots, the settings folder,
 * then workspace writes that Ask. The operation-level Decide turns a path or process operation
 * into one or more primary inputs and runs each through the call-level Decide, refusing at the
 * first Block. Rule patterns become anchored regular expressions.
 */
using System.Text.RegularExpressions;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Permissions;

// Decides whether a tool call, or one operation inside a tool, may run: the
// blocking rules first, then what the session's mode and its granted
// directories allow.
public static class PermissionEvaluator
{
    // The code a refused operation reports.
    internal const string Denied = "denied";

    // The blocking rules alone: the first rule whose effect and match both
    // apply answers for the call. Match is a pattern over the primary input
    // with "*" as a wildcard.
    private static PermissionDecision DecideRules(
        IReadOnlyList<DenyRule> rules,
        ToolEffect effect,
        PrimaryInput primary)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(primary);

        // Rules are tried in list order; a rule with an effect skips calls of any other effect,
        // and the first whose match also applies blocks.
        foreach (var rule in rules)
        {
            if (rule.Effect is { } ruled && ruled != effect)
            {
                continue;
            }

            if (Matches(rule, primary))
            {
                // Example: effect Write with match "*.env" gives "Blocked by permission rule:
                // write matching *.env."; no effect and no match gives "any action.".
                var which = rule.Effect?.ToString().ToLowerInvariant() ?? "any action";
                var match = string.IsNullOrWhiteSpace(rule.Match) ? string.Empty : " matching " + rule.Match;

                return new PermissionDecision(PermissionAction.Block, "Blocked by permission rule: " + which + match + ".");
            }
        }

        return PermissionDecision.Allow;
    }

    // The whole decision for a tool call: the blocking rules, then the data
    // store, then what the session's mode allows for the primary input.
    public static PermissionDecision Decide(
        IReadOnlyList<DenyRule> rules,
        PermissionMode mode,
        ToolEffect effect,
        PrimaryInput primary,
        IReadOnlyList<string> writableDirectories,
        IReadOnlyList<string>? readableRoots = null,
        bool readOnlyCompatible = false,
        IReadOnlyList<string>? writableInAnyMode = null,
        string? dataStore = null,
        IReadOnlyList<string>? writeDenied = null)
    {
        ArgumentNullException.ThrowIfNull(writableDirectories);

        // DecideRules throws on null rules or primary, so both are required here too.
        var decision = DecideRules(rules, effect, primary);

        // A blocking rule answers first.
        if (decision is { Action: PermissionAction.Block })
        {
            return decision;
        }

        // A read only or workspace session neither reads nor writes a path
        // inside the data store, nor writes a path that holds it.
        if (dataStore is not null && mode != PermissionMode.FullAccess
            && effect is ToolEffect.Read or ToolEffect.Write
            && primary.Kind == PrimaryInputKind.File
            && (AgentWriteGuard.InDataStore(primary.Value, dataStore)
                || effect == ToolEffect.Write && AgentWriteGuard.HoldsDataStore(primary.Value, dataStore)))
        {
            // && binds tighter than ||: a read or write inside the data store is blocked, but a
            // path that holds the data store blocks only a write. FullAccess sessions and calls
            // without a data store skip this.
            return new PermissionDecision(
                PermissionAction.Block,
                "A read only or workspace session never reads or writes the data store (.agent-ds/data-store and " + dataStore + "), where plugins keep their data.");
        }

        // A read only session still writes a file inside the directories
        // granted in any mode, unless it is write protected.
        if (mode == PermissionMode.ReadOnly && effect == ToolEffect.Write
            && primary is { Kind: PrimaryInputKind.File }
            && writableInAnyMode is { Count: > 0 }
            && WithinGrantedDirectory(primary.Value, writableInAnyMode)
            && !AgentWriteGuard.IsWriteProtected(primary.Value))
        {
            // This must stay before the read only block below, which would otherwise refuse the
            // write.
            return PermissionDecision.Allow;
        }

        // A read only session may still run a process the tool vouches for.
        if (mode == PermissionMode.ReadOnly && effect != ToolEffect.Read
            && !(effect == ToolEffect.Process && readOnlyCompatible))
        {
            // In read only mode a Read passes this point, a Process only when readOnlyCompatible,
            // and every other effect is blocked.
            return new PermissionDecision(PermissionAction.Block, "This session is read only.");
        }

        // A read of a file outside the readable roots is refused.
        if (effect == ToolEffect.Read && readableRoots is not null
            && primary.Kind == PrimaryInputKind.File
            && !WithinGrantedDirectory(primary.Value, readableRoots))
        {
            // Only file reads are checked; a null readableRoots lets reads anywhere pass, while an
            // empty list refuses every file read.
            return new PermissionDecision(
                PermissionAction.Block,
                "This session reads only its own directories, ~/.agent-ds and the readable paths in settings.");
        }

        // A workspace session never changes the settings folder.
        if (mode == PermissionMode.ReadWrite && effect == ToolEffect.Write
            && primary.Kind == PrimaryInputKind.File
            && AgentWriteGuard.IsWriteProtected(primary.Value))
        {
            // A write-protected file is blocked outright, before the directory check below, which
            // would only Ask.
            return new PermissionDecision(
                PermissionAction.Block,
                "A workspace session never writes the settings folder ~/.agent-ds.");
        }
        // A text input skips this check and is allowed.
        if (mode == PermissionMode.ReadWrite && effect == ToolEffect.Write
            && primary.Kind != PrimaryInputKind.Text)
        {
            // A write names a file, and it has to land, by its real path, in
            // a writable directory that is not denied; anything else asks.
            var controlled = primary.Kind == PrimaryInputKind.File
                && ExecutionPolicyWrites.Allows(writableDirectories, writeDenied ?? Array.Empty<string>(), ToolPaths.Real(primary.Value));

            // The answer is Ask, not Block: a command input always asks, and a file asks when
            // ExecutionPolicyWrites.Allows rejects its real path, with the detail naming the
            // denying root when DenyingRoot finds one.
            if (primary.Kind != PrimaryInputKind.File || !controlled)
            {
                var detail = primary.Kind != PrimaryInputKind.File
                    ? "A workspace write tool cannot use a command as its primary input."
                    : ExecutionPolicyWrites.DenyingRoot(writableDirectories, writeDenied ?? Array.Empty<string>(), ToolPaths.Real(primary.Value)) is { } denying
                        ? denying + " is granted Read: this session can read it but not change it."
                        : "A workspace session writes files only in the directories it was granted.";

                return new PermissionDecision(PermissionAction.Ask, detail);
            }
        }

        // Reaching here allows, for instance any FullAccess call the rules and readable roots let
        // through.
        return PermissionDecision.Allow;
    }

    // The decision for one operation a tool is about to make, by the same
    // blocking rules and the same execution policy a call is decided by. A
    // write is decided for its path and for every missing directory it would
    // create; a process for its executable, each argument and its command
    // line, since a blocking rule can match any of them.
    public static OperationDecision Decide(
        ToolOperationIntent intent,
        IReadOnlyList<DenyRule> rules,
        ExecutionPolicy policy,
        string? dataStore = null)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(policy.WritableRoots);

        // An intent of any other type throws rather than being decided.
        return intent switch
        {
            PathOperation path => DecidePath(path, rules, policy, dataStore),
            ProcessOperation process => DecideProcess(process, rules, policy),
            _ => throw new ArgumentException("The operation is neither a path nor a process.", nameof(intent))
        };
    }

    // A command line built from the words, each one quoted the way a POSIX
    // shell reads it back unless it holds only plain characters.
    internal static string CommandLine(string executable, IReadOnlyList<string> arguments)
        => string.Join(' ', new[] { executable }.Concat(arguments).Select(Quoted));

    /// <summary>
    /// Example: the words rm, "a b" and "it's" give rm 'a b' 'it'\''s'; an empty word gives '' so
    /// it still reads back as a word.
    /// </summary>
    private static string Quoted(string element)
        => element.Length > 0 && element.All(IsPlain) ? element : "'" + element.Replace("'", @"'\''", StringComparison.Ordinal) + "'";

    private static bool IsPlain(char character)
        => char.IsAsciiLetterOrDigit(character) || "_@%+=:,./-".Contains(character, StringComparison.Ordinal);

    private static OperationDecision DecidePath(
        PathOperation operation,
        IReadOnlyList<DenyRule> rules,
        ExecutionPolicy policy,
        string? dataStore)
    {
        // The SDK's read and write synonyms (ReadFiles, FileSystemRead, Writes, ...) name the same
        // two effects on a path; a check that only looks at a path (None, Observe, Inspect, Net) reads it.
        operation = operation with
        {
            Effect = operation.Effect switch
            {
                ToolEffect.Read or ToolEffect.ReadOnly or ToolEffect.ReadFiles or ToolEffect.FileSystemRead or ToolEffect.ConfigurationRead
                    or ToolEffect.None or ToolEffect.Observe or ToolEffect.Inspect or ToolEffect.Net => ToolEffect.Read,
                ToolEffect.Write or ToolEffect.Writes or ToolEffect.LocalWrite or ToolEffect.FilesystemModifying or ToolEffect.WorkspaceMutation => ToolEffect.Write,
                _ => throw new ArgumentException("A path operation reads or writes.", nameof(operation)),
            },
        };

        // Blank or relative paths throw instead of being decided.
        if (string.IsNullOrWhiteSpace(operation.Path) || !Path.IsPathFullyQualified(operation.Path))
        {
            throw new ArgumentException("A path operation needs an absolute path.", nameof(operation));
        }

        var target = ToolPaths.Real(operation.Path);

        // Example: writing /w/a/b/c.txt where only /w exists decides /w/a/b/c.txt, then /w/a/b,
        // then /w/a, so a directory the write would create can refuse it.
        IEnumerable<string> decided = operation.Effect == ToolEffect.Write
            ? MissingParents(target).Prepend(target)
            : new[] { target };

        // Only a read only session passes its writable roots on as the
        // directories it may write in any mode.
        var roots = policy.Mode != PermissionMode.ReadOnly
            ? Array.Empty<string>()
            : policy.WritableRoots;

        // Each path gets the full call-level Decide; only a Block refuses here, so an Ask from
        // that Decide does not stop the operation.
        foreach (var path in decided)
        {
            var gates = PermissionEvaluator.Decide(rules, policy.Mode, operation.Effect, new PrimaryInput(PrimaryInputKind.File, path), policy.WritableRoots, policy.ReadableRoots, writableInAnyMode: roots, dataStore: dataStore, writeDenied: policy.WriteDeniedRoots);

            if (gates.Action == PermissionAction.Block)
            {
                return Refused(path, gates);
            }
        }

        return Allowed;
    }

    // The nearest chain of directories above a missing path, each one to be
    // created before it.
    private static IEnumerable<string> MissingParents(string path)
    {
        // GetDirectoryName returns null at a root, which ends the walk, and the walk also stops at
        // the first existing directory. The sequence is lazy, so Directory.Exists runs while
        // DecidePath iterates it.
        var parent = Path.GetDirectoryName(path);

        while (parent is not null && !Directory.Exists(parent))
        {
            yield return parent;

            parent = Path.GetDirectoryName(parent);
        }
    }

    private static OperationDecision DecideProcess(
        ProcessOperation operation,
        IReadOnlyList<DenyRule> rules,
        ExecutionPolicy policy)
    {
        if (string.IsNullOrWhiteSpace(operation.Executable))
        {
            throw new ArgumentException("A process operation needs an executable.", nameof(operation));
        }

        // A null argument throws, since CommandLine and the per-word checks need every word.
        if (operation.Arguments is null || operation.Arguments.Any(static argument => argument is null))
        {
            throw new ArgumentException("A process operation needs its arguments.", nameof(operation));
        }

        var line = CommandLine(operation.Executable, operation.Arguments);

        // Example: rm with arguments -rf and "a b" is decided as "rm", "-rf", "a b", then "rm -rf
        // 'a b'", so a rule matching one word or the whole line blocks; the refusal always names
        // the line.
        foreach (var word in new[] { operation.Executable }.Concat(operation.Arguments).Append(line))
        {
            // readOnlyCompatible is true, so read only mode never blocks a process here, only
            // rules do; a command input also skips the file checks for roots and writes.
            var decision = PermissionEvaluator.Decide(
                rules,
                policy.Mode,
                ToolEffect.Process,
                new PrimaryInput(PrimaryInputKind.Command, word),
                policy.WritableRoots,
                policy.ReadableRoots,
                true);

            if (decision.Action == PermissionAction.Block)
            {
                return Refused(line, decision);
            }
        }

        return Allowed;
    }

    /// <summary>
    /// Example: target /w/x.txt with reason "This session is read only." gives "/w/x.txt is outside
    /// this conversation's permissions. This session is read only." under code Denied; a null
    /// reason reads "Refused.".
    /// </summary>
    private static OperationDecision Refused(string target, PermissionDecision decision)
        => new(
            false,
            Denied,
            target + " is outside this conversation's permissions. " + (decision.Reason ?? "Refused."));

    // Whether a path is inside one of the granted directories. Both are
    // resolved with ToolPaths.Real first, so a relative path or one holding
    // ../ decides by where it really lands. A path with no granted directory
    // decides like any path outside them.
    private static bool WithinGrantedDirectory(string path, IReadOnlyList<string> directories)
    {
        // Blank entries are ignored; a list that is empty or all blank contains nothing, so every
        // path is outside it.
        if (string.IsNullOrWhiteSpace(path) || !directories.Any(static directory => !string.IsNullOrWhiteSpace(directory)))
        {
            return false;
        }

        var candidate = ToolPaths.Real(path);

        // Each granted directory is trimmed and resolved as well, and PathContainment.IsWithin
        // decides on the two real paths.
        return directories
            .Where(static directory => !string.IsNullOrWhiteSpace(directory))
            .Any(directory => PathContainment.IsWithin(candidate, ToolPaths.Real(directory.Trim())));
    }

    // Text match with "*" as a wildcard over the whole primary input, which
    // may hold several lines: a rule must not be answerable by slipping past
    // the first one. Case-insensitive where the primary input is a path; a
    // command and other text match as typed. A rule without a match matches
    // everything.
    private static bool Matches(DenyRule rule, PrimaryInput primary)
    {
        // A blank match covers every input of the rule's effect.
        if (string.IsNullOrWhiteSpace(rule.Match))
        {
            return true;
        }

        var value = primary.Value;
        var pattern = rule.Match;
        var ignoreCase = false;

        // A path and the rule are both compared with forward slashes, so a
        // rule matches a path written with either separator.
        if (primary.Kind == PrimaryInputKind.File)
        {
            // Example: rule "C:\proj\*.env" and file "c:\Proj\.env" both take forward slashes and
            // match ignoring case; a command keeps its backslashes and case.
            value = value.Replace('\\', '/');
            pattern = pattern.Replace('\\', '/');
            ignoreCase = true;
        }

        return Compile(pattern, ignoreCase).IsMatch(value);
    }

    // The pattern escaped everywhere but at the "*" wildcards, anchored at
    // both ends of the whole primary input, with "." crossing line breaks.
    private static Regex Compile(string pattern, bool ignoreCase)
    {
        // Escaping each piece between "*" makes every other character literal: "a*b*" gives
        // ^a.*b.*$, and Singleline lets .* cross line breaks so a later line cannot slip past. A
        // pattern without "*" must equal the input.
        var body = string.Join(".*", pattern.Split('*').Select(Regex.Escape));
        var options = RegexOptions.Singleline | RegexOptions.CultureInvariant;

        if (ignoreCase)
        {
            options |= RegexOptions.IgnoreCase;
        }

        return new Regex("^" + body + "$", options);
    }

    /// <summary>
    /// One shared success with no code and no message, returned by both operation paths.
    /// </summary>
    private static readonly OperationDecision Allowed = new(true, null, null);
}
