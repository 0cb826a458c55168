/*
 * Declares the two file-editing tools, "edit" and "files_edit", with their descriptions and JSON
 * input schemas, and implements the handler for "edit". The handler validates the request, builds
 * a single PlannedEdit through EditPlanning, and checks that the file exists and matches any
 * expected hash. It then passes that one plan to EditBatch.ApplyAsync and turns the outcome into a
 * tool result with hashes, a change flag and a short summary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticEdit;

internal static class EditToolDefinitions
{
    public const string Edit = "edit";
    public const string FilesEdit = "files_edit";
    /// <summary>
    /// Only the single-file tool passes this primary input, pointing at its top-level "path" field;
    /// files_edit passes null because its paths sit inside the items array.
    /// </summary>
    static readonly PrimaryInputDeclaration PathInput = new(PrimaryInputKind.Path, "/path");
    /// <summary>
    /// The schema requires path, old_string and new_string; replace_all and expectedHash are
    /// optional.
    /// </summary>
    public static AgentToolDefinition EditDefinition { get; } = new(
        Edit,
        "Replace text in a file. The text must appear exactly once unless replace_all is set, so include enough of its surroundings to be unambiguous. The file keeps its encoding, byte order mark, line endings and permissions; inserted line breaks take the file's own style. expectedHash, the sha256 a read returned, refuses the edit if the file changed since.",
        ToolSchemas.Input(new JsonObject { ["path"] = ToolSchemas.Text(), ["old_string"] = ToolSchemas.Text(), ["new_string"] = new JsonObject { ["type"] = "string" }, ["replace_all"] = ToolSchemas.Boolean(), ["expectedHash"] = ToolSchemas.Hash() }, ["path", "old_string", "new_string"]), null, ToolEffect.Write, true, PathInput);
    /// <summary>
    /// A request carries 1 to 64 items, each with a path, an expected state (a sha256 or
    /// absent:true) and exactly one of four change shapes; createParents is an optional top-level
    /// flag.
    /// </summary>
    public static AgentToolDefinition FilesEditDefinition { get; } = new(
        FilesEdit,
        "Change files against read hashes or absent:true. A preflight conflict writes nothing. change selects replace (nonoverlapping exact text edits), write (whole file), lines (inclusive 1-based range), or anchors (inclusive unique start/end lines). Empty replacementText removes a block. Files keep encoding, byte order mark, line endings and permissions. A write failure reports applied, failed and unattempted files. Reread conflicts; resubmit only remaining changes.",
        ToolSchemas.Input(new JsonObject { ["items"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 64, ["items"] = ToolSchemas.Shape(new JsonObject { ["path"] = ToolSchemas.Text(), ["expected"] = new JsonObject { ["oneOf"] = new JsonArray { ToolSchemas.Shape(new JsonObject { ["sha256"] = ToolSchemas.Hash() }, ["sha256"]), ToolSchemas.Shape(new JsonObject { ["absent"] = new JsonObject { ["const"] = true } }, ["absent"]) } }, ["change"] = new JsonObject { ["oneOf"] = new JsonArray {
            ToolSchemas.Shape(new JsonObject { ["kind"] = new JsonObject { ["const"] = "replace" }, ["edits"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = ToolSchemas.Shape(new JsonObject { ["oldText"] = ToolSchemas.Text(), ["newText"] = new JsonObject { ["type"] = "string" }, ["all"] = ToolSchemas.Boolean() }, ["oldText", "newText"]) } }, ["kind", "edits"]),
            ToolSchemas.Shape(new JsonObject { ["kind"] = new JsonObject { ["const"] = "write" }, ["replacementText"] = new JsonObject { ["type"] = "string" } }, ["kind", "replacementText"]),
            ToolSchemas.Shape(new JsonObject { ["kind"] = new JsonObject { ["const"] = "lines" }, ["startLine"] = ToolSchemas.Integer(1), ["endLine"] = ToolSchemas.Integer(1), ["replacementText"] = new JsonObject { ["type"] = "string" } }, ["kind", "startLine", "endLine", "replacementText"]),
            ToolSchemas.Shape(new JsonObject { ["kind"] = new JsonObject { ["const"] = "anchors" }, ["start"] = ToolSchemas.Text(), ["end"] = ToolSchemas.Text(), ["replacementText"] = new JsonObject { ["type"] = "string" } }, ["kind", "start", "end", "replacementText"])
        } } }, ["path", "expected", "change"]) }, ["createParents"] = ToolSchemas.Boolean() }, ["items"]), null, ToolEffect.Write, true, null);
}

internal sealed class EditTool(FilesServices services) : IAgentToolHandler
{
    /// <summary>
    /// Runs the checks in order: NUL rejection, then the planner's own problem, then a missing
    /// file, then a stale hash, and only then the replacement itself.
    /// </summary>
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Gives the refusal a label even when path is absent, since the NUL check runs before the
        // required fields are read.
        string display = ToolFields.OptionalText(input, "path") ?? "request";
        ToolDiagnostic? nul = ToolInputRules.RejectNul(input);
        if (nul != null) return services.Refuse(context, display, nul);
        string path = ToolFields.Text(input, "path"), old = ToolFields.Text(input, "old_string"), new_ = ToolFields.Text(input, "new_string");
        bool all = ToolFields.Flag(input, "replace_all", false);
        string? expected = ToolFields.OptionalText(input, "expectedHash");
        (PlannedEdit plan, CurrentFile? current) = await EditPlanning.StartAsync(context, path, "path", cancellationToken).ConfigureAwait(false);
        if (plan.Problem is null)
        {
            // These checks run only when StartAsync reported no problem, so its diagnostic takes
            // precedence. The hash comparison is ordinal, so a hash that differs only in letter
            // case counts as stale.
            if (current is null) plan.Problem = ToolErrors.Missing(path);
            else if (expected is not null && !string.Equals(expected, current.Sha256, StringComparison.Ordinal)) plan.Problem = ToolErrors.StaleState(path);
            else EditPlanning.Replace(plan, current, [(old, new_, all)], "new_string");
        }
        // The plan goes to the batch even when Problem is set, so every outcome, refusals
        // included, comes from the same path; with one plan in, index 0 is its outcome.
        EditOutcome item = (await EditBatch.ApplyAsync(context.Files, [plan], cancellationToken).ConfigureAwait(false))[0];
        var result = new ToolResultBuilder(services.Implementation, context.AvailableTools, path, 32768) { Diagnostic = item.Diagnostic };
        result.Data["beforeHash"] = item.BeforeHash; result.Data["afterHash"] = item.AfterHash;
        // The replacement count is reported only on success, while the hashes and the change flag
        // are always copied.
        result.Data["replacements"] = item.Succeeded ? plan.Replacements : null; result.Data["changed"] = item.Changed;
        if (item.Succeeded)
        {
            // A count of null, 0 or 1 gives "Edited"; a count of 3 gives "Replaced 3 occurrences
            // in …", formatted with the invariant culture. An unchanged file is reported as
            // already holding the content.
            result.AddLine(item.Changed ? (plan.Replacements is not > 1 ? $"Edited {plan.Path}." : FormattableString.Invariant($"Replaced {plan.Replacements} occurrences in {plan.Path}.")) : $"{plan.Path} already holds this content.");
            result.AddLine(EditText.Hashes(item));
        }
        return result.Build();
    }
}
