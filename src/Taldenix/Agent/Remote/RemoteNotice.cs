namespace Taldenix.Agent.Remote;

/// <summary>
/// A host notice passed on to a watching client ("notice"): its title, message and level name
/// (a ToastLevel name; the receiver reads an unknown one as Info).
/// </summary>
public sealed record RemoteNotice(string Title, string Message, string Level);
