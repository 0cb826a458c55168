/*
 * Declares a numbered line sink, plus enums for line-ending styles and text encodings with or
 * without a byte-order mark.
 */
namespace Taldenix.Agent.Host.AgenticTools.Common;

public interface ILineSink
{
    int Wanted(long number);

    bool Line(long number, string text, long length);
}

public enum LineEndingStyle
{
    Lf,
    CrLf,
    Cr,
}

public enum TextEncodingKind
{
    Utf8,
    Utf8Bom,
    Utf16LeBom,
    Utf16BeBom,
}
