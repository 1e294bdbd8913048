using System.Linq;
using System.Collections.Generic;
using BannerlordTogether.Network;

namespace BannerlordTogether.Diagnostics
{
    /// <summary>
    /// Host side of the spectator player projection. The host's own state and what each gameplay
    /// client sends are turned into projection packets for spectators; the latest packets of each
    /// player are kept so a spectator that joins late gets them all at once.
    /// </summary>
    internal sealed class PacketDispatcher
    {
        private const string HostSourceKey = "host";
        private static readonly PacketDispatcher Instance = new PacketDispatcher();
        private readonly Dictionary<string, ProjectionSource> _sources = new Dictionary<string, ProjectionSource>();

        internal static PacketDispatcher GetInstance()
        {
            return Instance;
        }

        // ── Gameplay clients, relayed by the host ──

        internal void Relay(int peerId, WorldSnapshot snapshot)
        {
            PublishMovement(GetSource(ClientSourceKey(peerId), SpectatorProjectionSourceKind.GameplayClient), snapshot);
        }

        internal void Relay(int peerId, PlayerHeroDataPacket heroData)
        {
            PublishHeroData(GetSource(ClientSourceKey(peerId), SpectatorProjectionSourceKind.GameplayClient), heroData);
        }

        internal void Relay(int peerId, GhostCompositionPacket composition)
        {
            PublishComposition(GetSource(ClientSourceKey(peerId), SpectatorProjectionSourceKind.GameplayClient), composition);
        }

        internal void Relay(int peerId, GhostHeroStatsPacket heroStats)
        {
            PublishHeroStats(GetSource(ClientSourceKey(peerId), SpectatorProjectionSourceKind.GameplayClient), heroStats);
        }

        /// <summary>A gameplay client's event with no payload; the event name is the reason.</summary>
        internal void Relay(int peerId, string reason)
        {
            Despawn(ClientSourceKey(peerId), reason);
        }

        internal void RemovePeer(int peerId, string reason) => Relay(peerId, reason);

        // ── The host's own player ──

        internal void HandleWorldSnapshot(WorldSnapshot snapshot)
        {
            PublishMovement(GetSource(HostSourceKey, SpectatorProjectionSourceKind.Host), snapshot);
        }

        internal void HandlePlayerHeroData(PlayerHeroDataPacket heroData)
        {
            PublishHeroData(GetSource(HostSourceKey, SpectatorProjectionSourceKind.Host), heroData);
        }

        internal void IngestGhostComposition(GhostCompositionPacket composition)
        {
            PublishComposition(GetSource(HostSourceKey, SpectatorProjectionSourceKind.Host), composition);
        }

        internal void IngestGhostHeroStats(GhostHeroStatsPacket heroStats)
        {
            PublishHeroStats(GetSource(HostSourceKey, SpectatorProjectionSourceKind.Host), heroStats);
        }

        internal void IngestPlayerDespawn(string reason)
        {
            Despawn(HostSourceKey, reason);
        }

        /// <summary>
        /// Sends one spectator the latest packets of every projected player; the spectator keeps
        /// what arrives before the party exists and applies it once the movement spawns it.
        /// </summary>
        internal void SendSnapshot(int peerId, string reason)
        {
            var server = CoopSession.Server;
            if (server == null)
            {
                return;
            }

            int sent = 0;
            foreach (ProjectionSource source in _sources.Values)
            {
                // The packets share the source's sequence, and a spectator drops any numbered below
                // one it already applied, so they go in the order they were numbered.
                foreach ((uint _, byte[] data) in source.Latest.Values.OrderBy(packet => packet.Sequence))
                {
                    if (server.SendToPeerReliableOrdered(peerId, data))
                    {
                        sent++;
                    }
                }
            }

            global::Diagnostics.DiagnosticLog2.WriteInfo($"[BT SPECTATOR PROJECTION] Snapshot targetPeer={peerId} players={_sources.Count} packets={sent} reason={reason}");
        }

        /// <summary>Forgets every projected player, for a new session or after a save cleanup.</summary>
        internal void Reset(string reason)
        {
            _sources.Clear();
            global::Diagnostics.DiagnosticLog2.WriteInfo("[BT SPECTATOR PROJECTION] Reset reason=" + reason);
        }

        private static string ClientSourceKey(int peerId)
        {
            return "client:" + peerId;
        }

        private ProjectionSource GetSource(string key, SpectatorProjectionSourceKind kind)
        {
            if (!_sources.TryGetValue(key, out ProjectionSource source))
            {
                source = new ProjectionSource(key, kind);
                _sources[key] = source;
            }

            return source;
        }

        private static void PublishMovement(ProjectionSource source, WorldSnapshot snapshot)
        {
            source.PartyId = snapshot.PartyId ?? "";
            // Movement is sent every frame, so a lost update is simply replaced by the next one.
            Publish(source, reliable: false, PacketSerializer.SerializeSpectatorPlayerProjectionMovement(new SpectatorPlayerProjectionMovementPacket
            {
                SourceKey = source.Key,
                SourceKind = source.Kind,
                SequenceNumber = ++source.SequenceNumber,
                SourcePartyId = source.PartyId,
                X = snapshot.X,
                Y = snapshot.Y,
                MoveTargetX = snapshot.MoveTargetX,
                MoveTargetY = snapshot.MoveTargetY,
                BearingX = snapshot.BearingX,
                BearingY = snapshot.BearingY,
                Name = snapshot.Name,
                TroopCount = snapshot.TroopCount,
                CampaignTimeHours = snapshot.CampaignTimeHours,
                IsOnHorse = snapshot.IsOnHorse,
                CurrentSettlementId = snapshot.CurrentSettlementId,
                IsInBattle = snapshot.IsInBattle,
                Speed = snapshot.Speed,
                ActiveSiegeSettlementId = snapshot.ActiveSiegeSettlementId,
                ActiveRaidSettlementId = snapshot.ActiveRaidSettlementId,
                ActiveEncounter = snapshot.ActiveEncounter,
                ActiveMapEvent = snapshot.ActiveMapEvent,
                ActiveMission = snapshot.ActiveMission,
                ActiveConversation = snapshot.ActiveConversation,
                MapStateReady = snapshot.MapStateReady,
                IsCaptive = snapshot.IsCaptive
            }));
        }

