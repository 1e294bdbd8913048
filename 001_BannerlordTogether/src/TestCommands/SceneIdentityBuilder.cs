/*
 * Turns the local player's current map event into a SceneIdentityPacket that tells every peer
 * which scene and mission to open, and opens native missions from such a packet.
 * BuildBattleSceneIdentity tries a wall siege, then a keep fight, then a village fight, and
 * otherwise builds a field battle, filling in scene, terrain, weather, party manifests and troop
 * selections. Hideout events go to a separate builder. DispatchOpenMission and the Open* methods
 * read a packet back, check local campaign state for sieges and keeps, and call the matching
 * CampaignMission opener. Party ids are encoded as markers so that the host's main party and ghost
 * parties can be told apart from ordinary parties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    /// <summary>
    /// Every member is static and there are no fields, so all state comes from the arguments, the
    /// packet and global campaign objects such as Campaign.Current, MobileParty.MainParty and
    /// PlayerEncounter.
    /// </summary>
    internal static class SceneIdentityBuilder
    {
        // Builds the identity packet for the local player's battle. The host opens its own
        // mission right away; a client opens its mission from the received packet.
        public static SceneIdentityPacket BuildBattleSceneIdentity(MapEvent d, string e, bool f = true, SpNativeBattleMode g = SpNativeBattleMode.CampaignCoop, bool h = false)
        {
            // For hideout events the encounter settlement is preferred over the map event's own
            // settlement. If neither has a Hideout, the failure is logged and the code falls
            // through to the field-battle path below.
            if (d != null && d.EventType == MapEvent.BattleTypes.Hideout)
            {
                Settlement settlement = PlayerEncounter.EncounterSettlement ?? d.MapEventSettlement;
                if (settlement?.Hideout != null)
                    return BuildHideoutSceneIdentity(d, e, settlement);

                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] Cannot build hideout scene identity: encounterSettlement=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "none") + " mapEventSettlement=" + (d.MapEventSettlement?.StringId ?? "none"));
            }

            // From here on, d's sides and their leader parties are read without null checks, so d
            // must be a non-null map event with a leader on each side.
            LogSceneIdentitySource(d, e);
            // The naval flag is passed to the scene model together with the map patch when the
            // battle scene is looked up.
            bool isNavalEncounter = PlayerEncounter.IsNavalEncounter();
            global::TaleWorlds.CampaignSystem.Map.IMapScene mapSceneWrapper = Campaign.Current.MapSceneWrapper;
            CampaignVec2 position = MobileParty.MainParty.Position;
            // The patch is taken at the main party's position. Its normalized coordinates are sent
            // as PatchPosX and PatchPosY.
            global::TaleWorlds.CampaignSystem.Map.MapPatchData mapPatchAtPosition = mapSceneWrapper.GetMapPatchAtPosition(ref position);
            // This default scene is used when the scene model throws or returns an empty name. A
            // successful siege, keep or village resolution below replaces it.
            string sceneName = "battle_terrain_007";
            try
            {
                string battleSceneForMapPatch = Campaign.Current.Models.SceneModel.GetBattleSceneForMapPatch(mapPatchAtPosition, isNavalEncounter);
                if (!string.IsNullOrEmpty(battleSceneForMapPatch))
                    sceneName = battleSceneForMapPatch;
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] Scene resolution failed, using fallback: " + ex.Message);
            }

            // The terrain type comes from the main party's current navigation face and is sent as
            // a plain int.
            int terrainType = (int)Campaign.Current.MapSceneWrapper.GetFaceTerrainType(MobileParty.MainParty.CurrentNavigationFace);
            // A seed in 0..9999 is rolled once here and carried in the packet as
            // RandomTerrainSeed, so every peer gets this one value.
            int num = MBRandom.RandomInt(10000);
            Vec2 normalizedCoordinates = mapPatchAtPosition.normalizedCoordinates;
            // This is the unit vector from the defender leader to the attacker leader. If the
            // attacker stands due east of the defender, the vector is (1,0) and the angle is 0. If
            // it stands due north (positive y), the angle is about 1.5708.
            Vec2 p = (d.AttackerSide.LeaderParty.Position.ToVec2() - d.DefenderSide.LeaderParty.Position.ToVec2()).Normalized();
            // Atan2 returns radians in [-π, π], and the clamp holds the result within ±3.1416
            // before it is sent as PatchEncounterDir.
            float encounterDir = MBMath.ClampFloat((float)System.Math.Atan2((double)p.y, (double)p.x), -3.1416f, 3.1416f);
            float num2 = 0f;
            float num3 = 0f;
            float num4 = 0f;
            // If atmosphere capture fails, these keep their zero and default values and flag is
            // false. The flag is copied into both atmosphere flags of the packet.
            SceneAtmosphereSnapshot atmosphereSnapshot = default;

            bool flag = TryCaptureAtmosphere("field", out num2, out num3, out num4, out atmosphereSnapshot);
            // HostIsAttacker is taken from PlayerSide of d, so sides are described from the
            // builder's point of view.
            bool hostIsAttacker = d.PlayerSide == BattleSideEnum.Attacker;
            SpNativeMissionKind missionKind = SpNativeMissionKind.FieldBattle;
            // These defaults describe a field battle and are only overwritten by a successful
            // siege, keep or village resolution. A field packet therefore carries empty arrays,
            // never nulls, for the siege and troop fields.
            string settlementId = "";
            int sceneUpgradeLevel = 0;
            bool hasAnySiegeTower = false;
            float[] wallHitPoints = Array.Empty<float>();
            SceneSiegeEngineEntry[] attackerSiegeEngines = Array.Empty<SceneSiegeEngineEntry>();
            SceneSiegeEngineEntry[] defenderSiegeEngines = Array.Empty<SceneSiegeEngineEntry>();
            string[] hideoutTroopCharacterIds = Array.Empty<string>();
            int[] hideoutTroopCounts = Array.Empty<int>();
            string[] lordsHallDefenderTroopCharacterIds = Array.Empty<string>();
            int[] lordsHallDefenderTroopCounts = Array.Empty<int>();
            string identityScene;
            string identityReason;
            Settlement siegeSettlement;
            // The first attempt that succeeds with a non-null settlement decides the mission kind,
            // and later attempts are not evaluated. The wall and keep attempts write the same
            // siegeSettlement, identityScene, sceneUpgradeLevel and identityReason variables, so
            // after both fail those hold the keep attempt's values.
            if (TryResolveSiegeIdentity(d, out siegeSettlement, out identityScene, out sceneUpgradeLevel, out wallHitPoints, out hasAnySiegeTower, out attackerSiegeEngines, out defenderSiegeEngines, out identityReason) && siegeSettlement != null)
            {
                // For a wall assault, the scene comes from the settlement's center location at its
                // wall level, replacing the map-patch scene.
                missionKind = SpNativeMissionKind.SiegeWithDeployment;
                settlementId = siegeSettlement.StringId ?? "";
                sceneName = identityScene;
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE SIEGE] Built SiegeSceneIdentity battleId=" + e + " " +
                    $"settlement={settlementId} scene={sceneName} wallLevel={sceneUpgradeLevel} " +
                    $"playerSide={d.PlayerSide} hasTower={(hasAnySiegeTower ? 1 : 0)} " +
                    $"wallSections={wallHitPoints.Length} " +
                    $"attackerEngines={FormatEngineEntries(attackerSiegeEngines)} " +
                    $"defenderEngines={FormatEngineEntries(defenderSiegeEngines)}");
            }
            else if (TryResolveLordsHallSiegeIdentity(d, out siegeSettlement, out identityScene, out sceneUpgradeLevel, out hideoutTroopCharacterIds, out hideoutTroopCounts, out lordsHallDefenderTroopCharacterIds, out lordsHallDefenderTroopCounts, out identityReason) && siegeSettlement != null)
            {
                // For a keep fight, the attacker selection is carried in the HideoutTroop arrays
                // and read back by OpenLordsHallMission through BuildPacketRoster. Defenders are
                // carried in the LordsHallDefender arrays.
                missionKind = SpNativeMissionKind.SiegeLordsHall;
                settlementId = siegeSettlement.StringId ?? "";
                sceneName = identityScene;
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE KEEP] Built SiegeLordsHallSceneIdentity battleId=" + e + " " +
                    $"settlement={settlementId} scene={sceneName} wallLevel={sceneUpgradeLevel} " +
                    $"selectedTypes={hideoutTroopCharacterIds.Length} selectedTotal={hideoutTroopCounts.Sum()} " +
                    $"defenderTypes={lordsHallDefenderTroopCharacterIds.Length} defenderTotal={lordsHallDefenderTroopCounts.Sum()}");
            }
            else if (TryResolveVillageBattleIdentity(d, out Settlement villageBattleSettlement, out string villageScene, out sceneUpgradeLevel, out string villageBattleReason) && villageBattleSettlement != null)
            {
                // For a village fight, the scene and level come from the village_center location
                // resolved by TryResolveVillageBattleIdentity.
                missionKind = SpNativeMissionKind.VillageBattle;
                settlementId = villageBattleSettlement.StringId ?? "";
                sceneName = villageScene;
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE VILLAGE] Built VillageBattle SceneIdentity battleId=" + e + " " +
                    $"settlement={settlementId} scene={sceneName} upgradeLevel={sceneUpgradeLevel} " +
                    $"eventType={d.EventType} isRaid={(d.IsRaid ? 1 : 0)} playerSide={d.PlayerSide}");
            }
            else if (d.EventType == MapEvent.BattleTypes.Siege || d.IsSiegeAssault)
            {
                // A siege event whose wall and keep attempts both failed is still sent as a field
                // battle. identityReason here was last written by the keep attempt.
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE SIEGE] Siege identity fallback to field battle battleId=" + e + ": " + identityReason);
            }
            else if (d.IsRaid || (d.MapEventSettlement?.IsVillage ?? false))
            {
                // Raid or village events are refused when no village scene identity was resolved,
                // instead of running as a field battle. villageBattleReason names which check in
                // TryResolveVillageBattleIdentity failed.
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE VILLAGE] Refusing field-battle mission kind for raid/village event " +
                    $"battleId={e} eventType={d.EventType} isRaid={(d.IsRaid ? 1 : 0)} " +
                    $"settlement={d.MapEventSettlement?.StringId ?? "none"} fieldScene={sceneName} reason={villageBattleReason}. Native village raid fights use StartVillageBattleMission/OpenBattleMission(scene,true).");
                // The exception leaves this method, so no packet is returned for this battle.
                throw new InvalidOperationException("Cannot start raid/village battle without a village scene identity: " + villageBattleReason);
            }

            // Forward the native map event type.
            byte sourceMapEventType = (byte)d.EventType;

            // A field battle that interrupts a merged siege is flagged so clients can build the
            // matching handoff mission.
            bool isMergedSiegeInterruption = false;
            // These defaults are sent when the battle is not a merged-siege interruption or when
            // no SiegeSyncBehavior instance exists.
            string mergedSiegeInterruptionSettlementId = "";
            bool mergedSiegeInterruptionClientParticipates = false;
            string mergedSiegeInterruptionReason = "";
            // Only field battles are checked here. With a null SiegeSyncBehavior.Instance, the ?.
            // call yields null, which is not == true, so this branch is skipped and the out values
            // keep their defaults.
            if (missionKind == SpNativeMissionKind.FieldBattle &&
                SiegeSyncBehavior.Instance?.TryGetHostActiveMergedSiegeInterruptionContext(
                    d,
                    out mergedSiegeInterruptionSettlementId,
                    out mergedSiegeInterruptionClientParticipates,
                    out mergedSiegeInterruptionReason) == true)
            {
                isMergedSiegeInterruption = true;
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE MERGED-SIEGE INTERRUPT] Field battle handoff battleId=" + e + " " +
                    $"sourceEvent={d.EventType} settlement={mergedSiegeInterruptionSettlementId} " +
                    $"clientParticipates={(mergedSiegeInterruptionClientParticipates ? 1 : 0)} " +
                    "reason=" + mergedSiegeInterruptionReason);
            }
            else if (missionKind == SpNativeMissionKind.FieldBattle &&
                (SiegeSyncBehavior.Instance?.IsHostMergedSiegeActive(null) ?? false) &&
                SiegeSyncBehavior.IsMergedSiegeFieldInterruptionSource(d.EventType))
            {
                // A merged siege is active but no interruption context was found for this field battle.
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE MERGED-SIEGE INTERRUPT] MetadataSkipped battleId=" + e + " " +
                    $"sourceEvent={d.EventType} settlement={d.MapEventSettlement?.StringId ?? "none"} " +
                    $"playerSide={d.PlayerSide} " +
                    $"attackerLeader={d.AttackerSide?.LeaderParty?.MobileParty?.StringId ?? "none"} " +
                    $"defenderLeader={d.DefenderSide?.LeaderParty?.MobileParty?.StringId ?? "none"} " +
                    "reason=" + mergedSiegeInterruptionReason);
            }

            // Both wall and keep missions turn on defender filtering. BuildSidePartyIds and
            // BuildSideComposition then drop defender parties for which
            // ShellGuard.FindPartyProblem reports a problem against the siege settlement. Attacker
            // lists are built without this filtering.
            bool lordsHallFullRosters = missionKind == SpNativeMissionKind.SiegeWithDeployment ||
                                        missionKind == SpNativeMissionKind.SiegeLordsHall;
            // The manifest is built before the composition, because BuildSideComposition checks
            // each enrolled party against it in order. Both walk the leader first, then Parties,
            // with the same skip rule, so their entries line up one to one.
            string[] attackerManifest = BuildSidePartyIds(d.AttackerSide, "attacker");
            string[] defenderManifest = BuildSidePartyIds(d.DefenderSide, "defender", lordsHallFullRosters, siegeSettlement);
            BattlePartyRef[] attackerComposition = BuildSideComposition(d.AttackerSide, attackerManifest, "attacker");
            BattlePartyRef[] defenderComposition = BuildSideComposition(d.DefenderSide, defenderManifest, "defender", lordsHallFullRosters, siegeSettlement);
            // Ghost ids are logged for matching with the manifests below: EncodePartyId sends each
            // ghost party as an empty string, which DisplayPartyId prints as <CLIENT-MAIN>.
            string joined = string.Join(",", CoopSession.GhostPartyIds);
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] GhostPartyIds=[" + joined + "]");
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] AttackerPartyIds=[" + string.Join(",", attackerManifest.Select(new Func<string, string>(DisplayPartyId))) + "]");
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] DefenderPartyIds=[" + string.Join(",", defenderManifest.Select(new Func<string, string>(DisplayPartyId))) + "]");
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] CompositionManifest battleId=" + e + " " +
                $"attackerParties={attackerComposition.Length} attackerHealthy={attackerComposition.Sum(x => x.HealthyCount)} " +
                $"defenderParties={defenderComposition.Length} defenderHealthy={defenderComposition.Sum(x => x.HealthyCount)}");
            // Both sides' manifests and compositions go to agent telemetry under the "build-send"
            // tag, next to the diagnostic log lines above.
            global::Spectating.AgentTelemetry.LogPartyManifest("HOST", e, "build-send", "attacker", attackerManifest, attackerComposition);
            global::Spectating.AgentTelemetry.LogPartyManifest("HOST", e, "build-send", "defender", defenderManifest, defenderComposition);
            // IsSallyOut and IsReliefForceAttack are always false from this builder.
            // OpenSiegeMission passes them on unchanged to the native siege opener.
            return new SceneIdentityPacket
            {
                BattleId = e,
                SceneName = sceneName,
                RandomTerrainSeed = num,
                PatchPosX = normalizedCoordinates.x,
                PatchPosY = normalizedCoordinates.y,
                PatchEncounterDir = encounterDir,
                TerrainType = terrainType,
                CampaignTimeTicks = (long)Campaign.CurrentTime,
                TimeOfDay = num2,
                RainDensity = num3,
                SnowDensity = num4,
                HasAtmosphereSnapshot = flag,
                HasFullAtmosphereSnapshot = flag,
                AtmosphereSnapshot = atmosphereSnapshot,
                HostIsAttacker = hostIsAttacker,
                ClientIsHostAlly = f,
                BattleMode = (byte)g,
                NoDurableOutcome = h,
                AttackerPartyStringIds = attackerManifest,
                DefenderPartyStringIds = defenderManifest,
                AttackerPartyRefs = attackerComposition,
                DefenderPartyRefs = defenderComposition,
                MissionKind = (byte)missionKind,
                SettlementId = settlementId,
                SceneUpgradeLevel = sceneUpgradeLevel,
                HasAnySiegeTower = hasAnySiegeTower,
                IsSallyOut = false,
                IsReliefForceAttack = false,
                WallHitPointPercentages = wallHitPoints,
                AttackerSiegeEngines = attackerSiegeEngines,
                DefenderSiegeEngines = defenderSiegeEngines,
                HideoutTroopCharacterIds = hideoutTroopCharacterIds,
                HideoutTroopCounts = hideoutTroopCounts,
                LordsHallDefenderTroopCharacterIds = lordsHallDefenderTroopCharacterIds,
                LordsHallDefenderTroopCounts = lordsHallDefenderTroopCounts,
                SourceMapEventType = sourceMapEventType,
                IsMergedSiegeInterruption = isMergedSiegeInterruption,
                MergedSiegeInterruptionSettlementId = mergedSiegeInterruptionSettlementId,
                MergedSiegeInterruptionClientParticipates = mergedSiegeInterruptionClientParticipates
            };
        }

        /// <summary>
        /// Succeeds only for a siege assault at a fortification that has a Town and is in the
        /// OnTheWalls state. On success it returns the center scene at the town's wall level, the
        /// wall section hit-point ratios, whether the attacker has a prepared or active siege
        /// tower, and both sides' engine entries. On failure, reason names the first check that
        /// failed.
        /// </summary>
        private static bool TryResolveSiegeIdentity(MapEvent mapEvent, out Settlement settlement, out string sceneName, out int wallLevel, out float[] wallHitPoints, out bool hasAnySiegeTower, out SceneSiegeEngineEntry[] attackerSiegeEngines, out SceneSiegeEngineEntry[] defenderSiegeEngines, out string reason)
        {
            settlement = null;
            sceneName = "";
            wallLevel = 0;
            wallHitPoints = Array.Empty<float>();
            hasAnySiegeTower = false;
            attackerSiegeEngines = Array.Empty<SceneSiegeEngineEntry>();
            defenderSiegeEngines = Array.Empty<SceneSiegeEngineEntry>();
            reason = "not-siege";
            if (mapEvent == null)
                return false;
            // Both conditions are required. A Siege event that is not an assault, or an assault of
            // another event type, is rejected with both values written into the reason.
            if (mapEvent.EventType != MapEvent.BattleTypes.Siege || !mapEvent.IsSiegeAssault)
            {
                reason = "eventType=" + mapEvent.EventType + ";isSiegeAssault=" + mapEvent.IsSiegeAssault;
                return false;
            }

            settlement = mapEvent.MapEventSettlement;
            // Villages, hideouts and missing settlements fail here, before any scene lookup.
            if (settlement == null || !settlement.IsFortification)
            {
                reason = "missing-fortification-settlement";
                return false;
            }

            // Only the wall phase is handled here. A settlement already InTheLordsHall fails this
            // check and is handled by TryResolveLordsHallSiegeIdentity instead.
            if (settlement.CurrentSiegeState != Settlement.SiegeState.OnTheWalls)
            {
                reason = "settlement-state=" + settlement.CurrentSiegeState;
                return false;
            }

            if (settlement.Town == null)
            {
                reason = "settlement-town-missing";
                return false;
            }

            try
            {
                wallLevel = settlement.Town.GetWallLevel();
                // Any exception from these lookups is caught below and turned into the reason, so
                // the caller moves on to the next resolution instead of failing the whole build.
                sceneName = settlement.LocationComplex.GetLocationWithId("center").GetSceneName(wallLevel);
                // A null ratio list becomes an empty array. An empty array later fails the
                // missing-wall-hit-points check in ValidateSiegeMissionOpen when the mission
                // opens.
                wallHitPoints = settlement.SettlementWallSectionHitPointsRatioList?.ToArray() ?? Array.Empty<float>();
                // The settlement's own siege event is preferred. The player's siege event is used
                // when the settlement references none.
                SiegeEvent siegeEvent = settlement.SiegeEvent ?? PlayerSiege.PlayerSiegeEvent;
                if (siegeEvent == null)
                {
                    reason = "siege-event-missing";
                    return false;
                }

                ISiegeEventSide attackerSide = siegeEvent.GetSiegeEventSide(BattleSideEnum.Attacker);
                ISiegeEventSide defenderSide = siegeEvent.GetSiegeEventSide(BattleSideEnum.Defender);
                var attackerEngines = attackerSide == null
                    ? new List<MissionSiegeWeapon>()
                    : siegeEvent.GetPreparedAndActiveSiegeEngines(attackerSide);
                var defenderEngines = defenderSide == null
                    ? new List<MissionSiegeWeapon>()
                    : siegeEvent.GetPreparedAndActiveSiegeEngines(defenderSide);
                // Only the attacker engines are searched for a tower. The result is sent as
                // HasAnySiegeTower.
                hasAnySiegeTower = attackerEngines.Exists(e => e.Type == DefaultSiegeEngineTypes.SiegeTower);
                attackerSiegeEngines = ToEngineEntries(attackerEngines);
                defenderSiegeEngines = ToEngineEntries(defenderEngines);

                // This check runs after the engine lists are filled, so a failed result can still
                // carry a wall level, wall ratios and engines in its out values.
                if (string.IsNullOrEmpty(sceneName))
                {
                    reason = "empty-settlement-scene";
                    return false;
                }

                reason = "ok";
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions become "TypeName:message". The keep and village resolvers use the
                // same format but take the base exception's message.
                reason = ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the map event is a siege assault and the resolved settlement is
        /// in the InTheLordsHall state. A null map event returns false, even though the settlement
        /// lookup itself has player-siege fallbacks.
        /// </summary>
        internal static bool IsSettlementUnderSiege(MapEvent mapEvent)
        {
            Settlement settlement = ResolveSettlementForMapEvent(mapEvent);
            if (mapEvent == null || !mapEvent.IsSiegeAssault)
                return false;

            return settlement != null &&
                   settlement.CurrentSiegeState == Settlement.SiegeState.InTheLordsHall;
        }

        /// <summary>
        /// Checks that the native keep-defender priority list is non-empty for the settlement of
        /// intendedMapEvent, and reports how many troops it holds. The settlement must be a
        /// fortification in the InTheLordsHall state.
        /// </summary>
        internal static bool TryCountLordsHallDefenders(MapEvent intendedMapEvent, out int defenderPriorityCount, out string reason)
        {
            defenderPriorityCount = 0;
            reason = "ok";
            Settlement settlement = ResolveSettlementForMapEvent(intendedMapEvent);
            if (settlement?.IsFortification != true)
            {
                reason = "missing-fortification-settlement";
                return false;
            }

            if (settlement.CurrentSiegeState != Settlement.SiegeState.InTheLordsHall)
            {
                reason = "state=" + settlement.CurrentSiegeState;
                return false;
            }

            MapEvent localMapEvent = intendedMapEvent;
            // A missing or finalized event cannot be counted, so the player's current map event is
            // tried in its place. That event must also be live.
            if (localMapEvent == null || localMapEvent.IsFinalized)
                localMapEvent = MapEvent.PlayerMapEvent;
            if (localMapEvent == null || localMapEvent.IsFinalized)
            {
                reason = localMapEvent == null ? "missing-player-map-event" : "player-map-event-finalized";
                return false;
            }

            if (!localMapEvent.IsSiegeAssault)
            {
                reason = "player-map-event-not-siege-assault type=" + localMapEvent.EventType;
                return false;
            }

            string localMapEventSettlementId = localMapEvent.MapEventSettlement?.StringId ?? "";
            // Ordinal id comparison. An event with no settlement compares as the empty string and
            // fails.
            if (!string.Equals(localMapEventSettlementId, settlement.StringId, StringComparison.Ordinal))
            {
                reason = "player-map-event-settlement-mismatch expected=" + settlement.StringId + " actual=" + localMapEventSettlementId;
                return false;
            }

            // The count is the number of troops the lords-hall model selects for the defender
            // side, capped by MaxDefenderSideTroopCount.
            var lordsHallModel = Campaign.Current.Models.SiegeLordsHallFightModel;
            FlattenedTroopRoster priority = lordsHallModel
                .GetPriorityListForLordsHallFightMission(localMapEvent, BattleSideEnum.Defender, lordsHallModel.MaxDefenderSideTroopCount);
            defenderPriorityCount = priority.Troops.Count<CharacterObject>();
            if (defenderPriorityCount <= 0)
            {
                reason = "defender-priority=0";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the map event's settlement first, then the besieged settlement of the player's
        /// siege event, then PlayerSiege.BesiegedSettlement. The result is null only when all three
        /// are null.
        /// </summary>
        private static Settlement ResolveSettlementForMapEvent(MapEvent mapEvent) =>
            mapEvent?.MapEventSettlement
            ?? PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement
            ?? PlayerSiege.BesiegedSettlement;

        /// <summary>
        /// Builds the keep-fight identity: the lordshall scene at the town's wall level, the
        /// defender priority list grouped by troop type, and an attacker selection sized from the
        /// defender count. Any failure returns false, with reason naming the failing step.
        /// </summary>
        private static bool TryResolveLordsHallSiegeIdentity(
            MapEvent mapEvent,
            out Settlement settlement,
            out string sceneName,
            out int wallLevel,
            out string[] attackerTroopIds,
            out int[] attackerTroopCounts,
            out string[] defenderTroopIds,
            out int[] defenderTroopCounts,
            out string reason)
        {
            settlement = null;
            sceneName = "";
            wallLevel = 0;
            attackerTroopIds = Array.Empty<string>();
            attackerTroopCounts = Array.Empty<int>();
            defenderTroopIds = Array.Empty<string>();
            defenderTroopCounts = Array.Empty<int>();
            reason = "not-lords-hall";
            if (!IsSettlementUnderSiege(mapEvent))
            {
                // The reason reads the state of the map event's own settlement. It reads "none"
                // when the map event or its settlement is null.
                reason = "state=" + (mapEvent?.MapEventSettlement?.CurrentSiegeState.ToString() ?? "none");
                return false;
            }

            settlement = ResolveSettlementForMapEvent(mapEvent);
            if (settlement == null || !settlement.IsFortification || settlement.Town == null)
            {
                reason = "missing-fortification-settlement";
                return false;
            }

            try
            {
                wallLevel = settlement.Town.GetWallLevel();
                // The keep scene is the lordshall location at the same wall level. A missing
                // location complex or location gives an empty name, which fails just below.
                sceneName = settlement.LocationComplex?.GetLocationWithId("lordshall")?.GetSceneName(wallLevel) ?? "";
                if (string.IsNullOrEmpty(sceneName))
                {
                    reason = "empty-lordshall-scene";
                    return false;
                }

                // When the native model selects no keep defenders, the whole keep identity fails,
                // and BuildBattleSceneIdentity moves on to the village and field paths.
                if (!TryCountLordsHallDefenders(mapEvent, out int rosterTotal, out string rosterReason))
                {
                    reason = "no-native-keep-defenders:" + rosterReason;
                    return false;
                }

                var lordsHallModel = Campaign.Current.Models.SiegeLordsHallFightModel;
                // Defender types come from a fresh priority-list call and are counted per
                // unwounded troop. These arrays are what TryGetLordsHallDefenderSelectionCount can
                // fall back to on a peer whose own model selects no defenders.
                CollectFlattenedTypes(
                    lordsHallModel.GetPriorityListForLordsHallFightMission(mapEvent, BattleSideEnum.Defender, lordsHallModel.MaxDefenderSideTroopCount),
                    out defenderTroopIds,
                    out defenderTroopCounts);
                // The attacker cap is rosterTotal times the model's attacker-to-defender ratio,
                // rounded, then limited to at most MaxAttackerSideTroopCount and at least 1.
                // Example: 20 defenders with a ratio of 0.5 and a cap of 15 give 10. A ratio of
                // 1.0 would give 20, cut down to 15.
                int requestedTotal = MathF.Max(1,
                    MathF.Min(lordsHallModel.MaxAttackerSideTroopCount,
                             MathF.Round(rosterTotal * lordsHallModel.AttackerDefenderTroopCountRatio)));
                TroopRoster selectedAttackers = SelectLordsHallAttackers(mapEvent, requestedTotal);
                CollectRosterTypes(selectedAttackers, out attackerTroopIds, out attackerTroopCounts);
                // mapEvent is non-null here, because IsSettlementUnderSiege returned false for a
                // null event.
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE KEEP] LordsHall roster battle=" + (mapEvent.StringId ?? "none") + " " +
                    $"defenderPriority={rosterTotal} attackerCap={requestedTotal} " +
                    $"selectedTotal={selectedAttackers.TotalManCount} defenderSelectedTotal={defenderTroopCounts.Sum()}");
                reason = "ok";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Pools the member rosters of every attacker-side party, or the main party's roster if
        /// that pool holds nobody. It removes wounded entries from the flattened copy and asks
        /// MobilePartyHelper.GetStrongestAndPriorTroops for at most requestedTotal of them, and at
        /// least 1. A null result becomes an empty dummy roster, so callers can always flatten or
        /// count it.
        /// </summary>
        private static TroopRoster SelectLordsHallAttackers(MapEvent mapEvent, int requestedTotal)
        {
            var roster = TroopRoster.CreateDummyTroopRoster();
            if (mapEvent?.AttackerSide != null)
            {
                foreach (MapEventParty party in mapEvent.AttackerSide.Parties)
                {
                    TroopRoster partyRoster = party?.Party?.MobileParty?.MemberRoster;
                    if (partyRoster != null)
                        roster.Add(partyRoster);
                }
            }

            // This fallback runs when no attacker party had a member roster, or when all of them
            // were empty.
            if (roster.TotalManCount <= 0)
            {
                TroopRoster fallbackRoster = MobileParty.MainParty?.MemberRoster;
                if (fallbackRoster != null)
                    roster.Add(fallbackRoster);
            }

            FlattenedTroopRoster flattened = roster.ToFlattenedRoster();
            // Wounded entries are removed before selection, so only healthy troops are offered to
            // the helper.
            flattened.RemoveIf(element => element.IsWounded);
            return MobilePartyHelper.GetStrongestAndPriorTroops(flattened, Math.Max(1, requestedTotal), true) ?? TroopRoster.CreateDummyTroopRoster();
        }

        /// <summary>
        /// Converts a roster into parallel id and count arrays, with one entry per roster element
        /// in roster order. Elements without a character id, or with a count of zero or less, are
        /// skipped, so index i of both arrays always describes the same troop.
        /// </summary>
        private static void CollectRosterTypes(TroopRoster roster, out string[] characterIds, out int[] counts)
        {
            var ids = new List<string>();
            var values = new List<int>();
            if (roster != null)
            {
                for (int i = 0; i < roster.Count; i++)
                {
                    TroopRosterElement element = roster.GetElementCopyAtIndex(i);
                    string id = element.Character?.StringId ?? "";
                    if (!string.IsNullOrEmpty(id) && element.Number > 0)
                    {
                        ids.Add(id);
                        values.Add(element.Number);
                    }
                }
            }

            characterIds = ids.ToArray();
            counts = values.ToArray();
        }

        /// <summary>
        /// Groups a flattened roster by character id, with each unwounded element adding 1 to its
        /// id's count. Example: three unwounded copies of one troop and one wounded copy give a
        /// count of 3. Keys and Values of an unmodified dictionary enumerate in the same order, so
        /// the two arrays stay aligned.
        /// </summary>
        private static void CollectFlattenedTypes(FlattenedTroopRoster roster, out string[] characterIds, out int[] counts)
        {
            var byType = new Dictionary<string, int>(StringComparer.Ordinal);
            if (roster != null)
            {
                foreach (FlattenedTroopRosterElement element in roster)
                {
                    string id = element.Troop?.StringId ?? "";
                    if (!string.IsNullOrEmpty(id) && !element.IsWounded)
                    {
                        if (!byType.ContainsKey(id))
                            byType[id] = 0;
                        byType[id]++;
                    }
                }
            }

            characterIds = byType.Keys.ToArray();
            counts = byType.Values.ToArray();
        }

        /// <summary>
        /// Builds the hideout packet: mission kind 2, the hideout_center scene, a terrain seed of
        /// 0, and a defender manifest holding a single hideout marker instead of real parties.
        /// Troops come from HideoutCoopMenuBehavior.PendingMergedHideoutTroops, and the ambush
        /// choice from SpNativeBattleBehavior.NextHideoutIsAmbush. Fields not set here, such as
        /// patch position and siege data, keep their defaults.
        /// </summary>
        public static SceneIdentityPacket BuildHideoutSceneIdentity(MapEvent d, string e, Settlement f)
        {
            string sceneName = ResolveHideoutScene(f);
            string[] attackerManifest = BuildSidePartyIds(d.AttackerSide, "attacker");
            // Hideout defenders are not listed by party. Receivers get only this marker for the
            // defending side.
            string[] defenderManifest = new string[] { "<BT:HIDEOUT>" };
            bool hostIsAttacker = d.PlayerSide == BattleSideEnum.Attacker;
            float timeOfDay = 0f;
            float rainDensity = 0f;
            float snowDensity = 0f;
            SceneAtmosphereSnapshot atmosphereSnapshot = default;
            // Uses the same weather capture as field battles, labelled "hideout" in the log.
            bool hasAtmosphere = TryCaptureAtmosphere("hideout", out timeOfDay, out rainDensity, out snowDensity, out atmosphereSnapshot);
            string joined = string.Join(",", CoopSession.GhostPartyIds);
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] GhostPartyIds=[" + joined + "]");
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] settlement=" + (f?.StringId ?? "?") + " scene='" + sceneName + "' " +
                $"hostIsAttacker={hostIsAttacker} attacker=[{string.Join(",", attackerManifest.Select(new Func<string, string>(DisplayPartyId)))}] " +
                "defender=[" + string.Join(",", defenderManifest.Select(new Func<string, string>(DisplayPartyId))) + "]");
            // Only healthy counts are sent for each troop type. An empty or null pending roster
            // gives empty arrays.
            CollectHealthyRosterTypes(HideoutCoopMenuBehavior.PendingMergedHideoutTroops, out string[] troopIds, out int[] troopCounts);
            return new SceneIdentityPacket
            {
                BattleId = e,
                MissionKind = 2,
                SettlementId = f?.StringId ?? "",
                HideoutSettlementId = f?.StringId ?? "",
                SceneName = sceneName,
                RandomTerrainSeed = 0,
                CampaignTimeTicks = (long)Campaign.CurrentTime,
                TimeOfDay = timeOfDay,
                RainDensity = rainDensity,
                SnowDensity = snowDensity,
                HasAtmosphereSnapshot = hasAtmosphere,
                HasFullAtmosphereSnapshot = hasAtmosphere,
                AtmosphereSnapshot = atmosphereSnapshot,
                HostIsAttacker = hostIsAttacker,
                ClientIsHostAlly = true,
                AttackerPartyStringIds = attackerManifest,
                DefenderPartyStringIds = defenderManifest,
                HideoutIsAmbush = SpNativeBattleBehavior.NextHideoutIsAmbush,
                HideoutTroopCharacterIds = troopIds,
                HideoutTroopCounts = troopCounts
            };
        }

        /// <summary>
        /// Reads the weather at the main party's map position from MapWeatherModel and converts it
        /// with AtmosphereSync.ToSnapshot. On any exception, every output keeps its zero or default
        /// value and the method returns false.
        /// </summary>
        private static bool TryCaptureAtmosphere(string context, out float timeOfDay, out float rainDensity, out float snowDensity, out SceneAtmosphereSnapshot snapshot)
        {
            timeOfDay = 0f;
            rainDensity = 0f;
            snowDensity = 0f;
            snapshot = default;
            try
            {
                AtmosphereInfo atmosphere = Campaign.Current.Models.MapWeatherModel.GetAtmosphereModel(MobileParty.MainParty.Position);
                timeOfDay = atmosphere.TimeInfo.TimeOfDay;
                rainDensity = atmosphere.RainInfo.Density;
                snowDensity = atmosphere.SnowInfo.Density;
                snapshot = global::Spectating.AtmosphereSync.ToSnapshot(atmosphere);
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE WEATHER] Captured " + context + " atmosphere " +
                    $"tod={timeOfDay:0.00} rain={rainDensity:0.00} snow={snowDensity:0.00} " +
                    $"fog={snapshot.FogDensity:0.00} season={snapshot.Season} " +
                    "atmo=" + snapshot.AtmosphereName + " interp=" + snapshot.InterpolatedAtmosphereName);
                return true;
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE WEATHER] Atmosphere capture failed context=" + context + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Succeeds only when the map event's settlement is a village that has a LocationComplex
        /// and a non-blank village_center scene. The event type is not checked, so any event at a
        /// village qualifies, whether or not it is a raid.
        /// </summary>
        private static bool TryResolveVillageBattleIdentity(
            MapEvent mapEvent,
            out Settlement settlement,
            out string sceneName,
            out int upgradeLevel,
            out string reason)
        {
            settlement = null;
            sceneName = "";
            upgradeLevel = 0;
            reason = "not-village-battle";
            if (mapEvent == null)
            {
                reason = "map-event-missing";
                return false;
            }

            settlement = mapEvent.MapEventSettlement;
            if (settlement?.IsVillage != true)
            {
                reason = "settlement-not-village settlement=" + (settlement?.StringId ?? "none");
                return false;
            }

            if (settlement.LocationComplex == null)
            {
                reason = "missing-location-complex settlement=" + (settlement.StringId ?? "none");
                return false;
            }

            try
            {
                // A settlement that is not a town always uses level 1. Only a town with a Town
                // component takes its wall level.
                upgradeLevel = settlement.IsTown && settlement.Town != null ? settlement.Town.GetWallLevel() : 1;
                sceneName = settlement.LocationComplex.GetScene("village_center", upgradeLevel);
                if (string.IsNullOrWhiteSpace(sceneName))
                {
                    reason = "empty-village-center-scene settlement=" +
                        (settlement.StringId ?? "none") + " upgradeLevel=" + upgradeLevel;
                    return false;
                }

                reason = "ok";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Returns empty arrays for a null or empty roster. Each kept entry counts only healthy
        /// men: an element of 10 with 3 wounded is sent as 7, and types with no healthy men are
        /// dropped.
        /// </summary>
        private static void CollectHealthyRosterTypes(TroopRoster attackerRoster, out string[] troopIds, out int[] troopCounts)
        {
            troopIds = Array.Empty<string>();
            troopCounts = Array.Empty<int>();
            if (attackerRoster == null || attackerRoster.TotalManCount <= 0) return;
            TaleWorlds.Library.MBList<TroopRosterElement> elements = attackerRoster.GetTroopRoster();
            if (elements == null || elements.Count == 0) return;
            var ids = new List<string>();
            var counts = new List<int>();
            foreach (TroopRosterElement el in elements)
            {
                string tid = el.Character?.StringId ?? "";
                int alive = el.Number - el.WoundedNumber;
                if (string.IsNullOrWhiteSpace(tid) || alive <= 0) continue;
                ids.Add(tid);
                counts.Add(alive);
            }
            troopIds = ids.ToArray();
            troopCounts = counts.ToArray();
            global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST SPNATIVE HIDEOUT] scene identity carries selected roster types={troopIds.Length} total={troopCounts.Sum()}");
        }

        // The hideout battle is fought in the hideout_center location scene, not in the settlement's outer scene.
        private static string ResolveHideoutScene(Settlement settlement)
        {
            // Scene level 0 is requested. A missing link or an exception ends in the fallback
            // scene below.
            try
            {
                string direct = settlement?.LocationComplex?.GetLocationWithId("hideout_center")?.GetSceneName(0);
                if (!string.IsNullOrEmpty(direct))
                    return direct;
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] hideout_center location/scene missing for '" + (settlement?.StringId ?? "?") + "'");
            }
            catch (Exception ex) { global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] Scene resolution failed: " + ex.Message); }
            // This fixed hideout scene is used when the hideout_center location or its scene name
            // cannot be resolved.
            return "hideout_sea_a";
        }

        // Builds the merged player roster for a hideout battle: each attacking party contributes its
        // strongest troops up to an equal share of the native hideout troop limit.
        public static FlattenedTroopRoster BuildMergedHideoutRoster(MapEvent d)
        {
            // This label only tags the log lines and is chosen from CoopSession.IsClient.
            string roleTag = CoopSession.IsClient ? "CLIENT" : "HOST";
            TroopRoster pendingHost = HideoutCoopMenuBehavior.PendingMergedHideoutTroops;
            // On the host, a roster already chosen in the hideout menu is used as-is and skips the
            // equal-share split below.
            if (CoopSession.IsHost && pendingHost != null && pendingHost.TotalManCount > 0)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[{roleTag} SPNATIVE HIDEOUT] using MENU-2 chosen roster types={pendingHost.GetTroopRoster()?.Count ?? 0} " +
                    $"total={pendingHost.TotalManCount}");
                return pendingHost.ToFlattenedRoster();
            }

            MobileParty main = MobileParty.MainParty;
            int maxTroops = 1;
            try
            {
                // The model's limit is floored at 1, and stays 1 if the model throws.
                maxTroops = Math.Max(1, Campaign.Current.Models.BanditDensityModel
                    .GetMaximumTroopCountForHideoutMission(main, true));
            }
            catch (Exception ex)
            { global::Diagnostics.DiagnosticLog2.WriteLine($"[{roleTag} SPNATIVE HIDEOUT] max-troop model failed, using 1: " + ex.Message); }

            var attackerParties = new List<MobileParty>();
            if (d?.AttackerSide != null)
            {
                foreach (MapEventParty mapEventParty in d.AttackerSide.Parties)
                {
                    MobileParty party = mapEventParty?.Party?.MobileParty;
                    // Each mobile party is added once, even if it appears more than once on the
                    // attacker side.
                    if (party != null && !attackerParties.Contains(party))
                        attackerParties.Add(party);
                }
            }

            // With no attacker parties found, the main party alone takes the whole limit.
            if (attackerParties.Count == 0)
                attackerParties.Add(main);

            // Integer division: 9 allowed troops over 2 parties gives 4 each, 8 in total. 3 troops
            // over 5 parties still gives 1 each, so the sum can exceed maxTroops.
            int perPartyCap = Math.Max(1, maxTroops / attackerParties.Count);
            TroopRoster roster = TroopRoster.CreateDummyTroopRoster();
            foreach (MobileParty party in attackerParties)
            {
                bool isMain = party == main;
                // isMain is passed as the helper's third argument, so only the main party gets
                // true here.
                TroopRoster taken = MobilePartyHelper.GetStrongestAndPriorTroops(party, perPartyCap, isMain);
                if (taken != null)
                    roster.Add(taken);
                global::Diagnostics.DiagnosticLog2.WriteLine($"[{roleTag} SPNATIVE HIDEOUT] merged-roster party='{party.StringId}' isMain={isMain} " +
                    $"took={taken?.TotalManCount ?? 0}");
            }

            global::Diagnostics.DiagnosticLog2.WriteLine($"[{roleTag} SPNATIVE HIDEOUT] merged playerTroops parties={attackerParties.Count} perParty={perPartyCap} " +
                $"maxTotal={maxTroops} total={roster.TotalManCount}");
            // Returns null when no party contributed anyone, rather than an empty roster.
            return roster.TotalManCount > 0 ? roster.ToFlattenedRoster() : null;
        }

        // Ordered party ids of one side: the leader first, then every other party in side order.
        private static string[] BuildSidePartyIds(MapEventSide d, string e, bool f = false, Settlement siegeSettlement = null)
        {
            // Null parties, parties rejected by ShouldSkipDefenderParty, and parties for which
            // EncodePartyId returns null are left out. index counts every slot of Parties, skipped
            // ones included, so trace labels match positions in Parties.
            if (d == null) return Array.Empty<string>();
            var result = new List<string>();
            var leader = d.LeaderParty;
            // The leader's skip check receives e as the role. Only a side labelled "defender" with
            // f set can drop its leader.
            bool leaderSkipped = ShouldSkipDefenderParty(leader, e, e + "[leader]", f, siegeSettlement, true);

            if (!leaderSkipped)
            {
                string leaderString = EncodePartyId(leader, e + "[leader]");
                if (leaderString != null) result.Add(leaderString);
            }
            int index = 0;
            foreach (MapEventParty mapEventParty in d.Parties)
            {
                if (mapEventParty?.Party == null) { index++; continue; }
                if (mapEventParty.Party == leader) { index++; continue; } // counted once, as the leader

                if (ShouldSkipDefenderParty(mapEventParty.Party, e, $"{e}[Parties[{index}]]", f, siegeSettlement, true))
                {
                    index++;
                    continue;
                }

                string text = EncodePartyId(mapEventParty.Party, $"{e}[Parties[{index}]]");
                if (text != null) result.Add(text);
                index++;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Builds one BattlePartyRef per party in the same walk as BuildSidePartyIds. logSkip is
        /// false, so skipped defenders are not logged a second time. Each enrolled party consumes
        /// the next manifest entry, and that entry's id is written into the ref.
        /// </summary>
        private static BattlePartyRef[] BuildSideComposition(MapEventSide side, string[] manifest, string role, bool lordsHallSiege = false, Settlement siegeSettlement = null)
        {
            if (side == null)
                return Array.Empty<BattlePartyRef>();

            var refs = new List<BattlePartyRef>();
            int index = 0;
            var leader = side.LeaderParty;
            if (!ShouldSkipDefenderParty(leader, role, role + "[leader]:composition", lordsHallSiege, siegeSettlement, false))
                EnrollParty(leader, role + "[leader]");

            int partyIndex = 0;
            foreach (MapEventParty mapEventParty in side.Parties)
            {
                if (mapEventParty?.Party == null) { partyIndex++; continue; }
                if (mapEventParty.Party == leader) { partyIndex++; continue; }
                if (ShouldSkipDefenderParty(mapEventParty.Party, role, $"{role}[Parties[{partyIndex}]]:composition", lordsHallSiege, siegeSettlement, false))
                {
                    partyIndex++;
                    continue;
                }

                EnrollParty(mapEventParty.Party, $"{role}[Parties[{partyIndex}]]");
                partyIndex++;
            }

            // index advances only inside EnrollParty, once per consumed manifest entry. A
            // difference from the manifest length means the two walks disagreed, and it is only
            // logged.
            if (index != manifest.Length)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] Composition manifest marker count mismatch side=" + role + " " +
                    $"markers={manifest.Length} refs={refs.Count} consumed={index}");
            }

            return refs.ToArray();

            // This local function shares index, refs, manifest, role and side with the enclosing
            // method.
            void EnrollParty(PartyBase party, string traceLabel)
            {
                // A party without a mobile party produces no ref and consumes no manifest entry.
                if (party?.MobileParty == null)
                    return;

                string text = EncodePartyId(party, traceLabel + ":composition");
                if (text == null)
                    return;

                // When there are more enrolled parties than manifest entries, the extra party gets
                // no ref.
                if (index >= manifest.Length)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] " + traceLabel + ": composition marker overflow side=" + role + " " + $"marker={DisplayPartyId(text)} markers={manifest.Length}");
                    return;
                }

                string expected = manifest[index++];
                // On a mismatch the manifest id is kept, so the ids in the ref arrays stay equal
                // to the party id arrays sent beside them.
                if (!string.Equals(text, expected, StringComparison.Ordinal))
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] " + traceLabel + ": composition marker mismatch side=" + role + " expected=" + DisplayPartyId(expected) + " actual=" + DisplayPartyId(text));
                    text = expected;
                }

                // BattleSyncBehavior builds the troop data. PartyId and BattleSide are then
                // overwritten with the manifest id and the side's mission side.
                BattlePartyRef battlePartyRef = BattleSyncBehavior.BuildPartyRef(party.MobileParty);
                battlePartyRef.PartyId = text;
                battlePartyRef.BattleSide = (byte)side.MissionSide;
                refs.Add(battlePartyRef);
            }
        }

        /// <summary>
        /// Filters only the defender role, and only when lordsHallSiege is set. The role is
        /// compared by ordinal to "defender". A party is skipped when ShellGuard.FindPartyProblem
        /// returns true, and logSkip lets the composition pass stay silent.
        /// </summary>
        private static bool ShouldSkipDefenderParty(PartyBase party, string role, string trace, bool lordsHallSiege, Settlement siegeSettlement, bool logSkip)
        {
            if (!lordsHallSiege || !string.Equals(role, "defender", StringComparison.Ordinal))
                return false;

            if (!global::Spectating.ShellGuard.FindPartyProblem(party, siegeSettlement, out string reason))
                return false;

            if (logSkip)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE SIEGE GUARD] Skip unsafe defender party settlement=" + (siegeSettlement?.StringId ?? "none") +
                    " trace=" + trace + " reason=" + reason + " party=" + global::Spectating.ShellGuard.DescribeParty(party?.MobileParty));
            }
            return true;
        }

        /// <summary>
        /// Formats encoded ids for the log only. An empty id is a ghost party and prints as
        /// &lt;CLIENT-MAIN&gt;. The host marker prints as &lt;HOST-MAIN&gt;. Anything else prints
        /// unchanged.
        /// </summary>
        private static string DisplayPartyId(string id)
        {
            if (id == "") return "<CLIENT-MAIN>";
            if (id == "<BT:HOST>") return "<HOST-MAIN>";
            return id;
        }

        /// <summary>
        /// Maps a party to its wire id, and the order of checks matters. The host main party always
        /// becomes &lt;BT:HOST&gt;. A party without a mobile id returns null and is left out. A
        /// ghost party listed in CoopSession.GhostPartyIds becomes the empty string. A party known
        /// to WorldPartySyncBehavior becomes a world-party marker built from its sync id, kind and
        /// plain id. Any other party is sent by its StringId.
        /// </summary>
        private static string EncodePartyId(PartyBase party, string traceLabel)
        {
            if (party == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] " + traceLabel + ": party is null");
                return null;
            }

            string text = party.MobileParty?.StringId ?? "";
            string text2 = party.Name?.ToString() ?? "?";
            // An empty id is never treated as a ghost, even if the ghost list holds an empty
            // entry.
            bool flag = !string.IsNullOrEmpty(text) && CoopSession.GhostPartyIds.Contains(text);
            bool flag2 = party == PartyBase.MainParty;
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] " + traceLabel + ": name='" + text2 + "' mobileId='" + text + "' " + $"isGhost={flag} isHostMainParty={flag2}");
            if (flag2)
            {
                return "<BT:HOST>";
            }

            if (string.IsNullOrEmpty(text))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] " + traceLabel + ": non-mobile party omitted from SceneIdentity roster");
                return null;
            }

            if (flag)
            {
                return "";
            }

            ulong syncId;
            WorldPartyKind kind;
            if (WorldPartySyncBehavior.TryGetWorldPartyIdentity(party.MobileParty, out syncId, out kind))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] " + traceLabel + ": emitting world-party marker " + $"syncId={syncId} kind={kind} fallback={text}");
                // The plain StringId is passed along with the sync id and kind when building the
                // world-party marker.
                return PartyStandInMarkers.WorldParty(syncId, kind, text);
            }

            return text;
        }

        // Host: opens the native mission that matches the packet's mission kind.
        public static void DispatchOpenMission(SceneIdentityPacket d)
        {
            // The log casts MissionKind to SpNativeMissionKind to show its name, while the
            // dispatch below tests the raw byte values.
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] OpenMission dispatch battleId=" + d.BattleId + " " +
                $"missionKind={(SpNativeMissionKind)d.MissionKind} scene={d.SceneName ?? ""} " +
                "settlement=" + d.SettlementId);
            // Kind 3 opens the keep mission. Unlike the siege, village and field paths, it does
            // not call StartAttackMission or BeginWait afterwards.
            if (d.MissionKind == 3)
            {
                OpenLordsHallMission(d, "host");
                return;
            }

            // Kind 1 opens the wall siege mission. Then the encounter is advanced with
            // StartAttackMission, and the player map event, if any, is put into BeginWait.
            if (d.MissionKind == 1)
            {
                OpenSiegeMission(d, "host");
                // OpenSiegeMission throws when its guard rejects the packet, so these campaign
                // calls run only after a mission was opened.
                PlayerEncounter.StartAttackMission();
                if (MapEvent.PlayerMapEvent != null)
                    MapEvent.PlayerMapEvent.BeginWait();
                return;
            }

            if (d.MissionKind == 2)
            {
                // Native hideout mission with the merged player roster.
                FlattenedTroopRoster playerTroopsForMission = null;
                try
                {
                    // If this throws, playerTroopsForMission stays null and null is passed to the
                    // native opener below.
                    playerTroopsForMission = BuildMergedHideoutRoster(MapEvent.PlayerMapEvent);
                }
                catch (Exception exExact)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] merged-roster build failed, using MainParty default: " + exExact.Message);
                }
                Mission hideoutMission = null;

                bool openedAmbush = false;
                if (d.HideoutIsAmbush)
                {
                    // SettlementId is preferred, and HideoutSettlementId covers a packet that set
                    // only that field. BuildHideoutSceneIdentity writes the same id to both.
                    string ambushSettlementId = !string.IsNullOrEmpty(d.SettlementId) ? d.SettlementId : d.HideoutSettlementId;
                    Location ambushLoc = Settlement.Find(ambushSettlementId)?.LocationComplex?.GetLocationWithId("hideout_center");
                    // Without the hideout_center location the ambush opener cannot be called, so
                    // openedAmbush stays false and the regular hideout mission opens below.
                    if (ambushLoc == null)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] ambush fallback to assault: missing hideout_center Location for settlement='" + ambushSettlementId + "'");
                    }
                    else
                    {
                        try
                        {
                            hideoutMission = CampaignMission.OpenHideoutAmbushMission(d.SceneName, playerTroopsForMission, ambushLoc) as Mission;
                            openedAmbush = true;
                        }
                        catch (Exception exAmbush)
                        {
                            // Clients may already be running the ambush, so the battle is aborted for
                            // everyone and the campaign state restored instead of falling back to an assault.
                            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE HIDEOUT] OpenHideoutAmbushMission THREW; ABORTING (cannot diverge to assault while client runs ambush). settlement='" + ambushSettlementId + "' scene='" + d.SceneName + "' " + $"exception={exAmbush.GetBaseException()}");
                            // The message display is wrapped in its own catch, so a failure to
                            // show the message cannot stop the abort and restore that follow.
                            try { InformationManager.DisplayMessage(new InformationMessage("[BT] Sneak-in failed to open; aborting battle: " + exAmbush.GetBaseException().Message, new Color(1f, 0.4f, 0.4f, 1f))); } catch { }
                            // The abort is broadcast before the local campaign state is restored.
                            // The method then returns without opening any mission.
                            SpNativeBattleBehavior.BroadcastBattleAbort(
                                d.BattleId,
                                "host ambush opener threw");
                            SpNativeBattleBehavior.RestoreCampaignState(
                                "host ambush opener threw");
                            return;
                        }
                    }
                }
                if (!openedAmbush)
                    hideoutMission = CampaignMission.OpenHideoutBattleMission(d.SceneName, playerTroopsForMission, false) as Mission;
                // Weather is applied after opening. Like the keep path, the hideout path skips
                // StartAttackMission and BeginWait.
                global::Spectating.AtmosphereSync.ApplySceneWeather(d, "host-hideout", hideoutMission);
                return;
            }

            if (d.MissionKind == 4)
            {
                // Kind 4 opens the village mission. OpenVillageMission throws on a bad packet
                // before the campaign calls below are reached.
                OpenVillageMission(d, "host");
                PlayerEncounter.StartAttackMission();
                if (MapEvent.PlayerMapEvent != null)
                    MapEvent.PlayerMapEvent.BeginWait();
                return;
            }

            // Any other kind, field battles included, opens a battle mission from an initializer
            // record that AtmosphereSync builds from the packet.
            MissionInitializerRecord rec = global::Spectating.AtmosphereSync.CreateInitializerRecord(d);
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] OpenBattleMission(field) battleId=" + d.BattleId + " " +
                $"scene={d.SceneName ?? ""} missionKind={(SpNativeMissionKind)d.MissionKind}");
            global::TaleWorlds.MountAndBlade.Mission m = CampaignMission.OpenBattleMission(rec) as Mission;
            global::Spectating.AtmosphereSync.ApplySceneWeather(d, "host-field", m);

            // Mirror the native campaign-side progression only after the
            // native mission call has returned.
            PlayerEncounter.StartAttackMission();
            if (MapEvent.PlayerMapEvent != null)
                MapEvent.PlayerMapEvent.BeginWait();
        }

        /// <summary>
        /// Requires a non-blank scene and a settlement id naming a village. Each violation throws
        /// InvalidOperationException, so no mission opens. The scene is opened through
        /// OpenBattleMission with true as its second argument, and packet weather is applied under
        /// roleTag plus "-village".
        /// </summary>
        internal static void OpenVillageMission(SceneIdentityPacket d, string roleTag)
        {
            if (string.IsNullOrWhiteSpace(d.SceneName))
                throw new InvalidOperationException("Village battle scene identity was empty.");
            if (string.IsNullOrWhiteSpace(d.SettlementId))
                throw new InvalidOperationException("Village battle settlement identity was empty.");

            Settlement settlement = Settlement.Find(d.SettlementId);
            if (settlement?.IsVillage != true)
                throw new InvalidOperationException("Village battle settlement was missing or not a village: " + d.SettlementId);

            global::Diagnostics.DiagnosticLog2.WriteLine("[" + roleTag.ToUpperInvariant() + " SPNATIVE VILLAGE] OpenBattleMission(village,true) battleId=" + d.BattleId +
                " settlement=" + d.SettlementId + " " +
                $"scene={d.SceneName ?? ""} upgradeLevel={d.SceneUpgradeLevel}");
            Mission m = CampaignMission.OpenBattleMission(d.SceneName, true) as Mission;
            global::Spectating.AtmosphereSync.ApplySceneWeather(d, roleTag + "-village", m);
        }

        /// <summary>
        /// Needs a non-null d, because StringId, EventType, IsRaid and PlayerSide are read
        /// directly.
        /// </summary>
        private static void LogSceneIdentitySource(MapEvent d, string e)
        {
            global::Diagnostics.DiagnosticLog2.WriteLine("[HOST SPNATIVE] BuildSceneIdentity source battleId=" + e + " " +
                $"mapEvent={d.StringId ?? "none"} type={d.EventType} isRaid={(d.IsRaid ? 1 : 0)} " +
                "settlement=" + (d.MapEventSettlement?.StringId ?? "none") + " " +
                $"playerSide={d.PlayerSide} attackerLeader={d.AttackerSide?.LeaderParty?.MobileParty?.StringId ?? "none"} " +
                "defenderLeader=" + (d.DefenderSide?.LeaderParty?.MobileParty?.StringId ?? "none"));
        }

        /// <summary>
        /// Opens the keep fight from a packet, using the packet's attacker selection when it has
        /// one. Otherwise it takes up to MaxAttackerSideTroopCount attackers from the player map
        /// event, or from the main party's map event. ValidateSiegeMissionOpen must pass before the
        /// native opener is called.
        /// </summary>
        internal static void OpenLordsHallMission(SceneIdentityPacket d, string roleTag)
        {
            FlattenedTroopRoster selectedRoster = BuildPacketRoster(d, roleTag + ":lords-hall");
            if (selectedRoster == null || selectedRoster.Troops.Count<CharacterObject>() <= 0)
            {
                // Without a packet selection, fall back to the strongest healthy attackers.
                MapEvent mapEvent = MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
                selectedRoster = SelectLordsHallAttackers(mapEvent,
                    Campaign.Current.Models.SiegeLordsHallFightModel.MaxAttackerSideTroopCount).ToFlattenedRoster();
            }

            // AbortMissionOpen always throws, so a failed check never reaches the opener below.
            if (!ValidateSiegeMissionOpen(d, roleTag, true, selectedRoster, out string preflightReason))
                AbortMissionOpen(d, roleTag, "keep", preflightReason);

            global::Diagnostics.DiagnosticLog2.WriteLine("[" + roleTag.ToUpperInvariant() + " SPNATIVE KEEP] OpenSiegeLordsHallFightMission battleId=" + d.BattleId +
                " settlement=" + d.SettlementId + " " +
                $"scene={d.SceneName ?? ""} selected={(selectedRoster != null ? selectedRoster.Troops.Count<CharacterObject>() : 0)}");

            Mission m = CampaignMission.OpenSiegeLordsHallFightMission(d.SceneName, selectedRoster) as Mission;
            global::Spectating.AtmosphereSync.ApplySceneWeather(d, roleTag + "-keep", m);
        }

        /// <summary>
        /// Rebuilds a flattened roster from the packet's HideoutTroop arrays by looking up each id
        /// in MBObjectManager. Returns null when the arrays are missing, hold no ids, or add up to
        /// a total of zero.
        /// </summary>
        internal static FlattenedTroopRoster BuildPacketRoster(SceneIdentityPacket d, string trace)
        {
            if (d.HideoutTroopCharacterIds == null || d.HideoutTroopCounts == null ||
                d.HideoutTroopCharacterIds.Length == 0)
            {
                return null;
            }

            MBObjectManager objects = MBObjectManager.Instance;
            var flattened = new FlattenedTroopRoster(d.HideoutTroopCharacterIds.Length);
            int total = 0;
            for (int i = 0; i < d.HideoutTroopCharacterIds.Length; i++)
            {
                string id = d.HideoutTroopCharacterIds[i] ?? "";
                // A counts array shorter than the id array gives the extra ids a count of 0, and
                // they are skipped. Example: ids [a, b, c] with counts [4, 2] keep a with 4 and b
                // with 2, and drop c.
                int count = i < d.HideoutTroopCounts.Length ? d.HideoutTroopCounts[i] : 0;
                if (string.IsNullOrWhiteSpace(id) || count <= 0) continue;
                CharacterObject character = objects?.GetObject<CharacterObject>(id);
                // Ids that do not resolve to a character are logged and skipped without stopping
                // the build.
                if (character == null)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine("[SPNATIVE SELECTED TROOPS] skipped missing character source=" + trace + " id='" + id + "'");
                    continue;
                }

                flattened.Add(character, count, 0);
                total += count;
            }

            // types is the length of the id array, not the number of ids that resolved.
            global::Diagnostics.DiagnosticLog2.WriteLine($"[SPNATIVE SELECTED TROOPS] built source={trace} types={d.HideoutTroopCharacterIds.Length} total={total}");
            return total > 0 ? flattened : null;
        }

        internal static void OpenSiegeMission(SceneIdentityPacket d, string roleTag)
        {
            // A missing or empty SettlementId leaves settlement null, so the player's siege event
            // is used below.
            Settlement settlement = !string.IsNullOrEmpty(d.SettlementId)
                ? Settlement.Find(d.SettlementId)
                : null;
            SiegeEvent siegeEvent = settlement?.SiegeEvent ?? PlayerSiege.PlayerSiegeEvent;
            ISiegeEventSide attackerSide = siegeEvent?.GetSiegeEventSide(BattleSideEnum.Attacker);
            ISiegeEventSide defenderSide = siegeEvent?.GetSiegeEventSide(BattleSideEnum.Defender);
            var localAttackerEngines = siegeEvent == null || attackerSide == null
                ? new List<MissionSiegeWeapon>()
                : siegeEvent.GetPreparedAndActiveSiegeEngines(attackerSide);
            var localDefenderEngines = siegeEvent == null || defenderSide == null
                ? new List<MissionSiegeWeapon>()
                : siegeEvent.GetPreparedAndActiveSiegeEngines(defenderSide);
            // Engine lists carried by the packet take precedence so every peer opens
            // the mission with the same engines.
            if (d.AttackerSiegeEngines != null)
                localAttackerEngines = ToSiegeWeapons(d.AttackerSiegeEngines, roleTag + ":attacker");
            // Any non-null packet array replaces the local list, even an empty one. Packets from
            // BuildBattleSceneIdentity always carry arrays here, so the local lists are kept only
            // for packets that left these fields null.
            if (d.DefenderSiegeEngines != null)
                localDefenderEngines = ToSiegeWeapons(d.DefenderSiegeEngines, roleTag + ":defender");
            // The player counts as the attacker if either PlayerEncounter's side or the main
            // party's map event side is Attacker.
            bool isPlayerAttacker = PlayerEncounter.Current?.PlayerSide == BattleSideEnum.Attacker
                || MobileParty.MainParty?.MapEvent?.PlayerSide == BattleSideEnum.Attacker;
            var wallHitPoints = d.WallHitPointPercentages ?? Array.Empty<float>();
            // This value is only a log label saying whether packet or local engines are used.
            string siegeOpenSource = d.AttackerSiegeEngines != null || d.DefenderSiegeEngines != null ? "packet" : "local";

            if (!ValidateSiegeMissionOpen(d, roleTag, false, null, out string siegeReason, wallHitPoints, localAttackerEngines, localDefenderEngines, siegeOpenSource))
            {
                // This call throws, so the siege mission below is not opened.
                AbortMissionOpen(d, roleTag, "wall", siegeReason);
            }

            global::Diagnostics.DiagnosticLog2.WriteLine("[" + roleTag.ToUpperInvariant() + " SPNATIVE SIEGE] OpenSiegeMissionWithDeployment battleId=" + d.BattleId +
                " settlement=" + d.SettlementId + " scene=" + d.SceneName + " " +
                $"isPlayerAttacker={(isPlayerAttacker ? 1 : 0)} wallLevel={d.SceneUpgradeLevel} " +
                $"walls={wallHitPoints.Length} attackerEngines={FormatSiegeWeapons(localAttackerEngines)} " +
                $"defenderEngines={FormatSiegeWeapons(localDefenderEngines)} source={siegeOpenSource}");
            // The packet's wall level, tower flag, sally-out flag and relief flag are passed
            // unchanged to the native opener.
            Mission m = CampaignMission.OpenSiegeMissionWithDeployment(d.SceneName,
                wallHitPoints, d.HasAnySiegeTower,
                localAttackerEngines, localDefenderEngines, isPlayerAttacker,
                d.SceneUpgradeLevel, d.IsSallyOut, d.IsReliefForceAttack) as Mission;
            global::Spectating.AtmosphereSync.ApplySceneWeather(d, roleTag + "-siege", m);
        }

        // Validates the local campaign state before a siege or keep mission opens; fails closed otherwise.
        private static bool ValidateSiegeMissionOpen(SceneIdentityPacket d, string roleTag, bool lordsHallSiege, FlattenedTroopRoster attackerPriority, out string reason, float[] wallHitPoints = null, List<MissionSiegeWeapon> attackerEngines = null, List<MissionSiegeWeapon> defenderEngines = null, string source = "")
        {
            reason = "ok";
            // roleTag is compared in lower case. "host" and "spectator" change the checks below;
            // any other value is treated as a participating peer that is not the host.
            string role = (roleTag ?? "").ToLowerInvariant();
            bool isSpectator = string.Equals(role, "spectator", StringComparison.Ordinal);
            if (string.IsNullOrWhiteSpace(d.SceneName))
            {
                reason = "empty-scene";
                return false;
            }
            Settlement settlement = !string.IsNullOrWhiteSpace(d.SettlementId)
                ? Settlement.Find(d.SettlementId) : null;
            if (settlement?.IsFortification != true)
            {
                reason = "missing-fortification settlement=" + d.SettlementId;
                return false;
            }

            MapEvent mainPartyMapEvent = MobileParty.MainParty?.Party?.MapEventSide?.MapEvent;
            MapEvent activeMapEvent = MobileParty.MainParty?.MapEvent;
            MapEvent playerMapEvent = MapEvent.PlayerMapEvent;
            // The local event prefers the main party's MapEvent, then its side's event, then
            // MapEvent.PlayerMapEvent. All three are written into eventDiagnostics for the reason
            // text.
            MapEvent localEvent = activeMapEvent ?? mainPartyMapEvent ?? playerMapEvent;
            string eventDiagnostics =
                "role=" + role + ";battleId=" + d.BattleId +
                ";settlement=" + settlement.StringId +
                ";mainMapEvent=" + (activeMapEvent?.StringId ?? "none") +
                ";" + $"mainMapEventSide={(MobileParty.MainParty?.Party?.MapEventSide != null ? 1 : 0)};" +
                "sideMapEvent=" + (mainPartyMapEvent?.StringId ?? "none") +
                ";playerMapEvent=" + (playerMapEvent?.StringId ?? "none") +
                ";playerSide=" + (localEvent?.PlayerSide.ToString() ?? "None");
            if (localEvent == null)
            {
                reason = "missing-local-map-event " + eventDiagnostics;
                return false;
            }

            if (localEvent.IsFinalized)
            {
                reason = "map-event-finalized mapEvent=" + (localEvent.StringId ?? "none") + " " + eventDiagnostics;
                return false;
            }

            if (!localEvent.IsSiegeAssault)
            {
                reason = $"not-siege-assault type={localEvent.EventType} mapEvent={localEvent.StringId ?? "none"} {eventDiagnostics}";
                return false;
            }

            string localMapEventSettlementId = localEvent.MapEventSettlement?.StringId ?? "";
            if (!string.Equals(localMapEventSettlementId, settlement.StringId, StringComparison.Ordinal))
            {
                reason = "settlement-mismatch expected=" + settlement.StringId + " actual=" + localMapEventSettlementId + " " + eventDiagnostics;
                return false;
            }

            MapEventSide attackerSide = localEvent.AttackerSide;
            MapEventSide defenderSide = localEvent.DefenderSide;

            // The main party's own mission side, or None when it is on no side.
            BattleSideEnum localPlayerSide =
                MobileParty.MainParty?.Party?.MapEventSide?.MissionSide
                ?? BattleSideEnum.None;
            bool isHost = string.Equals(role, "host", StringComparison.Ordinal);
            // A non-host that is not defending may accept an empty defender side if the
            // settlement's garrison and militia still have healthy men. The host and a local
            // defender always need a healthy defender side.
            bool skipEmptyDefenderHaltCheck = !isHost && localPlayerSide != BattleSideEnum.Defender;
            // The attacker side never gets the garrison exception, because false is passed for its
            // skip flag.
            bool attackerValid = ValidateSide(attackerSide, BattleSideEnum.Attacker, settlement, false, out string attackerSummary);
            bool defenderValid = ValidateSide(defenderSide, BattleSideEnum.Defender, settlement, skipEmptyDefenderHaltCheck, out string defenderSummary);
            if (!attackerValid || !defenderValid)
            {
                reason = "invalid-sides attacker=" + attackerSummary + " defender=" + defenderSummary + " " + eventDiagnostics;
                return false;
            }

            BattleSideEnum playerSide = localEvent.PlayerSide;
            // Spectators skip these side checks. Every other role needs the main party's side to
            // equal the event's PlayerSide, with neither being None.
            if (!isSpectator)
            {
                if (localPlayerSide == BattleSideEnum.None)
                {
                    reason = "missing-main-party-map-event-side " + eventDiagnostics;
                    return false;
                }
                if (playerSide == BattleSideEnum.None)
                {
                    reason = "missing-player-side " + eventDiagnostics;
                    return false;
                }
                if (localPlayerSide != playerSide)
                {
                    reason = "player-side-mismatch playerSide=" + playerSide +
                        " mainPartySide=" + localPlayerSide + " " + eventDiagnostics;
                    return false;
                }
            }

            if (lordsHallSiege)
            {
                // On the keep path, the attacker selection must be non-empty before defenders are
                // counted.
                int attackerPriorityCount = attackerPriority != null ? attackerPriority.Troops.Count<CharacterObject>() : 0;
                if (attackerPriorityCount <= 0)
                {
                    reason = "keep-attacker-priority-empty " + eventDiagnostics;
                    return false;
                }

                // The host counts the native defender priority list; other roles may fall
                // back to the defender selection carried by the packet.
                int defenderCount;
                string defenderReason;
                bool defenderSatisfied = isHost
                    ? TryCountLordsHallDefenders(localEvent, out defenderCount, out defenderReason)
                    : TryGetLordsHallDefenderSelectionCount(localEvent, d, !isSpectator, out defenderCount, out defenderReason);
                if (!defenderSatisfied)
                {
                    reason = "keep-defender-priority-invalid reason=" + defenderReason +
                        " " + eventDiagnostics;
                    return false;
                }
                if (defenderCount <= 0)
                {
                    reason = "keep-defender-priority-empty " + eventDiagnostics;
                    return false;
                }
            }
            else
            {
                // On the wall path, every wall ratio must be a finite number of at least 0, and
                // both engine lists must be non-null, though empty lists pass. Example: [1, 0.4,
                // NaN] fails at index 2.
                if (wallHitPoints == null || wallHitPoints.Length == 0)
                {
                    reason = "missing-wall-hit-points source=" + source + " " + eventDiagnostics;
                    return false;
                }

                for (int i = 0; i < wallHitPoints.Length; i++)
                {
                    float value = wallHitPoints[i];
                    if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                    {
                        reason = $"invalid-wall-hit-point index={i} value={value} source={source} {eventDiagnostics}";
                        return false;
                    }
                }

                if (attackerEngines == null || defenderEngines == null)
                {
                    reason = "missing-engine-lists source=" + source + " " + eventDiagnostics;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts the native defender priority list first. If that list is empty or the model
        /// throws, it falls back to the sum of positive packet defender counts, but only when
        /// allowPacketDefenders is set. Example: an empty local list with packet counts [3, 0, 2]
        /// gives 5 with the reason packet-defenders.
        /// </summary>
        private static bool TryGetLordsHallDefenderSelectionCount(MapEvent mapEvent, SceneIdentityPacket packet, bool allowPacketDefenders, out int defenderCount, out string reason)
        {
            defenderCount = 0;
            reason = "ok";
            try
            {
                var lordsHallModel = Campaign.Current.Models.SiegeLordsHallFightModel;
                FlattenedTroopRoster selected = lordsHallModel
                    .GetPriorityListForLordsHallFightMission(mapEvent, BattleSideEnum.Defender, lordsHallModel.MaxDefenderSideTroopCount);

                defenderCount = selected.Troops.Count<CharacterObject>();
                if (defenderCount > 0)
                    return true;
            }
            catch (Exception ex)
            {
                reason = "priority-model:" + ex.GetType().Name + ":" + ex.Message;
            }

            int packetDefenders = packet.LordsHallDefenderTroopCounts?.Where(count => count > 0).Sum() ?? 0;
            if (allowPacketDefenders && packetDefenders > 0)
            {
                defenderCount = packetDefenders;
                reason = "packet-defenders";
                return true;
            }

            // An exception's reason is kept; otherwise the reason states the empty list. The
            // suffix below notes packet defenders that were present but not allowed.
            if (string.Equals(reason, "ok", StringComparison.Ordinal))
                reason = "defender-priority=0";

            if (!allowPacketDefenders && packetDefenders > 0)
                reason = reason + ";packet-defenders-not-local";

            return false;
        }

        /// <summary>
        /// Accepts a side that has a leader and at least one healthy troop or hero. Example: 0
        /// healthy troops and 1 healthy hero count as 1 and pass.
        /// </summary>
        private static bool ValidateSide(MapEventSide side, BattleSideEnum input, Settlement settlement, bool skipEmptyDefenderHaltCheck, out string reason)
        {
            if (side == null)
            {
                reason = "missing";
                return false;
            }

            if (side.LeaderParty == null)
            {
                reason = "missing-leader";
                return false;
            }

            int totalHealthyTroopCountOfSide = side.GetTotalHealthyTroopCountOfSide();
            int totalHealthyHeroCountOfSide = side.GetTotalHealthyHeroCountOfSide();
            int healthy = totalHealthyTroopCountOfSide + totalHealthyHeroCountOfSide;
            if (healthy <= 0)
            {
                if (skipEmptyDefenderHaltCheck && input == BattleSideEnum.Defender)
                {
                    // Only with the skip flag set, and only for the defender side, the garrison
                    // and militia healthy count can satisfy the check in place of the side's own
                    // count.
                    int haltedDefender = CountSettlementDefenders(settlement);
                    if (haltedDefender > 0)
                    {
                        reason = "ok settlement-defenders healthy=" + haltedDefender;
                        return true;
                    }
                }

                reason = "no-healthy-deployables side=" + input;
                return false;
            }

            reason = "ok leader=" + (side.LeaderParty.MobileParty?.StringId ?? "party") + " healthy=" + healthy;
            return true;
        }

        /// <summary>
        /// Adds the healthy men of the garrison and of the militia, counting each as 0 when it is
        /// absent.
        /// </summary>
        private static int CountSettlementDefenders(Settlement settlement)
        {
            int result = 0;
            result += CountHealthyMembers(settlement.Town?.GarrisonParty);
            result += CountHealthyMembers(settlement.MilitiaPartyComponent?.MobileParty);
            return result;
        }

        private static int CountHealthyMembers(MobileParty party)
        {
            if (party?.MemberRoster == null)
            {
                return 0;
            }
            // Healthy means total minus wounded, clamped at 0.
            return Math.Max(0, party.MemberRoster.TotalManCount - party.MemberRoster.TotalWounded);
        }

        /// <summary>
        /// Logs the rejection, records it through
        /// SpNativeBattleBehavior.MarkE2EMissionOpenGuardRejected and then always throws. Callers
        /// never get control back before the native opener.
        /// </summary>
        private static void AbortMissionOpen(
            SceneIdentityPacket d,
            string roleTag,
            string phase,
            string reason)
        {
            string detail = "phase=" + phase + ";role=" + roleTag + ";battleId=" + d.BattleId +
                ";settlement=" + d.SettlementId + ";reason=" + reason;
            global::Diagnostics.DiagnosticLog2.WriteLine("[" + (roleTag ?? "").ToUpperInvariant() +
                " SPNATIVE SIEGE GUARD] Abort before native siege mission open " + detail);
            SpNativeBattleBehavior.MarkE2EMissionOpenGuardRejected(detail);
            throw new InvalidOperationException("final siege mission-open guard rejected: " + detail);
        }

        /// <summary>
        /// Engines that are null or have no type are dropped. Each kept engine is sent by type id,
        /// index, current health and max health.
        /// </summary>
        private static SceneSiegeEngineEntry[] ToEngineEntries(IEnumerable<MissionSiegeWeapon> engines)
        {
            if (engines == null) return Array.Empty<SceneSiegeEngineEntry>();
            return engines
                .Where(e => e?.Type != null)
                .Select(e =>
                {
                    var type = e.Type;
                    return new SceneSiegeEngineEntry
                    {
                        SiegeEngineTypeId = type.StringId ?? "",
                        Index = e.Index,
                        Hitpoints = e.Health,
                        MaxHitpoints = e.MaxHealth
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// Rebuilds campaign siege weapons from packet entries. Entries whose type id does not
        /// resolve are logged and dropped.
        /// </summary>
        private static List<MissionSiegeWeapon> ToSiegeWeapons(SceneSiegeEngineEntry[] entries, string source)
        {
            var engines = new List<MissionSiegeWeapon>();
            foreach (var entry in entries ?? Array.Empty<SceneSiegeEngineEntry>())
            {
                var type = FindSiegeEngineType(entry.SiegeEngineTypeId ?? "");
                if (type == null)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine("[SPNATIVE SIEGE] Skipped packet siege engine trace=" + source +
                        " type=" + entry.SiegeEngineTypeId + " reason=unresolved");
                    continue;
                }

                // A max of 0 or less takes the type's BaseHitPoints, and a health of 0 or less
                // means full health. Health is then capped at max and kept at least 0.1. Examples:
                // 500/300 becomes 300/300, 0/300 becomes 300/300, and 0.05/300 becomes 0.1/300.
                float maxHealth = entry.MaxHitpoints > 0f ? entry.MaxHitpoints : type.BaseHitPoints;
                float health = Math.Max(0.1f, Math.Min(entry.Hitpoints > 0f ? entry.Hitpoints : maxHealth, maxHealth));
                engines.Add(MissionSiegeWeapon.CreateCampaignWeapon(type, entry.Index, health, maxHealth));
            }
            return engines;
        }

        private static SiegeEngineType FindSiegeEngineType(string id)
        {
            // An empty id returns null without touching MBObjectManager.
            if (string.IsNullOrEmpty(id))
                return null;
            return MBObjectManager.Instance.GetObject<SiegeEngineType>(id);
        }

        /// <summary>
        /// Log text in the form type@index:hp/max with one decimal, for example x@2:150.0/300.0.
        /// Null or empty input prints [].
        /// </summary>
        private static string FormatEngineEntries(SceneSiegeEngineEntry[] entries)
        {
            if (entries == null || entries.Length == 0)
                return "[]";
            return "[" + string.Join(",", entries.Select(e =>
                (e.SiegeEngineTypeId ?? "") + "@" + e.Index + ":" + e.Hitpoints.ToString("0.0") + "/" + e.MaxHitpoints.ToString("0.0"))) + "]";
        }

        /// <summary>
        /// Uses the same format for live MissionSiegeWeapon lists, so packet-side and open-side
        /// engine logs line up.
        /// </summary>
        private static string FormatSiegeWeapons(List<MissionSiegeWeapon> engines)
        {
            if (engines == null || engines.Count == 0)
                return "[]";
            return "[" + string.Join(",", engines.Select(e =>
                (e.Type?.StringId ?? "") + "@" + e.Index + ":" + e.Health.ToString("0.0") + "/" + e.MaxHealth.ToString("0.0"))) + "]";
        }

        // Opens a friendly player-versus-player battle directly through CampaignMission.
        public static void OpenFriendlyPvpMission(SceneIdentityPacket d)
        {
            // Uses the same initializer record as the field path in DispatchOpenMission, but does
            // not call StartAttackMission or BeginWait afterwards.
            Mission m = CampaignMission.OpenBattleMission(global::Spectating.AtmosphereSync.CreateInitializerRecord(d)) as Mission;
            global::Spectating.AtmosphereSync.ApplySceneWeather(d, "friendly-pvp", m);
        }
    }
}
