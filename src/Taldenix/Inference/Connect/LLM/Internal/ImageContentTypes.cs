/*
 * Decides whether two content-type strings disagree: a missing value never conflicts, an
 * unparsable one (when both are present) always does, and otherwise the media types must match
 * case-insensitively.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Net.Http.Headers;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class ImageContentTypes
{
    internal static bool ContentTypesConflict(string? first, string? second)
    {
        if (first is null || second is null)
        {
            return false;
        }
        if (!MediaTypeHeaderValue.TryParse(first, out var left)
            || !MediaTypeHeaderValue.TryParse(second, out var right))
        {
            return true;
        }
        if (!string.Equals(left.MediaType, right.MediaType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A parameter named on both sides must be equal, while a parameter found on only one side
        // is tolerated, so image/png and image/png; x=1 do not conflict.
        return left.Parameters.Any(parameter => right.Parameters.Any(other =>
            string.Equals(parameter.Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && !parameter.Equals(other)));
    }
}
