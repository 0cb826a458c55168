using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Chromium.Contracts;

/// <summary>Shared message names and serializer settings.</summary>
public static class ChromiumWire
{
    /// <summary>Gate-domain message names.</summary>
    public const string Stopped = "The page stopped. Open an address to start a new page.";

    /// <summary>One strict serializer instance reused by the gate and helper.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true
    };
}

/// <summary>Application-design resource root, never a helper process path.</summary>
/// <param name="Root">Absolute root supplied by the composition root.</param>
public sealed record InitializeChromium(string Root);

/// <summary>Non-secret helper result.</summary>
/// <param name="CefVersion">Chromium Embedded Framework version.</param>
public sealed record ChromiumInitialized(string CefVersion);

/// <summary>Creates one digest-owned browser.</summary>
/// <param name="OwnerId">Mediator-assigned browser owner digest.</param>
/// <param name="Width">Client-area width in device pixels.</param>
/// <param name="Height">Client-area height in device pixels.</param>
/// <param name="Scale">Device scale factor supplied by Windows.</param>
/// <param name="FrameFile">Shared-memory name visible inside the Linux namespace.</param>
public sealed record CreateBrowser(string OwnerId, int Width, int Height, double Scale, string FrameFile);

/// <summary>Successful browser creation response.</summary>
/// <param name="BrowserId">Helper-local capability token.</param>
public sealed record BrowserCreated(Guid BrowserId);

/// <summary>Base type for exact capability-bearing browser commands.</summary>
/// <param name="BrowserId">Browser capability established at create time.</param>
public abstract record BrowserCommand(Guid BrowserId)
{
    /// <summary>Stable gate-domain operation name.</summary>
    [JsonIgnore]
    public abstract string Operation { get; }
}

/// <summary>Closes or invalidates one browser capability.</summary>
/// <param name="BrowserId">Browser to close.</param>
public sealed record CloseBrowser(Guid BrowserId) : BrowserCommand(BrowserId)
{
    /// <summary>
    /// Fixed string identifying the close command; JsonIgnore keeps it out of the serialized body,
    /// so it is never sent over the wire and both sides must agree on it in code.
    /// </summary>
    public override string Operation => "chromium.close";
}

/// <summary>Navigates without providing untyped javascript execution.</summary>
/// <param name="BrowserId">Browser to navigate.</param>
/// <param name="Address">URL or file URL accepted by CEF.</param>
public sealed record NavigateBrowser(Guid BrowserId, string Address) : BrowserCommand(BrowserId)
{
    /// <summary>
    /// Navigate operation name; like every Operation override it is computed from the type rather
    /// than stored, so a deserialized record always reports the name of its concrete type.
    /// </summary>
    public override string Operation => "chromium.navigate";
}

/// <summary>Resizes a browser and retargets its digest-named frame file.</summary>
/// <param name="BrowserId">Browser to resize.</param>
/// <param name="Width">Client-area width in device pixels.</param>
/// <param name="Height">Client-area height in device pixels.</param>
/// <param name="Scale">Device scale factor supplied by Windows.</param>
/// <param name="FrameFile">Shared-memory name visible inside the Linux namespace.</param>
public sealed record ResizeBrowser(
    Guid BrowserId,
    int Width,
    int Height,
    double Scale,
    string FrameFile) : BrowserCommand(BrowserId)
{
    /// <summary>
    /// Resize carries the same size, scale and frame file fields as CreateBrowser, so a resize can
    /// point the browser at a new frame file without recreating it; changing this name breaks any
    /// side that matches on "chromium.resize".
    /// </summary>
    public override string Operation => "chromium.resize";
}
