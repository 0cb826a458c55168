namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// The standard categories, numbered as the transport reserves them so
/// a call failing in the transport itself names the same as one the
/// service names.
/// </summary>
public enum SessionErrorKind
{
    /// <summary>
    /// These values are fixed by the transport; renumbering would make transport and service
    /// failures name different categories.
    /// </summary>
    NotFound = 0,
    Concurrency = 1,
    InvalidOperation = 2,
    InvalidArgument = 3,
    InvalidData = 4,
}
