using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>Parameters for reading a worker record.</summary>
public sealed record WorkerReadArguments(Guid WorkerId);
