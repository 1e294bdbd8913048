/*
 * Turns the end of the current player encounter into a BattleResultPacket for the host to send.
 * Build reads the map event from PlayerEncounter.Battle once and passes it to three helpers.
 * ResolveOutcome picks the outcome from the mission flags and the map event. BuildPartyResults
 * walks the parties on both sides and asks BuildPartyEntry for killed and wounded counts per
 * troop. BuildHeroResults reports each hero's health. Party casualties come from the optional
 * ledger, plus a roster comparison against preBattleRosters for losses the ledger did not record;
 * with no map event both arrays are empty.
 */
using System;
using System.Collections.Generic;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using BannerlordTogether.SpNativeBattle;
using BattleResultPacket = BannerlordTogether.SpNativeBattle.BattleResultPacket;

namespace TestCommands
{
    /// <summary>
    /// Builds the host's battle result packet from the finished mission, the parties of
    /// the current map event and the optional casualty ledger.
    /// </summary>
    internal static class BattleResultBuilder
    {
        /// <summary>
        /// preBattleRosters maps a party string id to troop string ids and their head counts before
        /// the fight. It must not be null once any party is processed, because BuildPartyEntry
        /// calls TryGetValue on it. Each hero id and flag pair names a hero to report as downed,
        /// whatever its current hit points.
        /// </summary>
        public static BattleResultPacket Build(
            MissionResult missionResult,
            string battleId,
            Dictionary<string, Dictionary<string, int>> preBattleRosters,
            AgentStateCounter casualtyLedger = null,
            bool firstHeroDowned = false,
            string firstHeroId = null,
            bool secondHeroDowned = false,
            string secondHeroId = null)
        {
            MapEvent battle = PlayerEncounter.Battle;
            byte outcome = (byte)ResolveOutcome(missionResult, battle);
            // This is false both when the host side defends and when there is no map event.
            bool hostSideWasAttacker =
                battle != null && battle.PlayerSide == BattleSideEnum.Attacker;
            return new BattleResultPacket
            {
                BattleId = battleId ?? "",
                Outcome = outcome,
                HostSideWasAttacker = hostSideWasAttacker,
                PartyResults = BuildPartyResults(battle, preBattleRosters, casualtyLedger),
                HeroResults = BuildHeroResults(
                    battle,
                    firstHeroDowned,
                    firstHeroId,
                    secondHeroDowned,
                    secondHeroId)
            };
        }

        private static BattleOutcomeKind ResolveOutcome(MissionResult missionResult, MapEvent battle)
        {
            // The checks run in a fixed priority: a defeat flag beats a retreat flag, which beats
            // a victory flag. So a result with both PlayerDefeated and PlayerVictory set yields
            // HostSideLost.
            if (missionResult.PlayerDefeated)
                return BattleOutcomeKind.HostSideLost;
            if (missionResult.EnemyRetreated)
                return BattleOutcomeKind.EnemyRetreated;
            if (missionResult.PlayerVictory)
                return BattleOutcomeKind.HostSideWon;
            // The map event's WinningSide decides only when no mission flag is set. A WinningSide
            // of None and a null map event both fall through to HostSideRetreated.
            if (battle != null && battle.WinningSide != BattleSideEnum.None)
            {
                if (battle.PlayerSide != battle.WinningSide)
                    return BattleOutcomeKind.HostSideLost;
                return BattleOutcomeKind.HostSideWon;
            }
            return BattleOutcomeKind.HostSideRetreated;
        }

        private static BattleResultPartyEntry[] BuildPartyResults(
            MapEvent battle,
            Dictionary<string, Dictionary<string, int>> preBattleRosters,
            AgentStateCounter casualtyLedger)
        {
            if (battle == null)
                return new BattleResultPartyEntry[0];

            var entries = new List<BattleResultPartyEntry>();
            // Attackers are walked first, then defenders, so entries are ordered by side and then
            // by the map event's party order.
            for (int sideIndex = 0; sideIndex < 2; sideIndex++)
            {
                BattleSideEnum side = sideIndex == 0
                    ? BattleSideEnum.Attacker
                    : BattleSideEnum.Defender;
                MapEventSide mapEventSide = battle.GetMapEventSide(side);
                if (mapEventSide == null)
                    continue;

                foreach (MapEventParty mapEventParty in mapEventSide.Parties)
                {
                    PartyBase party = mapEventParty.Party;
                    // Parties with no mobile party or an empty string id are left out, since both
                    // the entry and the ledger lookups are keyed by that id.
                    if (party?.MobileParty == null)
                        continue;
                    string partyId = party.MobileParty.StringId ?? "";
                    if (string.IsNullOrEmpty(partyId))
                        continue;

                    BattleResultPartyEntry entry;
                    BuildPartyEntry(party, side, partyId, preBattleRosters, casualtyLedger, out entry);
                    entries.Add(entry);
                }
            }
            return entries.ToArray();
        }

