using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core;

/// <summary>Read-only access to the shared application-start ledger and log directory.</summary>
public interface IApplicationRunRecords
{
    /// <summary>The platform log directory; empty where file logging is unavailable.</summary>
    string LogDirectory { get; }

    /// <summary>Reads the ledger.</summary>
    ApplicationRunsDiagnostic Read();

    /// <summary>Reads crash-report filenames without opening or modifying any report.</summary>
    CrashReportList ReadCrashReports();

    /// <summary>Reads one bounded slice of one crash report by exact listed filename.</summary>
    CrashReportPage ReadCrashReport(string path, int maxBytes, string cursor);
}
