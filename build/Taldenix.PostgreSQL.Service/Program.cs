/*
 * Reads sixteen arguments as eight flag-value pairs, builds a ServiceStart and runs the PostgreSQL
 * backend. A wrong count, another family or unparsable input exits with code 2.
 */
using System.Diagnostics;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.PostgreSQL.Inline;

const int usageError = 2;

if (args.Length != 16)
{
    return usageError;
}

try
{
    // Even positions are flags and odd positions are their values. A repeated flag makes
    // ToDictionary throw ArgumentException, and a missing flag throws KeyNotFoundException; both
    // are caught below.
    var values = Enumerable
        .Range(0, 8)
        .ToDictionary(
            index => args[index * 2],
            index => args[index * 2 + 1],
            StringComparer.Ordinal);

    var start = new ServiceStart(
        Enum.Parse<ServiceFamily>(values["--family"]),
        Guid.Parse(values["--store-id"]),
        values["--layout-id"],
        values["--runtime-path"],
        values["--store-path"],
        values["--package-cache-path"],
        values["--build-digest"],
        Guid.Parse(values["--attempt-id"]));
    // Any other family parses cleanly but still exits with 2.
    return start.Family == ServiceFamily.PostgreSql
        ? await PostgreSqlBackend.RunAsync(start, InlineComposition.Create())
        : usageError;
}
catch (Exception exception) when (
    exception is ArgumentException or
    FormatException or
    KeyNotFoundException)
{
    Trace.TraceError("The PostgreSQL service launch arguments are invalid. {0}",exception);
    return usageError;
}
