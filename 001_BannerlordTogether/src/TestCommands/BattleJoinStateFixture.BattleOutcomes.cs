/*
 * Test-fixture helpers that push a live SP-native co-op battle into a chosen outcome and then
 * report what the game did with it. The mission-side triggers, run on the host only, set
 * BattleEndLogic's private end flags by reflection and then either call Mission's private
 * CheckMissionEnded at once or reset the end-check timer and leave the check to the mission tick.
 * The campaign-side finalizer forces a winner on the player's MapEvent and pumps
 * PlayerEncounter.Update. WoundHealthySide marks a side's healthy troops as wounded before these
 * flags or winners are forced. The remaining helpers read fixture state from the class's static
 * fields and return semicolon-separated key=value diagnostics through BuildIntResult, where 1
 * means pass.
 */
using System;
using System.Reflection;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.MountAndBlade;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Passes only when the main party gained exactly the expected number of the fixture member
        /// troop and the fixture prisoner troop, and each gain is strictly below the amount
        /// offered. Example: member before=3, final=5, maxStock=2, offer=4 gives delta 2 equal to
        /// expectedDelta 2 and 2&lt;4, so the result is 1. With offer=2 the same numbers fail.
        /// </summary>
        private static OperationStatus ReportTroopCounts()
        {
            if (!fixtureLoaded)
                return BuildIntResult(0, "fixture=missing");
            MobileParty mobileParty = MobileParty.MainParty;
            CharacterObject characterObject = FindTroop(fixtureMemberStringId);
            CharacterObject characterObject2 = FindTroop(fixturePrisonerStringId);
            if (mobileParty == null || characterObject == null || characterObject2 == null)
                return BuildIntResult(0, "main-party-or-troops=missing");
            int troopCount = mobileParty.MemberRoster.GetTroopCount(characterObject);
            int troopCount2 = mobileParty.PrisonRoster.GetTroopCount(characterObject2);
            int num = troopCount - fixtureMemberBefore;
            int num2 = troopCount2 - fixturePrisonerBefore;
            // A zero or negative stock value falls back to an expected delta of 1, so a fixture
            // without a chosen amount still expects one unit to move.
            int num3 = ((maxStock > 0) ? maxStock : 1);
            int num4 = ((minStock > 0) ? minStock : 1);
            // The strict less-than checks mean taking the whole offered stock counts as a failure.
            // Only a partial transfer passes.
            bool flag = num == num3 && num2 == num4 && num < fixtureMemberCount && num2 < fixturePrisonerCount;
            string text = "battleId=" + battleId + ";" + string.Format("member={0};before={1};", characterObject.StringId, fixtureMemberBefore) + string.Format("chosen={0};offer={1};", maxStock, fixtureMemberCount) + string.Format("delta={0};expectedDelta={1};final={2};", num, num3, troopCount) + string.Format("prisoner={0};before={1};", characterObject2.StringId, fixturePrisonerBefore) + string.Format("chosen={0};offer={1};", minStock, fixturePrisonerCount) + string.Format("delta={0};expectedDelta={1};final={2}", num2, num4, troopCount2);
            return BuildIntResult(flag ? 1 : 0, text);
        }

        /// <summary>
        /// Returns the first character, in ordinal StringId order, that is not a hero, not the
        /// player, can be transferred in the party screen, has a non-blank id, is not the excluded
        /// id in text, and is absent from both of the main party's rosters. Returns null when there
        /// is no main party or no character qualifies.
        /// </summary>
        private static CharacterObject FindTransferableTroop(string text)
        {
            MobileParty mainParty = MobileParty.MainParty;
            if (mainParty == null)
                return null;
            // The ordinal sort makes the pick the same on every run for the same character list.
            // Null entries sort by a null key and are then rejected by the null check.
            foreach (CharacterObject item in CharacterObject.All.OrderBy((CharacterObject character) => character?.StringId, StringComparer.Ordinal))
            {
                if (item != null && !item.IsHero && item != CharacterObject.PlayerCharacter && !item.IsNotTransferableInPartyScreen && !string.IsNullOrWhiteSpace(item.StringId) && !string.Equals(item.StringId, text ?? "", StringComparison.Ordinal) && mainParty.MemberRoster.GetTroopCount(item) == 0 && mainParty.PrisonRoster.GetTroopCount(item) == 0)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Forces a player defeat in the live field mission. It wounds the player side, marks only
        /// the player side as depleted, runs the private end check, and succeeds only if the
        /// mission ended, produced a MissionResult and the host behaviour reports the authoritative
        /// result as broadcast.
        /// </summary>
        private static bool TriggerFieldDefeat(out OperationStatus result, out string error)
        {
            // Both out values get defaults first, so every return path leaves them assigned.
            result = BuildUnavailableResult("");
            error = "";
            if (!CoopSession.IsHost)
            {
                error = "SP-native live field defeat trigger requires host";
                result = BuildIntResult(0, "role=not-host");
                return false;
            }
            Mission current = Mission.Current;
            BattleEndLogic battleEndLogic = current?.GetMissionBehavior<BattleEndLogic>();
            // The map event comes from the encounter's battle first, then the global player map
            // event, then the main party's own map event.
            MapEvent mapEvent = PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
            if (!CoopSession.InSpNativeBattle || current == null || battleEndLogic == null || mapEvent == null)
            {
                error = $"missing live field mission context inSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)} " + $"mission={((current != null) ? 1 : 0)} battleEndLogic={((battleEndLogic != null) ? 1 : 0)} " + "mapEvent=" + (mapEvent?.StringId ?? "none");
                result = BuildIntResult(0, error);
                return false;
            }
            // The side comes from the encounter, then the map event. If both report None, the side
            // is found by scanning party membership, and Attacker is the last fallback.
            BattleSideEnum battleSideEnum = PlayerEncounter.Current?.PlayerSide ?? mapEvent.PlayerSide;
            if (battleSideEnum == BattleSideEnum.None)
                battleSideEnum = TryFindPlayerSide(mapEvent, MobileParty.MainParty, out var side) ? side : BattleSideEnum.Attacker;
            // The wounding runs outside the try block, so an exception thrown here is not turned
            // into a failed result below. It leaves the player side without healthy members before
            // the depleted flag says so.
            int num = WoundHealthySide(mapEvent, battleSideEnum, "request_spnative_live_field_player_defeat");
            try
            {
                // These five flags are the whole forced state: only _isPlayerSideDepleted is true.
                // A field that cannot be found raises MissingFieldException, which the catch turns
                // into a 0 result.
                SetPrivateField(battleEndLogic, "_isEnemySideDepleted", value: false);
                SetPrivateField(battleEndLogic, "_isEnemySideRetreating", value: false);
                SetPrivateField(battleEndLogic, "_isEnemyDefenderPulledBack", value: false);
                SetPrivateField(battleEndLogic, "_isPlayerSideDepleted", value: true);
                SetPrivateField(battleEndLogic, "_isPlayerSideRetreating", value: false);
                // CheckMissionEnded is non-public, so it is looked up and invoked by reflection.
                // If it cannot be found, nothing is invoked and the call fails.
                MethodInfo method = typeof(Mission).GetMethod("CheckMissionEnded", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method == null)
                {
                    error = "Mission.CheckMissionEnded reflection target missing";
                    result = BuildIntResult(0, error);
                    return false;
                }
                // A null or non-bool return value counts as "not ended".
                bool valueOrDefault = ((method.Invoke(current, Array.Empty<object>()) as bool?).GetValueOrDefault());
                MissionResult missionResult = current.MissionResult;
                // A missing host behaviour instance counts as "not broadcast", which makes the
                // call fail even if the mission ended.
                bool valueOrDefault2 = SpNativeBattleHostMissionBehavior.Instance?.AuthoritativeResultBroadcast ?? false;
                string text = $"ended={(valueOrDefault ? 1 : 0)};broadcast={(valueOrDefault2 ? 1 : 0)};" + "battleState=" + (missionResult?.BattleState.ToString() ?? "none") + ";" + $"playerVictory={((missionResult?.PlayerVictory ?? false) ? 1 : 0)};" + $"playerDefeated={((missionResult?.PlayerDefeated ?? false) ? 1 : 0)};" + $"enemyRetreated={((missionResult?.EnemyRetreated ?? false) ? 1 : 0)};" + $"playerSide={battleSideEnum};woundedPlayerSide={num};" + "mapEvent=" + (mapEvent.StringId ?? "none");
                DiagnosticLog2.WriteLine("[BT TEST] SP-native live field player defeat forced: " + text);
                result = BuildIntResult((valueOrDefault && missionResult != null && valueOrDefault2) ? 1 : 0, text);
                if (!valueOrDefault || missionResult == null || !valueOrDefault2)
                {
                    error = "native field mission result did not complete/broadcast: " + text;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                result = BuildIntResult(0, ex.GetType().Name + ":" + error);
                return false;
            }
        }

        /// <summary>
        /// Finalizes the same player defeat on the campaign side. It needs a player encounter but
        /// no mission. It records the side's healthy counts, wounds them, records the counts again,
        /// makes the opposite side the override winner, stores a matching CampaignBattleResult, and
        /// then steps the encounter until the map event is finalized or the encounter is gone.
        /// </summary>
        private static bool FinalizeFieldDefeat(out OperationStatus result, out string error)
        {
            result = BuildUnavailableResult("");
            error = "";
            if (!CoopSession.IsHost)
            {
                error = "SP-native live field campaign finalization requires host";
                result = BuildIntResult(0, "role=not-host");
                return false;
            }
            MapEvent mapEvent = PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
            if (PlayerEncounter.Current == null || mapEvent == null)
            {
                error = $"missing player encounter campaign context encounter={((PlayerEncounter.Current != null) ? 1 : 0)} mapEvent=" + (mapEvent?.StringId ?? "none");
                result = BuildIntResult(0, error);
                return false;
            }
            // PlayerEncounter.Current was checked above, so its side can be read directly. The map
            // event's side is used only when the encounter reports None.
            BattleSideEnum battleSideEnum = ((PlayerEncounter.Current.PlayerSide != BattleSideEnum.None) ? PlayerEncounter.Current.PlayerSide : mapEvent.PlayerSide);
            if (battleSideEnum == BattleSideEnum.None)
                battleSideEnum = TryFindPlayerSide(mapEvent, MobileParty.MainParty, out var side) ? side : BattleSideEnum.Attacker;
            // The resolved side is never None here, so the winner is always the side opposite to
            // the player's.
            BattleSideEnum battleSideEnum2 = ((battleSideEnum == BattleSideEnum.Attacker) ? BattleSideEnum.Defender : BattleSideEnum.Attacker);
            try
            {
                bool isFinalized = mapEvent.IsFinalized;
                bool hasWinner = mapEvent.HasWinner;
                BattleSideEnum winningSide = mapEvent.WinningSide;
                MapEventSide mapEventSide = mapEvent.GetMapEventSide(battleSideEnum);
                int num = mapEventSide?.GetTotalHealthyTroopCountOfSide() ?? 0;
                int num2 = mapEventSide?.GetTotalHealthyHeroCountOfSide() ?? 0;
                int num3 = WoundHealthySide(mapEvent, battleSideEnum, "request_spnative_live_field_player_defeat_campaign_finalize");
                // The member count is recalculated after wounding, so the "after" healthy counts
                // read below reflect the wounded troops.
                mapEvent.GetMapEventSide(battleSideEnum)?.RecalculateMemberCountOfSide();
                int num4 = mapEvent.GetMapEventSide(battleSideEnum)?.GetTotalHealthyTroopCountOfSide() ?? 0;
                int num5 = mapEvent.GetMapEventSide(battleSideEnum)?.GetTotalHealthyHeroCountOfSide() ?? 0;
                mapEvent.SetOverrideWinner(battleSideEnum2);
                // The battle state passed in matches the forced winner. For example, a player on
                // Attacker gives a Defender winner and DefenderVictory.
                PlayerEncounter.CampaignBattleResult = CampaignBattleResult.GetResult((battleSideEnum2 == BattleSideEnum.Attacker) ? BattleState.AttackerVictory : BattleState.DefenderVictory, false);
                // At most 20 updates run. The loop stops early when the encounter clears or the
                // map event finalizes, so an encounter that never settles cannot spin forever.
                for (int i = 0; i < 20 && PlayerEncounter.Current != null && !mapEvent.IsFinalized; i++)
                {
                    PlayerEncounter.Update();
                }
                bool flag = mapEvent.IsFinalized;
                bool flag2 = PlayerEncounter.Current != null;
                bool flag3 = MobileParty.MainParty?.MapEvent != null;
                string arg = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "";
                // The campaign result is read only while an encounter still exists. Otherwise it
                // is reported as absent.
                CampaignBattleResult campaignBattleResult = ((PlayerEncounter.Current != null) ? PlayerEncounter.CampaignBattleResult : null);
                string text = $"wasFinalized={(isFinalized ? 1 : 0)};hadWinner={(hasWinner ? 1 : 0)};" + $"previousWinner={winningSide};forcedWinner={battleSideEnum2};" + $"playerHealthyBefore={num};playerHealthyHeroesBefore={num2};" + $"wounded={num3};playerHealthyAfter={num4};" + $"playerHealthyHeroesAfter={num5};" + $"battleState={mapEvent.BattleState};finalized={(flag ? 1 : 0)};" + $"encounterActive={(flag2 ? 1 : 0)};mainMapEvent={(flag3 ? 1 : 0)};" + $"menu={arg};campaignResult={((campaignBattleResult != null) ? 1 : 0)};" + $"campaignDefeat={((campaignBattleResult?.PlayerDefeat ?? false) ? 1 : 0)}";
                DiagnosticLog2.WriteLine("[BT TEST] SP-native live field campaign defeat finalized: " + text);
                // This fails only if the map event is not finalized and the encounter is still
                // active. An encounter that has already cleared counts as success even when
                // IsFinalized is false.
                result = BuildIntResult((!flag && flag2) ? 0 : 1, text);
                if (!flag && flag2)
                {
                    error = "native campaign finalization did not complete: " + text;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                result = BuildIntResult(0, ex.GetType().Name + ":" + error);
                return false;
            }
        }

        /// <summary>
        /// Checks Attacker first and then Defender. It returns the first side whose party list
        /// contains the given party's PartyBase, compared by reference. A null map event, a null
        /// party or a null PartyBase returns false with side None.
        /// </summary>
        private static bool TryFindPlayerSide(MapEvent mapEvent, MobileParty party, out BattleSideEnum side)
        {
            side = BattleSideEnum.None;
            if (mapEvent == null || party?.Party == null)
                return false;
            BattleSideEnum[] array = new BattleSideEnum[2]
            {
                BattleSideEnum.Attacker,
                BattleSideEnum.Defender
            };
            for (int i = 0; i < array.Length; i++)
            {
                BattleSideEnum battleSideEnum = array[i];
                MapEventSide mapEventSide = mapEvent.GetMapEventSide(battleSideEnum);
                if (mapEventSide?.Parties == null)
                    continue;
                foreach (MapEventParty party2 in mapEventSide.Parties)
                {
                    if (party2?.Party == party.Party)
                    {
                        side = battleSideEnum;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a one-line snapshot of a party's rosters, an optional tracked troop and a hero's
        /// captivity. A null party yields zero counts and "none" ids. mainHeroCount is -1 when no
        /// hero character is given, which tells it apart from a hero who is simply absent (0).
        /// </summary>
        private static string DescribePartyState(MobileParty party, Hero hero, string troopId)
        {
            int item = party?.MemberRoster?.TotalManCount ?? 0;
            int num = CountRosterTroops(party?.MemberRoster, isHero: false, wounded: false);
            int num2 = CountRosterTroops(party?.MemberRoster, isHero: false, wounded: true);
            int num3 = CountRosterTroops(party?.MemberRoster, isHero: true, wounded: false);
            int item2 = party?.PrisonRoster?.TotalManCount ?? 0;
            int num4 = CountRosterTroops(party?.PrisonRoster, isHero: false, wounded: false);
            int num5 = CountRosterTroops(party?.PrisonRoster, isHero: true, wounded: false);
            CharacterObject characterObject = FindTroop(troopId);
            int item3 = ((characterObject != null) ? (party?.MemberRoster?.GetTroopCount(characterObject) ?? 0) : 0);
            int item4 = ((characterObject != null) ? (party?.PrisonRoster?.GetTroopCount(characterObject) ?? 0) : 0);
            // The -1 sentinel is used only when the hero or its CharacterObject is null. A hero
            // who is not in the roster reports 0.
            int num6 = hero?.CharacterObject != null ? (party?.MemberRoster?.GetTroopCount(hero.CharacterObject) ?? 0) : (-1);
            // A hero counts as a prisoner if either the prisoner flag is set or a captor party is
            // recorded.
            bool flag = hero?.IsPrisoner == true || hero?.PartyBelongedToAsPrisoner != null;
            // The captor id prefers the holding mobile party and falls back to the holding
            // settlement. It is empty when neither exists.
            string text = hero?.PartyBelongedToAsPrisoner?.MobileParty?.StringId ?? hero?.PartyBelongedToAsPrisoner?.Settlement?.StringId ?? "";
            return $"party={party?.StringId ?? "none"};active={((party?.IsActive ?? false) ? 1 : 0)};" + "leader=" + (party?.LeaderHero?.StringId ?? "none") + ";" + "mapEvent=" + (party?.MapEvent?.StringId ?? "none") + ";" + $"members={item};regularMembers={num};regularWounded={num2};" + $"heroMembers={num3};mainHeroCount={num6};" + $"prisoners={item2};nonHeroPrisoners={num4};heroPrisoners={num5};" + $"trackedTroop={characterObject?.StringId ?? troopId ?? ""};trackedMembers={item3};" + $"trackedPrisoners={item4};isPrisoner={(flag ? 1 : 0)};captor={text}";
        }

        /// <summary>
        /// Sums either Number or WoundedNumber over elements whose hero flag matches isHero.
        /// WoundHealthySide treats Number - WoundedNumber as the healthy part, so the non-wounded
        /// total here includes wounded troops. A null roster returns 0.
        /// </summary>
        private static int CountRosterTroops(TroopRoster roster, bool isHero, bool wounded)
        {
            if (roster == null)
                return 0;
            int num = 0;
            foreach (TroopRosterElement item in roster.GetTroopRoster())
            {
                if (item.Character != null && item.Character.IsHero == isHero)
                    num += (wounded ? item.WoundedNumber : item.Number);
            }
            return num;
        }

        /// <summary>
        /// Forces a siege mission outcome chosen by key. Both empty-keep victory keys mark the
        /// enemy as depleted and wound the defenders. The keep-defenders key marks the enemy as
        /// depleted and pulled back but leaves the defenders healthy. Both retreat keys mark the
        /// player side as retreating. Any other key leaves every flag false and still runs the end
        /// check. Success needs the same ended, result and broadcast triple as the field trigger.
        /// </summary>
        private static bool TriggerSiegeResult(string result, out OperationStatus jc, out string error)
        {
            jc = BuildUnavailableResult("");
            error = "";
            if (!CoopSession.IsHost)
            {
                error = "SP-native live siege result trigger requires host";
                jc = BuildIntResult(0, "role=not-host");
                return false;
            }
            Mission current = Mission.Current;
            BattleEndLogic battleEndLogic = current?.GetMissionBehavior<BattleEndLogic>();
            MapEvent mapEvent = PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
            if (!CoopSession.InSpNativeBattle || current == null || battleEndLogic == null || mapEvent == null)
            {
                error = $"missing live mission context inSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)} " + $"mission={((current != null) ? 1 : 0)} battleEndLogic={((battleEndLogic != null) ? 1 : 0)} " + "mapEvent=" + (mapEvent?.StringId ?? "none");
                jc = BuildIntResult(0, error);
                return false;
            }
            bool flag = result == "request_spnative_live_wall_attacker_victory_empty_keep" || result == "request_spnative_live_wall_attacker_victory_keep_defenders" || result == "request_spnative_live_keep_attacker_victory";
            bool flag2 = result == "request_spnative_live_wall_attacker_victory_empty_keep" || result == "request_spnative_live_keep_attacker_victory";
            bool flag3 = result == "request_spnative_live_wall_attacker_victory_keep_defenders";
            bool flag4 = result == "request_spnative_live_wall_attacker_retreat" || result == "request_spnative_live_keep_attacker_retreat";
            int num = 0;
            // Only the two victory keys that expect an empty keep wound the defenders. This call
            // runs before the try block, so its exceptions are not caught there.
            if (flag2)
            {
                num = WoundHealthySide(mapEvent, BattleSideEnum.Defender, result);
            }
            try
            {
                SetPrivateField(battleEndLogic, "_isEnemySideDepleted", flag);
                SetPrivateField(battleEndLogic, "_isEnemySideRetreating", value: false);
                SetPrivateField(battleEndLogic, "_isEnemyDefenderPulledBack", flag3);
                SetPrivateField(battleEndLogic, "_isPlayerSideDepleted", value: false);
                SetPrivateField(battleEndLogic, "_isPlayerSideRetreating", flag4);
                MethodInfo method = typeof(Mission).GetMethod("CheckMissionEnded", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method == null)
                {
                    error = "Mission.CheckMissionEnded reflection target missing";
                    jc = BuildIntResult(0, error);
                    return false;
                }
                bool valueOrDefault = ((method.Invoke(current, Array.Empty<object>()) as bool?).GetValueOrDefault());
                MissionResult missionResult = current.MissionResult;
                bool valueOrDefault2 = SpNativeBattleHostMissionBehavior.Instance?.AuthoritativeResultBroadcast ?? false;
                string text = $"key={result};ended={(valueOrDefault ? 1 : 0)};broadcast={(valueOrDefault2 ? 1 : 0)};" + "battleState=" + (missionResult?.BattleState.ToString() ?? "none") + ";" + $"playerVictory={((missionResult?.PlayerVictory ?? false) ? 1 : 0)};" + $"playerDefeated={((missionResult?.PlayerDefeated ?? false) ? 1 : 0)};" + $"enemyRetreated={((missionResult?.EnemyRetreated ?? false) ? 1 : 0)};" + $"woundedDefenders={num};mapEvent={mapEvent.StringId ?? "none"};" + "settlement=" + (mapEvent.MapEventSettlement?.StringId ?? "none");
                DiagnosticLog2.WriteLine("[BT TEST] SP-native live siege mission result forced: " + text);
                jc = BuildIntResult((valueOrDefault && missionResult != null && valueOrDefault2) ? 1 : 0, text);
                if (!valueOrDefault || missionResult == null || !valueOrDefault2)
                {
                    error = "native mission result did not complete/broadcast: " + text;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                jc = BuildIntResult(0, ex.GetType().Name + ":" + error);
                return false;
            }
        }

        /// <summary>
        /// Prepares an attacker victory without ending the mission directly. It wounds the
        /// defenders, marks only the enemy side as depleted, and sets NextCheckTimeEndMission to
        /// -1f instead of invoking CheckMissionEnded, leaving the end check to the mission's own
        /// tick. The result is 1 whenever these steps complete, whatever the key is. The key only
        /// labels the log and the wounding reason.
        /// </summary>
        private static bool ArmSiegeResult(string result, out OperationStatus jc, out string error)
        {
            jc = BuildUnavailableResult("");
            error = "";
            if (!CoopSession.IsHost)
            {
                error = "SP-native live siege result arm requires host";
                jc = BuildIntResult(0, "role=not-host");
                return false;
            }
            Mission current = Mission.Current;
            BattleEndLogic battleEndLogic = current?.GetMissionBehavior<BattleEndLogic>();
            MapEvent mapEvent = PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent ?? MobileParty.MainParty?.MapEvent;
            if (!CoopSession.InSpNativeBattle || current == null || battleEndLogic == null || mapEvent == null)
            {
                error = $"missing live mission context inSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)} " + $"mission={((current != null) ? 1 : 0)} battleEndLogic={((battleEndLogic != null) ? 1 : 0)} " + "mapEvent=" + (mapEvent?.StringId ?? "none");
                jc = BuildIntResult(0, error);
                return false;
            }
            try
            {
                // Unlike TriggerSiegeResult, the wounding runs inside the try block, so a failure
                // here becomes a 0 result instead of an exception.
                int num = WoundHealthySide(mapEvent, BattleSideEnum.Defender, result);
                SetPrivateField(battleEndLogic, "_isEnemySideDepleted", value: true);
                SetPrivateField(battleEndLogic, "_isEnemySideRetreating", value: false);
                SetPrivateField(battleEndLogic, "_isEnemyDefenderPulledBack", value: false);
                SetPrivateField(battleEndLogic, "_isPlayerSideDepleted", value: false);
                SetPrivateField(battleEndLogic, "_isPlayerSideRetreating", value: false);
                current.NextCheckTimeEndMission = -1f;
                string text = $"key={result};battleId={CoopSession.SpNativeBattleId ?? ""};mode={current.Mode};" + $"woundedDefenders={num};mapEvent={mapEvent.StringId ?? "none"};" + $"settlement={mapEvent.MapEventSettlement?.StringId ?? "none"};" + $"nextCheck={current.NextCheckTimeEndMission:0.00}";
                DiagnosticLog2.WriteLine("[BT TEST] SP-native live siege mission result armed for native tick: " + text);
                jc = BuildIntResult(1, text);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                jc = BuildIntResult(0, ex.GetType().Name + ":" + error);
                return false;
            }
        }

        /// <summary>
        /// Presses the deployment "ready" action on any role, not just the host. It calls
        /// FinishDeployment and reports the mission mode before and after. The result is 1 even if
        /// the mode did not change, so a caller must compare before and after itself.
        /// </summary>
        private static bool ClickDeploymentReady(out OperationStatus result, out string error)
        {
            result = BuildUnavailableResult("");
            error = "";
            if (!CoopSession.InSpNativeBattle)
            {
                error = "not in SP-native battle";
                result = BuildIntResult(0, "inSpNative=0");
                return false;
            }
            Mission current = Mission.Current;
            DeploymentMissionController deploymentMissionController = current?.GetMissionBehavior<DeploymentMissionController>();
            if (current == null || deploymentMissionController == null)
            {
                error = $"missing deployment context mission={((current != null) ? 1 : 0)} " + $"controller={((deploymentMissionController != null) ? 1 : 0)}";
                result = BuildIntResult(0, error);
                return false;
            }
            try
            {
                MissionMode mode = current.Mode;
                deploymentMissionController.FinishDeployment();
                MissionMode mode2 = current.Mode;
                // The role label is checked in order host, client, spectator, and otherwise solo.
                string text = $"role={(CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : CoopSession.IsSpectator ? "spectator" : "solo")};" + $"before={mode};after={mode2};battleId={CoopSession.SpNativeBattleId ?? ""}";
                DiagnosticLog2.WriteLine("[BT TEST] SP-native deployment ready click invoked: " + text);
                result = BuildIntResult(1, text);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                result = BuildIntResult(0, ex.GetType().Name + ":" + error);
                return false;
            }
        }

        /// <summary>
        /// Only fields declared on the instance's runtime type are searched. A private field
        /// declared on a base class is not found, and the method throws MissingFieldException. The
        /// field must be a bool or SetValue throws.
        /// </summary>
        private static void SetPrivateField(object instance, string name, bool value)
        {
            FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(instance.GetType().FullName, name);
            }
            field.SetValue(instance, value);
        }

        /// <summary>
        /// Turns every healthy member of each party on the side into a wounded member and returns
        /// how many were converted. Example: an element with Number 10 and WoundedNumber 3 has 7
        /// healthy, so AddToCounts adds 7 wounded and 0 to the count, giving 10 wounded, and 7 is
        /// added to the total. Hero elements also get their Hero marked wounded. A missing side or
        /// party list returns 0 without logging.
        /// </summary>
        private static int WoundHealthySide(MapEvent mapEvent, BattleSideEnum side, string reason)
        {
            int num = 0;
            MapEventSide mapEventSide = mapEvent.GetMapEventSide(side);
            if (mapEventSide?.Parties == null)
                return 0;
            // The parties are copied to an array first, so changes made to rosters during the loop
            // cannot disturb this enumeration.
            MapEventParty[] array = mapEventSide.Parties.ToArray();
            foreach (MapEventParty mapEventParty in array)
            {
                TroopRoster memberRoster = mapEventParty?.Party?.MobileParty?.MemberRoster;
                if (memberRoster == null)
                    continue;
                // The roster is walked backwards because removeDepleted may drop elements, and
                // going from the end keeps the remaining indices valid.
                for (int num2 = memberRoster.Count - 1; num2 >= 0; num2--)
                {
                    TroopRosterElement elementCopyAtIndex = memberRoster.GetElementCopyAtIndex(num2);
                    if (elementCopyAtIndex.Character == null)
                        continue;
                    // The clamp keeps an inconsistent element, with more wounded than members,
                    // from producing a negative amount.
                    int num3 = Math.Max(0, elementCopyAtIndex.Number - elementCopyAtIndex.WoundedNumber);
                    if (num3 <= 0)
                        continue;
                    if (elementCopyAtIndex.Character.IsHero)
                    {
                        Hero heroObject = elementCopyAtIndex.Character.HeroObject;
                        if (heroObject != null && !heroObject.IsWounded)
                        {
                            heroObject.MakeWounded();
                        }
                    }
                    memberRoster.AddToCounts(elementCopyAtIndex.Character, 0, insertAtFront: false, num3, 0, removeDepleted: true);
                    num += num3;
                }
            }
            DiagnosticLog2.WriteLine("[BT TEST] Wounded healthy map-event side for SP-native result " + $"battle={mapEvent.StringId ?? "none"} side={side} wounded={num} reason={reason}");
            return num;
        }
    }
}
