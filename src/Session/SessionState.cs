namespace GClient.Session;

/// <summary>Where a <see cref="ClientSession"/> stands between sign-in and the servers it joins.</summary>
public enum SessionState
{
    SignedOut,
    /// <summary>Connecting to the Login Server, on sign-in or on a return from a game server.</summary>
    ConnectingLogin,
    /// <summary>The Login Server could not be reached; the player may retry.</summary>
    LoginUnavailable,
    OnLogin,
    /// <summary>Connecting to a game server.</summary>
    Switching,
    OnGame,
}
