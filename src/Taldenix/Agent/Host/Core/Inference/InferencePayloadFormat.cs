namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>Opaque payload format declared by an inference plugin engine.</summary>
public sealed record InferencePayloadFormat(string Kind, int Version);
