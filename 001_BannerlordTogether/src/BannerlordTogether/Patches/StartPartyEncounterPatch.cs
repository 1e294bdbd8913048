/*
 * Acts as a Harmony prefix on EncounterManager.StartPartyEncounter and decides, for each
 * party-vs-party contact, whether the game's own encounter runs (return true) or is skipped
 * (return false). Prefix applies its guards in a fixed order: inactive parties, empty lord shells,
 * the client bandit guard, a pending battle link, test-mode contacts, host mission freeze and host
 * reentrancy. After those come client bandit grace and merge checks, ghost role handling,
 * tracked-battle merge routing, then ghost shortcuts and player interaction. Several guards place
 * a blocked-encounter cooldown on the AI side through SelectBlockedEncounterCooldownParty. Static
 * per-key log throttles are shared by every call, so repeated contacts do not flood the log.
 */
using Authority;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Harmony pairs the method named Prefix with StartPartyEncounter. When Prefix returns false,
    /// the original method is skipped; when it returns true, the original runs normally.
    /// </summary>
    [HarmonyPatch(typeof(EncounterManager), "StartPartyEncounter")]
    public static class StartPartyEncounterPatch
    {
        /// <summary>
        /// Throttles the mirrored AI-vs-AI suppression log. The key holds both party ids in ordinal
        /// order, so each pair is logged at most once per interval.
        /// </summary>
        private static readonly LogThrottle MirroredEncounterLogThrottle =
            new LogThrottle();
        /// <summary>
        /// Window for the mirrored-encounter log: one message per normalized party pair every 30
        /// seconds.
        /// </summary>
        private static readonly TimeSpan MirroredEncounterLogInterval =
            TimeSpan.FromSeconds(30.0);
        /// <summary>
        /// Throttles the host mission-freeze log, keyed by source, attacker id and defender id.
        /// </summary>
        private static readonly LogThrottle HostMissionEncounterThrottle =
            new LogThrottle();
        /// <summary>
        /// Five-second window for each source|attacker|defender key of the mission-freeze log.
        /// </summary>
        private static readonly TimeSpan HostMissionEncounterLogInterval =
            TimeSpan.FromSeconds(5.0);
        /// <summary>
        /// Throttles the test-mode unplanned-encounter log. Counting is unaffected, because the
        /// counter goes up before the throttle is checked.
        /// </summary>
        private static readonly LogThrottle E2EUnplannedEncounterThrottle =
            new LogThrottle();
        /// <summary>
        /// Five-second window for each source|attacker|defender key of the test-mode suppression
        /// log.
        /// </summary>
        private static readonly TimeSpan E2EUnplannedEncounterLogInterval =
            TimeSpan.FromSeconds(5.0);
        /// <summary>
        /// Shared by every client bandit message in this class. Each call passes a key made of a
        /// reason prefix and a party id, so different cases throttle independently.
        /// </summary>
        private static readonly LogThrottle ClientBanditEncounterLogThrottle =
            new LogThrottle();
        /// <summary>
        /// Five-second window applied to each key passed to LogClientBanditEncounter.
        /// </summary>
        private static readonly TimeSpan ClientBanditEncounterLogInterval =
            TimeSpan.FromSeconds(5.0);
        /// <summary>
        /// Throttles the host reentrancy log. The key includes the currently encountered party and
        /// the match flag, so a change in either logs again at once.
        /// </summary>
        private static readonly LogThrottle HostEncounterGuardLogThrottle =
            new LogThrottle();
        /// <summary>
        /// Ten-second window for the host reentrancy log, longer than the other guard logs.
        /// </summary>
        private static readonly TimeSpan HostEncounterGuardLogInterval =
            TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// Being private, this counter is changed only by ShouldSuppressUnplannedE2EEncounter,
        /// which adds one per suppression. Nothing in this class resets it.
        /// </summary>
        private static int _e2eUnplannedEncounterSuppressions = 0;

        /// <summary>
        /// Read-only view of the test-mode suppression count for code outside this class.
        /// </summary>
        internal static int E2EUnplannedEncounterSuppressions
        {
            get { return _e2eUnplannedEncounterSuppressions; }
        }

        /// <summary>
        /// Gate party-vs-party encounter start. Layers:
        ///   (a) Mirrored AI-AI encounters among unrelated parties are blocked
        ///       on the client;
        ///   (b) Encounters involving a ghost of another player are blocked.
        /// </summary>
        private static bool Prefix(
            PartyBase attackerParty,
            PartyBase defenderParty)
        {
            // A missing or inactive party on either side ends the call before any other guard
            // runs. Every later step can therefore read MobileParty on both sides without null
            // checks.
            if (attackerParty?.MobileParty == null
                || !attackerParty.MobileParty.IsActive)
                return false;
            if (defenderParty?.MobileParty == null
                || !defenderParty.MobileParty.IsActive)
                return false;

            // Holds the non-main side when the local main party is one of the two, and null
            // otherwise. The shell, bandit and reentrancy guards all use it.
            MobileParty guardOther = GetMainPartyEncounterOther(
                attackerParty.MobileParty,
                defenderParty.MobileParty);
            // Example: an active lord party with LeaderHero null, an empty member roster and a
            // null prison roster counts 0 members and 0 prisoners, so it is blocked. No cooldown
            // or telemetry is recorded for this case.
            if (IsInvalidLordPartyEncounterShell(guardOther))
            {
                // Role tag falls back to SOLO when the session is neither host nor client.
                DiagnosticLog.Info("[" + (CoopSession.IsHost ? "HOST" : (CoopSession.IsClient ? "CLIENT" : "SOLO")) + "] StartPartyEncounter: blocked empty leaderless lord shell party=" + guardOther.StringId + " attacker=" + attackerParty.MobileParty.StringId + " defender=" + defenderParty.MobileParty.StringId);
                return false;
            }

            // Stays empty unless the guard below flags the party. It then carries the checker's
            // reason into the cooldown reason, the telemetry fields and the log key.
            string invalidClientBanditReason;
            // Runs for every role, not only the client. The client requirement is one of the facts
            // passed to EligibilityChecker, so whether the role matters is decided there.
            if (TryGetInvalidClientBanditEncounterReason(guardOther, out invalidClientBanditReason))
            {
                // The cooldown goes first. If neither side qualifies as a cooldown party, nothing
                // is applied, but the encounter is still skipped below.
                ApplyBlockedEncounterCooldownForSuppressedEncounter(attackerParty.MobileParty, defenderParty.MobileParty, "StartPartyEncounter", "invalid-client-bandit:" + invalidClientBanditReason);
                LogClientBanditEncounterGuardDecision(guardOther, invalidClientBanditReason, attackerParty.MobileParty, defenderParty.MobileParty);
                LogClientBanditEncounter("invalid-client-bandit|" + guardOther.StringId + "|" + invalidClientBanditReason, "[CLIENT] StartPartyEncounter: suppressed invalid bandit encounter party=" + guardOther.StringId + " reason=" + invalidClientBanditReason + " attacker=" + attackerParty.MobileParty.StringId + " defender=" + defenderParty.MobileParty.StringId + " partyState=" + DescribeEncounterPartyState(guardOther));
                return false;
            }

            // While a battle link is pending, every encounter is skipped without a log or
            // cooldown. It comes before the test-mode and host checks, so those checks never see
            // these contacts.
            if (CoopSession.BattleLinkPending)
            {
                return false;
            }

            // In test mode this can also set DoNotAttackMainParty on the non-main side and bump
            // the suppression counter before skipping.
            if (ShouldSuppressUnplannedE2EEncounter(
                attackerParty.MobileParty,
                defenderParty.MobileParty,
                "StartPartyEncounter"))
                return false;

            // Applies only on the host with a live mission. The freeze check itself also requires
            // BattleSyncBehavior to report an active freeze.
            if (
                CoopSession.IsHost
                && Mission.Current != null
                && ShouldSuppressHostMissionEncounter(
                    attackerParty.MobileParty,
                    defenderParty.MobileParty))
            {
                // The AI side gets a host-mission-freeze cooldown. Main and frozen parties are
                // never candidates, so nothing is applied when both sides are of those kinds.
                ApplyBlockedEncounterCooldownForSuppressedEncounter(attackerParty.MobileParty, defenderParty.MobileParty, "StartPartyEncounter", "host-mission-freeze");
                LogSuppressedHostMissionEncounter(
                    "StartPartyEncounter",
                    attackerParty.MobileParty,
                    defenderParty.MobileParty);
                return false;
            }

            // Suppress a reentrant StartPartyEncounter while the authoritative
            // encounter is already being processed.
            if (TrySuppressHostReentrantEncounter(
                attackerParty.MobileParty,
                defenderParty.MobileParty,
                guardOther))
                return false;

            // On the client, clear bandit peace grace when the local main
            // party engages a bandit party.
            if (CoopSession.IsClient)
            {
                // Recomputes the same non-main side as guardOther, from the same two parties.
                MobileParty attacker = attackerParty.MobileParty;
                MobileParty defender = defenderParty.MobileParty;
                MobileParty other = GetMainPartyEncounterOther(
                    attacker, defender);
                // Ghosts are excluded so that a remote player's party never has its peace state
                // cleared here. Non-bandit parties skip straight to the merge checks.
                if (other != null
                    && other.IsBandit
                    && !CoopSession.GhostPartyIds.Contains(other.StringId))
                {
                    BattleSyncBehavior sync = BattleSyncBehavior.Instance;
                    // A true result ends the encounter with no log from this class. A null sync
                    // instance makes the comparison false, so the flow continues.
                    if (sync?.ShouldSuppressClientRecentLocalBanditBattleReengage(other, "StartPartyEncounter") == true)
                        return false;

                    // While the captivity grace holds, DoNotAttackMainParty is left untouched.
                    // Only a throttled note is written, and the encounter goes on to later checks.
                    if (sync?.HasClientRecentCaptivityCaptorGrace(other) == true)
                    {
                        LogClientBanditEncounter(
                            "preserve-captivity-grace|" + other.StringId,
                            "[CLIENT] StartPartyEncounter: preserved captivity release grace for " + other.StringId);
                    }
                    else
                    {
                        // Decides whether, beyond clearing DoNotAttackMainParty, the
                        // ignore-by-other-parties window is also ended and the takeover diagnostic
                        // is written.
                        bool intentionalReengage =
                            IsClientMainPartyIntentionalReengage(other);
                        BattleSyncBehavior.TryClearDoNotAttackMainPartyUntil(
                            other,
                            "client-start-party-encounter");
                        if (intentionalReengage)
                        {
                            try
                            {
                                // Setting the ignore time to CampaignTime.Now ends any remaining
                                // ignore window. A failure is logged and swallowed so the
                                // encounter path continues.
                                other.IgnoreByOtherPartiesTill(
                                    CampaignTime.Now);
                            }
                            catch (Exception ex)
                            {
                                DiagnosticLog.Info(
                                    "[FREEZE WARN] operation=client-start-party-encounter:clear-ignore"
                                    + " party=" + other.StringId
                                    + " ex=" + ex.GetType().Name
                                    + ": " + ex.Message);
                            }

                            LogClientBanditEncounter(
                                "intentional-reengage|" + other.StringId,
                                $"[CLIENT] StartPartyEncounter: cleared peace grace for intentional bandit re-engage " +
                                $"party={other.StringId} mainDefault={MobileParty.MainParty?.DefaultBehavior} " +
                                $"mainShort={MobileParty.MainParty?.ShortTermBehavior}");
                            // The takeover diagnostic is written only when the takeover manager
                            // reports an armed surface.
                            BattleTakeoverManager takeover =
                                BattleTakeoverManager.Instance;
                            if (takeover?.HasAnySurface() == true)
                            {
                                // The key is unique per party, so this diagnostic shares the
                                // bandit throttle window but not with other messages.
                                string banditKey = "takeover-reengage|" + other.StringId;
                                LogClientBanditEncounter(
                                    banditKey,
                                    "[CLIENT TAKEOVER DIAG] phase=StartPartyEncounter:bandit-reengage"
                                    + " party=" + other.StringId
                                    + " armed=" + takeover.GetSurfaceBattleIds()
                                    + " menu=" + (Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none")
                                    + " mainMapEvent=" + (MobileParty.MainParty?.MapEvent?.StringId ?? "none")
                                    + " encounteredMapEvent=" + (other.MapEvent?.StringId ?? "none")
                                    + " mainSide=" + (MobileParty.MainParty?.Party?.MapEventSide?.MissionSide.ToString() ?? "none")
                                    + " encounteredSide=" + (other.Party?.MapEventSide?.MissionSide.ToString() ?? "none"));
                            }
                        }
                        else
                        {
                            // Written for a non-intentional contact, after DoNotAttackMainParty
                            // was cleared above.
                            LogClientBanditEncounter(
                                "clear-do-not-attack|" + other.StringId,
                                $"[CLIENT] StartPartyEncounter: cleared DoNotAttackMainParty for {other.StringId}");
                        }
                    }
                }

                // Client-side merge suppression.
                if (other != null)
                {
                    // The null check stops two army-less parties from matching on null == null.
                    // Only members of the same real army are kept from encountering each other.
                    MobileParty mp = MobileParty.MainParty;
                    if (mp?.Army != null && mp.Army == other.Army)
                    {
                        return false;
                    }

                    string attackerSettlementId;
                    string attackerKind;
                    // When the siege sync reports a merged attacker wait, the encounter is skipped
                    // and the settlement and reason it returned are logged.
                    if (SiegeSyncBehavior.Instance?.ShouldSuppressClientMergedAttackerPartyEncounter(
                            other,
                            out attackerSettlementId,
                            out attackerKind) == true)
                    {
                        DiagnosticLog.Info(
                            "[CLIENT MERGE] Suppressed merged attacker wait party encounter" +
                            " settlement=" + attackerSettlementId +
                            " other=" + other.StringId +
                            " reason=" + attackerKind);
                        return false;
                    }
                }
            }

            // Ghost flags are computed only here, after the client-only block. Everything above
            // treats ghosts only through GhostPartyIds checks on the other side.
            bool attackerIsGhost = CoopSession.GhostPartyIds.Contains(
                attackerParty.MobileParty.StringId);
            bool defenderIsGhost = CoopSession.GhostPartyIds.Contains(
                defenderParty.MobileParty.StringId);

            var behavior = BattleSyncBehavior.Instance;
            // A client battle being started by this mod lets the original run at once. Mirrored
            // suppression, ghost handling and merge routing are all bypassed.
            if (behavior?.IsInitiatingClientBattle == true)
                return true;

            // Mirrored-AI suppression (client): when both parties are AI
            // (no player involvement) and neither is a ghost, this encounter
            // is suppressed on the client.
            if (
                CoopSession.IsClient
                && !attackerParty.MobileParty.IsMainParty
                && !defenderParty.MobileParty.IsMainParty
                && !attackerIsGhost
                && !defenderIsGhost
            )
            {
                // The ids are put in ordinal order so both directions share one key. Example: with
                // "lord_2" and "bandit_7", CompareOrdinal is positive, so the key is
                // "mirrored-party-encounter|bandit_7|lord_2" whichever party attacks.
                string attackerParty2 = attackerParty.MobileParty.StringId;
                string defenderParty2 = defenderParty.MobileParty.StringId;
                string normalizedA = string.CompareOrdinal(attackerParty2, defenderParty2) <= 0 ? attackerParty2 : defenderParty2;
                string normalizedB = string.CompareOrdinal(attackerParty2, defenderParty2) <= 0 ? defenderParty2 : attackerParty2;
                string mirroredKey = "mirrored-party-encounter|" + normalizedA + "|" + normalizedB;
                // Throttling affects only the log. The encounter is skipped on every call.
                if (MirroredEncounterLogThrottle.TryAcquire(mirroredKey, DateTime.UtcNow, MirroredEncounterLogInterval))
                {
                    // Written at Debug level, unlike most messages in this class.
                    DiagnosticLog2.Debug(
                        "[CLIENT AUTH] SuppressMirroredPartyEncounter" +
                        " attacker=" + attackerParty2 +
                        " defender=" + defenderParty2 +
                        " " +
                        $"attackerMapEvent={attackerParty.MobileParty.MapEvent != null} " +
                        $"defenderMapEvent={defenderParty.MobileParty.MapEvent != null} " +
                        "attackerSettlement=" +
                        (attackerParty.MobileParty.CurrentSettlement?.StringId ??
                         "none") +
                        " defenderSettlement=" +
                        (defenderParty.MobileParty.CurrentSettlement?.StringId ??
                         "none") +
                        " " +
                        $"attackerGhost={attackerIsGhost} defenderGhost={defenderIsGhost} " +
                        $"attackerMain={attackerParty.MobileParty.IsMainParty} " +
                        $"defenderMain={defenderParty.MobileParty.IsMainParty} " +
                        "reason=mirrored-ai-encounter");
                }
                // On the client, any encounter between two non-main, non-ghost parties is skipped,
                // including contacts the normal game would have resolved.
                return false;
            }

            // Ghost-target encounters: handle each role combo separately.
            bool mainIsDefender = defenderIsGhost
                && !attackerIsGhost
                && CoopSession.IsHost
                && !attackerParty.MobileParty.IsMainParty;
            // Ghost attacks a host AI party that is not the main party.
            bool mainIsAttacker = attackerIsGhost
                && !defenderIsGhost
                && CoopSession.IsHost
                && !defenderParty.MobileParty.IsMainParty;

            // Both branches fall through. Because a ghost is involved, the encounter is still
            // skipped at the end unless a later ghost handler returns earlier.
            if (mainIsDefender)
            {
                // Host AI party attacks a ghost: ask the ghost's owner to
                // handle the encounter unless the ghost is protected or in
                // peace grace.
                if (
                    BattleSyncBehavior.IsGhostProtectedFromEncounter(
                        defenderParty.MobileParty.StringId
                    )
                )
                {
                    // Protected ghost: the cooldown is put on the AI attacker with the ghost as
                    // target, and no request is sent.
                    BattleSyncBehavior.ApplyBlockedEncounterCooldown(
                        attackerParty.MobileParty,
                        defenderParty.MobileParty,
                        "StartPartyEncounter",
                        "ghost-protected"
                    );
                }
                else if (
                    !BattleSyncBehavior.IsGhostInPeaceGrace(
                        defenderParty.MobileParty.StringId
                    )
                )
                    behavior?.SendEncounterRequest(
                        attackerParty.MobileParty.StringId,
                        EncounterKind.Normal,
                        ""
                    );
            }
            else if (
                mainIsAttacker
                && CoopSession.IsHost
                && !defenderParty.MobileParty.IsMainParty
            )
            {
                // Ghost attacks a host AI party: apply the blocked-encounter
                // cooldown when the ghost is protected.
                if (
                    BattleSyncBehavior.IsGhostProtectedFromEncounter(
                        attackerParty.MobileParty.StringId
                    )
                )
                {
                    // Here the cooldown is put on the AI defender with the ghost as target. An
                    // unprotected ghost attacker gets no request and no cooldown.
                    BattleSyncBehavior.ApplyBlockedEncounterCooldown(
                        defenderParty.MobileParty,
                        attackerParty.MobileParty,
                        "StartPartyEncounter",
                        "ghost-protected"
                    );
                }
            }

            // Merge routing applies only to non-ghost contacts in an active session. Contacts
            // without the main party leave other null and pass straight through.
            if (behavior != null && !attackerIsGhost && !defenderIsGhost && CoopSession.IsActive)
            {
                MobileParty other = null;
                if (attackerParty.MobileParty.IsMainParty)
                    other = defenderParty.MobileParty;
                else if (defenderParty.MobileParty.IsMainParty)
                    other = attackerParty.MobileParty;

                // Role tag used only in the merge log lines.
                string debugRole = CoopSession.IsHost ? "HOST" : "CLIENT";

                if (other != null)
                {
                    uint postedBattleId;
                    string postedOtherPartyId;
                    bool suppressPostedEncounter;
                    // The adoption check either allows the original for a tracked battle, or sets
                    // suppressPostedEncounter to skip it. If it does neither, routing continues.
                    if (behavior.TryConsumeTrackedBattleAdoptionEncounter(attackerParty.MobileParty, defenderParty.MobileParty, out postedBattleId, out postedOtherPartyId, out suppressPostedEncounter))
                    {
                        DiagnosticLog.Important($"[BATTLE ADOPT] AllowTrackedBattleAdoptionSetup battleId={postedBattleId} other={postedOtherPartyId}");
                        return true;
                    }
                    if (suppressPostedEncounter)
                        return false;

                    bool localEncounterAfterHeld;
                    // When a held pre-battle encounter is handled, its own verdict decides whether
                    // the local original runs.
                    if (behavior.TryHandleRemoteHeldPreBattleEncounter(attackerParty.MobileParty, defenderParty.MobileParty, out localEncounterAfterHeld))
                    {
                        DiagnosticLog.Info(
                            "[" + debugRole + " MERGE] Pre-battle held encounter handled " +
                            $"other={other.StringId} allowLocal={localEncounterAfterHeld}");
                        return localEncounterAfterHeld;
                    }

                    // other is non-null only when one side is the main party, so
                    // involvesLocalMainParty is true on this path.
                    if (CoopSession.IsClient)
                    {
                        bool involvesLocalMainParty = attackerParty.MobileParty.IsMainParty || defenderParty.MobileParty.IsMainParty;
                        // A manifest-owned battle is taken over before the game's own encounter
                        // dialogue can open.
                        if (involvesLocalMainParty && BattleTakeoverManager.Instance?.TryInitiateFromManifest(other) == true)
                        {
                            DiagnosticLog.Info("[CLIENT TAKEOVER] Manifest-owned battle intercepted before vanilla dialogue other=" + other.StringId);
                            return false;
                        }

                        // Host-owned AI event evidence, on contact with the client main party, is
                        // also intercepted before the dialogue.
                        if (involvesLocalMainParty && behavior.TryHandleClientHostAiEventEvidenceContact(other))
                        {
                            DiagnosticLog.Info("[CLIENT AI EVENT EVIDENCE] Host-owned event intercepted before vanilla dialogue other=" + other.StringId);
                            return false;
                        }
                    }

                    // A pending host takeover for this contact lets the original run, so the
                    // host's own encounter can start.
                    uint pendingTakeoverBattleId;
                    string pendingTakeoverEnemy;
                    if (
                        behavior.TryGetPendingHostTakeoverEncounter(
                            attackerParty.MobileParty,
                            defenderParty.MobileParty,
                            out pendingTakeoverBattleId,
                            out pendingTakeoverEnemy))
                    {
                        DiagnosticLog.Info(
                            "[HOST MERGE] AllowPendingTakeoverEncounter " +
                            $"battleId={pendingTakeoverBattleId} other={pendingTakeoverEnemy}");
                        return true;
                    }

                    // Materialized once, because the array is used several times: to pick the
                    // battle, to set tracked, and to log.
                    uint[] trackedBattleIds = BattleMembership.GetBattlesOf(other.StringId).ToArray();

                    // With no tracked battle, trackedBattleId is 0 and the three flags below stay
                    // false without being queried.
                    bool tracked = trackedBattleIds.Length > 0;
                    // Picks the battle by priority, with newer ids first. See
                    // SelectEncounterBattleId.
                    uint trackedBattleId = SelectEncounterBattleId(other.StringId, trackedBattleIds, behavior);
                    bool isRemote = tracked && behavior.IsRemoteAuthorityBattle(trackedBattleId);
                    bool isPlayerBattle = tracked
                        && behavior.IsPlayerInvolvedRemoteBattle(trackedBattleId);
                    // The client-takeover flag is computed only on the host, so it is always false
                    // on a client.
                    bool isClientTakeoverBattle = tracked
                        && CoopSession.IsHost
                        && behavior.IsClientTakeoverBattle(trackedBattleId);
                    // The behavior turns these facts into a MergeDecision. Only its Action() is
                    // acted on here; the rest goes into the logs.
                    MergeDecision decision = behavior.DecideTrackedEncounterMerge(
                        other,
                        trackedBattleId,
                        tracked,
                        isRemote,
                        isPlayerBattle,
                        isClientTakeoverBattle);

                    // The clan mode defaults to ScopeKind.Value0 when ClanModeSyncBehavior has no
                    // instance.
                    DiagnosticLog.Info(
                            $"[{debugRole} MERGE DETECT] StartPartyEncounter: other={other.StringId} tracked={tracked} " +
                            $"battleId={trackedBattleId} trackedIds={string.Join(",", trackedBattleIds)} " +
                            $"isRemoteAuth={isRemote} isPlayerBattle={isPlayerBattle} " +
                            $"isClientTakeover={isClientTakeoverBattle} clanMode={ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0} " +
                            MergeDecider.FormatDecision(
                                in decision));
                    behavior.LogHostSiegeEncounterDiagnostic(
                        "start-party-encounter",
                        attackerParty.MobileParty,
                        defenderParty.MobileParty,
                        other,
                        $"tracked={(tracked ? 1 : 0)} battleId={trackedBattleId} " +
                        "trackedIds=" + string.Join(",", trackedBattleIds) + " " +
                        $"remote={(isRemote ? 1 : 0)} playerBattle={(isPlayerBattle ? 1 : 0)} " +
                        $"clientTakeover={(isClientTakeoverBattle ? 1 : 0)} " +
                        MergeDecider.FormatDecision(
                            in decision));

                    // Actions not listed, and Value3 without the main party, leave the switch.
                    // With no ghost involved, the later ghost blocks are skipped and the method
                    // returns true.
                    switch (decision.Action())
                    {
                        case ItemKind.Value1:
                            DiagnosticLog.Info(
                                    $"[CLIENT MERGE] Case A triggered: sending BattleMergeRequest for battleId={trackedBattleId}");
                            // Value1 sends a merge request for the chosen battle and skips the
                            // local encounter.
                            behavior.SendBattleMergeRequest(trackedBattleId);
                            return false;
                        case ItemKind.Value2:
                            DiagnosticLog.Info(
                                    $"[HOST MERGE] Case B triggered: sending BattleTakeover for clientBattle={trackedBattleId} enemy={other.StringId}");
                            // Value2 asks the behavior for a takeover of the chosen battle against
                            // the non-main party and skips the local encounter.
                            behavior.SendBattleTakeover(trackedBattleId, other.StringId);
                            return false;
                        case ItemKind.Value3:
                            if (attackerParty.MobileParty.IsMainParty || defenderParty.MobileParty.IsMainParty)
                            {
                                DiagnosticLog.Info(
                                    $"[CLIENT TAKEOVER] Main party approached frozen remote battle party {other.StringId} battleId={trackedBattleId} — initiating takeover");
                                // The original runs only when the takeover did not suppress it.
                                bool suppressed = behavior.InitiateClientBattleTakeover(trackedBattleId, other);
                                return !suppressed;
                            }
                            break;
                    }
                }
            }

            // Merged-siege ghost clicks take precedence over the ghost shortcut and player
            // interaction below.
            if ((attackerIsGhost || defenderIsGhost) && CoopSession.IsActive)
            {
                if (SiegeSyncBehavior.Instance?.TryHandleMergedSiegeGhostClick(attackerParty.MobileParty, defenderParty.MobileParty) == true)
                    return false;
            }

            // Handle ghost-target shortcut: main party clicks ghost on tracked battle
            if (behavior != null && (attackerIsGhost || defenderIsGhost) && CoopSession.IsActive)
            {
                uint shortcutBattleId;
                string shortcutOtherPartyId;
                string shortcutNoRouteReason;
                // When resolved, the client asks to merge into the ghost's battle and the host
                // sends a takeover. In a session that is neither host nor client, the method falls
                // through to the later ghost checks.
                if (behavior.TryResolveGhostShortcutBattle(
                        attackerParty.MobileParty,
                        defenderParty.MobileParty,
                        out shortcutBattleId,
                        out shortcutOtherPartyId,
                        out shortcutNoRouteReason))
                {
                    if (CoopSession.IsClient)
                    {
                        DiagnosticLog.Info(
                                $"[CLIENT MERGE] Ghost shortcut triggered: battleId={shortcutBattleId} " +
                                "ghost=" + (attackerIsGhost ? attackerParty.MobileParty.StringId : defenderParty.MobileParty.StringId));
                        behavior.SendBattleMergeRequest(shortcutBattleId);
                        return false;
                    }
                    else if (CoopSession.IsHost)
                    {
                        DiagnosticLog.Info(
                                $"[HOST MERGE] Ghost shortcut triggered: clientBattle={shortcutBattleId} " +
                                "enemy=" + shortcutOtherPartyId + " ghost=" +
                                (attackerIsGhost
                                    ? attackerParty.MobileParty.StringId
                                    : defenderParty.MobileParty.StringId));
                        behavior.SendBattleTakeover(shortcutBattleId, shortcutOtherPartyId);
                        return false;
                    }
                }
                else if (
                    attackerParty.MobileParty.IsMainParty
                    || defenderParty.MobileParty.IsMainParty)
                {
                    // The no-route reason is logged only when the main party is involved. A
                    // ghost-vs-AI contact that cannot be resolved stays silent.
                    DiagnosticLog.Info(
                        "[" + (CoopSession.IsHost ? "HOST" : "CLIENT") + " MERGE] Ghost shortcut ignored: attacker=" + attackerParty.MobileParty.StringId +
                        " defender=" + defenderParty.MobileParty.StringId +
                        " reason=" + shortcutNoRouteReason);
                }
            }

            if ((attackerIsGhost || defenderIsGhost) && CoopSession.IsActive)
            {
                if (attackerParty.MobileParty.IsMainParty || defenderParty.MobileParty.IsMainParty)
                {
                    // Kept when PlayerInteractionBehavior has no instance, because the
                    // null-conditional call never runs and so never assigns the out value.
                    string interactionSuppressReason = "player interaction behavior is not registered";
                    // A successful interaction replaces the encounter. Otherwise the reason
                    // decides below whether the failure is worth logging.
                    if (PlayerInteractionBehavior.Instance?.TryStartFromGhostEncounter(attackerParty.MobileParty, defenderParty.MobileParty, out interactionSuppressReason) == true)
                    {
                        DiagnosticLog.Info(
                            "[" + (CoopSession.IsHost ? "HOST" : "CLIENT") + " PLAYER INTERACTION] Opened player interaction from ghost encounter attacker=" +
                            attackerParty.MobileParty.StringId +
                            " defender=" + defenderParty.MobileParty.StringId);
                        return false;
                    }

                    // The two expected retry reasons are not logged, since they would repeat on
                    // every contact.
                    if (!IsQuietPlayerInteractionSuppressionReason(interactionSuppressReason))
                    {
                        DiagnosticLog.Info(
                            "[" + (CoopSession.IsHost ? "HOST" : "CLIENT") + " PLAYER INTERACTION] Ghost encounter kept suppressed; interaction unavailable reason=" +
                            interactionSuppressReason +
                            " attacker=" + attackerParty.MobileParty.StringId +
                            " defender=" + defenderParty.MobileParty.StringId);
                    }
                }
            }

            // Suppress encounters with ghosts
            if (attackerIsGhost || defenderIsGhost)
                return false;

            // Reached only when no guard fired and no ghost is involved, so the game's own
            // encounter starts.
            return true;
        }

        /// <summary>
        /// The chosen cooldown party gets the cooldown with the opposite side as target. Example:
        /// main attacker versus an untracked bandit puts the cooldown on the bandit with the main
        /// party as target. When neither side qualifies, nothing is applied.
        /// </summary>
        internal static void ApplyBlockedEncounterCooldownForSuppressedEncounter(
            MobileParty attacker,
            MobileParty defender,
            string source,
            string reason)
        {
            MobileParty cooldownParty = SelectBlockedEncounterCooldownParty(attacker, defender);
            if (cooldownParty == null)
                return;

            MobileParty target = cooldownParty == attacker ? defender : attacker;
            BattleSyncBehavior.ApplyBlockedEncounterCooldown(cooldownParty, target, source, reason);
        }

        /// <summary>
        /// Protection is checked before candidacy. Example: main party versus an active, untracked,
        /// unfrozen AI party picks the AI party. Two plain AI parties are both candidates but
        /// neither is protected, so the last two rules do not match and null is returned.
        /// </summary>
        private static MobileParty SelectBlockedEncounterCooldownParty(
            MobileParty attacker,
            MobileParty defender)
        {
            bool attackerProtected = IsBlockedEncounterProtectedTarget(attacker);
            bool defenderProtected = IsBlockedEncounterProtectedTarget(defender);
            bool attackerCandidate = IsBlockedEncounterCooldownCandidate(attacker);
            bool defenderCandidate = IsBlockedEncounterCooldownCandidate(defender);
            if (attackerProtected && defenderCandidate)
                return defender;
            if (defenderProtected && attackerCandidate)
                return attacker;
            if (attackerCandidate && !defenderCandidate)
                return attacker;
            if (defenderCandidate && !attackerCandidate)
                return defender;
            return null;
        }

        /// <summary>
        /// Null is not protected. Main, ghost, excluded, tracked and host-mission-frozen parties
        /// are.
        /// </summary>
        private static bool IsBlockedEncounterProtectedTarget(MobileParty party)
        {
            if (party == null)
                return false;

            if (party == MobileParty.MainParty || party.IsMainParty)
                return true;

            if (!string.IsNullOrEmpty(party.StringId)
                && CoopSession.GhostPartyIds.Contains(party.StringId))
                return true;

            if (!string.IsNullOrEmpty(party.StringId)
                && (BattleMembership.IsExcluded(party.StringId)
                    || BattleMembership.IsTrackedParty(party.StringId)))
                return true;

            return BattleSyncBehavior.IsHostMissionFrozenParty(party);
        }

        /// <summary>
        /// Nearly the reverse of protection, but it also requires an active party with a non-empty
        /// id. A party with an empty id is neither protected nor a candidate.
        /// </summary>
        private static bool IsBlockedEncounterCooldownCandidate(MobileParty party)
        {
            if (party == null || !party.IsActive)
                return false;

            if (party == MobileParty.MainParty || party.IsMainParty)
                return false;

            if (string.IsNullOrEmpty(party.StringId))
                return false;

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;

            if (BattleMembership.IsExcluded(party.StringId)
                || BattleMembership.IsTrackedParty(party.StringId))
                return false;

            return !BattleSyncBehavior.IsHostMissionFrozenParty(party);
        }

        /// <summary>
        /// Writes the message only when the key has not been logged within the last five seconds.
        /// </summary>
        private static void LogClientBanditEncounter(string key, string message)
        {
            if (ClientBanditEncounterLogThrottle.TryAcquire(
                    key,
                    DateTime.UtcNow,
                    ClientBanditEncounterLogInterval))
            {
                DiagnosticLog.Info(message);
            }
        }

        /// <summary>
        /// The event key is party id|reason. The call is wrapped in TelemetryLog.SafeInvoke, and a
        /// fixed Client role and suppressed decision are recorded with the ids.
        /// </summary>
        private static void LogClientBanditEncounterGuardDecision(
            MobileParty party,
            string reason,
            MobileParty attacker,
            MobileParty defender)
        {
            TelemetryLog.SafeInvoke(() =>
                TelemetryLog.LogOnceEventToChannel(
                    SlotKind.Value1,
                    "ClientBanditEncounterGuardDecision",
                    party.StringId + "|" + reason,
                    new KeyValuePair<string, object>[]
                    {
                        TelemetryLog.CreateField("role", "Client"),
                        TelemetryLog.CreateField("decision", "suppressed"),
                        TelemetryLog.CreateField("reason", reason),
                        TelemetryLog.CreateField("partyId", party.StringId),
                        TelemetryLog.CreateField("attackerId", attacker.StringId),
                        TelemetryLog.CreateField("defenderId", defender.StringId)
                    }));
        }

        /// <summary>
        /// Priority: a remote-authority, player-involved battle (client only); then any
        /// remote-authority battle (client only); then a player-involved one; then a
        /// client-takeover battle (host only); then simply the newest. FirstOrDefault treats 0 as
        /// "no match", so id 0 can win only in the last step.
        /// </summary>
        private static uint SelectEncounterBattleId(
            string partyId,
            uint[] trackedBattleIds,
            BattleSyncBehavior syncBehavior)
        {
            if (trackedBattleIds == null || trackedBattleIds.Length == 0)
                return 0u;

            // Sorted from highest id down. The ordered query is deferred, so each FirstOrDefault
            // below sorts it again.
            IEnumerable<uint> newestFirst = trackedBattleIds.OrderByDescending(id => id);

            // Example on a client with ids [3, 9, 5], where 9 is remote-authority only and 5 is
            // remote-authority and player-involved: the order is 9, 5, 3, and this pass returns 5.
            uint battleId = newestFirst.FirstOrDefault(id =>
                CoopSession.IsClient
                && syncBehavior.IsRemoteAuthorityBattle(id)
                && syncBehavior.IsPlayerInvolvedRemoteBattle(id));
            if (battleId != 0u)
                return battleId;

            battleId = newestFirst.FirstOrDefault(id =>
                CoopSession.IsClient
                && syncBehavior.IsRemoteAuthorityBattle(id));
            if (battleId != 0u)
                return battleId;

            battleId = newestFirst.FirstOrDefault(id =>
                syncBehavior.IsPlayerInvolvedRemoteBattle(id));
            if (battleId != 0u)
                return battleId;

            battleId = newestFirst.FirstOrDefault(id =>
                CoopSession.IsHost
                && syncBehavior.IsClientTakeoverBattle(id));
            if (battleId != 0u)
                return battleId;

            // Not empty at this point, because empty or null input returned 0 above.
            return newestFirst.First();
        }

        /// <summary>
        /// Exact ordinal matches against the two retry reasons that the ghost interaction path does
        /// not log.
        /// </summary>
        private static bool IsQuietPlayerInteractionSuppressionReason(string reason)
        {
            return string.Equals(
                       reason,
                       "player interaction already handled for this encounter; move away and re-encounter to retry",
                       StringComparison.Ordinal)
                   || string.Equals(
                       reason,
                       "player interaction requires a fresh click on the remote player",
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Active only in test mode, outside the listed explicit encounter suites. The main party
        /// or a ghost must be in the contact, and the other side must not be a ghost. Plain
        /// AI-vs-AI contacts are never suppressed here.
        /// </summary>
        internal static bool ShouldSuppressUnplannedE2EEncounter(
            MobileParty attacker,
            MobileParty defender,
            string source)
        {
            if (!CoopSession.IsTestMode
                || IsExplicitEncounterTestSuite())
            {
                return false;
            }

            if (attacker == null
                || defender == null
                || !attacker.IsActive
                || !defender.IsActive)
            {
                return false;
            }

            // The main party is checked before ghosts. In a main-vs-ghost contact, other is the
            // ghost, and the check below then returns false.
            MobileParty other = null;
            if (attacker == MobileParty.MainParty || attacker.IsMainParty)
            {
                other = defender;
            }
            else if (defender == MobileParty.MainParty || defender.IsMainParty)
            {
                other = attacker;
            }
            else if (CoopSession.GhostPartyIds.Contains(attacker.StringId))
            {
                other = defender;
            }
            else if (CoopSession.GhostPartyIds.Contains(defender.StringId))
            {
                other = attacker;
            }

            if (other == null
                || CoopSession.GhostPartyIds.Contains(other.StringId))
            {
                return false;
            }

            try
            {
                // The passed value is kept as it stands. Failures are logged at Important level
                // and do not stop the suppression.
                other.Ai?.SetDoNotAttackMainParty(1);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Important(
                    "[FREEZE WARN] operation=e2e-unplanned-encounter:suppress-main-party-attack"
                    + " party=" + other.StringId
                    + " ex=" + ex.GetType().Name
                    + ": " + ex.Message);
            }

            // The compound assignment yields the updated total, so the log shows the count
            // including this call.
            int suppressionCount =
                _e2eUnplannedEncounterSuppressions += 1;
            string throttleKey =
                source + "|" + attacker.StringId + "|" + defender.StringId;
            if (E2EUnplannedEncounterThrottle.TryAcquire(
                    throttleKey,
                    DateTime.UtcNow,
                    E2EUnplannedEncounterLogInterval))
            {
                DiagnosticLog.Info(
                    "[E2E ENCOUNTER] SuppressUnplanned" +
                    " source=" + source +
                    " suite=" + (CoopSession.TestSuiteName ?? "default") +
                    " attacker=" + attacker.StringId +
                    " defender=" + defender.StringId +
                    " other=" + other.StringId +
                    " " +
                    $"otherBandit={other.IsBandit} count={suppressionCount}");
            }

            // Returns true whether or not the log was throttled.
            return true;
        }

        private static bool IsExplicitEncounterTestSuite()
        {
            // A null suite name becomes an empty string, which matches no entry. Comparison
            // ignores case.
            string suite = CoopSession.TestSuiteName ?? "";
            return
                string.Equals(
                    suite,
                    "sim-battle-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "sim-battle-shared-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "army-together-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-client-stale-encounter-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-h0c0-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-h2c0-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-h0c2-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-h2c2-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-h2c2-troops-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-ai-army-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-1k-field-battle-spectator-takeover-soak",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-ts25-save-roster-field-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-2k-field-battle-reinforcement-spectator-soak",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-2k-field-battle-ai-army-reinforcement-spectator-soak",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-host-cheat-kill-field-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-host-cheat-kill-siege-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-siege-reinforcement-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-1k-field-battle-natural-lod-soak",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "spnative-live-captured-client-roster-observation-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "party-battle-client-join-state-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "party-battle-client-join-reverse-contact-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "party-battle-client-join-lord-bandit-reverse-contact-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "party-battle-client-join-full-gameplay-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "party-battle-client-join-ai-army-full-gameplay-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "party-battle-client-join-result-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-state-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-state-shared-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-defense-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-defense-shared-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-sallyout-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-sallyout-shared-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-takeover-smoke",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    suite,
                    "siege-takeover-shared-smoke",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the main party targets this party, or when its default or short-term behavior
        /// is EngageParty. The behavior check does not look at which party is being engaged.
        /// </summary>
        private static bool IsClientMainPartyIntentionalReengage(MobileParty other)
        {
            MobileParty main = MobileParty.MainParty;
            if (main == null || other == null)
                return false;

            if (main.TargetParty == other)
                return true;

            return main.DefaultBehavior == AiBehavior.EngageParty
                || main.ShortTermBehavior == AiBehavior.EngageParty;
        }

        /// <summary>
        /// Uses only IsMainParty. The attacker is checked first, and null is returned when neither
        /// side is the main party.
        /// </summary>
        private static MobileParty GetMainPartyEncounterOther(
            MobileParty attacker,
            MobileParty defender)
        {
            if (attacker.IsMainParty)
                return defender;
            if (defender.IsMainParty)
                return attacker;
            return null;
        }

        /// <summary>
        /// Only active lord parties without a leader are checked. With a null member roster, the
        /// member count is treated as 0.
        /// </summary>
        private static bool IsInvalidLordPartyEncounterShell(MobileParty party)
        {
            if (party == null || !party.IsActive || !party.IsLordParty)
                return false;
            if (party.LeaderHero != null)
                return false;

            TroopRoster members = party.MemberRoster;
            int memberCount = members == null ? 0 : members.TotalManCount;
            int prisonerCount = party.PrisonRoster?.TotalManCount ?? 0;
            return memberCount <= 0 && prisonerCount <= 0;
        }

        /// <summary>
        /// reason stays empty unless the checker's verdict has FromFacts set. Note that
        /// partyIsTracked only means the id is non-empty; it does not check tracking.
        /// </summary>
        private static bool TryGetInvalidClientBanditEncounterReason(MobileParty party, out string reason)
        {
            reason = "";
            if (party == null)
                return false;

            string partyId = party.StringId ?? "";
            bool partyIsTracked = !string.IsNullOrEmpty(partyId);
            bool partyIsGhost = partyIsTracked &&
                                CoopSession.GhostPartyIds.Contains(partyId);
            // Any one of these counts: an unfinalized map event, a map event side, battle
            // tracking, or the sync behavior keeping remote-authority tracking.
            bool hasTrackedBattle =
                (party.MapEvent != null && !party.MapEvent.IsFinalized) ||
                party.Party?.MapEventSide != null ||
                (partyIsTracked && BattleMembership.IsTrackedParty(
                    partyId)) ||
                (partyIsTracked &&
                 BattleSyncBehavior.Instance != null &&
                 BattleSyncBehavior.Instance
                     .ShouldPreserveClientRemoteAuthorityBattleTracking(
                         partyId,
                         out _,
                         out _));
            // Missing rosters and party bases give 0 counts and false flags, so the checker never
            // sees nulls.
            PartyFacts context =
                new PartyFacts
                {
                    IsClient = CoopSession.IsClient,
                    IsBanditLike = IsDisposableBanditLikeForEncounterGuard(
                        party),
                    IsMainParty = party == MobileParty.MainParty || party.IsMainParty,
                    IsGhostOrCoop = partyIsGhost,
                    IsAuthoritative = hasTrackedBattle,
                    IsStale = partyIsTracked &&
                        BattleMembership.IsExcluded(partyId),
                    IsMobileActive = party.IsActive,
                    HasPartyBase = party.Party != null,
                    IsPartyBaseActive = party.Party?.IsActive == true,
                    HasMemberRoster = party.MemberRoster != null,
                    MemberCount = party.MemberRoster?.TotalManCount ?? 0,
                    HealthyMemberCount = party.Party?.NumberOfHealthyMembers ?? 0
                };
            Verdict decision =
                EligibilityChecker.Evaluate(in context);
            if (!decision.FromFacts)
                return false;

            reason = decision.Reason;
            return true;
        }

        /// <summary>
        /// Bandit flags and a BanditPartyComponent count directly. Example: clan "Deserters" with
        /// id "Deserter_12" also counts, because both tests ignore case; clan "deserters" with id
        /// "party_12" does not.
        /// </summary>
        private static bool IsDisposableBanditLikeForEncounterGuard(MobileParty party)
        {
            if (party == null)
                return false;

            if (party.IsBandit || party.IsBanditBossParty)
                return true;

            if (party.PartyComponent is BanditPartyComponent)
                return true;

            string partyId = party.StringId ?? "";
            return string.Equals(party.ActualClan?.StringId, "deserters", StringComparison.OrdinalIgnoreCase)
                && partyId.IndexOf("deserter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses -1 for missing rosters or party base, so they can be told apart from an empty
        /// roster (0).
        /// </summary>
        private static string DescribeEncounterPartyState(MobileParty party)
        {
            string partyId = party.StringId ?? "none";
            return "id=" + partyId + " " +
                   $"mobileActive={(party.IsActive ? 1 : 0)} partyActive={(party.Party?.IsActive == true ? 1 : 0)} " +
                   $"members={party.MemberRoster?.TotalManCount ?? -1} healthy={party.Party?.NumberOfHealthyMembers ?? -1} " +
                   $"prisoners={party.PrisonRoster?.TotalManCount ?? -1} " +
                   "mapEvent=" + (party.MapEvent?.StringId ?? "none") + " " +
                   $"tracked={(BattleMembership.IsTrackedParty(partyId) ? 1 : 0)} frozen={(BattleMembership.IsExcluded(partyId) ? 1 : 0)}";
        }

        /// <summary>
        /// PresenceGate combines these facts; any false gate result lets the encounter continue.
        /// When it suppresses, the party matching the current encounter gets a reentry grace, and
        /// any other party gets a host-busy-player cooldown.
        /// </summary>
        private static bool TrySuppressHostReentrantEncounter(
            MobileParty attacker,
            MobileParty defender,
            MobileParty other)
        {
            if (other == null)
                return false;

            // Computed once, then used both as a gate input and to choose between grace and
            // cooldown.
            bool matchesCurrentEncounteredParty = IsCurrentEncounteredParty(other);
            if (!PresenceGate.Evaluate(
                    CoopSession.IsHost,
                    CoopSession.IsActive,
                    PlayerEncounter.Current != null,
                    MobileParty.MainParty?.MapEvent != null,
                    IsMainPartyContact(attacker, defender),
                    other.IsActive,
                    IsHostileToMainParty(other),
                    CoopSession.GhostPartyIds.Contains(other.StringId),
                    matchesCurrentEncounteredParty,
                    IsHostEncounterUiActive(),
                    BattleSyncBehavior.Instance?.IsInitiatingClientBattle == true))
            {
                return false;
            }

            if (matchesCurrentEncounteredParty)
                ApplyHostReentrantEncounterGrace(other);
            else
                ApplyBlockedEncounterCooldownForSuppressedEncounter(attacker, defender, "StartPartyEncounter", "host-busy-player");
            LogHostEncounterGuardSuppression(
                attacker,
                defender,
                other,
                matchesCurrentEncounteredParty);
            return true;
        }

        /// <summary>
        /// Throttled for ten seconds per key. The body only collects state for the log.
        /// </summary>
        private static void LogHostEncounterGuardSuppression(
            MobileParty attacker,
            MobileParty defender,
            MobileParty other,
            bool matchesCurrentEncounteredParty)
        {
            string throttleKey =
                "host-reentrant|" + attacker.StringId + "|" + defender.StringId +
                "|" + other.StringId + "|" +
                (PlayerEncounter.EncounteredMobileParty?.StringId ?? "none") + "|" +
                matchesCurrentEncounteredParty;
            if (!HostEncounterGuardLogThrottle.TryAcquire(
                    throttleKey,
                    DateTime.UtcNow,
                    HostEncounterGuardLogInterval))
            {
                return;
            }

            bool attackerIsMain = attacker == MobileParty.MainParty || attacker.IsMainParty;
            bool defenderIsMain = defender == MobileParty.MainParty || defender.IsMainParty;
            MobileParty main = MobileParty.MainParty;
            DiagnosticLog.Info(
                "[HOST ENCOUNTER GUARD] Suppressed reentrant StartPartyEncounter" +
                " attacker=" + attacker.StringId +
                " defender=" + defender.StringId +
                " other=" + other.StringId +
                " mainRole=" +
                (attackerIsMain ? "attacker" : (defenderIsMain ? "defender" : "none")) +
                " currentEncountered=" +
                (PlayerEncounter.EncounteredMobileParty?.StringId ?? "none") +
                " " +
                $"matchesCurrent={matchesCurrentEncounteredParty} " +
                "playerSide=" +
                (PlayerEncounter.Current?.PlayerSide.ToString() ?? "none") +
                " menu=" +
                (Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none") +
                " conversation=" +
                (Campaign.Current?.CurrentConversationContext.ToString() ?? "none") +
                " activeState=" +
                (GameStateManager.Current?.ActiveState?.GetType().Name ?? "null") +
                " disabled=" +
                (GameStateManager.Current?.ActiveStateDisabledByUser.ToString() ?? "null") +
                " mapConversation=" +
                ((GameStateManager.Current?.ActiveState as MapState)?.MapConversationActive
                    .ToString() ?? "null") +
                " mainMapEvent=" +
                (main?.MapEvent?.StringId ?? "none") +
                " mainSide=" +
                (main?.Party?.MapEventSide?.MissionSide.ToString() ?? "none") +
                " otherMapEvent=" +
                (other.MapEvent?.StringId ?? "none") +
                " otherSide=" +
                (other.Party?.MapEventSide?.MissionSide.ToString() ?? "none") + " " +
                $"otherDefault={other.DefaultBehavior} otherShort={other.ShortTermBehavior} " +
                "otherTarget=" +
                (other.TargetParty?.StringId ?? "none") +
                " otherShortTarget=" +
                (other.ShortTermTargetParty?.StringId ?? "none") +
                " otherCooldown=" +
                BattleSyncBehavior.DescribeBlockedEncounterCooldownForParty(other) +
                " attackerCooldown=" +
                BattleSyncBehavior.DescribeBlockedEncounterCooldownForParty(attacker) + " " +
                $"otherBandit={other.IsBandit} otherState={DescribeEncounterPartyState(other)}");
        }

        /// <summary>
        /// Checks both reference equality with MainParty and the IsMainParty flag.
        /// </summary>
        private static bool IsMainPartyContact(
            MobileParty attacker,
            MobileParty defender)
        {
            return attacker == MobileParty.MainParty ||
                   defender == MobileParty.MainParty ||
                   attacker.IsMainParty ||
                   defender.IsMainParty;
        }

        /// <summary>
        /// Matches on either the encountered mobile party or the encountered party base.
        /// </summary>
        private static bool IsCurrentEncounteredParty(MobileParty other)
        {
            return PlayerEncounter.EncounteredMobileParty == other ||
                   PlayerEncounter.EncounteredParty == other.Party;
        }

        /// <summary>
        /// Counts as active when an encounter menu or conversation is showing, or when the active
        /// state is user-disabled while a menu context exists. An empty menu id fails the prefix
        /// test.
        /// </summary>
        private static bool IsHostEncounterUiActive()
        {
            var campaign = Campaign.Current;
            string menuId =
                campaign?.CurrentMenuContext?.GameMenu?.StringId ?? "";
            if (menuId.StartsWith("encounter", StringComparison.Ordinal)
                || string.Equals(
                    menuId,
                    "join_encounter",
                    StringComparison.Ordinal)
                || string.Equals(
                    menuId,
                    "army_encounter",
                    StringComparison.Ordinal))
            {
                return true;
            }

            if (campaign != null
                && campaign.CurrentConversationContext
                    != ConversationContext.Default)
            {
                return true;
            }

            if ((GameStateManager.Current?.ActiveState as MapState)
                    ?.MapConversationActive == true)
            {
                return true;
            }

            return GameStateManager.Current?.ActiveStateDisabledByUser == true &&
                   campaign?.CurrentMenuContext != null;
        }

        /// <summary>
        /// Bandits always count as hostile. Otherwise, a missing faction on either side returns
        /// false before the war check.
        /// </summary>
        private static bool IsHostileToMainParty(MobileParty other)
        {
            if (other.IsBandit)
                return true;

            MobileParty main = MobileParty.MainParty;
            if (main?.MapFaction == null || other.MapFaction == null)
                return false;

            return FactionManager.IsAtWarAgainstFaction(
                main.MapFaction,
                other.MapFaction);
        }

        /// <summary>
        /// Two separate try blocks, so a failure in the first does not skip the one-hour ignore
        /// window set by the second.
        /// </summary>
        private static void ApplyHostReentrantEncounterGrace(MobileParty other)
        {
            try
            {
                other.Ai?.SetDoNotAttackMainParty(2);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info(
                    "[FREEZE WARN] operation=host-reentrant-encounter:set-do-not-attack-main-party" +
                    " party=" + other.StringId + " ex=" + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                other.IgnoreByOtherPartiesTill(
                    CampaignTime.HoursFromNow(1f));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info(
                    "[FREEZE WARN] operation=host-reentrant-encounter:ignore-by-other-parties" +
                    " party=" + other.StringId + " ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Only during an active host mission freeze. Then any contact involving the main party or
        /// a frozen party is suppressed.
        /// </summary>
        private static bool ShouldSuppressHostMissionEncounter(
            MobileParty attacker,
            MobileParty defender)
        {
            if (!BattleSyncBehavior.IsHostMissionFreezeActive())
                return false;

            return attacker == MobileParty.MainParty ||
                   defender == MobileParty.MainParty ||
                   BattleSyncBehavior.IsHostMissionFrozenParty(attacker) ||
                   BattleSyncBehavior.IsHostMissionFrozenParty(defender);
        }

        /// <summary>
        /// Throttled for five seconds per source|attacker|defender. Null parties are logged as
        /// "none".
        /// </summary>
        private static void LogSuppressedHostMissionEncounter(
            string source,
            MobileParty attacker,
            MobileParty defender)
        {
            string attackerId = attacker?.StringId ?? "none";
            string defenderId = defender?.StringId ?? "none";
            string throttleKey = source + "|" + attackerId + "|" + defenderId;
            if (!HostMissionEncounterThrottle.TryAcquire(
                    throttleKey,
                    DateTime.UtcNow,
                    HostMissionEncounterLogInterval))
            {
                return;
            }

            DiagnosticLog.Info(
                "[HOST MISSION FREEZE] Suppress" + source +
                " attacker=" + attackerId +
                " defender=" + defenderId +
                " missionKind=" + BattleSyncBehavior.GetHostMissionFreezeKind() +
                " activeState=" + (GameStateManager.Current?.ActiveState?.GetType().Name ?? "null") +
                " playerMapEvent=" + BattleSyncBehavior.GetHostMissionFreezeMapEventId() +
                $" frozenCount={BattleSyncBehavior.GetHostMissionFrozenPartyCount()}");
        }
    }
}
