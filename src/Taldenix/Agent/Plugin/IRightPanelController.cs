namespace Taldenix.Agent.Plugin;

/// <summary>A live handle on a panel one of this plugin's own opens asks for; closing through it is just this disposal, which
/// the awaited registration from <see cref="IRightPanels.OpenAsync"/> already performs.</summary>
public interface IRightPanelController
{
    /// <summary>The titled card's heading, so the panel a long-lived handle is still controlling says what it is showing.</summary>
    Task SetTitleAsync( string title, CancellationToken cancellationToken = default );

    /// <summary>Closes the panel, exactly as disposing the registration its <see cref="IRightPanels.OpenAsync"/> returned does.</summary>
    Task CloseAsync( CancellationToken cancellationToken = default );
}
