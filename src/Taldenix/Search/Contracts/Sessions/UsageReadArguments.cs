using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>Parameters for reading the usage snapshot of one owner.</summary>
public sealed record UsageReadArguments(Guid OwnerId);
