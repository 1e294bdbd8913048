// Stand-in for the game's API: the sandbox's mission manager, which opens the missions the campaign asks
// for. Each opens as the sandbox opens it: a mission state pushed with a mission that holds the game's
// own logics for its kind and its views, a team for each side (the player's side the player team, and
// an ally team for the troops of the other parties on that side) and the place it is in; the state starts the mission on its next frame. The launcher sets it as
// CampaignMission.MissionManager.
using System;
using System.Collections.Generic;
using System.Linq;
using SandBox.Conversation.MissionLogics;
using SandBox.Missions;
using SandBox.Missions.MissionLogics;
using SandBox.Missions.MissionLogics.Hideout;
using SandBox.View.Missions;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Missions.Handlers;
using TaleWorlds.MountAndBlade.Source.Missions.Handlers;
using TaleWorlds.MountAndBlade.View.MissionViews;

namespace SandBox
{
    public class SandBoxMissionManager : ICampaignMissionManager
    {
        private readonly IEnumerable<MBSubModuleBase> _modules;

        /// <summary>The modules are told of each mission before its behaviors initialize.</summary>
        public SandBoxMissionManager(IEnumerable<MBSubModuleBase> modules)
        {
            _modules = modules;
        }

        public IMission OpenBattleMission(MissionInitializerRecord rec) =>
            Open("Battle", rec, PlayerSide(), null, SandBoxMissionViews.OpenBattleMission,
                new MissionAgentSpawnLogic(), new BattleEndLogic(), new BattleAgentLogic(), new DeploymentMissionController());

        public IMission OpenBattleMission(string scene, bool usesTownDecalAtlas) => OpenBattleMission(new MissionInitializerRecord(scene));

        public IMission OpenHideoutBattleMission(string scene, FlattenedTroopRoster playerTroops, bool isTutorial) =>
            Open("HideoutBattle", new MissionInitializerRecord(scene), BattleSideEnum.Attacker, null, SandBoxMissionViews.OpenHideoutBattleMission,
                new HideoutMissionController(playerTroops), new BattleEndLogic(), new BattleAgentLogic(), new HideoutCinematicController());

        public IMission OpenHideoutAmbushMission(string scene, FlattenedTroopRoster playerTroops, Location location) =>
            Open("HideoutAmbushMission", new MissionInitializerRecord(scene), BattleSideEnum.Attacker, location, SandBoxMissionViews.OpenHideoutAmbushMission,
                new HideoutAmbushMissionController(playerTroops), new BattleEndLogic(), new BattleAgentLogic(), new MissionAgentHandler(),
                new StealthAreaMissionLogic(), new StealthFailCounterMissionLogic(), new HideoutAmbushBossFightCinematicController());

        public IMission OpenSiegeLordsHallFightMission(string scene, FlattenedTroopRoster attackerPriorityList) =>
            Open("LordsHallFight", new MissionInitializerRecord(scene), PlayerSide(), null, null,
                new MissionAgentSpawnLogic(null, attackerPriorityList), new BattleEndLogic(), new BattleAgentLogic(),
                new LordsHallFightMissionController(), new CampaignSiegeStateHandler());

        public IMission OpenSiegeMissionWithDeployment(string scene, float[] wallHitPointsPercentages, bool hasAnySiegeTower,
            List<MissionSiegeWeapon> siegeWeaponsOfAttackers, List<MissionSiegeWeapon> siegeWeaponsOfDefenders, bool isPlayerAttacker,
            int sceneUpgradeLevel, bool isSallyOut, bool isReliefForceAttack) =>
            Open("SiegeMissionWithDeployment", new MissionInitializerRecord(scene), isPlayerAttacker ? BattleSideEnum.Attacker : BattleSideEnum.Defender, null,
                SandBoxMissionViews.OpenSiegeMissionWithDeployment, new MissionAgentSpawnLogic(), new BattleEndLogic(), new BattleAgentLogic(),
                new SiegeDeploymentMissionController(), new SiegeDeploymentHandler(),
                new MissionSiegeEnginesLogic(siegeWeaponsOfDefenders ?? new List<MissionSiegeWeapon>(), siegeWeaponsOfAttackers ?? new List<MissionSiegeWeapon>()),
                new CampaignSiegeStateHandler());

        /// <summary>The player and the partner stand face to face; the conversation logic starts their talk.</summary>
        public IMission OpenConversationMission(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData,
            string specialScene, string sceneLevels, bool isMultiAgentConversation) =>
            Open("Conversation", new MissionInitializerRecord(specialScene), BattleSideEnum.Attacker, null, null,
                new MissionAgentSpawnLogic(Men(conversationPartnerData.Character), Men(playerCharacterData.Character)), new MissionConversationLogic());

        /// <summary>The player walks the location alone; the modules add who else walks there.</summary>
        public IMission OpenTownCenterMission(string scene, Location location, int townUpgradeLevel) =>
            Open(location?.StringId == "village_center" ? "Village" : "TownCenter", new MissionInitializerRecord(scene), BattleSideEnum.Attacker, location, null,
                new MissionAgentSpawnLogic(new FlattenedTroopRoster(), Men(Hero.MainHero?.CharacterObject)), new MissionAgentHandler(), new MissionConversationLogic());

        private static FlattenedTroopRoster Men(CharacterObject character)
        {
            var men = new FlattenedTroopRoster();
            if (character != null) men.Add(character);
            return men;
        }

        private static BattleSideEnum PlayerSide()
        {
            BattleSideEnum side = MapEvent.PlayerMapEvent?.PlayerSide ?? BattleSideEnum.None;
            return side != BattleSideEnum.None ? side : PlayerEncounter.Current?.PlayerSide ?? BattleSideEnum.Attacker;
        }

        private IMission Open(string missionName, MissionInitializerRecord rec, BattleSideEnum playerSide, Location location,
            Func<Mission, MissionView[]> views, params MissionBehavior[] logics)
        {
            GameStateManager states = GameStateManager.Current;
            var state = states.CreateState<MissionState>();
            var mission = new Mission(rec, state);
            state.CurrentMission = mission;
            state.MissionName = missionName;
            state.Modules = _modules;
            mission.Teams.Add(BattleSideEnum.Defender);
            mission.Teams.Add(BattleSideEnum.Attacker);
            mission.PlayerTeam = playerSide == BattleSideEnum.Attacker ? mission.AttackerTeam : mission.DefenderTeam;
            MapEventSide playerMapEventSide = (PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent)?.GetMapEventSide(playerSide);
            if (playerMapEventSide != null && playerMapEventSide.Parties.Any(p => p.Party != PartyBase.MainParty)) mission.Teams.Add(playerSide, isPlayerGeneral: false);
            foreach (MissionBehavior logic in logics) mission.AddMissionBehavior(logic);
            foreach (MissionView view in views?.Invoke(mission) ?? Array.Empty<MissionView>()) mission.AddMissionBehavior(view);
            CampaignMission.Current = new MissionPlace(location);
            Mission.Current = mission;
            states.PushState(state);
            return mission;
        }

        private sealed class MissionPlace : ICampaignMission
        {
            public MissionPlace(Location location) { Location = location; }

            public Location Location { get; }
        }
    }
}
