using System.Text.Json;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Providers;
using Xunit;

namespace Taldenix.Tests.Inference;

/// <summary>The Claude CLI's own model catalog, as its initialize reply projects it into provider models.</summary>
public sealed class ClaudeCliCatalogTests
{
    [Fact]
    public void TheCatalogKeepsItsOrderTakesDiscoveredLimitsAndRefusesAMalformedEntry()
    {
        var reply = JsonDocument.Parse("""
            {"models":[
              {"value":"default","displayName":"Default","resolvedModel":"claude-sonnet-4-5-20250929"},
              {"value":"claude-haiku-4-5","displayName":"Haiku"}]}
            """).RootElement;
        LlmModel[] discovered = [new("claude-sonnet-4-5-20250929", "Sonnet", null) { MaxContextTokens = 500_000 }, new("claude-extra", "Extra", null)];

        var models = ClaudeCliModelCatalog.Project(reply, discovered);

        Assert.Equal(["default", "claude-haiku-4-5", "claude-sonnet-4-5-20250929", "claude-extra"], models.Select(model => model.Id));
        // The alias takes the limits discovered for the model it resolves to, and the known output limit where none was discovered.
        Assert.Equal(500_000, models[0].MaxContextTokens);
        Assert.Equal(64_000, models[0].MaxOutputTokens);
        Assert.Equal(200_000, models[1].MaxContextTokens);

        var malformed = JsonDocument.Parse("""{"models":[{"value":"x","displayName":"X"},{"value":""}]}""").RootElement;
        var refusal = Assert.Throws<LlmProviderException>(() => ClaudeCliModelCatalog.Project(malformed));
        Assert.Equal("claude_cli_model_initialization_failed", refusal.ProviderCode);
    }
}
