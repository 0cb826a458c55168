namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Says how one piece of a connection is authenticated.</summary>
public enum ConnectionChip
{
    /// <summary>A saved login is present.</summary>
    SignedIn,
    /// <summary>The engine holds its own working sign-in.</summary>
    Ready,
    /// <summary>Every remembered login is refused.</summary>
    SignInAgain,
    /// <summary>The token cannot be read or refreshed for another reason.</summary>
    Unavailable
}
