/*
 * Keeps co-op campaign state consistent on host and client. Campaign event handlers repair
 * known-bad state on load and before save, strip ghost parties before saving, and remove broken
 * inactive bandit parties on the host. Host-side helpers fan full-sync requests out to the other
 * sync behaviors, and after a save transfer the remote projection and the outgoing bootstrap flags
 * are reset. Client-side helpers keep time running and pull the campaign clock to the host's hour.
 * Broken bandits are found both by a map scan and by components reported through
 * TrackMalformedBanditComponent, and both sources feed one removal pass that calls private engine
 * members through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Patches;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.AgentOrigins;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.SandBox.GameComponents.Map;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Syncs campaign state over coop network.
    /// Host/Player side: sends state every 100ms.
    /// Client side: ghost party mirrors remote player's party position.
    /// </summary>
    public partial class CoopCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set by the constructor, so the most recently constructed behavior is the one published.
        /// </summary>
        public static CoopCampaignBehavior Instance { get; private set; }

        private float _sendTimer = 0f;
        /// <summary>
        /// Seconds between sends; 0.1 gives about ten sends per second.
        /// </summary>
        private const float SendInterval = 0.1f;
        /// <summary>
        /// Owns the remote player's ghost hero and party. Every remote-projection call in this
        /// class delegates to it, and after save cleanup it is reset rather than replaced, since
        /// the field is readonly.
        /// </summary>
        private readonly GhostPartyController _ghostController = new GhostPartyController();
        private float _ghostCompositionTimer = 0f;
        private float _ghostCompositionChangeTimer = 0f;
        private bool _ghostCompositionFirstSent = false;
        /// <summary>
        /// Cleared together with the composition timers and first-send flag in
        /// ResetOutgoingPeerBootstrapState.
        /// </summary>
        private string _lastGhostCompositionSignature = "";
        // Initial composition warmup only.
        private const float GhostCompositionInitialDelay = 2.0f;
        // Routine composition is whole-fleet state and must stay rare.
        private const float GhostCompositionInterval = 10.0f;
        /// <summary>
        /// Much shorter than the 10 s routine interval, and it runs on its own timer,
        /// _ghostCompositionChangeTimer.
        /// </summary>
        private const float GhostCompositionChangeInterval = 0.75f;
        private string _lastLoggedActiveSiegeSettlementId = "";
        private string _lastLoggedActiveRaidSettlementId = "";

        // Hero stats sync (health/wounded state) — slow rate, no change detection needed
        private float _heroStatsTimer = 0f;
        private bool _heroStatsFirstSent = false;
        /// <summary>
        /// Stats go out on a fixed 5 s period. The timer and first-send flag are both cleared by
        /// the bootstrap reset.
        /// </summary>
        private const float HeroStatsInterval = 5.0f;

        /// <summary>
        /// Set back to 0 in ResetRemoteProjectionAfterSaveTransferCleanup along with the rest of
        /// the remote projection state.
        /// </summary>
        private uint _lastAppliedSequence = 0;
        private bool _spawned;
        private int _aHotkeyLordIndex;
        private bool _saveCleanupDone = false;
        private bool _malformedBanditCleanupDone = false;
        private bool _heroDataSent = false;
        private bool _autoWaitActive = false;
        private string _mercenaryHotkeyClanStringId = "";
        /// <summary>
        /// Cleared in OnBeforeSave only when the ghost cleanup removed at least one party and as
        /// many leaders as parties.
        /// </summary>
        private string _savedGhostHeroStringId = "";
        private bool _ghostDespawnedForCaptivity = false;
        private bool _hostConversationHoldActive = false;
        // Equipment sync — send only when recipe code changes
        private string _lastBattleEquipmentCode = "";
        private string _lastCivilianEquipmentCode = "";
        private string _lastBannerCode = "";

        private DateTime _nextVerboseMainPartyIgnoreLogUtc = DateTime.MinValue;
        /// <summary>
        /// Ordinal comparison, so ids that differ only in case are kept as separate entries.
        /// </summary>
        private readonly Dictionary<string, DateTime> _residentSettlementInvariantLogUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private DateTime _nextResidentSettlementInvariantSummaryUtc = DateTime.MinValue;
        private int _lastResidentSettlementInvariantBadCount;
        private const double ResidentSettlementInvariantPartyLogSeconds = 5.0;
        private const double ResidentSettlementInvariantSummaryLogSeconds = 10.0;

        /// <summary>
        /// Publishes itself as Instance; a later construction replaces the earlier one.
        /// </summary>
        public CoopCampaignBehavior()
        {
            Instance = this;
        }

        /// <summary>
        /// Both properties read straight through the controller on each access; nothing is cached
        /// here.
        /// </summary>
        public Hero RemoteGhostHero => _ghostController.GhostHero;
        public MobileParty RemoteGhostParty => _ghostController.GhostParty;

        public void RefreshRemoteGhostClanAssignment(string source)
        {
            _ghostController.RefreshClanAssignment(source);
        }


        public bool ApplyRemoteRaidPresentationFallback(string settlementId, RaidParticipantRole participantRole, string source)
        {
            return _ghostController.ApplyReliableRaidVisualState(settlementId, participantRole, source);
        }

        public void ClearRemoteRaidPresentationFallback(string source)
        {
            _ghostController.ClearReliableRaidVisualState(source);
        }

        /// <summary>
        /// Non-serialized listeners are not written into the save, so they must be registered again
        /// each time the behavior is set up.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
            CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnSettlementEntered);
            CampaignEvents.OnSettlementLeftEvent.AddNonSerializedListener(this, OnSettlementLeft);
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, OnGameLoaded);
            CampaignEvents.OnBeforeSaveEvent.AddNonSerializedListener(this, OnBeforeSave);
        }

        /// <summary>
        /// General state repair runs first, then the host-only bandit removal, and only then is the
        /// save-transfer coordinator told the campaign has loaded.
        /// </summary>
        private void OnGameLoaded(CampaignGameStarter starter)
        {
            StateRepairer.RepairKnownBadState("game-loaded");
            if (CoopSession.IsHost)
            {
                RemoveMalformedThrowawayBanditParties("host-game-loaded");
            }
            SaveTransferCoordinator.OnCampaignLoaded();
        }
        /// <summary>
        /// Does nothing outside a co-op session. Example: a cleanup reporting 2 parties and 2
        /// leaders clears the saved ghost hero id and resets the controller; 2 parties and 1 leader
        /// keeps the id but still resets the controller; 0 parties changes neither.
        /// </summary>
        private void OnBeforeSave()
        {
            if (!CoopSession.IsHost && !CoopSession.IsClient) return;

            StateRepairer.RepairKnownBadState("before-save");

            if (CoopSession.IsHost)
            {
                RemoveMalformedThrowawayBanditParties("host-before-save");
            }

            // Ghost parties are stripped here, before the save is written, after the state repair
            // and bandit removal above.
            CleanupCounts cleanup = GhostPartyCleaner.StripGhostParties("campaign-before-save");

            if (cleanup.PartyCount > 0 && cleanup.PartyCount == cleanup.LeaderCount)
            {
                _savedGhostHeroStringId = "";
            }

            if (cleanup.PartyCount > 0)
            {
                _ghostController.ResetAfterExternalSaveCleanup("campaign-before-save", false);
            }
        }

        /// <summary>
        /// Works on a copied list of the clan's heroes, so the loops never iterate clan.Heroes
        /// while Clan assignments change. The first pass detaches and kills living, active heroes
        /// with no party that HeroPresencePolicy does not spare. The second pass only clears the
        /// clan of dead heroes with no party.
        /// </summary>
        private static void SweepOrphanGhostHeroes(Clan clan, string label)
        {
            if (clan == null) return;
            var heroes = clan.Heroes?.ToList() ?? new List<Hero>();
            var orphans = heroes.Where(h => h != null
                && !h.IsDead && !h.IsNotSpawned && h.IsActive && h.PartyBelongedTo == null
                && !HeroPresencePolicy.IsConfiguredCoopHuman(h)).ToList();
            if (orphans.Count > 0)
            {
                DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Sweep({label}) found {orphans.Count} active orphan(s)");
                foreach (var o in orphans)
                {
                    DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Killing active orphan id={o.StringId} name=\"{o.Name}\" clan={label}");
                    // Detach, kill and the final clan clear each sit in their own try, so a
                    // failure on one hero is logged and the loop goes on to the next.
                    DetachHeroFromClanBeforeCleanupKill(o, $"Sweep:{label}");
                    try { TaleWorlds.CampaignSystem.Actions.KillCharacterAction.ApplyByRemove(o, false, true); }
                    catch (Exception ex) { DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Kill failed: {ex.Message}"); }
                    try { if (o.Clan != null) o.Clan = null; }
                    catch (Exception ex) { DiagnosticLog.Write($"[HOST GHOST-CLEANUP] ClanClear failed: {ex.Message}"); }
                }
                // A single in-game notice per sweep, shown only when living orphans were found.
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT] Cleaned up {orphans.Count} orphaned ghost hero(s) from {label}.", Colors.Yellow));
            }

            // Evaluated after the first pass on the same snapshot; these heroes only lose their
            // clan and are never killed again.
            var deadOrphans = heroes.Where(h => h != null && h.IsDead && h.PartyBelongedTo == null).ToList();
            if (deadOrphans.Count > 0)
            {
                DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Evicting {deadOrphans.Count} dead orphan(s) from {label}");
                foreach (var o in deadOrphans)
                {
                    DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Evicting dead orphan id={o.StringId} name=\"{o.Name}\" clan={label}");
                    try { if (o.Clan != null) o.Clan = null; } catch { }
                }
            }
        }

        /// <summary>
        /// The old clan id is captured before clearing so the log can still name it. A null hero,
        /// or one with no clan, returns at once. A failed clear is logged, not thrown, so the
        /// caller's kill still runs.
        /// </summary>
        private static void DetachHeroFromClanBeforeCleanupKill(Hero hero, string reason)
        {
            if (hero?.Clan == null)
            {
                return;
            }

            string oldClanStringId = hero.Clan.StringId;
            try
            {
                hero.Clan = null;
                DiagnosticLog.Write(
                    $"[HOST GHOST-CLEANUP] Detached hero before cleanup kill id={hero.StringId} clan={oldClanStringId} reason={reason}");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(
                    $"[HOST GHOST-CLEANUP] Detach before cleanup kill failed id={hero.StringId} clan={oldClanStringId} reason={reason} ex={ex.Message}");
            }
        }

        private static bool IsThrowawayBanditOrDeserterParty(MobileParty party)
        {
            return TryInferThrowawayBanditFactionId(party, out _);
        }

        /// <summary>
        /// Checks _throwawayBanditFactionIds in order and returns the first hit. A hit is an actual
        /// clan id equal to the candidate, a party id equal to it, or a party id starting with the
        /// candidate plus an underscore. Example: for a candidate "looters", party "looters_12"
        /// matches by prefix while "lootersX" does not. If no candidate hits, any party id
        /// containing "deserter" in any case yields "deserters".
        /// </summary>
        private static bool TryInferThrowawayBanditFactionId(MobileParty party, out string factionId)
        {
            factionId = "";
            if (party == null) return false;

            // A null id or clan becomes an empty string, so the comparisons, StartsWith and
            // IndexOf below never see null.
            string partyId = party.StringId ?? "";
            string actualClan = party.ActualClan?.StringId ?? "";
            foreach (var candidate in _throwawayBanditFactionIds)
            {
                if (string.Equals(actualClan, candidate, StringComparison.Ordinal) ||
                    string.Equals(partyId, candidate, StringComparison.Ordinal) ||
                    partyId.StartsWith(candidate + "_", StringComparison.Ordinal))
                {
                    factionId = candidate;
                    return true;
                }
            }

            if (partyId.IndexOf("deserter", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                factionId = "deserters";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every test must pass. The party is not the main party, carries a BanditPartyComponent
        /// and is a throwaway or deserter party. It is also inactive, not used by a quest, outside
        /// any map event and settlement, and has no leader hero.
        /// </summary>
        private static bool IsMalformedThrowawayBanditParty(MobileParty party)
        {
            if (party == null) return false;
            if (party == MobileParty.MainParty) return false;

            var bandit = party.PartyComponent as BanditPartyComponent;
            if (bandit == null) return false;
            if (!IsThrowawayBanditOrDeserterParty(party)) return false;

            // Keep this deliberately narrow: only an inactive bandit component
            // that is not hosting any campaign event is removed.
            // Removing a fully usable map bandit merely to make a save readable would
            // change campaign state instead of repairing it.
            if (party.IsActive) return false;
            if (party.IsCurrentlyUsedByAQuest) return false;
            if (party.MapEvent != null || party.Party?.MapEventSide != null) return false;
            if (party.CurrentSettlement != null) return false;
            if (party.LeaderHero != null) return false;

            // Broken in one of two ways. Example: an inactive looter with ActualClan null
            // qualifies; the same party with a clan and an intact component back-reference does
            // not.
            return party.ActualClan == null || bandit.MobileParty == null;
        }

        /// <summary>
        /// The component is identified by RuntimeHelpers.GetHashCode, its reference-identity hash,
        /// so only its first report is logged and later reports just refresh the queue. The owner
        /// is found by a linear scan comparing each party's component by reference. It is queued
        /// only if it passes IsMalformedThrowawayBanditParty, and never twice.
        /// </summary>
        internal static void TrackMalformedBanditComponent(BanditPartyComponent component, string source)
        {
            if (component == null) return;

            int componentId = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(component);
            bool firstSeen = _reportedMalformedBanditComponents.Add(componentId);
            MobileParty owner = null;
            Campaign campaign = Campaign.Current;
            if (campaign?.MobileParties != null)
            {
                foreach (MobileParty mobileParty in campaign.MobileParties)
                {
                    if (mobileParty?.PartyComponent == component)
                    {
                        owner = mobileParty;
                        break;
                    }
                }
            }

            // With no owning party there is nothing to queue; the component is logged once and
            // ignored.
            if (owner == null)
            {
                if (firstSeen)
                {
                    DiagnosticLog.Write(
                        $"[SAVE-REPAIR] DetectedMalformedBanditComponent ownerParty=not-found source={source} component={componentId}");
                }
                return;
            }

            bool safeRemove = IsMalformedThrowawayBanditParty(owner);
            if (safeRemove && !_pendingMalformedBanditPartyCleanup.Contains(owner))
                _pendingMalformedBanditPartyCleanup.Add(owner);

            if (firstSeen)
            {
                bool hasMapEvent = owner.MapEvent != null || owner.Party?.MapEventSide != null;
                DiagnosticLog.Write(
                    $"[SAVE-REPAIR] DetectedMalformedBanditComponent party={owner.StringId ?? "unknown"} source={source} component={componentId} safeRemove={safeRemove} active={owner.IsActive} quest={owner.IsCurrentlyUsedByAQuest} mapEvent={hasMapEvent} settlement={owner.CurrentSettlement?.StringId ?? "null"} leader={owner.LeaderHero?.StringId ?? "null"} actualClan={owner.ActualClan?.StringId ?? "null"}");
            }
        }

        /// <summary>
        /// Runs on host game load and before host saves. Candidates come from the map scan plus
        /// queued parties re-checked by the same predicate. Each is prepared, then removed through
        /// the private MobileParty.RemoveParty. A failure on one party is counted and logged and
        /// does not stop the loop. Only removed parties leave the queue, so skipped or failed ones
        /// are tried again on the next pass.
        /// </summary>
        private static void RemoveMalformedThrowawayBanditParties(string reason)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null) return;

            var malformed = campaign.MobileParties
                ?.Where(IsMalformedThrowawayBanditParty)
                .ToList() ?? new List<MobileParty>();

            // A map scan may miss a broken bandit that was reported separately;
            // add the tracked ones, guarded by the same predicate.
            foreach (var party in _pendingMalformedBanditPartyCleanup.ToList())
            {
                // The Contains check keeps a party found by both the scan and the queue from being
                // processed twice.
                if (party != null && IsMalformedThrowawayBanditParty(party) && !malformed.Contains(party))
                    malformed.Add(party);
            }

            // With nothing to remove, the reflection lookup and summary log are skipped entirely.
            if (malformed.Count == 0) return;

            // Looked up on each call; if the method is absent, nothing is removed and only the
            // count is logged.
            var removeParty = typeof(MobileParty).GetMethod("RemoveParty", BindingFlags.Instance | BindingFlags.NonPublic);
            if (removeParty == null)
            {
                DiagnosticLog.Write($"[SAVE-REPAIR] MalformedThrowawayBanditCleanupUnavailable count={malformed.Count} reason={reason}");
                return;
            }

            int removed = 0, failed = 0;
            foreach (MobileParty party in malformed)
            {
                string partyId = party.StringId ?? "unknown";
                try
                {
                    if (!PrepareMalformedThrowawayBanditPartyForRemoval(party, out string prepareError))
                    {
                        failed++;
                        DiagnosticLog.Write($"[SAVE-REPAIR] RemoveMalformedThrowawayBanditSkipped party={partyId} reason={reason} prepareError={prepareError}");
                        continue;
                    }

                    // Invoked with no arguments. An exception from inside arrives wrapped by
                    // reflection, which is why the log below uses GetBaseException.
                    removeParty.Invoke(party, Array.Empty<object>());
                    removed++;
                    _pendingMalformedBanditPartyCleanup.Remove(party);
                    DiagnosticLog.Write($"[SAVE-REPAIR] RemovedMalformedThrowawayBandit party={partyId} reason={reason}");
                }
                catch (Exception ex)
                {
                    failed++;
                    DiagnosticLog.Write($"[SAVE-REPAIR] RemoveMalformedThrowawayBanditFailed party={partyId} reason={reason} ex={ex.GetBaseException().Message}");
                }
            }

            DiagnosticLog.Write($"[SAVE-REPAIR] MalformedThrowawayBanditCleanupSummary removed={removed} failed={failed} reason={reason}");
        }

        /// <summary>
        /// Returns true at once for a party without a bandit component. Otherwise it fills a
        /// missing ActualClan with a resolved repair clan and rebinds a missing component
        /// back-reference. It returns false with an error code only when no clan or no Initialize
        /// method is found.
        /// </summary>
        private static bool PrepareMalformedThrowawayBanditPartyForRemoval(MobileParty party, out string error)
        {
            error = "";
            var bandit = party.PartyComponent as BanditPartyComponent;
            if (bandit == null) return true;

            // A non-hero bandit can be saved with ActualClan=null.
            // Put it in its throwaway clan before removal so nothing
            // dereferences a null clan.
            Clan repairClan = party.ActualClan ?? ResolveThrowawayBanditRepairClan(party);
            if (repairClan == null)
            {
                error = "repair-clan-not-found";
                return false;
            }
            // Assigned before the back-reference check, so it stays set even if Initialize is then
            // not found.
            if (party.ActualClan == null) party.ActualClan = repairClan;

            if (bandit.MobileParty != null) return true;

            // Some saves serialize the bandit component but lose the hidden
            // MobileParty back-reference. Rebind it through the component's
            // own initialisation path.
            MethodInfo init = typeof(PartyComponent).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic);
            if (init == null)
            {
                error = "party-component-initialize-not-found";
                return false;
            }
            // Passes the owning party as the single argument, restoring bandit.MobileParty.
            init.Invoke(bandit, new object[] { party });
            return true;
        }

        /// <summary>
        /// Picks the first non-neutral clan in Campaign.Clans whose id equals the inferred faction,
        /// or for "deserters" also "looters". Failing that it takes "looters", then any non-neutral
        /// clan. Parties with no inferred faction are treated as "looters". Example: a party
        /// inferred as "deserters" in a campaign with no such clan gets "looters".
        /// </summary>
        private static Clan ResolveThrowawayBanditRepairClan(MobileParty party)
        {
            var clans = Campaign.Current?.Clans;
            if (clans == null) return null;

            string hintedFactionId = TryInferThrowawayBanditFactionId(party, out string inferredFactionId)
                ? inferredFactionId
                : "looters";

            Clan repairClan = clans.FirstOrDefault(clan =>
                clan != null &&
                !clan.IsNeutralClan &&
                (string.Equals(clan.StringId, hintedFactionId, StringComparison.Ordinal) ||
                 (hintedFactionId == "deserters" && string.Equals(clan.StringId, "looters", StringComparison.Ordinal))));

            return repairClan ??
                   clans.FirstOrDefault(clan => clan != null && !clan.IsNeutralClan && string.Equals(clan.StringId, "looters", StringComparison.Ordinal)) ??
                   clans.FirstOrDefault(clan => clan != null && !clan.IsNeutralClan);
        }

        /// <summary>
        /// Host only. Each behavior is asked in a fixed order, and any whose Instance is null is
        /// skipped. The reason reaches only the clan-mode and settlement-owner sends; the
        /// world-party send always receives "initial-or-requested".
        /// </summary>
        internal static void SendInitialFullSync(string reason)
        {
            if (!CoopSession.IsHost) return;

            DiagnosticLog2.Info($"[BT] Sending initial full sync reason={reason} state={CoopSession.State}");

            BanditSyncBehavior.Instance?.SendFullSync();
            WorldPartySyncBehavior.Instance?.SendFullSync("initial-or-requested");
            LordPartySyncBehavior.Instance?.SendFullSync();
            WorkshopCaravanSyncBehavior.Instance?.SendFullSync();
            QuestSyncBehavior.Instance?.SendFullSync();
            SiegeSyncBehavior.Instance?.SendFullSync();
            ClanModeSyncBehavior.Instance?.ForceSendLocalSnapshot(reason);
            KingdomSyncBehavior.Instance?.SendFullSync();
            TownSyncBehavior.Instance?.SendSettlementOwnerFullSync(reason);
        }

        /// <summary>
        /// Host only, and only for a peer the server marks as spectator. Cached crafted-item
        /// definitions go first, then the dispatcher snapshot, then seven behaviors' full syncs
        /// with their battle gate bypassed. Clan-mode and settlement-owner state are not part of
        /// this set.
        /// </summary>
        internal static void SendSpectatorReadOnlyFullSync(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (!CoopSession.Server.IsSpectatorPeer(peerId))
            {
                DiagnosticLog2.Info($"[BT SPECTATOR SYNC] Skip read-only full sync targetPeer={peerId} reason=not-spectator source={reason}");
                return;
            }

            DiagnosticLog2.Info($"[BT SPECTATOR SYNC] Sending read-only full sync targetPeer={peerId} " +
                         $"reason={reason} inSpNative={CoopSession.InSpNativeBattle}");

            CraftedItemReplicationBehavior.Instance?.SendCachedDefinitionsToSpectator(peerId, reason);
            PacketDispatcher.GetInstance().SendSnapshot(peerId, reason);
            BanditSyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(peerId, reason);
            WorldPartySyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(peerId, reason);
            LordPartySyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(peerId, reason);
            WorkshopCaravanSyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(peerId, reason);
            QuestSyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(peerId, reason);
            SiegeSyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(peerId, reason);
            KingdomSyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(peerId, reason);
        }

        internal void ResetRemoteProjectionAfterSaveTransferCleanup(string source, CleanupCounts cleanup)
        {
            // The controller is reset when cleanup removed ghost parties or a ghost is still
            // spawned, even if the save held none.
            bool hadProjection = cleanup.PartyCount > 0 || _ghostController.IsSpawned;
            if (hadProjection)
            {
                _ghostController.ResetAfterExternalSaveCleanup(source, true);
            }
            // Each interaction behavior is told the remote player is gone, so their per-peer state
            // is dropped along with the ghost.
            ClanModeSyncBehavior.Instance?.HandleRemoteDisconnected();
            PlayerTradeBehavior.Instance?.HandleRemoteDisconnected();
            PlayerInteractionBehavior.Instance?.HandleRemoteDisconnected();
            PvpDuelBehavior.Instance?.HandleRemoteDisconnected();
            TownWalkaroundSyncBehavior.Instance?.HandleRemoteDisconnected();
            BattleSyncBehavior.Instance?.ClearRemoteAuthorityBattleState(source);
            CoopSubModule.ClearRemoteClientBattlePresence(source);

            // Speeds, the sequence and the bootstrap flags are cleared last, after every behavior
            // has reset, so the next tick starts sends as for a new peer.
            CoopSession.GhostPartySpeeds.Clear();
            _lastAppliedSequence = 0;
            ResetOutgoingPeerBootstrapState();
            DiagnosticLog2.Info(
                $"[BT RESYNC] Host remote projection reset source={source} " +
                $"parties={cleanup.PartyCount} leaders={cleanup.LeaderCount} " +
                $"runtimeGhost={(hadProjection ? 1 : 0)}");
        }

        private void ResetOutgoingPeerBootstrapState()
        {
            // Native save transfer invalidates every persistent packet the previous
            // transport already accepted. Re-send the complete public record without
            // replaying its one-time state-transfer notifications.
            _heroDataSent = false;
            _lastBattleEquipmentCode = "";
            _lastCivilianEquipmentCode = "";
            _lastBannerCode = "";
            // The composition and stats timers restart at zero with their first-send flags
            // cleared, so the initial warmup applies again.
            _ghostCompositionFirstSent = false;
            _ghostCompositionTimer = 0f;
            _ghostCompositionChangeTimer = 0f;
            _lastGhostCompositionSignature = "";
            _heroStatsFirstSent = false;
            _heroStatsTimer = 0f;
        }

        // Client-side: re-enforce time control every logic tick.
        // Native AI code calls SetTimeControlModeLock(true) internally on many events
        // (battle resolved, party encounter, lord dialogue, settlement advance).
        // Fix 8.0.86: The only reliable workaround — unlock every tick in client mode.
        internal static void EnforcePlaySpeed()
        {
            // Only clients are adjusted. With a campaign and no manual pause, the expected mode is
            // unstoppable fast-forward or unstoppable play. The lock is released and the mode set
            // only when it differs, so a steady tick costs one comparison.
            if (CoopSession.IsHost) return;
            var campaign = Campaign.Current;
            if (campaign == null) return;
            // Respect manual pause — don't interfere while paused
            if (CoopSession.IsPaused) return;
            var expected = CoopSession.IsFastForward
                ? CampaignTimeControlMode.UnstoppableFastForward
                : CampaignTimeControlMode.UnstoppablePlay;
            if (campaign.TimeControlMode != expected)
            {
                campaign.SetTimeControlModeLock(false);
                campaign.TimeControlMode = expected;
            }
        }

        // Fix 8.0.64: Campaign clock sync — hours only (elapsedTime).
        // Time speed is local and never synced by user request.

        // Cached reflection for _numTicks patch (init lazily on first use)
        private static System.Reflection.PropertyInfo _mapTimeTrackerProp;
        /// <summary>
        /// Each handle is null until EnsureReflectionCache finds it; any null handle makes
        /// ApplyHostTime return without touching the clock.
        /// </summary>
        private static System.Reflection.FieldInfo _numTicksField;
        private static System.Reflection.FieldInfo _ticksPerHourField;

        /// <summary>
        /// Skips work once the MapTimeTracker property is found. The tick field is looked up on
        /// that property's runtime type in the same pass.
        /// </summary>
        private static void EnsureReflectionCache()
        {
            if (_mapTimeTrackerProp != null) return;
            _mapTimeTrackerProp = typeof(Campaign).GetProperty("MapTimeTracker",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _numTicksField = _mapTimeTrackerProp?.PropertyType?.GetField("_numTicks",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _ticksPerHourField = typeof(CampaignTime).GetField("TimeTicksPerHour",
                BindingFlags.Static | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Moves the local clock to the host's hour by writing the tracker's private tick counter
        /// directly. Example: host 100.0 h, local 100.04 h gives no change; local 99.9 h writes
        /// 100.0 × TimeTicksPerHour ticks.
        /// </summary>
        private void ApplyHostTime(double hostHours)
        {
            if (Campaign.Current == null) return;
            EnsureReflectionCache();
            if (_mapTimeTrackerProp == null || _numTicksField == null || _ticksPerHourField == null) return;

            double currentTicks = CampaignTime.Now.ToHours;
            if (Math.Abs(hostHours - currentTicks) <= 0.05) return;  // within ~3 min

            // The cast to long truncates any fractional tick.
            long ticksPerHour = (long)_ticksPerHourField.GetValue(null);
            long hostTicks = (long)(hostHours * ticksPerHour);
            var trackerObj = _mapTimeTrackerProp.GetValue(Campaign.Current);
            _numTicksField.SetValue(trackerObj, hostTicks);
        }

        /// <summary>
        /// The heroes a player plays: the local main hero and the remote player's ghost hero.
        /// </summary>
        private static class HeroPresencePolicy
        {
            /// <summary>
            /// What the orphan sweep spares: every hero but a co-op ghost left over from an earlier
            /// session, that is a hero of a co-op remote clan other than the ghost hero in use.
            /// </summary>
            internal static bool IsConfiguredCoopHuman(Hero hero)
            {
                // Spared when it is the main hero, when its clan id is not a remote key, or when
                // it is the ghost hero in use. While GhostHeroStringId is null or empty, only the
                // first two tests can spare a hero.
                return hero != null &&
                       (hero == Hero.MainHero ||
                        !Marriage.RemoteClanSync.IsRemoteKey(hero.Clan?.StringId) ||
                        (!string.IsNullOrEmpty(CoopSession.GhostHeroStringId) &&
                         string.Equals(hero.StringId, CoopSession.GhostHeroStringId, StringComparison.Ordinal)));
            }
        }
    }
}
