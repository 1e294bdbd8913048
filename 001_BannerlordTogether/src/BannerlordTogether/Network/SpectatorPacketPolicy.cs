/*
 * Decides which serialized packets may cross the link between a host and spectator peers, and how
 * often host-to-spectator traffic is sent. Each byte-array overload rejects null or empty input
 * and turns the bytes into a PacketType through PacketSerializer.Dispatch. It then applies a
 * per-type switch, and some types get an extra check that deserializes the payload.
 * Host-to-spectator traffic is graded HalfRate, Immediate or Blocked, and the bool checks mean
 * "not Blocked". Spectator-to-host traffic has two lists, one for outbound sends and one for what
 * the host accepts. Both send local-player mission packets through payload checks before the list.
 */
namespace BannerlordTogether.Network
{
    public static class SpectatorPacketPolicy
    {
        /// <summary>
        /// Combines the type-level cadence check with the scene-identity payload check, so a packet
        /// can have a permitted type and still be refused. For example, a scene identity packet
        /// whose mission kind is 2 returns false.
        /// </summary>
        public static bool IsHostToSpectatorSafe(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            var type = PacketSerializer.Dispatch(data);
            if (!IsHostToSpectatorSafe(type))
            {
                return false;
            }

            return IsMissionPacketEnabled(data, type);
        }

        /// <summary>
        /// Type-only view that is true for every type GetHostToSpectatorCadence(PacketType) maps to
        /// HalfRate or Immediate. It cannot see the payload, so a scene identity packet always
        /// passes here even when the byte-array overload would block it.
        /// </summary>
        public static bool IsHostToSpectatorSafe(PacketType type)
        {
            return GetHostToSpectatorCadence(type) != HostToSpectatorCadence.Blocked;
        }

        /// <summary>
        /// Returns true only when the battle is spectator-only, the first byte falls in the SP
        /// native battle range and the full byte check passes. With
        /// ShouldDropSpectatorOnlySpNativeBattlePacket it splits the SP native battle packets of a
        /// spectator-only battle into routed or dropped. With the flag off, or with empty data,
        /// both return false.
        /// </summary>
        public static bool ShouldRouteSpNativeBattleOnlyToSpectators(
            bool spectatorOnlyBattle, byte[] data)
        {
            if (!spectatorOnlyBattle || data == null || data.Length == 0)
            {
                return false;
            }

            return PacketTypeRanges.IsSpNativeBattlePacket(data[0])
                   && IsHostToSpectatorSafe(data);
        }

        public static bool ShouldDropSpectatorOnlySpNativeBattlePacket(
            bool spectatorOnlyBattle, byte[] data)
        {
            if (!spectatorOnlyBattle || data == null || data.Length == 0)
            {
                return false;
            }

            // Uses the same range test as the routing check but negates the safety result, so no
            // packet is both routed and dropped.
            return PacketTypeRanges.IsSpNativeBattlePacket(data[0])
                   && !IsHostToSpectatorSafe(data);
        }

