using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>Parameters for reading question queues.</summary>
public sealed record QueueReadArguments(IReadOnlyList<Guid> OwnerIds);
