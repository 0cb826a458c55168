using System.Threading.Channels;
using Taldenix.BuildTool.Contracts;
using Microsoft.Extensions.Logging.Abstractions;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>
/// One captured piece of build output: the channel it arrived on and its text.
/// </summary>
internal sealed record BuildOutputChunk(string Channel, string Text);
