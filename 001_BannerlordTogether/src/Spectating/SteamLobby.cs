namespace Spectating;

/// <summary>
/// One co-op lobby as read from its Steam lobby data. Player and spectator counts are -1 when the
/// host has not published them.
/// </summary>
internal readonly struct SteamLobby
{
    public static readonly SteamLobby Empty = default;

    public SteamLobby(ulong lobbyId, string hostName, string lobbyName, ulong hostSteamId, bool hasServer, bool isJoinable, bool hasPassword, int memberCount, int maxMembers, string passwordSalt, string passwordHash, int playerCount, int playerCapacity, int spectatorCount, int spectatorCapacity, bool acceptsPlayers, bool acceptsSpectators)
    {
        LobbyId = lobbyId;
        HostName = hostName ?? "";
        LobbyName = lobbyName ?? "";
        HostSteamId = hostSteamId;
        HasServer = hasServer;
        IsJoinable = isJoinable;
        HasPassword = hasPassword;
        MemberCount = memberCount;
        MaxMembers = maxMembers;
        PasswordSalt = passwordSalt ?? "";
        PasswordHash = passwordHash ?? "";
        PlayerCount = playerCount;
        PlayerCapacity = playerCapacity;
        SpectatorCount = spectatorCount;
        SpectatorCapacity = spectatorCapacity;
        AcceptsPlayers = acceptsPlayers;
        AcceptsSpectators = acceptsSpectators;
    }

    public ulong LobbyId { get; }
    public string HostName { get; }
    public string LobbyName { get; }
    /// <summary>The host's Steam id, which the relay connection is keyed on.</summary>
    public ulong HostSteamId { get; }
    /// <summary>True when the host published a Steam relay route.</summary>
    public bool HasServer { get; }
    public bool IsJoinable { get; }
    public bool HasPassword { get; }
    public int MemberCount { get; }
    public int MaxMembers { get; }
    public string PasswordSalt { get; }
    public string PasswordHash { get; }
    public int PlayerCount { get; }
    public int PlayerCapacity { get; }
    public int SpectatorCount { get; }
    public int SpectatorCapacity { get; }
    public bool AcceptsPlayers { get; }
    public bool AcceptsSpectators { get; }
    public bool HasSessionData => PlayerCount >= 0 && SpectatorCount >= 0;
    // Other names the callers use for the fields above.
    public string Name => LobbyName;
    public int MaxPlayers => PlayerCapacity;
    public int MaxSpectators => SpectatorCapacity;
    public bool SupportsSteamRelay => HasServer;
}
