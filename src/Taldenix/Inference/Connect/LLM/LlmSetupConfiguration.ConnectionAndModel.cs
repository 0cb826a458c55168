namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// Connection plus model id — what the Inference Hub owns.
    /// </summary>
    /// <param name="Connection">The underlying connection-level configuration. Owned by the Hub, not the plugin.</param>
    /// <param name="ModelId">
    /// The model id string. For providers with a free-form model name (OpenAI-style `model` parameter)
    /// this is whatever the user entered. For providers with a fixed model set, this is the value the
    /// catalogue returned (e.g. a specific Ollama tag). The plugin is expected to enrich the value
    /// into whatever its transports require (e.g. appending a `models/` prefix for Gemini).
    /// </param>
    public sealed record LlmSetupConfiguration(LlmConnection Connection, string ModelId);
}
