/*
 * Debug hotkey handlers for the co-op campaign behavior. Each Try* method makes one campaign
 * change, reports the outcome through an out message and color, and returns whether it succeeded.
 * The changes are: moving an AI minor-faction clan into or out of mercenary service, forcing a
 * sally-out against a besieging party, making the player clan a lord of the kingdom that owns one
 * fixed settlement, and merging a registered lord party into a kingdom army. The helpers pick
 * targets the same way each time: they filter candidates with eligibility predicates, order them
 * by ordinal StringId or by squared distance to the main party, and take the first. The mercenary
 * toggle stores the chosen clan's id in _mercenaryHotkeyClanStringId, so later presses keep acting
 * on that clan while it stays eligible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using Diagnostics;
using TestCommands;

namespace BannerlordTogether
{
    public partial class CoopCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Static, so these collections are shared by every instance of the behavior for the life
        /// of the process rather than reset per campaign object.
        /// </summary>
        private static readonly List<MobileParty> _pendingMalformedBanditPartyCleanup = new List<MobileParty>();
        private static readonly HashSet<int> _reportedMalformedBanditComponents = new HashSet<int>();
        private static readonly string[] _throwawayBanditFactionIds = new string[]
        {
            "looters",
            "deserters",
            "mountain_bandits",
            "forest_bandits",
            "sea_raiders",
            "desert_bandits",
            "steppe_bandits"
        };
        /// <summary>
        /// DateTime.MinValue is the earliest representable time, so any real UTC time compares as
        /// later than this starting value.
        /// </summary>
        private static DateTime _nextBackgroundTickChatUtc = DateTime.MinValue;

        private bool TryToggleMercenaryHotkeyClan(out string message, out Color color)
        {
            // Red is the default so that every failure path only needs to set the message.
            color = Colors.Red;

            // Null when the player is not in a map event; the clan and join-target choices then
            // fall back to their non-battle rules.
            Kingdom preferredBattleKingdom = GetMercenaryHotkeyBattleTargetKingdom();
            Clan hotkeyClan = GetMercenaryHotkeyClan(preferredBattleKingdom);
            if (hotkeyClan == null)
            {
                message = "no eligible AI mercenary clan found";
                return false;
            }

            // Stored before the join or leave is attempted, so the clan is remembered even when no
            // join kingdom is found below.
            _mercenaryHotkeyClanStringId = hotkeyClan.StringId;

            // This branch makes the hotkey a toggle: a clan serving a kingdom as mercenaries
            // leaves, and any other chosen clan goes on to join.
            if (hotkeyClan.IsUnderMercenaryService && hotkeyClan.Kingdom != null)
            {
                string oldKingdomId = hotkeyClan.Kingdom.StringId;
                ChangeKingdomAction.ApplyByLeaveKingdomAsMercenary(hotkeyClan, true);
                DiagnosticLog2.WriteLine("[MERC HOTKEY] leave clan=" + hotkeyClan.StringId + " kingdom=" + oldKingdomId +
                    " battleTarget=" + (preferredBattleKingdom?.StringId ?? "none"));
                message = hotkeyClan.Name + " left mercenary service from " + oldKingdomId;
                color = Colors.Yellow;
                return true;
            }

            // Tries the battle's kingdom first, then the player's kingdom, then the first eligible
            // kingdom by ordinal id.
            Kingdom joinKingdom = GetMercenaryHotkeyJoinTarget(hotkeyClan, preferredBattleKingdom);
            if (joinKingdom == null)
            {
                message = "no eligible kingdom found for " + hotkeyClan.Name;
                color = Colors.Red;
                return false;
            }

            // The award factor comes from the campaign's minor-faction model for this clan and
            // kingdom pair and is passed straight into the join action.
            int awardMultiplier = Campaign.Current.Models.MinorFactionsModel.GetMercenaryAwardFactorToJoinKingdom(hotkeyClan, joinKingdom, false);
            ChangeKingdomAction.ApplyByJoinFactionAsMercenary(
                hotkeyClan,
                joinKingdom,
                default(CampaignTime),
                awardMultiplier,
                true);

            DiagnosticLog2.WriteLine("[MERC HOTKEY] join clan=" + hotkeyClan.StringId +
                " kingdom=" + joinKingdom.StringId +
                " awardMultiplier=" + awardMultiplier +
                " battleTarget=" + (preferredBattleKingdom?.StringId ?? "none"));
            message = hotkeyClan.Name + " joined " + joinKingdom.Name + " as mercenaries";
            color = Colors.Green;
            return true;
        }

        private bool TryForceSallyOutHotkey(out string message, out Color color)
        {
            message = "";
            color = Colors.Red;

            // Sally-outs are started only on the host; clients get a failure message and nothing
            // changes.
            if (!CoopSession.IsHost)
            {
                message = "host only";
                return false;
            }

            // The host's own siege takes priority, so the remote ghost party is only checked when
            // the main party is not besieging anything.
            if (TryGetActivePlayerSiegeTarget(MobileParty.MainParty, out Settlement hostSettlement))
            {
                return TryStartForcedSallyOut(hostSettlement, MobileParty.MainParty, "host-main-party", out message, out color);
            }

            // RemoteGhostParty may be null; TryGetActivePlayerSiegeTarget returns false for a null
            // party, so no separate check is needed.
            MobileParty ghostParty = RemoteGhostParty;
            if (TryGetActivePlayerSiegeTarget(ghostParty, out Settlement ghostSettlement))
            {
                return TryStartForcedSallyOut(ghostSettlement, ghostParty, "ghost-party", out message, out color);
            }

            message = "no active host or ghost siege found";
            color = Colors.Yellow;
            return false;
        }

        private static bool TryGetActivePlayerSiegeTarget(MobileParty besiegerParty, out Settlement settlement)
        {
            // The null-conditional chain gives null if the party, its camp, its siege event or the
            // besieged settlement is missing, and any of these makes the method return false.
            settlement = besiegerParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement;
            return besiegerParty != null && settlement != null;
        }

        private static bool TryStartForcedSallyOut(Settlement settlement, MobileParty besiegerParty, string targetKind, out string message, out Color color)
        {
            message = "";
            color = Colors.Red;

            // Settlements without a Town, and towns without a garrison, both end up here with a
            // null garrison party.
            MobileParty garrisonParty = settlement.Town?.GarrisonParty;
            if (garrisonParty == null)
            {
                message = settlement.Name + ": no garrison party";
                return false;
            }

            // Requires both the settlement's siege flag and a besieger camp on its siege event
            // before a sally-out is attempted.
            if (!settlement.IsUnderSiege || settlement.SiegeEvent?.BesiegerCamp == null)
            {
                message = settlement.Name + ": settlement is not under siege";
                return false;
            }

            // A party that is not besieging gives a null id, which never equals the settlement's
            // id under ordinal comparison, so it is rejected here.
            string siegeTargetId = besiegerParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId;
            if (!string.Equals(siegeTargetId, settlement.StringId, StringComparison.Ordinal))
            {
                message = settlement.Name + ": target party is not actively besieging this settlement";
                return false;
            }

            // If the settlement, the garrison or the besieger is already in a map event, starting
            // another battle is skipped; yellow marks this as a state conflict rather than a hard
            // error.
            if (settlement.Party.MapEvent != null || garrisonParty.MapEvent != null || besiegerParty.MapEvent != null)
            {
                message = settlement.Name + ": siege already escalated to a map event";
                color = Colors.Yellow;
                return false;
            }

            // The besieger camp's leader party used in the log line was confirmed non-null at the
            // siege check above, before this action ran.
            StartBattleAction.ApplyStartSallyOut(settlement, besiegerParty);
            DiagnosticLog2.WriteLine("[SIEGE HOTKEY] Forced sally-out" +
                " settlement=" + settlement.StringId +
                " targetKind=" + targetKind +
                " targetParty=" + besiegerParty.StringId +
                " garrison=" + garrisonParty.StringId +
                " leader=" + (settlement.SiegeEvent.BesiegerCamp.LeaderParty?.StringId ?? "none"));

            message = "forced sally-out at " + settlement.Name + " vs " + besiegerParty.Name + " (" + targetKind + ")";
            color = Colors.Green;
            return true;
        }

        private static bool TryJoinPorosKingdomHotkey(out string message, out Color color)
        {
            message = "";
            color = Colors.Red;
            // Prefers the main hero's clan and falls back to Clan.PlayerClan when the hero or its
            // clan is null.
            var playerClan = Hero.MainHero?.Clan ?? Clan.PlayerClan;
            if (playerClan == null)
            {
                message = "player clan is null";
                return false;
            }

            // Linear scan of every settlement for an exact StringId match; the message text names
            // the settlement the code expects to find.
            var poros = Settlement.All.FirstOrDefault(s => s.StringId == "town_C3");
            if (poros == null)
            {
                message = "Poros not found in Settlement.All";
                return false;
            }

            var targetKingdom = poros.OwnerClan?.Kingdom;
            if (targetKingdom == null)
            {
                message = "Poros has no owning kingdom";
                return false;
            }

            // A clan that already belongs to this kingdom as a lord reports success in yellow
            // without changing anything; a mercenary clan in the same kingdom falls through and is
            // rejoined as a lord.
            if (playerClan.Kingdom == targetKingdom && !playerClan.IsUnderMercenaryService)
            {
                message = "already a lord of " + targetKingdom.Name;
                color = Colors.Yellow;
                return true;
            }

            // Joining as a lord comes first, then the flat 1000 influence grant, then a forced
            // clan snapshot so the other peer receives the new kingdom and influence.
            ChangeKingdomAction.ApplyByJoinToKingdom(playerClan, targetKingdom, default(CampaignTime), false);
            ChangeClanInfluenceAction.Apply(playerClan, 1000f);
            ClanModeSyncBehavior.Instance?.ForceSendLocalSnapshot("ctrl-n-join-kingdom");
            DiagnosticLog2.WriteLine("[BT HOTKEY] Ctrl+N joined kingdom" +
                " role=" + (CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo") + " " +
                $"clan={playerClan.StringId} kingdom={targetKingdom.StringId} influence={playerClan.Influence:F1}");
            color = Colors.Green;
            message = "joined " + targetKingdom.Name + " as lord + 1000 influence";
            return true;
        }

        private bool TryAttachClientWarPartyToDebugArmy(out string message, out Color color)
        {
            message = "";
            color = Colors.Yellow;

            if (!CoopSession.IsHost)
            {
                message = "host only";
                return false;
            }

            // The nearest qualifying lord party to the host's main party is chosen. Parties with
            // no clan or no leader hero still pass the minor-faction tests, because a null
            // compared with != true counts as not minor.
            MobileParty clientWarParty = Campaign.Current.MobileParties
                .Where(p => p != null &&
                    p.IsActive &&
                    !p.IsMainParty &&
                    !p.IsMilitia &&
                    !p.IsGarrison &&
                    !p.IsBandit &&
                    p.ActualClan?.IsMinorFaction != true &&
                    p.LeaderHero?.Clan?.IsMinorFaction != true &&
                    p.IsLordParty)
                .OrderBy(p => p.Position.ToVec2().DistanceSquared(MobileParty.MainParty.Position.ToVec2()))
                .FirstOrDefault();

            if (clientWarParty == null)
            {
                message = "no active host client war party found";
                return false;
            }

            // Only the nearest candidate is checked; if it has no WarParty sync id the method
            // fails instead of trying the next party.
            if (!WorldPartyRegistry.TryGetRegisteredParty(clientWarParty, out ulong syncId, out WorldPartyKind kind) || kind != WorldPartyKind.WarParty)
            {
                message = "client war party " + clientWarParty.StringId + " has no WarParty sync id yet";
                return false;
            }

            // Already being in an army counts as success (cyan), and the party is not moved to
            // another army.
            if (clientWarParty.Army != null)
            {
                message = clientWarParty.Name + " already in army leader=" + (clientWarParty.Army.LeaderParty?.StringId ?? "none") + " syncId=" + syncId;
                color = Colors.Cyan;
                return true;
            }

            // Without a kingdom there is no army to look up or create, so the method stops here.
            Kingdom debugKingdom = ResolveDebugArmyKingdom(clientWarParty);
            if (debugKingdom == null)
            {
                message = clientWarParty.Name + " has no kingdom; join the client clan to a kingdom first";
                return false;
            }

            // An existing army of the kingdom is reused when one qualifies; otherwise a new
            // patrolling army is created, led by the nearest eligible lord party of that kingdom.
            Army targetArmy = FindDebugTargetArmy(clientWarParty, debugKingdom);
            bool createdArmy = false;
            if (targetArmy == null)
            {
                MobileParty leader = FindDebugArmyLeader(clientWarParty, debugKingdom);
                if (leader == null)
                {
                    message = "no eligible " + debugKingdom.Name + " army or free lord party found";
                    return false;
                }

                targetArmy = new Army(debugKingdom, leader, Army.ArmyTypes.Patrolling);
                createdArmy = true;
                DiagnosticLog2.WriteLine("[DEBUG] Created army for client war-party test leader=" + leader.StringId +
                    " kingdom=" + debugKingdom.StringId);
            }

            MobileParty armyLeader = targetArmy.LeaderParty;
            if (armyLeader == null)
            {
                message = "target army has no leader party";
                return false;
            }

            // The party is teleported onto the army leader before it is added, so it joins at the
            // leader's position.
            clientWarParty.Position = armyLeader.Position;
            ArmySyncBehavior.AddPartyToArmyForDebug(
                targetArmy,
                clientWarParty,
                true,
                "Ctrl+V syncId=" + syncId);

            color = Colors.Green;
            message = clientWarParty.Name + " merged into " + (createdArmy ? "new " : "existing ") +
                debugKingdom.Name + " army leader=" + armyLeader.StringId + " syncId=" + syncId;
            return true;
        }

        private static Kingdom ResolveDebugArmyKingdom(MobileParty clientWarParty)
        {
            // Resolution order is the party's map faction, then its actual clan's kingdom, then
            // its leader hero's clan's kingdom. The first non-null result wins.
            if (clientWarParty.MapFaction is Kingdom kingdom)
            {
                return kingdom;
            }

            if (clientWarParty.ActualClan?.Kingdom != null)
            {
                return clientWarParty.ActualClan.Kingdom;
            }

            if (clientWarParty.LeaderHero?.Clan?.Kingdom != null)
            {
                return clientWarParty.LeaderHero.Clan.Kingdom;
            }

            return null;
        }

        private static Army FindDebugTargetArmy(MobileParty clientWarParty, Kingdom kingdom)
        {
            // Distance is measured to the host's main party, not to the client war party. So the
            // army nearest the host is chosen, and it must not be led by the client party, the
            // main party, a garrison or bandits.
            return kingdom.Armies
                .Where(a => a != null &&
                    a.LeaderParty != null &&
                    a.LeaderParty != clientWarParty &&
                    !a.LeaderParty.IsMainParty &&
                    !a.LeaderParty.IsGarrison &&
                    !a.LeaderParty.IsBandit)
                .OrderBy(a => a.LeaderParty.Position.ToVec2().DistanceSquared(MobileParty.MainParty.Position.ToVec2()))
                .FirstOrDefault();
        }

        private static MobileParty FindDebugArmyLeader(MobileParty clientWarParty, Kingdom kingdom)
        {
            // Uses the same filters as the candidate search in TryAttachClientWarPartyToDebugArmy,
            // and also excludes caravans and requires the party's map faction to be the given
            // kingdom.
            return Campaign.Current.MobileParties
                .Where(p => p != null &&
                    p.IsActive &&
                    p != clientWarParty &&
                    !p.IsMainParty &&
                    !p.IsGarrison &&
                    !p.IsBandit &&
                    p.ActualClan?.IsMinorFaction != true &&
                    p.LeaderHero?.Clan?.IsMinorFaction != true &&
                    p.IsLordParty &&
                    !p.IsCaravan &&
                    p.MapFaction == kingdom)
                .OrderBy(p => p.Position.ToVec2().DistanceSquared(MobileParty.MainParty.Position.ToVec2()))
                .FirstOrDefault();
        }

        /// <summary>
        /// Clans are tried in this order: the remembered clan if it is still eligible; a clan
        /// already in the battle kingdom; an unaffiliated clan that could join the battle kingdom;
        /// any unaffiliated clan; any clan serving a kingdom as mercenaries. Within each step the
        /// lowest ordinal StringId wins, so repeated presses give the same answer.
        /// </summary>
        private Clan GetMercenaryHotkeyClan(Kingdom preferredBattleKingdom)
        {
            Clan rememberedClan = GetEligibleMercenaryHotkeyClanById(_mercenaryHotkeyClanStringId, preferredBattleKingdom);
            if (rememberedClan != null)
            {
                return rememberedClan;
            }

            if (preferredBattleKingdom != null)
            {
                Clan targetKingdomClan = Clan.All
                    .Where(IsEligibleMercenaryHotkeyClan)
                    .Where(c => c.Kingdom == preferredBattleKingdom)
                    .OrderBy(c => c.StringId, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (targetKingdomClan != null)
                {
                    return targetKingdomClan;
                }

                Clan joinableClan = Clan.All
                    .Where(IsEligibleMercenaryHotkeyClan)
                    .Where(c => c.Kingdom == null && IsEligibleMercenaryHotkeyKingdom(preferredBattleKingdom, c))
                    .OrderBy(c => c.StringId, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (joinableClan != null)
                {
                    return joinableClan;
                }
            }

            Clan unaffiliatedClan = Clan.All
                .Where(IsEligibleMercenaryHotkeyClan)
                .Where(c => c.Kingdom == null)
                .OrderBy(c => c.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (unaffiliatedClan != null)
            {
                return unaffiliatedClan;
            }

            return Clan.All
                .Where(IsEligibleMercenaryHotkeyClan)
                .Where(c => c.IsUnderMercenaryService && c.Kingdom != null)
                .OrderBy(c => c.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Blank or whitespace ids give null, which lets GetMercenaryHotkeyClan fall through to its
        /// ordered searches.
        /// </summary>
        private static Clan GetEligibleMercenaryHotkeyClanById(string clanId, Kingdom preferredBattleKingdom)
        {
            if (string.IsNullOrWhiteSpace(clanId))
            {
                return null;
            }

            // An id that no longer matches any clan gives null here, and
            // IsEligibleMercenaryHotkeyClan rejects it on the next line.
            Clan clan = Clan.All.FirstOrDefault(c => string.Equals(c.StringId, clanId, StringComparison.Ordinal));
            if (!IsEligibleMercenaryHotkeyClan(clan))
            {
                return null;
            }

            // With no battle in progress, any still-eligible remembered clan is kept.
            if (preferredBattleKingdom == null)
            {
                return clan;
            }

            if (clan.Kingdom == preferredBattleKingdom)
            {
                return clan;
            }

            // During a battle, a remembered clan outside the battle kingdom is kept only if it is
            // unaffiliated and could join that kingdom; otherwise the search picks a clan tied to
            // the battle.
            if (!clan.IsUnderMercenaryService &&
                clan.Kingdom == null &&
                IsEligibleMercenaryHotkeyKingdom(preferredBattleKingdom, clan))
            {
                return clan;
            }

            return null;
        }

        /// <summary>
        /// Eligible clans are AI minor factions (never the player clan) that are not eliminated,
        /// have a leader, and have at least one war party component.
        /// </summary>
        private static bool IsEligibleMercenaryHotkeyClan(Clan clan)
        {
            return clan != null &&
                clan != Clan.PlayerClan &&
                clan.IsMinorFaction &&
                !clan.IsEliminated &&
                clan.Leader != null &&
                clan.WarPartyComponents.Any();
        }

        private static Kingdom GetMercenaryHotkeyJoinTarget(Clan clan, Kingdom preferredBattleKingdom)
        {
            if (IsEligibleMercenaryHotkeyKingdom(preferredBattleKingdom, clan))
            {
                return preferredBattleKingdom;
            }

            // Reached only when there is no battle kingdom or it cannot take the clan; a player
            // clan with no kingdom gives null, which the eligibility check rejects.
            Kingdom playerKingdom = Clan.PlayerClan?.Kingdom;
            if (IsEligibleMercenaryHotkeyKingdom(playerKingdom, clan))
            {
                return playerKingdom;
            }

            return Kingdom.All
                .Where(k => IsEligibleMercenaryHotkeyKingdom(k, clan))
                .OrderBy(k => k.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// A kingdom qualifies only if it exists, is not eliminated, differs from the clan's
        /// current kingdom, and is neither at war nor at constant war with the clan. So the
        /// returned kingdom is never the clan's current one.
        /// </summary>
        private static bool IsEligibleMercenaryHotkeyKingdom(Kingdom kingdom, Clan clan)
        {
            return kingdom != null &&
                !kingdom.IsEliminated &&
                kingdom != clan.Kingdom &&
                !FactionManager.IsAtWarAgainstFaction(clan, kingdom) &&
                !Campaign.Current.Models.DiplomacyModel.IsAtConstantWar(clan, kingdom);
        }

        private static Kingdom GetMercenaryHotkeyBattleTargetKingdom()
        {
            // Null outside a player map event, which tells callers that there is no battle
            // kingdom.
            MapEvent playerMapEvent = MapEvent.PlayerMapEvent;
            if (playerMapEvent == null)
            {
                return null;
            }

            Kingdom playerKingdom = Clan.PlayerClan?.Kingdom;
            // Distinct removes repeats when several parties share a kingdom. Example: the player
            // is in kingdom k_b and the event involves parties of k_b and k_a; this returns k_a.
            // If the player has no kingdom, playerKingdom is null and no kingdom is excluded.
            Kingdom enemyKingdom = playerMapEvent.InvolvedParties
                .Select(p => p.MapFaction)
                .OfType<Kingdom>()
                .Where(k => k != null && !k.IsEliminated && k != playerKingdom)
                .Distinct()
                .OrderBy(k => k.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (enemyKingdom != null)
            {
                return enemyKingdom;
            }

            // Reached when every kingdom in the event is the player's own or eliminated, so the
            // player's own kingdom can be returned here.
            return playerMapEvent.InvolvedParties
                .Select(p => p.MapFaction)
                .OfType<Kingdom>()
                .Where(k => k != null && !k.IsEliminated)
                .Distinct()
                .OrderBy(k => k.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        private bool IsSavedGhostHero(Hero hero)
        {
            // The hero must be non-null because its StringId is read directly; the == string
            // comparison is ordinal and case-sensitive.
            return hero.StringId == _savedGhostHeroStringId;
        }
    }
}