        private static void PublishHeroData(ProjectionSource source, PlayerHeroDataPacket heroData)
        {
            if (!string.IsNullOrEmpty(heroData.PartyId))
            {
                source.PartyId = heroData.PartyId;
            }

            Publish(source, reliable: true, PacketSerializer.SerializeSpectatorPlayerProjectionHeroData(new SpectatorPlayerProjectionHeroDataPacket
            {
                SourceKey = source.Key,
                SourceKind = source.Kind,
                SequenceNumber = ++source.SequenceNumber,
                SourcePartyId = source.PartyId,
                BodyPropertiesXml = heroData.BodyPropertiesXml,
                CultureId = heroData.CultureId,
                IsFemale = heroData.IsFemale,
                BannerCode = heroData.BannerCode,
                BattleEquipmentCode = heroData.BattleEquipmentCode,
                CivilianEquipmentCode = heroData.CivilianEquipmentCode
            }));
        }

        private static void PublishComposition(ProjectionSource source, GhostCompositionPacket composition)
        {
            Publish(source, reliable: true, PacketSerializer.SerializeSpectatorPlayerProjectionComposition(new SpectatorPlayerProjectionCompositionPacket
            {
                SourceKey = source.Key,
                SourceKind = source.Kind,
                SequenceNumber = ++source.SequenceNumber,
                SourcePartyId = source.PartyId,
                TroopTypeIds = composition.TroopTypeIds,
                TroopCounts = composition.TroopCounts,
                TroopWounded = composition.TroopWounded,
                CompanionHeroIds = composition.CompanionHeroIds,
                CompanionNames = composition.CompanionNames,
                CompanionFirstNames = composition.CompanionFirstNames,
                CompanionTemplateIds = composition.CompanionTemplateIds,
                CompanionIsFemale = composition.CompanionIsFemale,
                CompanionCultureIds = composition.CompanionCultureIds,
                CompanionAges = composition.CompanionAges,
                CompanionBodyPropertiesXml = composition.CompanionBodyPropertiesXml,
                CompanionBattleEquipmentCodes = composition.CompanionBattleEquipmentCodes,
                CompanionCivilianEquipmentCodes = composition.CompanionCivilianEquipmentCodes,
                CompanionWounded = composition.CompanionWounded
            }));
        }

        private static void PublishHeroStats(ProjectionSource source, GhostHeroStatsPacket heroStats)
        {
            Publish(source, reliable: true, PacketSerializer.SerializeSpectatorPlayerProjectionHeroStats(new SpectatorPlayerProjectionHeroStatsPacket
            {
                SourceKey = source.Key,
                SourceKind = source.Kind,
                SequenceNumber = ++source.SequenceNumber,
                SourcePartyId = source.PartyId,
                SkillIds = heroStats.SkillIds,
                SkillValues = heroStats.SkillValues,
                AttributeIds = heroStats.AttributeIds,
                AttributeValues = heroStats.AttributeValues,
                PerkIds = heroStats.PerkIds
            }));
        }

        /// <summary>Keeps the packet as the source's latest of its type and sends it to the spectators.</summary>
        private static void Publish(ProjectionSource source, bool reliable, byte[] data)
        {
            source.Latest[data[0]] = (source.SequenceNumber, data);
            if (reliable)
            {
                CoopSession.Server?.BroadcastRawReliableToSpectators(data);
            }
            else
            {
                CoopSession.Server?.BroadcastRawToSpectators(data);
            }
        }

        /// <summary>A player nobody projected yet has nothing to remove, and nothing is sent.</summary>
        private void Despawn(string key, string reason)
        {
            if (!_sources.TryGetValue(key, out ProjectionSource source))
            {
                return;
            }

            _sources.Remove(key);
            CoopSession.Server?.BroadcastRawReliableToSpectators(PacketSerializer.SerializeSpectatorPlayerProjectionDespawn(new SpectatorPlayerProjectionDespawnPacket
            {
                SourceKey = source.Key,
                SourceKind = source.Kind,
                SequenceNumber = source.SequenceNumber + 1,
                SourcePartyId = source.PartyId,
                Reason = reason ?? ""
            }));
            global::Diagnostics.DiagnosticLog2.WriteInfo($"[BT SPECTATOR PROJECTION] Despawn source={key} reason={reason}");
        }

        private sealed class ProjectionSource
        {
            internal ProjectionSource(string key, SpectatorProjectionSourceKind kind)
            {
                Key = key;
                Kind = kind;
            }

            internal string Key { get; }
            internal SpectatorProjectionSourceKind Kind { get; }
            internal uint SequenceNumber;
            internal string PartyId = "";
            internal readonly Dictionary<byte, (uint Sequence, byte[] Data)> Latest = new Dictionary<byte, (uint Sequence, byte[] Data)>();
        }
    }
}
