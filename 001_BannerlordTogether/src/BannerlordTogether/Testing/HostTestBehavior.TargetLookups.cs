/*
 * Holds target lookups and fixture steps for a host-side campaign test behavior. It tests map
 * positions near a point or a settlement gate against the map scene's faces, and picks kingdoms,
 * clans and volunteers in a repeatable order. It sends test commands either to host-local
 * execution or to remote observation. Two fixture steps hand a made-up creation request straight
 * to the client war-party or caravan creation behavior. They then find the new registry entry by
 * comparing against a snapshot of the sync ids taken beforehand and a tick-stamped leader id,
 * record pass, fail or skip, and continue with RunNextStep. The fields hold ids and baselines
 * shared between queued steps, and none are saved because SyncData writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using HarmonyLib;
using BannerlordTogether.Packets;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Battles;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.TournamentGames;
using TaleWorlds.CampaignSystem.Overlay;
using TaleWorlds.CampaignSystem.SceneInformationPopupTypes;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.CampaignSystem.ViewModelCollection.EscapeMenu;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem.ViewModelCollection.Party;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Engine;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.MountAndBlade.ViewModelCollection;
using TaleWorlds.MountAndBlade.ViewModelCollection.MPLobby.Multiplayer;
using TaleWorlds.MountAndBlade.GauntletUI;
using TaleWorlds.MountAndBlade.Missions.Handlers;
using TaleWorlds.SaveSystem;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade.CampaignBehaviors;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Pending test steps as delegates; each fixture step below ends by calling RunNextStep on
        /// every exit path so the sequence keeps moving after a skip or failure.
        /// </summary>
        private readonly Queue<Action> _steps = new Queue<Action>();
        private string _currentTestId = "";
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Test reports keyed by string, kept until the matching test is processed.
        /// </summary>
        private readonly Dictionary<string, TestReportPacket> _pendingTestReports = new Dictionary<string, TestReportPacket>();
        private string _sharedClanWarContinuityTargetId = "";
        private string _separateClanRemoteWarProjectionTargetId = "";
        private string _sharedClanPartyArmyBlockLeaderPartyId = "";
        private string _mergedAttackerPassiveWaitDefenderBaseline = "";
        /// <summary>
        /// Settlement ids already used by siege smoke tests, compared by exact ordinal string
        /// equality.
        /// </summary>
        private readonly HashSet<string> _usedSiegeSmokeSettlementIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<ulong> _clientCaravanCanonicalSmokeBaseline = new HashSet<ulong>();
        /// <summary>
        /// Starts at -1, a value a real count can't take, until a baseline is recorded.
        /// </summary>
        private int _clientCaravanCanonicalHostFamilyBaseline = -1;
        private string _hideoutClientClearSettlementId = "";
        private string _hideoutCoopMenuFlowSettlementId = "";
        private string _villageRaidClientSmokeSettlementId = "";
        private string _spNativeLiveCompositionEnemyPartyId = "";
        private string _spNativeLiveCompositionAiArmyLeaderPartyId = "";
        private string _spNativeLiveCompositionAiArmyMemberPartyId = "";
        private string _lastBattleJoinStateHostSnapshot = "";
        private string _pendingSaveName = "";
        private string _pendingSaveResultName = "";
        private string _garrisonAuthorityTraceSettlementId = "";

        /// <summary>
        /// Tries four fixed offsets around the origin in order and returns the first one whose
        /// map-scene face lookup gives a non-negative face index, or null if none does; e.g. origin
        /// (10, 20) is tested first as (11.5, 21.5), then (12.5, 20).
        /// </summary>
        private static Vec2? FindValidNearbyMapPosition(Vec2 origin)
        {
            var candidates = new[] 
            {
                new Vec2(origin.X + 1.5f, origin.Y + 1.5f),
                new Vec2(origin.X + 2.5f, origin.Y),
                new Vec2(origin.X, origin.Y + 2.5f),
                new Vec2(origin.X - 1.5f, origin.Y + 1.5f)
            };
            
            foreach (var candidate in candidates) 
            {
                try
                {
                    var mapScene = Campaign.Current.MapSceneWrapper;
                    // The second argument is passed as true for every probe, in both position
                    // helpers.
                    var testCampaignPos = new CampaignVec2(candidate, true);
                    var faceResult = mapScene.GetFaceIndex(ref testCampaignPos);
                    if (faceResult.FaceIndex >= 0)
                        return candidate;
                }
                catch
                {
                    return candidate;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Walks a ring of eight unit directions (four axes plus four diagonals scaled by 0.707, so
        /// roughly unit length) around the gate at each distance in turn.
        /// </summary>
        private static Vec2? FindValidSettlementTransitionMapPosition(Vec2 gate)
        {
            var directions = new[]
            {
                new Vec2(1f, 0f),
                new Vec2(0f, 1f),
                new Vec2(-1f, 0f),
                new Vec2(0f, -1f),
                new Vec2(0.707f, 0.707f),
                new Vec2(-0.707f, 0.707f),
                new Vec2(0.707f, -0.707f),
                new Vec2(-0.707f, -0.707f)
            };

            // Distances are tried in this fixed order, not sorted: all eight directions at 40 come
            // first, then shorter rings down to 8, then farther ones to 120, and 4 last; e.g. gate
            // (100, 50) is first tested at (140, 50).
            foreach (var distance in new[] { 40f, 24f, 18f, 12f, 8f, 60f, 90f, 120f, 4f })
            {
                foreach (var direction in directions)
                {
                    // A diagonal at distance 40 gives an offset of 28.28 on each axis, e.g.
                    // (128.28, 78.28) for gate (100, 50).
                    var candidate = new Vec2(gate.X + direction.X * distance, gate.Y + direction.Y * distance);
                    try
                    {
                        var mapScene = Campaign.Current.MapSceneWrapper;
                        var testCampaignPos = new CampaignVec2(candidate, true);
                        var faceResult = mapScene.GetFaceIndex(ref testCampaignPos);
                        if (faceResult.FaceIndex >= 0)
                            return candidate;
                    }
                    catch (Exception)
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the cached pair while both of its kingdoms still resolve; otherwise it rebuilds
        /// the cache from the kingdoms that are not eliminated.
        /// </summary>
        private KingdomPair GetKingdomPair()
        {
            if (_cachedKingdomPair != null && TryResolveKingdomPair(_cachedKingdomPair, out _, out _))
                return _cachedKingdomPair;

            var kingdoms = Kingdom.All
                .Where(kingdom => kingdom != null && !kingdom.IsEliminated)
                .ToList();
            // Picks the first pair, in Kingdom.All order, that is not at war; e.g. with A at war
            // with B but not with C, the result is (A, C).
            for (int first = 0; first < kingdoms.Count; first++)
            {
                for (int second = first + 1; second < kingdoms.Count; second++)
                {
                    if (!FactionManager.IsAtWarAgainstFaction(kingdoms[first], kingdoms[second]))
                    {
                        _cachedKingdomPair = new KingdomPair { Primary = kingdoms[first].StringId, Secondary = kingdoms[second].StringId };
                        return _cachedKingdomPair;
                    }
                }
            }

            // If every pair is at war, the first two kingdoms are used. With fewer than two live
            // kingdoms nothing is assigned, so the old cached value, which may be null or
            // unresolvable, is returned.
            if (kingdoms.Count >= 2)
                _cachedKingdomPair = new KingdomPair { Primary = kingdoms[0].StringId, Secondary = kingdoms[1].StringId };
            return _cachedKingdomPair;
        }

        /// <summary>
        /// Returns null when there is no player clan. Otherwise it orders the candidates by ordinal
        /// StringId so the choice doesn't depend on Kingdom.All order, skips the excluded kingdom,
        /// and falls back to the first fallback candidate by the same ordering.
        /// </summary>
        private static Kingdom GetSharedClanWarContinuityTarget(string excludedKingdomId = "")
        {
            var context = new ClanWarContinuityContext();
            context.ExcludedKingdomId = excludedKingdomId;
            context.PlayerClan = Clan.PlayerClan;
            if (context.PlayerClan == null)
                return null;

            var target = Kingdom.All
                .Where(new Func<Kingdom, bool>(context.IsCandidate))
                .OrderBy(kingdom => kingdom.StringId, StringComparer.Ordinal)
                .FirstOrDefault(new Func<Kingdom, bool>(context.IsNotExcluded));
            if (target == null)
            {
                target = Kingdom.All
                    .Where(new Func<Kingdom, bool>(context.IsFallbackCandidate))
                    .OrderBy(kingdom => kingdom.StringId, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
            return target;
        }

        /// <summary>
        /// Returns the first kingdom by ordinal StringId that the context accepts, or null when
        /// there is no player clan or no kingdom matches.
        /// </summary>
        private static Kingdom GetSeparateClanRemoteWarProjectionTarget()
        {
            var context = new RemoteWarProjectionContext();
            context.PlayerClan = Clan.PlayerClan;
            if (context.PlayerClan == null)
                return null;

            return Kingdom.All
                .Where(new Func<Kingdom, bool>(context.IsCandidate))
                .OrderBy(kingdom => kingdom.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Looks up each side of the pair on its own. Either out value can be set while the method
        /// still returns false, so callers should rely only on the return value.
        /// </summary>
        private static bool TryResolveKingdomPair(KingdomPair pair, out Kingdom first, out Kingdom second)
        {
            var context = new KingdomPairContext();
            context.Pair = pair;
            first = Kingdom.All.FirstOrDefault(new Func<Kingdom, bool>(context.MatchesPrimary));
            second = Kingdom.All.FirstOrDefault(new Func<Kingdom, bool>(context.MatchesSecondary));
            return first != null && second != null;
        }

        /// <summary>
        /// Returns the first clan in Clan.All order that is neither the player clan nor eliminated,
        /// or null if there is none.
        /// </summary>
        private static Clan GetAiClan()
        {
            return Clan.All.FirstOrDefault(clan => clan != null && clan != Clan.PlayerClan && !clan.IsEliminated);
        }

        /// <summary>
        /// In ScopeKind.Value1 mode, the owner id comes from RemoteClanSync, using LayerKind.Value1
        /// on the host and Value2 on a client.
        /// </summary>
        private static string ExpectedPeerOwnerClanIdForLocalPlayer()
        {
            if (ClanModeSyncBehavior.Instance?.CurrentMode == global::Authority.ScopeKind.Value1)
            {
                string ownerClanId = global::BannerlordTogether.Marriage.RemoteClanSync.GetFactionKey(CoopSession.IsHost ? global::Authority.LayerKind.Value1 : global::Authority.LayerKind.Value2);
                // An empty key falls through to the player clan's id, and then to the literal
                // "player_faction" when there is no player clan.
                if (!string.IsNullOrEmpty(ownerClanId))
                    return ownerClanId;
            }

            return Clan.PlayerClan?.StringId ?? "player_faction";
        }

        /// <summary>
        /// Both outputs are set to empty strings first. On a false return because no replacement
        /// exists, notableId still holds the chosen notable's id.
        /// </summary>
        private static bool TryGetVolunteerMutation(Settlement settlement, out string notableId, out string volunteerId)
        {
            var context = new VolunteerMutationContext();
            notableId = "";
            volunteerId = "";
            // Only the first living notable is considered; a settlement whose first live notable
            // has no volunteer list yields false.
            var notable = settlement.Notables.FirstOrDefault(hero => hero != null && hero.IsAlive);
            if (notable?.VolunteerTypes == null)
                return false;

            notableId = notable.StringId;
            // A null first volunteer slot is treated as the empty id, so the replacement predicate
            // compares against "".
            context.CurrentVolunteerId = notable.VolunteerTypes[0]?.StringId ?? "";
            var replacement = MBObjectManager.Instance.GetObjectTypeList<CharacterObject>()
                .FirstOrDefault(new Func<CharacterObject, bool>(context.IsReplacementVolunteer));
            if (replacement == null)
                return false;

            volunteerId = replacement.StringId;
            return true;
        }

        /// <summary>
        /// The command is changed in place when remote: it is stamped with the test id and switched
        /// to Observe before being queued with the wait reason. Local routing passes it on
        /// unchanged and ignores the wait reason.
        /// </summary>
        private void RouteWarPartyTestCommand(string id, TestCommandPacket command, string waitReason, bool remote)
        {
            if (remote)
            {
                command.TestId = id;
                command.Mode = TestCommandMode.Observe;
                QueueRemoteObservation(id, command, waitReason);
                return;
            }

            QueueHostLocal(id, command);
        }

        /// <summary>
        /// Same routing as the war-party version, but the remote choice comes from the assertion
        /// state's UseRemoteObservation flag, and the state is passed by ref without being changed
        /// here.
        /// </summary>
        private void RouteCaravanTestCommand(string id, TestCommandPacket command, string waitReason, ref AssertionContext state)
        {
            if (state.UseRemoteObservation)
            {
                command.TestId = id;
                command.Mode = TestCommandMode.Observe;
                QueueRemoteObservation(id, command, waitReason);
                return;
            }

            QueueHostLocal(id, command);
        }

        /// <summary>
        /// Host fixture: creates a client war party through the creation behavior and checks that a
        /// new registry entry appears. It runs only in ScopeKind.Value1 mode (the skip text calls
        /// it Separate) with the creation behavior active.
        /// </summary>
        private void RunWarPartyCreationStep()
        {
            var filter = new UntrackedWarPartyFilter();
            if (ClanModeSyncBehavior.Instance?.CurrentMode != global::Authority.ScopeKind.Value1)
            {
                RecordSkip("CompanionAssetDisband_HostCreatesCanonicalParty", "clan mode is " + (ClanModeSyncBehavior.Instance?.CurrentMode.ToString() ?? "unknown") + ", not Separate");
                RunNextStep();
                return;
            }

            if (ClientWarPartyCreationBehavior.Instance == null)
            {
                RecordSkip("CompanionAssetDisband_HostCreatesCanonicalParty", "ClientWarPartyCreationBehavior is not active");
                RunNextStep();
                return;
            }

            // The spawn settlement is the first town or castle by StringId, which keeps the choice
            // the same between runs.
            var spawnSettlement = Settlement.All
                .Where(candidate => candidate != null && (candidate.IsTown || candidate.IsCastle))
                .OrderBy(candidate => candidate.StringId)
                .FirstOrDefault();
            if (spawnSettlement == null)
            {
                RecordSkip("CompanionAssetDisband_HostCreatesCanonicalParty", "no town/castle spawn settlement found");
                RunNextStep();
                return;
            }

            // Snapshot of the existing war-party sync ids, taken before the request, so that an
            // entry created by the request can be told apart from ones that already existed.
            filter.KnownPartyIds = new HashSet<ulong>(global::TestCommands.WorldPartyRegistry.Entries()
                .Where(entry => entry.Kind == WorldPartyKind.WarParty)
                .Select(entry => entry.SyncId));
            // UTC ticks make the label unique per run; the same label is used as the leader hero
            // id and later matched against registry debug labels.
            filter.LabelFragment = string.Format("bt_e2e_client_warparty_leader_{0}", DateTime.UtcNow.Ticks);

            var request = new ClientWarPartyCreateRequestPacket
            {
                RequestId = 9001,
                LeaderHeroId = filter.LabelFragment,
                LeaderCharacterId = "",
                LeaderName = "BT E2E Companion",
                LeaderCultureId = Hero.MainHero?.Culture?.StringId ?? "",
                LeaderIsFemale = Hero.MainHero?.IsFemale ?? false,
                LeaderGold = Campaign.Current?.Models?.ClanFinanceModel?.PartyGoldLowerThreshold ?? 5000,
                SpawnSettlementId = spawnSettlement.StringId,
                SpawnX = spawnSettlement.GatePosition.X,
                SpawnY = spawnSettlement.GatePosition.Y,
                TroopCount = 0,
                Troops = Array.Empty<TroopEntry>()
            };
            // The request is handled inline here, and the registry is searched right after it.
            ClientWarPartyCreationBehavior.Instance.HandleClientWarPartyCreateRequest(request);

            // Among untracked war parties the highest SyncId is checked first, and the first entry
            // whose debug label matches wins.
            var created = global::TestCommands.WorldPartyRegistry.Entries()
                .Where(new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool>(filter.IsUntrackedWarParty))
                .OrderByDescending(entry => entry.SyncId)
                .FirstOrDefault(new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool>(filter.MatchesDebugLabel));
            // A SyncId of 0 means nothing matched. Otherwise the entry is read again by sync id,
            // so the stored target uses the registry's current entry.
            if (created.SyncId == 0 || !global::TestCommands.WorldPartyRegistry.TryGetEntry(created.SyncId, out created))
            {
                // _total counts only passes and failures; skips above don't add to it.
                _total++;
                RecordFailure("CompanionAssetDisband_HostCreatesCanonicalParty", new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", ExpectedInt = 1 }, "host-fixture", "created", "missing", "host canonical client war-party entry was not created");
                RunNextStep();
                return;
            }
            // Records the new party as the companion smoke target for later steps: the sync id as
            // token, the generated label as host name, and part 2 of the debug label as client
            // name.
            _companionAssetSmokeTarget = new SmokeTarget
            {
                Token = created.SyncId,
                HostName = filter.LabelFragment,
                ClientName = ParseWarPartyDebugLabelPart(created.DebugLabel, 2),
                Reason = created.DebugLabel ?? ""
            };

            _total++;
            RecordPass("CompanionAssetDisband_HostCreatesCanonicalParty", new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_warparty_present", TargetId = created.SyncId.ToString(), ExpectedInt = 1 }, "host-fixture", "created", $"syncId={created.SyncId} party={created.PartyId}");
            RunNextStep();
        }

        /// <summary>
        /// Caravan counterpart of the war-party fixture, with the same mode and behavior checks,
        /// snapshot, tick-stamped leader id and lookup of the new entry.
        /// </summary>
        private void RunCaravanCreationStep()
        {
            var context = new CaravanCreationContext();
            if (ClanModeSyncBehavior.Instance?.CurrentMode != global::Authority.ScopeKind.Value1)
            {
                RecordSkip("CompanionAssetDisband_HostCreatesCanonicalCaravan", "clan mode is " + (ClanModeSyncBehavior.Instance?.CurrentMode.ToString() ?? "unknown") + ", not Separate");
                RunNextStep();
                return;
            }

            if (ClientCaravanCreationBehavior.Instance == null)
            {
                RecordSkip("CompanionAssetDisband_HostCreatesCanonicalCaravan", "ClientCaravanCreationBehavior is not active");
                RunNextStep();
                return;
            }

            var homeSettlement = Settlement.All
                .Where(candidate => candidate != null && candidate.IsTown)
                .OrderBy(candidate => candidate.StringId)
                .FirstOrDefault();
            // Uses the home culture's first regular caravan template, and the first elite template
            // only when there is no regular one.
            var template = homeSettlement?.Culture?.CaravanPartyTemplates?.FirstOrDefault()
                ?? homeSettlement?.Culture?.EliteCaravanPartyTemplates?.FirstOrDefault();
            if (homeSettlement == null || template == null)
            {
                RecordSkip("CompanionAssetDisband_HostCreatesCanonicalCaravan", "no town caravan template found");
                RunNextStep();
                return;
            }

            context.ExistingCaravanIds = new HashSet<ulong>(global::TestCommands.WorldPartyRegistry.Entries()
                .Where(entry => entry.Kind == WorldPartyKind.Caravan)
                .Select(entry => entry.SyncId));
            context.ExpectedName = string.Format("bt_e2e_client_caravan_leader_{0}", DateTime.UtcNow.Ticks);

            var request = new ClientCaravanCreateRequestPacket
            {
                RequestId = 9002,
                HomeSettlementId = homeSettlement.StringId,
                TemplateStringId = template.StringId,
                LeaderHeroId = context.ExpectedName,
                LeaderCharacterId = "",
                LeaderName = "BT E2E Caravaner",
                LeaderCultureId = Hero.MainHero?.Culture?.StringId ?? "",
                LeaderIsFemale = Hero.MainHero?.IsFemale ?? false,
                IsElite = false,
                IsNaval = homeSettlement.HasPort,
                GoldCost = 0
            };
            ClientCaravanCreationBehavior.Instance.HandleClientCaravanCreateRequest(request);

            // Newest qualifying caravan first, and the first whose name matches the generated
            // leader id is taken.
            var created = global::TestCommands.WorldPartyRegistry.Entries()
                .Where(new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool>(context.IsNewCaravan))
                .OrderByDescending(entry => entry.SyncId)
                .FirstOrDefault(new Func<global::TestCommands.WorldPartyRegistry.RegistryEntry, bool>(context.HasExpectedName));
            if (created.SyncId == 0 || !global::TestCommands.WorldPartyRegistry.TryGetEntry(created.SyncId, out created))
            {
                _total++;
                RecordFailure("CompanionAssetDisband_HostCreatesCanonicalCaravan", new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_caravan_present", ExpectedInt = 1 }, "host-fixture", "created", "missing", "host canonical client caravan entry was not created");
                RunNextStep();
                return;
            }
            // Scenario keeps the home settlement id; Reason is built as "caravan:" + main hero id
            // (or "main_hero") + ":" + settlement id.
            _companionCaravanSmokeTarget = new SmokeTarget
            {
                Token = created.SyncId,
                HostName = context.ExpectedName,
                Scenario = homeSettlement.StringId,
                Reason = "caravan:" + (Hero.MainHero?.StringId ?? "main_hero") + ":" + homeSettlement.StringId
            };

            _total++;
            RecordPass("CompanionAssetDisband_HostCreatesCanonicalCaravan", new TestCommandPacket { TargetKind = TestTargetKind.Campaign, Key = "client_caravan_present", TargetId = created.SyncId.ToString(), ExpectedInt = 1 }, "host-fixture", "created", $"syncId={created.SyncId} party={created.PartyId}");
            RunNextStep();
        }

        /// <summary>
        /// Left empty, so none of this behavior's fields are written to or read from a save.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

    }
}
