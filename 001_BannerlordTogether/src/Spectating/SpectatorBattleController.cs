using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Library;

namespace Spectating
{
    internal static class SpectatorBattleController
    {
        /// <summary>
        /// Fixed string id of the client proxy party that CreateSpectatorClientProxyParty creates.
        /// IsSpectatorClientProxyPartyStringId also accepts ids that start with this id followed by
        /// "_party_".
        /// </summary>
        private const string GhostSpectatorClientProxyStringId = "bt_ghost_spectator_client_proxy";
        /// <summary>
        /// Prefix of siege roster proxies. BuildSyntheticPartyStringId appends a sanitized basis to
        /// it, and IsBtOwnedAttachedProxyParty recognises siege proxies by this prefix.
        /// </summary>
        internal const string GhostSpectatorSiegeProxyPrefix = "bt_ghost_spectator_siege_proxy_";
        /// <summary>
        /// Prefix of field roster proxies, built the same way as the siege prefix but used only on
        /// the shadow MapEvent path.
        /// </summary>
        internal const string GhostSpectatorFieldProxyPrefix = "bt_ghost_spectator_field_proxy_";
        /// <summary>
        /// Packet marker for the host's own party. The resolvers map it to the party passed in as
        /// the host party, which every caller here takes from the local MainParty.
        /// </summary>
        private const string MarkerHost = "<BT:HOST>";
        private const string MarkerLocalSide = "";
        /// <summary>
        /// Marker that is never materialized into a proxy; apart from that refusal it only gets a
        /// readable label in DescribeMarker.
        /// </summary>
        private const string MarkerHideout = "<BT:HIDEOUT>";
        /// <summary>
        /// Shadow MapEvent returned by the last successful PrepareShadowMapEvent.
        /// CleanupSpectatorProxies finalizes it and sets it back to null.
        /// </summary>
        private static MapEvent _spectatorShadowMapEvent;
        /// <summary>
        /// Client proxy party and its leader hero. They are reused while the party stays active,
        /// are read by TryGetClientProxyHero and IsClientProxyAgent, and are destroyed by
        /// CleanupSpectatorProxies.
        /// </summary>
        private static MobileParty _spectatorClientProxyParty;
        private static Hero _spectatorClientProxyHero;
        /// <summary>
        /// True only when RegisterSpectatorClientProxyParty itself added the proxy id to
        /// CoopSession.GhostPartyIds, so cleanup can tell an id this class added from one that was
        /// already there.
        /// </summary>
        private static bool _spectatorClientProxyCreatedGhost;
        /// <summary>
        /// Nesting depth of the siege materialization leader guard. The guard counts as armed while
        /// this is above zero; the hero field and the two id fields further down hold its data.
        /// </summary>
        private static int _spectatorSiegeMaterializationLeaderGuardDepth;
        private static Hero _spectatorSiegeMaterializationLeaderHero;
        /// <summary>
        /// String id under which the client proxy is registered in GhostPartyIds; it is empty when
        /// no proxy is registered.
        /// </summary>
        private static string _spectatorClientProxyPartyStringId = "";
        /// <summary>
        /// Siege roster proxies keyed by the proxy id from SpectatorRosterProxyPartyStringId, so
        /// one packet slot maps to the same proxy across the composition, attacker-resolution and
        /// attach passes of a prepare call.
        /// </summary>
        private static readonly Dictionary<string, (MobileParty Party, Hero Hero)> _spectatorSiegeMaterializedRosterProxyParties =
            new Dictionary<string, (MobileParty Party, Hero Hero)>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of siege proxies that this class added to GhostPartyIds. Cleanup removes exactly
        /// these ids from the session set, and ids that were already present stay.
        /// </summary>
        private static readonly HashSet<string> _spectatorSiegeMaterializedRosterProxyPartyStringIds =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Field proxy cache. It follows the same keying and lifetime rules as the siege cache but
        /// is emptied only by the field cleanup.
        /// </summary>
        private static readonly Dictionary<string, (MobileParty Party, Hero Hero)> _spectatorFieldMaterializedRosterProxyParties =
            new Dictionary<string, (MobileParty Party, Hero Hero)>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of field proxies that this class added to GhostPartyIds, removed again by the field
        /// cleanup.
        /// </summary>
        private static readonly HashSet<string> _spectatorFieldMaterializedRosterProxyPartyStringIds =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One roster snapshot per ApplyHostPartyRosterToMobileParty call, kept in call order.
        /// RestoreSpectatorCompositionMutations replays them newest first and then empties the
        /// list.
        /// </summary>
        private static readonly List<(MobileParty Party, PartyRosters.RosterSnapshot Snapshot, string Context)> _spectatorHostRosterMutationSnapshots =
            new List<(MobileParty Party, PartyRosters.RosterSnapshot Snapshot, string Context)>();
        /// <summary>
        /// Hit points each hero had before its first normalization in the current cycle.
        /// CaptureSpectatorHostHeroHealthSnapshot keeps at most one entry per hero.
        /// </summary>
        private static readonly List<(Hero Hero, int HitPoints, string Context)> _spectatorHostHeroHealthSnapshots =
            new List<(Hero Hero, int HitPoints, string Context)>();
        /// <summary>
        /// Battle and settlement the guard was armed for. TryGetGuardedLeader compares only the
        /// settlement id; the battle id is used for logging.
        /// </summary>
        private static string _spectatorSiegeMaterializationLeaderGuardBattleId = "";
        private static string _spectatorSiegeMaterializationLeaderGuardSettlementId = "";

        // Returns null if the spectator cannot be attached to a local siege assault.
        public static MapEvent PrepareSiegeMapEvent(SceneIdentityPacket scene)
        {
            // Convenience overload that drops the diagnostics text and the fatal flag.
            return PrepareSiegeMapEventWithReason(scene, out _, out _);
        }

        /// <summary>
        /// Returns the local siege assault MapEvent that MainParty is bound to, or null with a
        /// reason in diagnostics. fatal is set when TreatResolutionFailureAsFatal recognises the
        /// reason as one a retry cannot clear. The steps run in a fixed order because each reads
        /// state the previous one set: MainParty's placement needs the SiegeEvent, the assault
        /// lookup needs PlayerSiege, and the binding needs the assault.
        /// </summary>
        public static MapEvent PrepareSiegeMapEventWithReason(SceneIdentityPacket scene, out string diagnostics, out bool fatal)
        {
            // Defaults for the success path. Every early return below overwrites diagnostics, and
            // fatal stays false unless a branch sets it.
            diagnostics = "ok";
            fatal = false;

            // The shell is ensured before any campaign state changes; the cleanup paths call
            // EnsureShell again with false.
            SpectatorStandinManager.EnsureShell(scene.BattleId, "pre-siege-map-event", true);

            // MainParty stands in for the host in this battle, so the host's side is also the side
            // MainParty must end up on after binding.
            BattleSideEnum hostSide = scene.HostIsAttacker
                ? BattleSideEnum.Attacker
                : BattleSideEnum.Defender;

            // An empty or unknown settlement id, or a settlement that is not a fortification, is
            // rejected as non-fatal, since nothing has been changed yet.
            Settlement targetSettlement = !string.IsNullOrEmpty(scene.SettlementId)
                ? Settlement.Find(scene.SettlementId)
                : null;
            if (targetSettlement == null || !targetSettlement.IsFortification)
            {
                diagnostics = "settlement '" + scene.SettlementId + "' missing or not fortification";
                DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                return null;
            }

            MobileParty clientMobileParty = MobileParty.MainParty;
            PartyBase clientParty = clientMobileParty?.Party;
            if (clientMobileParty == null || clientParty == null)
            {
                diagnostics = "MainParty missing";
                DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                return null;
            }

            // Leftover encounter state that survives ClearStaleEncounterState makes the attempt
            // fatal.
            if (!ClearStaleEncounterState(scene.BattleId))
            {
                diagnostics = "stale encounter survived cleanup";
                fatal = true;
                return null;
            }

            // Undoes roster and hit-point changes left over from an earlier attempt, so the
            // snapshots taken during this attempt record the original rosters rather than rosters
            // that were already rewritten.
            RestoreSpectatorCompositionMutations("pre-siege-map-event");
            // May create or reuse the client proxy party when the packet names the client's slot
            // and no ghost party with a member roster exists.
            PartyBase clientGhost = ResolveSiegeClientStandInParty(
                scene,
                "spectator siege",
                createIfMissing: true);
            string clientGhostId = clientGhost?.MobileParty?.StringId ?? "(null)";
            DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] MapEvent setup clientGhost='" + clientGhostId + "'");

            // On failure, TryApplySceneCompositionToParties has already restored the snapshots and
            // destroyed the siege proxies; this branch only reports.
            if (!TryApplySceneCompositionToParties(
                    scene,
                    clientParty,
                    clientGhost,
                    "spectator siege",
                    createIfMissing: true,
                    proxyKind: ProxyKind.Siege))
            {
                diagnostics = "host composition apply failed";
                fatal = true;
                DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                return null;
            }

            try
            {
                // Do not pass the spectator MainParty as a local attacker when the host
                // is defending; the attacker then comes from the host manifest.
                string attackFailure;
                // Returns at once when the settlement already has a SiegeEvent. Otherwise a
                // SiegeEvent is started with an attacker chosen according to which side the host
                // is on.
                if (!TryEnsureLocalSiegeEvent(scene, targetSettlement, hostSide, clientParty, clientGhost, out attackFailure))
                {
                    diagnostics = "local SiegeEvent not available reason=" + attackFailure;
                    // Fatal only when the reason contains one of the fixed phrases. For example, a
                    // reason beginning "no usable local attacker" is fatal.
                    fatal = TreatResolutionFailureAsFatal(attackFailure);
                    DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                    RestoreSpectatorCompositionMutations("spectator siege event ensure failed");
                    return null;
                }

                if (hostSide == BattleSideEnum.Attacker)
                {
                    // For an attacking host, MainParty joins the settlement's besieger camp unless
                    // it is already camped at this settlement. It takes the existing camp when
                    // there is one before the besiege move is ordered.
                    if (clientMobileParty.BesiegerCamp == null
                        || !string.Equals(
                            clientMobileParty.BesiegerCamp.SiegeEvent?.BesiegedSettlement?.StringId,
                            targetSettlement.StringId,
                            StringComparison.Ordinal))
                    {
                        if (targetSettlement.SiegeEvent?.BesiegerCamp != null)
                            clientMobileParty.BesiegerCamp = targetSettlement.SiegeEvent.BesiegerCamp;
                        clientMobileParty.SetMoveBesiegeSettlement(targetSettlement, MobileParty.NavigationType.Default);
                    }
                }
                else
                {
                    // Defenders should not occupy the besieger-camp slot. Keep this
                    // participant inside the defended settlement.
                    if (clientMobileParty.BesiegerCamp != null)
                        clientMobileParty.BesiegerCamp = null;

                    // Moves MainParty into the defended settlement, leaving any other settlement
                    // first. A party already inside the target is left where it is.
                    if (!string.Equals(
                            clientMobileParty.CurrentSettlement?.StringId,
                            targetSettlement.StringId,
                            StringComparison.Ordinal))
                    {
                        if (clientMobileParty.CurrentSettlement != null)
                            LeaveSettlementAction.ApplyForParty(clientMobileParty);
                        EnterSettlementAction.ApplyForParty(clientMobileParty, targetSettlement);
                    }
                }

                // PlayerSiege is restarted when it is missing or was started for the other side,
                // so the player's side matches hostSide before the assault is looked up.
                if (PlayerSiege.PlayerSiegeEvent == null || PlayerSiege.PlayerSide != hostSide)
                    PlayerSiege.StartPlayerSiege(hostSide, false, targetSettlement);

                // An assault already running at the settlement is reused; one is started with a
                // local attacker only when none is found.
                MapEvent mapEvent = GetActiveSiegeAssaultEvent(targetSettlement);
                string assaultFailure;
                if (mapEvent == null && !TryStartSiegeAssaultWithLocalAttacker(
                    scene,
                    targetSettlement,
                    hostSide,
                    clientParty,
                    clientGhost,
                    out mapEvent,
                    out assaultFailure))
                {
                    diagnostics = "local siege assault not created reason=" + assaultFailure;
                    fatal = TreatResolutionFailureAsFatal(assaultFailure);
                    DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                    RestoreSpectatorCompositionMutations("spectator siege assault create failed");
                    return null;
                }

                string materializeFailure;
                // Resolves every packet party on both sides, moves proxy defenders into the
                // settlement and attaches everyone, so the local battle holds the host's
                // participants.
                if (!MaterializeSiegeEventPacketParties(mapEvent, scene, targetSettlement, clientParty, clientGhost, out materializeFailure))
                {
                    diagnostics = "packet party materialization failed reason=" + materializeFailure;
                    fatal = TreatResolutionFailureAsFatal(materializeFailure);
                    DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                    RestoreSpectatorCompositionMutations("spectator siege party materialization failed");
                    return null;
                }

                string bindFailure;
                // Makes both PlayerEncounter and MainParty point at this assault, with the player
                // on hostSide.
                if (!BindLocalSpectatorToSiegeMapEvent(
                    scene,
                    targetSettlement,
                    mapEvent,
                    hostSide,
                    out bindFailure))
                {
                    diagnostics = "bind failed reason=" + bindFailure;
                    fatal = TreatResolutionFailureAsFatal(bindFailure);
                    DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                    RestoreSpectatorCompositionMutations("spectator siege bind failed");
                    return null;
                }

                string validationFailure;
                // Validation failures leave fatal false, so the caller may retry.
                if (!ValidateHostSiegeMapEvent(mapEvent, scene, hostSide, out validationFailure))
                {
                    diagnostics = validationFailure;
                    DiagnosticLog2.Debug("[BT SPECTATOR SIEGE] Prepare rejected battleId=" + scene.BattleId + ": " + diagnostics);
                    RestoreSpectatorCompositionMutations("spectator siege validation failed");
                    return null;
                }

                if (mapEvent == null)
                {
                    diagnostics = "spectator siege map event missing";
                    fatal = true;
                    RestoreSpectatorCompositionMutations("spectator siege map event missing");
                    return null;
                }

                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Prepared siege MapEvent battleId="
                    + scene.BattleId + " "
                    + string.Format("settlement={0} mapEvent={1} side={2}",
                        targetSettlement.StringId,
                        mapEvent.StringId,
                        hostSide));

