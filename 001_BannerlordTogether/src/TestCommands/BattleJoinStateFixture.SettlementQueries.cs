/*
 * Answers test-command queries about the current state of one settlement and reports each answer
 * as an OperationStatus. TryResolve finds the settlement named by packet.TargetId and switches on
 * packet.Key. It builds the answer with the class's FailResult, ValueResult or TextResult helpers,
 * and some keys also use packet.AuxValue or packet.ExpectedInt. It returns false only when a
 * lookup fails, the settlement is the wrong kind, the volunteer key cannot be parsed, or the key
 * is unknown. Threshold and flag queries whose condition is not met still return true, with a
 * value of 0. Most garrison keys attach a BuildSettlementSnapshot string as detail text, and the
 * snapshot-dump key also writes that text to DiagnosticLog2.
 */
using System;
using System.Globalization;
using System.Linq;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Roster;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Returns true with the queried value in result, or false with a failure message in
        /// result; the caller must check the return value before trusting the value.
        /// </summary>
        private static bool TryResolve(TestCommandPacket packet, out OperationStatus result)
        {
            // The settlement lookup runs before the key is examined, so a bad TargetId is reported
            // as "not found" even when the key is also unsupported.
            Settlement settlement = Settlement.Find(packet.TargetId);
            if (settlement == null)
            {
                result = BattleJoinStateFixture.FailResult($"settlement '{packet.TargetId}' not found");
                return false;
            }

            switch (packet.Key)
            {
                case "item_count":
                {
                    // AuxValue holds the item's object id here; the answer is that item's count in
                    // the settlement's own ItemRoster.
                    ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(packet.AuxValue);
                    if (item == null)
                    {
                        result = BattleJoinStateFixture.FailResult($"item '{packet.AuxValue}' not found");
                        return false;
                    }
                    // A null second argument means the result carries no extra detail text.
                    result = BattleJoinStateFixture.ValueResult(settlement.ItemRoster.GetItemNumber(item), null);
                    return true;
                }
                case "hearth":
                    // Each of the four village keys repeats this guard, so settlement.Village is
                    // read only after IsVillage is confirmed.
                    if (!settlement.IsVillage)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a village");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Village.Hearth, null);
                    return true;
                case "trade_tax":
                    if (!settlement.IsVillage)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a village");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Village.TradeTaxAccumulated, null);
                    return true;
                case "village_gold":
                    if (!settlement.IsVillage)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a village");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Village.Gold, null);
                    return true;
                case "village_militia":
                    if (!settlement.IsVillage)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a village");
                        return false;
                    }
                    // Militia is read from the settlement itself rather than from its Village, so
                    // it matches the town_militia key.
                    result = BattleJoinStateFixture.ValueResult(settlement.Militia, null);
                    return true;
                case "town_security":
                    // The town keys let castles through as well as towns before reading
                    // settlement.Town, even though the failure text mentions only towns.
                    if (!settlement.IsTown && !settlement.IsCastle)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a town");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Town.Security, null);
                    return true;
                case "town_loyalty":
                    if (!settlement.IsTown && !settlement.IsCastle)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a town");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Town.Loyalty, null);
                    return true;
                case "town_prosperity":
                    if (!settlement.IsTown && !settlement.IsCastle)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a town");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Town.Prosperity, null);
                    return true;
                case "town_gold":
                    if (!settlement.IsTown && !settlement.IsCastle)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a town");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Town.Gold, null);
                    return true;
                case "town_food":
                    if (!settlement.IsTown && !settlement.IsCastle)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a town");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Town.FoodStocks, null);
                    return true;
                case "town_militia":
                    if (!settlement.IsTown && !settlement.IsCastle)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a town");
                        return false;
                    }
                    result = BattleJoinStateFixture.ValueResult(settlement.Militia, null);
                    return true;
                case "owner_clan_is_player":
                {
                    // The detail text is the owner clan's id, or the literal "null" when there is
                    // no owner; settlement_owner_is_local_player_clan gives an empty string in
                    // that case instead.
                    bool isPlayerClan = settlement.OwnerClan == Clan.PlayerClan;
                    string ownerClanId = settlement.OwnerClan?.StringId ?? "null";
                    result = BattleJoinStateFixture.ValueResult(isPlayerClan ? 1 : 0, ownerClanId);
                    return true;
                }
                case "owner_clan_id":
                    // The result is the same as settlement_owner_clan_id: an empty string when the
                    // settlement has no owner clan.
                    result = BattleJoinStateFixture.TextResult(settlement.OwnerClan?.StringId ?? "");
                    return true;
                case "current_siege_state":
                    // Reports the enum member name as text, not its number.
                    result = BattleJoinStateFixture.TextResult(settlement.CurrentSiegeState.ToString());
                    return true;
                case "lords_hall_defender_priority_at_least":
                {
                    // The map event is chosen in order of priority: the player's map event first,
                    // then the main party's, then the settlement party's; it may still be null,
                    // and in that case the counting helper is left to report the reason.
                    MapEvent mapEvent = MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent ?? settlement.Party?.MapEvent;
                    bool counted = SceneIdentityBuilder.TryCountLordsHallDefenders(mapEvent, out int defenderCount, out string reason);
                    // For example, with ExpectedInt 3 a count of 4 gives 1; if counting fails the
                    // answer is 0 whatever defenderCount holds.
                    bool reached = counted && defenderCount >= packet.ExpectedInt;
                    // Repeats the same fallback chain so the detail names the event that was
                    // actually used; it is empty when no event exists.
                    string mapEventId = MapEvent.PlayerMapEvent?.StringId
                        ?? MobileParty.MainParty?.MapEvent?.StringId
                        ?? settlement.Party?.MapEvent?.StringId
                        ?? "";
                    // Detail example: "priority=4;got=1;reason=...;state=...;mapEvent=..." lets a
                    // failing check show both the count and why counting may have failed.
                    result = BattleJoinStateFixture.ValueResult(
                        reached ? 1 : 0,
                        $"priority={defenderCount};got={(counted ? 1 : 0)};reason={reason};state={settlement.CurrentSiegeState};mapEvent={mapEventId}");
                    return true;
                }
                case "siege_active":
                    // Reports 1 only when a siege event exists and it has a besieger camp.
                    result = BattleJoinStateFixture.ValueResult(settlement.SiegeEvent?.BesiegerCamp != null ? 1 : 0, null);
                    return true;
                case "hideout_defender_count":
                {
                    // The count comes from CountLocalDefenders, and DescribeHideoutState turns
                    // that same count into the detail text.
                    int defenderCount = BattleJoinStateFixture.CountLocalDefenders(settlement);
                    result = BattleJoinStateFixture.ValueResult(defenderCount, BattleJoinStateFixture.DescribeHideoutState(settlement, defenderCount));
                    return true;
                }
                case "hideout_defender_count_at_least":
                {
                    int defenderCount = BattleJoinStateFixture.CountLocalDefenders(settlement);
                    // Reports only whether the threshold is met, for example 1 for 5 defenders
                    // against ExpectedInt 5; the detail still holds the real count.
                    result = BattleJoinStateFixture.ValueResult(defenderCount >= packet.ExpectedInt ? 1 : 0, BattleJoinStateFixture.DescribeHideoutState(settlement, defenderCount));
                    return true;
                }
                case "hideout_deactivated":
                {
                    int defenderCount = BattleJoinStateFixture.CountLocalDefenders(settlement);
                    // All five conditions must hold, so any settlement that is not a hideout
                    // always reports 0.
                    bool deactivated = settlement.IsHideout
                        && settlement.Hideout != null
                        && defenderCount == 0
                        && !settlement.IsVisible
                        && !settlement.Hideout.IsSpotted;
                    result = BattleJoinStateFixture.ValueResult(deactivated ? 1 : 0, BattleJoinStateFixture.DescribeHideoutState(settlement, defenderCount));
                    return true;
                }
                case "active_siege_assault":
                {
                    // Only the settlement party's own map event is checked here, unlike the
                    // lord's-hall key, which also falls back to the player's event.
                    MapEvent mapEvent = settlement.Party?.MapEvent;
                    // The event must be unfinished, must be a siege assault, and must name this
                    // same settlement, compared as an exact ordinal string match.
                    bool active = mapEvent != null
                        && !mapEvent.IsFinalized
                        && mapEvent.IsSiegeAssault
                        && string.Equals(mapEvent.MapEventSettlement?.StringId ?? "", settlement.StringId, StringComparison.Ordinal);
                    // The detail is the event type's name, so a test can tell a different kind of
                    // battle apart from having no event at all.
                    string eventType = mapEvent != null ? mapEvent.EventType.ToString() : "";
                    result = BattleJoinStateFixture.ValueResult(active ? 1 : 0, eventType);
                    return true;
                }
                case "siege_besieger_leader_id":
                    // An empty string means one of the links is missing: the siege, the camp, the
                    // leader party or its leader hero.
                    result = BattleJoinStateFixture.TextResult(settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.LeaderHero?.StringId ?? "");
                    return true;
                case "siege_besieger_party_count":
                {
                    // Counts the parties in the besieger camp that take part as the Siege battle
                    // type; it is 0 when there is no siege or no camp.
                    int partyCount = settlement.SiegeEvent?.BesiegerCamp?.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)?.Count() ?? 0;
                    result = BattleJoinStateFixture.ValueResult(partyCount, null);
                    return true;
                }
                case "garrison_count":
                {
                    // This key fails for other kinds of settlement rather than reporting 0, unlike
                    // the settlement_garrison_* keys below.
                    if (!settlement.IsTown && !settlement.IsCastle)
                    {
                        result = BattleJoinStateFixture.FailResult("settlement is not a town or castle");
                        return false;
                    }
                    // AuxValue holds the troop's character id here; a town without a garrison
                    // party counts 0 of that troop.
                    CharacterObject troop = MBObjectManager.Instance.GetObject<CharacterObject>(packet.AuxValue);
                    if (troop == null)
                    {
                        result = BattleJoinStateFixture.FailResult($"troop '{packet.AuxValue}' not found");
                        return false;
                    }
                    int troopCount = settlement.Town.GarrisonParty?.MemberRoster.GetTroopCount(troop) ?? 0;
                    result = BattleJoinStateFixture.ValueResult(troopCount, null);
                    return true;
                }
                case "settlement_owner_clan_id":
                    result = BattleJoinStateFixture.TextResult(settlement.OwnerClan?.StringId ?? "");
                    return true;
                case "settlement_owner_is_local_player_clan":
                    // Same test as owner_clan_is_player, but an empty string stands for a missing
                    // owner clan in the detail.
                    result = BattleJoinStateFixture.ValueResult(settlement.OwnerClan == Clan.PlayerClan ? 1 : 0, settlement.OwnerClan?.StringId ?? "");
                    return true;
                case "settlement_map_faction_id":
                    result = BattleJoinStateFixture.TextResult(settlement.MapFaction?.StringId ?? "");
                    return true;
                case "settlement_garrison_total":
                    // The garrison keys use null-conditional access on Town, so villages, hideouts
                    // and settlements with no garrison report 0 instead of failing.
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.MemberRoster.TotalManCount ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_total_at_least":
                {
                    int total = settlement.Town?.GarrisonParty?.MemberRoster.TotalManCount ?? 0;
                    // AuxValue is passed through to the snapshot builder for every garrison key,
                    // so the detail text depends on it.
                    string snapshot = BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue);
                    result = BattleJoinStateFixture.ValueResult(
                        total >= packet.ExpectedInt ? 1 : 0,
                        $"{snapshot};minimum={packet.ExpectedInt.ToString(CultureInfo.InvariantCulture)}");
                    return true;
                }
                case "settlement_garrison_healthy":
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.MemberRoster.TotalHealthyCount ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_wounded":
                {
                    TroopRoster roster = settlement.Town?.GarrisonParty?.MemberRoster;
                    // Wounded count is the total minus the healthy count, kept at 0 or above; for
                    // example 50 men with 42 healthy gives 8.
                    int wounded = roster == null ? 0 : Math.Max(0, roster.TotalManCount - roster.TotalHealthyCount);
                    result = BattleJoinStateFixture.ValueResult(wounded, BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                }
                case "settlement_garrison_stacks":
                    // Count is the number of roster entries (stacks of one troop type), not the
                    // number of men.
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.MemberRoster.Count ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_roster_hash":
                    result = BattleJoinStateFixture.TextResult(BattleJoinStateFixture.ComputeGarrisonHash(settlement));
                    // The hash is the result's text value; ObservedValue is set afterwards so the
                    // snapshot travels with the hash.
                    result.ObservedValue = BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue);
                    return true;
                case "settlement_garrison_total_wage":
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.TotalWage ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_party_trade_gold":
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.PartyTradeGold ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_party_size_limit":
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.Party?.PartySizeLimit ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_payment_limit":
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.PaymentLimit ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_available_wage_budget":
                    result = BattleJoinStateFixture.ValueResult(
                        settlement.Town?.GarrisonParty?.GetAvailableWageBudget() ?? 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_has_limited_wage":
                    result = BattleJoinStateFixture.ValueResult(
                        (settlement.Town?.GarrisonParty?.HasLimitedWage() ?? false) ? 1 : 0,
                        BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_finance_snapshot":
                    // Returns the snapshot itself as the text value, with no numeric result.
                    result = BattleJoinStateFixture.TextResult(BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue));
                    return true;
                case "settlement_garrison_snapshot_dump":
                {
                    string snapshot = BattleJoinStateFixture.BuildSettlementSnapshot(settlement, packet.AuxValue);
                    // Writes the snapshot to the diagnostic log under a fixed tag and always
                    // reports 1, so this key acts as a logging step rather than a check.
                    DiagnosticLog2.Write($"[BT TEST] GarrisonSnapshot {snapshot}");
                    result = BattleJoinStateFixture.ValueResult(1, snapshot);
                    return true;
                }
                case "volunteer_type":
                {
                    // AuxValue is split into a notable's hero id and an index into that notable's
                    // volunteer slots; a key that cannot be parsed fails before any hero search.
                    if (!BattleJoinStateFixture.ParseFactionIndexPair(packet.AuxValue, out string notableId, out int volunteerIndex))
                    {
                        result = BattleJoinStateFixture.FailResult($"invalid volunteer key '{packet.AuxValue}'");
                        return false;
                    }
                    // Searches heroes for an exact StringId match; a missing hero and a hero with
                    // no volunteer list both produce the same "not found" failure.
                    Hero notable = Hero.FindFirst(hero => hero.StringId == notableId);
                    if (notable?.VolunteerTypes == null)
                    {
                        result = BattleJoinStateFixture.FailResult($"notable '{notableId}' not found");
                        return false;
                    }
                    // An empty volunteer slot gives an empty string rather than a failure.
                    string volunteerId = notable.VolunteerTypes[volunteerIndex]?.StringId ?? "";
                    result = BattleJoinStateFixture.TextResult(volunteerId);
                    return true;
                }
                default:
                    // Unknown keys fail with the key in the message, after the settlement lookup
                    // has already succeeded.
                    result = BattleJoinStateFixture.FailResult($"unsupported settlement key '{packet.Key}'");
                    return false;
            }
        }
    }
}
