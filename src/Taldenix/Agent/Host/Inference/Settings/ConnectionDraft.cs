using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>One open settings draft of a sheet, for a provider connection or for a model on this
/// computer: the settings and manager its editor works on, and the name (and, for a connection, the
/// worker limit) the sheet edits beside them. Disposing it releases the settings session.</summary>
public sealed class ConnectionDraft : IAsyncDisposable
{
    private readonly IAsyncDisposable owner;

    private ConnectionDraft(IAsyncDisposable owner, InferenceSettings settings, IInferenceSettingsManager manager,
        InferenceSetupDefinition definition, ConnectionName name, ProviderSettings? connection, EngineSettings? engine)
    {
        this.owner = owner;
        Settings = settings;
        Manager = manager;
        Definition = definition;
        Name = name;
        Connection = connection;
        Engine = engine;
    }

    public static ConnectionDraft Of(ProviderSettings connection) => new(connection, connection.Settings, connection.Manager,
        connection.Provider.SetupDefinition, connection.Name, connection, null);

    public static ConnectionDraft Of(EngineSettings engine) => new(engine, engine.Settings, engine.Manager,
        engine.Kind, engine.Name, null, engine);

    public InferenceSettings Settings { get; }
    public IInferenceSettingsManager Manager { get; }
    public InferenceSetupDefinition Definition { get; }
    public ConnectionName Name { get; }
    /// <summary>The provider connection's settings; null for a model on this computer.</summary>
    public ProviderSettings? Connection { get; }
    /// <summary>The engine's settings; null for a provider connection.</summary>
    public EngineSettings? Engine { get; }

    /// <summary>Whether a field the sheet keeps beside the editor stops a save: a blank name, or a
    /// worker limit that is not a positive whole number.</summary>
    public bool HostFieldsInvalid => string.IsNullOrWhiteSpace(Name.Value) || Connection is { WorkerLimit.Limit: null };

    public ValueTask DisposeAsync() => owner.DisposeAsync();
}

/// <summary>The draft a sheet has open. Opening another releases the one before; a draft that
/// finishes opening after the sheet moved on (another open, Back, or the sheet closed) is released
/// at once and never shown; after <see cref="FinishAsync"/> nothing opens.</summary>
public sealed class DraftSlot
{
    private long generation;
    private bool finished;

    public ConnectionDraft? Current { get; private set; }

    /// <summary>Opens a draft into the slot; null when the slot moved on while it opened.</summary>
    public async Task<ConnectionDraft?> OpenAsync(Func<Task<ConnectionDraft>> open)
    {
        if (finished) return null;
        long mine = ++generation;
        await ReleaseAsync();
        ConnectionDraft draft = await open();
        if (finished || mine != generation)
        {
            await draft.DisposeAsync();
            return null;
        }
        Current = draft;
        return draft;
    }

    /// <summary>Releases the open draft; a later open may fill the slot again.</summary>
    public Task ClearAsync()
    {
        generation++;
        return ReleaseAsync();
    }

    /// <summary>Releases the open draft for good, as the sheet closes.</summary>
    public Task FinishAsync()
    {
        finished = true;
        generation++;
        return ReleaseAsync();
    }

    /// <summary>Whether an exception from opening a draft is one the sheet reports (everything but a
    /// cancellation).</summary>
    public static bool OpenFailure(Exception exception) => exception is not OperationCanceledException;

    private async Task ReleaseAsync()
    {
        ConnectionDraft? draft = Current;
        Current = null;
        if (draft is not null) await draft.DisposeAsync();
    }
}
