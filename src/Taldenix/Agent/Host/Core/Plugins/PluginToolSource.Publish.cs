using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed partial class PluginToolSource
{
    /// <summary>
    /// Publishes one source instance: each discovered tool is checked and bound to this
    /// generation, a tool whose definition is unchanged keeps its record, and the superseded
    /// instance's other tools are revoked before the refreshed source goes out.
    /// </summary>
    private void Publish(ToolSourceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot.Tools);
        if (!Enum.IsDefined(snapshot.State))
            throw new ArgumentException("Unknown tool-source state.", nameof(snapshot));
        var bridged = snapshot.Tools.Select(Bridge).ToArray();
        if (bridged.Select(tool => tool.Definition.Id).Distinct(StringComparer.Ordinal).Count() != bridged.Length)
            throw new ArgumentException("A source instance lists each tool once.", nameof(snapshot));
        using (this.publication.BeginMutation())
        {
            this.CheckActive();
            var prior = this.instances.GetValueOrDefault(snapshot.SourceKey);
            var tools = ImmutableDictionary.CreateBuilder<string, PublishedPluginTool>(StringComparer.Ordinal);
            foreach (var tool in bridged)
            {
                var id = tool.Definition.Id;
                if (prior is not null && prior.State == snapshot.State && prior.Tools.TryGetValue(id, out var kept)
                    && PluginTools.SameDefinition(kept.Definition, tool.Definition))
                {
                    tools.Add(id, kept);
                    continue;
                }
                var binding = new PluginBinding<IAgentToolHandler>(this.generation, tool.Handler, this.publication,
                    static () => { }, generationOwnsRegistration: false);
                tools.Add(id, new PublishedPluginTool(
                    new PluginToolIdentity(this.generation.PluginId, this.declaration.Id, snapshot.SourceKey, id),
                    this.generation, tool.Definition, binding, available: true, this.schemas));
            }
            var next = new PublishedPluginToolInstance(snapshot.SourceKey, snapshot.Scope, snapshot.State,
                snapshot.Diagnostic, ++this.revision, tools.ToImmutable(), snapshot.ReachesSessionWorkers,
                snapshot.Direct, [.. snapshot.Actions], snapshot.DisplayName)
            {
                ControlKey = snapshot.ControlKey,
                Status = snapshot.Status,
            };
            if (prior is not null) RevokeSuperseded(prior, next);
            this.instances = this.instances.SetItem(snapshot.SourceKey, next);
            this.publication.RefreshToolSource(this.Snapshot());
        }
    }
}
