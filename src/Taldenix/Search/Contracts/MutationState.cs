namespace Taldenix.Search.Contracts;

/// <summary>How a settings mutation's request ended.</summary>
public enum MutationState
{
    /// <summary>Every step of the request applied.</summary>
    Committed,

    /// <summary>Nothing of the request applied.</summary>
    NotCommitted,
    Applied = Committed,
}
