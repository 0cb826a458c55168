/*
 * Finds a model's catalog entry by exact id match; a null id, a null catalog or an unmatched id
 * gives null.
 */
using System.Linq;

using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal interface ILlmCatalogCapabilities
{
    public static JsonElement? EntryFor(LlmConnection connection, string modelId) =>
        modelId is null ? null
            : connection.Catalog?.FirstOrDefault(
                model => model.Id == modelId)?.CatalogEntry;
}
