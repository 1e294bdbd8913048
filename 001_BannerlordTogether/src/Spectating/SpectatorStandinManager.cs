using System;
using System.Linq;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Diagnostics;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace Spectating
{
    /// <summary>
    /// Keeps the spectator's main party usable as a battle stand-in shell:
    /// at least one healthy regular, a deployable main hero and the main hero as leader.
    /// </summary>
    internal static class SpectatorStandinManager
    {
        /// <summary>
        /// EmitLimited asks this latch with a key and the current UTC time. A leader-repair message
        /// is written only when TryAcquire grants that key, and the key includes the outcome, the
        /// party and the caller's reason.
        /// </summary>
        private static readonly LogThrottle RepairLeaderLatch = new LogThrottle();
        private static readonly TimeSpan RepairLeaderLogInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Seconds accumulated since the last upkeep run. It is zeroed whenever the session is not
        /// a spectator, so after switching back the first run waits a full second.
        /// </summary>
        private static float _upkeepClock;
        private static CharacterObject _upkeepTroop;

        /// <summary>
        /// Runs the shell upkeep at most once per second while spectating
        /// and outside a native battle.
        /// </summary>
        public static void TickUpkeep(float dt)
        {
            if (!CoopSession.IsSpectator)
            {
                _upkeepClock = 0f;
                return;
            }

            // Negative frame times are ignored. With dt of 0.4 per frame the clock reads 0.4, then
            // 0.8, then 1.2 and fires on the third frame; the extra 0.2 is discarded by the reset.
            _upkeepClock += Math.Max(0f, dt);
            if (_upkeepClock < 1f)
                return;

            // The reset comes before the battle check, so during a native battle the clock keeps
            // restarting and no upkeep runs.
            _upkeepClock = 0f;

            if (CoopSession.InSpNativeBattle)
                return;

            // With force false, this periodic call logs only when something was actually repaired.
            EnsureShell(
                CoopSession.SpNativeBattleId ?? "",
                "periodic-upkeep",
                force: false);
        }

        /// <summary>
        /// Returns true when shell troops, main-hero state, or leader were repaired.
        /// </summary>
        public static bool EnsureShell(string battleId, string reason, bool force = false)
        {
            if (!CoopSession.IsSpectator) return false;
            if (Campaign.Current == null) return false;

            MobileParty party = MobileParty.MainParty;
            TroopRoster roster = party?.MemberRoster;
            if (party == null || roster == null) return false;

            // These values are captured before any change so that the log line can show each value
            // before and after the repair.
            int totalBefore = roster.TotalManCount;
            int woundedBefore = roster.TotalWounded;
            int regularHealthyBefore = CountHealthyRegulars(roster);
            // -1 stands for "no main hero" in the log.
            int heroHpBefore = Hero.MainHero?.HitPoints ?? -1;
            string leaderBefore = party.LeaderHero?.StringId ?? "none";
            bool changed = false;

            // Keep the shell passive and hidden on the map.
            try
            {
                // A failure anywhere in this block is logged and does not stop the roster and hero
                // repairs that follow.
                party.Ai.SetDoNotMakeNewDecisions(true);
                party.Ai.SetDoNotAttackMainParty(99999);
                party.IsVisible = false;
                party.IsInspected = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    "[BT SPECTATOR STANDIN] shell visibility/AI guard failed " +
                    "battleId=" + battleId + " reason=" + reason + ": " +
                    ex.GetType().Name + ": " + ex.Message);
            }

            // Add one regular only if no healthy regular remains, preserving the existing roster.
            CharacterObject shellTroop = SpectatorStandinManager.UpkeepTroop();
            int shellTroopAdded = 0;
            int shellUnwounded = 0;
            if (shellTroop != null && regularHealthyBefore < 1)
            {
                int regularCount = roster.GetTroopCount(shellTroop);
                // Targets one copy of the troop. With zero present, one is added. With three
                // already present but all wounded, nothing is added and the wounded copies are
                // healed below.
                int missing = Math.Max(0, 1 - regularCount);
                if (missing > 0)
                {
                    roster.AddToCounts(shellTroop, missing, false, 0, 0, true, -1);
                    shellTroopAdded = missing;
                    changed = true;
                }

                // Only healthy troops can deploy, so heal the shell troop.
                shellUnwounded = UnwoundRegularShellTroops(roster, shellTroop);
                changed |= shellUnwounded > 0;
            }

            // The hero is made a member before the leader step, so EnsureLivingShellLeader usually
            // finds the hero already in the roster.
            bool heroChanged = EnsureMainHeroShellDeployable(roster);
            changed |= heroChanged;
            bool leaderChanged = EnsureLivingShellLeader(
                party,
                roster,
                battleId,
                reason);
            changed |= leaderChanged;

            if (changed)
            {
                // Zero-count entries are cleared and the party visual refreshed only after a
                // change.
                roster.RemoveZeroCounts();
                party.Party?.SetVisualAsDirty();
            }

            int regularHealthyAfterFinal = CountHealthyRegulars(roster);
            // A forced call always logs, even when nothing changed, which gives a snapshot of the
            // shell state.
            if (force || changed)
            {
                Hero hero = Hero.MainHero;
                DiagnosticLog2.WriteLine(
                    "[BT SPECTATOR STANDIN] ensured shell " +
                    "battleId=" + battleId + " reason=" + reason + " " +
                    "party=" + (party.StringId ?? "none") + " " +
                    "total=" + totalBefore + "->" + roster.TotalManCount + " " +
                    "wounded=" + woundedBefore + "->" + roster.TotalWounded + " " +
                    "healthyRegulars=" + regularHealthyBefore + "->" +
                        regularHealthyAfterFinal + " " +
                    "leader=" + leaderBefore + "->" + (party.LeaderHero?.StringId ?? "none") + " " +
                    "heroHp=" + heroHpBefore + "->" + (hero?.HitPoints ?? -1) +
                        "/" + (hero?.MaxHitPoints ?? -1) + " " +
                    "heroWounded=" + ((hero?.IsWounded ?? false) ? 1 : 0) + " " +
                    "troop=" + (shellTroop?.StringId ?? "none") + " " +
                    "added=" + shellTroopAdded + " unwounded=" + shellUnwounded + " " +
                    "heroChanged=" + (heroChanged ? 1 : 0) + " leaderChanged=" + (leaderChanged ? 1 : 0));
            }

            return changed;
        }

        public static bool IsShellAgent(TaleWorlds.MountAndBlade.Agent agent)
        {
            if (!CoopSession.IsSpectator) return false;
            CharacterObject character = agent?.Character as CharacterObject;
            if (character == null || _upkeepTroop == null || character != _upkeepTroop)
                return false;

            return (agent.Origin?.BattleCombatant as PartyBase)?.MobileParty == MobileParty.MainParty;
        }

        private static CharacterObject UpkeepTroop()
        {
            if (_upkeepTroop != null) return _upkeepTroop;
            // Tries two troop ids first, then the first regular unmounted troop of tier 2 or
            // lower, then any regular. Only a non-null result is cached, so a failed lookup is
            // retried on the next call.
            _upkeepTroop =
                CharacterObject.Find("looter") ??
                CharacterObject.Find("imperial_recruit") ??
                CharacterObject.FindFirst(c => c.IsRegular &&
                    !c.IsMounted && c.Tier <= 2) ??
                CharacterObject.FindFirst(c => c.IsRegular);
            return _upkeepTroop;
        }

        /// <summary>
        /// Heroes are skipped because they are not regulars. Each regular element adds Number minus
        /// WoundedNumber, floored at zero; for example, elements of 5/2 and 3/3 give 3.
        /// </summary>
        private static int CountHealthyRegulars(TroopRoster roster)
        {
            int total = 0;
            for (int i = 0; i < roster.Count; i++)
            {
                TroopRosterElement element = roster.GetElementCopyAtIndex(i);
                CharacterObject character = element.Character;
                if (character != null && character.IsRegular)
                {
                    total += Math.Max(0, element.Number - element.WoundedNumber);
                }
            }

            return total;
        }

        private static int UnwoundRegularShellTroops(
            TroopRoster roster,
            CharacterObject shellTroop)
        {
            int healed = 0;
            for (int i = 0; i < roster.Count; i++)
            {
                // The element is a copy taken before the change, so healed adds the wounded number
                // as it was before the change.
                TroopRosterElement element = roster.GetElementCopyAtIndex(i);
                if (element.Character != shellTroop || element.WoundedNumber <= 0)
                {
                    continue;
                }

                // The man count is unchanged and the wounded count is reduced by all wounded
                // copies, which leaves every copy of this troop healthy. For example, 2 wounded
                // out of 4 become 4 healthy and healed is 2.
                roster.AddToCounts(
                    shellTroop,
                    0,
                    false,
                    -element.WoundedNumber,
                    0,
                    true,
                    -1);
                healed += element.WoundedNumber;
            }

            return healed;
        }

        /// <summary>
        /// Returns true when the hero was added to the roster, made Active, or healed.
        /// </summary>
        private static bool EnsureMainHeroShellDeployable(TroopRoster roster)
        {
            Hero hero = Hero.MainHero;
            CharacterObject heroCharacter = hero?.CharacterObject;
            if (hero == null || heroCharacter == null)
            {
                return false;
            }

            bool changed = false;
            if (!roster.Contains(heroCharacter))
            {
                roster.AddToCounts(heroCharacter, 1, false, 0, 0, true, -1);
                changed = true;
            }

            // A failed state change is logged and the hit-point repair still runs.
            try
            {
                var heroState = hero.HeroState;
                int aliveState = (int)Hero.CharacterStates.Active;
                if ((int)heroState != aliveState)
                {
                    hero.ChangeState(Hero.CharacterStates.Active);
                    changed = true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    "[BT SPECTATOR STANDIN] main hero state repair failed " +
                    "hero=" + (hero.StringId ?? "unknown") + ": " +
                    ex.GetType().Name + ": " + ex.Message);
            }

            // Together with the next line, the result is always MaxHitPoints. For example, a
            // maximum of 100 with a wounded limit of 20 gives max(21,100)=100, then
            // min(100,100)=100.
            int healthyHp = Math.Max(hero.WoundedHealthLimit + 1, hero.MaxHitPoints);
            healthyHp = Math.Min(healthyHp, hero.MaxHitPoints);
            // With a maximum of zero or below the target would be 0 or less, so it is raised to 1.
            if (healthyHp <= 0)
            {
                healthyHp = 1;
            }

            if (hero.IsWounded || hero.HitPoints < healthyHp)
            {
                hero.HitPoints = healthyHp;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Returns false when there is no main hero, when the hero already leads, or when
        /// validation refuses the change.
        /// </summary>
        private static bool EnsureLivingShellLeader(
            MobileParty party,
            TroopRoster roster,
            string battleId,
            string reason)
        {
            Hero hero = Hero.MainHero;
            CharacterObject heroCharacter = hero?.CharacterObject;
            if (hero == null || heroCharacter == null)
                return false;

            if (party.LeaderHero == hero)
                return false;

            string oldLeaderId = party.LeaderHero?.StringId ?? "none";

            string blockReason;
            // When validation refuses, the party is left as it is and a throttled message records
            // the validation reason and the hero's dead and prisoner flags.
            if (!PartyRosters.ValidateLeaderHero(
                    party,
                    hero,
                    out blockReason))
            {
                EmitLimited(
                    SlotKind.Value2,
                    "blocked|" + (party.StringId ?? "none") + "|" + blockReason + "|" + reason,
                    "[BT SPECTATOR STANDIN] shell leader repair blocked " +
                    "battleId=" + battleId + " reason=" + reason + " " +
                    "party=" + (party.StringId ?? "none") + " " +
                    "oldLeader=" + oldLeaderId + " " +
                    "targetLeader=" + (hero.StringId ?? "unknown") + " " +
                    "validation=" + blockReason + " " +
                    "active=" + party.IsActive + " " +
                    "mapEvent=" + (party.MapEvent != null ? 1 : 0) + " " +
                    "dead=" + (hero.IsDead ? 1 : 0) + " prisoner=" + (hero.IsPrisoner ? 1 : 0));
                return false;
            }

            bool changed = false;
            try
            {
                // The hero is added to the roster before ChangePartyLeader if it is not already
                // there.
                if (roster.GetTroopCount(heroCharacter) <= 0)
                {
                    roster.AddToCounts(heroCharacter, 1, false, 0, 0, true, -1);
                    changed = true;
                }

                party.ChangePartyLeader(hero);
                changed = true;
                EmitLimited(
                    SlotKind.Value1,
                    "repaired|" + (party.StringId ?? "none") + "|" + oldLeaderId + "|" + reason,
                    "[BT SPECTATOR STANDIN] repaired shell leader " +
                    "battleId=" + battleId + " reason=" + reason + " " +
                    "party=" + (party.StringId ?? "none") + " " +
                    "oldLeader=" + oldLeaderId + " " +
                    "newLeader=" + (hero.StringId ?? "unknown") + " " +
                    "members=" + roster.TotalManCount + " " +
                    "mapEvent=" + (party.MapEvent != null ? 1 : 0));
            }
            catch (Exception ex)
            {
                // The return value may still be true here if the hero was added to the roster
                // before the exception.
                EmitLimited(
                    SlotKind.Value2,
                    "failed|" + (party.StringId ?? "none") + "|" + oldLeaderId + "|" + reason,
                    "[BT SPECTATOR STANDIN] shell leader repair failed " +
                    "battleId=" + battleId + " reason=" + reason + " " +
                    "party=" + (party.StringId ?? "none") + " " +
                    "oldLeader=" + oldLeaderId + " " +
                    "targetLeader=" + (hero.StringId ?? "unknown") + " " +
                    "ex=" + ex.GetType().Name + ":" + ex.GetBaseException().Message);
            }

            return changed;
        }

        /// <summary>
        /// Writes the message to DiagnosticLog2 under the given slot only when the latch grants the
        /// key at the current UTC time with the ten-second interval.
        /// </summary>
        private static void EmitLimited(
            SlotKind kind,
            string key,
            string message)
        {
            if (RepairLeaderLatch.TryAcquire(key, DateTime.UtcNow, RepairLeaderLogInterval))
                DiagnosticLog2.Write(kind, message);
        }
    }
}

namespace BannerlordTogether.SpNativeBattle
{
    public sealed class SpNativeMountedPuppetController : TaleWorlds.MountAndBlade.AgentController
    {
    }
}
