namespace Taldenix.Search.Contracts;

/// <summary>The severity of one operation log line.</summary>
public enum SearchLogLevel
{
    /// <summary>Detail useful only while diagnosing a problem.</summary>
    Debug,

    /// <summary>Expected operational information.</summary>
    Information,

    /// <summary>An unexpected condition that did not end the operation.</summary>
    Warning,

    /// <summary>A failure.</summary>
    Error,
}
