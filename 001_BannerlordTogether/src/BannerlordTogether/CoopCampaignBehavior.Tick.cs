/*
 * Runs the per-tick campaign work for the coop behavior. On the first non-spectator tick, a host
 * does one-shot save cleanup: it removes malformed bandit parties and logs every PlayerClan hero.
 * It then destroys parties with a CoopPartyComponent along with their leaders, kills the persisted
 * ghost hero, and sweeps PlayerClan and then the other clans for orphans. On every non-spectator
 * tick it also enforces play speed, logs client diagnostics for garrison or militia parties
 * standing outside any settlement, holds the host's main party during conversations, and hands off
 * to ContinueOnTick. Instance flags and timestamp fields keep the one-shot steps and log
 * throttling across ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Actions;

namespace BannerlordTogether
{
    public partial class CoopCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Spectators return before any work, so they also skip ContinueOnTick and never run the
        /// save cleanup.
        /// </summary>
        private void OnTick(float dt)
        {
            // The using declaration disposes the probe when the method exits, so the measured
            // scope covers the whole tick, ContinueOnTick included.
            using var _tkProf = BannerlordTogether.Diagnostics.PerfProbe.BeginScope("CoopCampaignBehavior.OnTick");
            if (CoopSession.IsSpectator) return;

            // Track the persisted ghost hero StringId on every tick so any save
            // captures it.
            if (CoopSession.IsHost && !string.IsNullOrEmpty(CoopSession.GhostHeroStringId))
                _savedGhostHeroStringId = CoopSession.GhostHeroStringId;

            // The flag is set before any cleanup work, so the block runs at most once. It stays
            // set even if a step throws, and a client's first tick sets it without doing anything.
            if (!_saveCleanupDone)
            {
                _saveCleanupDone = true;
                if (CoopSession.IsHost)
                {
                    // The bandit cleanup has its own flag, so it stays one-shot independently of
                    // the surrounding save-cleanup flag.
                    if (!_malformedBanditCleanupDone)
                    {
                        _malformedBanditCleanupDone = true;
                        RemoveMalformedThrowawayBanditParties("host-first-tick");
                    }

                    // -- [CLAN-DUMP] diagnostic: log every hero in PlayerClan on global load --
                    var pc = Clan.PlayerClan;
                    if (pc != null)
                    {
                        // Snapshotting into a list makes a null Heroes collection log as a clan
                        // with 0 heroes rather than throw.
                        var heroList = pc.Heroes?.ToList() ?? new List<Hero>();
                        DiagnosticLog.Write($"[CLAN-DUMP] === Clan '{pc.StringId}' has {heroList.Count} heroes on load ===");
                        for (int i = 0; i < heroList.Count; i++)
                        {
                            var h = heroList[i];
                            // Null entries are logged with their index and skipped, so the indices
                            // still line up with the clan's collection.
                            if (h == null) { DiagnosticLog.Write($"[CLAN-DUMP]  [{i}] NULL hero entry"); continue; }
                            DiagnosticLog.Write($"[CLAN-DUMP]  [{i}]" +
                                    $" id={h.StringId}" +
                                    $" name=\"{h.Name}\"" +
                                    $" state={h.HeroState}" +
                                    $" isPlayer={h.IsHumanPlayerCharacter}" +
                                    $" alive={h.IsAlive}" +
                                    $" party={h.PartyBelongedTo?.StringId ?? "none"}" +
                                    $" home={h.HomeSettlement?.StringId ?? "null"}" +
                                    $" born={h.BornSettlement?.StringId ?? "null"}" +
                                    $" culture={h.Culture?.StringId ?? "null"}" +
                                    $" occ={h.CharacterObject?.Occupation}");
                        }
                        DiagnosticLog.Write("[CLAN-DUMP] === end ===");
                    }

                    // Step 1: remove stale ghost parties that may have survived the save.
                    var staleParties = TaleWorlds.CampaignSystem.Campaign.Current
                        ?.MobileParties
                        .Where(p => p?.PartyComponent is CoopPartyComponent)
                        .ToList();
                    // staleParties is null when there is no current campaign, and then this step
                    // is skipped.
                    if (staleParties != null && staleParties.Count > 0)
                    {
                        foreach (var p in staleParties)
                        {
                            // The leader is read before the party is destroyed so the hero can
                            // still be detached and removed afterwards.
                            var leaderHero = p.LeaderHero;
                            // Each action's exception is swallowed so one failing party does not
                            // stop the loop over the rest.
                            try { DestroyPartyAction.Apply(null, p); } catch { }
                            // If the hero object survived, remove it explicitly.
                            if (leaderHero != null)
                            {
                                // The hero is detached from its clan before the kill, matching the
                                // order used for the persisted ghost hero below.
                                DetachHeroFromClanBeforeCleanupKill(leaderHero, "stale-ghost-party");
                                try { KillCharacterAction.ApplyByRemove(leaderHero, false, true); } catch { }
                                // The clan reference is cleared in its own try, so it is still
                                // attempted when the kill above threw.
                                try { if (leaderHero.Clan != null) leaderHero.Clan = null; } catch { }
                            }
                        }
                        // The count shown is the number of parties found, not the number whose
                        // destroy succeeded.
                        InformationManager.DisplayMessage(new InformationMessage(
                            $"[BT] Removed {staleParties.Count} stale ghost party/parties from old save.",
                            Colors.Yellow));
                    }

                    // Step 2: kill the ghost hero itself if it is still alive.
                    if (!string.IsNullOrEmpty(_savedGhostHeroStringId))
                    {
                        DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Checking persisted ghost hero id={_savedGhostHeroStringId}");
                        // The persisted id is matched against hero StringIds, and a missing hero
                        // yields null, which leads to the "not found" branch.
                        var ghostHero = Hero.FindFirst(h => h.StringId == _savedGhostHeroStringId);
                        // There are three outcomes: a living hero is detached, killed and
                        // unclanned; a dead hero only has its clan cleared; a missing hero is just
                        // logged.
                        if (ghostHero != null && ghostHero.IsAlive)
                        {
                            DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Found active orphan hero — killing id={_savedGhostHeroStringId}");
                            DetachHeroFromClanBeforeCleanupKill(ghostHero, "persisted-ghost-hero");
                            try { KillCharacterAction.ApplyByRemove(ghostHero, false, true); }
                            catch (Exception ex) { DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Kill failed: {ex.Message}"); }
                            try { if (ghostHero.Clan != null) ghostHero.Clan = null; }
                            catch (Exception ex) { DiagnosticLog.Write($"[HOST GHOST-CLEANUP] ClanClear failed: {ex.Message}"); }
                            InformationManager.DisplayMessage(new InformationMessage(
                                "[BT] Removed orphaned ghost hero from previous session.", Colors.Yellow));
                        }
                        else if (ghostHero != null)
                        {
                            DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Ghost hero already dead — clearing clan id={_savedGhostHeroStringId}");
                            try { if (ghostHero.Clan != null) ghostHero.Clan = null; }
                            catch { }
                        }
                        else
                        {
                            DiagnosticLog.Write($"[HOST GHOST-CLEANUP] Ghost hero not found (already cleaned) id={_savedGhostHeroStringId}");
                        }
                        // The id is cleared once handled, so a later save stores nothing unless
                        // the per-tick tracking above copies a current ghost id in again.
                        _savedGhostHeroStringId = "";
                    }

                    // Step 3: sweep PlayerClan.Heroes for orphans.
                    SweepOrphanGhostHeroes(Clan.PlayerClan, "PlayerClan");

                    // Step 4: sweep the other clans for orphaned ghost heroes left over
                    // from previous server sessions.
                    var orphanClans = Clan.All
                        .Where(c => c?.StringId != "BannerlordTogether") // PlayerClan handled above
                        .ToList();
                    // Every clan except the one with id "BannerlordTogether" is swept, with the
                    // clan id in the label so the log shows where each orphan was found.
                    foreach (var orphanClan in orphanClans)
                        SweepOrphanGhostHeroes(orphanClan, $"RemoteClan:{orphanClan.StringId}");
                }
            }


            // Enforce the session's play speed every tick.
            EnforcePlaySpeed();
            // This only does work on clients; hosts return at its first check.
            EmitResidentSettlementInvariantDiagnostics();

            // Host-side: hold the main party while a conversation is active.
            if (CoopSession.IsHost && TaleWorlds.CampaignSystem.Campaign.Current is not null)
            {
                // Any conversation context other than Default counts as an active conversation.
                var hostUrgent = TaleWorlds.CampaignSystem.Campaign.Current.CurrentConversationContext
                                 != ConversationContext.Default;
                // The hold is issued only on the transition into a conversation, and the flag
                // stops it from being re-issued every tick.
                if (hostUrgent && !_hostConversationHoldActive)
                {
                    try { TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.SetMoveModeHold(); } catch { }
                    _hostConversationHoldActive = true;
                }
                else if (!hostUrgent && _hostConversationHoldActive)
                {
                    // Release the hold once the conversation has ended.
                    _hostConversationHoldActive = false;
                }
            }

            // The rest of the tick's work runs only after the cleanup and the conversation hold
            // above.
            ContinueOnTick(dt);
        }

        /// <summary>
        /// Scans all mobile parties each client tick. Each offending party is logged at most once
        /// per ResidentSettlementInvariantPartyLogSeconds, and a count summary is written at most
        /// once per ResidentSettlementInvariantSummaryLogSeconds.
        /// </summary>
        private void EmitResidentSettlementInvariantDiagnostics()
        {
            if (!CoopSession.IsClient || Campaign.Current?.MobileParties == null)
                return;

            // One timestamp serves every throttle comparison in this pass.
            var now = DateTime.UtcNow;
            var badCount = 0;
            foreach (var party in Campaign.Current.MobileParties)
            {
                if (!IsResidentSettlementInvariantViolation(party))
                    continue;

                // badCount includes parties whose log line is throttled, so the summary reflects
                // every current violation.
                badCount++;
                var partyId = party.StringId ?? "";
                // The dictionary stores the next time a party may be logged. With a 30-second
                // window, a party logged at t=0 stores t=30, and ticks before that skip it.
                if (_residentSettlementInvariantLogUtc.TryGetValue(partyId, out var lastLogUtc) &&
                    now < lastLogUtc)
                {
                    continue;
                }

                _residentSettlementInvariantLogUtc[partyId] = now.AddSeconds(ResidentSettlementInvariantPartyLogSeconds);
                // battleId stays 0 when the party has no battle, and 0 is printed as "none".
                BattleMembership.TryGetBattle(partyId, out var battleId);
                var battleTracked = BattleMembership.IsTrackedParty(partyId);
                var battleFrozen = BattleMembership.IsExcluded(partyId);
                // The mapEvent, mapEventSide and currentSettlement fields are written as "none"
                // because the violation check only passes parties where those are null.
                DiagnosticLog.Write(
                    "[CLIENT SETTLEMENT INVARIANT] ResidentMissingSettlement" +
                    " party=" + ValueOrNone(partyId) +
                    " component=" + (party.PartyComponent?.GetType().Name ?? "none") +
                    " " +
                    $"isGarrison={party.IsGarrison} isMilitia={party.IsMilitia} active={party.IsActive} partyActive={party.Party?.IsActive ?? false} " +
                    "mapEvent=none mapEventSide=none currentSettlement=none targetSettlement=" +
                    ValueOrNone(party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId) + " " +
                    $"battleTracked={battleTracked} frozen={battleFrozen} battleId={(battleId == 0 ? "none" : battleId.ToString())} " +
                    $"members={party.MemberRoster?.TotalManCount ?? 0} wounded={party.MemberRoster?.TotalWounded ?? 0} " +
                    $"pos=({party.Position.X:F2},{party.Position.Y:F2}) leader={ValueOrNone(party.LeaderHero?.StringId)} " +
                    $"faction={ValueOrNone(party.MapFaction?.StringId)} ai={party.DefaultBehavior}/{party.ShortTermBehavior} " +
                    "diagnostics=" + SettlementAuthority.DescribeCounters());
            }

            // The summary is time-throttled. The "recovered" line is written once, on the first
            // pass with zero violations after a pass that had some.
            if (badCount > 0 && now >= _nextResidentSettlementInvariantSummaryUtc)
            {
                _nextResidentSettlementInvariantSummaryUtc = now.AddSeconds(ResidentSettlementInvariantSummaryLogSeconds);
                DiagnosticLog.Write($"[CLIENT SETTLEMENT INVARIANT] ResidentMissingSettlementSummary count={badCount}");
            }
            else if (badCount == 0 && _lastResidentSettlementInvariantBadCount > 0)
            {
                DiagnosticLog.Write("[CLIENT SETTLEMENT INVARIANT] ResidentMissingSettlementRecovered count=0");
            }
            // This count is kept for the recovered-transition check on the next pass.
            _lastResidentSettlementInvariantBadCount = badCount;
        }

        /// <summary>
        /// True only for an active, non-main, non-ghost garrison or militia party that is in no
        /// settlement and no map event. Each earlier exclusion returns false before the type test.
        /// </summary>
        private static bool IsResidentSettlementInvariantViolation(TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
                return false;
            if (party == TaleWorlds.CampaignSystem.Party.MobileParty.MainParty || party.IsMainParty)
                return false;
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;
            if (!party.IsActive || party.Party?.IsActive != true)
                return false;
            if (party.CurrentSettlement != null)
                return false;
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
                return false;
            // A party counts as garrison or militia either through its flags or through its
            // component type.
            return party.IsGarrison ||
                   party.IsMilitia ||
                   party.PartyComponent is GarrisonPartyComponent ||
                   party.PartyComponent is MilitiaPartyComponent;
        }

        /// <summary>
        /// Null and empty values both print as "none", which keeps the log fields non-blank.
        /// </summary>
        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }
    }
}
