namespace Taldenix.Inference.Common.Resources;

/// <summary>Marks a live runtime object (a client, session or handle) that is never portable JSON data.</summary>
public interface IRuntimeResource;