                return mapEvent;
            }
            catch (Exception ex)
            {
                // Exceptions from native calls also roll back the mutations. fatal is derived from
                // the exception text, so a NullReferenceException, for example, is fatal.
                diagnostics = ex.GetType().Name + ": " + ex.GetBaseException().Message;
                fatal = TreatResolutionFailureAsFatal(diagnostics);
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Prepare failed battleId="
                    + scene.BattleId
                    + " settlement=" + targetSettlement.StringId
                    + ": " + diagnostics);
                RestoreSpectatorCompositionMutations("spectator siege prepare exception");
                return null;
            }
        }

        /// <summary>
        /// Matches the reason text case-insensitively against fixed phrases; empty or whitespace
        /// reasons are non-fatal. Example: "StartSiegeEvent produced no settlement SiegeEvent"
        /// contains "StartSiegeEvent" and is fatal, while "start-produced-no-map-event" matches
        /// none of the phrases and stays retryable.
        /// </summary>
        private static bool TreatResolutionFailureAsFatal(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;

            // These are mod/session invariant failures that do not go away on retry.
            return reason.IndexOf("NullReferenceException", StringComparison.OrdinalIgnoreCase) >= 0
                || reason.IndexOf("StartSiegeEvent", StringComparison.OrdinalIgnoreCase) >= 0
                || reason.IndexOf("no usable local attacker", StringComparison.OrdinalIgnoreCase) >= 0
                || reason.IndexOf("host composition", StringComparison.OrdinalIgnoreCase) >= 0
                || reason.IndexOf("party materialization", StringComparison.OrdinalIgnoreCase) >= 0
                || reason.IndexOf("stale encounter", StringComparison.OrdinalIgnoreCase) >= 0
                || reason.IndexOf("map event missing", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static MapEvent PrepareShadowMapEvent(SceneIdentityPacket scene)
        {
            SpectatorStandinManager.EnsureShell(scene.BattleId, "pre-shadow-map-event", true);

            PartyBase clientParty = MobileParty.MainParty?.Party;
            if (clientParty == null)
            {
                DiagnosticLog2.Debug("[BT SPECTATOR] Shadow MapEvent: MainParty has no PartyBase");
                return null;
            }

            // A stale encounter that survives cleanup returns null; ClearStaleEncounterState has
            // already logged it.
            if (!ClearStaleEncounterState(scene.BattleId))
                return null;

            RestoreSpectatorCompositionMutations("pre-shadow-map-event");
            // Only changes the context label passed to the resolvers and written to the logs.
            bool friendlyPvpShadow = IsClientFriendlyPvpShadow(scene);
            string stale = friendlyPvpShadow ? "spectator friendly-pvp shadow" : "spectator shadow";
            PartyBase clientGhost = ResolveSiegeClientStandInParty(scene, stale, createIfMissing: true);
            string clientGhostId = clientGhost?.MobileParty?.StringId ?? "(null)";
            DiagnosticLog2.Debug("[BT SPECTATOR] Shadow MapEvent setup clientGhost='" + clientGhostId + "'");

            if (!TryApplySceneCompositionToParties(
                    scene,
                    clientParty,
                    clientGhost,
                    stale,
                    createIfMissing: true,
                    proxyKind: ProxyKind.Field))
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR] Shadow MapEvent rejected battleId="
                    + scene.BattleId + ": host composition apply failed");
                return null;
            }

            // Field proxies are materialized for parties missing locally. Unresolved and duplicate
            // entries are skipped, so each list can be shorter than its packet array.
            List<PartyBase> attackerParties = ResolveSceneSideParties(
                scene.AttackerPartyStringIds,
                scene.AttackerPartyRefs,
                "attacker",
                clientParty,
                clientGhost,
                createMissing: true,
                proxyKind: ProxyKind.Field,
                battleId: scene.BattleId,
                context: stale);
            List<PartyBase> defenderParties = ResolveSceneSideParties(
                scene.DefenderPartyStringIds,
                scene.DefenderPartyRefs,
                "defender",
                clientParty,
                clientGhost,
                createMissing: true,
                proxyKind: ProxyKind.Field,
                battleId: scene.BattleId,
                context: stale);

            if (attackerParties == null || defenderParties == null ||
                attackerParties.Count == 0 || defenderParties.Count == 0)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR] Shadow MapEvent rejected: empty side roster attackers="
                    + (attackerParties?.Count ?? 0)
                    + " defenders=" + (defenderParties?.Count ?? 0));
                RestoreSpectatorCompositionMutations("spectator shadow empty side roster");
                CleanupSpectatorFieldRosterProxyParties("spectator shadow empty side roster");
                return null;
            }

            // Each marker must yield exactly one party. Example: with three attacker markers where
            // one party can be neither found nor materialized, the count is 2 against 3 and the
            // scene is rejected.
            int expectedAtt = scene.AttackerPartyStringIds?.Length ?? 0;
            int expectedDef = scene.DefenderPartyStringIds?.Length ?? 0;
            if (attackerParties.Count != expectedAtt || defenderParties.Count != expectedDef)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR] Shadow MapEvent rejected: side-party resolution mismatch "
                    + string.Format(
                        "attackers={0}/{1} defenders={2}/{3}",
                        attackerParties.Count,
                        expectedAtt,
                        defenderParties.Count,
                        expectedDef));
                RestoreSpectatorCompositionMutations("spectator shadow side-party resolution mismatch");
                CleanupSpectatorFieldRosterProxyParties("spectator shadow side-party resolution mismatch");
                return null;
            }

            // Village raids put the village itself on the defender side of a raid event.
            BattleSideEnum hostSide = scene.HostIsAttacker
                ? BattleSideEnum.Attacker
                : BattleSideEnum.Defender;
            // A MissionKind of 4 selects the raid path. The packet settlement must then be a
            // village that has a PartyBase.
            bool villageRaid = scene.MissionKind == 4;
            Settlement villageTarget = null;
            if (villageRaid)
            {
                villageTarget = ResolveVillageSettlement(scene);
                if (villageTarget?.Party == null)
                {
                    DiagnosticLog2.Debug("[BT SPECTATOR VILLAGE] Shadow MapEvent rejected battleId="
                        + scene.BattleId + ": settlement='" + scene.SettlementId + "' missing or not a village");
                    RestoreSpectatorCompositionMutations("spectator village settlement missing");
                    CleanupSpectatorFieldRosterProxyParties("spectator village settlement missing");
                    return null;
                }

                // Moves the village's party to the front of the defender list, so it becomes the
                // defender passed to CreateRaidEvent.
                EnsurePartyInList(defenderParties, villageTarget.Party);
            }

            // The local main party leads the host side, except on the defending side
            // of a village raid, where the village keeps that slot.
            if (!villageRaid || hostSide == BattleSideEnum.Attacker)
            {
                // In this branch EnsurePartyInList also inserts MainParty when the packet did not
                // name the host marker, so MainParty is present on the host side and leads it.
                EnsurePartyInList(
                    hostSide == BattleSideEnum.Attacker ? attackerParties : defenderParties,
                    clientParty);
            }

            try
            {
                // CreateRaidEvent and CreateFieldBattleEvent take only the leading party of each
                // side; the remaining parties are attached below.
                MapEvent mapEvent = villageRaid
                    ? RaidEventComponent.CreateRaidEvent(attackerParties[0], defenderParties[0]).MapEvent
                    : FieldBattleEventComponent.CreateFieldBattleEvent(attackerParties[0], defenderParties[0]).MapEvent;

                // Assignment failures are only logged here; ValidateShadowMapEvent then checks
                // that the host side is usable.
                EnsurePartiesOnSingleMapEventSide(mapEvent.AttackerSide, attackerParties);
                EnsurePartiesOnSingleMapEventSide(mapEvent.DefenderSide, defenderParties);

                string failure;
                // On rejection the new event is finalized before the rosters are restored and the
                // field proxies destroyed.
                if (!ValidateShadowMapEvent(mapEvent, scene, clientParty, hostSide, out failure))
                {
                    DiagnosticLog2.Debug("[BT SPECTATOR] Shadow MapEvent rejected before mission open: " + failure);
                    FinalizeShadowMapEvent(mapEvent);
                    RestoreSpectatorCompositionMutations("spectator shadow validation failed");
                    CleanupSpectatorFieldRosterProxyParties("spectator shadow validation failed");
                    return null;
                }

                DiagnosticLog2.Debug(
                    "[BT SPECTATOR] Shadow MapEvent created: id="
                    + mapEvent.StringId + " "
                    + string.Format(
                        "attackers={0} defenders={1} hostSide={2} ",
                        attackerParties.Count,
                        defenderParties.Count,
                        hostSide)
                    + string.Format(
                        "eventType={0} settlement={1} ",
                        mapEvent.EventType,
                        mapEvent.MapEventSettlement?.StringId ?? "none")
                    + string.Format(
                        "mainPartyMapEventNotNull={0}",
                        MobileParty.MainParty?.MapEvent != null));

                // Stored only on success, so that CleanupSpectatorProxies can finalize the event
                // later.
                _spectatorShadowMapEvent = mapEvent;
                return mapEvent;
            }
            catch (Exception ex)
            {
                // Creation errors take the full teardown, which also destroys siege proxies and
                // the client proxy.
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR] Shadow MapEvent creation failed: "
                    + ex.GetType().Name + ": " + ex.Message);
                CleanupSpectatorProxies("shadow-map-event-creation-failed");
                return null;
            }
        }

        /// <summary>
        /// Ends a MapEvent and swallows any exception, so the cleanup paths that call it can
        /// continue. A null event is ignored.
        /// </summary>
        public static void FinalizeShadowMapEvent(MapEvent mapEvent)
        {
            if (mapEvent == null) return;

            try
            {
                mapEvent.FinalizeEvent();
                DiagnosticLog2.Debug("[BT SPECTATOR] Shadow MapEvent finalized: id=" + mapEvent.StringId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR] Shadow MapEvent finalize failed: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Full teardown after a shadow or siege battle. It finalizes the stored shadow event,
        /// restores rosters and hit points, and destroys both kinds of roster proxies. It then
        /// destroys the client proxy party and removes its hero. The static fields are reset before
        /// the destroy calls, so a failure part-way leaves no stale references.
        /// </summary>
        public static void CleanupSpectatorProxies(string reason)
        {
            // The field is cleared before finalizing, so a second call finds nothing left to
            // finalize.
            var mapEvent = _spectatorShadowMapEvent;
            _spectatorShadowMapEvent = null;
            if (mapEvent != null) FinalizeShadowMapEvent(mapEvent);
            RestoreSpectatorCompositionMutations(reason);
            CleanupSpectatorSiegeRosterProxyParties(reason);
            CleanupSpectatorFieldRosterProxyParties(reason);

            MobileParty proxyParty = _spectatorClientProxyParty;
            Hero proxyHero = _spectatorClientProxyHero;
            // When no hero was recorded, the party's lord owner or, failing that, its leader is
            // the hero removed afterwards.
            if (proxyHero == null)
                proxyHero = (proxyParty?.PartyComponent as LordPartyComponent)?.Owner ?? proxyParty?.LeaderHero;

            _spectatorClientProxyParty = null;
            _spectatorClientProxyHero = null;
            // The proxy id leaves GhostPartyIds when this class added it, or when the party's own
            // id has the client-proxy form. An id that other code registered for a non-proxy party
            // stays.
            if (!string.IsNullOrEmpty(_spectatorClientProxyPartyStringId))
            {
                if (_spectatorClientProxyCreatedGhost
                    || (proxyParty != null && IsSpectatorClientProxyPartyStringId(proxyParty.StringId)))
                {
                    CoopSession.GhostPartyIds.Remove(_spectatorClientProxyPartyStringId);
                }
            }
            _spectatorClientProxyCreatedGhost = false;
            _spectatorClientProxyPartyStringId = "";

            if (proxyParty != null)
            {
                GhostPartyCleaner.LogPartyCleanupState("spectator-proxy-before-destroy", reason, proxyParty);
                try
                {
                    // Detaches the proxy from any MapEventSide and settlement before it is
                    // destroyed.
                    StripSpectatorProxyBattleState(proxyParty, reason, "[BT SPECTATOR PVP]", "client-proxy-before-destroy");
                    GhostPartyCleaner.PrepareDestroyParty(proxyParty, "spectator-proxy-before-destroy", reason);

                    // A party that is already inactive is only logged, not destroyed again.
                    if (proxyParty.IsActive)
                        DestroyPartyAction.Apply(null, proxyParty);
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR PVP] Destroyed spectator client proxy party party="
                        + (proxyParty.StringId ?? "(none)") + " reason=" + reason);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR PVP] Failed to destroy spectator client proxy party party="
                        + (proxyParty.StringId ?? "(none)") + " reason=" + reason + ": "
                        + ex.GetType().Name + ": " + ex.Message);
                }
                GhostPartyCleaner.LogPartyCleanupState("spectator-proxy-after-destroy", reason, proxyParty);
            }

            // Runs after the party is gone. Inside the call, a null hero and the main hero are
            // ignored.
            CleanupUnusedSceneProxyHero(proxyHero, reason);
            // The battle id falls back to an empty string when the session has none.
            SpectatorStandinManager.EnsureShell(CoopSession.SpNativeBattleId ?? "", "post-shadow-cleanup:" + reason, false);
        }

        /// <summary>
        /// Reverses the native siege-assault state MainParty was put into for spectating, then
        /// restores rosters and destroys proxies. It does nothing unless the session is a
        /// spectator. Each native step sits in its own try block, so one failure does not stop the
        /// later steps.
        /// </summary>
        public static void CleanupLiveSiege(SceneIdentityPacket scene, string reason)
        {
            if (!CoopSession.IsSpectator) return;

            var settlementId = scene.SettlementId ?? "";
            // A missing or unknown settlement makes the checks below match any current siege, camp
            // or settlement, so cleanup still runs when the packet's settlement cannot be found.
            var settlement = !string.IsNullOrWhiteSpace(settlementId) ? Settlement.Find(settlementId) : null;
            var clientParty = MobileParty.MainParty;

            LogSpectatorSiegeCleanupFacts(scene, reason, "before-cleanup");

            // Native finish semantics for an assault spectator: close the assault,
            // clear the party's MapEventSide, end PlayerSiege, clear besieger-camp
            // state, leave the settlement and finish PlayerEncounter.
            try
            {
                var mapEvent = clientParty?.MapEvent;
                // Only an unfinished siege-assault event on MainParty is finalized; other event
                // kinds are left alone.
                if (mapEvent != null && mapEvent.IsSiegeAssault && !mapEvent.IsFinalized)
                    FinalizeShadowMapEvent(mapEvent);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Cleanup map event failed battleId=" + scene.BattleId +
                    " reason=" + reason + ": " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var party = clientParty?.Party;
                if (party?.MapEventSide != null)
                    party.MapEventSide = null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Cleanup MapEventSide failed battleId=" + scene.BattleId +
                    " reason=" + reason + ": " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                // PlayerSiege is finalized when it belongs to the packet's settlement, matched by
                // reference or string id, or when the settlement is unknown.
                if (PlayerSiege.PlayerSiegeEvent != null &&
                    (settlement == null ||
                     PlayerSiege.PlayerSiegeEvent.BesiegedSettlement == settlement ||
                     string.Equals(PlayerSiege.PlayerSiegeEvent.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal)))
                {
                    PlayerSiege.FinalizePlayerSiege();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Cleanup PlayerSiege failed battleId=" + scene.BattleId +
                    " reason=" + reason + ": " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                // The besieger camp is cleared under the same settlement match as PlayerSiege.
                if (clientParty?.BesiegerCamp != null &&
                    (settlement == null ||
                     clientParty.BesiegerCamp.SiegeEvent?.BesiegedSettlement == settlement ||
                     string.Equals(clientParty.BesiegerCamp.SiegeEvent?.BesiegedSettlement?.StringId, settlementId, StringComparison.Ordinal)))
                {
                    if (clientParty != null)
                        clientParty.BesiegerCamp = null;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Cleanup BesiegerCamp failed battleId=" + scene.BattleId +
                    " reason=" + reason + ": " + ex.GetType().Name + ": " + ex.Message);
            }

            // Keep this after clearing MapEventSide / PlayerSiege / BesiegerCamp.
            // Leaving first lets native settlement/siege code read a half-cleared state.
            try
            {
                // Leaves the settlement through the native action only when MainParty is in the
                // packet's settlement, or in any settlement when the packet's settlement is
                // unknown.
                if (clientParty?.CurrentSettlement != null &&
                    (settlement == null ||
                     clientParty.CurrentSettlement == settlement ||
                     string.Equals(clientParty.CurrentSettlement.StringId, settlementId, StringComparison.Ordinal)))
                {
                    if (clientParty != null)
                        LeaveSettlementAction.ApplyForParty(clientParty);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Cleanup current settlement failed battleId=" + scene.BattleId +
                    " reason=" + reason + ": " + ex.GetType().Name + ": " + ex.Message);

                // Only reached if native cleanup itself faults.
                try
                {
                    // The direct clear uses the same settlement match as the native leave.
                    if (clientParty?.CurrentSettlement != null)
                    {
                        if (settlement == null || string.Equals(clientParty.CurrentSettlement.StringId, settlementId, StringComparison.Ordinal))
                            clientParty.CurrentSettlement = null;
                    }
                }
                catch (Exception fallbackEx)
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR SIEGE] Cleanup direct settlement clear failed battleId=" + scene.BattleId +
                        " reason=" + reason + ": " + fallbackEx.GetType().Name + ": " + fallbackEx.Message);
                }
            }

            try
            {
                // The encounter is finished last, after the party has left the settlement.
                if (PlayerEncounter.Current != null)
                    PlayerEncounter.Finish(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Cleanup PlayerEncounter failed battleId=" + scene.BattleId +
                    " reason=" + reason + ": " + ex.GetType().Name + ": " + ex.Message);
            }

            // Rosters and hit points are restored and both kinds of proxies destroyed only after
            // MainParty has been detached from the siege.
            RestoreSpectatorCompositionMutations("spectator live siege cleanup: " + reason);
            CleanupSpectatorSiegeRosterProxyParties("spectator live siege cleanup: " + reason);
            CleanupSpectatorFieldRosterProxyParties("spectator live siege cleanup: " + reason);
            SpectatorStandinManager.EnsureShell(scene.BattleId ?? "", "post-live-siege-cleanup:" + reason, false);
            LogSpectatorSiegeCleanupFacts(scene, reason, "after-cleanup");
        }

        /// <summary>
        /// Logs MainParty's event, side, player siege, camp and settlement state. Its own failures
        /// are logged and swallowed, so it cannot break the cleanup it brackets.
        /// </summary>
        private static void LogSpectatorSiegeCleanupFacts(SceneIdentityPacket scene, string reason, string phase)
        {
            try
            {
                var main = MobileParty.MainParty;
                var party = main?.Party;
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] CleanupFacts phase=" + phase +
                    " battleId=" + scene.BattleId +
                    " settlement=" + scene.SettlementId +
                    " reason=" + reason +
                    " mainMapEvent=" + (main?.MapEvent?.StringId ?? "none") +
                    " mainSide=" + (party?.MapEventSide?.MissionSide.ToString() ?? "none") +
                    " playerSiege=" + (PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement?.StringId ?? "none") +
                    " mainCamp=" + (main?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none") +
                    " currentSettlement=" + (main?.CurrentSettlement?.StringId ?? "none") +
                    " encounterSettlement=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "none") +
                    " " + string.Format("playerEncounter={0}", PlayerEncounter.Current != null ? 1 : 0));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] CleanupFacts failed phase=" + phase +
                    " battleId=" + scene.BattleId + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves one side's markers to PartyBase objects in packet order. Each marker tries, in
        /// order: a cached proxy (only with createMissing), the host marker, the client-slot
        /// marker, a world-party marker looked up by sync id and then by fallback id, or a plain
        /// string id. World and plain lookups that miss are materialized when createMissing is set.
        /// Unresolved markers and repeats of an already added party are skipped with a log line, so
        /// callers compare the count against the marker count.
        /// </summary>
        private static List<PartyBase> ResolveSceneSideParties(
            string[] markers,
            BattlePartyRef[] partyRefs,
            string sideLabel,
            PartyBase hostParty,
            PartyBase clientStandInParty,
            bool createMissing,
            ProxyKind proxyKind,
            string battleId,
            string context)
        {
            var result = new List<PartyBase>();
            // Null markers give an empty list; null refs are treated as an empty array.
            if (markers == null) return result;
            if (partyRefs == null) partyRefs = Array.Empty<BattlePartyRef>();

            for (int i = 0; i < markers.Length; i++)
            {
                string rawId = markers[i] ?? "";
                // A marker past the end of the refs gets a ref carrying only its id. Such a ref
                // has no troop ids and fails TryValidateRosterRef, so no new proxy can be
                // materialized from it.
                var partyRef = i < partyRefs.Length ? partyRefs[i] : new BattlePartyRef { PartyId = rawId };

                PartyBase resolved = null;
                string source;
                // Cached proxies are checked first, so a slot reuses the proxy created during the
                // composition pass instead of creating another one.
                if (createMissing &&
                    TryResolveMaterializedProxyParty(rawId, partyRef, sideLabel, i, proxyKind, out var materializedProxy) &&
                    materializedProxy?.Party != null)
                {
                    resolved = materializedProxy.Party;
                    source = RosterProxyKindName(proxyKind);
                }
                else if (rawId == MarkerHost)
                {
                    resolved = hostParty;
                    source = "spectator-main-host";
                }
                else if (rawId == MarkerLocalSide)
                {
                    if (clientStandInParty == null)
                    {
                        DiagnosticLog2.Debug(
                            "[BT SPECTATOR] " + sideLabel + "[" + i + "]: "
                            + "client stand-in marker but no ghost party found, skipping");
                        // Skipping here leaves the side one party short, which the caller's count
                        // check then rejects.
                        continue;
                    }
                    resolved = clientStandInParty;
                    source = "spectator-client-ghost";
                }
                else
                {
                    // World parties resolve by sync id first, then by their fallback string id.
                    ulong windowsSyncId;
                    WorldPartyKind windowsKind;
                    string worldFallback;
                    bool windowsWorldParty = PartyStandInMarkers.TryParseWorldParty(
                        rawId, out windowsSyncId, out windowsKind, out worldFallback);
                    MobileParty mobile;
                    if (windowsWorldParty)
                    {
                        mobile = WorldPartyRegistry.FindRegisteredParty(windowsSyncId, windowsKind);
                        source = "worldparty-sync";
                        // A registry miss falls back to the string id carried in the marker.
                        if (mobile?.Party == null && !string.IsNullOrEmpty(worldFallback))
                        {
                            mobile = MobileParty.All.FirstOrDefault(p => p != null && p.StringId == worldFallback);
                            source = "worldparty-fallback-stringid";
                        }
                        if (mobile?.Party == null)
                        {
                            mobile = createMissing
                                ? ResolveOrMaterializeMissingSceneParty(
                                    rawId,
                                    partyRef,
                                    battleId,
                                    sideLabel,
                                    i,
                                    context,
                                    "worldparty-missing",
                                    proxyKind)
                                : null;
                            if (mobile?.Party == null)
                            {
                                DiagnosticLog2.Debug(
                                    "[BT SPECTATOR] " + sideLabel + "[" + i + "]: "
                                    + "world party syncId=" + windowsSyncId + " kind=" + windowsKind + " "
                                    + "fallback='" + worldFallback + "' not found locally, skipping");
                                continue;
                            }
                            source = RosterProxyKindName(proxyKind);
                        }
                        resolved = mobile.Party;
                    }
                    else
                    {
                        mobile = MobileParty.All.FirstOrDefault(p => p != null && p.StringId == rawId);
                        if (mobile?.Party == null)
                        {
                            mobile = createMissing
                                ? ResolveOrMaterializeMissingSceneParty(
                                    rawId,
                                    partyRef,
                                    battleId,
                                    sideLabel,
                                    i,
                                    context,
                                    "stringid-missing",
                                    proxyKind)
                                : null;
                            if (mobile?.Party == null)
                            {
                                DiagnosticLog2.Debug(
                                    "[BT SPECTATOR] " + sideLabel + "[" + i + "]: "
                                    + "party '" + rawId + "' not found locally, skipping");
                                continue;
                            }
                            source = RosterProxyKindName(proxyKind);
                        }
                        else
                        {
                            source = "stringid-lookup";
                        }
                        resolved = mobile.Party;
                    }
                }

                // Compares by reference, so two markers that resolve to the same party count once.
                if (result.Contains(resolved))
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR] " + sideLabel + "[" + i + "]: "
                        + "duplicate party source=" + source + ", skipping");
                    continue;
                }

                result.Add(resolved);
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR] " + sideLabel + "[" + i + "]: "
                    + "resolved id='" + rawId + "' source=" + source + " "
                    + "party='" + (resolved.MobileParty?.StringId ?? "?") + "'");
            }

            return result;
        }

        // SP mirrors the host manifest instead of hoping a stringId/world lookup
        // lands on the same armed composition.
        private static bool TryApplySceneCompositionToParties(
            SceneIdentityPacket scene,
            PartyBase hostParty,
            PartyBase clientStandInParty,
            string context,
            bool createIfMissing,
            ProxyKind proxyKind)
        {
            // The attacker side is applied first; its snapshots go into the shared list before the
            // defender side runs.
            bool attackerOk = TryApplyCompositionManifestToSide(
                scene.BattleId,
                scene.AttackerPartyStringIds,
                scene.AttackerPartyRefs,
                "attacker",
                context,
                hostParty,
                clientStandInParty,
                createIfMissing,
                proxyKind,
                out int attackerApplied,
                out string attackerReason);

            // The defender side is not touched when the attacker side fails, and its reason then
            // reads "skipped-after-attacker-failure".
            bool defenderOk = false;
            int defenderApplied = 0;
            string defenderReason = "skipped-after-attacker-failure";
            if (attackerOk)
            {
                defenderOk = TryApplyCompositionManifestToSide(
                    scene.BattleId,
                    scene.DefenderPartyStringIds,
                    scene.DefenderPartyRefs,
                    "defender",
                    context,
                    hostParty,
                    clientStandInParty,
                    createIfMissing,
                    proxyKind,
                    out defenderApplied,
                    out defenderReason);
            }

            // Logged only when the packet carries refs for either side.
            if ((scene.AttackerPartyRefs?.Length ?? 0) > 0 || (scene.DefenderPartyRefs?.Length ?? 0) > 0)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR COMPOSITION] Applied host manifest battleId="
                    + scene.BattleId + " " +
                    string.Format(
                        "context={0} attackerApplied={1}/{2} ",
                        context,
                        attackerApplied,
                        scene.AttackerPartyRefs?.Length ?? 0) +
                    string.Format(
                        "defenderApplied={0}/{1} ",
                        defenderApplied,
                        scene.DefenderPartyRefs?.Length ?? 0) +
                    string.Format(
                        "attackerOk={0} defenderOk={1}",
                        attackerOk ? 1 : 0,
                        defenderOk ? 1 : 0));
            }

            // A failure rolls back both sides, since the attacker pass's snapshots are in the same
            // list, and destroys only the proxies of this call's kind.
            if (!attackerOk || !defenderOk)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR COMPOSITION] Host manifest apply rejected battleId="
                    + scene.BattleId + " context=" + context +
                    " attackerReason=" + attackerReason +
                    " defenderReason=" + defenderReason);
                RestoreSpectatorCompositionMutations("spectator composition apply failed");
                if (proxyKind == ProxyKind.Field) CleanupSpectatorFieldRosterProxyParties("spectator composition apply failed");
                else CleanupSpectatorSiegeRosterProxyParties("spectator composition apply failed");
            }

            return attackerOk && defenderOk;
        }

        /// <summary>
        /// Applies one side's manifest in two phases: first every slot is resolved and validated,
        /// then rosters are rewritten. A side with neither markers nor refs returns true with
        /// applied 0. Markers without refs, or arrays of different lengths, fail before anything is
        /// resolved. If the second phase fails part-way, earlier parties stay rewritten, but their
        /// snapshots are recorded and the caller's rollback restores them.
        /// </summary>
        private static bool TryApplyCompositionManifestToSide(
            string battleId,
            string[] markers,
            BattlePartyRef[] partyRefs,
            string sideLabel,
            string context,
            PartyBase hostParty,
            PartyBase clientStandInParty,
            bool createMissing,
            ProxyKind proxyKind,
            out int applied,
            out string reason)
        {
            applied = 0;
            reason = "ok";
            markers = markers ?? Array.Empty<string>();
            partyRefs = partyRefs ?? Array.Empty<BattlePartyRef>();
            if (partyRefs.Length == 0)
            {
                if (markers.Length != 0)
                {
                    reason = "missing composition refs side=" + sideLabel +
                        " markers=" + markers.Length;
                    return false;
                }
                return true;
            }

            if (markers.Length != partyRefs.Length)
            {
                reason = "manifest length mismatch side=" + sideLabel +
                    " markers=" + markers.Length + " refs=" + partyRefs.Length;
                return false;
            }

            // Resolve and validate the entire side before mutating leaders or
            // rosters. A duplicate/stale member must reject the scene instead
            // of leaving one leader half-composed and the roster half-armed.
            var resolved = new List<(MobileParty Party, BattlePartyRef Ref, string Marker, int Index)>();
            var seen = new HashSet<MobileParty>();
            for (int i = 0; i < partyRefs.Length; i++)
            {
                string rawId = markers[i] ?? "";
                var pRef = partyRefs[i];
                // An empty marker takes the ref's PartyId. A non-empty marker and a non-empty
                // PartyId must then be identical, or the side is rejected.
                if (string.IsNullOrEmpty(rawId) && !string.IsNullOrEmpty(pRef.PartyId))
                    rawId = pRef.PartyId;
                if (!string.IsNullOrEmpty(rawId)
                    && !string.IsNullOrEmpty(pRef.PartyId)
                    && !string.Equals(rawId, pRef.PartyId, StringComparison.Ordinal))
                {
                    reason = "marker-ref-mismatch side=" + sideLabel + "[" + i + "] " +
                        "marker=" + DescribeMarker(rawId) +
                        " refParty=" + DescribeMarker(pRef.PartyId);
                    return false;
                }

                // The host and client-slot markers may carry an empty roster ref with all counts
                // at zero; every other slot needs a consistent, non-empty troop list.
                if (!TryValidateRosterRef(
                    pRef,
                    rawId == MarkerHost || rawId == MarkerLocalSide,
                    out string refReason))
                {
                    reason = "invalid-roster-ref side=" + sideLabel + "[" + i + "] " +
                        "marker=" + DescribeMarker(rawId) +
                        " reason=" + refReason;
                    return false;
                }

                MobileParty party;
                string source;
                if (createMissing &&
                    TryResolveMaterializedProxyParty(rawId, pRef, sideLabel, i, proxyKind, out var materializedProxy) &&
                    materializedProxy?.MemberRoster != null)
                {
                    party = materializedProxy;
                    source = RosterProxyKindName(proxyKind);
                }
                else
                {
                    party = ResolveStandInMobileParty(rawId, hostParty, clientStandInParty, out source);
                }
                if (party?.MemberRoster == null && createMissing)
                {
                    party = ResolveOrMaterializeMissingSceneParty(
                        rawId,
                        pRef,
                        battleId,
                        sideLabel,
                        i,
                        context,
                        source,
                        proxyKind);
                    if (party?.MemberRoster != null) source = RosterProxyKindName(proxyKind);
                }

                if (party?.MemberRoster == null)
                {
                    reason = "no-mobile-roster side=" + sideLabel + "[" + i + "] " +
                        "marker=" + DescribeMarker(rawId) +
                        " source=" + source;
                    return false;
                }
                // A party reached through two slots rejects the whole side, because applying two
                // manifests to one roster would leave only the last one.
                if (!seen.Add(party))
                {
                    reason = "duplicate-party side=" + sideLabel + "[" + i + "] " +
                        "marker=" + DescribeMarker(rawId) +
                        " party=" + (party.StringId ?? "none");
                    return false;
                }
                resolved.Add((party, pRef, rawId, i));
            }

            // Rosters are rewritten only once every slot has been resolved and has passed
            // validation.
            foreach (var item in resolved)
            {
                if (!ApplyHostPartyRosterToMobileParty(
                    item.Party,
                    item.Ref,
                    battleId,
                    sideLabel,
                    item.Index,
                    item.Marker,
                    context,
                    out string applyReason))
                {
                    reason = "roster-apply-failed side=" + sideLabel + "[" + item.Index + "] " +
                        "party=" + (item.Party.StringId ?? "none") + " " +
                        "marker=" + DescribeMarker(item.Marker) + " reason=" + applyReason;
                    return false;
                }
                applied++;
            }
            return applied == partyRefs.Length;
        }

        /// <summary>
        /// Maps a marker to a local MobileParty without creating anything. source names the path
        /// taken, for the logs and as the missing reason if materialization follows. The host
        /// marker reads hostParty directly. World markers try the registry and then the fallback
        /// string id. Other markers scan by string id, and an empty marker yields null.
        /// </summary>
        private static MobileParty ResolveStandInMobileParty(
            string rawId,
            PartyBase hostParty,
            PartyBase clientStandInParty,
            out string source)
        {
            if (rawId == MarkerHost)
            {
                source = "spectator-main-host";
                return hostParty.MobileParty;
            }

            if (rawId == MarkerLocalSide)
            {
                source = "spectator-client-standin";
                return clientStandInParty?.MobileParty;
            }

            if (PartyStandInMarkers.TryParseWorldParty(rawId, out ulong syncId, out WorldPartyKind kind, out string fallbackStringId))
            {
                var party = WorldPartyRegistry.FindRegisteredParty(syncId, kind)
                    ?? (!string.IsNullOrEmpty(fallbackStringId)
                        ? MobileParty.All.FirstOrDefault(p => p != null && p.StringId == fallbackStringId)
                        : null);
                source = party != null
                    ? "worldparty-sync"
                    : "worldparty-missing";
                return party;
            }

            var mobile = string.IsNullOrEmpty(rawId)
                ? null
                : MobileParty.All.FirstOrDefault(p => p != null && p.StringId == rawId);
            source = mobile != null ? "stringid-lookup" : "stringid-missing";
            return mobile;
        }

        /// <summary>
        /// Source label written to the logs for proxies of the given kind.
        /// </summary>
        private static string RosterProxyKindName(ProxyKind proxyKind)
        {
            return proxyKind == ProxyKind.Siege ? "spectator-siege-proxy" : "spectator-field-proxy";
        }

        /// <summary>
        /// Log tag for proxies of the given kind.
        /// </summary>
        private static string RosterProxyLogPrefix(ProxyKind proxyKind)
        {
            return proxyKind == ProxyKind.Siege ? "[BT SPECTATOR SIEGE PROXY]" : "[BT SPECTATOR FIELD PROXY]";
        }

        /// <summary>
        /// Returns a proxy MobileParty for a packet party with no usable local counterpart, or
        /// null; only spectators create proxies. Lookup order: an active cached proxy with a
        /// roster, then a campaign party already holding the synthetic id, then a new lord party
        /// led by a special hero built from a template. A new proxy has its AI switched off, is
        /// hidden, registered in GhostPartyIds and cached. Its troops are not filled here; callers
        /// apply the host manifest afterwards.
        /// </summary>
        private static MobileParty ResolveOrMaterializeMissingSceneParty(
            string rawId,
            BattlePartyRef partyRef,
            string battleId,
            string sideLabel,
            int index,
            string context,
            string missingSource,
            ProxyKind proxyKind)
        {
            if (!CoopSession.IsSpectator) return null;

            // The kind selects the cache, the created-id set and the id prefix, so siege and field
            // proxies never share entries.
            var cache = proxyKind == ProxyKind.Siege
                ? _spectatorSiegeMaterializedRosterProxyParties
                : _spectatorFieldMaterializedRosterProxyParties;
            var createdIds = proxyKind == ProxyKind.Siege
                ? _spectatorSiegeMaterializedRosterProxyPartyStringIds
                : _spectatorFieldMaterializedRosterProxyPartyStringIds;
            string idPrefix = proxyKind == ProxyKind.Siege
                ? GhostSpectatorSiegeProxyPrefix
                : GhostSpectatorFieldProxyPrefix;
            string logPrefix = RosterProxyLogPrefix(proxyKind);
            string proxyKindName = RosterProxyKindName(proxyKind);

            string proxyId = SpectatorRosterProxyPartyStringId(rawId, partyRef, sideLabel, index);
            if (string.Equals(proxyId, MarkerHost, StringComparison.Ordinal) ||
                string.Equals(proxyId, MarkerLocalSide, StringComparison.Ordinal) ||
                string.Equals(proxyId, MarkerHideout, StringComparison.Ordinal))
            {
                return null;
            }

            if (cache.TryGetValue(proxyId, out var cached) &&
                cached.Party != null &&
                cached.Party.IsActive &&
                cached.Party.MemberRoster != null)
            {
                DiagnosticLog2.Debug(
                    logPrefix + " Reusing materialized party battleId=" + battleId + " " +
                    "context=" + context + " " +
                    "side=" + sideLabel + "[" + index + "] " +
                    "marker=" + DescribeMarker(rawId) + " " +
                    "party=" + (cached.Party.StringId ?? "none") + " " +
                    "missingSource=" + missingSource);
                return cached.Party;
            }

            // Example: the field prefix with proxy id "lord party.1" gives
            // "bt_ghost_spectator_field_proxy_lord_party_1". A party that already exists with that
            // id is adopted rather than created a second time.
            string stringId = BuildSyntheticPartyStringId(idPrefix, proxyId, battleId, sideLabel, index);
            var existing = MobileParty.All.FirstOrDefault(p => p != null && p.StringId == stringId);
            if (existing?.MemberRoster != null)
            {
                var existingHero = (existing.PartyComponent as LordPartyComponent)?.Owner ?? existing.LeaderHero;
                // A party adopted without a known hero is still registered but not cached, so the
                // next lookup finds it again by its id.
                if (existingHero != null)
                    cache[proxyId] = (existing, existingHero);
                RegisterSpectatorMaterializedRosterProxy(existing, createdIds);
                DiagnosticLog2.Debug(
                    logPrefix + " Reusing existing local party battleId=" + battleId + " " +
                    "context=" + context + " " +
                    "side=" + sideLabel + "[" + index + "] " +
                    "marker=" + DescribeMarker(rawId) + " " +
                    "party=" + (existing.StringId ?? "none") + " " +
                    "missingSource=" + missingSource);
                return existing;
            }

            string refFailure;
            // allowEmpty is false here, so a ref with no troop entries cannot produce a proxy.
            if (!TryValidateRosterRef(partyRef, false, out refFailure))
            {
                DiagnosticLog2.Debug(
                    logPrefix + " Cannot materialize party battleId=" + battleId + " " +
                    "context=" + context + " " +
                    "side=" + sideLabel + "[" + index + "] " +
                    "marker=" + DescribeMarker(rawId) + " " +
                    "partyId=" + partyRef.PartyId + " leader=" + partyRef.LeaderHeroId + " " +
                    "missingSource=" + missingSource + " reason=invalid-ref:" + refFailure);
                return null;
            }

            // ResolveHeroTemplate returns null only when the ref's leader, its troop entries, the
            // main hero and every lord fallback all fail.
            var template = ResolveHeroTemplate(partyRef);
            if (template == null)
            {
                DiagnosticLog2.Debug(
                    logPrefix + " Cannot materialize party battleId=" + battleId + " " +
                    "context=" + context + " " +
                    "side=" + sideLabel + "[" + index + "] " +
                    "marker=" + DescribeMarker(rawId) + " " +
                    "partyId=" + partyRef.PartyId + " leader=" + partyRef.LeaderHeroId + " " +
                    "missingSource=" + missingSource + " reason=no-template");
                return null;
            }

            Hero syntheticHero = null;
            try
            {
                // The hero is created from the template's character, gets the template's race and
                // is made active before a party is built around it.
                syntheticHero = HeroCreator.CreateSpecialHero(template, null, null, null, 30);
                syntheticHero.CharacterObject.Race = template.Race;
                syntheticHero.ChangeState(Hero.CharacterStates.Active);

                // The visible name is "Spectator Siege Proxy " or "Spectator Field Proxy "
                // followed by the ref's first non-blank hero name or the next available fallback.
                string visibleName = BuildSyntheticHeroName(rawId, partyRef, sideLabel, index, proxyKind);
                syntheticHero.SetName(
                    new TextObject("{=!}" + visibleName),
                    new TextObject("{=!}" + visibleName));
                // Joins the player clan when one exists; CleanupUnusedSceneProxyHero detaches the
                // clan again before removing the hero.
                if (Clan.PlayerClan != null)
                    syntheticHero.Clan = Clan.PlayerClan;

                // Placed at the ref's map coordinates, or at MainParty's position when the ref has
                // no coordinates.
                var position = ResolveMaterializedPartyPosition(partyRef);
                var syntheticParty = LordPartyComponent.CreateLordParty(
                    stringId,
                    syntheticHero,
                    position,
                    0f,
                    null,
                    syntheticHero);

                // A null party leaves the new hero without a party, so the hero is removed at
                // once.
                if (syntheticParty == null)
                {
                    CleanupUnusedSceneProxyHero(syntheticHero, proxyKindName + "-create-null");
                    DiagnosticLog2.Debug(
                        logPrefix + " CreateLordParty returned null battleId=" + battleId + " " +
                        "context=" + context + " " +
                        "side=" + sideLabel + "[" + index + "] " +
                        "marker=" + DescribeMarker(rawId) + " " +
                        "partyId=" + stringId);
                    return null;
                }

                // AI decision making is switched off and the party is made invisible and marked
                // inspected.
                syntheticParty.Ai.SetDoNotMakeNewDecisions(true);
                syntheticParty.Ai.SetDoNotAttackMainParty(99999);
                syntheticParty.IsVisible = false;
                syntheticParty.IsInspected = true;

                // Puts the leader hero into the member roster if CreateLordParty did not.
                EnsureHeroInSyntheticMobileParty(syntheticParty, syntheticHero);

                // The id counts as created here only if GhostPartyIds did not already hold it.
                RegisterSpectatorMaterializedRosterProxy(syntheticParty, createdIds);
                cache[proxyId] = (syntheticParty, syntheticHero);
                DiagnosticLog2.Debug(
                    logPrefix + " Materialized missing party battleId=" + battleId + " " +
                    "context=" + context + " " +
                    "side=" + sideLabel + "[" + index + "] " +
                    "marker=" + DescribeMarker(rawId) + " " +
                    "party=" + (syntheticParty.StringId ?? "none") + " " +
                    "hero=" + (syntheticHero.StringId ?? "none") + " " +
                    "refParty=" + partyRef.PartyId + " leader=" + partyRef.LeaderHeroId + " " +
                    string.Format(
                        "world={0}/{1} ",
                        partyRef.WorldPartySyncId,
                        partyRef.WorldPartyKind) +
                    string.Format(
                        "hostRoster={0}/{1}/{2} ",
                        partyRef.MemberCount,
                        partyRef.WoundedCount,
                        partyRef.HealthyCount) +
                    string.Format(
                        "regulars={0} heroes={1} ",
                        partyRef.HealthyRegularCount,
                        partyRef.HealthyHeroCount) +
                    string.Format(
                        "types={0} hash={1} ",
                        partyRef.TroopTypeIds?.Length ?? 0,
                        partyRef.TroopRosterHash ?? "") +
                    "missingSource=" + missingSource);
                return syntheticParty;
            }
            catch (Exception ex)
            {
                // Any failure removes the hero made so far and returns null.
                CleanupUnusedSceneProxyHero(syntheticHero, proxyKindName + "-create-failed");
                DiagnosticLog2.Debug(
                    logPrefix + " Materialize failed battleId=" + battleId + " " +
                    "context=" + context + " " +
                    "side=" + sideLabel + "[" + index + "] " +
                    "marker=" + DescribeMarker(rawId) + " " +
                    "partyId=" + stringId + ": "
                    + ex.GetType().Name + ": " + ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Cache-only lookup for the given kind. It returns true only for an entry whose party is
        /// still active; callers check the roster themselves.
        /// </summary>
        private static bool TryResolveMaterializedProxyParty(
            string rawId,
            BattlePartyRef partyRef,
            string sideLabel,
            int index,
            ProxyKind proxyKind,
            out MobileParty party)
        {
            party = null;
            var cache = proxyKind == ProxyKind.Siege
                ? _spectatorSiegeMaterializedRosterProxyParties
                : _spectatorFieldMaterializedRosterProxyParties;
            string proxyId = SpectatorRosterProxyPartyStringId(rawId, partyRef, sideLabel, index);
            if (!cache.TryGetValue(proxyId, out var cached) || cached.Party == null || !cached.Party.IsActive)
                return false;

            party = cached.Party;
            return true;
        }

        /// <summary>
        /// Cache key for a slot: the marker when it has non-blank text, else the ref's PartyId,
        /// else the side label and index. Example: a blank marker with no PartyId at index 2 of
        /// "attacker" gives "attacker_2".
        /// </summary>
        private static string SpectatorRosterProxyPartyStringId(
            string rawId,
            BattlePartyRef partyRef,
            string sideLabel,
            int index)
        {
            if (!string.IsNullOrWhiteSpace(rawId))
                return rawId;

            if (!string.IsNullOrWhiteSpace(partyRef.PartyId))
                return partyRef.PartyId;

            return sideLabel + "_" + index;
        }

        /// <summary>
        /// Returns the packet settlement only if it is a village, otherwise null.
        /// </summary>
        private static Settlement ResolveVillageSettlement(SceneIdentityPacket scene)
        {
            var byId = string.IsNullOrWhiteSpace(scene.SettlementId) ? null : Settlement.Find(scene.SettlementId);
            return byId != null && byId.IsVillage ? byId : null;
        }

        private static PartyBase ResolveSiegeClientStandInParty(
            SceneIdentityPacket scene,
            string context,
            bool createIfMissing)
        {
            var cached = ResolveSpectatorClientStandInParty(excludeClientProxy: true);
            if (cached?.MobileParty?.MemberRoster != null)
                return cached;

            if (!HasClientProxyMarker(scene) || !createIfMissing)
                return cached;

            // Never use a stand-in without a roster and never substitute MainParty;
            // materialize an independent proxy roster instead.
            if (cached != null)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PROXY] Ignoring unusable client ghost stand-in battleId="
                    + scene.BattleId + " context=" + context + " " +
                    string.Format(
                        "party={0} hasMobile={1} ",
                        cached.MobileParty?.StringId ?? "(none)",
                        cached.MobileParty != null ? 1 : 0) +
                    string.Format(
                        "hasRoster={0}",
                        cached.MobileParty?.MemberRoster != null ? 1 : 0));
            }

            return CreateSpectatorClientProxyParty(scene, context)?.Party ?? cached;
        }

        /// <summary>
        /// True when either side of the packet lists the client-slot marker.
        /// </summary>
        private static bool HasClientProxyMarker(SceneIdentityPacket scene)
        {
            return SceneContainsClientProxyMarker(scene.AttackerPartyStringIds, MarkerLocalSide)
                || SceneContainsClientProxyMarker(scene.DefenderPartyStringIds, MarkerLocalSide);
        }

        /// <summary>
        /// Exact ordinal match; a null array contains nothing.
        /// </summary>
        private static bool SceneContainsClientProxyMarker(string[] ids, string proxyId)
        {
            if (ids == null) return false;
            for (int i = 0; i < ids.Length; i++)
            {
                if (string.Equals(ids[i], proxyId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Used only to choose the context label on the shadow path.
        /// </summary>
        private static bool IsClientFriendlyPvpShadow(SceneIdentityPacket scene)
        {
            return scene.BattleMode == 1; // BattleMode.FriendlyPvp
        }

        /// <summary>
        /// Returns the client proxy. It takes the cached party if it is active, else any campaign
        /// party whose id has the client-proxy form, else a newly created lord party. Adopted and
        /// new parties are registered through RegisterSpectatorClientProxyParty, and the static
        /// party and hero fields are set to them.
        /// </summary>
        private static MobileParty CreateSpectatorClientProxyParty(SceneIdentityPacket scene, string context)
        {
            if (_spectatorClientProxyParty != null && _spectatorClientProxyParty.IsActive)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PROXY] Reusing cached spectator client proxy party party="
                    + (_spectatorClientProxyParty.StringId ?? "(none)")
                    + " battleId=" + scene.BattleId + " context=" + context);
                return _spectatorClientProxyParty;
            }

            // Adopts a proxy party found in the campaign by its id and takes the lord owner or
            // leader as its hero.
            var existing = MobileParty.All.FirstOrDefault(p =>
                p != null &&
                IsSpectatorClientProxyPartyStringId(p.StringId));
            if (existing?.Party != null)
            {
                _spectatorClientProxyParty = existing;
                _spectatorClientProxyHero =
                    (existing.PartyComponent as LordPartyComponent)?.Owner
                    ?? existing.LeaderHero;
                RegisterSpectatorClientProxyParty(existing);
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PROXY] Reusing spectator client proxy party party="
                    + existing.StringId + " battleId=" + scene.BattleId + " context=" + context);
                return existing;
            }

            // The client proxy has no packet ref, so the fallback template is used instead of a
            // packet leader.
            var template = ResolveFallbackHeroTemplate();

            if (template == null)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PROXY] Cannot create client proxy party battleId="
                    + scene.BattleId + " context=" + context + ": no hero template");
                return null;
            }

            Hero syntheticHero = null;
            try
            {
                syntheticHero = HeroCreator.CreateSpecialHero(template, null, null, null, 30);
                syntheticHero.CharacterObject.Race = template.Race;
                syntheticHero.ChangeState(Hero.CharacterStates.Active);
                syntheticHero.SetName(
                    new TextObject("{=!}Spectator Client Proxy"),
                    new TextObject("{=!}Spectator Client Proxy"));

                if (Clan.PlayerClan != null)
                    syntheticHero.Clan = Clan.PlayerClan;

                var position = MobileParty.MainParty?.Position
                    ?? new CampaignVec2(new Vec2(0f, 0f), true);

                // Created under the fixed client-proxy id, which the id search above finds on
                // later calls.
                var syntheticParty = LordPartyComponent.CreateLordParty(
                    GhostSpectatorClientProxyStringId,
                    syntheticHero,
                    position,
                    0f,
                    null,
                    syntheticHero);

                if (syntheticParty == null)
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR PROXY] CreateLordParty returned null for client proxy battleId="
                        + scene.BattleId + " context=" + context);
                    CleanupUnusedSceneProxyHero(syntheticHero, "create-lord-party-null");
                    return null;
                }

                // Same AI and visibility settings as the roster proxies get.
                syntheticParty.Ai.SetDoNotMakeNewDecisions(true);
                syntheticParty.Ai.SetDoNotAttackMainParty(99999);
                syntheticParty.IsVisible = false;
                syntheticParty.IsInspected = true;

                EnsureHeroInSyntheticMobileParty(syntheticParty, syntheticHero);

                // These fields are what TryGetClientProxyHero and IsClientProxyAgent read.
                _spectatorClientProxyParty = syntheticParty;
                _spectatorClientProxyHero = syntheticHero;
                RegisterSpectatorClientProxyParty(syntheticParty);

                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PROXY] Created spectator client proxy party battleId="
                    + scene.BattleId + " context=" + context + " "
                    + "party=" + (syntheticParty.StringId ?? "(none)") + " "
                    + string.Format(
                        "hero={0} troops={1} ",
                        syntheticHero.StringId ?? "(none)",
                        syntheticParty.MemberRoster?.TotalManCount ?? 0)
                    + string.Format(
                        "regulars={0}",
                        syntheticParty.MemberRoster?.TotalRegulars ?? 0));

                return syntheticParty;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PROXY] Client proxy party creation failed battleId="
                    + scene.BattleId + " context=" + context + ": "
                    + ex.GetType().Name + ": " + ex.Message);
                CleanupUnusedSceneProxyHero(syntheticHero, "client-proxy-create-failed");
                return null;
            }
        }

        /// <summary>
        /// Template for heroes without a packet-specific leader: the main hero's character, else
        /// the first male lord, else the first lord. Null only when none of these exists.
        /// </summary>
        private static CharacterObject ResolveFallbackHeroTemplate()
        {
            CharacterObject template = Hero.MainHero?.CharacterObject;
            if (template == null)
            {
                template = CharacterObject.FindFirst(character =>
                        character.Occupation == Occupation.Lord && !character.IsFemale)
                    ?? CharacterObject.FindFirst(character =>
                        character.Occupation == Occupation.Lord);
            }
            return template;
        }

        /// <summary>
        /// True only while a client proxy hero with a CharacterObject is recorded.
        /// </summary>
        internal static bool TryGetClientProxyHero(out Hero hero)
        {
            hero = _spectatorClientProxyHero;
            return hero?.CharacterObject != null;
        }

        /// <summary>
        /// An agent belongs to the client proxy when its character's hero is the recorded proxy
        /// hero. Agents without a CharacterObject or hero never match.
        /// </summary>
        internal static bool IsClientProxyAgent(TaleWorlds.MountAndBlade.Agent agent)
        {
            var character = agent?.Character as CharacterObject;
            if (character == null) return false;

            var hero = character.HeroObject;
            return hero != null && _spectatorClientProxyHero != null && hero == _spectatorClientProxyHero;
        }

        /// <summary>
        /// Accepts the fixed id, or the fixed id followed by "_party_" and a suffix; null or empty
        /// never matches.
        /// </summary>
        private static bool IsSpectatorClientProxyPartyStringId(string stringId)
        {
            string id = stringId ?? "";
            if (id.Length == 0) return false;

            return string.Equals(id, GhostSpectatorClientProxyStringId, StringComparison.Ordinal)
                || id.StartsWith("bt_ghost_spectator_client_proxy_party_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks a character to base a proxy hero on. Order: the ref's leader hero by id; then the
        /// first troop id that is a hero character; then, at the first entry carrying a hero name
        /// that is not a hero character, that character (or the fallback when unknown); finally the
        /// fallback template. Example: ids [regular, hero] without names return the hero; with hero
        /// names ["n", ""] they return the regular.
        /// </summary>
        private static CharacterObject ResolveHeroTemplate(BattlePartyRef partyRef)
        {
            if (!string.IsNullOrWhiteSpace(partyRef.LeaderHeroId))
            {
                var hero = Hero.FindFirst(h => string.Equals(h.StringId, partyRef.LeaderHeroId, StringComparison.Ordinal));
                if (hero?.CharacterObject != null)
                    return hero.CharacterObject;
            }

            var troopIds = partyRef.TroopTypeIds ?? Array.Empty<string>();
            var heroNames = partyRef.TroopHeroNames ?? Array.Empty<string>();
            for (int i = 0; i < troopIds.Length; i++)
            {
                var candidate = CharacterObject.Find(troopIds[i]);
                if (candidate != null && candidate.IsHero) return candidate;

                bool expectsHero = heroNames.Length > i && !string.IsNullOrWhiteSpace(heroNames[i]);
                if (expectsHero)
                {
                    return candidate ?? ResolveFallbackHeroTemplate();
                }
            }

            return ResolveFallbackHeroTemplate();
        }

        /// <summary>
        /// Visible proxy name: a prefix by kind, then the first non-blank hero name, else the
        /// leader hero id, the marker, the PartyId, or the side label and index.
        /// </summary>
        private static string BuildSyntheticHeroName(
            string rawId,
            BattlePartyRef partyRef,
            string sideLabel,
            int index,
            ProxyKind proxyKind)
        {
            string prefix = proxyKind == ProxyKind.Siege
                ? "Spectator Siege Proxy "
                : "Spectator Field Proxy ";

            var heroNames = partyRef.TroopHeroNames ?? Array.Empty<string>();
            for (int i = 0; i < heroNames.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(heroNames[i]))
                    return prefix + heroNames[i];
            }

            string fallback = !string.IsNullOrWhiteSpace(partyRef.LeaderHeroId)
                ? partyRef.LeaderHeroId
                : (!string.IsNullOrWhiteSpace(rawId)
                    ? rawId
                    : (!string.IsNullOrWhiteSpace(partyRef.PartyId)
                        ? partyRef.PartyId
                        : sideLabel + " " + index));
            return prefix + fallback;
        }

        /// <summary>
        /// Coordinates within 0.001 of zero on both axes count as absent, and the proxy is then
        /// placed at MainParty's position or at the origin.
        /// </summary>
        private static CampaignVec2 ResolveMaterializedPartyPosition(BattlePartyRef partyRef)
        {
            if (Math.Abs(partyRef.X) > 0.001f || Math.Abs(partyRef.Y) > 0.001f)
                return new CampaignVec2(new Vec2(partyRef.X, partyRef.Y), true);

            return MobileParty.MainParty?.Position
                ?? new CampaignVec2(new Vec2(0f, 0f), true);
        }

        /// <summary>
        /// Builds the prefix plus a sanitized basis. Every character that is not a letter, digit or
        /// underscore becomes an underscore, leading and trailing underscores are trimmed, and the
        /// result is cut to 80 characters. Example: "_a-b c_" becomes "a_b_c". A blank raw id uses
        /// "battleId_side_index" as the basis, and a basis with nothing left after trimming becomes
        /// "side_index".
        /// </summary>
        private static string BuildSyntheticPartyStringId(
            string idPrefix,
            string rawPartyId,
            string battleId,
            string sideLabel,
            int index)
        {
            string basis = !string.IsNullOrWhiteSpace(rawPartyId)
                ? rawPartyId
                : battleId + "_" + sideLabel + "_" + index;

            var sb = new List<char>(basis.Length);
            for (int i = 0; i < basis.Length; i++)
            {
                char ch = basis[i];
                sb.Add(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
            }

            string safe = new string(sb.ToArray()).Trim('_');
            if (safe.Length == 0)
                safe = sideLabel + "_" + index;
            if (safe.Length > 80)
                safe = safe.Substring(0, 80);

            return idPrefix + safe;
        }

        /// <summary>
        /// Adds the id to GhostPartyIds, and to createdIds, only when it was absent, so cleanup
        /// later removes only ids this class introduced.
        /// </summary>
        private static void RegisterSpectatorMaterializedRosterProxy(MobileParty mobileParty, HashSet<string> createdIds)
        {
            string partyStringId = mobileParty?.StringId ?? "";
            if (partyStringId.Length == 0) return;

            if (!CoopSession.GhostPartyIds.Contains(partyStringId))
            {
                CoopSession.GhostPartyIds.Add(partyStringId);
                createdIds.Add(partyStringId);
            }
        }

        /// <summary>
        /// Destroys every siege proxy and forgets the siege cache and its created ids.
        /// </summary>
        private static void CleanupSpectatorSiegeRosterProxyParties(string reason)
        {
            CleanupSpectatorRosterProxyParties(
                reason,
                ProxyKind.Siege,
                _spectatorSiegeMaterializedRosterProxyParties,
                _spectatorSiegeMaterializedRosterProxyPartyStringIds);
        }

        /// <summary>
        /// Destroys every field proxy and forgets the field cache and its created ids.
        /// </summary>
        private static void CleanupSpectatorFieldRosterProxyParties(string reason)
        {
            CleanupSpectatorRosterProxyParties(
                reason,
                ProxyKind.Field,
                _spectatorFieldMaterializedRosterProxyParties,
                _spectatorFieldMaterializedRosterProxyPartyStringIds);
        }

        /// <summary>
        /// Destroys all proxies of one kind. For each party, battle state is stripped, the party is
        /// prepared for destruction and destroyed if still active, and its hero is removed even
        /// when destruction failed. Each party's failure is logged and the loop moves on.
        /// </summary>
        private static void CleanupSpectatorRosterProxyParties(
            string reason,
            ProxyKind proxyKind,
            Dictionary<string, (MobileParty Party, Hero Hero)> proxyParties,
            HashSet<string> createdIds)
        {
            // Nothing to do when both the cache and the created-id set are empty.
            if (proxyParties.Count == 0 && createdIds.Count == 0) return;

            string logPrefix = RosterProxyLogPrefix(proxyKind);
            string context = proxyKind == ProxyKind.Siege ? "siege-proxy-before-destroy" : "field-proxy-before-destroy";
            // De-duplicated by string id, since one party can be cached under more than one proxy
            // id and must be destroyed once.
            var parties = proxyParties.Values
                .Where(p => p.Party != null)
                .GroupBy(p => p.Party.StringId ?? "")
                .Select(g => g.First())
                .ToList();
            // The cache and the ids are emptied before any destroy call, so a destroy that throws
            // still leaves no stale entry behind.
            proxyParties.Clear();
            foreach (string id in createdIds.ToList())
                CoopSession.GhostPartyIds.Remove(id);
            createdIds.Clear();

            foreach (var entry in parties)
            {
                MobileParty party = entry.Party;
                Hero hero = entry.Hero;
                try
                {
                    StripSpectatorProxyBattleState(party, reason, logPrefix, context);
                    GhostPartyCleaner.PrepareDestroyParty(party, context, reason);
                    if (party.IsActive)
                        DestroyPartyAction.Apply(null, party);
                    DiagnosticLog2.Debug(
                        logPrefix + " Destroyed materialized party party=" + (party.StringId ?? "none")
                        + " hero=" + (hero?.StringId ?? "none") + " reason=" + reason);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        logPrefix + " Failed to destroy materialized party party=" + (party.StringId ?? "none")
                        + " hero=" + (hero?.StringId ?? "none") + " reason=" + reason + ": "
                        + ex.GetType().Name + ": " + ex.Message);
                }
                CleanupUnusedSceneProxyHero(hero, reason);
            }
        }

        /// <summary>
        /// Detaches a proxy from its MapEventSide and from its settlement, each in its own try
        /// block. When the native leave throws, CurrentSettlement is cleared directly.
        /// </summary>
        private static void StripSpectatorProxyBattleState(
            MobileParty proxy,
            string reason,
            string logPrefix,
            string context)
        {
            if (proxy == null) return;

            try
            {
                if (proxy.Party?.MapEventSide != null)
                    proxy.Party.MapEventSide = null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    logPrefix + " Cleanup MapEventSide failed context="
                    + context + " party=" + (proxy.StringId ?? "none")
                    + " reason=" + reason + ": "
                    + ex.GetType().Name + ": " + ex.GetBaseException().Message);
            }

            try
            {
                if (proxy.CurrentSettlement != null)
                {
                    string oldSettlement = proxy.CurrentSettlement.StringId ?? "none";
                    LeaveSettlementAction.ApplyForParty(proxy);
                    DiagnosticLog2.Debug(
                        logPrefix + " Left temporary settlement context="
                        + context + " party=" + (proxy.StringId ?? "none")
                        + " settlement=" + oldSettlement
                        + " reason=" + reason
                        + " after=" + (proxy.CurrentSettlement?.StringId ?? "none"));
                }
            }
            catch (Exception leaveEx)
            {
                string currentSettlement = proxy.CurrentSettlement?.StringId ?? "none";
                DiagnosticLog2.Debug(
                    logPrefix + " Leave temporary settlement failed context="
                    + context + " party=" + (proxy.StringId ?? "none")
                    + " settlement=" + currentSettlement
                    + " reason=" + reason + ": "
                    + leaveEx.GetType().Name + ": " + leaveEx.GetBaseException().Message);

                try
                {
                    // Only reached when the native leave action faults.
                    proxy.CurrentSettlement = null;
                }
                catch (Exception fallbackEx)
                {
                    DiagnosticLog2.Debug(
                        logPrefix + " Direct settlement clear failed context="
                        + context + " party=" + (proxy.StringId ?? "none")
                        + " reason=" + reason + ": "
                        + fallbackEx.GetType().Name + ": " + fallbackEx.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Rewrites a party's member roster to match one packet ref and checks the result. Unknown
        /// ids are mirrored as heroes while the ref still expects more healthy heroes; otherwise
        /// they are recorded as missing. A snapshot is stored before the first change. Counts are
        /// adjusted by deltas, new characters added, zero entries removed and hero hit points
        /// normalized. With nothing missing, the totals must equal the ref exactly; with something
        /// missing, at least one healthy member must remain.
        /// </summary>
        private static bool ApplyHostPartyRosterToMobileParty(
            MobileParty mobileParty,
            BattlePartyRef partyRef,
            string battleId,
            string sideLabel,
            int index,
            string remotePartyId,
            string context,
            out string reason)
        {
            reason = "ok";
            var troopIds = partyRef.TroopTypeIds ?? Array.Empty<string>();
            var troopCounts = partyRef.TroopCounts ?? Array.Empty<int>();
            var troopWounded = partyRef.TroopWounded ?? Array.Empty<int>();
            var heroNames = partyRef.TroopHeroNames ?? Array.Empty<string>();
            var heroFirstNames = partyRef.TroopHeroFirstNames ?? Array.Empty<string>();
            var desired = new Dictionary<CharacterObject, (int Count, int Wounded)>();
            var missingIds = new List<string>();
            int knownMembers = 0;
            int knownWounded = 0;
            int knownHealthy = 0;
            int knownRegulars = 0;
            int knownHeroes = 0;
            var mirroredCharacters = new List<string>();
            var renamedMirroredHeroes = new List<string>();
            var manifestHeroHealthTargets = new List<(CharacterObject Character, int TotalCount, int WoundedCount)>();

            for (int i = 0; i < troopIds.Length; i++)
            {
                string troopId = troopIds[i] ?? "";
                // Indexes the count and wounded arrays by the troop index, relying on them having
                // the same length as the ids, as TryValidateRosterRef requires.
                int count = troopCounts[i];
                int wounded = troopWounded[i];
                int healthy = count - wounded;
                string heroName = i < heroNames.Length ? heroNames[i] ?? "" : "";
                string heroFirstName = i < heroFirstNames.Length ? heroFirstNames[i] ?? "" : "";
                var character = CharacterObject.Find(troopId);
                if (character == null)
                {
                    // Example: with HealthyHeroCount 2 and one healthy hero counted so far, the
                    // next unknown id may still become a mirror; once two healthy heroes are
                    // counted, further unknown ids are recorded as missing.
                    if (partyRef.HealthyHeroCount > knownHeroes)
                    {
                        string mirrorReason;
                        character = TryResolveOrCreateRosterHeroMirror(
                            troopId,
                            remotePartyId,
                            battleId,
                            sideLabel,
                            index,
                            context,
                            heroName,
                            heroFirstName,
                            out mirrorReason);
                        if (character != null)
                            mirroredCharacters.Add(troopId + "->" + character.StringId + ":" + mirrorReason);
                    }

                    if (character == null)
                    {
                        missingIds.Add(troopId);
                        continue;
                    }
                }

                // Only for the client slot, a hero in the manifest is renamed to the manifest's
                // names, and the renames are logged.
                if (remotePartyId == MarkerLocalSide && TryMirrorSpectatorLeaderHeroName(
                    character,
                    heroName,
                    heroFirstName))
                {
                    renamedMirroredHeroes.Add(troopId + "->" + character.StringId);
                }

                // A later entry for the same character replaces the earlier counts.
                desired[character] = (count, wounded);
                if (character.IsHero)
                    manifestHeroHealthTargets.Add((character, count, wounded));
                knownMembers += count;
                knownWounded += wounded;
                knownHealthy += healthy;
                if (character.IsHero) knownHeroes += healthy;
                else knownRegulars += healthy;
            }

            // Fails here only when every entry was unknown; a partly known manifest continues.
            if (desired.Count == 0 && missingIds.Count > 0)
            {
                reason = "only-missing-characters:" + string.Join(",", missingIds);
                return false;
            }

            int beforeMembers = mobileParty.MemberRoster.TotalManCount;
            int beforeWounded = mobileParty.MemberRoster.TotalWounded;
            // The snapshot is stored before any roster change and stays on every failure path
            // below, so the caller's rollback can restore this party whatever happens next.
            var rosterSnapshot = PartyRosters.CaptureRoster(mobileParty);
            _spectatorHostRosterMutationSnapshots.Add((mobileParty, rosterSnapshot, context));
            // Applies only to the client proxy when some ids are missing: a hero already in its
            // roster but absent from the manifest is kept rather than removed.
            bool exactArmedVisibleClone = missingIds.Count > 0
                && IsSpectatorClientProxyPartyStringId(mobileParty.StringId ?? "");

            try
            {
                var currentEntries = mobileParty.MemberRoster.GetTroopRoster().ToList();
                foreach (var entry in currentEntries)
                {
                    if (entry.Character == null) continue;
                    desired.TryGetValue(entry.Character, out var desiredCounts);
                    // The kept hero's count is at least 1, and its wounded number is capped at
                    // that count.
                    if (exactArmedVisibleClone && entry.Character.IsHero && desiredCounts.Count <= 0)
                    {
                        desiredCounts = (
                            Math.Max(1, entry.Number),
                            Math.Min(entry.WoundedNumber, Math.Max(1, entry.Number)));
                    }
                    // Example: an entry with 10 members and 2 wounded, and a desired (6, 1), gets
                    // AddToCounts(-4, wounded -1). A character absent from the manifest gets the
                    // default (0, 0), which removes it.
                    int deltaCount = desiredCounts.Count - entry.Number;
                    int deltaWounded = desiredCounts.Wounded - entry.WoundedNumber;
                    if (deltaCount != 0 || deltaWounded != 0)
                        mobileParty.MemberRoster.AddToCounts(entry.Character, deltaCount, false, deltaWounded, 0, true, -1);
                    desired.Remove(entry.Character);
                }

                // Characters still left in desired were not in the roster and are added at their
                // full counts.
                foreach (var entry in desired)
                    mobileParty.MemberRoster.AddToCounts(entry.Key, entry.Value.Count, false, entry.Value.Wounded, 0, true, -1);
                mobileParty.MemberRoster.RemoveZeroCounts();
                mobileParty.Party?.SetVisualAsDirty();

                NormalizeHostManifestHeroHealth(
                    mobileParty,
                    manifestHeroHealthTargets,
                    battleId,
                    sideLabel,
                    index,
                    remotePartyId,
                    context);

                // The strict check runs only when every manifest character resolved. Example: a
                // ref of 12 members, 3 wounded and 9 healthy must be matched exactly by the
                // rewritten roster.
                bool acceptMissingKnownEntries = missingIds.Count == 0;
                if (acceptMissingKnownEntries)
                {
                    int afterMembers = mobileParty.MemberRoster.TotalManCount;
                    int afterWounded = mobileParty.MemberRoster.TotalWounded;
                    int afterHealthy = mobileParty.MemberRoster.TotalHealthyCount;
                    if (afterMembers != partyRef.MemberCount ||
                        afterWounded != partyRef.WoundedCount ||
                        afterHealthy != partyRef.HealthyCount)
                    {
                        reason =
                            string.Format(
                                "post-apply-count-mismatch expected={0}/{1}/{2} ",
                                partyRef.MemberCount,
                                partyRef.WoundedCount,
                                partyRef.HealthyCount) +
                            string.Format(
                                "actual={0}/{1}/{2}",
                                afterMembers,
                                afterWounded,
                                afterHealthy);
                        return false;
                    }
                }

                // With characters missing the totals cannot match, so the only requirement left is
                // a healthy member.
                if (acceptMissingKnownEntries == false &&
                    mobileParty.MemberRoster.TotalHealthyCount <= 0)
                {
                    reason = "post-apply-known-empty missing=" + string.Join(",", missingIds) + " " +
                        string.Format(
                            "known={0}/{1}/{2}",
                            knownMembers,
                            knownWounded,
                            knownHealthy);
                    return false;
                }

                DiagnosticLog2.Debug(
                    "[BT SPECTATOR COMPOSITION] Applied roster battleId=" + battleId + " " +
                    string.Format(
                        "context={0} side={1}[{2}] marker={3} ",
                        context,
                        sideLabel,
                        index,
                        DescribeMarker(remotePartyId)) +
                    string.Format(
                        "party={0} before={1}/{2} ",
                        mobileParty.StringId ?? "none",
                        beforeMembers,
                        beforeWounded) +
                    string.Format(
                        "after={0}/{1} ",
                        mobileParty.MemberRoster.TotalManCount,
                        mobileParty.MemberRoster.TotalWounded) +
                    string.Format(
                        "host={0}/{1} healthy={2} ",
                        partyRef.MemberCount,
                        partyRef.WoundedCount,
                        partyRef.HealthyCount) +
                    string.Format(
                        "known={0}/{1}/{2} ",
                        knownMembers,
                        knownWounded,
                        knownHealthy) +
                    string.Format(
                        "heroes={0} regulars={1} ",
                        partyRef.HealthyHeroCount,
                        partyRef.HealthyRegularCount) +
                    string.Format(
                        "knownHeroes={0} knownRegulars={1} ",
                        knownHeroes,
                        knownRegulars) +
                    "missingCharacters=" + (missingIds.Count == 0 ? "none" : string.Join(",", missingIds)) +
                    " mirroredCharacters=" + (mirroredCharacters.Count == 0 ? "none" : string.Join(",", mirroredCharacters)) +
                    " renamedCharacters=" + (renamedMirroredHeroes.Count == 0 ? "none" : string.Join(",", renamedMirroredHeroes)) +
                    " hash=" + partyRef.TroopRosterHash);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions turn into a failure reason; the snapshot already recorded lets the
                // caller restore the roster.
                reason = ex.GetType().Name + ": " + ex.GetBaseException().Message;
                return false;
            }
        }

        // Aligns manifest heroes with the host roster: wounded entries are made
        // wounded, healthy entries get healthy hit points. The previous hit points
        // are captured so they can be restored afterwards.
        private static void NormalizeHostManifestHeroHealth(
            MobileParty mobileParty,
            List<(CharacterObject Character, int TotalCount, int WoundedCount)> heroTargets,
            string battleId,
            string sideLabel,
            int index,
            string remotePartyId,
            string context)
        {
            // Nothing to do when the manifest lists no heroes.
            if (heroTargets.Count == 0) return;

            var normalized = new List<string>();
            foreach (var target in heroTargets)
            {
                if (target.TotalCount <= 0) continue;

                var hero = target.Character.HeroObject;
                if (hero == null) continue;

                int beforeHp = hero.HitPoints;
                bool beforeWounded = hero.IsWounded;
                // Any wounded count makes the hero wounded. Only a hero not yet wounded is
                // changed, and its hit points are snapshotted first.
                bool woundedDesired = target.WoundedCount > 0;
                if (woundedDesired)
                {
                    if (!hero.IsWounded)
                    {
                        CaptureSpectatorHostHeroHealthSnapshot(hero, context);
                        hero.MakeWounded(null, KillCharacterAction.KillCharacterActionDetail.None);
                    }
                }
                else
                {
                    // A healthy hero is raised to full hit points. When that value is not above
                    // the wounded limit the hero is skipped, since no hit point value would then
                    // read as healthy.
                    int healthyHp = GetSpectatorHealthyHeroHitPoints(hero);
                    if (healthyHp <= hero.WoundedHealthLimit)
                    {
                        DiagnosticLog2.Debug(
                            "[BT SPECTATOR COMPOSITION] Hero health normalization skipped battleId="
                            + battleId + " "
                            + string.Format(
                                "context={0} side={1}[{2}] marker={3} ",
                                context,
                                sideLabel,
                                index,
                                DescribeMarker(remotePartyId)) +
                            "party=" + (mobileParty.StringId ?? "none") +
                            " hero=" + (hero.StringId ?? "unknown") + " " +
                            string.Format(
                                "reason=no-healthy-hp hp={0}/{1} woundedLimit={2}",
                                hero.HitPoints,
                                hero.MaxHitPoints,
                                hero.WoundedHealthLimit));
                        continue;
                    }

                    // Hit points are raised here, never lowered, and are snapshotted before the
                    // change.
                    if (hero.IsWounded || hero.HitPoints < healthyHp)
                    {
                        CaptureSpectatorHostHeroHealthSnapshot(hero, context);
                        hero.HitPoints = healthyHp;
                    }
                }

                // Only heroes whose hit points or wounded state changed are listed in the log.
                if (hero.HitPoints != beforeHp || hero.IsWounded != beforeWounded)
                {
                    normalized.Add(
                        (hero.StringId ?? "unknown") + ":" + beforeHp + "/" + (beforeWounded ? 1 : 0)
                        + "->" + hero.HitPoints + "/" + (hero.IsWounded ? 1 : 0)
                        + " expectedWounded=" + (woundedDesired ? 1 : 0));
                }
            }

            if (normalized.Count == 0) return;

            mobileParty.Party?.SetVisualAsDirty();
            DiagnosticLog2.Debug(
                "[BT SPECTATOR COMPOSITION] Normalized manifest hero health battleId="
                + battleId + " "
                + string.Format(
                    "context={0} side={1}[{2}] marker={3} ",
                    context,
                    sideLabel,
                    index,
                    DescribeMarker(remotePartyId)) +
                "party=" + (mobileParty.StringId ?? "none") +
                " heroes=" + string.Join(",", normalized));
        }

        /// <summary>
        /// Keeps the first snapshot per hero, so restoring returns the hit points from before the
        /// first change in this cycle even if the hero is normalized again.
        /// </summary>
        private static void CaptureSpectatorHostHeroHealthSnapshot(Hero hero, string marker)
        {
            if (hero == null) return;
            for (int i = 0; i < _spectatorHostHeroHealthSnapshots.Count; i++)
            {
                if (_spectatorHostHeroHealthSnapshots[i].Hero == hero)
                    return;
            }
            _spectatorHostHeroHealthSnapshots.Add((hero, hero.HitPoints, marker));
        }

        /// <summary>
        /// Returns the hero's maximum hit points, at least 1, because the inner Max is never below
        /// max and the outer Min then yields max. Example: max 100 with limit 20 gives 100; max 15
        /// with limit 20 gives 15, which the caller skips.
        /// </summary>
        private static int GetSpectatorHealthyHeroHitPoints(Hero hero)
        {
            int max = Math.Max(1, hero.MaxHitPoints);
            return Math.Min(Math.Max(hero.WoundedHealthLimit + 1, max), max);
        }

        /// <summary>
        /// Checks that a ref describes a consistent roster. Empty troop lists pass only with
        /// allowEmpty and all arrays and totals at zero. Otherwise the three arrays must be equally
        /// long, ids non-blank and unique, counts positive and wounded between 0 and the count, and
        /// the sums must equal the ref's member, wounded and healthy totals. The hero and regular
        /// split is checked only when every id resolves; unknown ids still pass with an
        /// "ok-missing-known-later" reason.
        /// </summary>
        private static bool TryValidateRosterRef(
            BattlePartyRef partyRef,
            bool allowEmpty,
            out string reason)
        {
            reason = "ok";
            var ids = partyRef.TroopTypeIds ?? Array.Empty<string>();
            var counts = partyRef.TroopCounts ?? Array.Empty<int>();
            var wounded = partyRef.TroopWounded ?? Array.Empty<int>();

            if (ids.Length == 0)
            {
                if (allowEmpty
                    && counts.Length == 0
                    && wounded.Length == 0
                    && partyRef.MemberCount == 0
                    && partyRef.WoundedCount == 0
                    && partyRef.HealthyCount == 0)
                {
                    return true;
                }

                reason = "empty-roster-snapshot";
                return false;
            }
            if (counts.Length != ids.Length || wounded.Length != ids.Length)
            {
                reason = "malformed-snapshot types=" + ids.Length +
                    " counts=" + counts.Length + " wounded=" + wounded.Length;
                return false;
            }

            int members = 0;
            int woundedTotal = 0;
            int healthyTotal = 0;
            int healthyHeroes = 0;
            int healthyRegulars = 0;
            int missingMembers = 0;
            int missingWounded = 0;
            int missingHealthy = 0;
            var missingIds = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i] ?? "";
                if (string.IsNullOrWhiteSpace(id))
                {
                    reason = "empty-troop-id index=" + i;
                    return false;
                }
                if (!seen.Add(id))
                {
                    reason = "duplicate-troop-id id=" + id;
                    return false;
                }
                var character = CharacterObject.Find(id);
                int count = counts[i];
                int knownWounded = wounded[i];
                if (count <= 0)
                {
                    reason = "invalid-count id=" + id + " count=" + count;
                    return false;
                }
                if (knownWounded < 0 || knownWounded > count)
                {
                    reason = "invalid-wounded id=" + id + " wounded=" + knownWounded + " count=" + count;
                    return false;
                }
                int healthy = count - knownWounded;
                members += count;
                woundedTotal += knownWounded;
                healthyTotal += healthy;
                // Unknown ids count toward the totals but cannot be split into heroes and
                // regulars.
                if (character == null)
                {
                    missingIds.Add(id);
                    missingMembers += count;
                    missingWounded += knownWounded;
                    missingHealthy += healthy;
                    continue;
                }
                if (character.IsHero) healthyHeroes += healthy;
                else healthyRegulars += healthy;
            }

            // The first mismatch wins. Example: ids [x, y], counts [5, 1] and wounded [1, 0] sum
            // to 6 members, 1 wounded and 5 healthy, which must equal MemberCount, WoundedCount
            // and HealthyCount.
            if (members != partyRef.MemberCount)
                reason = "member-total-mismatch expected=" + partyRef.MemberCount + " actual=" + members;
            else if (woundedTotal != partyRef.WoundedCount)
                reason = "wounded-total-mismatch expected=" + partyRef.WoundedCount + " actual=" + woundedTotal;
            else if (healthyTotal != partyRef.HealthyCount)
                reason = "healthy-total-mismatch expected=" + partyRef.HealthyCount + " actual=" + healthyTotal;
            else if (missingIds.Count == 0 && healthyRegulars != partyRef.HealthyRegularCount)
                reason = "healthy-regular-mismatch expected=" + partyRef.HealthyRegularCount + " actual=" + healthyRegulars;
            else if (missingIds.Count == 0 && healthyHeroes != partyRef.HealthyHeroCount)
                reason = "healthy-hero-mismatch expected=" + partyRef.HealthyHeroCount + " actual=" + healthyHeroes;
            else if (missingIds.Count > 0)
                reason = "ok-missing-known-later ids=" + string.Join(",", missingIds) +
                    " " + string.Format(
                        "missing={0}/{1}/{2}",
                        missingMembers,
                        missingWounded,
                        missingHealthy);

            // Passes for a plain "ok" and for the missing-later reason; every mismatch reason
            // fails.
            return string.Equals(reason, "ok", StringComparison.Ordinal)
                || reason.StartsWith("ok-missing-known-later", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns a character for an unknown troop id by creating or reusing a companion mirror
        /// hero, or null. Only the host marker (CompanionHeroGuard) and the client-slot marker
        /// (CompanionMirror) get mirrors; other slots return null with reason "not-player-standin".
        /// A blank name becomes "Remote Host Companion" or "Remote Client Companion" plus the id,
        /// and a blank first name becomes the full name.
        /// </summary>
        private static CharacterObject TryResolveOrCreateRosterHeroMirror(
            string originalCharacterId,
            string remotePartyId,
            string battleId,
            string sideLabel,
            int troopIndex,
            string context,
            string heroName,
            string heroFirstName,
            out string reason)
        {
            reason = "not-player-standin";
            if (string.IsNullOrWhiteSpace(originalCharacterId))
            {
                reason = "empty-hero-id";
                return null;
            }

            try
            {
                Hero mirror = null;
                string safeName = string.IsNullOrWhiteSpace(heroName)
                    ? (remotePartyId == MarkerHost
                        ? "Remote Host Companion " + originalCharacterId
                        : "Remote Client Companion " + originalCharacterId)
                    : heroName;
                string safeFirstName = string.IsNullOrWhiteSpace(heroFirstName) ? safeName : heroFirstName;
                if (remotePartyId == MarkerHost)
                {
                    mirror = CompanionHeroGuard.GetOrCreateMirror(
                        originalCharacterId,
                        safeName,
                        out reason,
                        originalCharacterId,
                        null,
                        "");
                    if (mirror?.CharacterObject != null)
                    {
                        ApplyHostManifestHeroName(mirror, safeName, safeFirstName);
                        CompanionHeroGuard.RepairCompanionIdentity(
                            mirror,
                            "spectator-composition-host");
                    }
                }
                else if (remotePartyId == MarkerLocalSide)
                {
                    mirror = CompanionMirror.GetOrCreateMirror(
                        originalCharacterId,
                        safeName,
                        out reason,
                        originalCharacterId,
                        null,
                        "");
                    if (mirror?.CharacterObject != null)
                    {
                        ApplyHostManifestHeroName(mirror, safeName, safeFirstName);
                        CompanionMirror.RepairCompanionIdentity(
                            mirror,
                            "spectator-composition-client");
                    }
                }

                if (mirror?.CharacterObject == null)
                    return null;

                DiagnosticLog2.Debug(
                    "[BT SPECTATOR COMPOSITION] Created roster hero mirror battleId=" + battleId + " " +
                    string.Format(
                        "context={0} side={1}[{2}] marker={3} ",
                        context,
                        sideLabel,
                        troopIndex,
                        DescribeMarker(remotePartyId)) +
                    "original=" + originalCharacterId +
                    " mirror=" + (mirror.StringId ?? "none") +
                    " char=" + (mirror.CharacterObject.StringId ?? "none") +
                    " name='" + safeName + "' path=" + reason);
                return mirror.CharacterObject;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR COMPOSITION] Roster hero mirror failed battleId=" + battleId + " " +
                    string.Format(
                        "context={0} side={1}[{2}] marker={3} ",
                        context,
                        sideLabel,
                        troopIndex,
                        DescribeMarker(remotePartyId)) +
                    "original=" + originalCharacterId + ": " + reason);
                return null;
            }
        }

        /// <summary>
        /// Renames a mirror hero. A blank full name leaves it unchanged, and a blank first name is
        /// replaced by the full name.
        /// </summary>
        private static void ApplyHostManifestHeroName(Hero mirror, string fullName, string firstName)
        {
            if (mirror == null || string.IsNullOrWhiteSpace(fullName)) return;
            string safeFirstName = string.IsNullOrWhiteSpace(firstName) ? fullName : firstName;
            mirror.SetName(new TextObject(fullName), new TextObject(safeFirstName));
        }

        /// <summary>
        /// Renames the character's hero to the manifest names and returns true only when a name
        /// actually changed. A non-hero character or a blank full name returns false.
        /// </summary>
        private static bool TryMirrorSpectatorLeaderHeroName(
            CharacterObject character,
            string fullName,
            string firstName)
        {
            var hero = character?.HeroObject;
            if (hero == null || string.IsNullOrWhiteSpace(fullName))
                return false;

            string currentName = hero.Name?.ToString() ?? "";
            string currentFirstName = hero.FirstName?.ToString() ?? "";
            string safeFirstName = string.IsNullOrWhiteSpace(firstName) ? fullName : firstName;
            if (string.Equals(currentName, fullName, StringComparison.Ordinal)
                && string.Equals(currentFirstName, safeFirstName, StringComparison.Ordinal))
            {
                return false;
            }

            hero.SetName(new TextObject(fullName), new TextObject(safeFirstName));
            return true;
        }

        /// <summary>
        /// Undoes what the manifest applies recorded: hero hit points first, then rosters newest
        /// first, including their leaders. Reverse order matters when a party was snapshotted twice
        /// in one cycle: its later snapshot, taken after the first rewrite, is applied first and
        /// its original one last, so the party ends on its original roster.
        /// </summary>
        private static void RestoreSpectatorCompositionMutations(string reason)
        {
            if (_spectatorHostHeroHealthSnapshots.Count == 0
                && _spectatorHostRosterMutationSnapshots.Count == 0)
            {
                return;
            }

            RestoreSpectatorHostHeroHealthMutations(reason);

            if (_spectatorHostRosterMutationSnapshots.Count == 0) return;

            // Newest snapshot first; each failed restore is logged and the loop continues.
            for (int i = _spectatorHostRosterMutationSnapshots.Count - 1; i >= 0; i--)
            {
                var snapshot = _spectatorHostRosterMutationSnapshots[i];
                try
                {
                    PartyRosters.ApplyRoster(
                        snapshot.Party,
                        snapshot.Snapshot);
                    string leaderRestore;
                    PartyRosters.RestoreSnapshotLeader(
                        snapshot.Party,
                        snapshot.Snapshot,
                        "[BT SPECTATOR COMPOSITION]",
                        out leaderRestore);
                    snapshot.Party.Party?.SetVisualAsDirty();
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR COMPOSITION] Restored temporary roster party="
                        + (snapshot.Party.StringId ?? "none")
                        + " context=" + snapshot.Context
                        + " reason=" + reason
                        + " leaderRestore=" + leaderRestore);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR COMPOSITION] Temporary roster restore failed party="
                        + (snapshot.Party.StringId ?? "none")
                        + " context=" + snapshot.Context
                        + " reason=" + reason + ": "
                        + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // Emptied even when some restores failed, so the same snapshots are never applied
            // twice.
            _spectatorHostRosterMutationSnapshots.Clear();
        }

        /// <summary>
        /// Restores the recorded hit points newest first and then empties the list; a failed
        /// restore is logged and skipped.
        /// </summary>
        private static void RestoreSpectatorHostHeroHealthMutations(string reason)
        {
            if (_spectatorHostHeroHealthSnapshots.Count == 0) return;

            for (int i = _spectatorHostHeroHealthSnapshots.Count - 1; i >= 0; i--)
            {
                var snapshot = _spectatorHostHeroHealthSnapshots[i];
                try
                {
                    int beforeHp = snapshot.Hero.HitPoints;
                    bool beforeWounded = snapshot.Hero.IsWounded;
                    // Only HitPoints are restored.
                    snapshot.Hero.HitPoints = snapshot.HitPoints;
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR COMPOSITION] Restored temporary hero health hero="
                        + (snapshot.Hero.StringId ?? "unknown")
                        + " context=" + snapshot.Context
                        + " reason=" + (reason ?? "") + " "
                        + string.Format(
                            "hp={0}->{1} ",
                            beforeHp,
                            snapshot.Hero.HitPoints) +
                        string.Format(
                            "wounded={0}->{1}",
                            beforeWounded ? 1 : 0,
                            snapshot.Hero.IsWounded ? 1 : 0));
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR COMPOSITION] Temporary hero health restore failed hero="
                        + (snapshot.Hero.StringId ?? "unknown")
                        + " context=" + snapshot.Context
                        + " reason=" + (reason ?? "") + ": "
                        + ex.GetType().Name + ": " + ex.Message);
                }
            }

            _spectatorHostHeroHealthSnapshots.Clear();
        }

        /// <summary>
        /// Log labels for the three markers; any other id is printed unchanged.
        /// </summary>
        private static string DescribeMarker(string id)
        {
            if (id == MarkerLocalSide) return "<CLIENT-MAIN>";
            if (id == MarkerHost) return "<HOST-MAIN>";
            if (id == MarkerHideout) return "<HIDEOUT-SETTLEMENT>";
            return id ?? "";
        }

        /// <summary>
        /// Finds a ghost party to stand in for the spectating client: first any GhostPartyIds entry
        /// that exists as a MobileParty, then any party whose id starts with "bt_ghost_" and is not
        /// a cohort proxy. excludeClientProxy removes client-proxy ids from both searches. Returns
        /// null when nothing matches.
        /// </summary>
        private static PartyBase ResolveSpectatorClientStandInParty(bool excludeClientProxy = false)
        {
            foreach (string id in CoopSession.GhostPartyIds)
            {
                if (excludeClientProxy && IsSpectatorClientProxyPartyStringId(id))
                    continue;

                var party = MobileParty.All.FirstOrDefault(p => p != null && p.StringId == id);
                if (party?.Party != null)
                    return party.Party;
            }

            // Fallback: any BT ghost party that still exists in campaign data.
            var fallback = MobileParty.All.FirstOrDefault(p =>
                p != null &&
                !string.IsNullOrEmpty(p.StringId) &&
                !(excludeClientProxy && IsSpectatorClientProxyPartyStringId(p.StringId)) &&
                !GhostPartyChecker.IsCohortProxyPartyStringId(p.StringId) &&
                p.StringId.StartsWith("bt_ghost_", StringComparison.Ordinal));
            return fallback?.Party;
        }

        /// <summary>
        /// Adds the hero once, with count 1, when it is not already in the roster, then drops
        /// zero-count entries.
        /// </summary>
        private static void EnsureHeroInSyntheticMobileParty(MobileParty mobileParty, Hero hero)
        {
            if (mobileParty?.MemberRoster == null || hero?.CharacterObject == null) return;

            if (!mobileParty.MemberRoster.Contains(hero.CharacterObject))
                mobileParty.MemberRoster.AddToCounts(hero.CharacterObject, 1, false, 0, 0, true, -1);

            mobileParty.MemberRoster.RemoveZeroCounts();
        }

        /// <summary>
        /// Records the id the client proxy is registered under; without a party, the fixed
        /// client-proxy id is used. The created flag is true only when this call added the id to
        /// GhostPartyIds.
        /// </summary>
        private static void RegisterSpectatorClientProxyParty(MobileParty mobileParty = null)
        {
            string partyStringId = mobileParty?.StringId ?? GhostSpectatorClientProxyStringId;
            _spectatorClientProxyPartyStringId = partyStringId;
            if (!CoopSession.GhostPartyIds.Contains(partyStringId))
            {
                CoopSession.GhostPartyIds.Add(partyStringId);
                _spectatorClientProxyCreatedGhost = true;
            }
            else
            {
                _spectatorClientProxyCreatedGhost = false;
            }
        }

        /// <summary>
        /// Removes a proxy hero made for a scene. It detaches the clan, removes the hero unless it
        /// is already dead, then checks the clan again and detaches it. Each step is isolated so
        /// one failure does not stop the next. A null hero and the main hero are never touched.
        /// </summary>
        private static void CleanupUnusedSceneProxyHero(Hero hero, string reason)
        {
            if (hero == null || hero == Hero.MainHero) return;

            string heroId = hero.StringId ?? "(none)";
            string oldClan = hero.Clan?.StringId ?? "none";

            try
            {
                if (hero.Clan != null)
                    hero.Clan = null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PVP] Failed to detach proxy hero clan before remove hero="
                    + heroId + " oldClan=" + oldClan + " reason=" + reason + ": "
                    + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                if (hero.HeroState != Hero.CharacterStates.Dead)
                    KillCharacterAction.ApplyByRemove(hero, false, true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PVP] Failed to remove proxy hero hero="
                    + heroId + " reason=" + reason + ": "
                    + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                if (hero.Clan != null)
                    hero.Clan = null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR PVP] Failed to detach proxy hero clan after remove hero="
                    + heroId + " oldClan=" + oldClan + " reason=" + reason + ": "
                    + ex.GetType().Name + ": " + ex.Message);
            }

            DiagnosticLog2.Debug(
                "[BT SPECTATOR PVP] Removed spectator client proxy hero "
                + string.Format(
                    "hero={0} oldClan={1} state={2} reason={3}",
                    heroId,
                    oldClan,
                    hero.HeroState,
                    reason));
        }

        /// <summary>
        /// Returns true when no player encounter, player MapEvent or MainParty MapEvent remains. If
        /// any exists, it finishes the encounter, finalizes the player MapEvent and clears
        /// MainParty's side, each in its own try block, then checks again; it returns true only if
        /// all three are gone.
        /// </summary>
        private static bool ClearStaleEncounterState(string battleId)
        {
            bool stale = PlayerEncounter.Current != null
                || MapEvent.PlayerMapEvent != null
                || MobileParty.MainParty?.MapEvent != null;
            if (!stale) return true;

            DiagnosticLog2.Debug("[BT SPECTATOR] Clearing stale encounter before shadow battleId=" + battleId);

            try
            {
                if (PlayerEncounter.Current != null)
                    PlayerEncounter.Finish(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[BT SPECTATOR] PlayerEncounter.Finish failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var playerEvent = MapEvent.PlayerMapEvent;
                if (playerEvent != null && !playerEvent.IsFinalized)
                    playerEvent.FinalizeEvent();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[BT SPECTATOR] PlayerMapEvent finalize failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var party = MobileParty.MainParty?.Party;
                if (party?.MapEventSide != null)
                    party.MapEventSide = null;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[BT SPECTATOR] MainParty MapEventSide clear failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            bool stillStale = PlayerEncounter.Current != null
                || MapEvent.PlayerMapEvent != null
                || MobileParty.MainParty?.MapEvent != null;
            if (stillStale)
                DiagnosticLog2.Debug("[BT SPECTATOR] Shadow MapEvent rejected: stale encounter survived cleanup battleId=" + battleId);

            return !stillStale;
        }

        /// <summary>
        /// Makes sure the settlement has a SiegeEvent before the assault is looked up. For a host
        /// attacker, MainParty is the attacker and must pass validation with MainParty allowed. For
        /// a host defender, ResolveSiegeAttackerParty picks an attacker and validates it itself, so
        /// only null is rejected here.
        /// </summary>
        private static bool TryEnsureLocalSiegeEvent(
            SceneIdentityPacket scene,
            Settlement settlement,
            BattleSideEnum hostSide,
            PartyBase clientParty,
            PartyBase clientStandInParty,
            out string failure)
        {
            failure = "ok";
            if (settlement.SiegeEvent != null)
                return true;

            string attackerResolutionFailure = "";
            MobileParty attacker = hostSide == BattleSideEnum.Attacker
                ? clientParty.MobileParty
                : ResolveSiegeAttackerParty(
                    scene,
                    settlement,
                    clientParty,
                    clientStandInParty,
                    createIfMissing: true,
                    "ensure-local-siege-event",
                    out attackerResolutionFailure);
            if (!(hostSide == BattleSideEnum.Attacker
                ? ValidateSiegeAttackMobileParty(attacker, settlement, true)
                : attacker != null))
            {
                failure = "no usable local attacker" +
                    (string.IsNullOrWhiteSpace(attackerResolutionFailure)
                        ? ""
                        : " diagnostics=" + attackerResolutionFailure);
                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Attacker resolution failed" +
                    " battleId=" + scene.BattleId + " " +
                    string.Format(
                        "settlement={0} hostSide={1} context=ensure-local-siege-event ",
                        settlement.StringId,
                        hostSide) +
                    "diagnostics=" + attackerResolutionFailure);
                return false;
            }

            try
            {
                // The guard is armed across StartSiegeEvent and released in finally, even when the
                // start throws.
                BeginSpectatorSiegeMaterializationLeaderGuard(scene, settlement, attacker);
                try
                {
                    Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, attacker);
                }
                finally
                {
                    EndSpectatorSiegeMaterializationLeaderGuard(scene.BattleId);
                }
                // A start that returns without attaching a SiegeEvent counts as a failure. Its
                // reason contains "StartSiegeEvent", which TreatResolutionFailureAsFatal treats as
                // fatal.
                if (settlement.SiegeEvent == null)
                {
                    failure = "StartSiegeEvent produced no settlement SiegeEvent";
                    return false;
                }

                DiagnosticLog2.Debug(
                    "[BT SPECTATOR SIEGE] Created local SiegeEvent"
                    + " battleId=" + scene.BattleId + " "
                    + string.Format(
                        "settlement={0} attacker={1} hostSide={2}",
                        settlement.StringId,
                        attacker.StringId,
                        hostSide));
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Arms the leader guard. It increments the depth and stores the battle id, the settlement
        /// id and the attacker's leader hero, falling back to the PartyBase leader and then to the
        /// main hero.
        /// </summary>
        private static void BeginSpectatorSiegeMaterializationLeaderGuard(
            SceneIdentityPacket scene,
            Settlement settlement,
            MobileParty attacker)
        {
            _spectatorSiegeMaterializationLeaderGuardDepth++;
            _spectatorSiegeMaterializationLeaderGuardBattleId = scene.BattleId ?? "";
            _spectatorSiegeMaterializationLeaderGuardSettlementId = settlement.StringId ?? "";
            _spectatorSiegeMaterializationLeaderHero =
                attacker.LeaderHero ?? attacker.Party?.LeaderHero ?? Hero.MainHero;
            DiagnosticLog2.Debug(
                "[BT SPECTATOR SIEGE] Materialization leader guard armed"
                + " battleId=" + scene.BattleId
                + " settlement=" + settlement.StringId
                + " attacker=" + (attacker.StringId ?? "none")
                + " leader=" + (_spectatorSiegeMaterializationLeaderHero?.StringId ?? "none"));
        }

        /// <summary>
        /// Decrements the depth without going below zero. The stored ids and hero are cleared only
        /// once the depth reaches zero.
        /// </summary>
        private static void EndSpectatorSiegeMaterializationLeaderGuard(string battleId)
        {
            if (_spectatorSiegeMaterializationLeaderGuardDepth > 0)
                _spectatorSiegeMaterializationLeaderGuardDepth--;
            if (_spectatorSiegeMaterializationLeaderGuardDepth > 0)
                return;

            DiagnosticLog2.Debug(
                "[BT SPECTATOR SIEGE] Materialization leader guard cleared"
                + " battleId=" + battleId
                + " settlement=" + _spectatorSiegeMaterializationLeaderGuardSettlementId);
            _spectatorSiegeMaterializationLeaderGuardBattleId = "";
            _spectatorSiegeMaterializationLeaderGuardSettlementId = "";
            _spectatorSiegeMaterializationLeaderHero = null;
        }

        /// <summary>
        /// Tells other code which hero to use as the attacker-side leader of a siege being started
        /// locally. It returns the guarded hero only for a spectator session, the attacker side, a
        /// non-null event, an armed guard, and a besieged settlement whose id equals the guarded
        /// one.
        /// </summary>
        internal static bool TryGetGuardedLeader(
            SiegeEvent siegeEvent,
            BattleSideEnum side,
            out Hero leader)
        {
            leader = null;
            if (!CoopSession.IsSpectator
                || side != BattleSideEnum.Attacker
                || _spectatorSiegeMaterializationLeaderGuardDepth <= 0
                || siegeEvent == null)
            {
                return false;
            }

            string actualSettlementId =
                siegeEvent.BesiegedSettlement?.StringId ?? "";
            if (string.IsNullOrEmpty(actualSettlementId)
                || !string.Equals(
                    actualSettlementId,
                    _spectatorSiegeMaterializationLeaderGuardSettlementId,
                    StringComparison.Ordinal))
            {
                return false;
            }

            leader = _spectatorSiegeMaterializationLeaderHero;
            return leader != null;
        }

        /// <summary>
        /// Starts an assault at the settlement with a local attacker, chosen by side as in
        /// TryEnsureLocalSiegeEvent, then looks the assault up. It fails when no assault appears or
        /// when any call throws.
        /// </summary>
        private static bool TryStartSiegeAssaultWithLocalAttacker(
            SceneIdentityPacket scene,
            Settlement settlement,
            BattleSideEnum hostSide,
            PartyBase clientParty,
            PartyBase clientStandInParty,
            out MapEvent mapEvent,
            out string failure)
        {
            mapEvent = null;
            failure = "";
            try
            {
                string attackerResolutionFailure = "";
                MobileParty attacker = hostSide == BattleSideEnum.Attacker
                    ? clientParty.MobileParty
                    : ResolveSiegeAttackerParty(
                        scene,
                        settlement,
                        clientParty,
                        clientStandInParty,
                        createIfMissing: true,
                        "create-local-siege-assault",
                        out attackerResolutionFailure);
                if (!(hostSide == BattleSideEnum.Attacker
                    ? ValidateSiegeAttackMobileParty(attacker, settlement, true)
                    : attacker != null))
                {
                    failure = "no-local-attacker" +
                        (string.IsNullOrWhiteSpace(attackerResolutionFailure)
                            ? ""
                            : " diagnostics=" + attackerResolutionFailure);
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR SIEGE] Assault attacker resolution failed"
                        + " battleId=" + scene.BattleId + " " +
                        string.Format(
                            "settlement={0} hostSide={1} context=create-local-siege-assault ",
                            settlement.StringId,
                            hostSide) +
                        "diagnostics=" + attackerResolutionFailure);
                    return false;
                }

                // Native assault start; the resulting MapEvent is then found through
                // GetActiveSiegeAssaultEvent.
                StartBattleAction.ApplyStartAssaultAgainstWalls(attacker, settlement);
                mapEvent = GetActiveSiegeAssaultEvent(settlement);
                failure = mapEvent == null ? "start-produced-no-map-event" : "ok";
                return mapEvent != null;
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Makes the player encounter and MainParty point at the given assault on hostSide. An
        /// encounter already at this settlement with this battle is kept; otherwise the old one is
        /// finished and a new one started. If MainParty or the encounter still points elsewhere, a
        /// direct bind follows. The event pointer and the player side are checked last.
        /// </summary>
        private static bool BindLocalSpectatorToSiegeMapEvent(
            SceneIdentityPacket scene,
            Settlement settlement,
            MapEvent mapEvent,
            BattleSideEnum hostSide,
            out string failure)
        {
            failure = "";
            if (mapEvent == null)
            {
                failure = "map-event-missing";
                return false;
            }

            bool alreadyBound = PlayerEncounter.Current != null &&
                string.Equals(
                    PlayerEncounter.EncounterSettlement?.StringId,
                    settlement.StringId,
                    StringComparison.Ordinal) &&
                PlayerEncounter.Battle == mapEvent;
            if (!alreadyBound)
            {
                try
                {
                    if (PlayerEncounter.Current != null)
                        PlayerEncounter.Finish(false);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR SIEGE] PlayerEncounter.Finish before bind failed battleId="
                        + scene.BattleId + ": " + ex.GetType().Name + ": " + ex.Message);
                }
                // A new encounter is started only if finishing cleared the old one.
                if (PlayerEncounter.Current == null)
                    PlayerEncounter.Start();
            }

            if (MobileParty.MainParty?.MapEvent != mapEvent || PlayerEncounter.Battle != mapEvent)
            {
                if (!TryBindPlayerEncounterDirectly(mapEvent, hostSide, out failure))
                    return false;
            }

            if (MobileParty.MainParty?.MapEvent != mapEvent)
            {
                failure = "main-party-not-bound mainMapEvent=" +
                    (MobileParty.MainParty?.MapEvent?.StringId ?? "none") +
                    " target=" + (mapEvent.StringId ?? "none");
                return false;
            }
            if (PlayerEncounter.Current?.PlayerSide != hostSide)
            {
                failure = "player-side-mismatch actual=" +
                    (PlayerEncounter.Current?.PlayerSide.ToString() ?? "none") + " " +
                    string.Format("expected={0}", hostSide);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Attaches MainParty's PartyBase to the event side for playerSide and reinitializes
        /// PlayerEncounter, then checks that both pointers and the player side match. It fails
        /// early for a missing or finalized event, a missing main PartyBase, or a missing side.
        /// </summary>
        private static bool TryBindPlayerEncounterDirectly(MapEvent mapEvent, BattleSideEnum playerSide, out string failure)
        {
            failure = "";
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                failure = "bind target map event missing/finalized";
                return false;
            }
            if (PartyBase.MainParty == null)
            {
                failure = "main PartyBase missing";
                return false;
            }

            MapEventSide side = mapEvent.GetMapEventSide(playerSide);
            if (side == null)
            {
                failure = "target side missing side=" + playerSide;
                return false;
            }

            if (PlayerEncounter.Current == null)
                PlayerEncounter.Start();

            PartyBase.MainParty.MapEventSide = side;
            PlayerEncounter.Init();

            if (MobileParty.MainParty?.MapEvent != mapEvent || PlayerEncounter.Battle != mapEvent)
            {
                failure = "direct bind failed mainMapEvent=" +
                    (MobileParty.MainParty?.MapEvent?.StringId ?? "none") +
                    " playerBattle=" + (PlayerEncounter.Battle?.StringId ?? "none") +
                    " target=" + (mapEvent.StringId ?? "none");
                return false;
            }
            if (PlayerEncounter.Current?.PlayerSide != playerSide)
            {
                failure = "direct bind side mismatch actual=" +
                    (PlayerEncounter.Current?.PlayerSide.ToString() ?? "none") + " " +
                    string.Format("expected={0}", playerSide);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Final siege preflight. The event must be an unfinished siege assault at the packet's
        /// settlement, MainParty must point at it, its player side must be clientSide, and that
        /// side must contain MainParty and at least one healthy troop or hero.
        /// </summary>
        private static bool ValidateHostSiegeMapEvent(
            MapEvent mapEvent,
            SceneIdentityPacket scene,
            BattleSideEnum clientSide,
            out string failure)
        {
            failure = "";
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                failure = "siege map event missing/finalized";
                return false;
            }
            if (mapEvent.EventType != MapEvent.BattleTypes.Siege || !mapEvent.IsSiegeAssault)
            {
                failure = "not siege assault " +
                    string.Format(
                        "eventType={0} isSiegeAssault={1}",
                        mapEvent.EventType,
                        mapEvent.IsSiegeAssault);
                return false;
            }
            if (!string.Equals(mapEvent.MapEventSettlement?.StringId, scene.SettlementId, StringComparison.Ordinal))
            {
                failure = "settlement mismatch actual=" +
                    (mapEvent.MapEventSettlement?.StringId ?? "none") +
                    " expected=" + scene.SettlementId;
                return false;
            }
            if (MobileParty.MainParty?.MapEvent != mapEvent)
            {
                failure = "MainParty.MapEvent does not point at spectator siege event";
                return false;
            }
            if (mapEvent.PlayerSide != clientSide)
            {
                failure = "MapEvent.PlayerSide mismatch " +
                    string.Format("actual={0} expected={1}", mapEvent.PlayerSide, clientSide);
                return false;
            }

            var sideMapEvent = mapEvent.GetMapEventSide(clientSide);
            bool hasMain = sideMapEvent.Parties.Any(p => p.Party == PartyBase.MainParty);
            int troopCount = sideMapEvent.TroopCount;
            int healthyTroops = sideMapEvent.GetTotalHealthyTroopCountOfSide();
            int healthyHeroes = sideMapEvent.GetTotalHealthyHeroCountOfSide();

            DiagnosticLog2.Debug(
                string.Format("[BT SPECTATOR SIEGE] Siege preflight side={0} hasMain={1} ", clientSide, hasMain) +
                string.Format("sideParties={0} sideTroops={1} ", sideMapEvent.Parties.Count, troopCount) +
                string.Format("healthyRegulars={0} healthyHeroes={1}", healthyTroops, healthyHeroes));

            if (!hasMain)
            {
                failure = "host side does not contain spectator MainParty";
                return false;
            }
            if (troopCount <= 0 || healthyTroops + healthyHeroes <= 0)
            {
                failure = "host side has no deployable troops";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves both packet sides with siege proxies, then attaches attackers, moves proxy
        /// defenders inside the settlement, attaches defenders and checks that the event is still a
        /// siege assault. Defenders are placed in the settlement before they join the defender
        /// side. The closing check names any defenders still outside when the event has stopped
        /// being an assault.
        /// </summary>
        private static bool MaterializeSiegeEventPacketParties(
            MapEvent mapEvent,
            SceneIdentityPacket scene,
            Settlement settlement,
            PartyBase clientParty,
            PartyBase clientStandInParty,
            out string failure)
        {
            failure = "ok";
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                failure = "map-event-missing-or-finalized";
                return false;
            }

            var attackers = ResolveSceneSideParties(
                scene.AttackerPartyStringIds,
                scene.AttackerPartyRefs,
                "siege-attacker",
                clientParty,
                clientStandInParty,
                createMissing: true,
                proxyKind: ProxyKind.Siege,
                battleId: scene.BattleId,
                context: "spectator siege attach");
            var defenders = ResolveSceneSideParties(
                scene.DefenderPartyStringIds,
                scene.DefenderPartyRefs,
                "siege-defender",
                clientParty,
                clientStandInParty,
                createMissing: true,
                proxyKind: ProxyKind.Siege,
                battleId: scene.BattleId,
                context: "spectator siege attach");

            int expectedAttackers = scene.AttackerPartyStringIds?.Length ?? 0;
            int expectedDefenders = scene.DefenderPartyStringIds?.Length ?? 0;
            if (attackers == null || defenders == null)
            {
                failure = "side-party-resolution-null";
                return false;
            }
            // As on the shadow path, a skipped marker makes a count fall short and rejects the
            // scene.
            if (attackers.Count != expectedAttackers || defenders.Count != expectedDefenders)
            {
                failure = "side-party-resolution-mismatch " +
                    string.Format(
                        "attackers={0}/{1} defenders={2}/{3}",
                        attackers.Count,
                        expectedAttackers,
                        defenders.Count,
                        expectedDefenders);
                return false;
            }

            if (!EnsurePacketPartiesOnMapEventSide(mapEvent.AttackerSide, attackers, "attacker", out failure))
                return false;
            if (!NormalizeSiegeDefenderSettlementPresence(mapEvent, scene, settlement, defenders, clientParty, clientStandInParty, out failure))
                return false;
            if (!EnsurePacketPartiesOnMapEventSide(mapEvent.DefenderSide, defenders, "defender", out failure))
                return false;
            if (!ValidateSiegeAssaultStillActiveAfterAttach(mapEvent, defenders, settlement, out failure))
                return false;

            DiagnosticLog2.Debug(
                "[BT SPECTATOR SIEGE] Materialized packet parties battleId=" + scene.BattleId + " " +
                string.Format(
                    "attackers={0}/{1} defenders={2}/{3} ",
                    attackers.Count,
                    expectedAttackers,
                    defenders.Count,
                    expectedDefenders) +
                string.Format(
                    "attackerSideParties={0} ",
                    mapEvent.AttackerSide?.Parties.Count ?? 0) +
                string.Format(
                    "defenderSideParties={0}",
                    mapEvent.DefenderSide?.Parties.Count ?? 0));
            return true;
        }

        /// <summary>
        /// Puts each listed party on the given side unless the side already holds it. The first
        /// null party or failed assignment stops the loop and is reported.
        /// </summary>
        private static bool EnsurePacketPartiesOnMapEventSide(
            MapEventSide side,
            List<PartyBase> parties,
            string sideLabel,
            out string failure)
        {
            failure = "ok";
            if (side == null)
            {
                failure = "side-missing side=" + sideLabel;
                return false;
            }

            for (int i = 0; i < parties.Count; i++)
            {
                var party = parties[i];
                if (party == null)
                {
                    failure = "party-null side=" + sideLabel + "[" + i + "]";
                    return false;
                }

                if (!side.Parties.Any(p => p?.Party == party))
                {
                    try
                    {
                        party.MapEventSide = side;
                        DiagnosticLog2.Debug(
                            "[BT SPECTATOR SIEGE] Attached packet party side=" + sideLabel + "[" + i + "] " +
                            "party=" + (party.MobileParty?.StringId ?? party.Name?.ToString() ?? "?") + " " +
                            string.Format("targetSide={0}", side.MissionSide));
                    }
                    catch (Exception ex)
                    {
                        failure = "attach-failed side=" + sideLabel + "[" + i + "] " +
                            "party=" + (party.MobileParty?.StringId ?? party.Name?.ToString() ?? "?") + " " +
                            "ex=" + ex.GetType().Name + ":" + ex.GetBaseException().Message;
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool NormalizeSiegeDefenderSettlementPresence(
            MapEvent mapEvent,
            SceneIdentityPacket scene,
            Settlement settlement,
            List<PartyBase> defenderParties,
            PartyBase hostParty,
            PartyBase clientStandInParty,
            out string failure)
        {
            failure = "ok";
            if (mapEvent == null || settlement == null)
            {
                failure = "defender-normalize-missing-map-event-or-settlement";
                return false;
            }
            if (mapEvent.EventType != MapEvent.BattleTypes.Siege || !mapEvent.IsSiegeAssault)
            {
                failure = "defender-normalize-not-siege-assault " +
                    string.Format("eventType={0} ", mapEvent.EventType) +
                    string.Format("isSiegeAssault={0}", mapEvent.IsSiegeAssault);
                return false;
            }

            for (int i = 0; i < defenderParties.Count; i++)
            {
                var party = defenderParties[i]?.MobileParty;
                if (party == null || party.CurrentSettlement == settlement)
                    continue;

                if (string.Equals(party.CurrentSettlement?.StringId, settlement.StringId, StringComparison.Ordinal)
                    || party.IsGarrison
                    || party.IsMilitia)
                {
                    continue;
                }

                // Only BT-owned proxies are moved into the defended settlement.
                if (!IsBtOwnedAttachedProxyParty(defenderParties[i], hostParty, clientStandInParty))
                {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR SIEGE] Skip defender settlement normalization " +
                        string.Format("battleId={0} side=defender[{1}] ", scene.BattleId ?? "", i) +
                        "party=" + (party.StringId ?? defenderParties[i].Name?.ToString() ?? "?") + " " +
                        "settlement=" + settlement.StringId + " " +
                        string.Format("currentSettlement={0} ", party.CurrentSettlement?.StringId ?? "none") +
                        "reason=not-bt-owned-proxy");
                    continue;
                }

                string priorSettlementId = party.CurrentSettlement?.StringId ?? "none";
                string priorCampId = party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none";
                try
                {
                    using (SettlementAuthority.BeginSettlementScope("spectator siege defender materialization"))
                    {
                        if (party.BesiegerCamp != null)
                            party.BesiegerCamp = null;

                        if (party.CurrentSettlement != null)
                            LeaveSettlementAction.ApplyForParty(party);

                        EnterSettlementAction.ApplyForParty(party, settlement);
                    }

                    // When the native enter leaves the party elsewhere, CurrentSettlement is set
                    // directly so the defender stays anchored to this settlement.
                    if (party.CurrentSettlement != settlement &&
                        !string.Equals(
                            party.CurrentSettlement?.StringId,
                            settlement.StringId,
                            StringComparison.Ordinal))
                    {
                        // Keep the settlement anchor even if the native enter did not
                        // complete, so the defender stays attributed to this settlement.
                        party.CurrentSettlement = settlement;
                        DiagnosticLog2.Debug(
                            "[BT SPECTATOR SIEGE] Forced defended settlement anchor for packet defender " +
                            string.Format("battleId={0} side=defender[{1}] ", scene.BattleId ?? "", i) +
                            "party=" + (party.StringId ?? defenderParties[i].Name?.ToString() ?? "?") + " " +
                            "settlement=" + settlement.StringId);
                    }

                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR SIEGE] Entered defended settlement for packet defender " +
                        string.Format("battleId={0} side=defender[{1}] ", scene.BattleId ?? "", i) +
                        "party=" + (party.StringId ?? defenderParties[i].Name?.ToString() ?? "?") + " " +
                        "settlement=" + settlement.StringId + " " +
                        string.Format("beforeSettlement={0} ", priorSettlementId) +
                        string.Format("beforeCamp={0} ", priorCampId) +
                        "currentSettlement=" + (party.CurrentSettlement?.StringId ?? "none"));
                }
                catch (Exception ex)
                {
                    failure = "defender-settlement-enter-failed side=defender[" + i + "] " +
                        "party=" + (party.StringId ?? defenderParties[i].Name?.ToString() ?? "?") + " " +
                        "settlement=" + settlement.StringId + " " +
                        string.Format("beforeSettlement={0} ", priorSettlementId) +
                        "ex=" + ex.GetType().Name + ":" + ex.GetBaseException().Message;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Passes while the event is still a siege assault. Otherwise it fails and names the
        /// defenders whose current settlement differs from the besieged one.
        /// </summary>
        private static bool ValidateSiegeAssaultStillActiveAfterAttach(
            MapEvent mapEvent,
            List<PartyBase> defenders,
            Settlement settlement,
            out string failure)
        {
            failure = "ok";
            if (mapEvent.EventType == MapEvent.BattleTypes.Siege && mapEvent.IsSiegeAssault)
                return true;

            string outsideSettlement = string.Join(",", defenders
                .Select((party, index) => new { party, index })
                .Where(x => x.party?.MobileParty != null
                    && x.party.MobileParty.CurrentSettlement != settlement
                    && !string.Equals(
                        x.party.MobileParty.CurrentSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal))
                .Select(x => "defender[" + x.index + "]="
                    + (x.party.MobileParty.StringId ?? x.party.Name?.ToString() ?? "?")
                    + ":settlement=" + (x.party.MobileParty.CurrentSettlement?.StringId ?? "none")));
            if (string.IsNullOrEmpty(outsideSettlement)) outsideSettlement = "none";

            failure = "siege-assault-downgraded-after-attach "
                + string.Format("eventType={0} ", mapEvent.EventType)
                + string.Format("isSiegeAssault={0} outsideDefenders={1}", mapEvent.IsSiegeAssault, outsideSettlement);
            return false;
        }

        private static bool IsBtOwnedAttachedProxyParty(PartyBase party, PartyBase hostParty, PartyBase clientStandInParty)
        {
            if (party == null) return false;
            if (party == hostParty || party == clientStandInParty) return true;
            var mobile = party.MobileParty;
            string stringId = mobile?.StringId ?? "";
            if (string.IsNullOrEmpty(stringId)) return false;
            return IsSpectatorClientProxyPartyStringId(stringId)
                || stringId.StartsWith(GhostSpectatorSiegeProxyPrefix, StringComparison.Ordinal)
                || mobile == _spectatorClientProxyParty
                || _spectatorSiegeMaterializedRosterProxyParties.Values.Any(p => p.Party == mobile);
        }

        /// <summary>
        /// Checks candidate events in a fixed order: the encounter battle, the encountered battle,
        /// MainParty's event, the player MapEvent, the settlement party's event, the camp leader's
        /// event, then each party involved in the besieger camp. It returns the first unfinished
        /// siege assault at this settlement, or null.
        /// </summary>
        private static MapEvent GetActiveSiegeAssaultEvent(Settlement settlement)
        {
            if (settlement == null) return null;

            foreach (var mapEvent in new[]
            {
                PlayerEncounter.Battle,
                PlayerEncounter.Current != null ? PlayerEncounter.EncounteredBattle : null,
                MobileParty.MainParty?.MapEvent,
                MapEvent.PlayerMapEvent,
                settlement.Party?.MapEvent,
                settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.MapEvent
            })
            {
                if (IsActiveSiegeAssaultEvent(mapEvent, settlement))
                    return mapEvent;
            }

            var siegeEvent = settlement.SiegeEvent;
            if (siegeEvent == null) return null;

            var camp = siegeEvent.BesiegerCamp;
            if (camp == null) return null;

            return camp.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
                .Select(p => p.MobileParty?.MapEvent)
                .FirstOrDefault(me => IsActiveSiegeAssaultEvent(me, settlement));
        }

        private static bool IsActiveSiegeAssaultEvent(MapEvent mapEvent, Settlement settlement)
        {
            return mapEvent != null
                && !mapEvent.IsFinalized
                && mapEvent.EventType == MapEvent.BattleTypes.Siege
                && mapEvent.IsSiegeAssault
                && string.Equals(
                    mapEvent.MapEventSettlement?.StringId,
                    settlement.StringId,
                    StringComparison.Ordinal);
        }

        // Packet attackers are tried first, then the besieger camp leader, then any
        // party involved in the camp. Rejected packet attackers may be replaced by a
        // materialized proxy carrying the host roster.
        private static MobileParty ResolveSiegeAttackerParty(
            SceneIdentityPacket scene,
            Settlement settlement,
            PartyBase clientParty,
            PartyBase clientStandInParty,
            bool createIfMissing,
            string context,
            out string diagnostics)
        {
            // Every rejected candidate adds an entry here, and the joined list becomes the
            // diagnostics text.
            var attempts = new List<string>();
            if (scene.AttackerPartyStringIds != null)
            {
                for (int i = 0; i < scene.AttackerPartyStringIds.Length; i++)
                {
                    string id = scene.AttackerPartyStringIds[i] ?? "";
                    if (string.IsNullOrEmpty(id))
                    {
                        attempts.Add("packet[" + i + "]=empty");
                        continue;
                    }

                    MobileParty resolved = null;
                    string source = "unknown";
                    if (id == MarkerHost)
                    {
                        resolved = clientParty.MobileParty;
                        source = "spectator-main-host";
                    }
                    else if (id == MarkerLocalSide)
                    {
                        resolved = clientStandInParty?.MobileParty;
                        source = "spectator-client-ghost";
                    }
                    else
                    {
                        ulong syncId;
                        WorldPartyKind kind;
                        string fallbackStringId;
                        if (PartyStandInMarkers.TryParseWorldParty(
                            id, out syncId, out kind, out fallbackStringId))
                        {
                            resolved = WorldPartyRegistry.FindRegisteredParty(syncId, kind)
                                ?? MobileParty.All.FirstOrDefault(p => p != null && p.StringId == fallbackStringId);
                            source = resolved != null
                                ? "worldparty:" + syncId + "/" + kind
                                : "worldparty-missing:" + syncId + "/" + kind + ":" + fallbackStringId;
                        }
                        else
                        {
                            resolved = MobileParty.All.FirstOrDefault(p => p != null && p.StringId == id);
                            source = resolved != null ? "stringid" : "stringid-missing";
                        }
                    }

                    // MainParty is an acceptable attacker only when it came from the host marker.
                    bool wantsHost = id == MarkerHost;
                    if (ValidateSiegeAttackMobileParty(resolved, settlement, wantsHost, out var validation))
                    {
                        diagnostics = string.Join(";", attempts.Concat(new[]{
                            "packet[" + i + "] id=" + id +
                            " source=" + source +
                            " party=" + DescribeAttackerParty(resolved) +
                            " accepted=normal"
                        }));
                        return resolved;
                    }

                    var packetRefsForIncapacitation = scene.AttackerPartyRefs ?? Array.Empty<BattlePartyRef>();
                    var packetRefForIncapacitation = i < packetRefsForIncapacitation.Length
                        ? packetRefsForIncapacitation[i]
                        : new BattlePartyRef { PartyId = id };
                    // A proxy replaces the candidate only for rejections that describe a missing
                    // party, or a non-main party whose faction is not at war with the settlement.
                    // Other rejections are recorded and the next slot is tried.
                    bool allowRemoteIncapacitatedProxy = createIfMissing
                        && IsMobilePartyPotentialProxyCandidate(resolved, validation);
                    if (allowRemoteIncapacitatedProxy)
                    {
                        var proxy = ResolveOrMaterializeMissingSceneParty(
                            id,
                            packetRefForIncapacitation,
                            scene.BattleId,
                            "attacker",
                            i,
                            context,
                            "attacker-rejected:" + validation,
                            ProxyKind.Siege);
                        string proxyValidation = proxy == null ? "proxy-null" : "";
                        // The proxy gets the host's roster before it is accepted; if the apply
                        // fails, the search moves on.
                        if (proxy != null && ApplyHostPartyRosterToMobileParty(
                            proxy,
                            packetRefForIncapacitation,
                            scene.BattleId,
                            "attacker",
                            i,
                            id,
                            context,
                            out proxyValidation))
                        {
                            DiagnosticLog2.Debug(
                                "[BT SPECTATOR SIEGE] Materialized attacker proxy after local candidate rejection battleId=" + scene.BattleId +
                                " settlement=" + settlement.StringId +
                                " context=" + context + " " +
                                string.Format(
                                    "packetIndex={0} id={1} source={2} local={3} ",
                                    i, id, source, DescribeAttackerParty(resolved)) +
                                "proxy=" + DescribeAttackerParty(proxy) +
                                " reason=" + validation);
                            diagnostics = string.Join(";", attempts.Concat(new[]{
                                "packet[" + i + "] id=" + id +
                                " source=" + source +
                                " party=" + DescribeAttackerParty(resolved) +
                                " accepted=proxy proxy=" + DescribeAttackerParty(proxy) +
                                " reject=" + validation
                            }));
                            return proxy;
                        }

                        DiagnosticLog2.Debug(
                            "[BT SPECTATOR SIEGE] Attacker proxy materialization failed battleId=" + scene.BattleId +
                            " settlement=" + settlement.StringId +
                            " context=" + context + " " +
                            string.Format(
                                "packetIndex={0} id={1} source={2} local={3} ",
                                i, id, source, DescribeAttackerParty(resolved)) +
                            "proxy=" + DescribeAttackerParty(proxy) +
                            " reason=" + validation +
                            " applyReason=" + proxyValidation);
                        attempts.Add(
                            "packet[" + i + "] id=" + id +
                            " source=" + source +
                            " party=" + DescribeAttackerParty(resolved) +
                            " proxy=" + DescribeAttackerParty(proxy) +
                            " reject=" + validation +
                            " proxy-failed=" + proxyValidation);
                    }
                    else
                    {
                        attempts.Add(
                            "packet[" + i + "] id=" + id +
                            " source=" + source +
                            " party=" + DescribeAttackerParty(resolved) +
                            " reject=" + validation);
                    }
                }
            }

            // After the packet slots come the besieger camp's leader party and then each involved
            // party, with MainParty never allowed.
            var existing = settlement.SiegeEvent?.BesiegerCamp?.LeaderParty;
            if (ValidateSiegeAttackMobileParty(existing, settlement, false, out var existingValidation))
            {
                diagnostics = string.Join(";", attempts.Concat(new[]{
                    "existing-leader party=" + DescribeAttackerParty(existing) + " accepted=normal"
                }));
                return existing;
            }
            attempts.Add("existing-leader party=" + DescribeAttackerParty(existing) +
                " reject=" + existingValidation);

            if (settlement.SiegeEvent?.BesiegerCamp != null)
            {
                var involved = settlement.SiegeEvent.BesiegerCamp
                    .GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
                    .Select(p => p.MobileParty)
                    .ToList();
                for (int i = 0; i < involved.Count; i++)
                {
                    var candidate = involved[i];
                    if (ValidateSiegeAttackMobileParty(candidate, settlement, false, out var candidateValidation))
                    {
                        diagnostics = string.Join(";", attempts.Concat(new[]{
                            "existing-involved[" + i + "] party="
                            + DescribeAttackerParty(candidate) + " accepted=normal"
                        }));
                        return candidate;
                    }
                    attempts.Add("existing-involved[" + i + "] party="
                        + DescribeAttackerParty(candidate) +
                        " reject=" + candidateValidation);
                }
            }
            diagnostics = string.Join(";", attempts);
            return null;
        }

        private static bool ValidateSiegeAttackMobileParty(
            MobileParty party,
            Settlement settlement,
            bool allowMainParty)
        {
            return ValidateSiegeAttackMobileParty(party, settlement, allowMainParty, out _);
        }

        /// <summary>
        /// Rejects null, inactive and PartyBase-less parties. Unless MainParty is allowed, it also
        /// rejects MainParty and any party whose faction is not at war with the settlement's
        /// faction; a settlement without a faction counts as at war. reason is "ok" on success.
        /// </summary>
        private static bool ValidateSiegeAttackMobileParty(
            MobileParty party,
            Settlement settlement,
            bool allowMainParty,
            out string reason)
        {
            if (party == null)
            {
                reason = "party-null";
                return false;
            }
            if (!party.IsActive)
            {
                reason = "party-inactive";
                return false;
            }
            if (party.Party == null)
            {
                reason = "partybase-null";
                return false;
            }
            if (!allowMainParty && (party == MobileParty.MainParty || party.IsMainParty))
            {
                reason = "main-party-not-allowed";
                return false;
            }
            if (!allowMainParty && party.MapFaction != null)
            {
                bool atWar = settlement?.MapFaction == null
                    || party.MapFaction.IsAtWarWith(settlement.MapFaction);
                if (!atWar)
                {
                    reason = "faction-not-at-war partyFaction=" + (party.MapFaction.StringId ?? "none") +
                        " settlementFaction=" + (settlement.MapFaction.StringId ?? "none");
                    return false;
                }
            }
            reason = "ok";
            return true;
        }

        /// <summary>
        /// Rejection reasons that allow a proxy: a null party, an inactive party or a missing
        /// PartyBase, or "faction-not-at-war" for a party that has a PartyBase and is not
        /// MainParty.
        /// </summary>
        private static bool IsMobilePartyPotentialProxyCandidate(MobileParty party, string reason)
        {
            if (string.IsNullOrEmpty(reason)) return false;
            if (reason == "party-null" || reason == "party-inactive" || reason == "partybase-null")
                return true;
            return reason.StartsWith("faction-not-at-war", StringComparison.Ordinal)
                && party != null
                && party.Party != null
                && !party.IsMainParty
                && party != MobileParty.MainParty;
        }

        /// <summary>
        /// One-line attacker summary, with null described as "none", for diagnostics.
        /// </summary>
        private static string DescribeAttackerParty(MobileParty party)
        {
            if (party == null) return "none";
            return (party.StringId ?? "none") + ":active=" + (party.IsActive ? 1 : 0)
                + ":main=" + (party.IsMainParty ? 1 : 0)
                + ":leader=" + (party.LeaderHero?.StringId ?? party.Party?.LeaderHero?.StringId ?? "none")
                + ":faction=" + (party.MapFaction?.StringId ?? "none")
                + ":settlement=" + (party.CurrentSettlement?.StringId ?? "none")
                + ":camp=" + (party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none")
                + ":mapEvent=" + (party.MapEvent?.EventType.ToString() ?? "none");
        }

        /// <summary>
        /// Shadow preflight. MainParty must point at the event and be on hostSide. For the raid
        /// mission kind, the event must be a raid at the packet's settlement. The host side must
        /// contain MainParty and at least one healthy troop or hero.
        /// </summary>
        private static bool ValidateShadowMapEvent(
            MapEvent mapEvent,
            SceneIdentityPacket scene,
            PartyBase clientParty,
            BattleSideEnum hostSide,
            out string failure)
        {
            failure = "";
            if (MobileParty.MainParty?.MapEvent != mapEvent)
            {
                failure = "MainParty.MapEvent does not point at spectator shadow event";
                return false;
            }
            if (clientParty.Side != hostSide)
            {
                failure = string.Format("MainParty side mismatch actual={0} expected={1}", clientParty.Side, hostSide);
                return false;
            }

            if (scene.MissionKind == 4)
            {
                if (!mapEvent.IsRaid)
                {
                    failure = string.Format("village shadow is not raid event type={0}", mapEvent.EventType);
                    return false;
                }
                string actualSettlementId = mapEvent.MapEventSettlement?.StringId ?? "";
                if (!string.Equals(actualSettlementId, scene.SettlementId ?? "", StringComparison.Ordinal))
                {
                    failure = "village settlement mismatch actual=" + actualSettlementId +
                        " expected=" + scene.SettlementId;
                    return false;
                }
            }

            var side = mapEvent.GetMapEventSide(hostSide);
            bool hasMain = side.Parties.Any(p => p.Party == clientParty);
            int troopCount = side.TroopCount;
            int healthyTroops = side.GetTotalHealthyTroopCountOfSide();
            int healthyHeroes = side.GetTotalHealthyHeroCountOfSide();

            DiagnosticLog2.Debug(
                string.Format("[BT SPECTATOR] Shadow MapEvent preflight side={0} ", hostSide) +
                string.Format("hasMain={0} sideParties={1} sideTroops={2} ", hasMain, side.Parties.Count, troopCount) +
                string.Format("healthyRegulars={0} healthyHeroes={1}", healthyTroops, healthyHeroes));

            if (!hasMain)
            {
                failure = "host side does not contain spectator MainParty";
                return false;
            }
            if (troopCount <= 0 || healthyTroops + healthyHeroes <= 0)
            {
                failure = "host side has no deployable troops";
                return false;
            }
            return true;
        }

        // Index 0 joined the side when the event was created; attach the rest.
        private static void EnsurePartiesOnSingleMapEventSide(MapEventSide desiredSide, List<PartyBase> fightingParties)
        {
            if (desiredSide == null || fightingParties == null) return;

            for (int i = 1; i < fightingParties.Count; i++)
            {
                // Assignment failures are logged and the loop continues with the next party.
                try { fightingParties[i].MapEventSide = desiredSide; }
                catch (Exception ex) {
                    DiagnosticLog2.Debug(
                        "[BT SPECTATOR] MapEventSide assign failed party='" +
                        (fightingParties[i].MobileParty?.StringId ?? "?") + "' " +
                        string.Format("side={0}: {1}: {2}", desiredSide.MissionSide, ex.GetType().Name, ex.Message));
                }
            }
        }

        // Moves the party to index 0 so it leads its side.
        private static void EnsurePartyInList(List<PartyBase> parties, PartyBase party)
        {
            // Example: [a, b, c] with c becomes [c, a, b]; a party that is not in the list is
            // inserted at the front.
            int index = parties.IndexOf(party);
            if (index == 0) return;
            if (index > 0) parties.RemoveAt(index);
            parties.Insert(0, party);
        }

        /// <summary>
        /// Selects which proxy cache, created-id set, id prefix and log labels a call uses.
        /// </summary>
        private enum ProxyKind
        {
            Field = 0,
            Siege = 1,
        }
    }
}
