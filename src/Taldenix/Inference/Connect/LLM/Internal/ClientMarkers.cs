namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// A client whose engine keeps its own continuation state: requests reach it with their state
/// unchanged, and Connect strips nothing.
/// </summary>
internal interface IEngineOwnedContinuation;

/// <summary>A client that never reads the stored credential, so Connect does not refresh it.</summary>
internal interface IIgnoresStoredCredential;
