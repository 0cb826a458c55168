using System.Collections.Generic;

namespace Taldenix.Inference.Common.Setup;

/// <summary>Logical group of fields in a step model.</summary>
/// <param name="Id">Stable section id.</param>
/// <param name="Title">Section heading.</param>
/// <param name="Fields">Fields in this section.</param>
/// <param name="IsAdvanced">Whether UIs should initially collapse advanced sections.</param>
public sealed record SetupSection(
    string Id,
    string Title,
    IReadOnlyList<SetupField> Fields,
    bool IsAdvanced = false);
