namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmToken
{
    public LlmToken(int id, string text)
    {
        // -1 is accepted as the marker for an unavailable ID, so only values below it, such as -2,
        // are rejected.
        if (id < -1)
        {
            throw new ArgumentOutOfRangeException(nameof(id), id,
                "A token ID is opaque or unavailable and must be -1 or greater.");
        }

        // The text is checked only for null; an empty string passes, because zero-width tokens
        // report it.
        ArgumentNullException.ThrowIfNull(text);
        Id = id;
        Text = text;
    }

    /// <summary>
    /// Provider token identifier. Zero is an opaque valid ID; -1 marks unavailable IDs from providers that expose text only.
    /// </summary>
    public int Id { get; }
    /// <summary>
    /// Provider token text. Empty strings are valid for providers that report zero-width tokens.
    /// </summary>
    public string Text { get; }
}
