/*
 * Moves a coop participant into a live battle when a scene-identity packet arrives, and holds the
 * state and snapshot types this behavior uses. HandleSceneIdentity first marks the session as in a
 * battle and resets the deployment ready gate. It then takes one of two paths: the spectator path
 * rejects hideout missions, opens a spectator mission and replays spawn packets queued before it;
 * the client path flags a friendly PvP duel when asked and opens the client mission. Any exception
 * is reported and campaign state restored. PartySnapshot records a party's rosters, hero hit
 * points and leader so Restore can write them back into the same party.
 */
using System.Linq;
using Diagnostics;
using BannerlordTogether.Diagnostics;
using BannerlordTogether;
using TestCommands;
using Spectating;
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        public void HandleSceneIdentity(SceneIdentityPacket packet)
        {
            try
            {
                // The battle id and in-battle flag are set before the role branch, so any early
                // exit below has to undo them itself, as the hideout rejection does.
                CoopSession.SpNativeBattleId = packet.BattleId;
                CoopSession.InSpNativeBattle = true;
                SpNativeFormProbe.LogBattleState("scene-identity");
                DeploymentGate.ResetReadyGate(packet.BattleId, true);
                DiagnosticLog2.WriteLine($"[SPNATIVE] Received SceneIdentity battleId={packet.BattleId} scene={packet.SceneName} " +
                    $"requestedRole={CoopSession.RequestedSessionRole} acceptedRole={CoopSession.AcceptedSessionRole} isSpectator={CoopSession.IsSpectator}");
                if (CoopSession.IsSpectator)
                {
                    // The log message treats mission kind 2 as a hideout; spectators reject it and
                    // reset the session flags, the spectator-only flag and the ready gate so the
                    // session looks as if no battle had started.
                    if (packet.MissionKind == 2)
                    {
                        DiagnosticLog2.WriteLine($"[BT SPECTATOR] Ignoring hideout SceneIdentity battleId={packet.BattleId} scene={packet.SceneName}: unsupported mission kind");
                        InformationManager.DisplayMessage(new InformationMessage("[Live Battle] Hideout spectator support is not available yet.", Colors.Yellow));
                        CoopSession.InSpNativeBattle = false;
                        CoopSession.SpNativeBattleId = null;
                        CoopSession.SpNativeBattleSpectatorOnly = false;
                        DeploymentGate.ClearReadyGate("hideout spectator unsupported");
                        return;
                    }

                    TelemetryLog.SafeInvoke(delegate
                    {
                        TelemetryLog.LogEvent("GameplayFlow",
                            TelemetryLog.CreateField("flow", "spnative-battle-enter"),
                            TelemetryLog.CreateField("role", "Spectator"),
                            TelemetryLog.CreateField("battleId", packet.BattleId),
                            TelemetryLog.CreateField("spectatorOnly", true),
                            TelemetryLog.CreateField("scene", packet.SceneName),
                            TelemetryLog.CreateField("missionKind", packet.MissionKind),
                            TelemetryLog.CreateField("reason", "scene-identity"));
                    });
                    // Campaign time is stopped before the mission opens; the null check lets this
                    // run when no campaign is loaded.
                    if (Campaign.Current != null)
                        Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                    DiagnosticLog2.WriteLine($"[BT SPECTATOR] Received SceneIdentity battleId={packet.BattleId} scene={packet.SceneName}");
                    SpectatorMissionOpener.OpenSpectatorMission(packet);
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"[Live Battle] Spectating ({packet.BattleId})...",
                        new Color(0.4f, 1f, 0.4f, 1f)));
                    // Spawn packets that arrived before the spectator mission existed were queued;
                    // they are replayed only after the mission is opened, and if the mission
                    // behavior instance is still missing the drain does nothing and they stay
                    // queued.
                    DrainBufferedSpectatorSpawns();
                    return;
                }
                // Battle mode 1 is the friendly PvP duel: the duel id is recorded and both the
                // main party and the ghost party are snapshotted, so their rosters, hero hit
                // points and leaders can later be written back with PartySnapshot.Restore.
                if (packet.BattleMode == 1)
                {
                    CoopSession.InFriendlyPvpDuel = true;
                    CoopSession.FriendlyPvpDuelId = packet.BattleId;
                    CaptureFriendlyPvpPartySnapshots(
                        "client scene identity",
                        MobileParty.MainParty,
                        ResolveFriendlyPvpGhostParty());
                    PvpDuelBehavior.Instance?.NoteMissionLaunchStarted(packet.BattleId, "remote-scene-identity");
                    DiagnosticLog2.WriteLine($"[SPNATIVE PVP] Client entering friendly PvP duel battleId={packet.BattleId}");
                }
                TelemetryLog.SafeInvoke(delegate
                {
                    TelemetryLog.LogEvent("GameplayFlow",
                        TelemetryLog.CreateField("flow", "spnative-battle-enter"),
                        TelemetryLog.CreateField("role", "Client"),
                        TelemetryLog.CreateField("battleId", packet.BattleId),
                        TelemetryLog.CreateField("spectatorOnly", false),
                        TelemetryLog.CreateField("scene", packet.SceneName),
                        TelemetryLog.CreateField("missionKind", packet.MissionKind),
                        TelemetryLog.CreateField("reason", "scene-identity"));
                });
                // The client path repeats the spectator steps in the same order: telemetry, stop
                // campaign time, open the mission, then show the joining message.
                if (Campaign.Current != null)
                    Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE] Received SceneIdentity battleId={packet.BattleId} scene={packet.SceneName}");
                ClientMissionOpener.OpenClientMission(packet);
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[Live Battle] Joining ({packet.BattleId})...",
                    new Color(0.4f, 1f, 0.4f, 1f)));
            }
            catch (Exception ex)
            {
                // Failures are handled by role: a spectator reports a scene-open failure to the
                // ready gate and restores campaign state without broadcasting an abort, while a
                // client broadcasts an abort carrying the exception type name.
                if (CoopSession.IsSpectator)
                {
                    DiagnosticLog2.WriteLine($"[BT SPECTATOR] HandleSceneIdentity failed battleId={packet.BattleId}: {ex}");
                    DeploymentGate.ReportSceneOpenFailed(packet.BattleId, "spectator HandleSceneIdentity failure: " + ex.GetBaseException().Message);
                    InformationManager.DisplayMessage(new InformationMessage($"[Live Battle] Failed to spectate: {ex.Message}", new Color(1f, 0f, 0f, 1f)));
                    RestoreCampaignState("spectator HandleSceneIdentity failure");
                    return;
                }

                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE] HandleSceneIdentity failed: {ex}");
                InformationManager.DisplayMessage(new InformationMessage($"[Live Battle] Failed to join: {ex.Message}", new Color(1f, 0f, 0f, 1f)));
                BroadcastBattleAbort(packet.BattleId, "client HandleSceneIdentity: " + ex.GetType().Name);
                // For mission kinds 1 and 3, if the failure happened before any mission existed,
                // local siege state is cleaned up before campaign state is restored.
                if ((packet.MissionKind == 1 || packet.MissionKind == 3) && Mission.Current == null)
                    ClientSiegeSync.CleanupLocalSiege($"client HandleSceneIdentity failure before mission init battleId={packet.BattleId}", true, true);
                RestoreCampaignState("client HandleSceneIdentity failure");
                // The end-to-end guard result is reported last, after campaign state has been
                // restored.
                ReportE2EMissionOpenGuardResultAfterException(packet.BattleId, ex);
            }
        }

        /// <summary>
        /// Empties the whole queue in arrival order. Packets judged stale are discarded rather than
        /// re-queued, and only forwarded packets are counted; for example, five queued packets with
        /// two stale ones forward three, log "Drained 3" and leave the queue empty.
        /// </summary>
        private void DrainBufferedSpectatorSpawns()
        {
            var behavior = SpNativeBattleClientMissionBehavior.Instance;
            if (behavior == null)
                return;

            int drained = 0;
            while (_bufferedSpawns.Count > 0)
            {
                var packet = _bufferedSpawns.Dequeue();
                if (ShouldDropStaleAgentSpawn(packet, "BT SPECTATOR"))
                    continue;

                behavior.HandleSpawn(packet);
                drained++;
            }

            if (drained > 0)
                DiagnosticLog2.WriteLine($"[BT SPECTATOR] Drained {drained} buffered spawn packet(s)");
        }

        private string _lastVillageAdmissionNoMapEventLogKey = "";
        private string _preOpenRosterGateResumeReason = "";

        /// <summary>
        /// First-in first-out, so buffered spawns are replayed in the order they were received.
        /// </summary>
        private readonly Queue<BattleAgentSpawnPacket> _bufferedSpawns = new Queue<BattleAgentSpawnPacket>();
        public SpNativeBattleBehavior()
        {
        }

        private static readonly string[] NativeAttackOptionIds =
        {
            "attack",
            "str_order_attack",
            "menu_siege_strategies_lead_assault",
            "join_siege_event",
            "attack_besiegers"
        };

        /// <summary>
        /// Start as an empty battle id and DateTime.MinValue, the earliest representable time.
        /// </summary>
        private static string _hostTerminalDefeatRosterGuardBattleId = "";
        private static DateTime _hostTerminalDefeatRosterGuardUntilUtc = DateTime.MinValue;

        public static string ClientHideoutSceneObservedName { get; private set; } = "";
        /// <summary>
        /// Static nested map from a string key to a table of per-string counts, shared by every
        /// instance of the behavior.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> _preBattleRosters = new Dictionary<string, Dictionary<string, int>>();

        private static HostWoundedState _hostPreBattleWoundedState = new HostWoundedState();

        private static readonly List<PartySnapshot> _friendlyPvpSnapshots = new List<PartySnapshot>();

        /// <summary>
        /// Lock object for the replay packet list and its battle id, which are static and hold raw
        /// packet bytes.
        /// </summary>
        private static readonly object _hostSpawnReplayLock = new object();
        private static readonly List<byte[]> _hostSpawnReplayPackets = new List<byte[]>();
        private static string _hostSpawnReplayBattleId = "";

        private static string _e2eLastMissionOpenGuardRejectionDetail = "";

        private static string _e2eClientKeepDefenderPreflightCleanupDetail = "";

        /// <summary>
        /// Bookkeeping for one pending roster gate: the map event, the start time and deadline in
        /// UTC, attempt and retry counts, and the reason and battle id used for logging.
        /// </summary>
        private sealed class PendingRosterGate
        {
            public MapEvent MapEvent;
            public bool IsRecovering;
            public long TimestampTicks;
            public int AttemptCount;
            public DateTime StartedUtc;
            public DateTime DeadlineUtc;
            public int RetryCount;
            public string Reason = "";
            public string BattleId = "";
        }

        private sealed class AiLedActiveAssaultJoin
        {
            public Settlement Settlement;
            public MapEvent MapEvent;
            public bool IsHostSide;
            public bool IsSiegeAttacker;
            public bool IsDefenderAlive;
            public string SceneName = "";
        }

        /// <summary>
        /// Immutable once built; the private constructor means instances come only from Capture. It
        /// keeps a reference to the live party, so Restore writes back into that same party object.
        /// </summary>
        private sealed class PartySnapshot
        {
            private readonly MobileParty Party;
            private readonly string PartyId;
            private readonly Hero LeaderHero;
            private readonly RosterEntry[] MemberEntries;
            private readonly RosterEntry[] PrisonerEntries;
            private readonly HeroSnapshot[] HeroSnapshots;

            private PartySnapshot(
                MobileParty party,
                Hero leaderHero,
                RosterEntry[] members,
                RosterEntry[] prisoners,
                HeroSnapshot[] heroes)
            {
                Party = party;
                // A null party id becomes an empty string so log lines never print null.
                PartyId = party.StringId ?? "";
                LeaderHero = leaderHero;
                MemberEntries = members;
                PrisonerEntries = prisoners;
                HeroSnapshots = heroes;
            }

            /// <summary>
            /// Reads the member and prisoner rosters first, then gathers hit points for heroes
            /// found in either roster; the leader is stored separately from the rosters.
            /// </summary>
            public static PartySnapshot Capture(MobileParty party)
            {
                RosterEntry[] members = ReadRoster(party.MemberRoster);
                RosterEntry[] prisoners = ReadRoster(party.PrisonRoster);
                HeroSnapshot[] heroes = CollectHeroSnapshots(members, prisoners);
                return new PartySnapshot(party, party.LeaderHero, members, prisoners, heroes);
            }

            /// <summary>
            /// Order matters: rosters are written first, then hero hit points, then the leader,
            /// because RestoreLeader only acts when the saved leader is back in the member roster.
            /// Any exception is logged and turned into a false result instead of being rethrown.
            /// </summary>
            public bool Restore(string reason)
            {
                try
                {
                    WriteRoster(Party.MemberRoster, MemberEntries);
                    WriteRoster(Party.PrisonRoster, PrisonerEntries);
                    foreach (HeroSnapshot heroSnapshot in HeroSnapshots)
                    {
                        if (heroSnapshot.Hero != null)
                            heroSnapshot.Hero.HitPoints = heroSnapshot.HitPoints;
                    }

                    RestoreLeader(reason);
                    Party.Party?.SetVisualAsDirty();
                    DiagnosticLog2.WriteLine($"[SPNATIVE PVP] Restored party snapshot party={PartyId} reason={reason} " +
                        $"members={MemberEntries.Length} prisoners={PrisonerEntries.Length} heroes={HeroSnapshots.Length} " +
                        $"leader={Party.LeaderHero?.StringId ?? "none"}");
                    return true;
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine($"[SPNATIVE PVP] Party snapshot restore failed party={PartyId} reason={reason}: {ex.GetType().Name}: {ex.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Does nothing when no leader was recorded, the member roster is null, the leader is
            /// no longer in the member roster (this case is logged) or the leader is already in
            /// charge.
            /// </summary>
            private void RestoreLeader(string reason)
            {
                if (LeaderHero?.CharacterObject == null || Party.MemberRoster == null)
                    return;

                if (!Party.MemberRoster.Contains(LeaderHero.CharacterObject))
                {
                    DiagnosticLog2.WriteLine($"[SPNATIVE PVP] Leader restore skipped party={PartyId} reason={reason} " +
                        $"leader={LeaderHero.StringId ?? "unknown"} cause=leader-not-in-member-roster");
                    return;
                }

                Hero before = Party.LeaderHero;
                if (before == LeaderHero)
                    return;

                Party.ChangePartyLeader(LeaderHero);
                DiagnosticLog2.WriteLine($"[SPNATIVE PVP] Restored party leader party={PartyId} reason={reason} " +
                    $"before={before?.StringId ?? "none"} after={Party.LeaderHero?.StringId ?? "none"}");
            }

            /// <summary>
            /// A null roster gives an empty array. Elements with no character or a zero count are
            /// skipped; the rest are copied as total count, wounded count and experience.
            /// </summary>
            private static RosterEntry[] ReadRoster(TroopRoster roster)
            {
                if (roster == null)
                    return Array.Empty<RosterEntry>();

                List<RosterEntry> entries = new List<RosterEntry>();
                foreach (TroopRosterElement element in roster.GetTroopRoster())
                {
                    if (element.Character != null && element.Number != 0)
                        entries.Add(new RosterEntry(element.Character, element.Number, element.WoundedNumber, element.Xp));
                }

                return entries.ToArray();
            }

            /// <summary>
            /// Heroes are matched by StringId with ordinal comparison, so a hero found in both the
            /// member and prisoner rosters gets one entry holding its current hit points.
            /// </summary>
            private static HeroSnapshot[] CollectHeroSnapshots(params RosterEntry[][] rosters)
            {
                List<HeroSnapshot> heroes = new List<HeroSnapshot>();
                HashSet<string> seenHeroIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (RosterEntry[] roster in rosters)
                {
                    for (int i = 0; i < roster.Length; i++)
                    {
                        Hero hero = roster[i].Character.HeroObject;
                        if (hero == null)
                            continue;

                        string heroId = hero.StringId ?? "";
                        if (!seenHeroIds.Add(heroId))
                            continue;

                        heroes.Add(new HeroSnapshot(hero, hero.HitPoints));
                    }
                }

                return heroes.ToArray();
            }

            /// <summary>
            /// Replaces the roster's contents with the snapshot. First every current element is
            /// subtracted, iterating over a ToList copy because AddToCounts changes the roster;
            /// then the snapshot entries are added, and RemoveZeroCounts drops elements left at
            /// zero. Example: 10 troops of one type with 2 wounded and a snapshot of 7 with 1
            /// wounded go to 0 and then to 7 with 1 wounded.
            /// </summary>
            private static void WriteRoster(TroopRoster roster, RosterEntry[] snapshot)
            {
                if (roster == null)
                    return;

                foreach (TroopRosterElement element in roster.GetTroopRoster().ToList())
                {
                    if (element.Character != null && element.Number != 0)
                        roster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber, -element.Xp, true);
                }

                foreach (RosterEntry entry in snapshot)
                    roster.AddToCounts(entry.Character, entry.Number, false, entry.WoundedNumber, entry.Xp, true);

                roster.RemoveZeroCounts();
            }
        }

        /// <summary>
        /// Value copy of one roster element's counts, detached from the live roster.
        /// </summary>
        private readonly struct RosterEntry
        {
            public readonly CharacterObject Character;
            public readonly int Number;
            public readonly int WoundedNumber;
            public readonly int Xp;

            public RosterEntry(CharacterObject character, int number, int woundedNumber, int xp)
            {
                Character = character;
                Number = number;
                WoundedNumber = woundedNumber;
                Xp = xp;
            }
        }

        private readonly struct HeroSnapshot
        {
            public readonly Hero Hero;
            public readonly int HitPoints;

            public HeroSnapshot(Hero hero, int hitPoints)
            {
                Hero = hero;
                HitPoints = hitPoints;
            }
        }

        /// <summary>
        /// Host party's wounded and prisoner figures together with the battle and party ids they
        /// belong to.
        /// </summary>
        private sealed class HostWoundedState
        {
            public bool IsDefeated;
            public int WoundedCount;
            public int PrisonerCount;
            public bool HasWoundedPrisoners;
            public string BattleId = "";
            public string PartyId = "";
        }

        /// <summary>
        /// Explicit values keep each phase's number fixed even if members are reordered.
        /// </summary>
        private enum BattleFlowPhase
        {
            Idle = 0,
            Starting = 1,
            Waiting = 2,
            Active = 3,
            Ending = 4,
            Finished = 5,
            Failed = 6,
            Cancelled = 7,
        }
    }
}
