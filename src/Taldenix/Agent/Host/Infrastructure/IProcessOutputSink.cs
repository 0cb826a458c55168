using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Bounded byte sink that also owns the completion of its output event stream.</summary>
internal interface IProcessOutputSink : IProcessOutput
{
    CoreProcessKey Key { get; }
    /// <summary>
    /// Bytes are only borrowed for this call; the sink must copy what it keeps.
    /// </summary>
    void Append(BackgroundOutputChannel channel, ReadOnlySpan<byte> bytes);
    /// <summary>
    /// Completes the output stream; a non-null error ends it as faulted.
    /// </summary>
    void EndChannel(Exception? error);
}
