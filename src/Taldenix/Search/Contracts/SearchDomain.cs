namespace Taldenix.Search.Contracts;

/// <summary>Whether a search covers file renderings or application context.</summary>
public enum SearchDomain
{
    /// <summary>Every matching item across both domains.</summary>
    All,

    /// <summary>Only files.</summary>
    Files,

    /// <summary>Application context: messages and memories.</summary>
    Context,

    // Other names the memory tools and panels use for the same values.
    Content = Context,
    Memory = Context,
    Code = Files,
    File = Files,
    FilesAndCode = Files,
    Sources = Files,
    Conversations = Context,
    Records = Context,
    Indexed = Context,
}
