using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Mirrors a remote player's party on the local campaign map as a ghost party
    /// and keeps the shared-mode map tracker marker for it.
    /// </summary>
    public class GhostPartyController
    {
        /// <summary>
        /// Quest id given to the tracker marker. Every lookup, duplicate sweep and removal of that
        /// marker goes through GetMapMarkersByQuestId with this id. IsSharedTrackerMarker also uses
        /// it to tell this marker apart from every other map marker.
        /// </summary>
        public const string SharedModeGhostTrackerQuestId = "bt_shared_remote_player_tracker";

        /// <summary>
        /// The check whether a party id is the remote player's ghost party (on the host and on a client).
        /// </summary>
        internal static Func<string, bool> IsGhostPartyIdServer = partyId =>
            !string.IsNullOrEmpty(partyId) && CoopSession.GhostPartyIds.Contains(partyId);
        /// <summary>
        /// Floor for the spotting difficulty in ShouldShowTrackerMarker, so the ratio there never
        /// divides by zero or by a tiny value. For example, a model result of 0 is raised to 0.01.
        /// </summary>
        private const float SharedModeMapVisibilityMinimumDifficulty = 0.01f;
        /// <summary>
        /// Squared-distance threshold for ShouldShowTrackerMarker. At or below it the host and
        /// ghost parties count as sitting on the same spot, and the marker is hidden.
        /// </summary>
        private const float SharedModeMapVisibilityEpsilon = 0.001f;

        /// <summary>
        /// Reflection cache for the sandbox party visual manager, filled by
        /// EnsureVisualManagerReflectionCache. A non-null type marks the search as done. While the
        /// type stays unfound, each call searches all assemblies again.
        /// </summary>
        private static Type _visualManagerType;
        private static PropertyInfo _visualManagerCurrentProp;
        private static MethodInfo _removeVisualForPartyMethod;
        private static MethodInfo _addVisualForPartyMethod;
        /// <summary>
        /// Filled lazily by EnsureHeroAttributeMethod. While it is null, attribute writes in
        /// ClearHeroStats and ApplyCachedHeroStatsData do nothing because they use ?.Invoke.
        /// </summary>
        private static MethodInfo _setAttributeValueInternalMethod;
        /// <summary>
        /// Null means no ghost is spawned. Nearly every instance method returns early on null, so
        /// packets that arrive before spawn only update caches.
        /// </summary>
        private MobileParty _ghostParty;
        /// <summary>
        /// Kept next to the party so GhostHero and Despawn can still reach the leader when the
        /// party no longer reports a LeaderHero.
        /// </summary>
        private Hero _ghostHero;
        /// <summary>
        /// The two most recent position samples: A is the older one and B the newest. Both are null
        /// whenever interpolation is suspended (settlement, visual siege or raid, reset), and Tick
        /// does nothing until both are set again.
        /// </summary>
        private GhostPartyController.PositionSample? _lerpA, _lerpB;
        /// <summary>
        /// Changed only through ApplyBattleState. When true, Tick, ApplyMovementState and
        /// ApplySnapshotState hold the party in place, and siege and raid visuals are cleared.
        /// </summary>
        private bool _ghostIsInBattle = false;
        private MapMarker _sharedModeMapTrackerMarker;
        /// <summary>
        /// Last hero and stats packets, kept even before spawn so Spawn can choose the leader
        /// template and reapply looks and stats once the party exists.
        /// </summary>
        private PlayerHeroDataPacket? _lastHeroData;
        private GhostHeroStatsPacket? _lastHeroStatsData;
        /// <summary>
        /// Id of the settlement currently shown as besieged or raided. An empty string means no
        /// such visual state is active, and IsVisualSiegeActive and IsVisualRaidActive test exactly
        /// that.
        /// </summary>
        private string _lastVisualSiegeSettlementId = "";
        private string _lastVisualRaidSettlementId = "";
        /// <summary>
        /// Until this UTC time, Tick marks the party visual dirty on every frame.
        /// RefreshGhostPartyVisual only ever moves it later, and MinValue turns the refresh off.
        /// </summary>
        private DateTime _visualRefreshUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Handles to private MobileParty and Clan members. Any of them can be null if the member
        /// is not found. Callers use ?. or check for null, so a missing member only skips that one
        /// write.
        /// </summary>
        private static readonly MethodInfo _bearingSetter = AccessTools.PropertySetter(typeof(MobileParty), "Bearing");
        private static readonly FieldInfo _lastCalculatedSpeedField = AccessTools.Field(typeof(MobileParty), "_lastCalculatedSpeed");
        private static readonly FieldInfo _defaultBehaviorField = AccessTools.Field(typeof(MobileParty), "_defaultBehavior");
        private static readonly FieldInfo _targetSettlementField = AccessTools.Field(typeof(MobileParty), "_targetSettlement");
        /// <summary>
        /// Compiler-generated backing field of MapMarker.Position. Writing it lets
        /// ForceSharedModeMapTrackerPosition move the existing marker in place instead of removing
        /// and recreating it.
        /// </summary>
        private static readonly FieldInfo _mapMarkerPositionField = AccessTools.Field(typeof(MapMarker), "<Position>k__BackingField");
        private static readonly FieldInfo _clanIsEliminatedField = AccessTools.Field(typeof(Clan), "_isEliminated");

        /// <summary>
        /// One received position. The timestamp is taken from UtcNow in the constructor, so it
        /// records when the snapshot was applied locally, not when it was sent. Tick measures its
        /// interpolation interval with these receipt times.
        /// </summary>
        private struct PositionSample
        {
            public float X;
            public float Y;
            public DateTime Timestamp;

            public PositionSample(float x, float y)
            {
                X = x;
                Y = y;
                Timestamp = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Picks the CharacterObject template that the ghost leader hero is created from. It tries,
        /// in order: a wanderer matching gender and culture id, a wanderer matching gender, any
        /// wanderer, and finally the "looter" character. Before any hero packet has arrived, Spawn
        /// passes male and an empty culture id, so the first step matches only characters whose
        /// culture id is empty.
        /// </summary>
        private static CharacterObject CreateGhostLeaderCharacter(bool isFemale, string cultureId)
        {
            // Try matching culture+gender
            var matchedCulture = CharacterObject.FindFirst(c =>
                c.Occupation == Occupation.Wanderer &&
                c.IsFemale == isFemale &&
                c.Culture?.StringId == cultureId);
            if (matchedCulture != null)
                return matchedCulture;

            // Fallback: match gender only
            var matchedGender = CharacterObject.FindFirst(c =>
                c.Occupation == Occupation.Wanderer &&
                c.IsFemale == isFemale);
            if (matchedGender != null)
                return matchedGender;

            // Last resort: any wanderer
            var fallbackWanderer = CharacterObject.FindFirst(c => c.Occupation == Occupation.Wanderer);
            if (fallbackWanderer != null)
                return fallbackWanderer;

            // Absolute fallback
            return CharacterObject.Find("looter");
        }

        // ── Spawn ──────────────────────────────────────────────────────────────────


        public void Spawn(WorldSnapshot state)
        {
            // Spawn never replaces a live ghost. Later snapshots go through UpdateState instead.
            if (_ghostParty != null) return;

            // Without a ClanModeSyncBehavior instance, the mode counts as Value0 and no remote
            // snapshot counts as present.
            var currentMode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            var hasRemoteSnapshot = ClanModeSyncBehavior.Instance?.HasRemoteSnapshot == true;
            // A spectator is never sent a player's clan identity (the spectator packet policy
            // leaves it out), so its player projections spawn without waiting for it.
            if (!CoopSession.IsSpectator && ShouldDeferSpawn(currentMode, hasRemoteSnapshot))
            {
                // Nothing is created on deferral and _ghostParty stays null, so the ghost appears
                // only when Spawn is called again after the clan snapshot arrives or the mode
                // changes.
                DiagnosticLog2.Info($"[GHOST] SpawnDeferred reason=remote-identity-missing mode={currentMode} " +
                    $"party={state.PartyId} name=\"{Escape(state.Name ?? "")}\"");
                EmitGhostEvent("deferred", "remote-identity-missing", currentMode, hasRemoteSnapshot,
                    state.PartyId ?? "", "", "");
                return;
            }

            // ── Create ghost leader hero ─────
            Hero leaderHero;
            try
            {
                // Uses the cached hero packet, if one has arrived, to pick a template of the right
                // gender and culture. ApplyCachedHeroData later overwrites body and equipment.
                var leaderChar = CreateGhostLeaderCharacter(
                    _lastHeroData?.IsFemale ?? false,
                    _lastHeroData?.CultureId ?? "");
                leaderHero = HeroCreator.CreateSpecialHero(
                    leaderChar, null, null, null, age: 30);
                // The new hero's CharacterObject gets the template's race, so body and skeleton
                // data from the template stay consistent.
                leaderHero.CharacterObject.Race = leaderChar.Race;
                leaderHero.ChangeState(Hero.CharacterStates.Active);
                // Resets skills to 0, attributes to 1 and clears perks, so the template's own
                // stats never show. Real values arrive with ApplyCachedHeroStatsData.
                ClearHeroStats(leaderHero);
                // The snapshot name is used for both the full name and the first name.
                leaderHero.SetName(
                    new TextObject(state.Name),
                    new TextObject(state.Name));
            }
            catch (Exception ex)
            {
                // A failure here returns before any field is set, so _ghostParty stays null and a
                // later Spawn call can try again.
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT] Ghost spawn aborted — hero creation failed: {ex.Message}",
                    Colors.Red));
                return;
            }

            if (Clan.PlayerClan == null)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Ghost spawn aborted — PlayerClan is null.",
                    Colors.Red));
                return;
            }

            // ResolveOrCreateRemoteClan also makes leaderHero the clan leader and applies the
            // remote identity and fallbacks before the hero joins the clan.
            Clan remoteClan = ResolveOrCreateRemoteClan(leaderHero);
            DiagnosticLog2.Info($"[GHOST] AssignRemoteClan mode={currentMode} clan={remoteClan.StringId} name=\"{remoteClan.Name}\"");
            EmitGhostEvent("reassigned", "spawn-clan-assignment", currentMode, hasRemoteSnapshot,
                state.PartyId ?? "", remoteClan.StringId, remoteClan.StringId);
            leaderHero.Clan = remoteClan;
            // The clan must end up with a culture that has a DefaultPartyTemplate, the same test
            // ApplyRemoteClanCultureFallback uses. Otherwise spawning stops before the party is
            // built.
            if (!HasUsableVoiceCulture(remoteClan.Culture))
            {
                DiagnosticLog2.Info($"[GHOST] SpawnAborted reason=remote-clan-culture-missing clan={remoteClan.StringId}");
                EmitGhostEvent("abnormal", "remote-clan-culture-missing", currentMode, hasRemoteSnapshot,
                    state.PartyId ?? "", remoteClan.StringId, remoteClan.StringId);
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Ghost spawn aborted - remote clan culture is unavailable.",
                    Colors.Red));
                return;
            }

            // The hero is stored only after every abort check has passed.
            _ghostHero = leaderHero;

            // The party starts at the snapshot position. The remaining initialization arguments
            // are 0f and null.
            var args = new LordPartyComponent.InitializationArgs(
                new CampaignVec2(new Vec2(state.X, state.Y), true), 0f, null);

            // LordPartyComponent constructor is internal — use AccessTools for safe cross-assembly access
            var ctor = AccessTools.Constructor(
                typeof(LordPartyComponent),
                new[] {
                    typeof(Hero),
                    typeof(Hero),
                    typeof(LordPartyComponent.InitializationArgs)
                });
            // The same hero is passed as both Hero arguments of the reflected LordPartyComponent
            // constructor.
            var comp = (LordPartyComponent)ctor.Invoke(new object[] {
                leaderHero, leaderHero, args
            });

            // The party id is "bt_ghost_" followed by the remote party id.
            // FindGhostPartyForTrackerVisibility also recognises ghosts by this prefix.
            _ghostParty = MobileParty.CreateParty(
                $"bt_ghost_{state.PartyId}",
                comp);
            // Campaign AI makes no new decisions for the ghost, so its movement comes only from
            // this controller's MoveTargetPoint and Position writes. SetDoNotAttackMainParty is
            // given 99999.
            _ghostParty.Ai.SetDoNotMakeNewDecisions(true);
            _ghostParty.Ai.SetDoNotAttackMainParty(99999);
            _ghostParty.IsVisible = true;
            _ghostParty.IsInspected = true;
            // Cached packets can be applied only now, because both apply methods need
            // _ghostParty.LeaderHero.
            if (_lastHeroData.HasValue)
                ApplyCachedHeroData(_lastHeroData.Value);
            if (_lastHeroStatsData.HasValue)
                ApplyCachedHeroStatsData(_lastHeroStatsData.Value);
            _ghostParty.Party.SetVisualAsDirty();
            // Bootstrap mode hard-sets the position and makes both lerp samples equal, so the
            // first Tick draws the party where it spawned.
            ApplySnapshotState(state, true);
            // Called after the position is set, so a newly created marker starts at the ghost's
            // location.
            UpdateSharedModeMapTracker("spawn");

            // Register party ID as a ghost party
            CoopSession.GhostPartyIds.Add(_ghostParty.StringId);

            // Store hero ID for cross-referencing on the remote client
            CoopSession.GhostHeroStringId = _ghostHero?.StringId ?? "";

            // Rebuilds the visual at once, then keeps marking it dirty for two seconds of Tick
            // calls while the banner, clan and roster settle.
            ForceRebuildPartyVisual(_ghostParty);
            // Keep refreshing the visual for a short while after creation.
            RefreshGhostPartyVisual(TimeSpan.FromSeconds(2.0));

            InformationManager.DisplayMessage(new InformationMessage(
                $"[BT] Ghost party spawned: {state.Name} at ({state.X:F1}, {state.Y:F1})",
                Colors.Green));
            DiagnosticLog.Log($"[Ghost] Spawned party={_ghostParty.StringId} name={state.Name} pos=({state.X:F2},{state.Y:F2})");
            // The actual clan id is read through SafeInvokeValue, so a failing property read
            // yields "" instead of throwing out of Spawn.
            EmitGhostEvent("spawned", "world-snapshot", currentMode, hasRemoteSnapshot,
                _ghostParty.StringId, remoteClan.StringId,
                TelemetryLog.SafeInvokeValue(() => _ghostParty.ActualClan?.StringId ?? leaderHero.Clan?.StringId ?? "", ""));
        }

        /// <summary>
        /// Spawn waits only when the mode is neither Value1 nor Value2 and no remote clan snapshot
        /// exists yet. For example, Value0 without a snapshot returns true, Value0 with a snapshot
        /// returns false, and Value1 or Value2 return false either way.
        /// </summary>
        internal static bool ShouldDeferSpawn(ScopeKind currentMode, bool hasRemoteSnapshot)
            => currentMode != ScopeKind.Value1 &&
               currentMode != ScopeKind.Value2 &&
               !hasRemoteSnapshot;

        /// <summary>
        /// Sends one telemetry event for a ghost lifecycle step. All nine values, including whether
        /// party and hero are present, are joined with "|" into the key passed to LogOnceEvent, so
        /// any change in any field gives a distinct key. Everything runs inside SafeInvoke, so
        /// telemetry problems never reach the caller.
        /// </summary>
        private void EmitGhostEvent(string eventName, string reason, ScopeKind mode, bool hasRemoteSnapshot,
            string partyId, string remoteClanId, string actualClanId)
        {
            TelemetryLog.SafeInvoke(() =>
            {
                bool ghostPartyPresent = TelemetryLog.SafeInvokeValue(() => _ghostParty != null, false);
                bool ghostHeroPresent = TelemetryLog.SafeInvokeValue(() => _ghostHero != null, false);
                string eventKey = string.Join("|", new object[] {
                    eventName ?? "", reason ?? "", mode, hasRemoteSnapshot ? "1" : "0",
                    partyId ?? "", remoteClanId ?? "", actualClanId ?? "",
                    ghostPartyPresent ? "1" : "0", ghostHeroPresent ? "1" : "0" });
                TelemetryLog.LogOnceEvent("GhostProjection", eventKey, new[] {
                    TelemetryLog.CreateField("state", eventName),
                    TelemetryLog.CreateField("reason", reason),
                    TelemetryLog.CreateField("mode", mode),
                    TelemetryLog.CreateField("hasRemoteIdentity", hasRemoteSnapshot),
                    TelemetryLog.CreateField("ghostPartyPresent", ghostPartyPresent),
                    TelemetryLog.CreateField("ghostHeroPresent", ghostHeroPresent),
                    TelemetryLog.CreateField("ghostPartyId", partyId),
                    TelemetryLog.CreateField("remoteClanId", remoteClanId),
                    TelemetryLog.CreateField("actualClanId", actualClanId) });
            });
        }

        /// <summary>
        /// Asks the sandbox party visual manager, found by reflection, to remove and re-add the
        /// party's visual, so banner or clan changes show at once. If the manager or either method
        /// is missing, or a call throws, nothing is rebuilt. SetVisualAsDirty runs at the end in
        /// every case.
        /// </summary>
        private static void ForceRebuildPartyVisual(MobileParty party)
        {
            bool rebuilt = false;
            try
            {
                EnsureVisualManagerReflectionCache();
                // Current is a static property, so it is read with a null target. It is null when
                // no map view exists, and then the rebuild is skipped.
                object manager = _visualManagerCurrentProp?.GetValue(null);
                if (manager != null &&
                    _removeVisualForPartyMethod != null &&
                    _addVisualForPartyMethod != null)
                {
                    _removeVisualForPartyMethod.Invoke(manager, new object[] { party });
                    _addVisualForPartyMethod.Invoke(manager, new object[] { party, false });
                    rebuilt = true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Error("ForceRebuildPartyVisual failed party=" + party.StringId + ": " + ex.GetBaseException().Message);
            }

            if (rebuilt)
                DiagnosticLog2.Error("ForceRebuildPartyVisual rebuilt party=" + party.StringId);
            else
                DiagnosticLog2.Error("ForceRebuildPartyVisual fell back to dirty refresh party=" + party.StringId);

            party.Party.SetVisualAsDirty();
        }

        /// <summary>
        /// Finds the MobilePartyVisualManager type by its full name in any loaded assembly, so this
        /// code needs no compile-time reference to the sandbox view assembly.
        /// </summary>
        private static void EnsureVisualManagerReflectionCache()
        {
            if (_visualManagerType != null)
                return;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // A partial type load still yields the types that did load. Null entries are
                    // dropped before the search.
                    types = ex.Types.Where(t => t != null).Cast<Type>().ToArray();
                }
                catch
                {
                    // Any other failure skips that assembly only.
                    continue;
                }

                _visualManagerType = types.FirstOrDefault(t =>
                    string.Equals(t.FullName, "SandBox.View.Map.Managers.MobilePartyVisualManager", StringComparison.Ordinal));
                if (_visualManagerType == null)
                    continue;

                // Method lookups happen only once the type is found, and the loop stops at the
                // first assembly that has it.
                _visualManagerCurrentProp = AccessTools.Property(_visualManagerType, "Current");
                _removeVisualForPartyMethod = AccessTools.Method(_visualManagerType, "RemovePartyVisualForParty");
                _addVisualForPartyMethod = AccessTools.Method(_visualManagerType, "AddNewPartyVisualForParty");
                return;
            }
        }

        /// <summary>
        /// Acts only on a change of battle state. Entering battle just sets the flag that the
        /// movement and interpolation code checks. Leaving battle also detaches the party from its
        /// map event side, and errors from that detachment are ignored.
        /// </summary>
        private void ApplyBattleState(bool inBattle)
        {
            if (_ghostParty == null) return;
            if (_ghostIsInBattle == inBattle) return;

            _ghostIsInBattle = inBattle;

            if (!inBattle)
            {
                try { _ghostParty.Party.MapEventSide = null; }
                catch { }
            }
        }

        // ── Update ─────────────────────────────────────────────────────────────────


        public void UpdateState(WorldSnapshot state)
        {
            // Snapshots that arrive before spawn are ignored here. Spawn applies the first
            // snapshot itself.
            if (_ghostParty == null) return;

            // The clan assignment is checked on every snapshot, so a mode change or a late clan
            // snapshot is picked up without a respawn.
            RefreshClanAssignment("world-snapshot");

            // Ensure ghost always has minimum grain
            var grain = TaleWorlds.CampaignSystem.DefaultItems.Grain;
            // Tops up grain by 10 whenever fewer than 10 are held. For example, 3 becomes 13,
            // while 12 is left unchanged.
            if (_ghostParty.ItemRoster.GetItemNumber(grain) < 10)
                _ghostParty.ItemRoster.AddToCounts(grain, 10);

            _ghostParty.IsInspected = true;
            // Non-bootstrap mode shifts the lerp samples instead of jumping the party to the new
            // position.
            ApplySnapshotState(state, false);
            UpdateSharedModeMapTracker("update");
        }

        /// <summary>
        /// Moves the ghost hero and party into the remote clan, but only in modes Value1 and
        /// Value2. In any other mode no desired clan is set and the method returns without changes.
        /// It does its follow-up work (session id, visual refresh, log and telemetry) only when
        /// something actually changed.
        /// </summary>
        public void RefreshClanAssignment(string source)
        {
            var targetHero = GhostHero;
            if (targetHero == null || Clan.PlayerClan == null) return;

            var currentMode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            Clan desiredClan = null;
            if (currentMode == ScopeKind.Value1 || currentMode == ScopeKind.Value2)
                desiredClan = RemoteClanSync.FindRemoteClan() ?? ResolveOrCreateRemoteClan(targetHero);

            if (desiredClan == null)
                return;

            var previousHeroClan = targetHero.Clan;
            var previousActualClan = _ghostParty?.ActualClan;
            bool identityChanged = false;
            try
            {
                // Before moving into the clan, the hero becomes its leader and the clan's snapshot
                // and identity are reapplied, so the party shows the correct name, culture and
                // banner right away.
                if ((currentMode == ScopeKind.Value1 || currentMode == ScopeKind.Value2) &&
                    (targetHero.Clan != desiredClan || _ghostParty?.ActualClan != desiredClan))
                {
                    if (desiredClan.Leader != targetHero)
                        desiredClan.SetLeader(targetHero);
                    ApplyCurrentRemoteClanSnapshot(desiredClan, targetHero, "refresh-before-snapshot:" + source);
                    ApplyRemoteClanIdentity(desiredClan);
                }

                // A companion link to another clan is cut, so the ghost leader belongs only to the
                // desired clan.
                if (targetHero.CompanionOf != null)
                {
                    targetHero.CompanionOf = null;
                    identityChanged = true;
                }

                if (targetHero.Clan != desiredClan)
                {
                    targetHero.Clan = desiredClan;
                    identityChanged = true;
                }

                if (_ghostParty != null && _ghostParty.ActualClan != desiredClan)
                {
                    _ghostParty.ActualClan = desiredClan;
                    // A new ActualClan changes banner and colours, so the visual is marked dirty.
                    _ghostParty.Party.SetVisualAsDirty();
                    identityChanged = true;
                }

                // Removes stale entries for the hero from the local player clan's caches when the
                // hero lives in another clan, then removes duplicate entries in the desired clan.
                if (desiredClan != Clan.PlayerClan)
                    ClanCacheCleaner.RemoveLordCacheEntries(Clan.PlayerClan, targetHero, "ghost-clan-refresh:" + source);

                ClanCacheCleaner.DeduplicateClanCaches(desiredClan, "ghost-clan-refresh:" + source);
            }
            catch (Exception ex)
            {
                // On failure the method returns before touching CoopSession or emitting telemetry.
                DiagnosticLog2.Info(
                    $"[GHOST] ClanAssignmentRefresh source={source ?? ""} mode={currentMode} result=failed " +
                    $"hero={targetHero.StringId} targetClan={ClanDiagnosticId(desiredClan)} ex={ex.GetBaseException().Message}");
                return;
            }

            if (!identityChanged)
                return;

            // The session's remote clan id changes only when the desired clan's id is a remote
            // key. Otherwise the old value is kept.
            CoopSession.RemoteClanStringId = RemoteClanSync.IsRemoteKey(desiredClan.StringId) ? desiredClan.StringId : CoopSession.RemoteClanStringId;
            RefreshGhostPartyVisual(TimeSpan.FromSeconds(1.0));
            DiagnosticLog2.Info(
                $"[GHOST] ClanAssignmentRefresh source={source ?? ""} mode={currentMode} " +
                $"hero={targetHero.StringId} clan={ClanDiagnosticId(previousHeroClan)}->{ClanDiagnosticId(targetHero.Clan)} " +
                $"actualClan={ClanDiagnosticId(previousActualClan)}->{ClanDiagnosticId(_ghostParty?.ActualClan)}");
            EmitGhostEvent("reassigned", source ?? "clan-refresh", currentMode,
                ClanModeSyncBehavior.Instance?.HasRemoteSnapshot == true,
                TelemetryLog.SafeInvokeValue(() => _ghostParty?.StringId ?? "", ""),
                desiredClan.StringId,
                TelemetryLog.SafeInvokeValue(() => _ghostParty?.ActualClan?.StringId ?? targetHero.Clan?.StringId ?? "", ""));
        }

        // ── Per-frame interpolation ─────────────────────────────────────────────────



        public void Tick()
        {
            // Runs every frame. It keeps the startup visual refresh alive and then places the
            // party along the line between the two latest samples. Settlement, battle, visual
            // siege and visual raid all hold the party where it is.
            if (_ghostParty == null) return;

            // Extended startup refresh may keep dirtying visuals; regular ticks stay lazy.
            if (DateTime.UtcNow <= _visualRefreshUntilUtc)
                _ghostParty.Party.SetVisualAsDirty();

            // Need at least two snapshots to interpolate
            if (_lerpA == null || _lerpB == null) return;

            // Freeze ghost while inside a settlement
            if (_ghostParty.CurrentSettlement != null) return;

            // Hold the ghost at its current location during battle and visual siege/raid states.
            if (_ghostIsInBattle) return;
            // ApplySnapshotState also nulls the samples in siege and raid states. This check
            // covers frames in between.
            if (IsVisualSiegeActive() || IsVisualRaidActive()) return;

            // The interval is the time between receipt of A and B, and elapsed is the time since B
            // arrived, so the party trails the stream by about one interval. Example: A at x=10, B
            // at x=20 received 0.5s later. At 0.25s after B, t=0.5 and x=15. At 0.5s, x=20. Later,
            // t is capped at 1.2, so x stops at 22.
            var start = _lerpA.Value;
            var end = _lerpB.Value;

            var totalSeconds = (end.Timestamp - start.Timestamp).TotalSeconds;
            var elapsed = (DateTime.UtcNow - end.Timestamp).TotalSeconds;

            // Samples less than 1ms apart, such as the equal bootstrap pair, give t=1, so the
            // party sits at B.
            var t = totalSeconds < 0.001
                ? 1f
                : (float)Math.Min(Math.Max(elapsed / totalSeconds, 0), 1.2);

            float x = start.X + (end.X - start.X) * t;
            float y = start.Y + (end.Y - start.Y) * t;

            try
            {
                var targetPos = new CampaignVec2(new Vec2(x, y), true);
                // A point off the navigation mesh is skipped and logged. The party keeps its last
                // valid position instead of being placed where it cannot stand.
                if (Campaign.Current.MapSceneWrapper.GetFaceIndex(ref targetPos).FaceIndex >= 0)
                {
                    _ghostParty.Position = targetPos;
                    // The tracker marker is moved whenever the party moves, so the two stay
                    // together.
                    ForceSharedModeMapTrackerPosition("tick");
                }
                else
                {
                    DiagnosticLog2.Error($"Tick: off-navmesh pos=({x:F2},{y:F2}), position not updated");
                }
            }
            catch (Exception ex)
            {
                // Interpolation errors are shown to the player as a message and the frame is
                // skipped.
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT] Interpolation error: {ex.Message}",
                    Colors.Red));
            }
        }

        // ── Despawn ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Remove the ghost party cleanly.
        /// Must not panic if called when ghost is null.
        /// </summary>
        public void Despawn()
        {
            // Does nothing when no ghost exists, so repeated calls are harmless.
            if (_ghostParty == null) return;

            // The party's current leader is preferred. The stored hero covers a party that no
            // longer reports one.
            var despawnedHero = _ghostParty.LeaderHero ?? _ghostHero;
            // Companions are collected before the party is destroyed, because the roster cannot be
            // read afterwards.
            var rosterHeroesForCleanup = CaptureRosterHeroesForCleanup(_ghostParty, despawnedHero);
            DiagnosticLog.Log("[Ghost] Despawn start party=" + _ghostParty.StringId + " leader=" + (despawnedHero?.StringId ?? "null"));
            // Leaving battle state first detaches the party from any map event side before it is
            // destroyed.
            ApplyBattleState(false);

            // If destroying the party fails, fall back to hiding it.
            bool partyDestroyed = false;
            try
            {
                // Markers are removed before destruction, so no marker is left pointing at a
                // removed party.
                CleanupSharedModeMapTracker("despawn");
                DestroyPartyAction.Apply(null, _ghostParty);
                partyDestroyed = true;
            }
            catch (Exception ex)
            {
                // If destruction fails, the party is hidden and frozen instead: invisible, no AI
                // decisions, holding still, and ignored by other parties for 99999 hours.
                DiagnosticLog.Log("[Ghost] Despawn destroy failed party=" + _ghostParty.StringId + " ex=" + ex);
                try
                {
                    _ghostParty.IsVisible = false;
                    _ghostParty.IsInspected = false;
                    _ghostParty.Ai?.SetDoNotMakeNewDecisions(true);
                    _ghostParty.SetMoveModeHold();
                    _ghostParty.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(99999f));
                    _ghostParty.Party.SetVisualAsDirty();
                }
                catch (Exception hideEx)
                {
                    DiagnosticLog2.Error("Soft-hide fallback failed " + _ghostParty?.StringId + ": " + hideEx.Message);
                }
            }

            // Each cleanup step has its own try block, so a failure in one still lets the rest
            // run. The clan is cleared before removal and checked again afterwards, so the hero
            // ends with no clan even if removal gave it one.
            if (despawnedHero != null)
            {
                string oldClan = despawnedHero.Clan?.StringId ?? "none";
                try
                {
                    // Detach the ghost leader from its clan before removing it.
                    if (despawnedHero.Clan != null)
                        despawnedHero.Clan = null;
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Log("[Ghost] Despawn PreKillClanClear failed: " + ex.Message);
                }

                try
                {
                    KillCharacterAction.ApplyByRemove(despawnedHero, showNotification: false);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Log("[Ghost] Despawn KillCharacter failed leader=" + despawnedHero.StringId + " ex=" + ex);
                }

                try
                {
                    if (despawnedHero.Clan != null)
                        despawnedHero.Clan = null;
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Log("[Ghost] Despawn ClanClear failed: " + ex.Message);
                }

                DiagnosticLog.Log("[Ghost] Despawn detached leader before remove leader=" + despawnedHero.StringId + " oldClan=" + oldClan + " state=" + despawnedHero.HeroState);
            }

            // Companions are cleaned up after the leader and independently of whether the party
            // was destroyed or only hidden.
            CleanupGhostRosterHeroes(rosterHeroesForCleanup, "despawn");

            // _ghostParty is still set here, so its StringId can be used to clear the session
            // registries and to log.
            CoopSession.GhostPartyIds.Remove(_ghostParty.StringId);
            CoopSession.GhostPartySpeeds.Remove(_ghostParty.StringId);
            CoopSession.GhostHeroStringId = "";

            if (partyDestroyed)
                DiagnosticLog.Log("[Ghost] Despawn destroyed party=" + _ghostParty.StringId);
            else
                DiagnosticLog.Log("[Ghost] Despawn soft-hidden party=" + _ghostParty.StringId);
            EmitGhostEvent("despawned", partyDestroyed ? "destroyed" : "soft-hidden",
                ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0,
                ClanModeSyncBehavior.Instance?.HasRemoteSnapshot == true,
                TelemetryLog.SafeInvokeValue(() => _ghostParty.StringId, ""),
                CoopSession.RemoteClanStringId,
                TelemetryLog.SafeInvokeValue(() => _ghostParty.ActualClan?.StringId ?? despawnedHero?.Clan?.StringId ?? "", ""));

            // All state is reset, including the cached hero and stats packets, so a later Spawn
            // starts from the default template until new packets arrive.
            _ghostParty = null;
            _ghostHero = null;
            _lerpA = _lerpB = null;
            _lastHeroData = null;
            _lastHeroStatsData = null;
            _lastVisualSiegeSettlementId = "";
            _visualRefreshUntilUtc = DateTime.MinValue;
            _sharedModeMapTrackerMarker = null;
            InformationManager.DisplayMessage(new InformationMessage("[BT] Ghost party despawned", Colors.Green));
        }

        /// <summary>
        /// Collects the distinct heroes in the roster other than the given leader and the main
        /// hero, keeping only those that CoopClientPlayerStateBehavior marks as remote companion
        /// mirrors.
        /// </summary>
        private static List<Hero> CaptureRosterHeroesForCleanup(MobileParty party, Hero leader)
        {
            return party.MemberRoster.GetTroopRoster()
                .Select(entry => entry.Character?.HeroObject)
                .Where(hero => hero != null && hero != leader && hero != Hero.MainHero &&
                               CoopClientPlayerStateBehavior.IsRemoteCompanionMirrorHero(hero))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// For each hero, release through CompanionHeroGuard is tried first. If it succeeds, the
        /// hero is skipped. Otherwise the hero loses its companion link and clan, is removed, and
        /// has its clan cleared again. Every step ignores its own errors, so one bad hero does not
        /// stop the loop.
        /// </summary>
        private static void CleanupGhostRosterHeroes(IEnumerable<Hero> companions, string source)
        {
            foreach (var hero in companions)
            {
                if (CompanionHeroGuard.TryReleaseRemoteCompanion(hero, source ?? ""))
                    continue;
                string oldClan = hero.Clan?.StringId ?? "none";
                try
                {
                    if (hero.CompanionOf != null)
                        hero.CompanionOf = null;
                }
                catch { }
                try
                {
                    if (hero.Clan != null)
                        hero.Clan = null;
                }
                catch { }
                try
                {
                    KillCharacterAction.ApplyByRemove(hero, showNotification: false);
                }
                catch { }
                try
                {
                    if (hero.Clan != null)
                        hero.Clan = null;
                }
                catch { }
                DiagnosticLog2.Error("CleanupGhostRosterHero source=" + source + " hero=" + hero.StringId + " " +
                    $"oldClan={oldClan} state={hero.HeroState}");
            }
        }

        // ── Shared-mode map tracker ────────────────────────────────────────────

        /// <summary>
        /// Creates or refreshes the shared-mode map tracker marker at the ghost's position.
        /// Outside shared mode the marker is removed.
        /// </summary>
        private void UpdateSharedModeMapTracker(string source)
        {
            // Returns without doing anything before spawn or when the campaign has no marker
            // manager.
            if (_ghostParty == null || Campaign.Current?.MapMarkerManager == null)
                return;

            var clanMode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            // Only mode Value2 keeps a marker. In any other mode, all tracker markers are removed.
            if (clanMode != ScopeKind.Value2)
            {
                CleanupSharedModeMapTracker(source + ":not-shared");
                return;
            }

            try
            {
                var manager = Campaign.Current.MapMarkerManager;

                // Any other marker with this quest id is removed, so at most the held marker
                // survives.
                RemoveDuplicateSharedModeMapTrackerMarkers(manager, _sharedModeMapTrackerMarker);
                // The held marker counts as missing if it was never created or if the manager no
                // longer lists it. In either case a new one is created.
                bool missingPersistentMarker = _sharedModeMapTrackerMarker == null ||
                    !manager.MapMarkers.Contains(_sharedModeMapTrackerMarker);
                if (missingPersistentMarker)
                {
                    var position = ((ITrackableBase)_ghostParty).GetPosition();
                    // A new marker uses the ghost party's banner, name and current position and is
                    // tagged with the tracker quest id.
                    _sharedModeMapTrackerMarker = manager.CreateMapMarker(
                        ((ITrackableCampaignObject)_ghostParty).GetBanner(),
                        _ghostParty.GetName(),
                        position,
                        true,
                        SharedModeGhostTrackerQuestId);
                    DiagnosticLog2.Info(
                        $"[GHOST] SharedModeMapTracker source={source} party={_ghostParty.StringId} result=created " +
                        $"pos=({position.x:F2},{position.y:F2})");
                }
                else
                {
                    // An existing marker is moved to the party, and it is registered with the
                    // visual tracker again if the tracker has lost it.
                    ForceSharedModeMapTrackerPosition(source);
                    if (Campaign.Current.VisualTrackerManager?.CheckTracked(_sharedModeMapTrackerMarker) != true)
                        Campaign.Current.VisualTrackerManager?.RegisterObject(_sharedModeMapTrackerMarker);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[GHOST] SharedModeMapTracker source={source} party={_ghostParty.StringId} result=failed ex={ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Removes every marker carrying the tracker quest id, not just the held one. The list is
        /// copied first, so removals do not alter the sequence being walked. The finally block
        /// clears the held reference even if removal throws.
        /// </summary>
        private void CleanupSharedModeMapTracker(string source)
        {
            var manager = Campaign.Current?.MapMarkerManager;
            if (manager == null)
                return;

            try
            {
                int removed = 0;
                foreach (var marker in manager.GetMapMarkersByQuestId(SharedModeGhostTrackerQuestId).ToList())
                {
                    manager.RemoveMapMarker(marker);
                    removed++;
                }

                if (removed > 0)
                {
                    string partyId = _ghostParty?.StringId ?? "none";
                    DiagnosticLog2.Info($"[GHOST] SharedModeMapTracker source={source} party={partyId} result=removed count={removed}");
                }
            }
            catch (Exception ex)
            {
                string partyId = _ghostParty?.StringId ?? "none";
                DiagnosticLog2.Info($"[GHOST] SharedModeMapTracker source={source} party={partyId} result=remove-failed ex={ex.GetBaseException().Message}");
            }
            finally
            {
                _sharedModeMapTrackerMarker = null;
            }
        }

        /// <summary>
        /// Moves the existing marker to the party's current position by writing the Position
        /// backing field, then marks the visual tracker dirty. It does nothing before a marker
        /// exists.
        /// </summary>
        private void ForceSharedModeMapTrackerPosition(string source)
        {
            if (_ghostParty == null || _sharedModeMapTrackerMarker == null)
                return;

            try
            {
                var position = ((ITrackableBase)_ghostParty).GetPosition();
                // If the backing field could not be resolved, the marker stays where it is and
                // this is only logged.
                if (_mapMarkerPositionField == null)
                {
                    DiagnosticLog2.Info($"[GHOST] SharedModeMapTracker source={source} party={_ghostParty.StringId} result=no-position-field");
                    return;
                }

                _mapMarkerPositionField.SetValue(_sharedModeMapTrackerMarker, position);
                Campaign.Current?.VisualTrackerManager?.SetDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info($"[GHOST] SharedModeMapTracker source={source} party={_ghostParty.StringId} result=position-failed ex={ex.GetBaseException().Message}");
            }
        }

        private static void RemoveDuplicateSharedModeMapTrackerMarkers(MapMarkerManager manager, MapMarker keepMarker)
        {
            foreach (var marker in manager.GetMapMarkersByQuestId(SharedModeGhostTrackerQuestId).ToList())
            {
                if (ReferenceEquals(marker, keepMarker))
                    continue;
                manager.RemoveMapMarker(marker);
            }
        }

        /// <summary>
        /// Matches on quest id with an ordinal comparison, and a null marker never matches.
        /// </summary>
        internal static bool IsSharedTrackerMarker(MapMarker marker)
            => marker != null &&
               string.Equals(marker.QuestId, SharedModeGhostTrackerQuestId, StringComparison.Ordinal);

        /// <summary>
        /// Decides whether a map marker is shown. Non-tracker markers are always shown. A tracker
        /// marker is hidden outside mode Value2 and when host and ghost overlap. It is shown when
        /// any needed object is missing or the ghost is inactive.
        /// </summary>
        internal static bool ShouldShowTrackerMarker(MapMarker marker)
        {
            if (!IsSharedTrackerMarker(marker))
                return true;

            var currentMode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            if (currentMode != ScopeKind.Value2)
                return false;

            var campaign = Campaign.Current;
            var hostParty = MobileParty.MainParty;
            var ghostParty = FindGhostPartyForTrackerVisibility();
            if (campaign == null || hostParty == null || ghostParty == null || !ghostParty.IsActive)
                return true;

            try
            {
                var delta = hostParty.Position.ToVec2() - ghostParty.Position.ToVec2();
                float distanceSquared = delta.LengthSquared;
                if (distanceSquared <= SharedModeMapVisibilityEpsilon)
                    return false;

                // Shown when seeingRange² / distance² / difficulty ≤ 1. Example: range 10 and
                // distance 20 give 100/400 = 0.25. With difficulty 1 that is ≤ 1, so the marker is
                // shown. At distance 5 the ratio is 4, so it is hidden. A higher difficulty lowers
                // the ratio.
                float seeingRange = hostParty.SeeingRange;
                float partySpottingDifficulty = campaign.Models.MapVisibilityModel.GetPartySpottingDifficulty(hostParty, ghostParty);
                partySpottingDifficulty = MathF.Max(partySpottingDifficulty, SharedModeMapVisibilityMinimumDifficulty);

                return seeingRange * seeingRange / distanceSquared / partySpottingDifficulty <= 1f;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Warning($"[GHOST] SharedModeMapTracker visibility fallback ex={ex.GetBaseException().Message}");
                // If the visibility model throws, the marker is shown.
                return true;
            }
        }

        /// <summary>
        /// Returns the first party in MobileParty.All that is either registered in
        /// CoopSession.GhostPartyIds or whose id starts with the ghost prefix, or null if there is
        /// none. It is static because ShouldShowTrackerMarker has no controller instance.
        /// </summary>
        private static MobileParty FindGhostPartyForTrackerVisibility()
        {
            foreach (var party in MobileParty.All)
            {
                if (party != null && (CoopSession.GhostPartyIds.Contains(party.StringId) ||
                    party.StringId.StartsWith("bt_ghost_", StringComparison.Ordinal)))
                {
                    return party;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether exactly one shared-mode tracker marker exists, is visible, is tracked
        /// natively and sits near the ghost party.
        /// </summary>
        public static bool TryReadSharedModeGhostBottomTrackerSignal(MobileParty ghost, out string detail)
        {
            if (ghost == null)
            {
                detail = "ghost=missing";
                return false;
            }

            var manager = Campaign.Current?.MapMarkerManager;
            if (manager == null)
            {
                detail = "mapMarkerManager=missing";
                return false;
            }

            // All tracker markers are counted, but only the first one is checked for position and
            // visibility.
            var questMarkers = manager.GetMapMarkersByQuestId(SharedModeGhostTrackerQuestId).ToList();
            var marker = questMarkers.FirstOrDefault();
            if (marker == null)
            {
                detail = "party=" + ghost.StringId + ";markerCount=0";
                return false;
            }

            var markerPosition = marker.GetPosition();
            var ghostPosition = ((ITrackableBase)ghost).GetPosition();
            float dx = markerPosition.x - ghostPosition.x;
            float dy = markerPosition.y - ghostPosition.y;
            // Planar Euclidean distance between the marker and the party.
            float markerDistance = (float)Math.Sqrt(dx * dx + dy * dy);
            bool markerVisible = marker.IsVisibleOnMap;
            bool nativeTracked = Campaign.Current?.VisualTrackerManager?.CheckTracked(marker) == true;
            // Near means within 5 map units.
            bool markerNearGhost = markerDistance <= 5.0f;

            detail = $"party={ghost.StringId};markerCount={questMarkers.Count};visible={(markerVisible ? 1 : 0)};" +
                     $"nativeTracked={(nativeTracked ? 1 : 0)};distance={markerDistance:F2}";
            // True only when all four hold. Two markers fail even if the first one is correct. The
            // detail string is filled on every path, so callers can always log it.
            return questMarkers.Count == 1 && markerVisible && nativeTracked && markerNearGhost;
        }

        // ── Public queries ─────────────────────────────────────────────────────────

        public bool IsSpawned => _ghostParty != null;
        /// <summary>
        /// The live party's leader wins. The stored hero is used when there is no party or it has
        /// no leader.
        /// </summary>
        public Hero GhostHero => _ghostParty?.LeaderHero ?? _ghostHero;
        public MobileParty GhostParty => _ghostParty;

        /// <summary>
        /// Forgets the current ghost without destroying or hiding anything. The references,
        /// interpolation state, siege and raid flags and the marker are dropped, and only the speed
        /// entry is removed from CoopSession. Cached hero and stats packets are kept, so a respawn
        /// can reuse them, unless clearCachedPeerBootstrap is true.
        /// </summary>
        public void ResetAfterExternalSaveCleanup(string source, bool clearCachedPeerBootstrap = false)
        {
            // With neither a party nor a hero there is nothing to reset, and no log is written.
            if (_ghostParty == null && _ghostHero == null)
                return;

            string partyId = _ghostParty?.StringId ?? "none";
            string heroId = GhostHero?.StringId ?? "none";
            CleanupSharedModeMapTracker(source + ":external-save-cleanup");
            _ghostParty = null;
            _ghostHero = null;
            _lerpA = _lerpB = null;
            _lastVisualSiegeSettlementId = "";
            _lastVisualRaidSettlementId = "";
            _visualRefreshUntilUtc = DateTime.MinValue;
            _sharedModeMapTrackerMarker = null;
            if (!string.IsNullOrEmpty(partyId))
                CoopSession.GhostPartySpeeds.Remove(partyId);
            if (clearCachedPeerBootstrap)
            {
                _lastHeroData = null;
                _lastHeroStatsData = null;
            }

            DiagnosticLog2.Info("[GHOST SAVE] RuntimeGhostControllerReset source=" + source + " " +
                $"party={partyId} hero={heroId} cachedPeerBootstrapCleared={(clearCachedPeerBootstrap ? 1 : 0)}");
        }

        // ── Party Composition Sync ─────────────────────────────────────────────

        public void ApplyComposition(GhostCompositionPacket packet)
        {
            // Replaces the ghost's roster with the troop list from the packet, keeps the leader,
            // re-adds mirrored companions, and then releases companions that were dropped.
            if (_ghostParty == null) return;

            // Replace roster with host's actual combat lines while keeping the ghost leader.
            var leaderChar = GhostHero?.CharacterObject;
            int removedHeroEntries = 0;
            var rosterHeroesForCleanup = new List<Hero>();
            // The roster is copied first because entries are removed while looping.
            foreach (var element in _ghostParty.MemberRoster.GetTroopRoster().ToList())
            {
                if (element.Character == null) continue;
                // Only the leader entry survives the clearing pass.
                if (element.Character.IsHero && element.Character == leaderChar) continue; // keep the leader

                // Mirrored companions that are removed here are remembered, so the ones not
                // re-added by the companion step can be released afterwards.
                if (element.Character.IsHero)
                {
                    removedHeroEntries++;
                    var rosterHero = element.Character.HeroObject;
                    if (rosterHero != null && CoopClientPlayerStateBehavior.IsRemoteCompanionMirrorHero(rosterHero))
                        rosterHeroesForCleanup.Add(rosterHero);
                }

                // Negative counts for both healthy and wounded troops take each entry down to
                // zero, and RemoveZeroCounts then drops the empty entries.
                _ghostParty.MemberRoster.AddToCounts(element.Character, -element.Number,
                    woundedCount: -element.WoundedNumber);
            }

            _ghostParty.MemberRoster.RemoveZeroCounts();

            // Repopulate from host snapshot
            var troopIds     = packet.TroopTypeIds  ?? Array.Empty<string>();
            var counts       = packet.TroopCounts   ?? Array.Empty<int>();
            var wounded      = packet.TroopWounded  ?? Array.Empty<int>();

            // The troop arrays are parallel, so only the shortest length is used. For example, 5
            // ids, 5 counts and 4 wounded values mean only 4 entries are read.
            int count = Math.Min(troopIds.Length, Math.Min(counts.Length, wounded.Length));
            int heroTroopEntries = 0;
            for (int i = 0; i < count; i++)
            {
                // Unknown troop ids are skipped.
                var character = CharacterObject.Find(troopIds[i]);
                if (character == null) continue;
                // Hero entries are only counted here. Companions come from the separate companion
                // arrays.
                if (character.IsHero) { heroTroopEntries++; continue; } // only put regular troops in roster
                _ghostParty.MemberRoster.AddToCounts(
                    character, counts[i],
                    woundedCount: wounded[i]);
            }

            // The companion step must run before RemoveStaleRemoteCompanions, so that companions
            // still present are kept.
            int companionEntries = ApplyRemoteCompanionComposition(packet);
            RemoveStaleRemoteCompanions(rosterHeroesForCleanup, "ghost-composition");

            int total   = _ghostParty.MemberRoster.TotalManCount;
            int woundedT = _ghostParty.MemberRoster.TotalWounded;
            string visualSiege = _lastVisualSiegeSettlementId;
            string realSiege = _ghostParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
            DiagnosticLog2.Error($"ApplyComposition party={_ghostParty.StringId} troopEntries={count} " +
                $"companionEntries={companionEntries} " +
                $"skippedHeroEntries={heroTroopEntries} removedHeroEntries={removedHeroEntries} " +
                $"total={total} wounded={woundedT} " +
                $"visualSiege={(string.IsNullOrEmpty(visualSiege) ? "<none>" : visualSiege)} realSiege={(string.IsNullOrEmpty(realSiege) ? "<none>" : realSiege)}");

            // Composition changes the party's size and look, so the visual is refreshed for two
            // seconds.
            _ghostParty.Party.SetVisualAsDirty();
            RefreshGhostPartyVisual(TimeSpan.FromSeconds(2.0));
        }

        /// <summary>
        /// Adds one roster entry per companion listed in the packet and returns how many were
        /// added. It returns 0 without changes when there is no remote clan, or when the only clan
        /// found is the local player clan.
        /// </summary>
        private int ApplyRemoteCompanionComposition(GhostCompositionPacket packet)
        {
            if (_ghostParty == null) return 0;

            var packetClan = RemoteClanSync.FindRemoteClan() ?? GhostHero?.Clan;
            if (packetClan == null || packetClan == Clan.PlayerClan)
                return 0;

            var ids = packet.CompanionHeroIds ?? Array.Empty<string>();
            var names = packet.CompanionNames ?? Array.Empty<string>();
            var firstNames = packet.CompanionFirstNames ?? Array.Empty<string>();
            var templates = packet.CompanionTemplateIds ?? Array.Empty<string>();
            var genders = packet.CompanionIsFemale ?? Array.Empty<bool>();
            var cultures = packet.CompanionCultureIds ?? Array.Empty<string>();
            var ages = packet.CompanionAges ?? Array.Empty<float>();
            var bodies = packet.CompanionBodyPropertiesXml ?? Array.Empty<string>();
            var battleEquipment = packet.CompanionBattleEquipmentCodes ?? Array.Empty<string>();
            var civilianEquipment = packet.CompanionCivilianEquipmentCodes ?? Array.Empty<string>();
            var companionWounded = packet.CompanionWounded ?? Array.Empty<int>();

            // Eleven parallel arrays are read, so only the shortest length is used. Any array that
            // is null counts as empty and stops all companions.
            int count = Math.Min(ids.Length, Math.Min(names.Length,
                Math.Min(firstNames.Length, Math.Min(templates.Length,
                Math.Min(genders.Length, Math.Min(cultures.Length,
                Math.Min(ages.Length, Math.Min(bodies.Length,
                Math.Min(battleEquipment.Length, Math.Min(civilianEquipment.Length, companionWounded.Length))))))))));
            int applied = 0;
            int skipped = 0;
            var desiredCompanionIds = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < count; i++)
            {
                // A blank id is replaced with a synthetic key built from the index and the name.
                // For example, index 2 and name "A" give "ghost-companion:2:A", so the key stays
                // stable while the order and names stay the same.
                string originalId = ids[i] ?? "";
                if (string.IsNullOrWhiteSpace(originalId))
                    originalId = "ghost-companion:" + i + ":" + (names[i] ?? "");
                desiredCompanionIds.Add(originalId);

                // CompanionHeroGuard finds or creates the local hero for this key. A null hero, or
                // one without a CharacterObject, is logged and skipped.
                var companion = CompanionHeroGuard.GetRemoteCompanion(
                    originalId,
                    names[i] ?? "",
                    out string resolvePath,
                    templates[i] ?? "",
                    genders[i],
                    cultures[i] ?? "");

                if (companion?.CharacterObject == null)
                {
                    skipped++;
                    DiagnosticLog2.Error("ApplyComposition remoteCompanionSkipped party=" + _ghostParty.StringId + " original=" + originalId + " path=" + resolvePath);
                    continue;
                }

                // Name, gender, culture, age, body and both equipment sets from the packet are
                // written onto the local hero.
                CompanionHeroGuard.ApplySavedRemoteCompanionData(
                    companion,
                    names[i] ?? "",
                    firstNames[i] ?? "",
                    genders[i],
                    cultures[i] ?? "",
                    ages[i],
                    bodies[i] ?? "",
                    battleEquipment[i] ?? "",
                    civilianEquipment[i] ?? "");

                // The key is marked remote and the hero is moved into the remote clan before it
                // joins the roster.
                CompanionHeroGuard.MarkRemote(originalId);

                CompanionHeroGuard.AssignToRemoteClan(companion, "ghost-composition");
                // Any positive wounded value counts as a single wounded companion. For example, 3
                // becomes 1 and 0 stays 0.
                bool wounded = companionWounded[i] > 0;
                _ghostParty.MemberRoster.AddToCounts(
                    companion.CharacterObject,
                    1,
                    woundedCount: wounded ? 1 : 0);
                applied++;
            }

            // The summary is logged only when the packet carried companions.
            if (count > 0 || skipped > 0)
            {
                DiagnosticLog2.Error("ApplyComposition remoteCompanions party=" + _ghostParty.StringId + " " +
                    $"received={count} added={applied} skipped={skipped} " +
                    "desired=" + string.Join(",", desiredCompanionIds));
            }

            return applied;
        }

        /// <summary>
        /// Releases only heroes that are no longer in the ghost roster. A companion re-added by
        /// ApplyRemoteCompanionComposition has a count above 0 and is kept.
        /// </summary>
        private void RemoveStaleRemoteCompanions(IEnumerable<Hero> companions, string source)
        {
            if (_ghostParty == null)
                return;

            foreach (var hero in companions.Distinct())
            {
                if (hero?.CharacterObject != null && _ghostParty.MemberRoster.GetTroopCount(hero.CharacterObject) <= 0)
                    CompanionHeroGuard.TryReleaseRemoteCompanion(hero, source);
            }
        }

        // ── Ghost Visual State ──────────────────────────────────────────────

        /// <summary>Apply all snapshot state to the ghost MobileParty.</summary>
        private void ApplySnapshotState(WorldSnapshot state, bool isBootstrap)
        {
            // Battle state is applied first, because the settlement, siege, raid and movement
            // steps all read _ghostIsInBattle. Settlement state comes before siege and raid, which
            // may clear CurrentSettlement.
            if (_ghostParty == null) return;

            ApplyBattleState(state.IsInBattle);

            ApplySettlementState(state);
            ApplyVisualSiegeState(state);
            ApplyVisualRaidState(state);
            ApplyMovementState(state);

            // Speed
            if (state.Speed > 0f)
            {
                // Speed is stored only when positive. It goes into the session table and the
                // party's private speed field, so zero or negative values keep the last speed.
                CoopSession.GhostPartySpeeds[state.PartyId] = state.Speed;
                _lastCalculatedSpeedField?.SetValue(_ghostParty, state.Speed);
            }

            // In a settlement or a visual siege or raid, interpolation stops. Those paths place
            // the party themselves.
            if (_ghostParty.CurrentSettlement != null)
            {
                _lerpA = null;
                _lerpB = null;
                return;
            }
            if (IsVisualSiegeActive() || IsVisualRaidActive())
            {
                _lerpA = null;
                _lerpB = null;
                return;
            }
            // Bootstrap and battle both jump straight to the snapshot position and make A and B
            // equal, so Tick holds the party there.
            if (isBootstrap)
            {
                TrySetPartyPosition(state.X, state.Y);
                _lerpA = new PositionSample(state.X, state.Y);
                _lerpB = new PositionSample(state.X, state.Y);
                return;
            }
            if (_ghostIsInBattle)
            {
                TrySetPartyPosition(state.X, state.Y);
                _lerpA = new PositionSample(state.X, state.Y);
                _lerpB = new PositionSample(state.X, state.Y);
                return;
            }

            // Normal case: the old B becomes A with its original receipt time, and the new sample
            // becomes B. For example, B=(10,10) and new (12,10) give A=(10,10), B=(12,10). After a
            // reset, A starts equal to the new sample.
            _lerpA = _lerpB ?? new PositionSample(state.X, state.Y);
            _lerpB = new PositionSample(state.X, state.Y);
        }

        private void ApplyMovementState(WorldSnapshot state)
        {
            // Inside a settlement the move target is left alone. In battle or in a visual siege or
            // raid, the target is pinned to the current position.
            if (_ghostParty == null || _ghostParty.CurrentSettlement != null) return;

            if (_ghostIsInBattle)
            {
                _ghostParty.MoveTargetPoint = _ghostParty.Position;
                return;
            }
            if (IsVisualSiegeActive() || IsVisualRaidActive())
            {
                _ghostParty.MoveTargetPoint = _ghostParty.Position;
                return;
            }

            var moveTarget = new CampaignVec2(new Vec2(state.MoveTargetX, state.MoveTargetY), true);
            // A move target off the navigation mesh is replaced with the current position.
            if (Campaign.Current.MapSceneWrapper.GetFaceIndex(ref moveTarget).FaceIndex >= 0)
                _ghostParty.MoveTargetPoint = moveTarget;
            else
                _ghostParty.MoveTargetPoint = _ghostParty.Position;

            var bearing = new Vec2(state.BearingX, state.BearingY);
            // The bearing is applied only when its squared length is above 0.0001 (a length of
            // 0.01), so a zero vector is never normalized. Setter errors are ignored.
            if (bearing.LengthSquared > 0.0001f)
            {
                try { _bearingSetter?.Invoke(_ghostParty, new object[] { bearing.Normalized() }); }
                catch { }
            }
        }

        // ── Hero identity ───────────────────────────────────────────────────

        public void ApplyHeroData(PlayerHeroDataPacket pkt)
        {
            // The packet is cached before the spawn check, so Spawn can use it later.
            _lastHeroData = pkt;
            if (_ghostParty == null) return;
            ApplyCachedHeroData(pkt);
        }

        /// <summary>
        /// Needs a live party with a leader. Body, equipment and banner are each applied only when
        /// their field is present.
        /// </summary>
        private void ApplyCachedHeroData(PlayerHeroDataPacket pkt)
        {
            if (_ghostParty?.LeaderHero == null)
                return;

            var hero = _ghostParty.LeaderHero;
            // Only the static body properties plus the dynamic weight and build are taken from the
            // parsed body data.
            if (!string.IsNullOrEmpty(pkt.BodyPropertiesXml) &&
                BodyProperties.FromString(pkt.BodyPropertiesXml, out var bp))
            {
                hero.StaticBodyProperties = bp.StaticProperties;
                hero.Weight  = bp.DynamicProperties.Weight;
                hero.Build   = bp.DynamicProperties.Build;
            }

            ApplyEquipment(hero, pkt.BattleEquipmentCode);
            ApplyCivilianEquipment(hero, pkt.CivilianEquipmentCode);

            // A banner code that fails to parse leaves the current banner in place.
            if (!string.IsNullOrEmpty(pkt.BannerCode))
            {
                try
                {
                    var banner = new TaleWorlds.Core.Banner(pkt.BannerCode);
                    _ghostParty.Party.SetCustomBanner(banner);
                }
                catch { }
            }

            _ghostParty.Party.SetVisualAsDirty();
            RefreshGhostPartyVisual(TimeSpan.FromSeconds(1.0));
        }

        /// <summary>
        /// Marks the visual dirty now and keeps Tick refreshing it until now plus duration. The
        /// deadline only ever moves later. For example, a pending deadline 2s away is kept when a
        /// 1s refresh is asked for.
        /// </summary>
        private void RefreshGhostPartyVisual(TimeSpan duration)
        {
            if (_ghostParty == null)
                return;

            _ghostParty.Party.SetVisualAsDirty();
            var refreshTarget = DateTime.UtcNow.Add(duration);
            if (refreshTarget > _visualRefreshUntilUtc)
                _visualRefreshUntilUtc = refreshTarget;
        }

        /// <summary>
        /// The packet is cached and logged whether or not the ghost exists. The log line says
        /// whether it was applied live or is waiting for spawn.
        /// </summary>
        public void ApplyHeroStatsData(GhostHeroStatsPacket pkt)
        {
            _lastHeroStatsData = pkt;
            DiagnosticLog.Log("[Ghost] RecvHeroStats target=" + (_ghostParty != null ? "live-ghost" : "pending-pre-spawn") + " " +
                $"skills={pkt.SkillIds?.Length ?? 0} attrs={pkt.AttributeIds?.Length ?? 0} perks={pkt.PerkIds?.Length ?? 0} " +
                BuildGhostStatsSummary(pkt));
            if (_ghostParty == null) return;
            ApplyCachedHeroStatsData(pkt);
        }

        /// <summary>
        /// Writes skills, attributes and perks onto the ghost leader. Skills are clamped to at
        /// least 0 and attributes to at least 1, and ids the object manager does not know are
        /// skipped.
        /// </summary>
        private void ApplyCachedHeroStatsData(GhostHeroStatsPacket pkt)
        {
            var leader = _ghostParty?.LeaderHero;
            if (leader == null)
                return;

            // Ids and values are parallel arrays, so only the shorter length is read.
            int skillCount = Math.Min(pkt.SkillIds?.Length ?? 0, pkt.SkillValues?.Length ?? 0);
            for (int i = 0; i < skillCount; i++)
            {
                var skill = MBObjectManager.Instance.GetObject<SkillObject>(pkt.SkillIds[i]);
                if (skill != null)
                    leader.SetSkillValue(skill, Math.Max(0, pkt.SkillValues[i]));
            }

            int attrCount = Math.Min(pkt.AttributeIds?.Length ?? 0, pkt.AttributeValues?.Length ?? 0);
            EnsureHeroAttributeMethod();
            for (int i = 0; i < attrCount; i++)
            {
                var attr = MBObjectManager.Instance.GetObject<CharacterAttribute>(pkt.AttributeIds[i]);
                if (attr != null)
                {
                    int value = Math.Max(1, pkt.AttributeValues[i]);
                    try { _setAttributeValueInternalMethod?.Invoke(leader, new object[] { attr, value }); }
                    catch { /* attribute application is advisory; continue with other attrs */ }
                }
            }

            // Null PerkIds leaves the current perks untouched, while an empty array clears them
            // all.
            if (pkt.PerkIds != null && leader.HeroDeveloper != null)
            {
                leader.ClearPerks();
                foreach (var perkId in pkt.PerkIds)
                {
                    var perk = MBObjectManager.Instance.GetObject<PerkObject>(perkId);
                    if (perk != null)
                        leader.HeroDeveloper.AddPerk(perk);
                }
            }
            DiagnosticLog.Log($"[Ghost] ApplyHeroStats hero={leader.StringId} skills={skillCount} attrs={attrCount} perks={pkt.PerkIds?.Length ?? 0} " +
                BuildGhostStatsSummary(pkt));
        }

        /// <summary>
        /// Builds a short log summary of four skills. Any skill missing from the packet shows as
        /// -1.
        /// </summary>
        private static string BuildGhostStatsSummary(GhostHeroStatsPacket pkt)
        {
            int riding = GetGhostSkillValue(pkt, DefaultSkills.Riding.StringId);
            int athletics = GetGhostSkillValue(pkt, DefaultSkills.Athletics.StringId);
            int oneHanded = GetGhostSkillValue(pkt, DefaultSkills.OneHanded.StringId);
            int steward = GetGhostSkillValue(pkt, DefaultSkills.Steward.StringId);
            return $"riding={riding} athletics={athletics} one_handed={oneHanded} steward={steward}";
        }

        /// <summary>
        /// Linear search of the parallel arrays. It returns the first match, or -1 when the id is
        /// absent.
        /// </summary>
        private static int GetGhostSkillValue(GhostHeroStatsPacket pkt, string skillId)
        {
            int skillCount = Math.Min(pkt.SkillIds?.Length ?? 0, pkt.SkillValues?.Length ?? 0);
            for (int i = 0; i < skillCount; i++)
                if (string.Equals(pkt.SkillIds[i], skillId, StringComparison.Ordinal))
                    return pkt.SkillValues[i];
            return -1;
        }

        /// <summary>
        /// Resets skills to 0, attributes to 1 and clears perks. Each of the three steps swallows
        /// its own errors, so a failure in one does not block the others.
        /// </summary>
        private static void ClearHeroStats(Hero hero)
        {
            try
            {
                foreach (var skill in Skills.All)
                    hero.SetSkillValue(skill, 0);
            }
            catch { /* skill reset is best-effort */ }

            try
            {
                EnsureHeroAttributeMethod();
                foreach (var attr in Attributes.All)
                    _setAttributeValueInternalMethod?.Invoke(hero, new object[] { attr, 1 });
            }
            catch { /* attribute reset is best-effort */ }

            try { hero.ClearPerks(); }
            catch { /* perk clear is best-effort */ }
        }

        /// <summary>
        /// Looks up the non-public instance method once and caches it. If the lookup finds nothing,
        /// the field stays null and the lookup is tried again on the next call.
        /// </summary>
        private static void EnsureHeroAttributeMethod()
        {
            if (_setAttributeValueInternalMethod != null)
                return;
            _setAttributeValueInternalMethod = typeof(Hero).GetMethod(
                "SetAttributeValueInternal",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Decodes the equipment code and copies it into a battle-type equipment. It assigns that
        /// to the hero and then copies it, with cloned items, into CharacterObject.Equipment. A
        /// decode failure keeps the old gear.
        /// </summary>
        private static void ApplyEquipment(Hero hero, string equipCode)
        {
            if (hero == null || string.IsNullOrEmpty(equipCode)) return;
            try
            {
                var equip = Equipment.CreateFromEquipmentCode(equipCode);
                var battle = new Equipment(Equipment.EquipmentType.Battle);
                battle.FillFrom(equip, cloneItems: false);
                Helpers.EquipmentHelper.AssignHeroEquipmentFromEquipment(hero, battle);
                hero.CharacterObject?.Equipment?.FillFrom(battle, cloneItems: true);
            }
            catch { /* decoding failed — keep current equipment */ }
        }

        /// <summary>
        /// Same as ApplyEquipment but for the civilian set, which is copied into
        /// FirstCivilianEquipment.
        /// </summary>
        private static void ApplyCivilianEquipment(Hero hero, string equipCode)
        {
            if (hero == null || string.IsNullOrEmpty(equipCode)) return;
            try
            {
                var equip = Equipment.CreateFromEquipmentCode(equipCode);
                var civilian = new Equipment(Equipment.EquipmentType.Civilian);
                civilian.FillFrom(equip, cloneItems: false);
                Helpers.EquipmentHelper.AssignHeroEquipmentFromEquipment(hero, civilian);
                hero.CharacterObject?.FirstCivilianEquipment?.FillFrom(civilian, cloneItems: true);
            }
            catch { /* decoding failed — keep current civilian equipment */ }
        }

        /// <summary>Hard-set the ghost party's in-world Position (not just the leader hero).</summary>
        private void TrySetPartyPosition(float x, float y)
        {
            // A target off the navigation mesh returns without logging and leaves the party where
            // it is. The marker follows every successful move.
            if (_ghostParty == null) return;
            try
            {
                var newPos = new CampaignVec2(new Vec2(x, y), true);
                if (Campaign.Current.MapSceneWrapper.GetFaceIndex(ref newPos).FaceIndex < 0) return;
                _ghostParty.Position = newPos;
                ForceSharedModeMapTrackerPosition("set-position");
            }
            catch (Exception ex) { DiagnosticLog2.Error($"TrySetPartyPosition failed: {ex.Message}"); }
        }

        private void ApplySettlementState(WorldSnapshot state)
        {
            if (_ghostParty == null) return;

            // When the snapshot settlement is the one under visual siege (clients only) or visual
            // raid, the party is shown outside instead of inside. For example, CurrentSettlementId
            // "s1" with ActiveRaidSettlementId "s1" gives no desired settlement.
            bool visualSiege =
                CoopSession.IsClient &&
                !string.IsNullOrEmpty(state.ActiveSiegeSettlementId) &&
                string.Equals(state.CurrentSettlementId, state.ActiveSiegeSettlementId, StringComparison.Ordinal);
            bool visualRaid =
                !string.IsNullOrEmpty(state.ActiveRaidSettlementId) &&
                string.Equals(state.CurrentSettlementId, state.ActiveRaidSettlementId, StringComparison.Ordinal);
            Settlement desiredSettlement = null;
            if (visualSiege || visualRaid)
            {
                if (_ghostParty.CurrentSettlement != null)
                    DiagnosticLog2.Error("ApplySettlementState suppress settlementCtx=" + state.CurrentSettlementId +
                        " because visualState=" + (visualSiege ? "siege=" + state.ActiveSiegeSettlementId : "raid=" + state.ActiveRaidSettlementId) +
                        " party=" + _ghostParty.StringId);
            }
            else if (!string.IsNullOrEmpty(state.CurrentSettlementId))
            {
                desiredSettlement = Settlement.Find(state.CurrentSettlementId);
            }

            // The settlement is written only when it changes. Leaving a settlement also puts the
            // party at the snapshot position.
            if (_ghostParty.CurrentSettlement == desiredSettlement) return;

            _ghostParty.CurrentSettlement = desiredSettlement;
            _ghostParty.Party.SetVisualAsDirty();
            RefreshGhostPartyVisual(TimeSpan.FromSeconds(1.0));

            if (desiredSettlement == null)
                TrySetPartyPosition(state.X, state.Y);
        }

        /// <summary>
        /// Shows the ghost as besieging a fortification on the client. The client does not
        /// simulate that siege; this only places the party and its AI target visually.
        /// </summary>
        private void ApplyVisualSiegeState(WorldSnapshot state)
        {
            // On a client, shows the ghost at the gate of the fortification named in the snapshot.
            // The checks run in order: not a client, raid active, battle, no siege id, missing
            // settlement or not a fortification, inside another settlement. Each one clears any
            // visual siege and returns.
            if (_ghostParty == null) return;

            if (!CoopSession.IsClient)
            {
                ClearVisualSiegeState("not-client");
                return;
            }

            if (!string.IsNullOrEmpty(state.ActiveRaidSettlementId))
            {
                ClearVisualSiegeState("raid-active");
                return;
            }

            if (_ghostIsInBattle)
            {
                ClearVisualSiegeState("battle");
                return;
            }

            // Clear whenever the snapshot says there's no active siege.
            string desiredSettlementId = state.ActiveSiegeSettlementId ?? "";
            if (string.IsNullOrEmpty(desiredSettlementId))
            {
                ClearVisualSiegeState("snapshot-cleared");
                return;
            }

            // Only meaningful on a fortification; drop if that settlement vanished.
            var fort = Settlement.Find(desiredSettlementId);
            if (fort == null || !fort.IsFortification)
            {
                ClearVisualSiegeState(fort == null ? "settlement-missing" : "not-fortification");
                return;
            }

            // Inside the siege target itself, the party is taken out so it can stand at the gate.
            if (_ghostParty.CurrentSettlement != null)
            {
                if (!string.Equals(_ghostParty.CurrentSettlement.StringId, desiredSettlementId, StringComparison.Ordinal))
                {
                    ClearVisualSiegeState("in-other-settlement");
                    return;
                }

                DiagnosticLog2.Error("ApplyVisualSiegeState clearing CurrentSettlement=" + _ghostParty.CurrentSettlement.StringId +
                    " for visual siege settlement=" + desiredSettlementId + " party=" + _ghostParty.StringId);
                _ghostParty.CurrentSettlement = null;
                _ghostParty.Party.SetVisualAsDirty();
            }

            // Logging and a full visual rebuild happen only when the siege target changes. The
            // steps after this run on every snapshot.
            if (!string.Equals(_lastVisualSiegeSettlementId, desiredSettlementId, StringComparison.Ordinal))
            {
                _lastVisualSiegeSettlementId = desiredSettlementId;
                var ourTroops = _ghostParty.MemberRoster.TotalManCount;
                var ourWounded = _ghostParty.MemberRoster.TotalWounded;
                DiagnosticLog2.Error("ApplyVisualSiegeState activate party=" + _ghostParty.StringId +
                    " settlement=" + desiredSettlementId +
                    $" troops={ourTroops} wounded={ourWounded} " +
                    $"snapPos=({state.X:F2},{state.Y:F2}) gateValid={fort.GatePosition.IsValid()}");
                RefreshGhostPartyVisual(TimeSpan.FromSeconds(2.0));
                ForceRebuildPartyVisual(_ghostParty);
            }

            // Let the siege sync behavior know this ghost is at the settlement.
            var ghostSync = SiegeSyncBehavior.Instance;
            // SiegeSyncBehavior is told about this ghost on every snapshot while the siege lasts.
            ghostSync?.EnsureRemoteHostPlayerVisualSiege(desiredSettlementId, _ghostParty);

            try
            {
                _defaultBehaviorField?.SetValue(_ghostParty, AiBehavior.BesiegeSettlement);
                _targetSettlementField?.SetValue(_ghostParty, fort);
            }
            catch { /* AI state is best-effort */ }

            // Uses the fortification's gate, or the snapshot position if the gate is invalid, and
            // pins the move target there.
            CampaignVec2 attackPos = fort.GatePosition;
            if (!attackPos.IsValid())
                attackPos = new CampaignVec2(new Vec2(state.X, state.Y), true);
            TrySetPartyPosition(attackPos.X, attackPos.Y);
            _ghostParty.MoveTargetPoint = _ghostParty.Position;
            _ghostParty.Party.SetVisualAsDirty();
        }

        /// <summary>
        /// Does nothing when no visual siege is active. Otherwise it tells SiegeSyncBehavior which
        /// settlement was left, resets the AI behaviour and target, and rebuilds the visual.
        /// </summary>
        private void ClearVisualSiegeState(string reason)
        {
            if (_ghostParty == null) return;
            if (string.IsNullOrEmpty(_lastVisualSiegeSettlementId)) return;

            string oldSettlement = _lastVisualSiegeSettlementId;
            _lastVisualSiegeSettlementId = "";
            var clearSync = SiegeSyncBehavior.Instance;
            clearSync?.ClearRemoteHostPlayerVisualSiege(oldSettlement, _ghostParty, reason);

            try
            {
                _defaultBehaviorField?.SetValue(_ghostParty, AiBehavior.None);
                _targetSettlementField?.SetValue(_ghostParty, null);
            }
            catch { /* AI reset is best-effort */ }

            _ghostParty.Party.SetVisualAsDirty();
            DiagnosticLog2.Error($"ApplyVisualSiegeState clear party=" + _ghostParty.StringId + " settlement=" + oldSettlement +
                " reason=" + reason + " " +
                $"troops={_ghostParty.MemberRoster.TotalManCount} wounded={_ghostParty.MemberRoster.TotalWounded}");
            RefreshGhostPartyVisual(TimeSpan.FromSeconds(2.0));
            ForceRebuildPartyVisual(_ghostParty);
        }

        /// <summary>
        /// Also requires a client, so on the host this is always false even if a stale id remains.
        /// </summary>
        private bool IsVisualSiegeActive()
        {
            return CoopSession.IsClient &&
                   !string.IsNullOrEmpty(_lastVisualSiegeSettlementId);
        }

        /// <summary>
        /// Applies raid visuals from a dedicated raid message instead of a snapshot, and returns
        /// true only when they were applied. A defender gets no AI behaviour or target but is still
        /// placed at the village.
        /// </summary>
        public bool ApplyReliableRaidVisualState(string settlementId, RaidParticipantRole participantRole, string source)
        {
            if (_ghostParty == null || string.IsNullOrEmpty(settlementId))
                return false;
            if (_ghostIsInBattle)
            {
                ClearVisualRaidState("reliable:" + source + ":battle");
                return false;
            }
            if (IsVisualSiegeActive())
            {
                ClearVisualRaidState("reliable:" + source + ":siege-active");
                return false;
            }

            var village = Settlement.Find(settlementId);
            if (village == null || !village.IsVillage)
            {
                ClearVisualRaidState("reliable:" + source + ":" + (village == null ? "settlement-missing" : "not-village"));
                return false;
            }
            if (_ghostParty.CurrentSettlement != null)
            {
                if (!string.Equals(_ghostParty.CurrentSettlement.StringId, settlementId, StringComparison.Ordinal))
                {
                    ClearVisualRaidState("reliable:" + source + ":in-other-settlement");
                    return false;
                }

                DiagnosticLog2.Error("ApplyReliableRaidVisualState clearing CurrentSettlement=" + _ghostParty.CurrentSettlement.StringId +
                    " for visual raid settlement=" + settlementId + " party=" + _ghostParty.StringId +
                    " source=" + source);
                _ghostParty.CurrentSettlement = null;
                _ghostParty.Party.SetVisualAsDirty();
            }

            if (!string.Equals(_lastVisualRaidSettlementId, settlementId, StringComparison.Ordinal))
            {
                _lastVisualRaidSettlementId = settlementId;
                DiagnosticLog2.Error("ApplyReliableRaidVisualState activate party=" + _ghostParty.StringId +
                    " settlement=" + settlementId +
                    $" role={participantRole} source={source} troops={_ghostParty.MemberRoster.TotalManCount} " +
                    $"wounded={_ghostParty.MemberRoster.TotalWounded}");
                RefreshGhostPartyVisual(TimeSpan.FromSeconds(2.0));
                ForceRebuildPartyVisual(_ghostParty);
            }

            try
            {
                _defaultBehaviorField?.SetValue(_ghostParty,
                    participantRole == RaidParticipantRole.Defender ? AiBehavior.None : AiBehavior.RaidSettlement);
                _targetSettlementField?.SetValue(_ghostParty,
                    participantRole == RaidParticipantRole.Defender ? null : village);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Error("ApplyReliableRaidVisualState reflection failed party=" + _ghostParty.StringId +
                    $" settlement={settlementId} role={participantRole} source={source}: " + ex.GetBaseException().Message);
            }

            // Uses the gate, then the village position. If neither is valid the party is not
            // moved, but the method still returns true.
            var nav = village.GatePosition;
            if (!nav.IsValid())
                nav = new CampaignVec2(village.GetPosition2D, true);
            if (nav.IsValid())
            {
                TrySetPartyPosition(nav.X, nav.Y);
                _ghostParty.MoveTargetPoint = _ghostParty.Position;
            }

            _ghostParty.Party.SetVisualAsDirty();
            return true;
        }

        public void ClearReliableRaidVisualState(string source)
        {
            ClearVisualRaidState("reliable:" + source);
        }

        /// <summary>
        /// The snapshot path for raid visuals. Unlike sieges it also runs on the host. Battle, an
        /// active visual siege, no raid id, a missing or non-village settlement, or being inside
        /// another settlement each clear the raid.
        /// </summary>
        private void ApplyVisualRaidState(WorldSnapshot state)
        {
            if (_ghostParty == null) return;
            if (_ghostIsInBattle)
            {
                ClearVisualRaidState("battle");
                return;
            }
            if (IsVisualSiegeActive())
            {
                ClearVisualRaidState("siege-active");
                return;
            }

            string desiredSettlementId = state.ActiveRaidSettlementId ?? "";
            if (string.IsNullOrEmpty(desiredSettlementId))
            {
                ClearVisualRaidState("snapshot-cleared");
                return;
            }

            var village = Settlement.Find(desiredSettlementId);
            if (village == null || !village.IsVillage)
            {
                ClearVisualRaidState(village == null ? "settlement-missing" : "not-village");
                return;
            }

            if (_ghostParty.CurrentSettlement != null)
            {
                if (!string.Equals(_ghostParty.CurrentSettlement.StringId, desiredSettlementId, StringComparison.Ordinal))
                {
                    ClearVisualRaidState("in-other-settlement");
                    return;
                }

                DiagnosticLog2.Error("ApplyVisualRaidState clearing CurrentSettlement=" + _ghostParty.CurrentSettlement.StringId +
                    " for visual raid settlement=" + desiredSettlementId + " party=" + _ghostParty.StringId);
                _ghostParty.CurrentSettlement = null;
                _ghostParty.Party.SetVisualAsDirty();
            }

            if (!string.Equals(_lastVisualRaidSettlementId, desiredSettlementId, StringComparison.Ordinal))
            {
                _lastVisualRaidSettlementId = desiredSettlementId;
                DiagnosticLog2.Error("ApplyVisualRaidState activate party=" + _ghostParty.StringId +
                    " settlement=" + desiredSettlementId +
                    $" troops={_ghostParty.MemberRoster.TotalManCount} wounded={_ghostParty.MemberRoster.TotalWounded} " +
                    $"snapPos=({state.X:F2},{state.Y:F2})");
                RefreshGhostPartyVisual(TimeSpan.FromSeconds(2.0));
                ForceRebuildPartyVisual(_ghostParty);
            }

            try
            {
                _defaultBehaviorField?.SetValue(_ghostParty, AiBehavior.RaidSettlement);
                _targetSettlementField?.SetValue(_ghostParty, village);
            }
            catch { }

            // Position fallbacks are gate, then village position, then snapshot position.
            var nav = village.GatePosition;
            if (!nav.IsValid())
                nav = new CampaignVec2(village.GetPosition2D, true);
            if (!nav.IsValid())
                nav = new CampaignVec2(new Vec2(state.X, state.Y), true);
            TrySetPartyPosition(nav.X, nav.Y);
            _ghostParty.MoveTargetPoint = _ghostParty.Position;
            _ghostParty.Party.SetVisualAsDirty();
        }

        /// <summary>
        /// Does nothing when no raid is shown. Otherwise it resets the AI behaviour and target,
        /// logs, and rebuilds the visual.
        /// </summary>
        private void ClearVisualRaidState(string reason)
        {
            if (_ghostParty == null) return;
            if (string.IsNullOrEmpty(_lastVisualRaidSettlementId)) return;

            string old = _lastVisualRaidSettlementId;
            _lastVisualRaidSettlementId = "";
            try
            {
                _defaultBehaviorField?.SetValue(_ghostParty, AiBehavior.None);
                _targetSettlementField?.SetValue(_ghostParty, null);
            }
            catch { }

            _ghostParty.Party.SetVisualAsDirty();
            DiagnosticLog2.Error("ApplyVisualRaidState clear party=" + _ghostParty.StringId + " settlement=" + old +
                " reason=" + reason + " " +
                $"troops={_ghostParty.MemberRoster.TotalManCount} wounded={_ghostParty.MemberRoster.TotalWounded}");
            RefreshGhostPartyVisual(TimeSpan.FromSeconds(2.0));
            ForceRebuildPartyVisual(_ghostParty);
        }

        private bool IsVisualRaidActive()
        {
            return !string.IsNullOrEmpty(_lastVisualRaidSettlementId);
        }

        /// <summary>
        /// Chooses the clan id from RemoteClanSync. Failing that, it uses the faction key of the
        /// other slot: LayerKind.Value1 locally gives the Value2 key, anything else gives the
        /// Value1 key. Failing that, it uses a fixed id. The hero becomes leader of the existing or
        /// new clan, and the session's remote clan id is updated.
        /// </summary>
        private static Clan ResolveOrCreateRemoteClan(Hero hero)
        {
            if (!RemoteClanSync.TryGetRemoteClanId(out string factionId))
                factionId = RemoteClanSync.GetFactionKey(RemoteClanSync.GetLocalSlot() == LayerKind.Value1 ? LayerKind.Value2 : LayerKind.Value1);
            if (string.IsNullOrEmpty(factionId))
                factionId = "bt_remote_player_faction";

            var existing = Clan.All.FirstOrDefault(c => string.Equals(c.StringId, factionId, StringComparison.Ordinal));
            if (existing != null)
            {
                CoopSession.RemoteClanStringId = existing.StringId;
                existing.SetLeader(hero);
                // For an existing clan, the snapshot is applied again after
                // ApplyRemoteClanIdentity, so the name and culture fallbacks also cover values the
                // identity step left empty.
                ApplyCurrentRemoteClanSnapshot(existing, hero, "existing-before-snapshot");
                ApplyRemoteClanIdentity(existing);
                ApplyCurrentRemoteClanSnapshot(existing, hero, "existing");
                return existing;
            }

            var clan = Clan.CreateClan(factionId);
            clan.SetLeader(hero);
            // A new clan is marked noble before identity and fallbacks are applied.
            clan.IsNoble = true;
            ApplyRemoteClanIdentity(clan);
            ApplyCurrentRemoteClanSnapshot(clan, hero, "created");
            CoopSession.RemoteClanStringId = clan.StringId;
            DiagnosticLog2.Info($"[GHOST] CreatedRemoteClan id={clan.StringId} name=\"{clan.Name}\" " +
                $"culture={clan.Culture?.StringId ?? "none"} isNoble={clan.IsNoble}");
            return clan;
        }

        /// <summary>
        /// Reapplies the remote identity to the remote clan. It returns true only when the name,
        /// informal name, culture or either colour changed. Changes to banner, tier, renown or
        /// influence are not counted, and the result is false when no remote clan exists.
        /// </summary>
        internal static bool RefreshRemoteClanIdentity(string source)
        {
            var clan = RemoteClanSync.FindRemoteClan();
            if (clan == null) return false;

            string oldName = clan.Name?.ToString() ?? "";
            string oldInformalName = clan.InformalName?.ToString() ?? "";
            string oldCulture = clan.Culture?.StringId ?? "none";
            uint oldColor = clan.Color;
            uint oldColor2 = clan.Color2;

            ApplyRemoteClanIdentity(clan);

            bool changed =
                !string.Equals(oldName, clan.Name?.ToString() ?? "", StringComparison.Ordinal) ||
                !string.Equals(oldInformalName, clan.InformalName?.ToString() ?? "", StringComparison.Ordinal) ||
                !string.Equals(oldCulture, clan.Culture?.StringId ?? "none", StringComparison.Ordinal) ||
                oldColor != clan.Color ||
                oldColor2 != clan.Color2;

            if (changed)
            {
                DiagnosticLog2.Info("[GHOST] RemoteClanIdentityRefresh source=" + source + " clan=" + clan.StringId +
                    $" name=\"{oldName}\"->\"{clan.Name?.ToString() ?? ""}\"" +
                    $" informal=\"{oldInformalName}\"->\"{clan.InformalName?.ToString() ?? ""}\"" +
                    $" culture={oldCulture}->{clan.Culture?.StringId ?? "none"} color={oldColor}->{clan.Color} color2={oldColor2}->{clan.Color2}");
            }

            return changed;
        }

        /// <summary>
        /// Copies the remote snapshot onto the clan. Each field is written only when the snapshot
        /// carries a value: a non-empty name or culture, a parseable banner, a non-zero colour, or
        /// a positive tier, renown or influence. Without a snapshot nothing changes.
        /// </summary>
        private static void ApplyRemoteClanIdentity(Clan clan)
        {
            var sync = ClanModeSyncBehavior.Instance;
            if (sync == null || !sync.HasRemoteSnapshot)
                return;

            PartyInfo snapshot = sync.RemoteSnapshot;
            if (!string.IsNullOrEmpty(snapshot.ClanName))
            {
                // A blank informal name falls back to the clan name.
                string informalName = string.IsNullOrWhiteSpace(snapshot.ClanInformalName) ? snapshot.ClanName : snapshot.ClanInformalName;
                clan.ChangeClanName(new TextObject(snapshot.ClanName), new TextObject(informalName));
            }

            if (!string.IsNullOrEmpty(snapshot.CultureId))
            {
                var culture = MBObjectManager.Instance.GetObject<CultureObject>(snapshot.CultureId);
                if (culture != null)
                    clan.Culture = culture;
            }

            // The original banner code is preferred over the current one.
            string bannerCode = !string.IsNullOrEmpty(snapshot.ClanOriginalBannerCode) ? snapshot.ClanOriginalBannerCode : snapshot.ClanBannerCode;
            if (!string.IsNullOrEmpty(bannerCode))
            {
                try
                {
                    clan.Banner = new TaleWorlds.Core.Banner(bannerCode);
                }
                catch { }
            }

            // The colours are set as a pair. If either is non-zero both are copied, so for example
            // Color 0 with a non-zero Color2 sets Color to 0.
            if (snapshot.ClanColor != 0u || snapshot.ClanColor2 != 0u)
            {
                clan.Color = snapshot.ClanColor;
                clan.Color2 = snapshot.ClanColor2;
            }

            // Tier has no public setter here, so the private field is written through reflection.
            if (snapshot.ClanTier > 0)
                AccessTools.Field(typeof(Clan), "_tier")?.SetValue(clan, snapshot.ClanTier);

            if (snapshot.ClanRenown > 0f)
                clan.Renown = snapshot.ClanRenown;

            if (snapshot.ClanInfluence > 0f)
                clan.Influence = snapshot.ClanInfluence;

            DiagnosticLog2.Info("[GHOST] RemoteClanIdentityApplied id=" + clan.StringId + " snapshotLeader=" + snapshot.ClanLeaderHeroId + " " +
                $"informal=\"{snapshot.ClanInformalName}\" color={clan.Color} color2={clan.Color2}");
            RemoteClanSync.TryApplyKingdomSnapshot(clan, snapshot, "ghost-clan-snapshot", out string kingdomDetail);
        }

        /// <summary>
        /// Fills a blank name or a culture that fails the party-template test, keeps the clan
        /// noble, clears an eliminated flag on remote clans, and moves the clan leader back into
        /// this clan if the leader belongs elsewhere.
        /// </summary>
        private static void ApplyCurrentRemoteClanSnapshot(Clan clan, Hero leader, string source)
        {
            ApplyRemoteClanIdentityFallback(clan, leader, source);
            ApplyRemoteClanCultureFallback(clan, leader, source);

            if (!clan.IsNoble)
                clan.IsNoble = true;

            EnsureRemoteClanSellable(clan, source);

            try
            {
                if (clan.Leader != null && clan.Leader.Clan != clan)
                    clan.Leader.Clan = clan;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("[GHOST] RemoteClanLeaderClanRepairSkipped source=" + source + " clan=" + clan.StringId +
                    " leader=" + (clan.Leader?.StringId ?? "none") + " reason=" + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Clears the eliminated flag on clans with a remote key, so a remote clan that was marked
        /// eliminated is usable again. Other clans, and clans not eliminated, are left untouched.
        /// </summary>
        private static void EnsureRemoteClanSellable(Clan clan, string source)
        {
            if (clan == null || !RemoteClanSync.IsRemoteKey(clan.StringId))
                return;

            if (!clan.IsEliminated)
                return;

            if (_clanIsEliminatedField == null)
            {
                DiagnosticLog2.Info("[GHOST] RemoteClanLifecycleRepairFailed source=" + source + " clan=" + clan.StringId + " reason=field-missing");
                return;
            }

            _clanIsEliminatedField.SetValue(clan, false);
            DiagnosticLog2.Info("[GHOST] RemoteClanLifecycleRepair source=" + source + " clan=" + clan.StringId +
                " leader=" + (clan.Leader?.StringId ?? "none") + " action=cleared-eliminated");
        }

        /// <summary>
        /// Acts only when the name or the informal name is blank, and then sets both to the
        /// leader's name. If the leader has no name, both become "Remote Player Clan".
        /// </summary>
        private static void ApplyRemoteClanIdentityFallback(Clan clan, Hero leader, string source)
        {
            string existingName = clan.Name?.ToString() ?? "";
            string existingInformalName = clan.InformalName?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(existingName) && !string.IsNullOrWhiteSpace(existingInformalName))
                return;

            string leaderName = leader?.Name?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(leaderName))
                leaderName = "Remote Player Clan";

            string oldName = existingName;
            string oldInformalName = existingInformalName;
            clan.ChangeClanName(new TextObject(leaderName), new TextObject(leaderName));

            DiagnosticLog2.Info("[GHOST] RemoteClanNameFallback source=" + source + " clan=" + clan.StringId +
                " name=\"" + Escape(oldName) + "\"->\"" + Escape(clan.Name?.ToString() ?? "") + "\"" +
                " informal=\"" + Escape(oldInformalName) + "\"->\"" + Escape(clan.InformalName?.ToString() ?? "") + "\"");
        }

        /// <summary>
        /// Keeps the current culture if it has a DefaultPartyTemplate. Otherwise it takes the first
        /// usable fallback, and it only logs when there is none.
        /// </summary>
        private static void ApplyRemoteClanCultureFallback(Clan clan, Hero leader, string source)
        {
            if (HasUsableVoiceCulture(clan.Culture))
                return;

            var fallback = ResolveRemoteClanCultureFallback(leader);
            if (fallback == null)
            {
                DiagnosticLog2.Info("[GHOST] RemoteClanCultureMissing source=" + source + " clan=" + clan.StringId + " fallback=none");
                return;
            }

            string oldCulture = clan.Culture?.StringId ?? "none";
            clan.Culture = fallback;
            DiagnosticLog2.Info("[GHOST] RemoteClanCultureFallback source=" + source + " clan=" + clan.StringId +
                " culture=" + oldCulture + "->" + fallback.StringId);
        }

        /// <summary>
        /// Fallback order: the leader's culture (or its character's culture), the local player
        /// clan's culture, "empire", and then any culture that has a DefaultPartyTemplate.
        /// </summary>
        private static CultureObject ResolveRemoteClanCultureFallback(Hero leader)
        {
            var primary = leader.Culture ?? leader.CharacterObject?.Culture;
            if (HasUsableVoiceCulture(primary)) return primary;

            var playerCulture = Clan.PlayerClan?.Culture;
            if (HasUsableVoiceCulture(playerCulture)) return playerCulture;

            var empire = MBObjectManager.Instance.GetObject<CultureObject>("empire");
            if (HasUsableVoiceCulture(empire)) return empire;

            return MBObjectManager.Instance
                .GetObjectTypeList<CultureObject>()
                .FirstOrDefault(HasUsableVoiceCulture);
        }

        /// <summary>
        /// A culture counts as usable only when it has a DefaultPartyTemplate. Null, or any
        /// exception while reading it, counts as unusable.
        /// </summary>
        private static bool HasUsableVoiceCulture(CultureObject culture)
        {
            try
            {
                return culture?.DefaultPartyTemplate != null;
            }
            catch
            {
                return false;
            }
        }

        private static string ClanDiagnosticId(Clan clan)
            => clan?.StringId ?? "none";

        /// <summary>
        /// Escapes double quotes so names can be written inside quoted fields in log lines. Null
        /// becomes an empty string.
        /// </summary>
        private static string Escape(string value)
            => (value ?? "").Replace("\"", "\\\"");
    }
}
