/*
 * Internal enum of model catalog families; Chat is the only member, so the enum's default value is
 * Chat.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

internal enum ModelCatalogFamily
{
    Chat
}
