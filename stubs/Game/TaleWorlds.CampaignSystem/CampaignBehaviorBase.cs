// Stand-in for the game's API: campaign behaviors, the save data store, campaign missions and default items.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    /// <summary>Reads or writes a behavior's saved values; the launcher gives one when it loads or saves.</summary>
    public interface IDataStore
    {
        bool IsSaving { get; }
        bool IsLoading { get; }
        bool SyncData<T>(string key, ref T data);
    }

    /// <summary>A campaign behavior: it adds its event listeners in RegisterEvents and keeps its saved
    /// values in SyncData.</summary>
    public abstract class CampaignBehaviorBase
    {
        public string StringId => GetType().Name;

        public virtual void RegisterEvents() { }

        public virtual void SyncData(IDataStore dataStore) { }
    }

    /// <summary>The mission the campaign is in, if any.</summary>
    public interface ICampaignMission
    {
        Location Location { get; }
    }

    /// <summary>Opens the campaign's missions. The game's sandbox gives one (SandBox.SandBoxMissionManager),
    /// which the launcher sets as <see cref="CampaignMission.MissionManager"/>; without it the open calls return null.</summary>
    public interface ICampaignMissionManager
    {
        IMission OpenBattleMission(MissionInitializerRecord rec);
        IMission OpenBattleMission(string scene, bool usesTownDecalAtlas);
        IMission OpenHideoutBattleMission(string scene, FlattenedTroopRoster playerTroops, bool isTutorial);
        IMission OpenHideoutAmbushMission(string scene, FlattenedTroopRoster playerTroops, Location location);
        IMission OpenSiegeLordsHallFightMission(string scene, FlattenedTroopRoster attackerPriorityList);
        IMission OpenSiegeMissionWithDeployment(string scene, float[] wallHitPointsPercentages, bool hasAnySiegeTower,
            List<MissionSiegeWeapon> siegeWeaponsOfAttackers, List<MissionSiegeWeapon> siegeWeaponsOfDefenders, bool isPlayerAttacker,
            int sceneUpgradeLevel, bool isSallyOut, bool isReliefForceAttack);
        IMission OpenConversationMission(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData,
            string specialScene, string sceneLevels, bool isMultiAgentConversation);
        IMission OpenTownCenterMission(string scene, Location location, int townUpgradeLevel);
    }

    public static class CampaignMission
    {
        public static ICampaignMission Current { get; set; }

        public static ICampaignMissionManager MissionManager { get; set; }

        public static IMission OpenBattleMission(MissionInitializerRecord rec) => MissionManager?.OpenBattleMission(rec);

        public static IMission OpenBattleMission(string scene, bool usesTownDecalAtlas) => MissionManager?.OpenBattleMission(scene, usesTownDecalAtlas);

        public static IMission OpenHideoutBattleMission(string scene, FlattenedTroopRoster playerTroops, bool isTutorial) =>
            MissionManager?.OpenHideoutBattleMission(scene, playerTroops, isTutorial);

        public static IMission OpenHideoutAmbushMission(string scene, FlattenedTroopRoster playerTroops, Location location) =>
            MissionManager?.OpenHideoutAmbushMission(scene, playerTroops, location);

        public static IMission OpenSiegeLordsHallFightMission(string scene, FlattenedTroopRoster attackerPriorityList) =>
            MissionManager?.OpenSiegeLordsHallFightMission(scene, attackerPriorityList);

        public static IMission OpenSiegeMissionWithDeployment(string scene, float[] wallHitPointsPercentages, bool hasAnySiegeTower,
            List<MissionSiegeWeapon> siegeWeaponsOfAttackers, List<MissionSiegeWeapon> siegeWeaponsOfDefenders, bool isPlayerAttacker,
            int sceneUpgradeLevel = 0, bool isSallyOut = false, bool isReliefForceAttack = false) =>
            MissionManager?.OpenSiegeMissionWithDeployment(scene, wallHitPointsPercentages, hasAnySiegeTower, siegeWeaponsOfAttackers,
                siegeWeaponsOfDefenders, isPlayerAttacker, sceneUpgradeLevel, isSallyOut, isReliefForceAttack);

        public static IMission OpenConversationMission(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData,
            string specialScene = "", string sceneLevels = "", bool isMultiAgentConversation = false) =>
            MissionManager?.OpenConversationMission(playerCharacterData, conversationPartnerData, specialScene, sceneLevels, isMultiAgentConversation);

        public static IMission OpenTownCenterMission(string scene, Location location, int townUpgradeLevel) =>
            MissionManager?.OpenTownCenterMission(scene, location, townUpgradeLevel);
    }

    /// <summary>The trade goods the modules name.</summary>
    public static class DefaultItems
    {
        private static ItemObject _grain;
        private static ItemObject _trash;

        /// <summary>The grain item: the one set, else the registered item "grain".</summary>
        public static ItemObject Grain
        {
            get => _grain ?? MBObjectManager.Instance?.GetObject<ItemObject>("grain");
            set => _grain = value;
        }

        public static ItemObject Trash
        {
            get => _trash ?? MBObjectManager.Instance?.GetObject<ItemObject>("trash");
            set => _trash = value;
        }
    }
}
