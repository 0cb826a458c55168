/*
 * Describes one hit from a hosted document search: file id, file name, optional score, matched
 * text and any unmapped JSON keys. The primary-constructor parameters only seed private fields,
 * and the same-named properties declared below take the place of the ones a positional record
 * would generate.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record LlmHostedDocumentMatch(
    string FileId,
    string FileName,
    double? Score,
    string Text
) {
    private readonly string fileName = FileName;
    private readonly double? score = Score;
    private readonly string text = Text;
    /// <summary>
    /// Only FileId carries JsonRequired, so deserialization fails when its key is absent, while
    /// missing name, score or text just stay null.
    /// </summary>
    private readonly string fileId = FileId;
    private readonly IReadOnlyDictionary<string, JsonElement>? extensionData;

    public string @FileName {
        get => this.fileName;
        init => this.fileName = value;
    }

    public double? @Score {
        get => this.score;
        init => this.score = value;
    }

    public string @Text {
        get => this.text;
        init => this.text = value;
    }

    /// <summary>
    /// A matching file.
    /// </summary>
    [JsonRequired]
    public string @FileId {
        get => this.fileId;
        init => this.fileId = value;
    }

    /// <summary>
    /// Extension data: keys this heresy version does not define.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData {
        get => this.extensionData;
        init => this.extensionData = value;
    }
}
