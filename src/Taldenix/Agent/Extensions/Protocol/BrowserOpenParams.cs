namespace Taldenix.Agent.Extensions.Protocol;

using Taldenix.Agent.Sdk;

/// <summary>Body of a <c>browser.open</c> notification.</summary>
public sealed record BrowserOpenParams(string Address);
