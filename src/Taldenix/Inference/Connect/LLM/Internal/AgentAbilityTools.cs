/*
 * Extends an agent session with two built-in tools, a plan tracker and a skill loader, and renders
 * earlier conversation history as opening text for a new provider conversation. Apply reads skill
 * folders, adds the tool definitions and a skill listing to the instructions, and wraps the host
 * tool handler so calls to the built-in names are answered here while others pass through. For
 * validates the context with ManagedAgentContext, then From writes the entries as a transcript
 * under a header, gathers attachments, and builds a notice that counts omitted continuation state
 * and anything that could not be carried.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect;


namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class AgentAbilityTools
{
    /// <summary>
    /// If the caller already declares a function tool with either name, the matching built-in is
    /// not added and calls under that name go to the host handler.
    /// </summary>
    internal const string PlanTool = "update_plan";
    internal const string SkillTool = "load_skill";
    const string PlanDescription = "Updates the task plan. Send the whole plan each time, with at most one step in_progress.";
    const string PlanResult = "Plan updated.";
    const string SkillDescription = "Loads the instructions of one skill listed in your instructions.";
    /// <summary>
    /// Each skill folder holds this file, which is read once when listing skills and again on every
    /// load.
    /// </summary>
    const string SkillFile = "SKILL.md";
    /// <summary>
    /// Only the plan array is required, and each step needs text plus one of three statuses; the
    /// one-in-progress limit appears only in the description text.
    /// </summary>
    const string PlanSchema = """
        {
          "type": "object",
          "properties": {
            "explanation": { "type": "string" },
            "plan": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "step": { "type": "string" },
                  "status": { "type": "string", "enum": ["pending", "in_progress", "completed"] }
                },
                "required": ["step", "status"]
              }
            }
          },
          "required": ["plan"]
        }
        """;

    internal static LlmAgentSessionOptions Apply(LlmAgentSessionOptions options)
    {
        // Under ReturnRequests the options come back unchanged and no built-in tools or
        // instructions are added.
        if (options.ToolHandling == LlmAgentToolHandling.ReturnRequests) return options;

        HashSet<string> offered = [];
        foreach (var name in ClientTools.Functions(options.Tools).Select(tool => tool.Name)) offered.Add(name);
        // The plan tool is offered only while its name is free.
        bool plan = !offered.Contains(PlanTool);
        // An empty skill list means no skill tool, no instruction listing and no skill branch in
        // the handler.
        IReadOnlyList<Skill> skills = offered.Contains(SkillTool) ? [] : ReadSkills(options.SkillFolders);

        var tools = options.Tools.ToList();
        if (plan) tools.Add(new LlmAgentToolDefinition
        {
            Name = PlanTool, Description = PlanDescription,
            InputSchema = JsonElement.Parse(PlanSchema)
        });
        if (skills.Count > 0) tools.Add(new LlmAgentToolDefinition
        {
            Name = SkillTool, Description = SkillDescription,
            InputSchema = SkillSchema(skills)
        });

        // The original handler is captured before the with expression so the new lambda delegates
        // to it rather than to itself.
        var host = options.ToolHandler;
        // update_plan only returns a fixed acknowledgement and keeps no plan state; unknown names
        // with no host handler get an error output from ClientTools.NoHandler.
        return options with
        {
            Tools = tools.AsReadOnly(),
            Instructions = skills.Count > 0 ? WithSkills(options.Instructions, skills) : options.Instructions,
            ToolHandler = (call, cancellationToken) => call.Name switch
            {
                PlanTool when plan => Task.FromResult(LlmToolOutput.FromText(PlanResult)),
                SkillTool when skills.Count > 0 => LoadAsync(skills, call.Arguments, cancellationToken),
                _ => host?.Invoke(call, cancellationToken)
                    ?? Task.FromResult(LlmToolOutput.FromText(ClientTools.NoHandler(call.Name), isError: true))
            }
        };
    }

    /// <summary>
    /// Folders whose SKILL.md cannot be read are skipped, and when two folders yield the same name
    /// the first one listed is kept.
    /// </summary>
    static List<Skill> ReadSkills(IReadOnlyList<string> folders)
    {
        List<Skill> skills = [];
        foreach (string folder in folders)
        {
            string text;
            try { text = File.ReadAllText(Path.Combine(folder, SkillFile)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }

            // The fallback name is the last path segment, so "skills/deploy/" gives "deploy".
            var (name, description) = Describe(
                text,
                Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)));
            if (skills.Any(skill => skill.Name == name)) continue;
            // The full path is resolved now and reused by LoadAsync and in the load output.
            skills.Add(new(name, description, Path.GetFullPath(folder)));
        }
        return skills;
    }

    /// <summary>
    /// Front matter is the block between a first line of "---" and the next "---" line; for each
    /// key the first non-empty value wins, and the surrounding quotes are stripped.
    /// </summary>
    static (string Name, string Description) Describe(string text, string folderName)
    {
        string[] lines = text.ReplaceLineEndings("\n").Split('\n');
        string? name = null, description = null;
        int bodyStart = 0;
        if (lines.Length > 0 && lines[0].Trim() == "---")
        {
            // With no closing marker the front matter is not parsed and the body starts at the
            // first line.
            int end = Array.FindIndex(lines, 1, line => line.Trim() == "---");
            if (end > 0)
            {
                foreach (string line in lines[1..end])
                {
                    int separator = line.IndexOf(':');
                    if (separator < 0) continue;
                    string key = line[..separator].Trim();
                    // Only the first colon splits, so "description: a: b" gives "a: b".
                    string value = line[(separator + 1)..].Trim().Trim('"', '\'');
                    if (key == "name" && value.Length > 0) name ??= value;
                    else if (key == "description" && value.Length > 0) description ??= value;
                }
                bodyStart = end + 1;
            }
        }
        // Without a description key, the first non-blank body line is used, or an empty string.
        if (description is null)
            description = lines.Skip(bodyStart).Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? string.Empty;
        return (name ?? folderName, description);
    }

    /// <summary>
    /// The enum limits the name argument to the listed skills; the node is serialized and parsed
    /// again to produce a JsonElement.
    /// </summary>
    static JsonElement SkillSchema(IReadOnlyList<Skill> skills)
    {
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["name"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(skills.Select(skill => (JsonNode)JsonValue.Create(skill.Name)!).ToArray())
                }
            },
            ["required"] = new JsonArray("name")
        };
        return JsonElement.Parse(schema.ToJsonString());
    }

    static string WithSkills(string instructions, IReadOnlyList<Skill> skills)
    {
        var text = new StringBuilder("Skills are available. Before a task one of them covers, call load_skill with its name.");
        foreach (var skill in skills) text.Append('\n').Append("- ").Append(skill.Name).Append(": ").Append(skill.Description);
        // The listing follows existing instructions after a blank line.
        return string.IsNullOrEmpty(instructions) ? text.ToString() : $"{instructions}\n\n{text}";
    }

    static async Task<LlmToolOutput> LoadAsync(
        IReadOnlyList<Skill> skills,
        JsonElement arguments,
        CancellationToken cancellationToken)
    {
        string name = arguments.GetProperty("name").GetString()!;
        var skill = skills.First(item => item.Name == name);
        try
        {
            // The file is read again at call time, so edits made after the session starts are
            // returned.
            string text = await File.ReadAllTextAsync(
                    Path.Combine(skill.Folder, SkillFile), cancellationToken);
            // Trailing newlines are trimmed so exactly one newline precedes the folder line.
            return LlmToolOutput.FromText(text.TrimEnd('\n') + "\nSkill folder: " + skill.Folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read failures come back as error output instead of an exception.
            return LlmToolOutput.FromText(
                "Skill '" + name + "' could not be read: " + exception.Message, isError: true);
        }
    }

    sealed record Skill(string Name, string Description, string Folder);
}

internal sealed record AgentOpeningContext(
    string Text,
    IReadOnlyList<LlmAttachment> Attachments,
    string Notice)
{
    public const string Header = "CONVERSATION SO FAR";

    /// <summary>
    /// Returns null when there is no context or it has no entries.
    /// </summary>
    public static AgentOpeningContext? For(
        LlmAgentSessionOptions options,
        bool carriesAttachments)
    {
        var (context, omitted) = Validate(options);
        return context is null ? null : From(context, omitted, carriesAttachments);
    }

    internal static (LlmAgentContext? Context, int Omitted) Validate(
        LlmAgentSessionOptions options,
        bool supportsResources = false) =>
        options.Context is null ? default : ManagedAgentContext.WithoutContinuationState(options.Context, supportsResources);

    internal static AgentOpeningContext? From(
        LlmAgentContext context,
        int omitted,
        bool carriesAttachments,
        Func<string, string>? toolName = null)
    {
        // An empty history produces no opening context and no notice.
        if (context.Entries.Count == 0) return null;
        var text = new StringBuilder();
        text.AppendLine(Header);
        TranscriptText.Append(text, context.Entries.Select(entry => entry.Message), toolName: toolName);
        // Tool result parts that carry payload: any binary, or a resource that has data.
        var abilityOutputs = context.Entries
            .SelectMany(entry => ClientTools.Functions(entry.Message.ToolResults))
            .SelectMany(result => result.Output.Parts)
            .Where(part =>
                part is LlmToolOutputBinary ||
                part is LlmToolOutputResource { Data: not null })
            .ToArray();
        var attachments = context.Entries
            .SelectMany(entry => entry.Message.Attachments)
            .Select(LlmAttachments.RequireBinary)
            .ToList();
        // Only image and audio binaries from tool results become attachments; a missing file name
        // becomes "attachment".
        attachments.AddRange(abilityOutputs
            .OfType<LlmToolOutputBinary>()
            .Where(binary => binary.Kind is LlmBinaryKind.Image or LlmBinaryKind.Audio)
            .Select(binary => new LlmAttachment
            {
                Kind = binary.Kind == LlmBinaryKind.Image ? LlmBinaryKind.Image : LlmBinaryKind.Audio,
                FileName = binary.FileName ?? "attachment", MediaType = binary.MediaType, Data = binary.Data
            }));
        var binaryAttachments = attachments.ToArray();
        // For example, an image, a PDF binary and a resource with data give 3 outputs, of which 2
        // are hidden.
        int hiddenAbilityOutputs = abilityOutputs.Length - abilityOutputs
            .OfType<LlmToolOutputBinary>()
            .Count(binary => binary.Kind is LlmBinaryKind.Image or LlmBinaryKind.Audio);
        // Attachments are validated only when they will be sent.
        if (carriesAttachments) LlmAttachments.Validate(
            binaryAttachments,
            allowImages: true,
            allowAudio: true,
            parameter: "context",
            allowNamedBinary: false);
        var notice = "History was carried as opening context in a new provider conversation; " +
            $"continuation state from {omitted} earlier messages was not carried.";
        // When attachments are not carried, every binary attachment also counts as hidden: 2
        // hidden outputs plus 3 attachments gives 5.
        int hidden = hiddenAbilityOutputs + (carriesAttachments ? 0 : binaryAttachments.Length);
        if (hidden > 0) notice += $" {hidden} history attachments could not be carried.";
        return new(text.ToString(), carriesAttachments ? binaryAttachments : [], notice);
    }
}
