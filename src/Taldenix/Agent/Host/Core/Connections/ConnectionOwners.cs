using System;
using System.Globalization;
using System.Linq;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using Serilog;

namespace Taldenix.Agent.Host.Core.Connections
{
    /// <summary>
    /// The owner of the settings scope for one connection whose setup pages are hosted. Disposing it releases the scope and
    /// tolerates a manager that is already gone, which is the one failure that must not take the caller down.
    /// </summary>
    public sealed class ProviderSettings : IAsyncDisposable
    {
        private readonly OwnedLlmSettingsManager owner;

        public ProviderSettings(OwnedLlmSettingsManager owner, LlmSettings settings, LlmProviderDefinition provider, string connectionId, ConnectionName name, ConnectionWorkerLimit workerLimit)
        {
            this.owner = owner;
            // ConnectionId is the one value left unchecked, since a draft has none yet.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Provider = provider ?? throw new ArgumentNullException(nameof(provider));
            ConnectionId = connectionId;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            WorkerLimit = workerLimit;
        }

        public LlmSettingsManager Manager => owner.Manager;

        public LlmSettings Settings { get; }

        public LlmProviderDefinition Provider { get; }

        /// <summary>The connection being configured; null for a draft that has not been created yet.</summary>
        public string ConnectionId { get; }

        /// <summary>The connection's display name, held as its own value from the first frame.</summary>
        public ConnectionName Name { get; }

        /// <summary>How many workers this connection gets, held as its own value from the first frame.</summary>
        public ConnectionWorkerLimit WorkerLimit { get; }

        /// <summary>
        /// Whether signing out applies to the connection: never for engine and connect transports, and for a Google
        /// connection only when it authenticates with a service account.
        /// </summary>
        public bool CanSignOut
        {
            get
            {
                // Transports not listed here fall through to true.
                switch (Provider.Transport)
                {
                    case LlmTransport.SelfHost:
                        // These transports hold no sign-in to remove.
                        return false;
                    case LlmTransport.GoogleVertexAi:
                        // Only the Google service-account choice counts as signable-out; a missing
                        // choice field yields false. SingleOrDefault throws if two fields share the
                        // id.
                        return Settings.Steps.SelectMany(step => step.Sections).SelectMany(section => section.Fields).OfType<SetupChoiceField>().SingleOrDefault(choice => choice.Description.Id == "google-authentication")?.Value == "ServiceAccount";
                }

                return true;
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The manager may already be gone; the failure is logged, not rethrown, so
                // disposal of the caller carries on.
                await owner.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.ForContext<ProviderSettings>().Error(ex, "Releasing the settings scope of connection {ConnectionId} ({ProviderId}) failed", ConnectionId, Provider.Id);
            }
        }
    }

    /// <summary>A connection's display name, held as its own value from the first frame.</summary>
    public sealed class ConnectionName
    {
        public ConnectionName(string value) => Value = value;

        public string Value { get; set; }
    }

    /// <summary>A connection's worker limit, held as its own value from the first frame.</summary>
    public sealed class ConnectionWorkerLimit
    {
        /// <summary>
        /// The limit is stored as invariant text so an edit in progress can hold a value that is
        /// not yet a number.
        /// </summary>
        public ConnectionWorkerLimit(int value) => Value = value.ToString(CultureInfo.InvariantCulture);

        public string Value { get; set; }

        /// <summary>The limit the connection is saved with; null when it is not a whole number of workers.</summary>
        public int? Limit => int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int limit) && limit > 0 ? limit : null;
    }
}
