namespace Taldenix.Search.Contracts.Sessions;

/// <summary>How a row changed.</summary>
public enum RowChangeKind
{
    /// <summary>The row was added.</summary>
    Insert,

    /// <summary>The row was changed.</summary>
    Update,

    /// <summary>The row was removed.</summary>
    Delete,
}
