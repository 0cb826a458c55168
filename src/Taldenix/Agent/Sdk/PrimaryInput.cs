namespace Taldenix.Agent.Sdk;

/// <summary>Where a container keeps its primary input, in JSON Pointer form.</summary>
/// <param name="Kind">The body media type the pointer refers to.</param>
/// <param name="JsonPointer">The RFC 6901 pointer to the primary input, such as <c>/messages</c>.</param>
public sealed record PrimaryInputDeclaration(PrimaryInputKind Kind, string JsonPointer);

/// <summary>A resolved primary input.</summary>
/// <param name="Kind">The resolved input's body media type.</param>
/// <param name="Value">The resolved input value.</param>
public sealed record PrimaryInput(PrimaryInputKind Kind, string Value);