        private static void BuildPartyEntry(
            PartyBase party,
            BattleSideEnum side,
            string partyId,
            Dictionary<string, Dictionary<string, int>> preBattleRosters,
            AgentStateCounter casualtyLedger,
            out BattleResultPartyEntry entry)
        {
            // remaining counts the current non-hero troops per troop id, and the same id in
            // several roster elements is summed. Heroes are skipped here because BuildHeroResults
            // reports them separately.
            var remaining = new Dictionary<string, int>();
            TroopRoster roster = party.MobileParty?.MemberRoster;
            if (roster != null)
            {
                int count = roster.Count;
                for (int index = 0; index < count; index++)
                {
                    TroopRosterElement element = roster.GetElementCopyAtIndex(index);
                    CharacterObject character = element.Character;
                    if (character == null)
                        continue;
                    string troopId = character.StringId ?? "";
                    if (string.IsNullOrEmpty(troopId) || character.IsHero)
                        continue;
                    if (!remaining.ContainsKey(troopId))
                        remaining[troopId] = 0;
                    remaining[troopId] += element.Number;
                }
            }

            Dictionary<string, int> beforeBattle;
            // beforeBattle stays null when the party has no snapshot, and that skips the fallback
            // step below.
            preBattleRosters.TryGetValue(partyId, out beforeBattle);

            var killed = new List<BattleResultTroopCasualty>();
            var wounded = new List<BattleResultTroopCasualty>();
            if (casualtyLedger != null)
            {
                // Ledger counts are taken as they are: each troop's Count4 is added to killed and
                // its Count3 to wounded.
                foreach (KeyValuePair<string, AgentStateCounter.AgentStateCount> pair in
                         casualtyLedger.Enumerate(partyId))
                {
                    AddCasualties(killed, pair.Key, pair.Value.Count4);
                    AddCasualties(wounded, pair.Key, pair.Value.Count3);
                }
            }

            // As a fallback, any drop in a troop's count that the ledger's Count4 does not cover
            // is added to killed. For example, 20 before, 14 remaining and a Count4 of 4 give
            // missing 6 and unrecorded 2, so killed holds 4 + 2 = 6 for that troop. A troop gone
            // from the roster counts as 0 remaining, and troops absent from the snapshot are not
            // compared.
            int fallbackKilled = 0;
            if (beforeBattle != null)
            {
                foreach (KeyValuePair<string, int> pair in beforeBattle)
                {
                    int afterBattle;
                    int missing = pair.Value -
                        (remaining.TryGetValue(pair.Key, out afterBattle) ? afterBattle : 0);
                    AgentStateCounter.AgentStateCount recorded =
                        default(AgentStateCounter.AgentStateCount);
                    // With no ledger the call is skipped, and recorded keeps its default value.
                    casualtyLedger?.TryGet(partyId, pair.Key, out recorded);
                    int unrecorded = missing - recorded.Count4;
                    // A zero or negative difference, such as a roster that grew, adds nothing to
                    // killed.
                    if (unrecorded > 0)
                    {
                        AddCasualties(killed, pair.Key, unrecorded);
                        fallbackKilled += unrecorded;
                    }
                }
            }

            // The ledger totals feed only the diagnostic line below and do not change the entry.
            AgentStateCounter.AgentStateTotals totals = casualtyLedger == null
                ? default(AgentStateCounter.AgentStateTotals)
                : casualtyLedger.Totals(partyId);

            DiagnosticLog2.Write(
                string.Format("[HOST SPNATIVE CASUALTY] result party={0} side={1} ", partyId, side) +
                string.Format("ledgerKilled={0} ledgerWounded={1} ", totals.Total4, totals.Total3) +
                string.Format("ledgerRouted={0} ledgerOther={1} ", totals.Total2, totals.TotalOther) +
                string.Format("fallbackKilled={0} sendKilled={1} ", fallbackKilled, SumCasualties(killed)) +
                string.Format("sendWounded={0} rosterTotal={1} ", SumCasualties(wounded), roster?.TotalManCount ?? 0) +
                string.Format("rosterWounded={0}", roster?.TotalWounded ?? 0));

            // SideIndex is 0 for attackers and 1 for defenders, matching the loop order in
            // BuildPartyResults.
            entry = new BattleResultPartyEntry
            {
                PartyStringId = partyId,
                SideIndex = (byte)(side == BattleSideEnum.Attacker ? 0 : 1),
                Killed = killed.ToArray(),
                Wounded = wounded.ToArray()
            };
        }

