using System.Collections.Generic;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// The result of discovering the build targets beneath a plugin source root.
/// </summary>
/// <param name="Targets">The build targets found.</param>
/// <param name="Skipped">Whether the listing was skipped.</param>
internal sealed record TargetListing(IReadOnlyList<BuildTarget> Targets, bool Skipped);
