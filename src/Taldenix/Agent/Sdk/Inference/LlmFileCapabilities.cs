/*
 * Holds one InferenceSupport value for each file operation the active provider may offer (upload,
 * list, get, download, delete, text download, public URLs), plus any JSON keys it does not map.
 * Each value sits in a private readonly field that is set only through an init accessor, so an
 * instance stays fixed after object initialization or a with-expression copy.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Truth table: what file-API surface the active provider serves at all,
/// before any per-file question is asked.
/// </summary>
public sealed record LlmFileCapabilities {
    private readonly InferenceSupport upload;
    private readonly InferenceSupport list;
    private readonly InferenceSupport get;
    private readonly InferenceSupport download;
    private readonly InferenceSupport delete;
    private readonly InferenceSupport textDownload;
    private readonly InferenceSupport publicUrls;
    /// <summary>
    /// System.Text.Json fills this with JSON keys that match no other property. Record equality
    /// compares this dictionary by reference, so two instances deserialized separately are unequal
    /// unless both are null here.
    /// </summary>
    private readonly IReadOnlyDictionary<string, JsonElement>? extensionData;

    public InferenceSupport Upload {
        get => this.upload;
        init => this.upload = value;
    }

    public InferenceSupport List {
        get => this.list;
        init => this.list = value;
    }

    public InferenceSupport Get {
        get => this.get;
        init => this.get = value;
    }

    public InferenceSupport Download {
        get => this.download;
        init => this.download = value;
    }

    public InferenceSupport Delete {
        get => this.delete;
        init => this.delete = value;
    }

    public InferenceSupport TextDownload {
        get => this.textDownload;
        init => this.textDownload = value;
    }

    public InferenceSupport PublicUrls {
        get => this.publicUrls;
        init => this.publicUrls = value;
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
