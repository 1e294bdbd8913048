/*
 * Test-fixture helpers for hideout and clan-party scenarios. They build sorted, comma-joined
 * signature strings that describe clan caravans, war parties, hero groups, sync-authority
 * mismatches and commander-slot capacity. They also drive a hideout through setup, menu entry and
 * clearing. EnterHideoutMenuProbe calls PrepareHideout, which may spawn a bandit fixture and top
 * up the main party before the encounter starts. ClearHideoutDefenders destroys the same bandit
 * parties and hides the hideout again. Result values come from TextResult and WithBaseline, where
 * 1 means the checked condition held and 0 means it did not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        private static int CountCaravanOwners(out string sig)
        {
            // With no player clan the signature is a fixed marker and the count is zero, so
            // callers always receive a non-null string.
            if (Clan.PlayerClan == null) { sig = "clan=none"; return 0; }
            // Keeps living clan heroes tied to the player clan by clan, map faction or party clan,
            // collects their caravans, and dedups by party id. The returned count is therefore
            // distinct caravan parties, not owners, so one hero owning two caravans counts 2.
            // Caravans without a MobileParty are dropped.
            var owners = Clan.PlayerClan.Heroes
                .Where(h => h != null && !h.IsDead && (h.Clan == Clan.PlayerClan || h.MapFaction == Clan.PlayerClan || h.PartyBelongedTo?.ActualClan == Clan.PlayerClan))
                .SelectMany(h => h.OwnedCaravans)
                .Where(c => c?.MobileParty != null)
                .Select(c => c.MobileParty.StringId)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            // Ordinal sorting above makes the signature stable across runs and machines, so two
            // signatures can be compared as strings.
            sig = string.Join(",", owners);
            return owners.Count;
        }

        /// <summary>
        /// Reports whether the given party is known to the player clan under the given kind,
        /// returning false for a missing clan or any kind other than Caravan and WarParty.
        /// </summary>
        private static bool DescribePartyKind(WorldPartyKind kind, MobileParty party, out string sig)
        {
            if (Clan.PlayerClan == null) { sig = "clan=none"; return false; }
            if (kind == WorldPartyKind.Caravan)
            {
                // Lists every clan hero whose caravans include this exact party; the result is
                // true only if at least one owner is found.
                var owners = Clan.PlayerClan.Heroes
                    .Where(h => h != null)
                    .Where(h => h.OwnedCaravans.Any(c => c?.MobileParty == party))
                    .Select(h => h.StringId)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList();
                sig = "kind=Caravan;party=" + party.StringId + ";owners=" + string.Join(",", owners);
                return owners.Count > 0;
            }
            if (kind == WorldPartyKind.WarParty)
            {
                // A war party counts as visible only when one of the clan's war-party components
                // points at this same MobileParty instance.
                var visible = Clan.PlayerClan.WarPartyComponents.Any(c => c.MobileParty == party);
                sig = "kind=WarParty;party=" + party.StringId + ";visible=" + visible;
                return visible;
            }
            sig = "kind=" + kind + ";unsupported";
            return false;
        }

        /// <summary>
        /// A null hero sequence is treated as empty, giving an empty signature and a sum of zero.
        /// </summary>
        private static int CountHeroGroups(IEnumerable<Hero> heroes, out string sig)
        {
            // Groups heroes by the id text from DelegateCache and keeps the groups it marks as
            // multiple. Each kept group becomes one formatted entry, and the return value sums
            // DelegateCache.Instance.ParseTrailingCountMinusOne over those entries.
            var ids = (heroes ?? Enumerable.Empty<Hero>())
                .Where(DelegateCache.Instance.HasHeroValue)
                .GroupBy(DelegateCache.Instance.GetHeroIdText, StringComparer.Ordinal)
                .Where(DelegateCache.Instance.HasNamedGroupMultiple)
                .Select(DelegateCache.Instance.FormatGroupKeyCount)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            sig = string.Join(",", ids);
            return ids.Sum(DelegateCache.Instance.ParseTrailingCountMinusOne);
        }

        private static string DescribeWarParties(Clan clan)
        {
            if (clan == null) return "clan=none";
            // Only components with a live MobileParty contribute, sorted ordinally; an empty clan
            // list yields an empty string, not "clan=none".
            return string.Join(",", clan.WarPartyComponents.Where(war => war.MobileParty != null).Select(war => war.MobileParty.StringId).OrderBy(x => x, StringComparer.Ordinal));
        }

        private static int ListUnsyncedParties(Clan clan, out string sig)
        {
            sig = "";
            if (clan?.WarPartyComponents == null) return 0;
            // Maps the session role to a layer: Value1 for host, Value2 for client, Value0
            // otherwise.
            LayerKind local = CoopSession.IsHost ? LayerKind.Value1 : CoopSession.IsClient ? LayerKind.Value2 : LayerKind.Value0;
            var issues = new List<string>();
            foreach (WarPartyComponent war in clan.WarPartyComponents)
            {
                MobileParty party = war?.MobileParty;
                // The main party is skipped even when it appears among the clan's war-party
                // components.
                if (party == null || party == MobileParty.MainParty) continue;
                // A ghost party is recorded and not checked further for authority.
                if (IsGhostParty(party)) { issues.Add(party.StringId + ":ghost"); continue; }
                ulong syncId; WorldPartyKind kind;
                // Flags a registered war party only when this side has a role and the entry's
                // authority is set and differs from it. For example, a host (Value1) looking at an
                // entry owned by Value2 reports "id:sync=N:owner=Value2"; in solo play nothing is
                // ever flagged.
                if (WorldPartyRegistry.TryGetRegisteredParty(party, out syncId, out kind) && kind == WorldPartyKind.WarParty && WorldPartyRegistry.TryGetEntry(syncId, out var entry) && local != LayerKind.Value0 && entry.Authority != LayerKind.Value0 && entry.Authority != local)
                    issues.Add(party.StringId + ":sync=" + syncId + ":owner=" + entry.Authority);
            }
            sig = string.Join(",", issues.OrderBy(x => x, StringComparer.Ordinal));
            return issues.Count;
        }

        private static IEnumerable<Hero> GetClanHeroes(Clan clan)
        {
            if (clan == null) return Enumerable.Empty<Hero>();
            // Union removes heroes listed both as clan heroes and companions. The enabled check
            // applies only to clan.Heroes, while CanLeadFreeParty filters both sources.
            return clan.Heroes.Where(DelegateCache.Instance.IsHeroEnabled).Union(clan.Companions).Where(DelegateCache.Instance.CanLeadFreeParty);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the signature: no clan, main
        /// party at sea or on a raft, no free commander slot, no candidate hero, then gold.
        /// </summary>
        private static bool CheckPartyCapacity(out string sig)
        {
            var player = Clan.PlayerClan;
            if (player == null) { sig = "clan=none"; return false; }
            var candidates = GetClanHeroes(player).ToList();
            if ((MobileParty.MainParty?.IsCurrentlyAtSea ?? false) || (MobileParty.MainParty?.IsInRaftState ?? false))
            {
                sig = "main-party-sailing"; return false;
            }
            int slots = player.CommanderLimit;
            int occupied = player.WarPartyComponents.Count;
            // Slots are the commander limit minus existing war-party components; with limit 3 and
            // 3 components, 3 - 3 = 0 and the check fails.
            if (slots - occupied <= 0)
            {
                sig = "no-empty-slots limit=" + slots + ";count=" + occupied + ";parties=" + DescribeWarParties(player); return false;
            }
            if (candidates.Count == 0) { sig = "no-available-heroes"; return false; }
            // A missing finance model gives a threshold of 0, so any non-negative clan gold
            // passes.
            int threshold = Campaign.Current?.Models?.ClanFinanceModel?.PartyGoldLowerThreshold ?? 0;
            // Candidates are already known to be non-empty here, so this reduces to comparing clan
            // gold with the threshold.
            if (!candidates.Any(_ => player.Gold >= threshold)) { sig = "not-enough-gold threshold=" + threshold; return false; }
            sig = "ok slots=" + (slots - occupied) + ";candidates=" + candidates.Count + ";parties=" + DescribeWarParties(player);
            return true;
        }

        /// <summary>
        /// Splits at the first '|' only: "a|b|c" gives leader "a" and party "b|c", text without '|'
        /// becomes the leader with an empty party, and null gives two empty strings.
        /// </summary>
        private static void SplitPipePair(string text, out string leader, out string party)
        {
            int split = (text ?? "").IndexOf('|');
            if (split < 0) { leader = text ?? ""; party = ""; return; }
            leader = text.Substring(0, split);
            party = text.Substring(split + 1);
        }

        private static List<string> FindOwnedSyncParties(string heroId, string clanId)
        {
            // The filter object carries the hero and clan ids so its match method can be passed as
            // a delegate in the query below.
            CaravanFilter filter = new CaravanFilter();
            filter.heroId = heroId;
            filter.clanId = clanId;
            // Registry entries pass through the DelegateCache predicates and formatters and are
            // sorted ordinally, so repeated calls over the same registry give identical lists.
            return WorldPartyRegistry.Entries()
                .Where(DelegateCache.Instance.IsWarPartyKind)
                .Select(DelegateCache.Instance.CreateCaravanPair)
                .Where(DelegateCache.Instance.IsPairPartyActiveGeneric)
                .Where(filter.MatchesCaravanOwnerIds)
                .Select(DelegateCache.Instance.FormatPairKey)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
        }

        private static List<string> FindOwnedWarParties(string heroId, string homeSettlementId)
        {
            // The matcher carries the hero id and home settlement id for the
            // MatchesCaravanHeroAndHome predicate used below.
            CaravanHeroHomeMatcher matcher = new CaravanHeroHomeMatcher();
            matcher.heroId = heroId;
            matcher.homeSettlementId = homeSettlementId;
            return WorldPartyRegistry.Entries()
                .Where(DelegateCache.Instance.IsCaravanKind)
                .Select(DelegateCache.Instance.CreateWarPair)
                .Where(DelegateCache.Instance.IsWarPairActive)
                .Where(matcher.MatchesCaravanHeroAndHome)
                .Select(DelegateCache.Instance.FormatWarPairKey)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
        }

        private static bool ClearHideoutDefenders(string settlementId, out OperationStatus result, out string message)
        {
            result = TextResult("");
            message = "";
            Settlement settlement = Settlement.Find(settlementId);
            // Both a Hideout component and the IsHideout flag are required before anything is
            // destroyed.
            if (settlement?.Hideout == null || !settlement.IsHideout)
            {
                message = "hideout settlement '" + settlementId + "' not found";
                return false;
            }

            // The list is a snapshot, so the destroy loop does not enumerate the live
            // settlement.Parties while parties are being destroyed.
            List<MobileParty> defenders = GetLocalDefenders(settlement).ToList();
            if (defenders.Count == 0)
            {
                message = "hideout '" + settlementId + "' has no local defender parties to clear";
                return false;
            }

            // The clear is refused as a whole if any defender is in a map event; no party is
            // destroyed in that case.
            if (defenders.Any(party => party?.MapEvent != null))
            {
                message = "hideout '" + settlementId + "' has defender parties in an active map event";
                return false;
            }

            foreach (MobileParty party in defenders)
            {
                DestroyPartyAction.Apply(null, party);
            }

            // Unspotting and hiding the hideout after the kill undoes what PrepareHideout turned
            // on.
            settlement.Hideout.IsSpotted = false;
            settlement.IsVisible = false;
            settlement.Party?.SetVisualAsDirty();

            int remainingDefenders = CountLocalDefenders(settlement);
            // Reports 1 only if no active bandits remain, the settlement is hidden and the hideout
            // is not spotted. The method still returns true when this is 0, so callers must read
            // the result value.
            bool noLongerCanBeEntered = remainingDefenders == 0 && !settlement.IsVisible && settlement.Hideout?.IsSpotted != true;
            result = WithBaseline(noLongerCanBeEntered ? 1 : 0, "destroyed=" + defenders.Count + ";" + DescribeHideoutState(settlement, remainingDefenders));
            return true;
        }

        /// <summary>
        /// Defenders are non-null, active bandit parties currently listed in the settlement; the
        /// query is lazy and reflects the settlement at enumeration time.
        /// </summary>
        private static IEnumerable<MobileParty> GetLocalDefenders(Settlement settlement)
        {
            return settlement.Parties.Where(party => party != null && party.IsActive && party.IsBandit);
        }

        private static int CountLocalDefenders(Settlement settlement)
        {
            return GetLocalDefenders(settlement).Count();
        }

        private static bool EnterHideoutMenuProbe(string settlementId, out OperationStatus result, out string message)
        {
            result = TextResult("");
            message = "";

            if (Campaign.Current == null)
            {
                message = "campaign not loaded";
                return false;
            }

            Settlement settlement = Settlement.Find(settlementId);
            if (settlement?.Hideout == null)
            {
                message = "settlement '" + settlementId + "' is not a hideout";
                return false;
            }

            MobileParty player = MobileParty.MainParty;
            if (player == null)
            {
                message = "main party not loaded";
                return false;
            }

            // Setup runs before the main party is moved, so a hideout that cannot be given
            // defenders or a main party that cannot be made strong enough stops the probe early.
            if (!PrepareHideout(settlement, out string prepareFailure))
            {
                message = prepareFailure;
                return false;
            }

            string enterFailure = "";
            try
            {
                // The player party is placed at the gate and held there before the encounter
                // starts inside the authority scope. EnterSettlement is called only if the
                // encounter did not already put the main hero in this settlement.
                CleanupPlayerMapEvent();
                player.Position = settlement.GatePosition;
                player.SetMoveModeHold();
                using (SettlementAuthority.BeginEncounterScope("TestProbe.EnterHideoutMenuForTest"))
                {
                    EncounterManager.StartSettlementEncounter(player, settlement);
                    if (!string.Equals(Hero.MainHero?.CurrentSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                    {
                        PlayerEncounter.EnterSettlement();
                    }
                }

                // The menu is switched and its options refreshed even after a settlement
                // encounter, so the check below reads the current menu state.
                GameMenu.SwitchToMenu("hideout_place");
                MenuContext activeState = Campaign.Current.CurrentMenuContext;
                if (activeState != null)
                {
                    Campaign.Current.GameMenuManager?.RefreshMenuOptions(activeState);
                }
            }
            catch (Exception e)
            {
                // Exceptions are recorded instead of rethrown so the probe still reports the menu
                // and settlement state it ended in.
                enterFailure = e.GetBaseException().Message;
                DiagnosticLog2.WriteLine("[BT TEST] Enter hideout menu probe caught exception settlement=" + settlement.StringId + ": " + enterFailure);
            }

            string menu = Campaign.Current.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            string currentSettlement = Settlement.CurrentSettlement?.StringId ?? "";
            // Success needs both the "hideout_place" menu and this settlement as current; an
            // exception alone does not fail the probe if both still hold.
            bool ok = string.Equals(menu, "hideout_place", StringComparison.Ordinal) && string.Equals(currentSettlement, settlement.StringId, StringComparison.Ordinal);
            string text = "menu=" + menu + ";settlement=" + currentSettlement + ";" +
                          "defenders=" + CountLocalDefenders(settlement) + ";" +
                          "hour=" + CampaignTime.Now.CurrentHourInDay.ToString("F2") + ";" +
                          "prepare=" + prepareFailure + ";" +
                          "enterFailure=" + enterFailure;
            result = WithBaseline(ok ? 1 : 0, text);
            if (!ok)
            {
                message = string.IsNullOrEmpty(enterFailure)
                    ? "hideout menu not active: " + result.ObservedValue
                    : "hideout menu not active after enter failure '" + enterFailure + "': " + result.ObservedValue;
                return false;
            }

            DiagnosticLog2.WriteLine("[BT TEST] Entered hideout menu for test " + result.ObservedValue);
            return true;
        }

        private static string DescribeHideoutState(Settlement settlement, int defenderCount)
        {
            // A missing Hideout component is reported explicitly instead of throwing.
            string spotted = settlement.Hideout == null ? "spotted=missing" : "spotted=" + settlement.Hideout.IsSpotted;
            return "defenders=" + defenderCount + ";visible=" + settlement.IsVisible + ";" + spotted;
        }

        private static bool PrepareHideout(Settlement settlement, out string text)
        {
            text = "";
            if (settlement?.Hideout == null) { text = "not a hideout"; return false; }
            // A bandit fixture is spawned only when the hideout has no active bandits; the count
            // is checked again because spawning can succeed without leaving an active defender
            // inside.
            if (CountLocalDefenders(settlement) == 0 && !SpawnBanditFixture(settlement.Hideout, out text)) return false;
            if (CountLocalDefenders(settlement) == 0) { text = "hideout '" + settlement.StringId + "' has no defenders after fixture setup"; return false; }
            if (!EnsureMainPartyHealthy(out string strength)) { text = strength; return false; }
            settlement.Hideout.IsSpotted = true;
            // Passes a negative one-hour CampaignTime to SetNextPossibleAttackTime, and makes the
            // hideout spotted and visible so it can be entered.
            settlement.Hideout.SetNextPossibleAttackTime(CampaignTime.Hours(-1f));
            settlement.IsVisible = true;
            settlement.Party?.SetVisualAsDirty();
            text = "prepared:" + settlement.StringId + ";" + strength;
            return true;
        }

        private static bool EnsureMainPartyHealthy(out string text)
        {
            text = "";
            MobileParty player = MobileParty.MainParty;
            if (player?.MemberRoster == null) { text = "main party roster missing"; return false; }

            // Missing models fall back to 1, but the floor of 20 still applies. With model
            // minimums of 10 and 8 the target is 20; a party with 12 healthy troops gets 8 added.
            int perkTarget = Campaign.Current?.Models?.BanditDensityModel?.GetMinimumTroopCountForHideoutMission(player, true) ?? 1;
            int normalTarget = Campaign.Current?.Models?.BanditDensityModel?.GetMinimumTroopCountForHideoutMission(player, false) ?? 1;
            int target = Math.Max(20, Math.Max(perkTarget, normalTarget));
            int before = player.MemberRoster.TotalHealthyCount;
            if (before >= target) { text = "mainPartyHealthy=" + before + ";target=" + target + ";troop=none"; return true; }

            // Troop choice falls back from the clan culture's basic troop to "imperial_recruit"
            // and then to any non-hero soldier.
            CharacterObject troop = Clan.PlayerClan?.Culture?.BasicTroop ??
                                    CharacterObject.Find("imperial_recruit") ??
                                    CharacterObject.FindFirst(c => c != null && !c.IsHero && c.Occupation == Occupation.Soldier);
            if (troop == null) { text = "no troop available to raise main party healthy count from " + before + " to " + target; return false; }
            int add = target - before;
            player.MemberRoster.AddToCounts(troop, add);
            int after = player.MemberRoster.TotalHealthyCount;
            text = "mainPartyHealthy=" + before + "->" + after + ";target=" + target + ";" + "troop=" + troop.StringId + ";add=" + add;
            // Success is judged by the healthy count after adding, not by the add call itself.
            return after >= target;
        }

        private static bool SpawnBanditFixture(Hideout hideout, out string text)
        {
            text = "";
            Settlement settlement = hideout?.Settlement;
            if (settlement == null) { text = "hideout settlement missing"; return false; }
            // Bandit clans whose culture matches the hideout sort first because true orders above
            // false; ties are broken by ordinal id so the same clan is chosen each run.
            Clan clan = Clan.BanditFactions.Where(c => c != null && c.DefaultPartyTemplate != null).OrderByDescending(c => c.Culture == settlement.Culture).ThenBy(c => c.StringId, StringComparer.Ordinal).FirstOrDefault();
            if (clan == null) { text = "no bandit clan with default party template found"; return false; }
            try
            {
                // The party id ends in client, host or solo, so the id differs by session role.
                MobileParty party = BanditPartyComponent.CreateBanditParty(
                    "bt_e2e_hideout_menu_" + settlement.StringId + "_" + (CoopSession.IsClient ? "client" : CoopSession.IsHost ? "host" : "solo"),
                    clan,
                    hideout,
                    false,
                    clan.DefaultPartyTemplate,
                    settlement.GatePosition);
                if (party == null) { text = "native bandit party creation returned null"; return false; }
                // The new party is ordered toward the hideout and then entered into it right away,
                // so it is listed among the settlement's parties.
                party.SetMoveGoToSettlement(settlement, party.NavigationCapability, false);
                EnterSettlementAction.ApplyForParty(party, settlement);
                text = "created:" + party.StringId;
                return true;
            }
            catch (Exception e)
            {
                text = "hideout bandit fixture creation failed: " + e.GetBaseException().Message;
                return false;
            }
        }
    }
}
