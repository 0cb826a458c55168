namespace Taldenix.Search.Contracts;

/// <summary>The indexed kind of evidence matched by a search result.</summary>
public enum MatchKind
{
    /// <summary>Matching body text.</summary>
    Text,

    /// <summary>Text recognized inside captured media.</summary>
    OcrText,

    /// <summary>Audio or spoken transcript text.</summary>
    Transcript,

    /// <summary>Visual similarity for media or images.</summary>
    Visual,

    /// <summary>A name match without item text evidence.</summary>
    Name,

    // Names the search service uses for the same kinds.
    VisibleWords = Text,
    Ocr = OcrText,
    TranscribedWords = Transcript,
    Image = Visual,
    Metadata = Name,
}
