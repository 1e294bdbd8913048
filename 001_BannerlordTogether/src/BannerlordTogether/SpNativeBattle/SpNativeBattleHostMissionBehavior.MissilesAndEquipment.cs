/*
 * On the host of a co-op battle, this code copies missile launches, wield changes and weapon-slot
 * removals out to connected peers. It also replays missiles that remote players report, and it
 * manages the name labels and recovery of agents that spectators control. Host-native shots leave
 * through OnAgentShootMissile. Remote shots enter through HandleClientMissileSpawn, which resolves
 * the shooter and weapon, spawns the missile locally, then relays it either to every peer or only
 * to spectators. Per-agent dictionaries remember the last wield slots sent and which slots were
 * filled, so only changes are broadcast. Spectator control state is kept per peer id: equipment
 * and combat packets refresh it and its label, and disconnected or silent entries are removed and
 * their body is retired with a down packet.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether.Network;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
/// <summary>
/// Missile, wield, and equipment-removal replication plus spectator-control
/// label and recovery handling.
/// </summary>
public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
{
    /// <summary>
    /// Turns a host agent index into log text, with ushort.MaxValue standing for no agent: 42 gives
    /// "42", 65535 gives "none".
    /// </summary>
    private static string FormatNullableHostIndex(ushort hostIndex)
    {
        if (hostIndex != ushort.MaxValue)
        {
            return hostIndex.ToString();
        }

        return "none";
    }

    /// <summary>
    /// Runs for each native missile launch in the mission and sends that shot to peers so they can
    /// spawn a matching missile.
    /// </summary>
    public override void OnAgentShootMissile(
        Agent shooterAgent,
        EquipmentIndex weaponIndex,
        Vec3 position,
        Vec3 velocity,
        Mat3 orientation,
        bool hasRigidBody,
        int forcedMissileIndex)
    {
        // The base hook runs first, so the filters below never stop default mission logic.
        base.OnAgentShootMissile(
            shooterAgent,
            weaponIndex,
            position,
            velocity,
            orientation,
            hasRigidBody,
            forcedMissileIndex);

        // Only the host, inside a running battle of this mode, with a live server and a shooter
        // that has a character, broadcasts anything.
        if (!CoopSession.IsHost ||
            !CoopSession.InSpNativeBattle ||
            CoopSession.Server == null ||
            shooterAgent == null ||
            shooterAgent.Character == null)
        {
            return;
        }

        // Shots by the agent the client proxy drives are not broadcast here. Their time is stored
        // so that HandleClientMissileSpawn can skip replaying the client's own report of the same
        // shot inside ClientProxyNativeMissileDuplicateSuppressSeconds.
        if (_clientControlledAgent != null && ReferenceEquals(shooterAgent, _clientControlledAgent))
        {
            _lastClientProxyNativeMissileTime = Mission.Current?.CurrentTime ?? 0.0f;
            return;
        }

        try
        {
            MBReadOnlyList<Mission.Missile> missiles = Mission.MissilesList;
            if (missiles == null || missiles.Count == 0)
            {
                return;
            }

            // The last entry of the mission's missile list is taken as the missile this shot just
            // added. This relies on new missiles being appended at the end. A negative index means
            // no usable missile and ends the call.
            int missileIndex = missiles[missiles.Count - 1].Index;
            if (missileIndex < 0)
            {
                return;
            }

            // The damage bonus is computed on the host and carried in the packet, so receivers
            // start from the host's value.
            float missileDamageBonus = MissileSpawnHelper.GetRangedThrustBonus(
                shooterAgent,
                weaponIndex);
            // Negative agent indices are clamped to 0 before the ushort cast (-1 becomes 0). The
            // orientation goes out as its three basis vectors s, f, u, and host shots are always
            // flagged as non-primary.
            BattleMissileSpawnPacket packet = new BattleMissileSpawnPacket
            {
                MissileIndex = missileIndex,
                ShooterAgentIndex = (ushort)Math.Max(0, shooterAgent.Index),
                WeaponIndex = (byte)weaponIndex,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                VelocityX = velocity.x,
                VelocityY = velocity.y,
                VelocityZ = velocity.z,
                OrientationSx = orientation.s.x,
                OrientationSy = orientation.s.y,
                OrientationSz = orientation.s.z,
                OrientationFx = orientation.f.x,
                OrientationFy = orientation.f.y,
                OrientationFz = orientation.f.z,
                OrientationUx = orientation.u.x,
                OrientationUy = orientation.u.y,
                OrientationUz = orientation.u.z,
                HasRigidBody = hasRigidBody,
                IsPrimaryWeaponShot = false,
                DamageBonus = missileDamageBonus,
            };

            byte[] packetBytes = PacketSerializer.SerializeSpNativeBattleMissileSpawn(packet);
            CoopSession.Server.BroadcastRawReliable(packetBytes);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so the mission callback never throws into the
            // engine.
            DiagnosticLog2.Print("[HOST SPNATIVE] OnAgentShootMissile broadcast failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Replays a missile that a remote player reports, on the host's own simulation, then passes it
    /// on. peerId is -1 when the caller does not supply it.
    /// </summary>
    public void HandleClientMissileSpawn(BattleMissileSpawnPacket packet, int peerId = -1)
    {
        if (!CoopSession.IsHost ||
            !CoopSession.InSpNativeBattle)
        {
            return;
        }

        Mission mission = Mission.Current;
        if (mission == null)
        {
            return;
        }

        // When usesNativeProxyAgent comes back true, the shot is treated and logged as a
        // spectator-player shot; otherwise it is a client-player shot.
        if (!TryResolveRemoteControlAgent(
                packet.ShooterAgentIndex,
                "missile-shooter",
                peerId,
                out Agent shooterAgent,
                out bool usesNativeProxyAgent,
                out SpectatorControlState spectatorState))
        {
            DiagnosticLog2.Print(
                $"[HOST SPNATIVE MISSILE] reject remote missile: packetShooter={packet.ShooterAgentIndex} " +
                $"missileIdx={packet.MissileIndex} reason=no-valid-shooter");
            return;
        }

        float now = mission.CurrentTime;
        // For a client-player shot, if the proxy agent fired natively within the suppression
        // window, the missile already exists on the host, and spawning it again would double it.
        // The packet is then only relayed to spectators. Example: proxy fire at 10.00 and packet
        // at 10.05 is skipped if the window is 0.1.
        if (!usesNativeProxyAgent &&
            now - _lastClientProxyNativeMissileTime <= ClientProxyNativeMissileDuplicateSuppressSeconds)
        {
            RelayClientMissileSpawnToSpectators(packet);

            // The replay log counter is shared with the success path below, and it prints the
            // first 20 events, then every 60th (60, 120, ...).
            _clientMissileReplayLogCount++;
            if (_clientMissileReplayLogCount <= 20 ||
                _clientMissileReplayLogCount % 60 == 0)
            {
                DiagnosticLog2.Print(
                    "[HOST SPNATIVE MISSILE] skipped client missile replay; native proxy fire already visible " +
                    $"hostIdx={packet.ShooterAgentIndex} missileIdx={packet.MissileIndex}");
            }

            return;
        }

        // stage records the last step reached, so the catch block can report where a replay
        // failed.
        string stage = "init";
        try
        {
            EquipmentIndex weaponEquipmentIndex = (EquipmentIndex)packet.WeaponIndex;
            // Only the weapon slots from WeaponItemBeginSlot to Weapon4 are accepted. Any other
            // byte is rejected before it is used to index the shooter's equipment.
            if (weaponEquipmentIndex < EquipmentIndex.WeaponItemBeginSlot ||
                weaponEquipmentIndex > EquipmentIndex.Weapon4)
            {
                DiagnosticLog2.Print(
                    $"[HOST SPNATIVE MISSILE] reject: bad weaponIdx={packet.WeaponIndex} for client hostIdx={packet.ShooterAgentIndex}");
                return;
            }

            stage = "resolve weapon";
            if (!TryResolveMissileReplayWeapon(
                    shooterAgent,
                    weaponEquipmentIndex,
                    out MissionWeapon missileWeapon,
                    out string missileWeaponReason))
            {
                DiagnosticLog2.Print(
                    $"[HOST SPNATIVE MISSILE] reject: no replay weapon for client hostIdx={packet.ShooterAgentIndex} " +
                    $"weaponIdx={packet.WeaponIndex} reason={missileWeaponReason}");
                return;
            }

            // A packet bonus of zero or less is replaced with the host's own ranged thrust bonus
            // for that shooter and slot.
            float damageBonus = packet.DamageBonus;
            if (damageBonus <= 0.0f)
            {
                damageBonus = MissileSpawnHelper.GetRangedThrustBonus(
                    shooterAgent,
                    weaponEquipmentIndex);
            }

            stage = "compose vectors";
            Vec3 position = new Vec3(packet.PositionX, packet.PositionY, packet.PositionZ);
            Vec3 velocity = new Vec3(packet.VelocityX, packet.VelocityY, packet.VelocityZ);
            // Normalize makes velocity a unit direction and returns its former length, which is
            // used as speed. For example, (3,4,0) becomes (0.6,0.8,0) with speed 5. Speeds of 0.01
            // or less are rejected.
            float speed = velocity.Normalize();
            if (speed <= 0.01f)
            {
                DiagnosticLog2.Print(
                    $"[HOST SPNATIVE MISSILE] reject: near-zero speed for client hostIdx={packet.ShooterAgentIndex} " +
                    $"missileIdx={packet.MissileIndex}");
                return;
            }

            // The orientation is rebuilt from the same s, f, u vectors in the same order that
            // OnAgentShootMissile writes them.
            Mat3 orientation = new Mat3
            {
                s = new Vec3(packet.OrientationSx, packet.OrientationSy, packet.OrientationSz),
                f = new Vec3(packet.OrientationFx, packet.OrientationFy, packet.OrientationFz),
                u = new Vec3(packet.OrientationUx, packet.OrientationUy, packet.OrientationUz),
            };

            stage = "AddMissileWithDamageBonus";
            int replayedMissileIndex;
            string damageBonusReplayFailure;
            // The first attempt keeps the damage bonus, and speed is passed for both speed
            // arguments. If it fails, AddCustomMissile spawns the missile without any damage-bonus
            // argument, and only the packet's index is then available for the log line.
            if (!MissileSpawnHelper.TryAddMissile(
                    mission,
                    shooterAgent,
                    missileWeapon,
                    position,
                    velocity,
                    orientation,
                    speed,
                    speed,
                    packet.HasRigidBody,
                    packet.IsPrimaryWeaponShot,
                    damageBonus,
                    -1,
                    out replayedMissileIndex,
                    out damageBonusReplayFailure))
            {
                DiagnosticLog2.Print(
                    "[HOST SPNATIVE MISSILE] damage-bonus replay failed; falling back to AddCustomMissile " +
                    $"hostIdx={packet.ShooterAgentIndex} missileIdx={packet.MissileIndex} " +
                    $"reason={damageBonusReplayFailure}");
                mission.AddCustomMissile(
                    shooterAgent,
                    missileWeapon,
                    position,
                    velocity,
                    orientation,
                    speed,
                    speed,
                    packet.HasRigidBody,
                    null,
                    -1);
                replayedMissileIndex = packet.MissileIndex;
            }

            _clientMissileReplayLogCount++;
            if (_clientMissileReplayLogCount <= 20 ||
                _clientMissileReplayLogCount % 60 == 0)
            {
                DiagnosticLog2.Print(
                    "[HOST SPNATIVE MISSILE] replayed " +
                    $"{(usesNativeProxyAgent ? "spectator" : "client")}-player missile " +
                    $"hostIdx={packet.ShooterAgentIndex} packetMissileIdx={packet.MissileIndex} localMissileIdx={replayedMissileIndex} " +
                    $"weaponIdx={packet.WeaponIndex} speed={speed:F2} damageBonus={damageBonus:F2}");
            }

            // Spectator-player shots are rebroadcast reliably to all peers. Client-player shots go
            // to spectators only.
            if (usesNativeProxyAgent)
            {
                CoopSession.Server?.BroadcastRawReliable(
                    PacketSerializer.SerializeSpNativeBattleMissileSpawn(packet));
            }
            else
            {
                RelayClientMissileSpawnToSpectators(packet);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Print(
                $"[HOST SPNATIVE MISSILE] replay failed stage={stage} " +
                $"hostIdx={packet.ShooterAgentIndex} missileIdx={packet.MissileIndex}: " +
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends a missile packet to spectator peers only. A missing server or no spectators makes this
    /// a no-op, because a null HasSpectators compares unequal to true.
    /// </summary>
    private static void RelayClientMissileSpawnToSpectators(
        BattleMissileSpawnPacket packet)
    {
        if (CoopSession.Server?.HasSpectators != true)
        {
            return;
        }

        CoopSession.Server.BroadcastRawReliableToSpectators(
            PacketSerializer.SerializeSpNativeBattleMissileSpawn(packet));
    }

    /// <summary>
    /// Finds the projectile to replay for the weapon in the given slot. It first tries the wielded
    /// item itself when it is a consumable ranged weapon, then the carrier's loaded ammo, then
    /// reloads from a matching ammo slot. reason is set only on the failure paths.
    /// </summary>
    private static bool TryResolveMissileReplayWeapon(
        Agent shooter,
        EquipmentIndex weaponEquipmentIndex,
        out MissionWeapon missileWeapon,
        out string reason)
    {
        missileWeapon = MissionWeapon.Invalid;
        reason = string.Empty;
        MissionWeapon carrier = shooter.Equipment[weaponEquipmentIndex];
        if (carrier.IsEmpty)
        {
            reason = "carrier-empty";
            return false;
        }

        // A consumable ranged item is its own missile, so the carrier is returned as is.
        WeaponComponentData usageItem = carrier.CurrentUsageItem;
        if (usageItem != null &&
            usageItem.IsRangedWeapon &&
            usageItem.IsConsumable)
        {
            missileWeapon = carrier;
            return !missileWeapon.IsEmpty;
        }

        // Otherwise the ammo loaded in the carrier is used if there is any.
        missileWeapon = carrier.AmmoWeapon;
        if (!missileWeapon.IsEmpty)
        {
            return true;
        }

        // With an unloaded carrier, the carrier is reloaded from the first matching ammo slot and
        // its ammo is read back. If the reload leaves it empty or throws, the found ammo stack is
        // used directly.
        if (usageItem != null &&
            TryFindConsumableAmmoSlot(
                shooter,
                usageItem.AmmoClass,
                out EquipmentIndex ammoSlotIndex,
                out MissionWeapon ammoWeapon))
        {
            try
            {
                shooter.Equipment.SetReloadedAmmoOfSlot(
                    weaponEquipmentIndex,
                    ammoSlotIndex,
                    ammoWeapon.Amount);
                MissionWeapon refreshedCarrier = shooter.Equipment[weaponEquipmentIndex];
                missileWeapon = refreshedCarrier.AmmoWeapon;
                if (missileWeapon.IsEmpty)
                {
                    missileWeapon = ammoWeapon;
                }

                return !missileWeapon.IsEmpty;
            }
            catch
            {
                missileWeapon = ammoWeapon;
                return !missileWeapon.IsEmpty;
            }
        }

        reason = "ammo-empty";
        return false;
    }

    /// <summary>
    /// Scans the weapon slots in ascending order and returns the first non-empty consumable stack
    /// with Amount above zero whose WeaponClass equals ammoClass. With arrows in Weapon2 and
    /// Weapon3, Weapon2 is chosen.
    /// </summary>
    private static bool TryFindConsumableAmmoSlot(
        Agent shooter,
        WeaponClass ammoClass,
        out EquipmentIndex ammoSlotIndex,
        out MissionWeapon ammoWeapon)
    {
        ammoSlotIndex = EquipmentIndex.None;
        ammoWeapon = MissionWeapon.Invalid;

        for (int i = (int)EquipmentIndex.WeaponItemBeginSlot; i <= (int)EquipmentIndex.Weapon4; i++)
        {
            MissionWeapon candidate = shooter.Equipment[(EquipmentIndex)i];
            WeaponComponentData candidateItem = candidate.CurrentUsageItem;
            if (!candidate.IsEmpty &&
                candidate.Amount > 0 &&
                candidateItem != null &&
                candidateItem.IsConsumable &&
                candidateItem.WeaponClass == ammoClass)
            {
                ammoSlotIndex = (EquipmentIndex)i;
                ammoWeapon = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Broadcasts wield changes for host-simulated agents, sending a packet only for a hand whose
    /// slot differs from the last one sent. The proxy-controlled agent and the host player are
    /// excluded.
    /// </summary>
    private void OnHostAgentWieldedItemChange(ushort hostIndex, Agent agent)
    {
        if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle || CoopSession.Server == null
            || agent == null || !agent.IsActive())
        {
            return;
        }

        // Skip the proxy-controlled agent.
        if (_clientControlledAgent != null && ReferenceEquals(agent, _clientControlledAgent))
        {
            return;
        }

        // Skip the host player.
        if (Mission?.MainAgent != null && ReferenceEquals(agent, Mission.MainAgent))
        {
            return;
        }

        try
        {
            // The dictionaries are keyed by the agent's own index clamped to 0, while packets
            // carry the caller's hostIndex.
            ushort agentKey = (ushort)Math.Max(0, agent.Index);
            EquipmentIndex primaryIdx = agent.GetPrimaryWieldedItemIndex();
            EquipmentIndex offhandIdx = agent.GetOffhandWieldedItemIndex();

            // On the wire, 255 means that hand holds nothing.
            byte primaryByte = primaryIdx == EquipmentIndex.None ? (byte)255 : (byte)primaryIdx;
            byte offhandByte = offhandIdx == EquipmentIndex.None ? (byte)255 : (byte)offhandIdx;

            // The default of 254 never matches 255 or a real slot, so the first call for an agent
            // always broadcasts both hands, even empty ones: 254 against 255 counts as a change.
            byte lastPrimary = _lastBroadcastPrimarySlot.TryGetValue(agentKey, out byte lp) ? lp : (byte)254;
            byte lastOffhand = _lastBroadcastOffhandSlot.TryGetValue(agentKey, out byte lo) ? lo : (byte)254;

            bool primaryChanged = lastPrimary != primaryByte;
            bool offhandChanged = lastOffhand != offhandByte;

            if (!primaryChanged && !offhandChanged)
            {
                return;
            }

            // The off-hand packet is sent before the primary one, each as its own packet, and each
            // remembered slot is updated right after its own send.
            if (offhandChanged)
            {
                BroadcastWieldPacket(hostIndex, offhandByte, isOffHand: true, usageIndex: 0);
                _lastBroadcastOffhandSlot[agentKey] = offhandByte;
            }

            if (primaryChanged)
            {
                // The usage index is taken from the primary weapon's current usage and stays 0
                // when nothing is wielded or the slot is empty.
                byte usage = 0;
                if (primaryIdx != EquipmentIndex.None)
                {
                    MissionWeapon w = agent.Equipment[primaryIdx];
                    if (!w.IsEmpty)
                    {
                        usage = (byte)w.CurrentUsageIndex;
                    }
                }

                BroadcastWieldPacket(hostIndex, primaryByte, isOffHand: false, usageIndex: usage);
                // The slot is stored only after a successful send, so if broadcasting throws, the
                // old value remains and the next call tries again.
                _lastBroadcastPrimarySlot[agentKey] = primaryByte;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Print("[HOST SPNATIVE] OnAgentWieldedItemChange broadcast failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds and reliably broadcasts one non-instant wield packet. CoopSession.Server must be
    /// non-null, which OnHostAgentWieldedItemChange checks before calling.
    /// </summary>
    private void BroadcastWieldPacket(ushort hostIndex, byte slotByte, bool isOffHand, byte usageIndex)
    {
        byte[] packetBytes = PacketSerializer.SerializeSpNativeBattleAgentWielded(
            new BattleAgentWieldedPacket
            {
                AgentIndex = hostIndex,
                SlotIndex = slotByte,
                IsOffHand = isOffHand,
                IsInstant = false,
                UsageIndex = usageIndex,
            });
        CoopSession.Server.BroadcastRawReliable(packetBytes);
    }

    /// <summary>
    /// Scans host equipment slots; when a slot transitioned from populated
    /// to empty since the last scan, emits a BattleAgentEquipmentRemoved
    /// packet so clients can drop the same item.
    /// </summary>
    private void BroadcastEquipmentRemovalIfNeeded(Agent agent, ushort hostIndex)
    {
        if (agent == null || !agent.IsActive() || agent.Equipment == null)
        {
            return;
        }

        // Skip host player agent.
        if (Mission?.MainAgent != null && ReferenceEquals(agent, Mission.MainAgent))
        {
            return;
        }

        // Skip the client-controlled proxy agent.
        if (_clientControlledAgent != null && ReferenceEquals(agent, _clientControlledAgent))
        {
            return;
        }

        // Agents that a spectator currently controls are also skipped.
        if (IsCurrentSpectatorControlledHostIndex(hostIndex))
        {
            return;
        }

        for (int slotIdx = (int)EquipmentIndex.WeaponItemBeginSlot; slotIdx <= (int)EquipmentIndex.Weapon4; slotIdx++)
        {
            bool isPopulated;
            try
            {
                // A slot that cannot be read is logged with rate limiting and skipped, and its
                // remembered state is left unchanged.
                MissionWeapon weapon = agent.Equipment[(EquipmentIndex)slotIdx];
                isPopulated = !weapon.IsEmpty && weapon.Item != null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.PrintRateLimited(
                    $"[HOST SPNATIVE EQUIP-REMOVE] slot read failed hostIdx={hostIndex} " +
                    $"slot={slotIdx}: {ex.GetType().Name}: {ex.Message}");
                continue;
            }

            // The host index is packed into the upper bits and the slot into the low 8 bits, so
            // each agent-slot pair gets its own key: hostIndex 5 with slot 2 gives (5<<8)|2 =
            // 1282.
            int key = (hostIndex << 8) | (slotIdx & 0xFF);
            bool lastPopulated;
            // The first sighting of a slot only records its state, so a slot already empty when
            // first scanned never produces a removal packet.
            if (!_lastEquipmentSlotPopulatedByAgentSlot.TryGetValue(key, out lastPopulated))
            {
                _lastEquipmentSlotPopulatedByAgentSlot[key] = isPopulated;
                continue;
            }

            // Only a change from filled to empty sends a packet. A slot that becomes filled again
            // just updates the stored state.
            if (lastPopulated && !isPopulated)
            {
                BattleAgentEquipmentRemovedPacket removedPacket = new BattleAgentEquipmentRemovedPacket
                {
                    AgentIndex = hostIndex,
                    SlotIndex = (byte)slotIdx,
                };
                byte[] bytes = PacketSerializer.SerializeSpNativeBattleAgentEquipmentRemoved(removedPacket);
                CoopSession.Server?.BroadcastRawReliable(bytes);
                DiagnosticLog2.PrintRateLimited(
                    $"[HOST SPNATIVE EQUIP-REMOVE] hostIdx={hostIndex} slot={slotIdx} broadcast");
            }

            _lastEquipmentSlotPopulatedByAgentSlot[key] = isPopulated;
        }
    }

    /// <summary>
    /// Routes a player equipment packet by PlayerId: 2 goes to the spectator path, 1 to the client
    /// proxy agent, and any other value is ignored. The proxy path needs an active proxy agent.
    /// </summary>
    public void HandleClientPlayerEquipmentState(
        BattlePlayerEquipmentStatePacket packet,
        int peerId = -1)
    {
        if (packet.PlayerId == 2)
        {
            HandleSpectatorControlPlayerEquipmentState(packet, peerId);
            return;
        }

        if (packet.PlayerId != 1)
        {
            return;
        }

        if (_clientControlledAgent == null || !_clientControlledAgent.IsActive())
        {
            return;
        }

        // The proxy is put under puppet management before the mirror applies the state, and the
        // packet is then relayed to spectators.
        EnsureClientProxyManagedPuppet();
        _playerPresentationMirror.ApplyEquipmentState(_clientControlledAgent, packet);
        RelayClientPlayerEquipmentStateToSpectators(packet);
    }

    /// <summary>
    /// Routes combat-state packets in the same way as equipment state: 2 to the spectator path, 1
    /// to the active proxy, anything else dropped.
    /// </summary>
    public void HandleClientPlayerCombatState(
        BattlePlayerCombatStatePacket packet,
        int peerId = -1)
    {
        if (packet.PlayerId == 2)
        {
            HandleSpectatorControlPlayerCombatState(packet, peerId);
            return;
        }

        if (packet.PlayerId != 1)
        {
            return;
        }

        if (_clientControlledAgent == null || !_clientControlledAgent.IsActive())
        {
            return;
        }

        EnsureClientProxyManagedPuppet();
        _playerPresentationMirror.ApplyCombatState(_clientControlledAgent, packet);
        RelayClientPlayerCombatStateToSpectators(packet);
    }

    /// <summary>
    /// Applies a spectator's equipment state to the agent they control, after checking that the
    /// peer is a spectator and resolving the agent.
    /// </summary>
    private void HandleSpectatorControlPlayerEquipmentState(
        BattlePlayerEquipmentStatePacket packet,
        int peerId)
    {
        if (!IsSpectatorControlPeer(peerId))
        {
            return;
        }

        SpectatorControlState state = GetSpectatorControlState(peerId);
        Agent agent = ResolveSpectatorControlledAgent(packet.AgentIndex, "equip", peerId, state);
        if (agent == null)
        {
            return;
        }

        // Equipment sequence numbers are tracked in PrimaryIndex, separate from combat's
        // SecondaryIndex. The first packet is always accepted because HasPrimaryIndex is still
        // false.
        if (state.HasPrimaryIndex && IsSequenceStale(packet.SequenceNumber, state.PrimaryIndex))
        {
            return;
        }

        // Taking a packet also retargets the control: mount relay state for the previous index is
        // cleared, the ghost flag is reset, and ControlTime is refreshed. ControlTime is what the
        // liveness timeout in RecoverDisconnectedOrStaleSpectatorControls measures.
        state.Agent = agent;
        ClearRemoteControlMountRelayStateForRetarget(state.PendingIndex, packet.AgentIndex, "spectator-equipment-retarget");
        state.PendingIndex = packet.AgentIndex;
        state.IsGhostControlled = false;
        state.ControlTime = Mission?.CurrentTime ?? 0.0f;
        state.PrimaryIndex = packet.SequenceNumber;
        state.HasPrimaryIndex = true;
        EnsureSpectatorControlledPuppet(agent);
        EnsureSpectatorControlLabel(peerId, state, packet.AgentIndex, "equipment-state");
        _playerPresentationMirror.ApplyEquipmentState(agent, packet);
        // Equipment state is rebroadcast with the reliable call.
        CoopSession.Server?.BroadcastRawReliable(
            PacketSerializer.SerializeSpNativeBattlePlayerEquipmentState(packet));
    }

    /// <summary>
    /// Mirrors the equipment handler for combat state, using SecondaryIndex for staleness and
    /// rebroadcasting through BroadcastRaw instead of the reliable call.
    /// </summary>
    private void HandleSpectatorControlPlayerCombatState(
        BattlePlayerCombatStatePacket packet,
        int peerId)
    {
        if (!IsSpectatorControlPeer(peerId))
        {
            return;
        }

        SpectatorControlState state = GetSpectatorControlState(peerId);
        Agent agent = ResolveSpectatorControlledAgent(packet.AgentIndex, "combat", peerId, state);
        if (agent == null)
        {
            return;
        }

        if (state.HasSecondaryIndex && IsSequenceStale(packet.SequenceNumber, state.SecondaryIndex))
        {
            return;
        }

        state.Agent = agent;
        ClearRemoteControlMountRelayStateForRetarget(state.PendingIndex, packet.AgentIndex, "spectator-combat-retarget");
        state.PendingIndex = packet.AgentIndex;
        state.IsGhostControlled = false;
        state.ControlTime = Mission?.CurrentTime ?? 0.0f;
        state.SecondaryIndex = packet.SequenceNumber;
        state.HasSecondaryIndex = true;
        EnsureSpectatorControlledPuppet(agent);
        EnsureSpectatorControlLabel(peerId, state, packet.AgentIndex, "combat-state");
        _playerPresentationMirror.ApplyCombatState(agent, packet);
        CoopSession.Server?.BroadcastRaw(
            PacketSerializer.SerializeSpNativeBattlePlayerCombatState(packet));
    }

    /// <summary>
    /// A missing server counts as not a spectator.
    /// </summary>
    private bool IsSpectatorControlPeer(int peerId)
    {
        return CoopSession.Server?.IsSpectatorPeer(peerId) ?? false;
    }

    private SpectatorControlState GetSpectatorControlState(int peerId)
    {
        // A state is created on the first packet from a peer and reused afterwards.
        return _spectatorControlByPeerId.GetOrAdd(peerId, SpectatorControlStateFactories.Shared.Create);
    }

    /// <summary>
    /// Uses the server's display name for a spectator peer and falls back to "Spectator".
    /// </summary>
    private string ResolveSpectatorControlDisplayName(int peerId)
    {
        string displayName = null;
        if (CoopSession.Server?.TryGetSpectatorDisplayName(peerId, out displayName) ?? false)
        {
            return displayName;
        }

        return "Spectator";
    }

    /// <summary>
    /// Keeps a single active label per spectator. If they moved to another agent, the old label is
    /// cleared first, for example clear on 7 and then activate on 9. Nothing is sent when both
    /// agent and name are unchanged.
    /// </summary>
    private void EnsureSpectatorControlLabel(
        int peerId,
        SpectatorControlState state,
        ushort hostIndex,
        string reason)
    {
        string displayName = ResolveSpectatorControlDisplayName(peerId);
        if (state.IsClientControlled &&
            state.LastIndex != ushort.MaxValue &&
            state.LastIndex != hostIndex)
        {
            string previousName = string.IsNullOrWhiteSpace(state.LastDetail) ? displayName : state.LastDetail;
            BroadcastSpectatorControlLabel(peerId, state.LastIndex, previousName, false, reason + "-retarget");
        }

        if (state.IsClientControlled &&
            state.LastIndex == hostIndex &&
            string.Equals(state.LastDetail, displayName, StringComparison.Ordinal))
        {
            return;
        }

        state.IsClientControlled = true;
        state.LastIndex = hostIndex;
        state.LastDetail = displayName;
        BroadcastSpectatorControlLabel(peerId, hostIndex, displayName, true, reason);
    }

    /// <summary>
    /// Does nothing unless a label is active. It resets the state before broadcasting the clear for
    /// the old index, so a repeated call sends nothing.
    /// </summary>
    private void ClearSpectatorControlLabel(int peerId, SpectatorControlState state, string reason)
    {
        if (!state.IsClientControlled || state.LastIndex == ushort.MaxValue)
        {
            return;
        }

        ushort hostIndex = state.LastIndex;
        string displayName = string.IsNullOrWhiteSpace(state.LastDetail)
            ? ResolveSpectatorControlDisplayName(peerId)
            : state.LastDetail;
        state.IsClientControlled = false;
        state.LastIndex = ushort.MaxValue;
        state.LastDetail = "";
        BroadcastSpectatorControlLabel(peerId, hostIndex, displayName, false, reason);
    }

    /// <summary>
    /// Sends a label packet unless there is no server or the index is the none sentinel. The
    /// sequence number rises only when a packet is actually built, and the name is sanitized before
    /// sending.
    /// </summary>
    private void BroadcastSpectatorControlLabel(
        int peerId,
        ushort hostIndex,
        string displayName,
        bool isActive,
        string reason)
    {
        if (CoopSession.Server == null)
        {
            return;
        }

        if (hostIndex == ushort.MaxValue)
        {
            return;
        }

        BattleSpectatorControlLabelPacket packet = new BattleSpectatorControlLabelPacket
        {
            BattleId = CoopSession.SpNativeBattleId ?? "",
            SequenceNumber = ++_spectatorControlLabelSequence,
            AgentIndex = hostIndex,
            SpectatorPeerId = peerId,
            DisplayName = CoopServer.SanitizeDisplayName(displayName),
            IsActive = isActive,
        };
        CoopSession.Server.BroadcastRawReliable(
            PacketSerializer.SerializeSpNativeBattleSpectatorControlLabel(packet));
        DiagnosticLog2.Print(
            "[BT SPECTATOR CONTROL] label " + (isActive ? "active" : "clear") + " " +
            $"peerId={peerId} hostIdx={hostIndex} displayName='{packet.DisplayName}' " +
            $"seq={packet.SequenceNumber} reason={reason}");
    }

    /// <summary>
    /// Clearing and recovering are the same operation for a peer.
    /// </summary>
    public static void ClearSpectatorControlForPeer(int peerId, string reason)
    {
        RecoverSpectatorControlForPeer(peerId, reason);
    }

    /// <summary>
    /// A static entry point that works on the current behavior instance. The instance is read into
    /// a local once, and the call is a no-op when no instance exists.
    /// </summary>
    public static void RecoverSpectatorControlForPeer(int peerId, string reason)
    {
        SpNativeBattleHostMissionBehavior instance = _instance;
        if (instance == null)
        {
            return;
        }

        instance.RecoverSpectatorControlForPeerCore(peerId, reason);
    }

    /// <summary>
    /// Finds spectators whose control should end: the peer is no longer a spectator, or no packet
    /// arrived within SpectatorControlLivenessTimeoutSec. Entries with no pending index or already
    /// ghost-controlled are skipped.
    /// </summary>
    private void RecoverDisconnectedOrStaleSpectatorControls()
    {
        if (_spectatorControlByPeerId.IsEmpty)
        {
            return;
        }

        float now = Mission?.CurrentTime ?? 0.0f;
        List<KeyValuePair<int, string>> recoveries = new List<KeyValuePair<int, string>>();
        foreach (KeyValuePair<int, SpectatorControlState> entry in _spectatorControlByPeerId)
        {
            int peerId = entry.Key;
            SpectatorControlState state = entry.Value;
            if (state.PendingIndex == ushort.MaxValue || state.IsGhostControlled)
            {
                continue;
            }

            if (CoopSession.Server?.IsSpectatorPeer(peerId) != true)
            {
                recoveries.Add(new KeyValuePair<int, string>(peerId, "peer-record-missing"));
            }
            else if (state.ControlTime >= 0.0f && now - state.ControlTime > SpectatorControlLivenessTimeoutSec)
            {
                recoveries.Add(new KeyValuePair<int, string>(
                    peerId,
                    $"liveness-timeout-{now - state.ControlTime:F1}s"));
            }
        }

        // Recoveries are collected first and applied after the loop, because each recovery removes
        // its entry from the dictionary being enumerated.
        for (int i = 0; i < recoveries.Count; i++)
        {
            RecoverSpectatorControlForPeerCore(recoveries[i].Key, recoveries[i].Value);
        }
    }

    /// <summary>
    /// Ends one peer's control. The state is removed first, so a repeat call only logs a skip. Then
    /// mount relay state is cleared, the body is resolved, and the label is cleared.
    /// </summary>
    private void RecoverSpectatorControlForPeerCore(int peerId, string reason)
    {
        if (!_spectatorControlByPeerId.TryRemove(peerId, out SpectatorControlState state))
        {
            DiagnosticLog2.PrintRateLimited(
                $"[BT SPECTATOR CONTROL] recovery skipped peerId={peerId} reason={reason} detail=no-state");
            return;
        }

        ushort hostIndex = state.PendingIndex;
        ClearRemoteControlMountRelayState(hostIndex, "spectator-recovery:" + reason);
        Agent agent = state.Agent;
        // The stored agent is trusted only while it is active and its index still matches.
        // Otherwise the agent is looked up again by the pending index.
        if (agent == null || !agent.IsActive() || (ushort)Math.Max(0, agent.Index) != hostIndex)
        {
            if (hostIndex != ushort.MaxValue)
            {
                agent = Mission.Current?.FindAgentWithIndex(hostIndex);
            }
        }

        // With no live controlled body, or a body already ghost-controlled, only the label is
        // cleared.
        if (hostIndex == ushort.MaxValue || agent == null || !agent.IsActive() || state.IsGhostControlled)
        {
            ClearSpectatorControlLabel(peerId, state, reason);
            DiagnosticLog2.Print(
                $"[BT SPECTATOR CONTROL] recovery cleared peerId={peerId} reason={reason} " +
                "hostIdx=" + FormatNullableHostIndex(hostIndex) + " detail=no-active-controlled-body");
            return;
        }

        // The state is marked ghost-controlled before retiring the body.
        state.IsGhostControlled = true;
        ClearSpectatorControlLabel(peerId, state, reason);
        string mountText = agent.MountAgent == null ? "none" : agent.MountAgent.Index.ToString();
        DiagnosticLog2.Print(
            $"[BT SPECTATOR CONTROL] recovery triggered peerId={peerId} reason={reason} " +
            $"hostIdx={hostIndex} char={(agent.Character?.StringId ?? "?")} " +
            $"health={agent.Health:F1}/{agent.HealthLimit:F1} controller={agent.Controller} " +
            "mount=" + mountText);

        // The down packet targets the controlled body, its sequence derived from FormationIndex +
        // 1, and uses ushort.MaxValue for the affector, the same none value used elsewhere here.
        BattleClientPlayerDownPacket downPacket = new BattleClientPlayerDownPacket
        {
            SequenceNumber = (ushort)(state.FormationIndex + 1),
            AgentIndex = hostIndex,
            AffectorAgentIndex = ushort.MaxValue,
            AgentState = 3,
            IsKilled = false,
        };
        SpNativeFormProbe.LogAgentEvent(
            "host-spectator-recovery-before",
            agent,
            hostIndex,
            $"peerId={peerId} reason={reason}");
        // The body is retired through the spectator down path, with agent probes logged before and
        // after so the change can be compared.
        ApplySpectatorLocalDownToHostBody(agent, downPacket);
        SpNativeFormProbe.LogAgentEvent(
            "host-spectator-recovery-after",
            agent,
            hostIndex,
            $"peerId={peerId} reason={reason}");
        DiagnosticLog2.Print(
            $"[BT SPECTATOR CONTROL] recovery retired body peerId={peerId} reason={reason} " +
            $"hostIdx={hostIndex} stillActive={agent.IsActive()} state={agent.State}");
    }
}
}