        /// <summary>
        /// Lists 24 types: every SP native battle type that GetHostToSpectatorCadence marks
        /// Immediate except scene identity, result and abort. Any type not listed, including every
        /// non-battle type, returns false.
        /// </summary>
        public static bool RequiresSpectatorSceneOpened(PacketType type)
        {
            switch (type)
            {
                case PacketType.SpNativeBattleAgentSpawn:
                case PacketType.SpNativeBattleAgentTarget:
                case PacketType.SpNativeBattleAgentState:
                case PacketType.SpNativeBattleAgentHealth:
                case PacketType.SpNativeBattleAgentDeath:
                case PacketType.SpNativeBattleOrder:
                case PacketType.SpNativeBattleMissileSpawn:
                case PacketType.SpNativeBattleAgentDismount:
                case PacketType.SpNativeBattleAgentWielded:
                case PacketType.SpNativeBattleAgentMount:
                case PacketType.SpNativeBattleAgentEvent:
                case PacketType.SpNativeBattleAgentMountTopology:
                case PacketType.SpNativeBattleAgentMountDown:
                case PacketType.SpNativeBattleDeploymentStart:
                case PacketType.SpNativeBattlePlayerEquipmentState:
                case PacketType.SpNativeBattlePlayerCombatState:
                case PacketType.SpNativeBattlePlayerBlowPresentation:
                case PacketType.SpNativeBattleSiegeLadderState:
                case PacketType.SpNativeBattleSiegeObjectState:
                case PacketType.SpNativeBattleSiegeProjectileSpawn:
                case PacketType.SpNativeBattleSiegeDeploymentState:
                case PacketType.SpNativeBattleSpectatorControlLabel:
                case PacketType.SpNativeBattleControlledAgentBlow:
                case PacketType.SpNativeBattleAgentEquipmentRemoved:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Starts from the type's cadence and downgrades it to Blocked when the payload check
        /// fails. A scene identity packet keeps Immediate unless its mission kind is 2 or it cannot
        /// be deserialized.
        /// </summary>
        public static HostToSpectatorCadence GetHostToSpectatorCadence(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return HostToSpectatorCadence.Blocked;
            }

            var type = PacketSerializer.Dispatch(data);
            var cadence = GetHostToSpectatorCadence(type);
            if (cadence == HostToSpectatorCadence.Blocked
                || !IsMissionPacketEnabled(data, type))
            {
                return HostToSpectatorCadence.Blocked;
            }

            return cadence;
        }

        /// <summary>
        /// Three movement and position types go out at HalfRate, and the listed world, session,
        /// chat and SP native battle types go out Immediate. Any type not named here falls through
        /// to Blocked.
        /// </summary>
        public static HostToSpectatorCadence GetHostToSpectatorCadence(PacketType type)
        {
            switch (type)
            {
                case PacketType.AiPositionBatch:
                case PacketType.PartyMapSyncBatch:
                case PacketType.SpectatorPlayerProjectionMovement:
                    return HostToSpectatorCadence.HalfRate;
                case PacketType.WorkshopChanged:
                case PacketType.CaravanSpawned:
                case PacketType.CaravanDisbanded:
                case PacketType.WorkshopFullSync:
                case PacketType.AiCompositionBatch:
                case PacketType.BanditSpawn:
                case PacketType.BanditFullSync:
                case PacketType.QuestAvailabilitySnapshot:
                case PacketType.QuestConflictNotify:
                case PacketType.SessionStatus:
                case PacketType.CaravanIncome:
                case PacketType.SiegeEventChanged:
                case PacketType.SiegeSnapshot:
                case PacketType.SiegeFullSync:
                case PacketType.KingdomFullSync:
                case PacketType.WorldPartyUpsert:
                case PacketType.WorldPartyRemove:
                case PacketType.WorldPartyFullSync:
                case PacketType.LordPartyUpsert:
                case PacketType.LordPartyRemove:
                case PacketType.LordPartyFullSync:
                case PacketType.WorkshopWarehouseRoster:
                case PacketType.PlayerChat:
                case PacketType.SpNativeBattleSceneIdentity:
                case PacketType.SpNativeBattleAgentSpawn:
                case PacketType.SpNativeBattleAgentTarget:
                case PacketType.SpNativeBattleAgentState:
                case PacketType.SpNativeBattleAgentHealth:
                case PacketType.SpNativeBattleAgentDeath:
                case PacketType.SpNativeBattleOrder:
                case PacketType.SpNativeBattleResult:
                case PacketType.SpNativeBattleAbort:
                case PacketType.SpNativeBattleMissileSpawn:
                case PacketType.SpNativeBattleAgentDismount:
                case PacketType.SpNativeBattleAgentWielded:
                case PacketType.SpNativeBattleAgentMount:
                case PacketType.SpNativeBattleAgentEvent:
                case PacketType.SpNativeBattleAgentMountTopology:
                case PacketType.HideoutDeactivated:
                case PacketType.SpNativeBattleAgentMountDown:
                case PacketType.SpNativeBattleDeploymentStart:
                case PacketType.SpNativeBattlePlayerEquipmentState:
                case PacketType.SpNativeBattlePlayerCombatState:
                case PacketType.CraftedItemDefinition:
                case PacketType.SpNativeBattlePlayerBlowPresentation:
                case PacketType.SpNativeBattleSiegeLadderState:
                case PacketType.SpNativeBattleSiegeObjectState:
                case PacketType.SpNativeBattleSiegeProjectileSpawn:
                case PacketType.SpNativeBattleSiegeDeploymentState:
                case PacketType.SpNativeBattleSpectatorControlLabel:
                case PacketType.SpNativeBattleControlledAgentBlow:
                case PacketType.SpNativeBattleAgentEquipmentRemoved:
                case PacketType.SpectatorPlayerProjectionHeroData:
                case PacketType.SpectatorPlayerProjectionComposition:
                case PacketType.SpectatorPlayerProjectionHeroStats:
                case PacketType.SpectatorPlayerProjectionDespawn:
                    return HostToSpectatorCadence.Immediate;
                default:
                    return HostToSpectatorCadence.Blocked;
            }
        }

        /// <summary>
        /// Only scene identity packets are inspected, and every other type passes. The payload is
        /// deserialized and a mission kind of exactly 2 blocks it. Any exception during
        /// deserialization also blocks it, so a malformed packet is never passed through.
        /// </summary>
        private static bool IsMissionPacketEnabled(byte[] data, PacketType type)
        {
            if (type != PacketType.SpNativeBattleSceneIdentity)
            {
                return true;
            }

            try
            {
                return PacketSerializer.DeserializeSpNativeBattleSceneIdentity(data).MissionKind != 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Outbound gate for a spectator peer. The two local-player mission groups are checked
        /// before the type list because neither group appears in
        /// IsSpectatorOutboundAllowed(PacketType). Without these branches they would always be
        /// refused; with them they pass only when their payload checks succeed.
        /// </summary>
        public static bool IsSpectatorOutboundAllowed(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            var type = PacketSerializer.Dispatch(data);
            if (IsLocalPlayerMissionPacket(type))
            {
                return IsPlayCombatEquipmentPacketAllowed(data, type);
            }

            if (IsLocalPlayerMissionAuthorityPacket(type))
            {
                return IsPlayerModeMissionAuthorityPacketAllowed(data, type);
            }

            return IsSpectatorOutboundAllowed(type);
        }

        /// <summary>
        /// Differs from IsAcceptedSpectatorToHostAllowed(PacketType) only by SessionRoleHello,
        /// which is allowed outbound here but is absent from the accepted list.
        /// </summary>
        public static bool IsSpectatorOutboundAllowed(PacketType type)
        {
            switch (type)
            {
                case PacketType.SaveTransferRequest:
                case PacketType.SaveTransferAck:
                case PacketType.SaveTransferError:
                case PacketType.SiegeStateRequest:
                case PacketType.SaveTransferChunkAck:
                case PacketType.PlayerChat:
                case PacketType.SessionRoleHello:
                case PacketType.SpNativeBattlePeerLoadState:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// SessionRoleHello is missing from this list, so the host's accepted-spectator check
        /// refuses it even though the outbound list allows it. Every other entry matches the
        /// outbound list.
        /// </summary>
        public static bool IsAcceptedSpectatorToHostAllowed(PacketType type)
        {
            switch (type)
            {
                case PacketType.SaveTransferRequest:
                case PacketType.SaveTransferAck:
                case PacketType.SaveTransferError:
                case PacketType.SiegeStateRequest:
                case PacketType.SaveTransferChunkAck:
                case PacketType.PlayerChat:
                case PacketType.SpNativeBattlePeerLoadState:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Mirrors IsSpectatorOutboundAllowed(byte[]) step for step and differs only in the final
        /// type list.
        /// </summary>
        public static bool IsAcceptedSpectatorToHostAllowed(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            var type = PacketSerializer.Dispatch(data);
            if (IsLocalPlayerMissionPacket(type))
            {
                return IsPlayCombatEquipmentPacketAllowed(data, type);
            }

            if (IsLocalPlayerMissionAuthorityPacket(type))
            {
                return IsPlayerModeMissionAuthorityPacketAllowed(data, type);
            }

            return IsAcceptedSpectatorToHostAllowed(type);
        }

        private static bool IsLocalPlayerMissionPacket(PacketType type)
        {
            return type == PacketType.SpNativeBattlePlayerEquipmentState
                   || type == PacketType.SpNativeBattlePlayerCombatState;
        }

        /// <summary>
        /// These five types get per-payload agent index checks. MissileSpawn, MountTopology and
        /// MountDown also appear in the host-to-spectator Immediate list, so the direction of
        /// travel decides which rule applies.
        /// </summary>
        private static bool IsLocalPlayerMissionAuthorityPacket(PacketType type)
        {
            return type == PacketType.SpNativeBattleClientDamage
                   || type == PacketType.SpNativeBattleClientPlayerDown
                   || type == PacketType.SpNativeBattleMissileSpawn
                   || type == PacketType.SpNativeBattleAgentMountTopology
                   || type == PacketType.SpNativeBattleAgentMountDown;
        }

        /// <summary>
        /// Rechecks the type so the helper stands on its own. The packet must have at least four
        /// bytes and its byte at index 3 must equal 2. A three-byte packet, or any other value at
        /// that index, is refused.
        /// </summary>
        private static bool IsPlayCombatEquipmentPacketAllowed(byte[] data, PacketType type)
        {
            if (!IsLocalPlayerMissionPacket(type))
            {
                return false;
            }

            return data != null
                   && data.Length >= 4
                   && data[3] == 2;
        }

        /// <summary>
        /// Deserializes the payload for the matching type and requires each agent index it carries
        /// to pass IsPlayerModeAgentIndex. Any deserialization exception is caught and turned into
        /// false.
        /// </summary>
        private static bool IsPlayerModeMissionAuthorityPacketAllowed(
            byte[] data, PacketType type)
        {
            if (!IsLocalPlayerMissionAuthorityPacket(type))
            {
                return false;
            }

            try
            {
                switch (type)
                {
                    // Damage needs two distinct valid indexes and a positive amount. Affector 4,
                    // victim 7 and damage 12.5 passes, while affector 4 with victim 4, or a damage
                    // of 0, fails.
                    case PacketType.SpNativeBattleClientDamage:
                        var damage = PacketSerializer.DeserializeSpNativeBattleClientDamage(data);
                        return IsPlayerModeAgentIndex(damage.AffectorAgentIndex)
                               && IsPlayerModeAgentIndex(damage.VictimAgentIndex)
                               && damage.AffectorAgentIndex != damage.VictimAgentIndex
                               && damage.Damage > 0f;
                    case PacketType.SpNativeBattleClientPlayerDown:
                        return IsPlayerModeAgentIndex(PacketSerializer.DeserializeSpNativeBattleClientPlayerDown(data)
                            .AgentIndex);
                    case PacketType.SpNativeBattleMissileSpawn:
                        return IsPlayerModeAgentIndex(PacketSerializer.DeserializeSpNativeBattleMissileSpawn(data)
                            .ShooterAgentIndex);
                    // Only a topology with exactly one entry is accepted. A null entry array, or a
                    // batch of two entries, is refused even if every index in it is valid.
                    case PacketType.SpNativeBattleAgentMountTopology:
                        var topology = PacketSerializer.DeserializeSpNativeBattleAgentMountTopology(data);
                        return topology.Entries != null
                               && topology.Entries.Length == 1
                               && IsPlayerModeAgentIndex(topology.Entries[0].AgentIndex);
                    case PacketType.SpNativeBattleAgentMountDown:
                        var mountDown = PacketSerializer.DeserializeSpNativeBattleAgentMountDown(data);
                        return IsPlayerModeAgentIndex(mountDown.AffectorAgentIndex)
                               && IsPlayerModeAgentIndex(mountDown.RiderAgentIndex);
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ushort.MaxValue (65535) is the only rejected value, so 0 through 65534 all count as
        /// player-mode indexes.
        /// </summary>
        private static bool IsPlayerModeAgentIndex(ushort agentIndex)
        {
            return agentIndex != ushort.MaxValue;
        }
    }
}
