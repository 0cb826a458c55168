using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A durable receipt for one attempt to publish a new core data snapshot.</summary>
/// <param name="Id">The operation ID.</param>
/// <param name="RoleId">The core role whose health decides the switch.</param>
/// <param name="From">The plugin that can read the current core data.</param>
/// <param name="To">The plugin expected to publish the new core data.</param>
/// <param name="State">The point recovery must resume from.</param>
/// <param name="Format">The data format identifier.</param>
/// <param name="FormatVersion">The data format version.</param>
/// <param name="Source">The current store manifest used for rollback.</param>
/// <param name="Sha256">The published archive digest.</param>
/// <param name="Length">The published archive length in bytes.</param>
/// <param name="Started">When the attempt began.</param>
/// <param name="Finished">When the attempt finished; null while unfinished.</param>
public sealed record CoreDataOperation(
    Guid Id,
    string RoleId,
    CandidateKey From,
    CandidateKey To,
    CoreDataOperationState State,
    string Format,
    int FormatVersion,
    CoreDataStoreState Source,
    string? Sha256,
    long? Length,
    DateTimeOffset Started,
    DateTimeOffset? Finished);

/// <summary>A pointer change paired with the store it publishes.</summary>
internal sealed record CoreDataSwitch(
    string RoleId,
    CandidateKey From,
    CandidateKey To,
    PublishedCoreDataStore Store);
