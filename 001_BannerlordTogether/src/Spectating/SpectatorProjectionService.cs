using System.Collections.Generic;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using Diagnostics;

namespace Spectating
{
    /// <summary>
    /// Spectator side of the player projection: each projected player (host or gameplay client)
    /// is shown on the campaign map as a ghost party built from the host's projection packets.
    /// Packets older than the last one applied for the same player are dropped.
    /// </summary>
    internal sealed class SpectatorProjectionService
    {
        internal static SpectatorProjectionService Instance { get; } = new SpectatorProjectionService();

        private readonly Dictionary<string, Projection> _projections = new Dictionary<string, Projection>();

        internal void ApplySpectatorProjectionMovement(SpectatorPlayerProjectionMovementPacket packet)
        {
            if (!TryAccept(packet.SourceKey, packet.SequenceNumber, out Projection projection))
            {
                return;
            }

            ShowMovement(projection, new WorldSnapshot
            {
                PartyId = ProjectionPartyId(packet.SourceKey),
                X = packet.X,
                Y = packet.Y,
                MoveTargetX = packet.MoveTargetX,
                MoveTargetY = packet.MoveTargetY,
                BearingX = packet.BearingX,
                BearingY = packet.BearingY,
                Name = packet.Name,
                TroopCount = packet.TroopCount,
                CampaignTimeHours = packet.CampaignTimeHours,
                SequenceNumber = packet.SequenceNumber,
                IsOnHorse = packet.IsOnHorse,
                CurrentSettlementId = packet.CurrentSettlementId,
                IsInBattle = packet.IsInBattle,
                Speed = packet.Speed,
                ActiveSiegeSettlementId = packet.ActiveSiegeSettlementId,
                ActiveRaidSettlementId = packet.ActiveRaidSettlementId,
                ActiveEncounter = packet.ActiveEncounter,
                ActiveMapEvent = packet.ActiveMapEvent,
                ActiveMission = packet.ActiveMission,
                ActiveConversation = packet.ActiveConversation,
                MapStateReady = packet.MapStateReady,
                IsCaptive = packet.IsCaptive
            });
            SpectatorMapAnchor.AnchorToHostProjection(packet);
        }

        internal void ApplySpectatorProjectionHeroData(SpectatorPlayerProjectionHeroDataPacket packet)
        {
            if (!TryAccept(packet.SourceKey, packet.SequenceNumber, out Projection projection))
            {
                return;
            }

            projection.LastHeroData = new PlayerHeroDataPacket
            {
                PartyId = ProjectionPartyId(packet.SourceKey),
                BodyPropertiesXml = packet.BodyPropertiesXml,
                CultureId = packet.CultureId,
                IsFemale = packet.IsFemale,
                BannerCode = packet.BannerCode,
                BattleEquipmentCode = packet.BattleEquipmentCode,
                CivilianEquipmentCode = packet.CivilianEquipmentCode
            };
            projection.Ghost.ApplyHeroData(projection.LastHeroData.Value);
        }

        internal void ApplySpectatorProjectionComposition(SpectatorPlayerProjectionCompositionPacket packet)
        {
            if (!TryAccept(packet.SourceKey, packet.SequenceNumber, out Projection projection))
            {
                return;
            }

            projection.LastComposition = new GhostCompositionPacket
            {
                TroopTypeIds = packet.TroopTypeIds,
                TroopCounts = packet.TroopCounts,
                TroopWounded = packet.TroopWounded,
                CompanionHeroIds = packet.CompanionHeroIds,
                CompanionNames = packet.CompanionNames,
                CompanionFirstNames = packet.CompanionFirstNames,
                CompanionTemplateIds = packet.CompanionTemplateIds,
                CompanionIsFemale = packet.CompanionIsFemale,
                CompanionCultureIds = packet.CompanionCultureIds,
                CompanionAges = packet.CompanionAges,
                CompanionBodyPropertiesXml = packet.CompanionBodyPropertiesXml,
                CompanionBattleEquipmentCodes = packet.CompanionBattleEquipmentCodes,
                CompanionCivilianEquipmentCodes = packet.CompanionCivilianEquipmentCodes,
                CompanionWounded = packet.CompanionWounded
            };
            if (projection.Ghost.IsSpawned)
            {
                projection.Ghost.ApplyComposition(projection.LastComposition.Value);
            }
        }

