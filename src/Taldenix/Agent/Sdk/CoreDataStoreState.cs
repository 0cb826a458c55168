/*
 * Record identifying a store state by its location and revision string.
 */
namespace Taldenix.Agent.Sdk;

public sealed record CoreDataStoreState(
    string Location,
    string Revision);
