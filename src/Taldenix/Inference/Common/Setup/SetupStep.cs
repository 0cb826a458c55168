/*
 * Describes one setup step: its id, title, instructions and sections, plus optional completion,
 * troubleshooting and per-operating-system texts. PlatformInstructions picks the text for the
 * running operating system. The Has flags report whether a text is present, treating null, empty
 * or whitespace as absent.
 */
namespace Taldenix.Inference.Common.Setup;

public sealed record SetupStep
{
    private readonly IReadOnlyList<string> _actionIds = [];

    public SetupStep(
        string Id,
        string Title,
        string Instructions,
        IReadOnlyList<SetupSection> Sections)
    {
        this.Id = Id;
        this.Title = Title;
        this.Instructions = Instructions;
        this.Sections = Sections;
    }

    /// <summary>
    /// Gives every string and list a non-null empty default, so an object initializer or
    /// deserializer can fill in only the members it has.
    /// </summary>
    public SetupStep()
        : this(string.Empty, string.Empty, string.Empty, [])
    {
    }

    public string Id { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Instructions { get; init; } = string.Empty;

    public IReadOnlyList<SetupSection> Sections { get; init; } = [];

    public string CompletionRequirement { get; init; } = string.Empty;

    public string Troubleshooting { get; init; } = string.Empty;

    public string WindowsInstructions { get; init; } = string.Empty;

    public string MacOsInstructions { get; init; } = string.Empty;

    public string LinuxInstructions { get; init; } = string.Empty;

    /// <summary>
    /// Checks Windows, then macOS, then Linux. On any other operating system it yields an empty
    /// string, so HasPlatformInstructions is false.
    /// </summary>
    public string PlatformInstructions => OperatingSystem.IsWindows()
        ? WindowsInstructions
        : OperatingSystem.IsMacOS()
            ? MacOsInstructions
            : OperatingSystem.IsLinux()
                ? LinuxInstructions
                : string.Empty;

    public bool HasPlatformInstructions =>
        !string.IsNullOrWhiteSpace(PlatformInstructions);

    public bool HasCompletionRequirement =>
        !string.IsNullOrWhiteSpace(CompletionRequirement);

    public bool HasTroubleshooting =>
        !string.IsNullOrWhiteSpace(Troubleshooting);

    /// <summary>
    /// Starts as an empty list and can be set only through init. It is neither a constructor
    /// parameter nor part of Deconstruct.
    /// </summary>
    public IReadOnlyList<string> ActionIds
    {
        get => _actionIds;
        init => _actionIds = value;
    }

    public void Deconstruct(
        out string Id,
        out string Title,
        out string Instructions,
        out IReadOnlyList<SetupSection> Sections)
    {
        Id = this.Id;
        Title = this.Title;
        Instructions = this.Instructions;
        Sections = this.Sections;
    }
}
