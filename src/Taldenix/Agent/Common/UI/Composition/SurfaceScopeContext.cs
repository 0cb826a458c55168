using System;

namespace Taldenix.Agent.Common.UI.Composition;

/// <summary>Where a surface sits. Either part may be empty.</summary>
public sealed record SurfaceScopeContext(Guid? ProjectId = null, Guid? SessionId = null);
