/*
 * Drives battle-join test scenarios in a co-op Bannerlord campaign, with some steps running on the
 * host and some on the client. The host-side helpers do four things: pick a repeatable pair of
 * same-kingdom AI lord parties plus a hostile bandit, top rosters up to fixed healthy counts,
 * strip a few troops from the fixture defender, and attach an extra attacker to the running map
 * event. The client-side actions move the main party into the host's battle through native
 * encounter or contact paths, then press options on the join_encounter and encounter menus. Each
 * action returns a bool with an OperationStatus and a detail string. The host steps use the shared
 * activeBattleId, attackerPartyId and defenderPartyId fields, where zero means no fixture is
 * active. The client steps follow the menus in order: join, then help or leave on join_encounter,
 * then send troops from encounter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Picks a lord, partner and bandit for a fixture, the same ones each time for the same
        /// campaign state. Kingdom lord parties that pass IsCleanAiParty are grouped by faction id
        /// in ordinal order. The first group that has at least two lords and a bandit at war with
        /// that kingdom wins. On failure all three parties stay null and detail says why.
        /// </summary>
        private static bool FindCleanAiLordPair(
          out MobileParty lord,
          out MobileParty partner,
          out MobileParty bandit,
          out string detail)
        {
            // Out parameters must be assigned before any return, so they start null or empty and
            // are overwritten together only on success.
            lord = null;
            partner = null;
            bandit = null;
            detail = "";
            // With no campaign loaded, the ?. chain yields null, and that is reported instead of
            // throwing.
            MBReadOnlyList<MobileParty> mobileParties = Campaign.Current?.MobileParties;
            if (mobileParties == null)
            {
                detail = "campaign parties unavailable";
                return false;
            }

            // The list is built once so the bandit search below reuses the same filtered set for
            // every candidate.
            List<MobileParty> list = mobileParties
                .Where<MobileParty>(IsCleanAiParty)
                .ToList<MobileParty>();

            // Ordering groups by faction id with ordinal comparison makes the chosen kingdom
            // independent of the campaign's party order.
            foreach (IGrouping<string, MobileParty> group in list
                .Where<MobileParty>(p => p.IsLordParty && p.MapFaction is Kingdom)
                .GroupBy<MobileParty, string>(p => p.MapFaction?.StringId ?? "")
                .OrderBy<IGrouping<string, MobileParty>, string>(g => g.Key, StringComparer.Ordinal)
                .ToList<IGrouping<string, MobileParty>>())
            {
                // Smallest lords come first, with StringId breaking ties. For sizes 30, 50 and 80,
                // the first lord tried is the 30-man party and its partner is the 50-man one.
                List<MobileParty> list2 = group
                    .OrderBy<MobileParty, int>(p => p.MemberRoster?.TotalManCount ?? 0)
                    .ThenBy<MobileParty, string>(p => p.StringId, StringComparer.Ordinal)
                    .ToList<MobileParty>();
                // A kingdom with a single clean lord cannot supply both a lord and a partner, so
                // it is skipped.
                if (list2.Count >= 2)
                {
                    foreach (MobileParty mobileParty in list2)
                    {
                        MobileParty lordCandidate = mobileParty;
                        // The partner is the first other party in size order. That is the smallest
                        // lord, unless the lord itself is the smallest, in which case it is the
                        // next one.
                        MobileParty partnerCandidate = list2
                            .FirstOrDefault<MobileParty>(candidate => candidate != lordCandidate);
                        if (partnerCandidate != null)
                        {
                            // The bandit must be at war with the lord's faction. The largest one
                            // wins, then the one nearest the lord by squared distance, then the
                            // lowest StringId, so repeated runs on the same state pick the same
                            // party.
                            MobileParty banditCandidate = list
                                .Where<MobileParty>(candidate =>
                                    candidate != lordCandidate &&
                                    candidate != partnerCandidate &&
                                    candidate.IsBandit &&
                                    FactionManager.IsAtWarAgainstFaction(candidate.MapFaction, lordCandidate.MapFaction))
                                .OrderByDescending<MobileParty, int>(candidate => candidate.MemberRoster?.TotalManCount ?? 0)
                                .ThenBy<MobileParty, float>(candidate => candidate.Position.ToVec2().DistanceSquared(lordCandidate.Position.ToVec2()))
                                .ThenBy<MobileParty, string>(candidate => candidate.StringId, StringComparer.Ordinal)
                                .FirstOrDefault<MobileParty>();

                            // Without a hostile bandit this candidate is passed over. The first
                            // complete triple found returns at once.
                            if (banditCandidate != null)
                            {
                                lord = lordCandidate;
                                partner = partnerCandidate;
                                bandit = banditCandidate;
                                return true;
                            }
                        }
                    }
                }
            }

            // Reached when no kingdom group yielded a triple, including when no clean party exists
            // at all.
            detail = "no clean same-kingdom AI lord pair with a hostile bandit was found";
            return false;
        }

        /// <summary>
        /// Tops a party's healthy count up to targetHealthy by adding to its largest existing troop
        /// stack. It never removes troops. A null party or roster, or one already at or above the
        /// target, is left as it is.
        /// </summary>
        private static void ReinforcePartyToHealthy(MobileParty party, int targetHealthy, string reason)
        {
            int healthy = party?.MemberRoster?.TotalHealthyCount ?? 0;
            if (party?.MemberRoster == null || healthy >= targetHealthy)
            {
                return;
            }

            // TroopRosterElement is a struct, so FirstOrDefault on an empty sequence returns a
            // default element whose Character is null. The next check detects that case.
            TroopRosterElement troopRosterElement = party.MemberRoster.GetTroopRoster()
                .Where<TroopRosterElement>(element => element.Character != null && element.Number > 0)
                .OrderByDescending<TroopRosterElement, int>(element => element.Number)
                .FirstOrDefault<TroopRosterElement>();
            // With no stack to copy from, nothing can be added.
            if (troopRosterElement.Character == null)
            {
                return;
            }

            // Example: 90 healthy with a target of 140 adds 50 of the chosen troop.
            int num = targetHealthy - healthy;
            party.MemberRoster.AddToCounts(troopRosterElement.Character, num, false, 0, 0, true, -1);
            // Every direct roster change in this file is followed by this cache repair and a dirty
            // visual. The reason string tags which caller made the change.
            BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(party, "battle-join-state-" + reason);
            party.Party?.SetVisualAsDirty();
            DiagnosticLog2.WriteLine("[BT TEST] BattleJoinState " + "Ctrl+A fixture reinforced party=" + ((MBObjectBase)party).StringId + " reason=" + reason + " troop=" + ((MBObjectBase)troopRosterElement.Character).StringId + " " + $"add={num} healthy={healthy}->{targetHealthy}");
        }

        /// <summary>
        /// Brings both fixture sides to at least 140 healthy each; a side that is already larger
        /// keeps its size.
        /// </summary>
        private static void ReinforceFixturePair(MobileParty attacker, MobileParty defender)
        {
            ReinforcePartyToHealthy(attacker, 140, "ctrl-a-fixture-attacker");
            ReinforcePartyToHealthy(defender, 140, "ctrl-a-fixture-defender");
        }

        /// <summary>
        /// Raises only the defender, to the largest of 40, its own healthy count, and half the
        /// attacker's healthy count rounded down. Example: attacker 120 and defender 30 give a
        /// target of 60 and add 30. Attacker 50 and defender 10 give a target of 40 and add 30.
        /// </summary>
        private static void ReinforceLordFixture(MobileParty attacker, MobileParty defender)
        {
            int healthy = attacker?.MemberRoster?.TotalHealthyCount ?? 0;
            int num1 = defender?.MemberRoster?.TotalHealthyCount ?? 0;
            int num2 = Math.Max(40, Math.Max(num1, healthy / 2));
            // The target is never below the defender's own count. So this returns exactly when the
            // defender already has 40 and at least half the attacker, for example defender 70
            // against attacker 100.
            if (defender?.MemberRoster == null || num1 >= num2)
            {
                return;
            }

            // Heroes are excluded so only regular troops are multiplied. The stack with the most
            // healthy men, Number minus WoundedNumber, is chosen.
            TroopRosterElement troopRosterElement = defender.MemberRoster.GetTroopRoster()
                .Where<TroopRosterElement>(element => element.Character != null && !element.Character.IsHero)
                .OrderByDescending<TroopRosterElement, int>(element => element.Number - element.WoundedNumber)
                .FirstOrDefault<TroopRosterElement>();
            // A defender with only heroes, or no stacks at all, cannot be reinforced.
            if (troopRosterElement.Character == null)
            {
                return;
            }

            int num3 = num2 - num1;
            defender.MemberRoster.AddToCounts(troopRosterElement.Character, num3, false, 0, 0, true, -1);
            BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(defender, "battle-join-state-lord-fixture-reinforce");
            defender.Party?.SetVisualAsDirty();
            DiagnosticLog2.WriteLine("[BT TEST] BattleJoinState lord fixture reinforced defender=" + ((MBObjectBase)defender).StringId + " " + $"troop={((MBObjectBase)troopRosterElement.Character).StringId} add={num3} healthy={num1}->{num2}");
        }

        /// <summary>
        /// Removes one or two healthy regular troops from the fixture defender of the active battle
        /// and answers "mutated".
        /// </summary>
        private static bool ApplyHostAttrition(out OperationStatus response, out string detail)
        {
            // Every failure path returns this unavailable response, with detail giving the reason.
            // The response is replaced only on success.
            response = BuildUnavailableResult("");
            detail = "";
            if (!CoopSession.IsHost)
            {
                detail = "battle join state attrition must run on host";
                return false;
            }

            // Zero means no fixture battle is running.
            if (activeBattleId == 0U)
            {
                detail = "battle join state fixture is not active";
                return false;
            }

            MobileParty mobileParty = FindMobileParty(defenderPartyId);
            if (mobileParty?.MemberRoster == null || !mobileParty.IsActive)
            {
                detail = "fixture defender '" + defenderPartyId + "' is missing or inactive";
                return false;
            }

            // Only stacks with at least two healthy men qualify, so the removal below can never
            // take a stack's healthy count to zero.
            TroopRosterElement troopRosterElement = mobileParty.MemberRoster.GetTroopRoster()
                .Where<TroopRosterElement>(element => element.Character != null && !element.Character.IsHero && element.Number - element.WoundedNumber > 1)
                .OrderByDescending<TroopRosterElement, int>(element => element.Number - element.WoundedNumber)
                .FirstOrDefault<TroopRosterElement>();
            if (troopRosterElement.Character == null)
            {
                detail = "fixture defender '" + ((MBObjectBase)mobileParty).StringId + "' has no removable healthy troops";
                return false;
            }

            // Totals are taken before and after the removal so the log shows the change in both
            // healthy and overall counts.
            int healthyCount = mobileParty.MemberRoster.TotalHealthyCount;
            int num1 = mobileParty.MemberRoster.TotalManCount;
            // Removes min(2, healthy minus 1), but at least 1. A stack of 10 with 3 wounded has 7
            // healthy and loses 2. A stack with exactly 2 healthy loses 1, leaving one behind.
            int num2 = Math.Min(2, Math.Max(1, troopRosterElement.Number - troopRosterElement.WoundedNumber - 1));
            mobileParty.MemberRoster.AddToCounts(troopRosterElement.Character, -num2, false, 0, 0, true, -1);
            BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(mobileParty, "battle-join-state-host-attrition");
            mobileParty.Party?.SetVisualAsDirty();
            int healthyCount2 = mobileParty.MemberRoster.TotalHealthyCount;
            int num3 = mobileParty.MemberRoster.TotalManCount;
            DiagnosticLog2.WriteLine($"[BT TEST] BattleJoinState host attrition battleId={activeBattleId} " + "party=" + ((MBObjectBase)mobileParty).StringId + " troop=" + ((MBObjectBase)troopRosterElement.Character).StringId + " remove=" + num2 + " " + $"healthy={healthyCount}->{healthyCount2} roster={num1}->{num3}");
            response = BuildStringResult("mutated");
            return true;
        }

        /// <summary>
        /// Host-only step that pulls a third party into the running fixture battle on the attacker
        /// side and records it in extraAttackerPartyId.
        /// </summary>
        private static bool ExpandHostBattle(out OperationStatus response, out string detail)
        {
            response = BuildUnavailableResult("");
            detail = "";
            if (!CoopSession.IsHost)
            {
                detail = "battle join state expansion must run on host";
                return false;
            }

            if (activeBattleId == 0U)
            {
                detail = "battle join state fixture is not active";
                return false;
            }

            MobileParty mobileParty1 = FindMobileParty(attackerPartyId);
            MobileParty mobileParty2 = FindMobileParty(defenderPartyId);
            // The map event comes from the attacker, or from the defender if the attacker has
            // none. Both fixture parties must still exist.
            MapEvent mapEvent = mobileParty1?.MapEvent ?? mobileParty2?.MapEvent;
            if (mobileParty1?.Party == null || mobileParty2?.Party == null || mapEvent == null)
            {
                detail = "fixture battle missing attacker=" + attackerPartyId + " defender=" + defenderPartyId;
                return false;
            }

            // FindPartnerParty chooses the extra attacker from the two fixture parties.
            MobileParty target = FindPartnerParty(mobileParty1, mobileParty2);
            if (target?.Party == null)
            {
                detail = "no clean expansion attacker found for attacker=" + ((MBObjectBase)mobileParty1).StringId + " defender=" + ((MBObjectBase)mobileParty2).StringId;
                return false;
            }

            try
            {
                // The new party is placed on the attacker's position and set to hold. Joining the
                // attacker side of the map event and registering with BattleMembership under
                // activeBattleId then ties it into the tracked battle.
                target.Position = new CampaignVec2(mobileParty1.Position.ToVec2(), true);
                target.SetMoveModeHold();
                target.Party.MapEventSide = mapEvent.AttackerSide;
                BattleMembership.AddParty(activeBattleId, target);
                target.Party.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                detail = "host expansion MapEventSide attach failed: " + ex.GetBaseException().Message;
                return false;
            }

            // The id is stored only after the whole attach sequence succeeded.
            extraAttackerPartyId = ((MBObjectBase)target).StringId;
            // Lists every party id now on the attacker side, for the log.
            string str = string.Join(",", mapEvent.AttackerSide.Parties.Select<MapEventParty, string>(p => p.Party.Id));
            DiagnosticLog2.WriteLine($"[BT TEST] BattleJoinState host expansion battleId={activeBattleId} " + "extraAttacker=" + ((MBObjectBase)target).StringId + " attacker=" + ((MBObjectBase)mobileParty1).StringId + " defender=" + ((MBObjectBase)mobileParty2).StringId + " mapEvent=" + ((MBObjectBase)mapEvent).StringId + " attackers=" + str);
            response = BuildStringResult("expanded");
            return true;
        }

        /// <summary>
        /// Client step that moves the main party into the host's fixture battle through one of
        /// three encounter paths chosen by packet.Key. It then checks that a pre-battle encounter
        /// or a pending takeover resulted.
        /// </summary>
        private static bool JoinClientBattle(
          BannerlordTogether.Testing.TestCommandPacket packet,
          out OperationStatus response,
          out string detail)
        {
            response = BuildUnavailableResult("");
            detail = "";
            if (!CoopSession.IsClient)
            {
                detail = "battle join state client join must run on client";
                return false;
            }

            if (MobileParty.MainParty == null)
            {
                detail = "client main party not loaded";
                return false;
            }

            // AuxValue is used when it holds text. Otherwise ExpectedString, with null treated as
            // empty, is parsed as the host snapshot.
            string expected = !string.IsNullOrWhiteSpace(packet.AuxValue)
                ? packet.AuxValue
                : packet.ExpectedString ?? "";
            AgentRecord snapshot;
            if (!ParseSnapshot(expected, out snapshot, out detail))
            {
                return false;
            }

            // The enemy-contact variant takes its target from Source first; every other key takes
            // it from Group first. Each falls back to the other list.
            bool enemyContact = string.Equals(packet.Key, "request_battle_join_state_client_enemy_contact_loop", StringComparison.Ordinal);
            string str = enemyContact
                ? FirstListItem(snapshot.Source) ?? FirstListItem(snapshot.Group) ?? ""
                : FirstListItem(snapshot.Group) ?? FirstListItem(snapshot.Source) ?? "";
            if (string.IsNullOrEmpty(str))
            {
                detail = "host battle snapshot did not include a join target";
                return false;
            }

            MobileParty mobileParty = FindMobileParty(str);
            // The target must exist and be active on this client before the main party is moved.
            if (mobileParty?.Party == null || !mobileParty.IsActive)
            {
                detail = "client join target '" + str + "' is missing or inactive";
                return false;
            }

            // Zero ids are dropped before checking that the target is tracked locally under the
            // snapshot's Seed. A target known only under other battles is refused, with the local
            // list in detail.
            uint[] array = BattleMembership.GetBattlesOf(((MBObjectBase)mobileParty).StringId)
                .Where<uint>(id => id != 0U)
                .ToArray<uint>();
            if (!((IEnumerable<uint>)array).Contains<uint>(snapshot.Seed))
            {
                detail = "client join target '" + str + "' is not tracked for host battle " + $"{snapshot.Seed} localBattles={string.Join<uint>(",", (IEnumerable<uint>)array)}";
                return false;
            }

            // The map-level join is not attempted while a mission is running.
            if (TaleWorlds.MountAndBlade.Mission.Current != null)
            {
                detail = "refusing client join while mission is active";
                return false;
            }

            try
            {
                MobileParty mainParty = MobileParty.MainParty;
                // Both contact keys take the native contact route; the single | evaluates both
                // comparisons.
                bool doContactClick = string.Equals(packet.Key, "request_battle_join_state_client_contact_loop", StringComparison.Ordinal) | enemyContact;
                bool doJoinReverse = string.Equals(packet.Key, "request_battle_join_state_client_join_reverse", StringComparison.Ordinal);
                // Contact path: the main party is moved to the target's interaction position, set
                // to engage it and given it as the AI interactable. CanPartyInteract with 0.1 must
                // then pass, or the step fails with both positions logged; only then is
                // OnPartyInteraction called.
                if (doContactClick)
                {
                    IInteractablePoint party = mobileParty.Party;
                    CampaignVec2 interactionPosition = party.GetInteractionPosition(mainParty);
                    mainParty.Position = interactionPosition;
                    mainParty.SetMoveEngageParty(mobileParty, MobileParty.NavigationType.All);
                    mainParty.Ai.AiBehaviorInteractable = (IInteractablePoint)mobileParty.Party;
                    mainParty.Party?.SetVisualAsDirty();
                    if (!party.CanPartyInteract(mainParty, 0.1f))
                    {
                        detail = "client native contact path cannot interact with '" + str + "' " + $"mainPos=({mainParty.Position.X:F2},{mainParty.Position.Y:F2}) " + $"targetPos=({mobileParty.Position.X:F2},{mobileParty.Position.Y:F2})";
                        return false;
                    }

                    party.OnPartyInteraction(mainParty);
                }
                else if (doJoinReverse)
                {
                    // Reverse order starts the encounter with the target as the first party and
                    // the main party as the second. The default branch below swaps them.
                    mainParty.Position = new CampaignVec2(mobileParty.Position.ToVec2(), true);
                    mainParty.SetMoveModeHold();
                    EncounterManager.StartPartyEncounter(mobileParty.Party, mainParty.Party);
                }
                else
                {
                    mainParty.Position = new CampaignVec2(mobileParty.Position.ToVec2(), true);
                    mainParty.SetMoveModeHold();
                    EncounterManager.StartPartyEncounter(mainParty.Party, mobileParty.Party);
                }
            }
            catch (Exception ex)
            {
                detail = "client battle join contact failed: " + ex.GetBaseException().Message;
                return false;
            }

            // Success needs either a player encounter or main-party map event, or a takeover
            // pending for the snapshot's Seed.
            bool flag1 = PlayerEncounter.Current != null || MobileParty.MainParty.MapEvent != null;
            bool flag2 = BattleTakeoverManager.Instance?.IsPending(snapshot.Seed) ?? false;
            // The menu id and conversation state read here feed both the dialogue check and the
            // log.
            string a = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            bool flag3 = Campaign.Current?.ConversationManager?.IsConversationInProgress ?? false;
            string str2 = Campaign.Current?.CurrentConversationContext.ToString() ?? "none";
            // While a takeover is pending, landing in the encounter_meeting menu or any
            // conversation counts as failure, since it means a normal dialogue opened while the
            // host acknowledgement was still awaited.
            if (flag2 && (string.Equals(a, "encounter_meeting", StringComparison.Ordinal) || flag3))
            {
                detail = "client opened normal dialogue while waiting for host ack " + $"menu={a} conversation={flag3} context={str2}";
                return false;
            }

            if (!flag1 && !flag2)
            {
                detail = "client join did not open a pre-battle encounter for '" + str + "'";
                return false;
            }

            // Records which path ran, through the three key flags, together with the resulting
            // encounter, menu and conversation state.
            DiagnosticLog2.WriteLine($"[BT TEST] BattleJoinState client pre-battle join requested battleId={snapshot.Seed} " + "target=" + str + " " + $"playerEncounter={(PlayerEncounter.Current != null ? 1 : 0)} " + $"mainMapEvent={(MobileParty.MainParty.MapEvent != null ? 1 : 0)} " + "currentMenu=" + a + " " + $"conversation={(flag3 ? 1 : 0)} context={str2} " + $"awaitingHostAck={(flag2 ? 1 : 0)} " + $"contactLoop={(string.Equals(packet.Key, "request_battle_join_state_client_contact_loop", StringComparison.Ordinal) ? 1 : 0)} " + $"enemyContactLoop={(enemyContact ? 1 : 0)} " + $"reverseOrder={(string.Equals(packet.Key, "request_battle_join_state_client_join_reverse", StringComparison.Ordinal) ? 1 : 0)}");
            response = BuildStringResult("joined");
            return true;
        }

        /// <summary>
        /// Client step that presses join_encounter_leave on the join_encounter menu. It then
        /// requires that the encounter, the main party's map event and any conversation are all
        /// gone.
        /// </summary>
        private static bool LeaveJoinSurface(BannerlordTogether.Testing.TestCommandPacket packet, out OperationStatus response, out string detail)
        {
            response = BuildUnavailableResult("");
            detail = "";
            if (!CoopSession.IsClient)
            {
                detail = "battle join state leave must run on client";
                return false;
            }

            string a = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            if (!string.Equals(a, "join_encounter", StringComparison.Ordinal))
            {
                detail = "client is not on join_encounter menu; currentMenu=" + a;
                return false;
            }

            if (TaleWorlds.MountAndBlade.Mission.Current != null)
            {
                detail = "refusing join surface leave while mission is active";
                return false;
            }

            string detail1;
            try
            {
                // Unavailability comes back through the return value and detail1. A thrown
                // exception is caught separately and reported by its base message.
                if (!SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById("join_encounter_leave", out detail1))
                {
                    detail = "join_encounter_leave unavailable: " + detail1;
                    return false;
                }
            }
            catch (Exception ex)
            {
                detail = "join_encounter_leave invoke failed: " + ex.GetBaseException().Message;
                return false;
            }

            // State is read after the option ran. If any of the three is still present, the step
            // fails and reports the menu it ended on.
            string str = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            bool flag1 = PlayerEncounter.Current != null;
            bool flag2 = MobileParty.MainParty?.MapEvent != null;
            bool flag3 = Campaign.Current?.ConversationManager?.IsConversationInProgress ?? false;
            if (flag1 | flag2 || flag3)
            {
                detail = "join surface leave did not clear local encounter afterMenu=" + str + " " + $"encounter={(flag1 ? 1 : 0)} mainMapEvent={(flag2 ? 1 : 0)} " + $"conversation={(flag3 ? 1 : 0)} detail={detail1}";
                return false;
            }

            DiagnosticLog2.WriteLine("[BT TEST] BattleJoinState join surface leave invoked beforeMenu=" + a + " afterMenu=" + str + " detail=" + detail1);
            response = BuildStringResult("left");
            return true;
        }

        /// <summary>
        /// Client step that picks a side on the join_encounter menu. The help_defenders key selects
        /// join_encounter_help_defenders; every other key falls back to helping the attackers.
        /// </summary>
        private static bool HelpJoinSurface(BannerlordTogether.Testing.TestCommandPacket packet, out OperationStatus response, out string detail)
        {
            response = BuildUnavailableResult("");
            detail = "";
            if (!CoopSession.IsClient)
            {
                detail = "battle join state help must run on client";
                return false;
            }

            string a = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            if (!string.Equals(a, "join_encounter", StringComparison.Ordinal))
            {
                detail = "client is not on join_encounter menu; currentMenu=" + a;
                return false;
            }

            string optionId = string.Equals(packet.Key, "request_battle_join_state_join_surface_help_defenders", StringComparison.Ordinal)
                ? "join_encounter_help_defenders"
                : "join_encounter_help_attackers";
            string detail1;
            try
            {
                if (!SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById(optionId, out detail1))
                {
                    detail = optionId + " unavailable: " + detail1;
                    return false;
                }
            }
            catch (Exception ex)
            {
                detail = optionId + " invoke failed: " + ex.GetBaseException().Message;
                return false;
            }

            // Success requires all three after the click: a player encounter, a main-party map
            // event, and the encounter menu.
            string str = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            bool flag1 = PlayerEncounter.Current != null;
            bool flag2 = MobileParty.MainParty?.MapEvent != null;
            if (!flag1 || !flag2 || !string.Equals(str, "encounter", StringComparison.Ordinal))
            {
                detail = "join surface help did not enter encounter afterMenu=" + str + " " + $"encounter={(flag1 ? 1 : 0)} mainMapEvent={(flag2 ? 1 : 0)} detail={detail1}";
                return false;
            }

            DiagnosticLog2.WriteLine("[BT TEST] BattleJoinState join surface help invoked option=" + optionId + " beforeMenu=" + a + " afterMenu=" + str + " detail=" + detail1);
            response = BuildStringResult("helped");
            return true;
        }

        /// <summary>
        /// Client step that orders the troops to attack from the encounter menu, then forces
        /// campaign time to run.
        /// </summary>
        private static bool SendTroopsOrder(BannerlordTogether.Testing.TestCommandPacket packet, out OperationStatus response, out string detail)
        {
            response = BuildUnavailableResult("");
            detail = "";
            if (!CoopSession.IsClient)
            {
                detail = "battle join state send troops must run on client";
                return false;
            }

            string a = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            if (!string.Equals(a, "encounter", StringComparison.Ordinal))
            {
                detail = "client is not on encounter menu; currentMenu=" + a;
                return false;
            }

            string detail1;
            try
            {
                if (!SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById("str_order_attack", out detail1))
                {
                    detail = "str_order_attack unavailable: " + detail1;
                    return false;
                }
            }
            catch (Exception ex)
            {
                detail = "str_order_attack invoke failed: " + ex.GetBaseException().Message;
                return false;
            }

            // Unlike leave and help, the state after the click is not checked here; the resulting
            // menu is only logged.
            string str = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            DiagnosticLog2.WriteLine("[BT TEST] BattleJoinState send troops invoked beforeMenu=" + a + " afterMenu=" + str + " detail=" + detail1);
            // The lock is released so the mode can change, then set again so unstoppable
            // fast-forward stays in place. With no campaign this is skipped, and the step still
            // answers "sent".
            if (Campaign.Current != null)
            {
                Campaign.Current.SetTimeControlModeLock(false);
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppableFastForward;
                Campaign.Current.SetTimeControlModeLock(true);
            }

            response = BuildStringResult("sent");
            return true;
        }
    }
}
