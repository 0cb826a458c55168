using System.Text.Json;
using Taldenix.Inference.Common.Connections;
using Taldenix.Inference.Common.Runtime;
using Taldenix.Inference.Common.Workspaces;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Base type for a part that has been sent; SentText carries plain text.
/// </summary>
internal abstract record SentToolPart;
internal sealed record SentText(string Text) : SentToolPart;
