using System.Diagnostics.CodeAnalysis;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The one key a model is known by in pickers and stored drafts: its connection and model id.</summary>
public static class ModelKeys
{
    public static string For(ModelRoute route) => route.ConnectionId + "/" + route.ModelId;
}

/// <summary>
/// A model setting's stored text, <c>connection/model</c> with an optional <c>#level</c> of reasoning
/// effort; the connection id holds no '/' and the model id no '#'.
/// </summary>
public sealed record ModelSettingValue(string ConnectionId, string ModelId, LlmReasoningLevel? Level = null)
{
    /// <summary>The key of the model alone, as <see cref="ModelKeys"/> makes it.</summary>
    public string ModelKey => ConnectionId + "/" + ModelId;

    public static bool TryParse(string? text, [NotNullWhen(true)] out ModelSettingValue? value)
    {
        value = null;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return false;
        var slash = text.IndexOf('/');
        var hash = text.LastIndexOf('#');
        var end = hash > slash ? hash : text.Length;
        if (slash <= 0 || end <= slash + 1) return false;
        value = new ModelSettingValue(text[..slash], text[(slash + 1)..end],
            hash > slash && hash < text.Length - 1 ? LlmReasoningLevel.Parse(text[(hash + 1)..]) : null);
        return true;
    }

    public override string ToString() => Level is { } level ? ModelKey + "#" + level.Value : ModelKey;
}
