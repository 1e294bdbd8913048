/*
 * Immutable value that carries an agent together with its host index, display name, owner player
 * id and battle side.
 */
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle;

public readonly struct SpectatorControlledAgentMarker
{
    private readonly ushort _hostIndex;
    private readonly Agent _agent;
    private readonly string _displayName;
    private readonly byte _ownerPlayerId;
    private readonly BattleSideEnum _teamSide;

    /// <summary>
    /// Three-argument form fills the owner id with byte.MaxValue (255) and the side with
    /// BattleSideEnum.None.
    /// </summary>
    public SpectatorControlledAgentMarker(ushort hostIndex, Agent agent, string displayName)
        : this(hostIndex, agent, displayName, byte.MaxValue, BattleSideEnum.None)
    {
    }

    public SpectatorControlledAgentMarker(
        ushort hostIndex,
        Agent agent,
        string displayName,
        byte ownerPlayerId,
        BattleSideEnum teamSide)
    {
        _hostIndex = hostIndex;
        _agent = agent;
        // A null name is stored as an empty string, so DisplayName is non-null for constructed
        // markers, though default(SpectatorControlledAgentMarker) still holds null.
        _displayName = displayName ?? string.Empty;
        _ownerPlayerId = ownerPlayerId;
        _teamSide = teamSide;
    }

    public ushort HostIndex => _hostIndex;

    public Agent Agent => _agent;

    public string DisplayName => _displayName;

    public byte OwnerPlayerId => _ownerPlayerId;

    public BattleSideEnum TeamSide => _teamSide;
}