        private static void AddCasualties(
            List<BattleResultTroopCasualty> casualties,
            string troopId,
            int count)
        {
            // Empty ids and non-positive counts are ignored, so callers can pass raw differences.
            if (string.IsNullOrEmpty(troopId) || count <= 0)
                return;

            // Entries are merged by troop id with a linear scan, keeping one entry per troop.
            // Counts are clamped at ushort.MaxValue, so an existing 65530 plus 10 is stored as
            // 65535.
            for (int index = 0; index < casualties.Count; index++)
            {
                if (casualties[index].TroopStringId == troopId)
                {
                    BattleResultTroopCasualty casualty = casualties[index];
                    casualty.Count = (ushort)Math.Min(ushort.MaxValue, casualty.Count + count);
                    casualties[index] = casualty;
                    return;
                }
            }
            casualties.Add(new BattleResultTroopCasualty
            {
                TroopStringId = troopId,
                Count = (ushort)Math.Min(ushort.MaxValue, count)
            });
        }

        /// <summary>
        /// This sums into an int for the diagnostic line only.
        /// </summary>
        private static int SumCasualties(List<BattleResultTroopCasualty> casualties)
        {
            int total = 0;
            foreach (BattleResultTroopCasualty casualty in casualties)
                total += casualty.Count;
            return total;
        }

        private static BattleResultHeroEntry[] BuildHeroResults(
            MapEvent battle,
            bool firstHeroDowned,
            string firstHeroId,
            bool secondHeroDowned,
            string secondHeroId)
        {
            if (battle == null)
                return new BattleResultHeroEntry[0];

            var heroes = new List<BattleResultHeroEntry>();
            bool firstHeroFound = false;
            bool secondHeroFound = false;
            // Every hero found in a mobile party roster on either side gets an entry, not only the
            // two named heroes.
            for (int sideIndex = 0; sideIndex < 2; sideIndex++)
            {
                BattleSideEnum side = sideIndex == 0
                    ? BattleSideEnum.Attacker
                    : BattleSideEnum.Defender;
                MapEventSide mapEventSide = battle.GetMapEventSide(side);
                if (mapEventSide == null)
                    continue;

                foreach (MapEventParty mapEventParty in mapEventSide.Parties)
                {
                    TroopRoster roster = mapEventParty.Party?.MobileParty?.MemberRoster;
                    if (roster == null)
                        continue;

                    int count = roster.Count;
                    for (int index = 0; index < count; index++)
                    {
                        TroopRosterElement element = roster.GetElementCopyAtIndex(index);
                        if (element.Character == null || !element.Character.IsHero)
                            continue;
                        Hero hero = element.Character.HeroObject;
                        if (hero == null)
                            continue;

                        string heroId = hero.StringId ?? "";
                        // A hero counts as downed only when its flag is set and its non-empty id
                        // equals the hero's string id.
                        bool isFirstDowned = firstHeroDowned &&
                            !string.IsNullOrEmpty(firstHeroId) && heroId == firstHeroId;
                        bool isSecondDowned = secondHeroDowned &&
                            !string.IsNullOrEmpty(secondHeroId) && heroId == secondHeroId;
                        if (isFirstDowned)
                            firstHeroFound = true;
                        if (isSecondDowned)
                            secondHeroFound = true;

                        // Downed heroes are sent with zero health and marked wounded. Other heroes
                        // send hit points over max hit points, so 45 of 100 gives 0.45, or 0 when
                        // the max is not positive. Died is false in every entry this method
                        // builds.
                        bool downed = isFirstDowned || isSecondDowned;
                        heroes.Add(new BattleResultHeroEntry
                        {
                            HeroStringId = heroId,
                            HpFraction = downed
                                ? 0f
                                : hero.MaxHitPoints > 0
                                    ? (float)hero.HitPoints / hero.MaxHitPoints
                                    : 0f,
                            Wounded = downed || hero.IsWounded,
                            Died = false
                        });
                    }
                }
            }

            // A downed hero found in no roster is still reported with zero health and marked
            // wounded, so its downed state reaches the packet.
            if (firstHeroDowned && !firstHeroFound && !string.IsNullOrEmpty(firstHeroId))
            {
                heroes.Add(new BattleResultHeroEntry
                {
                    HeroStringId = firstHeroId,
                    HpFraction = 0f,
                    Wounded = true,
                    Died = false
                });
            }
            if (secondHeroDowned && !secondHeroFound && !string.IsNullOrEmpty(secondHeroId))
            {
                heroes.Add(new BattleResultHeroEntry
                {
                    HeroStringId = secondHeroId,
                    HpFraction = 0f,
                    Wounded = true,
                    Died = false
                });
            }
            return heroes.ToArray();
        }
    }
}
