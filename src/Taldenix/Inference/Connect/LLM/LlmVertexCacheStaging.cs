using System.Net.Sockets;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Client-owned Cloud Storage placement for Vertex AI cached-content input data.
/// </summary>
public sealed record LlmVertexCacheStaging
{
    /// <summary>Stages cached-content input data below one or more Cloud Storage directories.</summary>
    /// <param name="Bucket">Target bucket name.</param>
    /// <param name="ObjectPrefix">Target directory prefix; it may be empty.</param>
    public LlmVertexCacheStaging(string Bucket, string ObjectPrefix)
    {
        // Both values pass the same checks as the init accessors, so positional and
        // object-initializer construction accept the same inputs.
        this.Bucket = ValidateBucket(Bucket);
        this.ObjectPrefix = ValidatePrefix(ObjectPrefix);
    }

    /// <summary>Gets the target bucket name.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string Bucket { get; init => field = ValidateBucket(value); }

    /// <summary>Gets the clean relative target directory prefix; it may be empty.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string ObjectPrefix { get; init => field = ValidatePrefix(value); }

    /// <summary>Redacts destination identity from text.</summary>
    public override string ToString() => "LlmVertexCacheStaging { <configuration> }";

    /// <summary>Deconstructs the bucket and prefix.</summary>
    public void Deconstruct(out string Bucket, out string ObjectPrefix)
    {
        Bucket = this.Bucket;
        ObjectPrefix = this.ObjectPrefix;
    }

    private static string ValidateBucket(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Accepts 3 to 222 characters of lowercase letters, digits, '-', '_' and '.', beginning
        // and ending with a letter or digit, with every dot-separated part 1 to 63 characters
        // long; "my.bucket" passes, "My-Bucket" and "a..b" fail.
        if (value.Length is < 3 or > 222
            || !char.IsAsciiLetterOrDigit(value[0])
            || !char.IsAsciiLetterOrDigit(value[^1])
            || value.Any(character => !char.IsAsciiLetterLower(character)
                                       && !char.IsAsciiDigit(character)
                                       && character != '-' && character != '_' && character != '.')
            || value.Split('.').Any(component => component.Length is < 1 or > 63)
            || System.Net.IPAddress.TryParse(value, out _))
        {
            throw new ArgumentException("Use a Cloud Storage bucket name, not a URL or address.", nameof(value));
        }
        return value;
    }

    private static string ValidatePrefix(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // An empty prefix is allowed and places objects at the bucket root.
        if (value.Any(char.IsControl)) throw new ArgumentException("Object prefixes cannot contain controls.", nameof(value));
        if (value.IndexOfAny(['#', '?']) >= 0) throw new ArgumentException("The local unqualified gs:// representation cannot preserve this prefix without ambiguity.", nameof(value));
        return value;
    }
}
