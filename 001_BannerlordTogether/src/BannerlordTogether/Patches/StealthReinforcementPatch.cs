/*
 * Harmony patches keep hideout stealth reinforcements, ambush battle transitions and boss fights
 * in step between a co-op host and client during SP-native battles. When the client-side
 * suppression flag is set, a stealth use point's use is sent to the host as an area index, and the
 * local vanilla handling is skipped. The ambush controller's own use-point reaction and its
 * battle-mode change are also skipped. On a host with authoritative reinforcements, the stealth
 * Prefix opens a host-apply context that its Postfix always closes. After troop initialization,
 * the host re-origins selected prior ally troops to a ghost party. Boss duels become boss battles,
 * and a client's battle start is sent to the host, whose Apply method starts the matching
 * controller's battle.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using SandBox.Missions.MissionLogics;
using SandBox.Missions.MissionLogics.Hideout;
using SandBox.Objects.Usables;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Patches the stealth area's own OnObjectUsed; the Prefix and Postfix share the __state flag
    /// to pair BeginHostApply with EndHostApply.
    /// </summary>
    [HarmonyPatch(typeof(StealthAreaMissionLogic), "OnObjectUsed")]
    internal static class StealthAreaClientReinforcementRelayPatch
    {
        // Runs before vanilla OnObjectUsed. The Postfix only does work on the host apply path;
        // while reinforcements are suppressed locally, the use is relayed to the host and vanilla is skipped.
        private static bool Prefix(StealthAreaMissionLogic __instance,
                                   UsableMissionObject usedObject,
                                   ref bool __state)
        {
            // This flag splits the two roles. When it is off, the Prefix lets vanilla run and may
            // open a host-apply context. When it is on, stealth use points are relayed instead of
            // applied.
            if (!SpNativeClientSpawnAuthority.SuppressHideoutAmbushReinforcement)
            {
                if (CoopSession.IsHost && CoopSession.InSpNativeBattle
                    && CoopSession.SpNativeHostAuthoritativeHideoutReinforcements
                    && usedObject is StealthAreaUsePoint)
                {
                    // Host authority path: this Prefix applies HOST-side reinforcement.
                    if (HideoutAmbushReinforcementContext.IsHostApplyingReinforcement) return true;
                    // Reaching this point means no host apply is in progress; a nested use during
                    // one runs vanilla with __state left false, so its Postfix does not end the
                    // outer context.
                    int hostApplyAreaIndex = HideoutAmbushReinforcementSync.FindAreaIndex(
                        __instance, usedObject);
                    object hostApplyState = HideoutAmbushReinforcementSync.TryGetAreaByIndex(
                        __instance, hostApplyAreaIndex);
                    HideoutAmbushMissionController hostApplyController =
                        Mission.Current?.GetMissionBehavior<HideoutAmbushMissionController>();
                    // -1 in the log means there was no current mission, not an agent count.
                    int hostAllyBefore = Mission.Current != null
                        ? HideoutAmbushReinforcementSync.CountPlayerTeamAgents(Mission.Current) : -1;
                    DiagnosticLog2.WriteLine(
                        "[HOST SPNATIVE HIDEOUT REINF] object-use apply begin source=host battleId="
                        + CoopSession.SpNativeBattleId + " "
                        + $"area={hostApplyAreaIndex} controllerState={HideoutAmbushReinforcementSync.DescribeControllerState(hostApplyController)} "
                        + $"timerArmed={(HideoutAmbushReinforcementSync.IsControllerTimerArmed(hostApplyController) ? 1 : 0)} "
                        + $"stealthCalledBefore={(hostApplyState != null && HideoutAmbushReinforcementSync.IsAreaReinforcementCalled(hostApplyState) ? 1 : 0)} "
                        + $"allyCountBefore={hostAllyBefore}");
                    // The area index stored here is what the Postfix reads back through
                    // CurrentAreaIndex, so it must be set before vanilla runs.
                    HideoutAmbushReinforcementContext.BeginHostApply(hostApplyAreaIndex, "host");
                    // __state is the only signal that makes the Postfix log and call EndHostApply;
                    // every path that leaves it false makes the Postfix return at once.
                    __state = true;
                }
                // Vanilla OnObjectUsed always runs on this branch, inside the context opened above
                // when one was opened.
                return true;
            }

            // From here local reinforcement is suppressed; objects other than stealth use points
            // still go to vanilla.
            if (usedObject is not StealthAreaUsePoint) return true;

            int areaIndex = HideoutAmbushReinforcementSync.FindAreaIndex(__instance, usedObject);
            // A use point that maps to no area gives a negative index; it is neither sent nor
            // applied locally, and returning false drops the use.
            if (areaIndex < 0)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE HIDEOUT REINF] blocked local-only reinforcement reason=cannot-map-use-point battleId="
                    + CoopSession.SpNativeBattleId);
                return false;
            }
            // The area state and controller are read only for the log line below and may be null.
            object ambushState = HideoutAmbushReinforcementSync.TryGetAreaByIndex(__instance, areaIndex);
            HideoutAmbushMissionController ambushController =
                Mission.Current?.GetMissionBehavior<HideoutAmbushMissionController>();
            DiagnosticLog2.WriteLine(
                "[CLIENT SPNATIVE HIDEOUT REINF] object-use relay begin battleId="
                + CoopSession.SpNativeBattleId + " "
                + $"area={areaIndex} missionTime={(Mission.Current?.CurrentTime ?? 0f):F2} "
                + $"controllerState={HideoutAmbushReinforcementSync.DescribeControllerState(ambushController)} "
                + $"timerArmed={(HideoutAmbushReinforcementSync.IsControllerTimerArmed(ambushController) ? 1 : 0)} "
                + $"stealthCalledBefore={(ambushState != null && HideoutAmbushReinforcementSync.IsAreaReinforcementCalled(ambushState) ? 1 : 0)}");
            // The packet carries the battle id, or an empty string when there is none, plus the
            // area index; a send failure is only logged.
            try
            {
                CoopSession.Client?.SendRaw(PacketSerializer.SerializeHideoutStealthReinforcementCall(
                    CoopSession.SpNativeBattleId ?? "", areaIndex));
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE HIDEOUT REINF] object-use relay end action=suppressed area={areaIndex} "
                    + "localControllerTransition=0 reason=sent-to-host");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE HIDEOUT REINF] object-use relay end action=failed area={areaIndex} reason={ex.GetType().Name}:{ex.Message}");
            }
            // Vanilla is skipped whether or not the send succeeded, so the client's own handler
            // never applies this use.
            return false;
        }

        private static void Postfix(StealthAreaMissionLogic __instance,
                                    UsableMissionObject usedObject,
                                    bool __state)
        {
            // False for every client relay, every pass-through, and nested host uses.
            if (!__state) return;

            // The finally pairs EndHostApply with BeginHostApply even if reading area state or
            // writing the log throws.
            try
            {
                int areaIndex = HideoutAmbushReinforcementContext.CurrentAreaIndex;
                object area = HideoutAmbushReinforcementSync.TryGetAreaByIndex(__instance, areaIndex);
                HideoutAmbushMissionController ambushController =
                    Mission.Current?.GetMissionBehavior<HideoutAmbushMissionController>();
                // The use point is marked consumed only when vanilla actually marked the area's
                // reinforcement as called, so a use that triggered nothing stays usable.
                bool calledAfter = area != null
                    && HideoutAmbushReinforcementSync.IsAreaReinforcementCalled(area);
                // Host-side once-per-StealthArea mirror: mark the use point consumed.
                if (calledAfter)
                {
                    HideoutAmbushReinforcementSync.MarkStealthUsePointConsumed(
                        usedObject, areaIndex, "host-local");
                }

                // Read after vanilla ran; together with allyCountBefore and spawnDelta this shows
                // how many allies the apply added.
                int allyCountAfter = Mission.Current != null
                    ? HideoutAmbushReinforcementSync.CountPlayerTeamAgents(Mission.Current) : -1;
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE HIDEOUT REINF] object-use apply end source=host area={areaIndex} "
                    + $"controllerState={HideoutAmbushReinforcementSync.DescribeControllerState(ambushController)} "
                    + $"timerArmed={(HideoutAmbushReinforcementSync.IsControllerTimerArmed(ambushController) ? 1 : 0)} "
                    + $"stealthCalledAfter={(calledAfter ? 1 : 0)} allyCountAfter={allyCountAfter} "
                    + $"spawnDelta={HideoutAmbushReinforcementContext.LastApplySpawnCount}");
            }
            finally
            {
                HideoutAmbushReinforcementContext.EndHostApply();
            }
        }
    }

    /// <summary>
    /// The ambush controller gets its own OnObjectUsed call for the same object. On the client it
    /// is skipped for stealth use points, so the controller does not change state locally.
    /// </summary>
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "OnObjectUsed")]
    internal static class HideoutAmbushControllerUsePointAuthorityPatch
    {
        private static bool Prefix(UsableMissionObject usedObject)
        {
            // Host and non-suppressed clients run vanilla unchanged.
            if (!SpNativeClientSpawnAuthority.SuppressHideoutAmbushReinforcement) return true;
            if (usedObject is not StealthAreaUsePoint) return true;

            DiagnosticLog2.WriteLine(
                "[CLIENT SPNATIVE HIDEOUT REINF] suppressed local ambush controller use-point transition; waiting for host AmbushBattleStart battleId="
                + CoopSession.SpNativeBattleId);
            return false;
        }
    }

    /// <summary>
    /// No target in the attribute; Harmony takes the method from TargetMethod below.
    /// </summary>
    [HarmonyPatch]
    internal static class HideoutAmbushBattleTransitionAuthorityPatch
    {
        private static MethodBase TargetMethod()
        {
            // Looks up the ambush controller's mode-change method by name.
            return AccessTools.Method(
                typeof(HideoutAmbushMissionController),
                "ChangeHideoutMissionModeToBattle");
        }

        private static bool Prefix()
        {
            if (!SpNativeClientSpawnAuthority.SuppressHideoutAmbushReinforcement) return true;
            // While a host ambush battle start is being applied, the transition is allowed; any
            // other local transition on the client is recorded and skipped.
            if (HideoutStageSyncBehavior.IsApplyingHostAmbushBattleStart) return true;
            HideoutStageSyncBehavior.RecordClientLocalAmbushBattleTransitionSuppression();
            DiagnosticLog2.WriteLine(
                "[CLIENT SPNATIVE HIDEOUT REINF] suppressed local ambush battle transition; waiting for host stage battleId="
                + CoopSession.SpNativeBattleId);
            return false;
        }
    }

    /// <summary>
    /// Runs after vanilla InitializeTroops has filled _priorAllyTroops, so the held-back ally list
    /// exists to be rewritten.
    /// </summary>
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "InitializeTroops")]
    internal static class AmbushReinforcementOwnerFixPatch
    {
        private static void Postfix(HideoutAmbushMissionController __instance)
        {
            // Only an authoritative host changes troop origins; clients and non-authoritative
            // hosts keep vanilla origins.
            if (!CoopSession.IsHost || !CoopSession.SpNativeHostAuthoritativeHideoutReinforcements) return;
            try
            {
                // The selection maps each character to how many of its troops go to the ghost
                // party; an empty or missing selection leaves every origin as vanilla built it.
                var ghostSelection = HideoutCoopSelectionRegistry.GetGhostSelectionCopy();
                if (ghostSelection == null || ghostSelection.Count == 0) return;

                PartyBase ghostParty = HideoutAmbushReinforcementSync.ResolveHostGhostParty();
                if (ghostParty == null)
                {
                    DiagnosticLog2.WriteLine(
                        "[HOST SPNATIVE HIDEOUT] reinforcement owner-fix skipped: no ghost party");
                    return;
                }

                // _priorAllyTroops is private, so it is read through Traverse; the list is a
                // reference, so in-place edits below change the controller's own list.
                Traverse traverse = Traverse.Create(__instance);
                var priorAlly = traverse.Field("_priorAllyTroops")
                    .GetValue<System.Collections.Generic.List<IAgentOriginBase>>();
                if (priorAlly == null) return;

                int reoriginCount = 0;
                int descriptorPreservedCount = 0;
                int descriptorDefaultedCount = 0;
                for (int i = 0; i < priorAlly.Count; i++)
                {
                    CharacterObject ch = priorAlly[i]?.Troop as CharacterObject;
                    if (ch == null) continue;
                    // Entries whose character has no remaining count are left untouched.
                    if (!ghostSelection.TryGetValue(ch, out int n) || n <= 0) continue;

                    // Decrementing caps matches per character: with a selection of two for one
                    // archer type and three such archers in the list, the first two are
                    // re-origined and the third keeps its origin.
                    ghostSelection[ch] = n - 1;
                    // Carry the origin's unique troop descriptor over to the new origin when it has one;
                    // otherwise the default descriptor is used.
                    bool hadDescriptor = TryGetOriginDescriptor(priorAlly[i], out var uniqueDescriptor);
                    // The entry is replaced in place with an origin on the ghost party;
                    // uniqueDescriptor is passed even when the lookup failed, in which case it
                    // holds the value the lookup left.
                    priorAlly[i] = new PartyAgentOrigin(ghostParty, ch, -1, uniqueDescriptor, false, false);
                    reoriginCount++;
                    if (hadDescriptor) descriptorPreservedCount++;
                    else descriptorDefaultedCount++;
                }

                // heldBack is the whole list length, including entries that were not re-origined.
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE HIDEOUT] reinforcement owner-fix: re-origined={reoriginCount} "
                    + $"descriptorPreserved={descriptorPreservedCount} descriptorDefaulted={descriptorDefaultedCount} heldBack={priorAlly.Count}");
            }
            catch (Exception ex)
            {
                // Failures are only logged; entries already rewritten before the exception stay
                // rewritten.
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE HIDEOUT] reinforcement owner-fix failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Reads the origin's private _descriptor field via reflection; true when a valid unique descriptor is found.
        private static bool TryGetOriginDescriptor(IAgentOriginBase origin, out UniqueTroopDescriptor descriptor)
        {
            descriptor = default;
            try
            {
                if (origin == null) return false;
                // Reads the private _descriptor field of the concrete origin; origins without that
                // field end in the catch and report false.
                descriptor = Traverse.Create(origin).Field("_descriptor").GetValue<UniqueTroopDescriptor>();
                // On an invalid descriptor the read value stays in the out parameter while the
                // method returns false.
                return descriptor.IsValid;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE HIDEOUT] reinforcement descriptor reflection failed: {ex.GetType().Name}: {ex.Message}");
                // Resets the out value so a partly failed read never reaches the caller.
                descriptor = default;
                return false;
            }
        }
    }

    /// <summary>
    /// Co-op SP-native: replaces the hideout boss 1v1 duel with the regular boss battle.
    /// If the redirect throws, vanilla duel mode runs instead.
    /// </summary>
    [HarmonyPatch(typeof(HideoutMissionController), "StartBossFightDuelMode")]
    internal static class HideoutMissionControllerBossDuelToBattleRedirect
    {
        private static bool Prefix()
        {
            // Outside an SP-native co-op battle, the vanilla duel runs.
            if (!CoopSession.InSpNativeBattle) return true;
            DiagnosticLog2.WriteLine("[HIDEOUT BOSS] redirecting StartBossFightDuelMode -> StartBossFightBattleMode (co-op SP-native; partner cannot 1v1 boss authoritatively)");
            try
            {
                // Calling battle mode here also triggers the battle-mode Postfix below, so on a
                // client the redirect itself sends the sync packet.
                HideoutMissionController.StartBossFightBattleMode();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HIDEOUT BOSS] redirect threw, falling through to vanilla DuelMode: {ex.GetBaseException().Message}");
                return true; // vanilla DuelMode still tries; better than silent stall
            }
            // False skips the duel only after battle mode started without throwing.
            return false;
        }
    }

    /// <summary>
    /// Ambush variant — same redirect through HideoutAmbushMissionController.StartBossFightBattleMode.
    /// </summary>
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "StartBossFightDuelMode")]
    internal static class HideoutAmbushMissionControllerBossDuelToBattleRedirect
    {
        private static bool Prefix()
        {
            // Same gate as the regular hideout redirect: only SP-native co-op battles are
            // redirected.
            if (!CoopSession.InSpNativeBattle) return true;
            DiagnosticLog2.WriteLine("[HIDEOUT BOSS/AMBUSH] redirecting StartBossFightDuelMode -> StartBossFightBattleMode (co-op SP-native)");
            try
            {
                // This call also fires the ambush battle-mode Postfix, which sends the
                // client-to-host sync.
                HideoutAmbushMissionController.StartBossFightBattleMode();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HIDEOUT BOSS/AMBUSH] redirect threw, falling through to vanilla DuelMode: {ex.GetBaseException().Message}");
                return true;
            }
            // The duel is skipped only when the battle start succeeded.
            return false;
        }
    }

    /// <summary>
    /// Client -> host: when a client starts the boss battle, tell the host so it starts it too.
    /// A regular assault hideout under host-authoritative bandits is owned by the host, so the
    /// client only records and logs the unexpected local start there.
    /// </summary>
    [HarmonyPatch(typeof(HideoutMissionController), "StartBossFightBattleMode")]
    internal static class HideoutMissionControllerBossBattleClientToHost
    {
        private static void Postfix()
        {
            // Only a client in an SP-native battle sends; a host's own call, including the one
            // made in Apply, stops here.
            if (!CoopSession.IsClient || !CoopSession.InSpNativeBattle) return;
            // In a regular assault hideout with host-authoritative bandits, the host owns the boss
            // phase, so the client counts and logs the local start instead of sending.
            if (IsClientHostAuthRegularAssaultHideout())
            {
                HideoutStageSyncBehavior.RecordUnexpectedLocalAssaultBossBattleSync();
                DiagnosticLog2.WriteLine(
                    "[HIDEOUT BOSS] unexpected client regular assault StartBossFightBattleMode; suppressing HideoutCoopBossBattleSync(IsAmbush=false) because host owns assault boss phase "
                    + $"count={HideoutStageSyncBehavior.ClientUnexpectedLocalAssaultBossBattleSyncs} battleId=" + CoopSession.SpNativeBattleId);
                return;
            }
            try
            {
                // IsAmbush tells the host which controller type to start the battle on.
                var packet = new HideoutCoopBossBattleSyncPacket
                {
                    IsAmbush = false
                };
                CoopSession.Client?.SendRaw(
                    PacketSerializer.SerializeHideoutCoopBossBattleSync(packet));
                DiagnosticLog2.WriteLine("[HIDEOUT BOSS] client sent HideoutCoopBossBattleSync(IsAmbush=false) to host");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HIDEOUT BOSS] client BossBattle broadcast threw: {ex.GetBaseException().Message}");
            }
        }

        private static bool IsClientHostAuthRegularAssaultHideout()
        {
            // Without host-authoritative bandits this is never the regular-assault case, and the
            // packet is sent.
            if (!CoopSession.SpNativeHostAuthoritativeHideoutBandits) return false;
            var mission = Mission.Current;
            // A regular assault hideout here means a regular hideout controller is present and no
            // ambush controller is.
            return mission != null
                && mission.GetMissionBehavior<HideoutMissionController>() != null
                && mission.GetMissionBehavior<HideoutAmbushMissionController>() == null;
        }
    }

    /// <summary>
    /// Ambush variant — same hook on HideoutAmbushMissionController.StartBossFightBattleMode.
    /// </summary>
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "StartBossFightBattleMode")]
    internal static class HideoutAmbushMissionControllerBossBattleClientToHost
    {
        private static void Postfix()
        {
            // Unlike the regular variant, this one has no host-ownership check, so every client
            // ambush battle start is sent.
            if (!CoopSession.IsClient || !CoopSession.InSpNativeBattle) return;
            try
            {
                var packet = new HideoutCoopBossBattleSyncPacket
                {
                    IsAmbush = true
                };
                CoopSession.Client?.SendRaw(
                    PacketSerializer.SerializeHideoutCoopBossBattleSync(packet));
                // A send failure below is only logged; the local battle has already started.
                DiagnosticLog2.WriteLine("[HIDEOUT BOSS/AMBUSH] client sent HideoutCoopBossBattleSync(IsAmbush=true) to host");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HIDEOUT BOSS/AMBUSH] client BossBattle broadcast threw: {ex.GetBaseException().Message}");
            }
        }
    }

    /// <summary>
    /// Host-side apply of a client's boss battle request: starts the boss battle on the
    /// controller type named by the packet.
    /// </summary>
    internal static class HideoutCoopBossBattleSyncHostApply
    {
        public static void Apply(HideoutCoopBossBattleSyncPacket packet)
        {
            // Packets applied on a non-host are ignored.
            if (!CoopSession.IsHost) return;
            DiagnosticLog2.WriteLine($"[HIDEOUT BOSS] host received HideoutCoopBossBattleSync(IsAmbush={packet.IsAmbush}); calling StartBossFightBattleMode locally");
            try
            {
                // The packet's flag picks the controller; the wrong flag would start the battle on
                // a controller type the mission may not have, which would end in the catch.
                if (packet.IsAmbush)
                    HideoutAmbushMissionController.StartBossFightBattleMode();
                else
                    HideoutMissionController.StartBossFightBattleMode();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HIDEOUT BOSS] host StartBossFightBattleMode apply threw: {ex.GetBaseException().Message}");
            }
        }
    }
}
