namespace Taldenix.Agent.Remote;

/// <summary>The choices a project picks among.</summary>
/// <param name="Icons">The icons projects offer and their artwork.</param>
/// <param name="Models">The models a project may default to.</param>
public sealed record RemoteProjectOptions(System.Collections.Generic.IReadOnlyList<RemoteProjectIcon> Icons,
    System.Collections.Generic.IReadOnlyList<RemoteModelOption> Models);

/// <summary>One icon a project may claim, with its artwork.</summary>
/// <param name="Name">The name to send with a project.</param>
/// <param name="ViewBox">The artwork's square in the vector coordinate space, such as 0 0 24 24.</param>
/// <param name="Svg">The artwork's shapes.</param>
public sealed record RemoteProjectIcon(string Name, string ViewBox, string Svg);

/// <summary>One model a project may default to.</summary>
/// <param name="Route">The model route to send.</param>
/// <param name="Label">The text shown for the model.</param>
public sealed record RemoteModelOption(RemoteModelRoute Route, string Label);
