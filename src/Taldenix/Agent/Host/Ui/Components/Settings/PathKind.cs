namespace Taldenix.Agent.Host.Ui.Components.Settings;
/// <summary>Kinds of filesystem target.</summary>
public enum PathKind { Folder, File }
