/*
 * Spawns the client's hero on the host as an AI-controlled agent on the player team, beside the
 * host's main agent, during an SP-native hideout mission. It then removes that hero from the
 * ambush controller's held-back ally list. The hero's character is looked up through the object
 * manager first and then through a hero search. The origin party is the first ghost party, or the
 * main party if that is not found. Each failure step logs and returns, and the whole spawn is
 * wrapped so exceptions never escape. Two Harmony postfixes only log mission state after the
 * controller's OnBehaviorInitialize and AfterStart, and they swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using HarmonyLib;
using SandBox.Missions.MissionLogics.Hideout;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Shared host-side spawn helper for the client's hideout coop-partner agent.
    /// </summary>
    internal static class HideoutCoopPartnerSpawnHelper
    {
        /// <summary>
        /// Safe to call more than once: if an agent for the hero already exists, it only runs the
        /// held-back list cleanup. source and logScope appear only in log lines.
        /// </summary>
        public static void TrySpawnClientHeroOnHost(string source, string logScope)
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle) return;
            try
            {
                var mission = Mission.Current;
                if (mission?.MainAgent == null)
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] eager-spawn skipped source={source}: no MainAgent yet");
                    return;
                }
                string clientHeroId = CoopSession.GhostHeroStringId;
                if (string.IsNullOrEmpty(clientHeroId))
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] eager-spawn skipped source={source}: GhostHeroStringId empty");
                    return;
                }
                var characterObj = ResolveClientHeroCharacter(clientHeroId);
                if (characterObj == null)
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] eager-spawn skipped source={source}: CharacterObject '{clientHeroId}' not found");
                    return;
                }
                // Already spawned? Scan by exact hero character so a similar
                // troop/ghost string cannot satisfy the full build.
                var existing = mission.Agents?.FirstOrDefault(a =>
                {
                    var heroChar = a?.Character as CharacterObject;
                    return heroChar != null && (heroChar.StringId == clientHeroId
                                   || heroChar.HeroObject?.StringId == clientHeroId);
                });
                if (existing != null)
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] eager-spawn skipped source={source}: " +
                        $"client hero already present agentIdx={existing.Index} hero='{clientHeroId}'");
                    RemoveClientHeroFromAmbushPriorAllyTroops(clientHeroId, source, logScope);
                    return;
                }

                // Spawn 1.5m along x from the main agent.
                Vec3 spawnPos = mission.MainAgent.Position;
                // With the main agent at (10, 20, 0), the hero spawns at (11.5, 20, 0), facing the
                // main agent's horizontal look direction.
                spawnPos.x += 1.5f;

                // Uses the hero's stealth equipment when the character has a hero object,
                // otherwise the character's own equipment.
                var heroEquipment = characterObj.HeroObject?.StealthEquipment ?? characterObj.Equipment;

                // Team aligns to player team for allied status.
                Team playerTeam = mission.PlayerTeam;

                Vec2 direction = mission.MainAgent.LookDirection.AsVec2.Normalized();

                // Gives the agent a party origin, so it is tied to the client's ghost party when
                // one is found.
                PartyBase originParty = ResolveCoopPartnerOriginParty();

                var buildData = new AgentBuildData(characterObj)
                    .Team(playerTeam)
                    .InitialPosition(ref spawnPos)
                    .InitialDirection(ref direction)
                    .Equipment(heroEquipment)
                    .NoHorses(true)
                    .TroopOrigin(new PartyAgentOrigin(originParty, characterObj))
                    .Controller(AgentControllerType.AI);
                // The build data uses the AI controller and no horses, so the host simulates this
                // agent and it always spawns on foot.
                Agent spawned = mission.SpawnAgent(buildData, false);

                DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] eagerly spawned client hero '{clientHeroId}' source={source} " +
                    $"agentIdx={spawned?.Index} team={playerTeam?.TeamIndex} " +
                    $"origin.party='{originParty?.MobileParty?.StringId ?? "(none)"}' " +
                    $"pos=({spawnPos.x:F1},{spawnPos.y:F1},{spawnPos.z:F1})");

                // Removes the client hero's origin from the controller's _priorAllyTroops, so that
                // list no longer holds an entry for the agent just placed on the field.
                RemoveClientHeroFromAmbushPriorAllyTroops(clientHeroId, source, logScope);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] eager-spawn threw source={source}: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Edits the controller's private list in place and returns how many origins matched the
        /// hero's character or hero id. It returns 0 when not host, when there is no controller or
        /// list, or on failure.
        /// </summary>
        private static int RemoveClientHeroFromAmbushPriorAllyTroops(
            string clientHeroId,
            string source,
            string logScope)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(clientHeroId)) return 0;
            try
            {
                var controller = Mission.Current
                    ?.GetMissionBehavior<HideoutAmbushMissionController>();
                if (controller == null) return 0;
                var traverse = Traverse.Create(controller);
                var priorAllies = traverse.Field("_priorAllyTroops")
                    .GetValue<List<IAgentOriginBase>>();
                if (priorAllies == null || priorAllies.Count == 0) return 0;
                int before = priorAllies.Count;
                int removed = priorAllies.RemoveAll(origin =>
                {
                    var heroChar = origin?.Troop as CharacterObject;
                    if (heroChar == null) return false;
                    return heroChar.StringId == clientHeroId
                        || heroChar.HeroObject?.StringId == clientHeroId;
                });
                // Under the SNEAK scope it logs even when nothing was removed; other scopes log
                // only actual removals.
                if (removed > 0 || logScope == "SNEAK")
                {
                    DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] removed eager-spawned client hero from held-back reinforcements " +
                        $"hero={clientHeroId} removed={removed} remaining={priorAllies.Count} before={before} source={source}");
                }
                return removed;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE {logScope}] held-back client hero cleanup failed source={source} hero={clientHeroId}: {ex.GetType().Name}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Looks up the object manager by id first. If that fails, it searches heroes by StringId
        /// and uses that hero's character. Returns null if neither finds one.
        /// </summary>
        private static CharacterObject ResolveClientHeroCharacter(string clientHeroId)
        {
            if (string.IsNullOrEmpty(clientHeroId)) return null;

            var obj = MBObjectManager.Instance?.GetObject<CharacterObject>(clientHeroId);
            if (obj != null) return obj;

            try
            {
                var hero = Hero.FindFirst(h => h != null && h.StringId == clientHeroId);
                if (hero?.CharacterObject != null) return hero.CharacterObject;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT] eager-spawn hero lookup failed: " +
                    ex.GetBaseException().Message);
            }

            return null;
        }

        /// <summary>
        /// Only the first ghost id is tried, unlike ResolveHostGhostParty, which tries them all.
        /// Any miss or exception falls back to PartyBase.MainParty.
        /// </summary>
        private static PartyBase ResolveCoopPartnerOriginParty()
        {
            try
            {
                var ghostId = CoopSession.GhostPartyIds?.FirstOrDefault();
                if (!string.IsNullOrEmpty(ghostId))
                {
                    var mp = Campaign.Current?.MobileParties
                        ?.FirstOrDefault(p => p.StringId == ghostId);
                    if (mp?.Party != null) return mp.Party;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE HIDEOUT] eager-spawn origin lookup failed: " +
                    ex.GetBaseException().Message);
            }
            return PartyBase.MainParty;
        }
    }

    /// <summary>
    /// Diagnostics only: after vanilla <c>HideoutAmbushMissionController</c>
    /// finishes <c>AfterStart</c>, dump enough state to compare host vs client
    /// alarm flows. Diagnostics only; no gameplay mutation here.
    /// </summary>
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "AfterStart")]
    internal static class HideoutAmbushAfterStartDiagnosticsPatch
    {
        /// <summary>
        /// Builds one log line with role, scene, main hero, stealth equipment slots, main agent
        /// state and scene agent counts. Each read sits in its own try, so one failure does not
        /// stop the rest.
        /// </summary>
        static void Postfix()
        {
            try
            {
                string role = CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "SOLO";
                var mission = Mission.Current;
                var mainAgent = mission?.MainAgent;
                Hero mainHero = null;
                try
                {
                    mainHero = Hero.MainHero;
                }
                catch { }
                Equipment stealth = null;
                try
                {
                    stealth = mainHero?.StealthEquipment;
                }
                catch { }

                // Slots 0..11 is the standard equipment range; only the first
                // three used slots are listed so we don't flood the log.
                int stealthSlotsUsed = 0;
                // When more than three slots are used, stealthSlotsUsed keeps counting while the
                // summary stops growing. For example, five used slots log stealthEqSlots=5 with
                // three entries.
                string stealthSlotSummary = "";
                if (stealth != null)
                {
                    try
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            var elt = stealth[i];
                            string id = elt.Item?.StringId;
                            if (!string.IsNullOrEmpty(id))
                            {
                                stealthSlotsUsed++;
                                if (stealthSlotsUsed <= 3)
                                    stealthSlotSummary += $"{i}={id} ";
                            }
                        }
                    }
                    catch { }
                }

                string mainAgentSummary = "(none)";
                if (mainAgent != null)
                {
                    try
                    {
                        string heroId = (mainAgent.Character as CharacterObject)?.HeroObject?.StringId ?? "";

                        int eqSlots = 0;
                        for (int i = 0; i < 12; i++)
                        {
                            var elt = mainAgent.SpawnEquipment[i];
                            if (!string.IsNullOrEmpty(elt.Item?.StringId)) eqSlots++;
                        }
                        mainAgentSummary = $"idx={mainAgent.Index} hero='{heroId}' " +
                            $"controller={mainAgent.Controller} active={mainAgent.IsActive()} " +
                            $"health={mainAgent.Health:F0}/{mainAgent.HealthLimit:F0} " +
                            $"spawnEqSlots={eqSlots}";
                    }
                    catch (Exception exAg)
                    {
                        mainAgentSummary = $"(threw: {exAg.GetBaseException().Message})";
                    }
                }

                // If the mission is null, the loop throws into the empty catch and both counts are
                // logged as 0.
                int forceCount = 0, heroAgentCount = 0;
                try
                {
                    foreach (var a in mission.Agents)
                    {
                        if (a == null) continue;
                        forceCount++;
                        if ((a.Character as CharacterObject)?.HeroObject != null) heroAgentCount++;
                    }
                }
                catch { }

                DiagnosticLog2.Info($"[{role} SNEAK DIAG] HideoutAmbushMissionController.AfterStart " +
                    $"role={role} mission={mission?.SceneName ?? "(none)"} " +
                    $"mainHero='{mainHero?.StringId ?? "(none)"}' " +
                    $"stealthEqSlots={stealthSlotsUsed} firstSlots=[{stealthSlotSummary.TrimEnd()}] " +
                    $"mainAgent={{{mainAgentSummary}}} " +
                    $"sceneAgents={forceCount} heroAgents={heroAgentCount}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[SNEAK DIAG] AfterStart postfix threw: {ex.GetBaseException().Message}");
            }
        }
    }

    /// <summary>
    /// Log-only diagnostics after
    /// <c>HideoutAmbushMissionController.OnBehaviorInitialize</c>.
    /// </summary>
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "OnBehaviorInitialize")]
    internal static class HideoutAmbushOnBehaviorInitializeDiagnosticsPatch
    {
        /// <summary>
        /// Logs how many mission behaviors are present and their type names, joined with commas in
        /// list order.
        /// </summary>
        static void Postfix()
        {
            try
            {
                string role = CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "SOLO";
                var mission = Mission.Current;

                int missionBehaviorCount = mission?.MissionBehaviors?.Count ?? 0;
                string missionBehaviorTypes = mission?.MissionBehaviors == null
                    ? "(none)"
                    : string.Join(",", mission.MissionBehaviors.Select(b => b.GetType().Name));

                DiagnosticLog2.Info($"[{role} SNEAK DIAG] HideoutAmbushMissionController.OnBehaviorInitialize " +
                    $"mission={mission?.SceneName ?? "(none)"} missionBehaviors={missionBehaviorCount} " +
                    $"types=[{missionBehaviorTypes}]");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[SNEAK DIAG] OnBehaviorInitialize postfix threw: {ex.GetBaseException().Message}");
            }
        }
    }
}