        internal void ApplySpectatorProjectionHeroStats(SpectatorPlayerProjectionHeroStatsPacket packet)
        {
            if (!TryAccept(packet.SourceKey, packet.SequenceNumber, out Projection projection))
            {
                return;
            }

            projection.Ghost.ApplyHeroStatsData(new GhostHeroStatsPacket
            {
                SkillIds = packet.SkillIds,
                SkillValues = packet.SkillValues,
                AttributeIds = packet.AttributeIds,
                AttributeValues = packet.AttributeValues,
                PerkIds = packet.PerkIds
            });
        }

        internal void ApplySpectatorProjectionDespawn(SpectatorPlayerProjectionDespawnPacket packet)
        {
            string key = packet.SourceKey ?? "";
            if (!_projections.TryGetValue(key, out Projection projection) ||
                packet.SequenceNumber <= projection.LastSequence)
            {
                return;
            }

            Remove(key, projection);
            DiagnosticLog2.WriteInfo($"[BT SPECTATOR PROJECTION] Despawn source={key} reason={packet.Reason ?? ""}");
        }

        /// <summary>Moves every projected party along its last movement.</summary>
        internal void Tick()
        {
            foreach (Projection projection in _projections.Values)
            {
                projection.Ghost.Tick();
            }
        }

        /// <summary>Applies the last packets again, for example after new item definitions arrived.</summary>
        internal void Refresh(string reason)
        {
            foreach (Projection projection in _projections.Values)
            {
                if (!projection.Ghost.IsSpawned)
                {
                    continue;
                }

                if (projection.LastHeroData.HasValue)
                {
                    projection.Ghost.ApplyHeroData(projection.LastHeroData.Value);
                }

                if (projection.LastComposition.HasValue)
                {
                    projection.Ghost.ApplyComposition(projection.LastComposition.Value);
                }
            }

            DiagnosticLog2.WriteVerbose($"[BT SPECTATOR PROJECTION] Refresh projections={_projections.Count} reason={reason}");
        }

        internal void Reset(string reason)
        {
            foreach (KeyValuePair<string, Projection> pair in _projections.ToList())
            {
                Remove(pair.Key, pair.Value);
            }

            DiagnosticLog2.WriteInfo("[BT SPECTATOR PROJECTION] Reset reason=" + reason);
        }

        private bool TryAccept(string sourceKey, uint sequenceNumber, out Projection projection)
        {
            string key = sourceKey ?? "";
            if (!_projections.TryGetValue(key, out projection))
            {
                projection = new Projection();
                _projections[key] = projection;
            }
            else if (sequenceNumber <= projection.LastSequence)
            {
                return false;
            }

            projection.LastSequence = sequenceNumber;
            return true;
        }

        private static void ShowMovement(Projection projection, WorldSnapshot movement)
        {
            if (projection.Ghost.IsSpawned)
            {
                projection.Ghost.UpdateState(movement);
                return;
            }

            projection.Ghost.Spawn(movement);
            if (!projection.Ghost.IsSpawned)
            {
                return;
            }

            CoopSession.SpectatorProjectionPartyIds.Add(projection.Ghost.GhostParty.StringId);
            if (projection.LastComposition.HasValue)
            {
                projection.Ghost.ApplyComposition(projection.LastComposition.Value);
            }
        }

        private void Remove(string key, Projection projection)
        {
            string partyId = projection.Ghost.GhostParty?.StringId;
            projection.Ghost.Despawn();
            if (!string.IsNullOrEmpty(partyId))
            {
                CoopSession.SpectatorProjectionPartyIds.Remove(partyId);
            }

            _projections.Remove(key);
        }

        /// <summary>Party id of the projection, unique per projected player.</summary>
        private static string ProjectionPartyId(string sourceKey)
        {
            return "spectator_" + (sourceKey ?? "").Replace(':', '_');
        }

        private sealed class Projection
        {
            internal readonly GhostPartyController Ghost = new GhostPartyController();
            internal uint LastSequence;
            internal PlayerHeroDataPacket? LastHeroData;
            internal GhostCompositionPacket? LastComposition;
        }
    }
}
