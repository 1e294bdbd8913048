/*
 * Applies encounter requests received by a client, either starting a native party encounter
 * against the main party or a siege sally-out at a named settlement. ApplyEncounterRequestNow runs
 * a fixed chain of guards, resolves the attacking party, and then hands sally-outs to
 * ApplySallyOutEncounterRequest or starts a normal encounter itself. Requests held in
 * _pendingClientEncounterRequests expire 10 seconds after they were last deferred.
 * ProcessPendingClientEncounterRequests retries them and applies each one once
 * CanApplyNormalEncounterRequestNow reports the map is ready. BeginClientEncounterPeaceGrace sets
 * _clientPeaceGraceUntilUtc, which makes ApplyEncounterRequestNow drop requests, and it removes
 * queued requests whose attackers appear in the encounter hold list.
 */
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using SandBox.View.Map;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using Diagnostics;
using TestCommands;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Reflection handle to TroopRoster's non-public instance method InitializeCachedData.
        /// GetMethod yields null if no such method exists, so any caller must test it before
        /// invoking.
        /// </summary>
        private static readonly MethodInfo s_initializeTroopRosterCachedData =
            typeof(TroopRoster).GetMethod(
            "InitializeCachedData",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Static like every field here, so this map and the timing values are shared by all
        /// BattleSyncBehavior instances.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _nextUnresolvedLogUtcByKey =
            new Dictionary<string, DateTime>();
        private static readonly TimeSpan RecentRemoteHostVillageRaidContextWindow =
            TimeSpan.FromMinutes(3);
        private static readonly TimeSpan ClientVillageInterruptReleaseGuardDuration =
            TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ClientVillageInterruptReleaseGuardRetry =
            TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MergedFieldBattleWaitCancelGrace =
            TimeSpan.FromSeconds(1.5);
        private static readonly TimeSpan PendingHostGhostPeaceGraceTtl =
            TimeSpan.FromSeconds(10);
        private static readonly TimeSpan GhostSallyOutRequestTtl =
            TimeSpan.FromSeconds(8);
        private static readonly TimeSpan DeferredCleanupForceAfter =
            TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DeferredCleanupRetryInterval =
            TimeSpan.FromSeconds(1);
        private static readonly TimeSpan DeferredCleanupUrgentForceAfter =
            TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan DeferredCleanupUrgentRetryInterval =
            TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan DeferredCleanupHoldLogInterval =
            TimeSpan.FromSeconds(5);
        private static readonly TimeSpan LordShellWarningDelay =
            TimeSpan.FromSeconds(10);
        private static readonly TimeSpan LordShellWarningInterval =
            TimeSpan.FromSeconds(10);
        private static readonly TimeSpan LordShellCleanupDelay =
            TimeSpan.FromSeconds(10);
        private static readonly TimeSpan FrozenPartyWatchdogLiveLogInterval =
            TimeSpan.FromSeconds(30);
        /// <summary>
        /// AccessTools.Field returns null when the named field is absent, so this handle and the
        /// two below may be null at run time.
        /// </summary>
        private static readonly FieldInfo IgnoredUntilField =
            AccessTools.Field(typeof(MobileParty), "_ignoredUntilTime");
        /// <summary>
        /// Names the storage field behind the DoNotAttackMainPartyUntil property, so its value can
        /// be read or written directly through reflection.
        /// </summary>
        private static readonly FieldInfo DoNotAttackMainPartyUntilField =
            AccessTools.Field(typeof(MobilePartyAi), "<DoNotAttackMainPartyUntil>k__BackingField");
        private static readonly FieldInfo MobilePartyAiDefaultBehaviorNeedsUpdateField =
            AccessTools.Field(typeof(MobilePartyAi), "DefaultBehaviorNeedsUpdate");
        /// <summary>
        /// Ordinal comparison, so keys differing only by case count as separate entries.
        /// </summary>
        private static readonly HashSet<string> FreezeOperationFailureLogKeys =
            new HashSet<string>(StringComparer.Ordinal);
        private static readonly TimeSpan HostAiBattleManifestRefreshInterval =
            TimeSpan.FromSeconds(1);
        private static readonly TimeSpan HostAiEventEvidenceRefreshInterval =
            TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ClientRemoteHostBattleManifestMaxAge =
            TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ClientHostAiEventEvidenceMaxAge =
            TimeSpan.FromSeconds(6);
        private static readonly TimeSpan ClientRemoteAuthorityEmergencyReleaseDelay =
            TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ClientRemoteBattleReconcileDelay =
            TimeSpan.FromSeconds(90);
        private static readonly TimeSpan ClientRemoteBattleReconcileTickInterval =
            TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ClientRemoteBattleReconcilePreserveLogInterval =
            TimeSpan.FromSeconds(30);
        private static readonly TimeSpan RemoteAuthorityBattleStateFreshness =
            TimeSpan.FromSeconds(2);
        private static readonly TimeSpan RemoteAuthorityOutOfBattleReleaseDelay =
            TimeSpan.FromSeconds(10);

        /// <summary>
        /// Checks run in a fixed order and each failure returns immediately after logging a reason.
        /// Cheap packet and main-party checks come first, then the peace-grace window, then
        /// attacker lookup and attacker-specific suppression. A request rejected here is dropped,
        /// not re-queued.
        /// </summary>
        private void ApplyEncounterRequestNow(EncounterRequestPacket packet)
        {
            if (string.IsNullOrEmpty(packet.AttackerPartyStringId))
            {
                LogClientEncounterFlow("skip-apply",
                    packet, "attacker-id-empty");
                return;
            }

            if (MobileParty.MainParty == null)
            {
                LogClientEncounterFlow("skip-apply",
                    packet, "main-party-null");
                return;
            }
            // The main party already being in a map event means another battle started first, so a
            // second encounter would race with it.
            if (MobileParty.MainParty.MapEvent != null)
            {
                LogClientEncounterFlow("skip-apply",
                    packet, "main-party-map-event-race");
                return;
            }

            // Sally-outs skip this check because ApplySallyOutEncounterRequest accepts an existing
            // encounter when it is at the same settlement.
            if (packet.Kind != EncounterKind.SallyOut &&
                PlayerEncounter.Current != null)
            {
                LogClientEncounterFlow("skip-apply",
                    packet, "player-encounter-active-race");
                return;
            }

            // During peace grace the request is discarded outright rather than deferred, so it
            // will not fire once the grace period ends.
            if (DateTime.UtcNow < _clientPeaceGraceUntilUtc)
            {
                LogClientEncounterFlow("suppress",
                    packet, "peace-grace");
                DiagnosticLog.Log("[CLIENT] ApplyEncounterRequest SUPPRESSED (peace grace) " +
                    $"attacker={packet.AttackerPartyStringId} " +
                    $"kind={packet.Kind} settlement={ValueOrNone(packet.SettlementStringId)}");
                return;
            }

            LogClientEncounterFlow("apply-start",
                packet, "ready");
            DiagnosticLog.Log($"[CLIENT] ApplyEncounterRequest attacker={packet.AttackerPartyStringId} " +
                $"kind={packet.Kind} settlement={ValueOrNone(packet.SettlementStringId)}");

            MobileParty winner = null;
            // The synced world-party id is tried first, and only for kinds the registry tracks.
            // ??= then falls back to a linear scan by StringId only if that lookup found nothing.
            // If Campaign.Current is null the scan yields null and the request ends as
            // attacker-not-found.
            WorldPartyKind worldKind = (WorldPartyKind)packet.WorldPartyKind;
            if (packet.WorldPartySyncId != 0UL && WorldPartyRegistry.IsTrackedKind(worldKind))
                winner = WorldPartyRegistry.FindRegisteredParty(
                    packet.WorldPartySyncId, worldKind);
            winner ??= Campaign.Current?.MobileParties
                .FirstOrDefault(p => p.StringId == packet.AttackerPartyStringId);

            if (winner == null)
            {
                LogClientEncounterFlow("skip-apply",
                    packet, "attacker-not-found");
                return;
            }

            // Suppression checks that need the resolved attacker come here, after lookup; the army
            // check follows because it also logs the attacker id.
            if (HasClientRecentCaptivityCaptorGrace(winner))
            {
                LogClientEncounterFlow("suppress",
                    packet, "recent-captivity-captor", winner);
                DiagnosticLog.Log("[CLIENT] ApplyEncounterRequest SUPPRESSED " +
                    "(recent captivity captor) " +
                    $"attacker={winner.StringId} kind={packet.Kind} " +
                    $"settlement={ValueOrNone(packet.SettlementStringId)}");
                return;
            }

            if (ShouldSuppressClientRecentLocalBanditBattleReengage(
                winner, "EncounterRequest"))
            {
                LogClientEncounterFlow("suppress",
                    packet, "recent-local-bandit-battle", winner);
                DiagnosticLog.Log("[CLIENT] ApplyEncounterRequest SUPPRESSED " +
                    "(recent local bandit battle) " +
                    $"attacker={winner.StringId} kind={packet.Kind} " +
                    $"settlement={ValueOrNone(packet.SettlementStringId)}");
                return;
            }

            // Normal encounters are refused while the client party is attached to an army; only
            // sally-outs may go ahead.
            if (packet.Kind != EncounterKind.SallyOut &&
                MobileParty.MainParty.Army != null)
            {
                LogClientEncounterFlow("suppress",
                    packet, "client-main-party-army-unsupported", winner);
                DiagnosticLog.Log($"[CLIENT ARMY] ApplyEncounterRequest suppressed attacker={winner.StringId} " +
                    $"kind={packet.Kind} armyLeader={MobileParty.MainParty.Army.LeaderParty?.StringId ?? "none"} " +
                    "reason=client-main-party-army-unsupported");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT ARMY] Co-op encounters while attached to an AI army are not supported yet.",
                    Colors.Red));
                return;
            }

            // Runs on both the sally-out path and the normal path, before they branch below.
            if (!HasClientRecentCaptivityCaptorGrace(winner))
            {
                TryClearDoNotAttackMainPartyUntil(
                    winner, "host-encounter-request");
            }

            // Sally-outs use a different native entry point, so they return here and never reach
            // StartPartyEncounter.
            if (packet.Kind == EncounterKind.SallyOut)
            {
                ApplySallyOutEncounterRequest(packet, winner);
                return;
            }

            DiagnosticLog.Log($"[CLIENT BATTLE] EncounterRequest from {winner.Name} ({winner.StringId}) — triggering local encounter");

            // Exceptions from the native call are logged and swallowed; the request is not retried
            // or queued again.
            try
            {
                LogClientEncounterFlow("native-start-before",
                    packet, "starting", winner);
                EncounterManager.StartPartyEncounter(winner.Party, MobileParty.MainParty.Party);
                LogClientEncounterFlow("native-start-after",
                    packet, "started", winner);
            }
            catch (Exception ex)
            {
                LogClientEncounterFlow("native-start-failed",
                    packet, ex.GetType().Name, winner);
                DiagnosticLog.Log($"[CLIENT BATTLE] EncounterRequest failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts the sally-out only if the main party's siege, found directly or through the
        /// army, targets the packet's settlement. Any encounter already open must also belong to
        /// that settlement. The attacker party is used only in log text; the native call takes the
        /// settlement and the main party.
        /// </summary>
        private void ApplySallyOutEncounterRequest(
            EncounterRequestPacket packet,
            MobileParty attacker)
        {
            // Null becomes empty so the ordinal comparison below sees a missing id and a missing
            // siege the same way.
            string syncedSettlementId = packet.SettlementStringId ?? string.Empty;
            string activeSiegeSettlementId = ResolveMainPartyAssociatedSiegeSettlementId();

            if (!string.Equals(
                    activeSiegeSettlementId,
                    syncedSettlementId,
                    StringComparison.Ordinal))
            {
                DiagnosticLog.Log("[SIEGE] Client: rejected sally-out request reason=not-besieging-target " +
                    $"settlement={ValueOrNone(syncedSettlementId)} " +
                    $"activeSiege={ValueOrNone(activeSiegeSettlementId)} " +
                    $"attacker={attacker.StringId}");
                return;
            }

            Settlement settlement = Settlement.Find(syncedSettlementId);
            if (settlement == null)
            {
                DiagnosticLog.Log("[SIEGE] Client: rejected sally-out request reason=settlement-not-found " +
                    $"settlement={ValueOrNone(syncedSettlementId)} attacker={attacker.StringId}");
                return;
            }

            // A current encounter at another settlement, or one with no settlement (null
            // StringId), blocks the request. No encounter at all is allowed.
            PlayerEncounter playerEncounter = PlayerEncounter.Current;
            if (playerEncounter != null &&
                !string.Equals(
                    PlayerEncounter.EncounterSettlement?.StringId,
                    syncedSettlementId,
                    StringComparison.Ordinal))
            {
                DiagnosticLog.Log("[SIEGE] Client: rejected sally-out request reason=unrelated-encounter " +
                    $"settlement={syncedSettlementId} " +
                    $"encounterSettlement={ValueOrNone(PlayerEncounter.EncounterSettlement?.StringId ?? string.Empty)} " +
                    $"attacker={attacker.StringId}");
                return;
            }

            DiagnosticLog.Log("[SIEGE] Client: received EncounterRequest kind=SallyOut " +
                $"settlement={syncedSettlementId} " +
                $"attacker={attacker.StringId} currentEncounter={playerEncounter != null}");
            InformationManager.DisplayMessage(new InformationMessage(
                $"[BT SIEGE] {settlement.Name} sallied out — starting battle",
                Colors.Yellow));

            try
            {
                DiagnosticLog.Log("[SIEGE] Client: starting local native sally-out " +
                    $"settlement={syncedSettlementId} attacker={attacker.StringId}");
                // Any native failure is caught below and shown to the player in red; nothing is
                // retried.
                StartBattleAction.ApplyStartSallyOut(settlement, MobileParty.MainParty);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Log($"[SIEGE] Client: failed local native sally-out settlement={syncedSettlementId} " +
                    $"attacker={attacker.StringId} ex={ex}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT SIEGE] Sally-out failed: " + ex.Message,
                    Colors.Red));
            }
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt(i) never shifts entries not yet visited; entries
        /// appended later are therefore handled first. Example: for [A expired, B unsafe, C ready],
        /// C is applied and removed, B's attempt count rises, and A is dropped.
        /// </summary>
        private void ProcessPendingClientEncounterRequests(DateTime now)
        {
            if (_pendingClientEncounterRequests.Count == 0) return;

            for (int i = _pendingClientEncounterRequests.Count - 1; i >= 0; i--)
            {
                EncounterRecord record = _pendingClientEncounterRequests[i];
                // Time holds the expiry deadline, set 10 seconds ahead by
                // DeferClientEncounterRequest, not the time the request arrived.
                if (now >= record.Time)
                {
                    DiagnosticLog.Log("[CLIENT] Dropped deferred EncounterRequest " +
                        $"attacker={record.Request.AttackerPartyStringId} " +
                        $"kind={record.Request.Kind} attempts={record.Count} reason=expired");
                    _pendingClientEncounterRequests.RemoveAt(i);
                    continue;
                }

                if (!CanApplyNormalEncounterRequestNow(record.Request, out string unsafeReason))
                {
                    // The updated record is stored back at index i so the list keeps the raised
                    // attempt count. Attempts are only counted and logged; they never cause a
                    // drop.
                    record.Count++;
                    _pendingClientEncounterRequests[i] = record;
                    DiagnosticLog.LogThrottled(
                        "[CLIENT] Deferred EncounterRequest still unsafe " +
                        $"attacker={record.Request.AttackerPartyStringId} " +
                        $"kind={record.Request.Kind} attempt={record.Count} " +
                        $"reason={unsafeReason}");
                    continue;
                }

                // Removed before applying so the entry is used once: ApplyEncounterRequestNow may
                // still skip the request, and nothing here queues it again. Sally-outs pass
                // CanApplyNormalEncounterRequestNow at once, so a deferred sally-out is applied on
                // the first pass.
                _pendingClientEncounterRequests.RemoveAt(i);
                DiagnosticLog.Log($"[CLIENT] Applying deferred EncounterRequest " +
                    $"attacker={record.Request.AttackerPartyStringId} " +
                    $"kind={record.Request.Kind} attempts={record.Count}");
                LogClientEncounterFlow("deferred-apply",
                    record.Request, $"attempts={record.Count}");
                ApplyEncounterRequestNow(record.Request);
            }
        }

        private void DeferClientEncounterRequest(
            EncounterRequestPacket packet,
            string unsafeReason)
        {
            // Duplicates match on attacker id, kind and settlement id, all compared ordinally; two
            // null settlement ids count as equal.
            int existingIndex = _pendingClientEncounterRequests.FindIndex(pending =>
                string.Equals(
                    pending.Request.AttackerPartyStringId,
                    packet.AttackerPartyStringId,
                    StringComparison.Ordinal) &&
                pending.Request.Kind == packet.Kind &&
                string.Equals(
                    pending.Request.SettlementStringId,
                    packet.SettlementStringId,
                    StringComparison.Ordinal));

            // A replaced entry keeps its attempt count but gets the new packet and a fresh
            // deadline. A request sent again before expiry therefore keeps extending its own
            // lifetime. Example: an entry with Count 3 is replaced by one with Count 3 expiring 10
            // seconds from now.
            int attempts = existingIndex >= 0
                ? _pendingClientEncounterRequests[existingIndex].Count
                : 0;
            EncounterRecord queued = new EncounterRecord
            {
                Request = packet,
                Time = DateTime.UtcNow.AddSeconds(10d),
                Count = attempts
            };

            if (existingIndex >= 0)
                _pendingClientEncounterRequests[existingIndex] = queued;
            else
                _pendingClientEncounterRequests.Add(queued);

            DiagnosticLog.Log("[CLIENT] Deferred EncounterRequest " +
                $"attacker={packet.AttackerPartyStringId} " +
                $"kind={packet.Kind} settlement={ValueOrNone(packet.SettlementStringId)} " +
                $"reason={unsafeReason}");
        }

        /// <summary>
        /// Writes one line capturing client state at an encounter phase: menu, conversation, active
        /// game state, map readiness, player-encounter sides and, when given, the attacker's map
        /// event, behaviours and targets. Every lookup is null-guarded, so it can be called before
        /// the attacker is resolved.
        /// </summary>
        private void LogClientEncounterFlow(string phase,
            EncounterRequestPacket packet,
            string reason,
            MobileParty attacker = null)
        {
            MobileParty main = MobileParty.MainParty;
            MobileParty encountered = PlayerEncounter.EncounteredMobileParty;
            string attackerLog = attacker?.StringId ?? ValueOrNone(packet.AttackerPartyStringId);
            // Clamped at zero so an expired grace reads 0.0s instead of a negative number.
            // Example: a deadline 3 seconds ahead logs 3.0s.
            double peaceRemaining = Math.Max(
                0d,
                (_clientPeaceGraceUntilUtc - DateTime.UtcNow).TotalSeconds);
            DiagnosticLog.Log("[CLIENT ENCOUNTER FLOW] " +
                $"phase={phase} reason={ValueOrNone(reason)} " +
                $"attacker={attackerLog} kind={packet.Kind} " +
                $"settlement={ValueOrNone(packet.SettlementStringId)} " +
                $"worldPartySyncId={packet.WorldPartySyncId} " +
                $"worldPartyKind={(WorldPartyKind)packet.WorldPartyKind} " +
                $"pending={_pendingClientEncounterRequests.Count} " +
                $"peaceGraceRemaining={peaceRemaining:F1}s " +
                $"menu={ValueOrNone(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty)} " +
                $"conversation={Campaign.Current?.CurrentConversationContext.ToString() ?? "none"} " +
                $"activeState={GameStateManager.Current?.ActiveState?.GetType().Name ?? "null"} " +
                $"disabled={GameStateManager.Current?.ActiveStateDisabledByUser.ToString() ?? "null"} " +
                $"mapReady={MapScreen.Instance?.IsReady.ToString() ?? "null"} " +
                $"playerEncounter={PlayerEncounter.Current != null} " +
                $"currentEncountered={encountered?.StringId ?? "none"} " +
                $"playerSide={PlayerEncounter.Current?.PlayerSide.ToString() ?? "none"} " +
                $"mainMapEvent={main?.MapEvent?.StringId ?? "none"} " +
                $"mainSide={main?.Party?.MapEventSide?.MissionSide.ToString() ?? "none"} " +
                $"attackerMapEvent={attacker?.MapEvent?.StringId ?? "none"} " +
                $"attackerSide={attacker?.Party?.MapEventSide?.MissionSide.ToString() ?? "none"} " +
                $"attackerDefault={attacker?.DefaultBehavior.ToString() ?? "none"} " +
                $"attackerShort={attacker?.ShortTermBehavior.ToString() ?? "none"} " +
                $"attackerTarget={attacker?.TargetParty?.StringId ?? "none"} " +
                $"attackerShortTarget={attacker?.ShortTermTargetParty?.StringId ?? "none"} " +
                $"attackerCooldown={DescribeBlockedEncounterCooldownForParty(attacker)}");
        }

        /// <summary>
        /// Client-only. The deadline is overwritten, not extended, so a new call can shorten a
        /// longer grace already running. It is set before the queue is pruned, so
        /// ApplyEncounterRequestNow suppresses requests from this moment on.
        /// </summary>
        private void BeginClientEncounterPeaceGrace(string source)
        {
            if (!CoopSession.IsClient) return;
            _clientPeaceGraceUntilUtc = DateTime.UtcNow
                .AddSeconds(ClientPeaceGraceSeconds);
            DiagnosticLog.Log($"[CLIENT] ClientPeaceGrace set for {ClientPeaceGraceSeconds}s " +
                $"source={source}");
            DropPendingClientEncounterRequestsForHeldParties(source);
            ApplyClientLocalPeaceGrace();
        }

        /// <summary>
        /// Only queued requests whose attacker EncounterFilter.IsAttackerTracked finds among the
        /// held party ids are removed. With no hold list, or only empty ids in it, the queue is
        /// left untouched.
        /// </summary>
        private void DropPendingClientEncounterRequestsForHeldParties(string source)
        {
            if (_pendingClientEncounterRequests.Count == 0) return;

            // A null _encounterHoldRefs is treated as empty, and empty ids are filtered out so
            // they cannot match anything.
            var heldIds = new HashSet<string>(
                (_encounterHoldRefs ?? Array.Empty<BattlePartyRef>())
                    .Select(x => x.PartyId)
                    .Where(id => !string.IsNullOrEmpty(id)),
                StringComparer.Ordinal);
            if (heldIds.Count == 0) return;

            for (int i = _pendingClientEncounterRequests.Count - 1; i >= 0; i--)
            {
                EncounterRecord record = _pendingClientEncounterRequests[i];
                if (!EncounterFilter.IsAttackerTracked(record.Request, heldIds)) continue;

                DiagnosticLog.Log("[CLIENT] Dropped deferred EncounterRequest " +
                    $"attacker={record.Request.AttackerPartyStringId} " +
                    $"kind={record.Request.Kind} attempts={record.Count} " +
                    $"reason=peace-grace source={source}");
                _pendingClientEncounterRequests.RemoveAt(i);
            }
        }

        /// <summary>
        /// Stricter than the guards in ApplyEncounterRequestNow: it also requires no running
        /// mission, an active MapState that the user has not disabled, and a ready MapScreen. The
        /// first failing check sets reason, which is used only for logging. Sally-outs return true
        /// with an empty reason and bypass every check.
        /// </summary>
        private static bool CanApplyNormalEncounterRequestNow(
            EncounterRequestPacket packet,
            out string reason)
        {
            reason = "";
            if (packet.Kind == EncounterKind.SallyOut)
                return true;
            if (Campaign.Current == null)
            {
                reason = "campaign-null";
                return false;
            }
            if (MobileParty.MainParty == null)
            {
                reason = "main-party-null";
                return false;
            }
            if (MobileParty.MainParty.MapEvent != null)
            {
                reason = "main-party-map-event";
                return false;
            }
            if (PlayerEncounter.Current != null)
            {
                reason = "player-encounter-active";
                return false;
            }
            if (Mission.Current != null)
            {
                reason = "mission-active";
                return false;
            }
            GameStateManager stateManager = GameStateManager.Current;
            // An "is" test against null is false, so a null state manager fails here, which makes
            // the dereference on the next check safe. The failure reason holds the active state's
            // type name, or "null".
            if (!(stateManager?.ActiveState is MapState))
            {
                reason = $"active-state-{stateManager?.ActiveState?.GetType().Name ?? "null"}";
                return false;
            }
            if (stateManager.ActiveStateDisabledByUser)
            {
                reason = "map-state-disabled";
                return false;
            }
            if (MapScreen.Instance == null || !MapScreen.Instance.IsReady)
            {
                reason = "map-screen-not-ready";
                return false;
            }
            reason = "ready";
            return true;
        }

        /// <summary>
        /// Returns the first besieged settlement id found, in this order: the main party's own
        /// camp, the party it is attached to, the army leader, then each army member in list order.
        /// Example: if the leader is not besieging but a member is, that member's settlement is
        /// returned. The result is empty when there is no main party or no siege.
        /// </summary>
        private static string ResolveMainPartyAssociatedSiegeSettlementId()
        {
            MobileParty main = MobileParty.MainParty;
            if (main == null) return string.Empty;

            string direct = main.BesiegerCamp?.SiegeEvent
                ?.BesiegedSettlement?.StringId ?? string.Empty;
            if (!string.IsNullOrEmpty(direct)) return direct;

            string attached = main.AttachedTo?.BesiegerCamp?.SiegeEvent
                ?.BesiegedSettlement?.StringId ?? string.Empty;
            if (!string.IsNullOrEmpty(attached)) return attached;

            string leader = main.Army?.LeaderParty?.BesiegerCamp?.SiegeEvent
                ?.BesiegedSettlement?.StringId ?? string.Empty;
            if (!string.IsNullOrEmpty(leader)) return leader;

            foreach (MobileParty party in main.Army?.Parties ?? Enumerable.Empty<MobileParty>())
            {
                string armySiege = party?.BesiegerCamp?.SiegeEvent
                    ?.BesiegedSettlement?.StringId ?? string.Empty;
                if (!string.IsNullOrEmpty(armySiege)) return armySiege;
            }

            return string.Empty;
        }
    }
}
