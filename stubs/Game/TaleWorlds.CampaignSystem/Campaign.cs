// Stand-in for the game's API: the campaign singleton, its registries, managers and time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Encyclopedia;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum CampaignTimeControlMode
    {
        Stop,
        UnstoppablePlay,
        UnstoppableFastForward,
        UnstoppableFastForwardForPartyWaitTime,
        StoppablePlay,
        StoppableFastForward,
        FastForwardStop,
    }

    /// <summary>The running campaign: the registries of its objects, its managers and its clock.
    /// The launcher creates it, sets <see cref="Current"/>, registers the objects and ticks it.</summary>
    public class Campaign
    {
        public static Campaign Current { get; set; }

        /// <summary>Hours elapsed since the campaign's start.</summary>
        public static float CurrentTime => (float)(Current?.CampaignTimeNow.ToHours ?? 0.0);

        public static float MapDiagonal => Current?.MapDiagonalLength ?? 0f;

        public static void LateAITick() { }

        private readonly MBList<MobileParty> _mobileParties = new MBList<MobileParty>();
        private readonly MBList<Settlement> _settlements = new MBList<Settlement>();
        private readonly MBList<Hero> _aliveHeroes = new MBList<Hero>();
        private readonly MBList<Hero> _deadOrDisabledHeroes = new MBList<Hero>();
        private readonly MBList<Clan> _clans = new MBList<Clan>();
        private readonly MBList<Kingdom> _kingdoms = new MBList<Kingdom>();
        private readonly MBList<CharacterObject> _characters = new MBList<CharacterObject>();
        private readonly List<CampaignBehaviorBase> _campaignBehaviors = new List<CampaignBehaviorBase>();
        private CampaignTimeControlMode _timeControlMode;
        private bool _timeControlModeLock;
        private float _lastHourlyTick;
        private float _lastDailyTick;

        public Campaign()
        {
            Models = new GameModels();
            FactionManager = new FactionManager();
            MapEventManager = new MapEventManager();
            SiegeEventManager = new SiegeEventManager();
            GameMenuManager = new GameMenuManager();
            ConversationManager = new Conversation.ConversationManager();
            SaveHandler = new SaveHandler();
            VisualTrackerManager = new VisualTrackerManager();
            KingdomManager = new KingdomManager();
            IssueManager = new IssueManager();
            MapMarkerManager = new MapMarkerManager();
            EncyclopediaManager = new EncyclopediaManager();
            CampaignObjectManager = new CampaignObjectManager(this);
            MapSceneWrapper = new MapScene();
            MapTimeTracker = new MapTimeTracker();
            CampaignLateAITickTask = new object();
            CurrentConversationContext = ConversationContext.Default;
            SpeedUpMultiplier = 4f;
            MapDiagonalLength = 1000f;
            EstimatedAverageBanditPartySpeed = 4f;
        }

        // Registries: hold what was created or registered.
        public MBReadOnlyList<MobileParty> MobileParties => _mobileParties;
        public MBReadOnlyList<Settlement> Settlements => _settlements;
        public MBReadOnlyList<Hero> AliveHeroes => _aliveHeroes;
        public MBReadOnlyList<Hero> DeadOrDisabledHeroes => _deadOrDisabledHeroes;
        public MBReadOnlyList<Clan> Clans => _clans;
        public MBReadOnlyList<Kingdom> Kingdoms => _kingdoms;
        public MBReadOnlyList<CharacterObject> Characters => _characters;
        public IEnumerable<CampaignBehaviorBase> CampaignBehaviors => _campaignBehaviors;

        public void AddMobileParty(MobileParty party) { if (party != null && !_mobileParties.Contains(party)) _mobileParties.Add(party); }
        public void RemoveMobileParty(MobileParty party) { _mobileParties.Remove(party); }
        public void AddSettlement(Settlement settlement) { if (settlement != null && !_settlements.Contains(settlement)) _settlements.Add(settlement); }
        public void AddClan(Clan clan) { if (clan != null && !_clans.Contains(clan)) _clans.Add(clan); }
        public void AddKingdom(Kingdom kingdom) { if (kingdom != null && !_kingdoms.Contains(kingdom)) _kingdoms.Add(kingdom); }
        public void AddCharacter(CharacterObject character) { if (character != null && !_characters.Contains(character)) _characters.Add(character); }

        /// <summary>Puts the hero in the alive or dead/disabled list that its state calls for.</summary>
        public void UpdateHeroLists(Hero hero)
        {
            if (hero == null) return;
            _aliveHeroes.Remove(hero);
            _deadOrDisabledHeroes.Remove(hero);
            if (hero.IsDead || hero.IsDisabled) _deadOrDisabledHeroes.Add(hero);
            else _aliveHeroes.Add(hero);
        }

        /// <summary>Adds a behavior and lets it register its event listeners.</summary>
        public void AddCampaignBehavior(CampaignBehaviorBase behavior)
        {
            if (behavior == null || _campaignBehaviors.Contains(behavior)) return;
            _campaignBehaviors.Add(behavior);
            behavior.RegisterEvents();
        }

        public T GetCampaignBehavior<T>()
        {
            foreach (CampaignBehaviorBase behavior in _campaignBehaviors)
            {
                if (behavior is T found) return found;
            }
            return default;
        }

        // Singletons of the running campaign.
        public GameModels Models { get; set; }
        public FactionManager FactionManager { get; set; }
        public MapEventManager MapEventManager { get; set; }
        public SiegeEventManager SiegeEventManager { get; set; }
        public GameMenuManager GameMenuManager { get; set; }
        public Conversation.ConversationManager ConversationManager { get; set; }
        public SaveHandler SaveHandler { get; set; }
        public VisualTrackerManager VisualTrackerManager { get; set; }
        public KingdomManager KingdomManager { get; set; }
        public IssueManager IssueManager { get; set; }
        public MapMarkerManager MapMarkerManager { get; set; }
        public EncyclopediaManager EncyclopediaManager { get; set; }
        public CampaignObjectManager CampaignObjectManager { get; set; }
        public IMapScene MapSceneWrapper { get; set; }
        internal MapTimeTracker MapTimeTracker { get; set; }
        public object CampaignLateAITickTask { get; set; }
        public MenuContext CurrentMenuContext { get; set; }
        public ConversationContext CurrentConversationContext { get; set; }
        public PlayerEncounter PlayerEncounter { get; set; }
        internal LocationEncounter LocationEncounter { get; set; }
        public PartyBase MainParty => MobileParty.MainParty?.Party;
        public PartyBase CameraFollowParty { get; set; }
        public float SpeedUpMultiplier { get; set; }
        public float MapDiagonalLength { get; set; }
        public float EstimatedAverageBanditPartySpeed { get; set; }
        public CampaignGameMode GameMode { get; set; }
        public int CurrentTickCount { get; private set; }

        /// <summary>The id of this campaign, kept in its saves' MetaData.</summary>
        public string UniqueGameId { get; set; }

        /// <summary>The campaign clock; the launcher may set it.</summary>
        public CampaignTime CampaignTimeNow
        {
            get => MapTimeTracker.Now;
            set => MapTimeTracker.Now = value;
        }

        public CampaignTimeControlMode TimeControlMode
        {
            get => _timeControlMode;
            set
            {
                if (!_timeControlModeLock) _timeControlMode = value;
            }
        }

        public bool TimeControlModeLock => _timeControlModeLock;

        public void SetTimeControlModeLock(bool isLocked) { _timeControlModeLock = isLocked; }

        /// <summary>Campaign hours that pass per real second at play speed.</summary>
        public float CampaignHoursPerRealSecond { get; set; } = 1f;

        private float _dt;

        /// <summary>One frame of the game loop: <see cref="RealTick"/> then <see cref="Tick"/>.</summary>
        public void FrameTick(float realDt)
        {
            RealTick(realDt);
            Tick();
        }

        /// <summary>Takes the frame's real delta and turns it into the campaign time the next
        /// <see cref="Tick"/> advances, by the time control mode.</summary>
        internal void RealTick(float realDt)
        {
            float speed = _timeControlMode == CampaignTimeControlMode.Stop || _timeControlMode == CampaignTimeControlMode.FastForwardStop ? 0f
                : _timeControlMode == CampaignTimeControlMode.UnstoppableFastForward || _timeControlMode == CampaignTimeControlMode.StoppableFastForward || _timeControlMode == CampaignTimeControlMode.UnstoppableFastForwardForPartyWaitTime ? SpeedUpMultiplier
                : 1f;
            _dt = realDt * speed;
        }

        /// <summary>Advances the clock by the time RealTick gave, moves the parties by it and raises the tick
        /// event, with the hourly and daily ticks on each hour and day passed.</summary>
        internal void Tick()
        {
            CurrentTickCount++;
            float dt = _dt;
            _dt = 0f;
            if (dt > 0f) MapTimeTracker.Now = CampaignTime.Hours((float)MapTimeTracker.Now.ToHours + dt * CampaignHoursPerRealSecond);
            foreach (MobileParty party in _mobileParties.ToList()) party.TickMovement(dt * CampaignHoursPerRealSecond);
            CampaignEventDispatcher.Instance.OnTick(dt);
            float hours = (float)MapTimeTracker.Now.ToHours;
            while (hours - _lastHourlyTick >= 1f)
            {
                _lastHourlyTick += 1f;
                HourlyTick();
            }
            while (hours - _lastDailyTick >= CampaignTime.HoursInDay)
            {
                _lastDailyTick += CampaignTime.HoursInDay;
                DailyTick();
            }
        }

        public void HourlyTick()
        {
            CampaignEventDispatcher.Instance.HourlyTick();
        }

        public void DailyTick()
        {
            foreach (MobileParty party in _mobileParties.ToList()) CampaignEventDispatcher.Instance.DailyTickParty(party);
            foreach (Settlement settlement in _settlements.ToList()) DailyTickSettlement(settlement);
        }

        private void DailyTickSettlement(Settlement settlement)
        {
            CampaignEventDispatcher.Instance.DailyTickSettlement(settlement);
        }
    }

    public enum CampaignGameMode
    {
        Campaign,
    }

    /// <summary>Holds the campaign clock.</summary>
    internal class MapTimeTracker
    {
        private long _numTicks;

        public CampaignTime Now
        {
            get => new CampaignTime(_numTicks);
            set => _numTicks = value.NumTicks;
        }
    }

    /// <summary>The lookup of campaign objects by id over the campaign's registries.</summary>
    public class CampaignObjectManager
    {
        private readonly Campaign _campaign;
        private readonly List<object> _relations = new List<object>();

        public CampaignObjectManager(Campaign campaign) { _campaign = campaign; }

        public MBObjectBase GetObject(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return (MBObjectBase)_campaign.Settlements.FirstOrDefault(s => s.StringId == id)
                ?? (MBObjectBase)_campaign.MobileParties.FirstOrDefault(p => p.StringId == id)
                ?? (MBObjectBase)_campaign.AliveHeroes.FirstOrDefault(h => h.StringId == id)
                ?? (MBObjectBase)_campaign.DeadOrDisabledHeroes.FirstOrDefault(h => h.StringId == id)
                ?? (MBObjectBase)_campaign.Clans.FirstOrDefault(c => c.StringId == id)
                ?? _campaign.Kingdoms.FirstOrDefault(k => k.StringId == id);
        }

        public T GetObject<T>(string id) where T : class => GetObject(id) as T;

        public MBReadOnlyList<T> GetObjectTypeList<T>()
        {
            IEnumerable<object> all = _campaign.Settlements.Cast<object>()
                .Concat(_campaign.MobileParties).Concat(_campaign.AliveHeroes).Concat(_campaign.DeadOrDisabledHeroes)
                .Concat(_campaign.Clans).Concat(_campaign.Kingdoms).Concat(_relations);
            return new MBReadOnlyList<T>(all.OfType<T>());
        }
    }

    /// <summary>Saves the campaign as &lt;name&gt;.sav in FileDriver's save folder: its MetaData, then the
    /// campaign captured by <see cref="CampaignData"/>.</summary>
    public class SaveHandler
    {
        public bool IsSaving { get; set; }
        public string LastSaveName { get; private set; }

        public void SaveAs(string saveName)
        {
            LastSaveName = saveName;
            IsSaving = true;
            CampaignEventDispatcher.Instance.OnBeforeSave();
            bool isSuccessful = true;
            try
            {
                var metaData = new MetaData();
                metaData["UniqueGameId"] = Campaign.Current?.UniqueGameId;
                metaData["MainHeroName"] = Hero.MainHero?.Name?.ToString();
                string path = FileDriver.GetSaveFilePath(saveName + ".sav").FileFullPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = File.Create(path))
                {
                    metaData.Serialize(stream);
                    CampaignData.Capture().Save(stream);
                }
            }
            catch (IOException)
            {
                isSuccessful = false;
            }
            catch (UnauthorizedAccessException)
            {
                isSuccessful = false;
            }
            IsSaving = false;
            CampaignEventDispatcher.Instance.OnSaveOver(isSuccessful, saveName);
        }
    }

    /// <summary>The objects the player tracks on the map.</summary>
    public class VisualTrackerManager
    {
        private readonly List<object> _tracked = new List<object>();

        public bool CheckTracked(object obj) => obj != null && _tracked.Contains(obj);
        public void RegisterObject(object obj) { if (obj != null && !_tracked.Contains(obj)) _tracked.Add(obj); }
        public void RemoveTrackedObject(object obj) { _tracked.Remove(obj); }
        public void SetDirty() { }
    }

    public class KingdomManager
    {
        public float PlayerMercenaryServiceNextRenewalDay { get; set; }
    }

    /// <summary>Stand-in map scene: every point is on the map's single face; no navigation mesh.</summary>
    public class MapScene : IMapScene
    {
        public PathFaceRecord GetFaceIndex(ref CampaignVec2 position) => GetFaceIndex(position);
        public PathFaceRecord GetFaceIndex(CampaignVec2 position) => position.IsValid() ? new PathFaceRecord(0, 0, 0) : PathFaceRecord.NullFaceRecord;
        public TerrainType GetFaceTerrainType(PathFaceRecord face) => TerrainType.Plain;
        public MapPatchData GetMapPatchAtPosition(ref CampaignVec2 position) => new MapPatchData();
        public CampaignVec2 GetAccessiblePointNearPosition(ref CampaignVec2 position, float radius) => position;
        public CampaignVec2 GetAccessiblePointNearPosition(CampaignVec2 position, float radius) => position;
    }
}
