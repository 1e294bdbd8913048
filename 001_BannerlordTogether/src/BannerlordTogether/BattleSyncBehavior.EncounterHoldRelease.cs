/*
 * Undoes local encounter holds on campaign parties and provides the battle-sync helpers around
 * them. ReleaseLocalEncounterHeldParties walks the instance's held-id set. For each id,
 * ReleaseLocalEncounterHeldParty drops the saved entry, re-includes the party in BattleMembership,
 * restores its decision flag and ignore window, then asks its AI to rethink. The ignore window
 * comes from ChooseLocalEncounterHoldIgnoreRestore, which prefers a later live grace or ignore
 * time over the saved one. The remaining helpers decide which parties a siege-aware hold skips,
 * snap parties onto valid map faces, match synced party refs to local parties, find nearby
 * candidates and classify parties as destroyed after a battle.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Decides whether a party's blocked-encounter cooldown may be restored. The checks run in
        /// a fixed order and the first failure sets reason to a short code for logging, so a party
        /// that is both in a settlement and in a map event reports current-settlement. On success,
        /// reason is an empty string rather than null.
        /// </summary>
        private static bool CanReleaseBlockedEncounterCooldown(MobileParty party, out string reason)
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
            if (party == MobileParty.MainParty || party.IsMainParty)
            {
                reason = "main-party";
                return false;
            }
            if (string.IsNullOrEmpty(party.StringId))
            {
                reason = "party-id-empty";
                return false;
            }
            // Ghost parties are excluded here, just as the nearest-party searches below exclude
            // them.
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                reason = "ghost-party";
                return false;
            }
            if (party.CurrentSettlement != null)
            {
                reason = "current-settlement";
                return false;
            }
            if (party.MapEvent != null)
            {
                reason = "map-event";
                return false;
            }
            // Both a battle-tracked party and a BattleMembership-excluded party are refused, each
            // with its own reason code, so logs can tell the two apart.
            if (BattleMembership.IsTrackedParty(party.StringId))
            {
                reason = "battle-tracked";
                return false;
            }
            if (BattleMembership.IsExcluded(party.StringId))
            {
                reason = "battle-frozen";
                return false;
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// Picks the ignore-until time to restore after a blocked cooldown, starting from the
        /// entry's departure time, or now when none was saved. A live ignore time wins only when it
        /// is still in the future and later than both that value and the entry's arrival time. For
        /// example, with original 100h, arrival 105h and current 110h it returns 110h; with current
        /// 103h it falls back to 100h.
        /// </summary>
        private static CampaignTime ChooseBlockedEncounterCooldownIgnoreRestore(MobileParty party, BlockedCooldownEntry entry)
        {
            var original = entry.DepartureTime ?? CampaignTime.Now;
            var currentIgnored = TryGetIgnoredUntil(party);
            if (currentIgnored.HasValue)
            {
                var current = currentIgnored.GetValueOrDefault();
                if (!current.IsPast &&
                    IsLaterThan(current, original) &&
                    IsLaterThan(current, entry.ArrivalTime))
                {
                    DiagnosticLog2.Debug(
                        "[BLOCKED ENCOUNTER COOLDOWN] Preserve newer ignore party=" + party.StringId + " " +
                        $"original={original.ToHours:F2}h current={current.ToHours:F2}h");
                    return current;
                }
            }

            return original;
        }

        /// <summary>
        /// Finds the settlement an encounter hold should treat as under siege. It first resolves it
        /// from the open game menu id through SiegeContext, then falls back to SiegeSyncBehavior's
        /// merged defender wait state when that instance exists.
        /// </summary>
        private static bool TryGetNativeSiegeEncounterHoldSettlement(out Settlement settlement)
        {
            settlement = null;
            // The null-conditional chain yields a null menu id when there is no campaign, menu
            // context or menu, and that null is passed on as is.
            string currentMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            if (SiegeContext.TryResolveSiegeSettlement(currentMenu, out settlement))
            {
                return true;
            }

            // Comparing with == true turns the null produced by a missing SiegeSyncBehavior
            // instance into false.
            if (SiegeSyncBehavior.Instance?.TryGetClientMergedDefenderWaitSettlement(out settlement) == true)
            {
                DiagnosticLog2.Debug(
                    "[SIEGE MENU] Encounter hold using merged defender wait settlement=" +
                    (settlement?.StringId ?? "none") +
                    " menu=" + (currentMenu ?? "none"));
                return true;
            }

            // Resets the out value, because either failed lookup above may already have written to
            // it.
            settlement = null;
            return false;
        }

        /// <summary>
        /// Besieger-camp members are always skipped. The other checks apply only while a siege
        /// settlement is active. They skip parties besieging it, heading to or defending it, or
        /// engaging its besieger leader or last attacker.
        /// allowActiveSiegeParticipants turns those siege checks on.
        /// </summary>
        private static bool ShouldSkipLocalEncounterHoldParty(
            MobileParty party,
            Settlement activeSiegeSettlement,
            bool logSkip = false,
            bool allowActiveSiegeParticipants = false)
        {
            // This test comes before the activeSiegeSettlement gate, so it matches a camp of any
            // siege event, not only the active settlement's.
            if (party.BesiegerCamp?.SiegeEvent != null)
            {
                LogSkipLocalEncounterHoldParty(party, activeSiegeSettlement, "besieger-camp", logSkip);
                return true;
            }

            if (activeSiegeSettlement == null || !allowActiveSiegeParticipants)
                return false;

            if (IsSameSettlement(party.BesiegedSettlement, activeSiegeSettlement))
            {
                LogSkipLocalEncounterHoldParty(party, activeSiegeSettlement, "besieged-settlement", logSkip);
                return true;
            }

            // The target checks need both a siege-related behaviour and a matching settlement. A
            // party whose GoToSettlement points at a different settlement is not skipped.
            if (HasSiegeSettlementBehavior(party.DefaultBehavior) &&
                IsSameSettlement(party.TargetSettlement, activeSiegeSettlement))
            {
                LogSkipLocalEncounterHoldParty(party, activeSiegeSettlement, "target-settlement", logSkip);
                return true;
            }

            if (HasSiegeSettlementBehavior(party.ShortTermBehavior) &&
                IsSameSettlement(party.ShortTermTargetSettlement, activeSiegeSettlement))
            {
                LogSkipLocalEncounterHoldParty(party, activeSiegeSettlement, "short-target-settlement", logSkip);
                return true;
            }

            // Only an EngageParty short-term behaviour counts here, and only when its target is
            // the active siege's besieger leader or the settlement's last attacker.
            if (party.ShortTermBehavior == AiBehavior.EngageParty &&
                IsActiveSiegePartyTarget(party.ShortTermTargetParty, activeSiegeSettlement))
            {
                LogSkipLocalEncounterHoldParty(party, activeSiegeSettlement, "engage-siege-party", logSkip);
                return true;
            }

            return false;
        }

        /// <summary>
        /// GoToSettlement counts as a siege behaviour here, so a party merely travelling to the
        /// active siege settlement is skipped once its target matches.
        /// </summary>
        private static bool HasSiegeSettlementBehavior(AiBehavior behavior)
        {
            return behavior == AiBehavior.BesiegeSettlement ||
                   behavior == AiBehavior.AssaultSettlement ||
                   behavior == AiBehavior.DefendSettlement ||
                   behavior == AiBehavior.GoToSettlement;
        }

        /// <summary>
        /// activeSiegeSettlement is dereferenced without a check; callers reach this only past the
        /// null gate in ShouldSkipLocalEncounterHoldParty. A settlement with no siege event can
        /// still match through its LastAttackerParty.
        /// </summary>
        private static bool IsActiveSiegePartyTarget(MobileParty targetParty, Settlement activeSiegeSettlement)
        {
            if (targetParty == null)
                return false;

            var siegeEvent = activeSiegeSettlement.SiegeEvent;
            return IsSameParty(targetParty, siegeEvent?.BesiegerCamp?.LeaderParty) ||
                   IsSameParty(targetParty, activeSiegeSettlement.LastAttackerParty);
        }

        /// <summary>
        /// Settlements match by reference or by ordinal StringId. A null on either side never
        /// matches, even when both sides are null.
        /// </summary>
        private static bool IsSameSettlement(Settlement a, Settlement b)
        {
            if (a == null || b == null)
                return false;

            return ReferenceEquals(a, b) ||
                   string.Equals(a.StringId, b.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses the same rule as IsSameSettlement: reference or ordinal StringId equality, with any
        /// null counting as no match.
        /// </summary>
        private static bool IsSameParty(MobileParty a, MobileParty b)
        {
            if (a == null || b == null)
                return false;

            return ReferenceEquals(a, b) ||
                   string.Equals(a.StringId, b.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only writes a log line; it has no effect on the skip decision, and it is silent unless
        /// logSkip is set.
        /// </summary>
        private static void LogSkipLocalEncounterHoldParty(
            MobileParty party,
            Settlement activeSiegeSettlement,
            string reason,
            bool logSkip)
        {
            if (!logSkip)
                return;

            DiagnosticLog2.Debug(
                "[SIEGE MENU] Skip encounter hold party=" + party.StringId +
                " settlement=" + (activeSiegeSettlement?.StringId ?? "none") +
                " reason=" + reason + " " +
                $"default={party.DefaultBehavior} short={party.ShortTermBehavior} " +
                "targetSettlement=" + (party.TargetSettlement?.StringId ?? "none") +
                " shortTargetSettlement=" + (party.ShortTermTargetSettlement?.StringId ?? "none"));
        }

        /// <summary>
        /// Releases every held id, then empties the set in one step. The early return skips the
        /// snapshot when nothing is held.
        /// </summary>
        private void ReleaseLocalEncounterHeldParties(string reason)
        {
            if (_localEncounterHeldPartyIds.Count == 0)
                return;

            // ToList takes a snapshot, so the loop does not enumerate the live set while the
            // release calls run.
            foreach (var id in _localEncounterHeldPartyIds.ToList())
                ReleaseLocalEncounterHeldParty(id, reason);

            // The set is cleared after the loop, so every id is dropped, including ones whose
            // party was gone, promoted to battle, or skipped by the interaction-restore check.
            _localEncounterHeldPartyIds.Clear();
        }

        /// <summary>
        /// Releases one held party by id. The saved entry is read and removed before anything else,
        /// so a second release of the same id finds no entry: it then restores decisions to false
        /// and the ignore window to now.
        /// </summary>
        private static void ReleaseLocalEncounterHeldParty(string id, string reason)
        {
            // A linear scan over all mobile parties by ordinal StringId match; it gives null when
            // there is no campaign or no such party.
            var party = Campaign.Current?.MobileParties
                .FirstOrDefault(p => string.Equals(p.StringId, id, StringComparison.Ordinal));
            var instance = Instance;
            LocalEncounterHeldEntry entry = null;
            instance?._localEncounterHeldEntries.TryGetValue(id, out entry);
            instance?._localEncounterHeldEntries.Remove(id);

            // When the party is gone from the map, only its membership is restored, and only if
            // the id is not tracked in a battle.
            if (party == null)
            {
                if (!BattleMembership.IsTrackedParty(id))
                {
                    BattleMembership.Include(id);
                }
                return;
            }

            // A party that has moved into a tracked battle is left as it is: nothing is restored
            // and it is not re-included.
            if (BattleMembership.IsTrackedParty(party.StringId))
            {
                DiagnosticLog2.Debug(
                    "[HOLD RELEASE] source=LocalEncounterHold reason=" + reason +
                    " promotedToBattle=true party=" + DescribeFreezePartyState(party));
                return;
            }

            // Inclusion happens before the skip check, so a party skipped below still regains its
            // BattleMembership.
            BattleMembership.Include(party.StringId);

            if (ShouldSkipClientEncounterHoldInteractionRestore(party, "local-encounter-hold-release:" + reason))
                return;

            DiagnosticLog2.Debug("[HOLD RELEASE] source=LocalEncounterHold reason=" + reason + " party=" + DescribeFreezePartyState(party));
            try
            {
                // Restores the saved do-not-make-new-decisions flag, or false when there is no
                // entry. Each failure is logged per party and operation, so a throw here does not
                // stop the ignore-window restore.
                party.Ai?.SetDoNotMakeNewDecisions(entry?.IsSet ?? false);
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "local-encounter-hold-release:restore-decisions",
                    ex);
            }

            // The window is chosen before the call, so the live ignore value it reads is the one
            // from before this release changes it.
            var ignoreWindow = ChooseLocalEncounterHoldIgnoreRestore(party, entry, reason);
            try
            {
                party.IgnoreByOtherPartiesTill(ignoreWindow);
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "local-encounter-hold-release:restore-ignore",
                    ex);
            }

            // Runs last, so the AI rethinks only after its decision flag and ignore window have
            // been restored.
            RequestReleasedPartyAiRethink(
                party,
                "local-encounter-hold-release:" + reason);
        }

        /// <summary>
        /// Chooses the ignore-until to restore, starting from the entry's saved time, or now when
        /// there is no entry. Two live values can override it, checked in order: first the AI's
        /// DoNotAttackMainPartyUntil, then the current ignore time. Each wins only while it is in
        /// the future and later than the saved time. For example, saved 200h, doNotAttack 205h and
        /// ignore 210h returns 205h, because the grace check comes first.
        /// </summary>
        private static CampaignTime ChooseLocalEncounterHoldIgnoreRestore(
            MobileParty party,
            LocalEncounterHeldEntry entry,
            string reason)
        {
            var original = entry?.Time ?? CampaignTime.Now;
            var currentIgnored = TryGetIgnoredUntil(party);
            // Null when the party has no AI, and then only the ignore check below applies.
            var currentDoNotAttackMainPartyUntil = party.Ai?.DoNotAttackMainPartyUntil;

            if (currentDoNotAttackMainPartyUntil.HasValue)
            {
                var current = currentDoNotAttackMainPartyUntil.GetValueOrDefault();
                if (!current.IsPast && IsLaterThan(current, original))
                {
                    DiagnosticLog2.Debug(
                        "[HOLD RELEASE] Preserve native main-party grace reason=" + reason +
                        " party=" + party.StringId + " " +
                        $"original={original.ToHours:F2}h current={currentIgnored?.ToHours.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) ?? "none"}h " +
                        $"doNotAttack={current.ToHours:F2}h");
                    return current;
                }
            }

            if (currentIgnored.HasValue)
            {
                var current = currentIgnored.GetValueOrDefault();
                // An ignore time that IsLocalEncounterHoldSentinel flags, meaning more than 1000
                // hours ahead, is never kept; in that case the saved time is returned instead.
                if (!current.IsPast &&
                    IsLaterThan(current, original) &&
                    !IsLocalEncounterHoldSentinel(current))
                {
                    DiagnosticLog2.Debug(
                        "[HOLD RELEASE] Preserve newer ignore reason=" + reason +
                        " party=" + party.StringId + " " +
                        $"original={original.ToHours:F2}h current={current.ToHours:F2}h");
                    return current;
                }
            }

            return original;
        }

        /// <summary>
        /// A strict comparison on total hours, so two equal times are not later than each other.
        /// </summary>
        private static bool IsLaterThan(CampaignTime candidate, CampaignTime baseline)
        {
            return candidate.ToHours > baseline.ToHours;
        }

        /// <summary>
        /// The test is measured from now, so the same stored time stops counting as a sentinel once
        /// 1000 hours or fewer remain.
        /// </summary>
        private static bool IsLocalEncounterHoldSentinel(CampaignTime ignoredUntil)
        {
            return ignoredUntil.RemainingHoursFromNow > 1000f;
        }

        /// <summary>
        /// Builds a one-line state dump for hold and freeze logs; a null party gives "null". The
        /// target shows TargetParty first and falls back to ShortTermTargetParty. The trackedFrozen
        /// field reports BattleMembership.IsExcluded.
        /// </summary>
        private static string DescribeFreezePartyState(MobileParty party)
        {
            if (party == null)
                return "null";

            var ignoredUntil = TryGetIgnoredUntil(party);
            var ignoredText = ignoredUntil.HasValue
                ? $"{ignoredUntil.GetValueOrDefault().ToHours:F2}h(rem={ignoredUntil.GetValueOrDefault().RemainingHoursFromNow:F2}h)"
                : "none";
            var targetPartyId = party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "none";
            var leaderId = party.LeaderHero?.StringId ?? "none";
            var settlementId = party.CurrentSettlement?.StringId ?? "none";
            var besiegedSettlementId = party.BesiegedSettlement?.StringId ?? "none";
            var besiegedCampSettlementId = party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none";
            var mapEventId = party.MapEvent != null ? GetMapEventId(party.MapEvent) : "none";
            var tracked = BattleMembership.IsExcluded(party.StringId);
            var doNotMakeNewDecisions = party.Ai?.DoNotMakeNewDecisions ?? false;

            return $"{party.StringId}(leader={leaderId}, active={party.IsActive}, mapEvent={mapEventId}, " +
                   $"settlement={settlementId}, besieged={besiegedSettlementId}, camp={besiegedCampSettlementId}, " +
                   $"default={party.DefaultBehavior}, short={party.ShortTermBehavior}, " +
                   $"targetSettlement={party.TargetSettlement?.StringId ?? "none"}, shortTargetSettlement={party.ShortTermTargetSettlement?.StringId ?? "none"}, " +
                   $"targetParty={targetPartyId}, doNotMakeNewDecisions={doNotMakeNewDecisions}, " +
                   $"ignoredUntil={ignoredText}, trackedFrozen={tracked})";
        }
        /// <summary>
        /// Reading Id can throw; any exception gives "active", so the state description still
        /// prints.
        /// </summary>
        private static string GetMapEventId(MapEvent mapEvent)
        {
            if (mapEvent == null)
                return "none";

            try
            {
                return mapEvent.Id.ToString();
            }
            catch
            {
                return "active";
            }
        }

        /// <summary>
        /// Moves a party to the synced coordinate in r, or to a nearby valid map face, and holds it
        /// there. A party inside a settlement, or a missing map scene, returns false with no
        /// change.
        /// </summary>
        private static bool TrySnapPartyPosition(
            MobileParty party,
            BattlePartyRef r,
            string source,
            bool forceBattleManifest)
        {
            if (party == null || party.CurrentSettlement != null)
                return false;

            var mapScene = Campaign.Current?.MapSceneWrapper;
            if (mapScene == null)
                return false;

            var target = new Vec2(r.X, r.Y);
            if (!TryFindValidBattleSnapPosition(mapScene, target, out var position))
            {
                DiagnosticLog.Warn(
                    $"[BATTLE POSITION] Snap failed source={source} forceManifest={(forceBattleManifest ? 1 : 0)} " +
                    $"party={party.StringId} target=({r.X:F2},{r.Y:F2}) reason=no-valid-face");
                return false;
            }

            var before = party.Position.ToVec2();
            // Position, move target and next target all get the same point, so the party has no
            // pending destination that would carry it away after the snap.
            party.Position = position;
            party.MoveTargetPoint = position;
            party.NextTargetPosition = position;
            try
            {
                // Failures in setting hold mode or refreshing visuals are logged but do not undo
                // the move, and the method still returns true.
                party.SetMoveModeHold();
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "battle-position-snap:" + source + ":set-move-hold",
                    ex);
            }

            try
            {
                party.Party?.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(
                    party,
                    "battle-position-snap:" + source + ":visual-dirty",
                    ex);
            }

            var delta = before.Distance(position.ToVec2());
            // Moves larger than BattlePositionSnapNormalLogDelta are warnings. Smaller ones are
            // logged verbosely only when forced or over 1 unit, so a 0.4-unit correction without
            // force is silent.
            if (delta > BattlePositionSnapNormalLogDelta)
            {
                DiagnosticLog.Warn(
                    $"[BATTLE POSITION] Snap applied source={source} forceManifest={(forceBattleManifest ? 1 : 0)} " +
                    $"party={party.StringId} before=({before.X:F2},{before.Y:F2}) " +
                    $"target=({r.X:F2},{r.Y:F2}) applied=({position.X:F2},{position.Y:F2}) delta={delta:F2}");
            }
            else if (forceBattleManifest || delta > 1f)
            {
                if (DiagnosticLog.IsVerboseEnabled())
                {
                    DiagnosticLog.Verbose(
                        $"[BATTLE POSITION] Snap applied source={source} forceManifest={(forceBattleManifest ? 1 : 0)} " +
                        $"party={party.StringId} before=({before.X:F2},{before.Y:F2}) " +
                        $"target=({r.X:F2},{r.Y:F2}) applied=({position.X:F2},{position.Y:F2}) delta={delta:F2}");
                }
            }

            return true;
        }

        /// <summary>
        /// Tries the exact target first, then rings at radii 0.25 to 3, each in eight directions
        /// (the diagonals use 0.7071, which is about unit length). It returns the first candidate
        /// with a non-negative face index. Every smaller ring is tried before a larger one, and +X
        /// comes first within a ring, giving at most 41 lookups. On failure, position keeps the
        /// value from the first lookup of the target.
        /// </summary>
        private static bool TryFindValidBattleSnapPosition(
            IMapScene mapScene,
            Vec2 target,
            out CampaignVec2 position)
        {
            position = new CampaignVec2(target, true);
            if (mapScene.GetFaceIndex(ref position).FaceIndex >= 0)
                return true;

            float[] radii = { 0.25f, 0.5f, 1f, 2f, 3f };
            Vec2[] directions =
            {
                new Vec2(1f, 0f),
                new Vec2(-1f, 0f),
                new Vec2(0f, 1f),
                new Vec2(0f, -1f),
                new Vec2(0.7071f, 0.7071f),
                new Vec2(-0.7071f, 0.7071f),
                new Vec2(0.7071f, -0.7071f),
                new Vec2(-0.7071f, -0.7071f)
            };

            foreach (var radius in radii)
            {
                foreach (var direction in directions)
                {
                    var candidate = new CampaignVec2(target + direction * radius, true);
                    if (mapScene.GetFaceIndex(ref candidate).FaceIndex >= 0)
                    {
                        position = candidate;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The default radius is 4 for bandit searches and 1.5 otherwise, and any positive radius
        /// overrides it. Only a party strictly closer than the current best wins, so at equal
        /// distance the earlier party in MobileParties stays. Inactive, main, ghost and
        /// BattleMembership-excluded parties are skipped.
        /// </summary>
        private static MobileParty FindNearestUnfrozenParty(float x, float y, bool banditOnly = false, float radius = -1f)
        {
            if (Campaign.Current == null) return null;
            var target = new Vec2(x, y);
            MobileParty best = null;
            float bestDist = radius > 0f ? radius : (banditOnly ? 4f : 1.5f);
            foreach (var p in Campaign.Current.MobileParties)
            {
                if (!p.IsActive || p == MobileParty.MainParty) continue;
                if (CoopSession.GhostPartyIds.Contains(p.StringId)) continue;
                if (BattleMembership.IsExcluded(p.StringId)) continue;
                if (banditOnly && !p.IsBandit) continue;
                float d = p.Position.ToVec2().Distance(target);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Runs the same nearest search over a list the caller supplies, with an explicit radius
        /// and without the BattleMembership exclusion check. Null entries and a null list are
        /// tolerated.
        /// </summary>
        private static MobileParty FindNearestPartyCandidate(
            float x,
            float y,
            IEnumerable<MobileParty> parties,
            float radius,
            bool banditOnly = false)
        {
            if (parties == null)
                return null;

            var target = new Vec2(x, y);
            MobileParty best = null;
            float bestDist = radius;

            foreach (var p in parties)
            {
                if (p == null || !p.IsActive || p == MobileParty.MainParty) continue;
                if (CoopSession.GhostPartyIds.Contains(p.StringId)) continue;
                if (banditOnly && !p.IsBandit) continue;

                float d = p.Position.ToVec2().Distance(target);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }

            return best;
        }

        /// <summary>
        /// Matches a synced ref to a local party, strongest key first: registry sync id with kind,
        /// then StringId, leader hero, village, caravan owner, caravan home settlement and militia
        /// home settlement. The first hit wins, so a matching leader is enough even when a later
        /// key differs. Empty ref fields and a zero sync id are not compared.
        /// </summary>
        private static bool PartyRefMatchesStableIdentity(MobileParty party, BattlePartyRef r)
        {
            if (r.WorldPartySyncId != 0 &&
                WorldPartyRegistry.TryGetRegisteredParty(party, out var stableId, out var stableKind) &&
                stableId == r.WorldPartySyncId &&
                (byte)stableKind == r.WorldPartyKind)
            {
                return true;
            }

            if (party.StringId == r.PartyId)
                return true;

            if (!string.IsNullOrEmpty(r.LeaderHeroId) &&
                party.LeaderHero?.StringId == r.LeaderHeroId)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(r.VillageStringId) &&
                (party.PartyComponent as VillagerPartyComponent)?.Village?.Settlement?.StringId == r.VillageStringId)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(r.CaravanOwnerHeroId) &&
                (party.PartyComponent as CaravanPartyComponent)?.Owner?.StringId == r.CaravanOwnerHeroId)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(r.CaravanHomeSettlementId) &&
                (party.PartyComponent as CaravanPartyComponent)?.Settlement?.StringId == r.CaravanHomeSettlementId)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(r.MilitiaHomeSettlementId) &&
                (party.PartyComponent as MilitiaPartyComponent)?.Settlement?.StringId == r.MilitiaHomeSettlementId)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats a ref as bandit-like only when it has no tracked world-party kind and no leader,
        /// caravan, village or militia key. Its party id is then tested for bandit name fragments,
        /// case-sensitively. A null PartyId becomes empty and returns false.
        /// </summary>
        private static bool IsBanditLikeRef(BattlePartyRef r)
        {
            if (r.WorldPartySyncId != 0 &&
                WorldPartyRegistry.IsTrackedKind((WorldPartyKind)r.WorldPartyKind))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(r.LeaderHeroId) ||
                !string.IsNullOrEmpty(r.CaravanOwnerHeroId) ||
                !string.IsNullOrEmpty(r.CaravanHomeSettlementId) ||
                !string.IsNullOrEmpty(r.VillageStringId) ||
                !string.IsNullOrEmpty(r.MilitiaHomeSettlementId))
            {
                return false;
            }

            var partyId = r.PartyId ?? string.Empty;
            return partyId.Contains("looters") ||
                   partyId.Contains("bandit") ||
                   partyId.Contains("deserter") ||
                   partyId.Contains("sea_raider") ||
                   partyId.Contains("mountain_bandit") ||
                   partyId.Contains("forest_bandit") ||
                   partyId.Contains("steppe_bandit");
        }

        /// <summary>
        /// An ordinal prefix test on the party id; a null id becomes empty and never matches.
        /// </summary>
        private static bool IsSettlementDefenderShellRef(BattlePartyRef r)
        {
            var partyId = r.PartyId ?? string.Empty;
            return partyId.StartsWith("garrison_party_", StringComparison.Ordinal) ||
                   partyId.StartsWith("militias_of_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decides whether a mobile party should be removed after mapEvent; non-mobile, inactive
        /// and main parties never are. A party counts as gone when its roster is invalid, it has no
        /// members, or it lost a battle that did not end by retreat with no healthy members. A
        /// militia loses even with healthy members once the battle state is set.
        /// </summary>
        private static bool ShouldDestroyPartyAfterBattle(MapEvent mapEvent, MobileParty party)
        {
            PartyBase partyBase = party.Party;
            if (!partyBase.IsMobile || !party.IsActive || party.IsMainParty)
                return false;

            // An invalid roster has no entries yet a positive man count, for example 0 entries and
            // 12 men. The cache repair runs as a side effect, but the party is still classified as
            // destroyed.
            bool invalidActiveRoster = party.MemberRoster.Count == 0 && party.MemberRoster.TotalManCount > 0;
            if (invalidActiveRoster)
            {
                DiagnosticLog.Warn(
                    "[BATTLE] Treating invalid active roster as destroyed party=" + party.StringId + " " +
                    $"members={party.MemberRoster.TotalManCount} entries={party.MemberRoster.Count}");
                RepairTroopRosterCacheIfNeeded(party, "battle-result-destroy-classification");
            }

            bool mergedEmpty = partyBase.NumberOfAllMembers == 0;
            // A DefeatedSide of None means no side lost, so lostBattle is false and deadHealthy
            // can only come from other cases.
            bool lostBattle = mapEvent.DefeatedSide != BattleSideEnum.None && partyBase.Side == mapEvent.DefeatedSide;
            bool deadHealthy = lostBattle &&
                               !mapEvent.EndedByRetreat &&
                               (partyBase.NumberOfHealthyMembers == 0 ||
                                (mapEvent.BattleState != BattleState.None && party.IsMilitia));
            // An army member is kept when its army leader party still has healthy members; a null
            // leader compares as not greater than zero.
            if (deadHealthy && party.Army != null && party.Army.LeaderParty?.Party?.NumberOfHealthyMembers > 0)
            {
                deadHealthy = false;
            }
            bool empty = deadHealthy;
            // A disbanding party that still has roster entries is never destroyed, whatever the
            // other flags say.
            bool notDisbanding = party.IsDisbanding && party.MemberRoster.Count > 0;

            return (invalidActiveRoster || mergedEmpty || empty) && !notDisbanding;
        }
        /// <summary>
        /// Rebuilds a roster's cached data through the s_initializeTroopRosterCachedData delegate
        /// when the roster shows no entries but a positive total. It returns false with no action
        /// for a null party or roster, or for a consistent roster.
        /// </summary>
        internal static bool RepairTroopRosterCacheIfNeeded(MobileParty party, string context)
        {
            if (party?.MemberRoster == null)
                return false;

            if (party.MemberRoster.Count != 0 || party.MemberRoster.TotalManCount <= 0)
                return false;

            try
            {
                s_initializeTroopRosterCachedData?.Invoke(party.MemberRoster, null);
                DiagnosticLog.Warn(
                    "[BATTLE] Repaired invalid roster cache party=" + party.StringId + " " +
                    $"context={context} total={party.MemberRoster.TotalManCount} entries={party.MemberRoster.Count}");
                return true;
            }
            catch (Exception ex)
            {
                // Logs the innermost exception's message when there is one, and reports false so
                // callers know the cache is still inconsistent.
                DiagnosticLog.Warn(
                    "[BATTLE] Failed to repair invalid roster cache party=" + party.StringId +
                    " context=" + context + ": " + (ex.GetBaseException()?.Message ?? ex.Message));
                return false;
            }
        }

        // Find the nearest unfrozen bandit party to the first active ghost party on the map.
        private static MobileParty FindNearestUnfrozenBanditToGhost()
        {
            if (Campaign.Current == null || CoopSession.GhostPartyIds.Count == 0)
                return null;

            // The ghost is the first active one in MobileParties order, not the ghost closest to
            // any bandit.
            var ghostParty = Campaign.Current.MobileParties
                .FirstOrDefault(p => p.IsActive && CoopSession.GhostPartyIds.Contains(p.StringId));
            if (ghostParty == null)
                return null;

            var ghostPos = ghostParty.Position.ToVec2();
            // A radius of 10 replaces the 4-unit bandit default; the result is null when no
            // unfrozen bandit lies strictly within it.
            return FindNearestUnfrozenParty(ghostPos.X, ghostPos.Y, banditOnly: true, radius: 10f);
        }
    }
}
