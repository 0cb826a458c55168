namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>One text entry's effective design - the face's full stack, its size, and whether the face came from the user's <b>Everywhere</b> role (<see cref="FromEverywhere"/>).</summary>
internal sealed record ResolvedTextEntry(string Stack, double Size, bool FromEverywhere);
