/*
 * Runs the campaign side of a co-op battle handoff: the host turns the current map encounter into
 * an export file, and host and client each start or reuse a separate multiplayer game process that
 * joins a battle server. On the host, the encounter menu option leads to TryExportAndSend, which
 * pulls the guest's ghost party into the battle, builds the export (per-party troop lists plus up
 * to two runtime characters), writes it to the Pending folder and broadcasts an init packet. The
 * client takes that packet in HandleBattleLinkInit and records which server endpoint to use.
 * TickBattleLinkPending polls the Finished folder for a result and the Pending folder for a Ready
 * marker, and launches the multiplayer process at most once per battle through the _readyNotified
 * flag it shares with HandleBattleLinkReady. Cross-component state is kept in CoopSession
 * (BattleLinkPending, BattleLinkBattleId) and in the _pending server fields that LaunchMultiplayer
 * reads.
 */
using BannerlordTogether.Network;
using BannerlordTogether.BattleLink;
using Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace BannerlordTogether.BattleLink
{
    /// <summary>
    /// Campaign behaviour that owns the BattleLink menu options, the export/launch flow and the
    /// Ready/result polling. SyncData writes nothing, so none of its state is kept in a save.
    /// </summary>
    public class BattleLinkBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Root of the file exchange with the battle server, under the game's base path in
        /// Modules/BannerlordTogether/Battles; Pending and Finished are built from it on every
        /// access.
        /// </summary>
        public static string BattleFolder =>
            Path.Combine(TaleWorlds.Library.BasePath.Name,
                "Modules", "BannerlordTogether", "Battles");

        /// <summary>
        /// Holds the export written by the host and the BL_{id}_Ready marker that
        /// TickBattleLinkPending looks for.
        /// </summary>
        public static string PendingFolder => Path.Combine(BattleFolder, "Pending");
        /// <summary>
        /// Checked through BattleLinkIO.ResultExists for a finished battle's result, and passed to
        /// the result applier.
        /// </summary>
        public static string FinishedFolder => Path.Combine(BattleFolder, "Finished");

        /// <summary>
        /// Set in OnSessionLaunched rather than in a constructor, so it stays null until a session
        /// has launched.
        /// </summary>
        public static BattleLinkBehavior Instance { get; private set; }
        /// <summary>
        /// Static, so a multiplayer process started for one battle can be found and reused by a
        /// later LaunchMultiplayer call.
        /// </summary>
        private static Process _trackedMpProcess;
        /// <summary>
        /// Job object holding the tracked multiplayer process; replaced, and the old one disposed,
        /// each time a fresh process is started.
        /// </summary>
        private static BattleLinkCommonSvMp.WindowsJobObject _trackedMpJobObject;
        /// <summary>
        /// Applied per party in ExportParty: the running total resets for each party, so a side
        /// with several parties can export more than this.
        /// </summary>
        private const int MaxTroopsPerSide = 800;
        private const string BattleLinkDisabledTooltip = "{=bt_battlelink_disabled_tooltip}BattleLink server is disabled.";

        /// <summary>
        /// Accumulates frame time in TickBattleLinkPending so the file checks run about every three
        /// seconds instead of every frame.
        /// </summary>
        private float _readyPollTimer;
        /// <summary>
        /// Set once the multiplayer launch has been triggered for the current battle, whether by
        /// the file poll or by the Ready packet; cleared when no battle is pending or a result is
        /// found.
        /// </summary>
        private bool _readyNotified;

        /// <summary>
        /// Endpoint chosen for the current battle. On the host it is copied from BattleLinkConfig
        /// at export time; on the client it comes from HandleBattleLinkInit. LaunchMultiplayer
        /// falls back to config for any part left unset.
        /// </summary>
        private string _pendingServerAddress;
        private int _pendingServerPort;
        private string _pendingServerName;

        public override void RegisterEvents()
        {
            // A non-serialized listener is re-registered on every load, which suits a behaviour
            // with no saved data.
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);
        }

        public override void SyncData(IDataStore dataStore) { }

        private void OnSessionLaunched(CampaignGameStarter starter)
        {
            // Menu conditions and packet handlers reach this behaviour through Instance, so it has
            // to be set before the options are added.
            Instance = this;
            BattleLinkConfig.Load();
            // Both options sit on the "encounter" menu; the trailing arguments give isLeave=false,
            // the position in the option list (3 and 5) and isRepeatable=false.
            starter.AddGameMenuOption(
                "encounter",
                "battlelink_attack",
                "{=bl_attack}Attack! (MP-Battlelink(OLD))",
                AttackCoopCondition,
                AttackCoopConsequence,
                false, 3, false);

            starter.AddGameMenuOption(
                "encounter",
                "battlelink_cancel",
                "{=bl_cancel}Cancel Co-op Battle",
                CancelBattleCondition,
                CancelBattleConsequence,
                false, 5, false);
        }

        // ── Condition / Consequence ───────────────────────────────────────────────

        private bool AttackCoopCondition(MenuCallbackArgs args)
        {
            // Set before any early return so the option shows the hostile-action icon whenever it
            // is visible.
            args.optionLeaveType = GameMenuOption.LeaveType.HostileAction;
            // Only the host of an active session can start the export; the client's side begins
            // with the init packet.
            if (!CoopSession.IsHost || !CoopSession.IsActive) return false;
            // Hides Attack while a battle is pending, which is when the Cancel option becomes
            // visible instead.
            if (CoopSession.BattleLinkPending) return false;

            // Check state directly each time the menu condition is evaluated.
            bool hasEncounter = PlayerEncounter.Current != null;
            // The guest counts as present if already merged into the battle or if a ghost merge is
            // queued; TryExportAndSend then forces a queued merge through before exporting.
            bool merged = BattleSyncBehavior.Instance?.IsMergedClientParticipating == true
                       || BattleSyncBehavior.Instance?.HasPendingGhostMerge == true;

            // Log every time the menu condition is evaluated
            DiagnosticLog.Info($"[HOST BATTLELINK COND] hasEncounter={hasEncounter} merged={merged} " +
                     $"participating={BattleSyncBehavior.Instance?.IsMergedClientParticipating} " +
                     $"pending={BattleSyncBehavior.Instance?.HasPendingGhostMerge}");

            // Without an encounter or a merged guest the option is hidden entirely, not just
            // greyed out.
            if (!hasEncounter) return false;
            if (!merged) return false;

            // Returning true with IsEnabled false keeps the option visible but disabled, with the
            // tooltip giving the reason.
            if (!BattleLinkConfig.BattleLinkEnabled)
            {
                args.IsEnabled = false;
                args.Tooltip = new TextObject(BattleLinkDisabledTooltip);
                return true;
            }

            return true;
        }

        /// <summary>
        /// After the export, BattleLinkPending is true on success, so refreshing the menu hides
        /// Attack and shows Cancel without waiting for the next menu evaluation.
        /// </summary>
        private void AttackCoopConsequence(MenuCallbackArgs args)
        {
            TryExportAndSend();
            var ctx = Campaign.Current?.CurrentMenuContext;
            // Refreshed only if the player is still on the encounter menu, because
            // RefreshMenuOptions works on the current context.
            if (ctx?.GameMenu?.StringId == "encounter")
                Campaign.Current?.GameMenuManager?.RefreshMenuOptions(ctx);
        }

        /// <summary>
        /// Shown only on the host while a battle is pending, the reverse of AttackCoopCondition's
        /// pending check.
        /// </summary>
        private bool CancelBattleCondition(MenuCallbackArgs args)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.Leave;
            return CoopSession.IsHost && CoopSession.BattleLinkPending;
        }

        private void CancelBattleConsequence(MenuCallbackArgs args)
        {
            // The id is read before the session fields are cleared so the abort packet can still
            // name the battle; it becomes "" when none was set.
            var battleId = CoopSession.BattleLinkBattleId ?? "";
            DiagnosticLog.Info($"[HOST BATTLELINK] Player manually cancelled battle {battleId}");

            // Clearing the flag makes TickBattleLinkPending stop polling and reset _readyNotified
            // on its next call, and lets Attack show again.
            CoopSession.BattleLinkPending = false;
            CoopSession.BattleLinkBattleId = null;

            if (CoopSession.Server != null)
            {
                var abortPkt = new BattleLinkAbortPacket { BattleId = battleId, Reason = "Cancelled by host" };
                // The client's HandleBattleLinkAbort clears its own pending state when this packet
                // arrives.
                CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeBattleLinkAbort(abortPkt));
            }

            InformationManager.DisplayMessage(new InformationMessage(
                "[BattleLink] Co-op battle cancelled. You can attack normally or re-initiate.",
                new Color(1f, 0.7f, 0f, 1f)));
        }

        // ── Host: Export + Send ───────────────────────────────────────────────────

        private void TryExportAndSend()
        {
            // Config is reloaded so a change made to the config file since session launch is
            // honoured; a load failure is logged and the values already in memory are used.
            try { BattleLinkConfig.Load(); }
            catch (Exception ex) { DiagnosticLog.Info("[BATTLELINK] BattleLinkConfig.Load failed: " + ex.Message); }
            if (!BattleLinkConfig.BattleLinkEnabled)
            {
                DiagnosticLog.Info("[HOST BATTLELINK] Export skipped because BattleLink is disabled in BattleLinkConfig.json");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BattleLink] BattleLink server is disabled.",
                    new Color(1f, 0.5f, 0f, 1f)));
                return;
            }

            try
            {
                // Read once to force the merge; BuildExport reads PlayerEncounter.Battle again
                // itself.
                var mapEvent = PlayerEncounter.Battle;

                // Force ghost merge NOW — don't wait for next campaign tick.
                // This ensures the ghost is participating before we export,
                // otherwise defender parties may be incomplete.
                if (mapEvent != null)
                    BattleSyncBehavior.Instance?.EnsureGhostMergedNow(mapEvent);

                // BuildExport returns null only when there is no battle, and then nothing has been
                // written, broadcast or stopped.
                var export = BuildExport();
                if (export == null) return;

                // Called only after a successful build, so a failed build leaves the encounter
                // untouched.
                PlayerEncounter.Battle?.BeginWait();

                // Clear stale Pending exchange files
                foreach (var stale in Directory.GetFiles(PendingFolder, "BL_*"))
                    try { File.Delete(stale); } catch { }

                BattleLinkIO.WriteExport(export, PendingFolder);
                DiagnosticLog.Info($"[HOST BATTLELINK] Exported battle {export.BattleId} → {PendingFolder}");

                // Signal BattleSyncBehavior: Mission must stay alive while MP does battle.
                // Set before sending packet so we're ready when PU may arrive immediately.
                BattleSyncBehavior.Instance?.BeginBattleLinkTakeover();
                // From here on TickBattleLinkPending polls for this battle id and the menu shows
                // Cancel instead of Attack.
                CoopSession.BattleLinkPending = true;
                CoopSession.BattleLinkBattleId = export.BattleId;

                // Host clock: SP battle menu TimeControlMode=0 (CampaignTimeControlMode.Stop)
                if (Campaign.Current != null)
                    Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;

                // UseServerEndpointOverride tells the client whether to take
                // ServerAddress/ServerPort from this packet or from its own config; ServerName is
                // used by the client either way when it is not blank.
                var init = new BattleLinkInitPacket
                {
                    BattleId = export.BattleId,
                    ServerAddress = BattleLinkConfig.ServerAddress,
                    ServerPort = BattleLinkConfig.ServerPort,
                    ServerName = BattleLinkConfig.ServerName,
                    UseServerEndpointOverride = CoopSession.BattleLinkUsePacketEndpointOverride,
                    HostIsAttacker = export.HostIsAttacker
                };
                // Stored so the host's own LaunchMultiplayer connects to the same endpoint
                // announced in the packet, even if the config file changes later.
                _pendingServerAddress = BattleLinkConfig.ServerAddress;
                _pendingServerPort = BattleLinkConfig.ServerPort;
                _pendingServerName = BattleLinkConfig.ServerName;

                var initBytes = PacketSerializer.SerializeBattleLinkInit(init);
                // With no server running this sends nothing, yet the export stays written and the
                // pending flags stay set.
                CoopSession.Server?.BroadcastRawReliable(initBytes);
                DiagnosticLog.Info($"[HOST BATTLELINK] Sent BattleLinkInit to client: {export.BattleId} " +
                         $"endpointOverride={init.UseServerEndpointOverride} " +
                         $"serverPort={init.ServerPort} name={init.ServerName}");

                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BattleLink] Battle exported (ID: {export.BattleId}). " +
                    "MP instance will auto-launch when server is ready.",
                    new Color(0.4f, 1f, 0.4f, 1f)));
            }
            catch (Exception ex)
            {
                // Any exception from the merge, the file operations or the send ends up here;
                // flags set before the failing step stay set.
                DiagnosticLog.Info($"[HOST BATTLELINK] Export failed: {ex}");
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BattleLink] Export failed: {ex.Message}",
                    new Color(1f, 0f, 0f, 1f)));
            }
        }

        // ── Build export ──────────────────────────────────────────────────────────

        private BattleLinkExport BuildExport()
        {
            // No battle means nothing to export; TryExportAndSend treats the null return as "stop
            // without side effects".
            var mapEvent = PlayerEncounter.Battle;
            if (mapEvent == null)
            {
                DiagnosticLog.Info("[HOST BATTLELINK] BuildExport: no active MapEvent");
                return null;
            }

            // Looked up once and passed down so each party can be flagged as the ghost, and so the
            // guest runtime character can be built from it.
            var ghostParty = FindGhostParty();
            var hostIsAttacker = mapEvent.PlayerSide == BattleSideEnum.Attacker;

            // Scene selection
            string sceneName = TryGetBattleSceneName(mapEvent);

            // The id is the first 8 hex digits of a new GUID in "N" format, e.g. a GUID
            // 3f2a9c1e... gives "3f2a9c1e". Campaign.CurrentTime is a float, so the cast to long
            // drops any fraction.
            var export = new BattleLinkExport
            {
                BattleId = Guid.NewGuid().ToString("N").Substring(0, 8),
                CampaignTimeTicks = (long)(Campaign.CurrentTime),
                SceneName = sceneName,
                HostIsAttacker = hostIsAttacker,
                Attacker = BuildSideExport(mapEvent.AttackerSide, ghostParty),
                Defender = BuildSideExport(mapEvent.DefenderSide, ghostParty)
            };

            // Human slots & runtime characters
            var runtimeChars = BuildRuntimeCharacters(ghostParty);
            // Runtime characters are added first because BuildHumanSlots derives one slot from
            // each of them.
            export.RuntimeCharacters.AddRange(runtimeChars);
            export.HumanSlots.AddRange(BuildHumanSlots(runtimeChars));

            // Hard count check
            var atkCount = export.Attacker.Parties.Sum(p => p.Troops.Sum(t => t.Count));
            var defCount = export.Defender.Parties.Sum(p => p.Troops.Sum(t => t.Count));
            DiagnosticLog.Info($"[HOST BATTLELINK] Built export: id={export.BattleId} " +
                     $"attacker={atkCount} defender={defCount} " +
                     $"ghost={ghostParty?.StringId ?? "none"} " +
                     $"runtimeChars={export.RuntimeCharacters.Count} humanSlots={export.HumanSlots.Count}");

            return export;
        }

        /// <summary>
        /// Builds one side's export from the map event side, taking the lead party and culture ids
        /// from the side leader, or "" when absent.
        /// </summary>
        private static BattleSideExport BuildSideExport(MapEventSide side, MobileParty ghostParty)
        {
            var sideExport = new BattleSideExport
            {
                LeadPartyId = side.LeaderParty?.MobileParty?.StringId ?? "",
                CultureId = side.LeaderParty?.MapFaction?.Culture?.StringId ?? ""
            };

            // Parties without a MobileParty are skipped, so only mobile parties appear in the
            // export.
            foreach (var mapParty in side.Parties)
            {
                if (mapParty.Party?.MobileParty == null) continue;
                var mp = mapParty.Party.MobileParty;
                var isPlayerParty = mp == MobileParty.MainParty;
                // The ghost is matched by StringId rather than by reference, in step with how
                // FindGhostParty identifies it.
                var isGhostParty = ghostParty != null && mp.StringId == ghostParty.StringId;
                sideExport.Parties.Add(ExportParty(mp, isPlayerParty, isGhostParty));
            }

            return sideExport;
        }

        /// <summary>
        /// Copies one party's roster into a PartyExport, keeping at most MaxTroopsPerSide troops in
        /// roster order.
        /// </summary>
        private static PartyExport ExportParty(MobileParty party, bool isPlayerParty, bool isGhostParty)
        {
            var pe = new PartyExport
            {
                PartyId = party.StringId,
                PartyName = party.Name?.ToString() ?? party.StringId,
                IsPlayerParty = isPlayerParty,
                IsGhostParty = isGhostParty
            };

            // Running count of troops already exported for this party, used both to stop the loop
            // and to trim the last stack.
            var total = 0;
            foreach (var elem in party.MemberRoster.GetTroopRoster())
            {
                // Once the cap is reached the rest of the roster is not looked at.
                if (total >= MaxTroopsPerSide) break;
                if (elem.Character == null) continue;

                // Verify troop is registered in MBObjectManager.
                var registeredTroop = TaleWorlds.ObjectSystem.MBObjectManager.Instance
                    .GetObject<TaleWorlds.CampaignSystem.CharacterObject>(elem.Character.StringId);
                if (registeredTroop == null)
                {
                    DiagnosticLog.Info($"[HOST BATTLELINK] Skipping unregistered troop: {elem.Character.StringId}");
                    continue;
                }

                // Trims the stack that crosses the cap: with 780 troops already exported and a
                // stack of 50, count is 20, total becomes 800, and the next iteration breaks.
                var count = Math.Min(elem.Number, MaxTroopsPerSide - total);
                if (count <= 0) continue;

                pe.Troops.Add(new TroopExport
                {
                    TroopId = elem.Character.StringId,
                    CultureId = elem.Character.Culture?.StringId ?? "",
                    Count = count,
                    IsHero = elem.Character.IsHero,
                    HitPoints = elem.Character.IsHero ? (elem.Character.HeroObject?.HitPoints ?? 100) : 100,
                    FormationClass = (int)elem.Character.DefaultFormationClass
                });
                total += count;
            }

            // Reaching exactly the cap is logged as capped too, even if no troop was cut.
            if (total >= MaxTroopsPerSide)
                DiagnosticLog.Info($"[HOST BATTLELINK] Party {party.StringId} capped at {MaxTroopsPerSide} troops.");

            return pe;
        }

        // ── Client: Handle Init ───────────────────────────────────────────────────

        public void HandleBattleLinkInit(BattleLinkInitPacket packet)
        {
            // The client reloads its own config because the enabled flag and, without an override,
            // the endpoint come from the local file.
            try { BattleLinkConfig.Load(); }
            catch (Exception ex) { DiagnosticLog.Info("[BATTLELINK] BattleLinkConfig.Load failed: " + ex.Message); }
            // A client with BattleLink disabled declines the battle and tells the host; the host's
            // HandleBattleLinkAbort path can then clear its pending state.
            if (!BattleLinkConfig.BattleLinkEnabled)
            {
                DiagnosticLog.Info("[CLIENT BATTLELINK] Ignored BattleLinkInit " + packet.BattleId +
                    ": BattleLink disabled in config");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BattleLink] BattleLink server is disabled.",
                    new Color(1f, 0.5f, 0f, 1f)));
                try
                {
                    // A send failure is only logged; the client has not set any pending state at
                    // this point, so there is nothing to undo.
                    CoopSession.Client?.SendRaw(PacketSerializer.SerializeBattleLinkAbort(
                        new BattleLinkAbortPacket
                        {
                            BattleId = packet.BattleId,
                            Reason = "BattleLink disabled on client"
                        }));
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Info("[CLIENT BATTLELINK] Failed to send disabled abort: " + ex.Message);
                }
                return;
            }
            DiagnosticLog.Info("[CLIENT BATTLELINK] Received BattleLinkInit: id=" + packet.BattleId + " " +
                     "serverPort=" + packet.ServerPort + " " +
                     "endpointOverride=" + packet.UseServerEndpointOverride);
            // From here TickBattleLinkPending on the client polls for this battle id as well.
            CoopSession.BattleLinkPending = true;
            CoopSession.BattleLinkBattleId = packet.BattleId;

            // Local BattleLinkConfig supplies address/port unless the packet
            // requests an endpoint override.
            var finalAddr = BattleLinkConfig.ServerAddress;
            var finalPort = BattleLinkConfig.ServerPort;
            // The server name comes from the packet whether or not the override is used,
            // defaulting to "BattleLinkServer" when blank.
            var finalName = string.IsNullOrWhiteSpace(packet.ServerName) ? "BattleLinkServer" : packet.ServerName;

            // With the override flag set, both address and port come from the host's packet;
            // otherwise both come from the local config.
            if (packet.UseServerEndpointOverride)
            {
                finalAddr = packet.ServerAddress;
                finalPort = packet.ServerPort;
                DiagnosticLog.Info("[CLIENT BATTLELINK] Using packet-supplied battle server override port=" + finalPort);
            }
            else
            {
                DiagnosticLog.Info("[CLIENT BATTLELINK] Using local BattleLinkConfig battle server port=" + finalPort);
            }
            // LaunchMultiplayer reads these when the Ready marker or packet arrives.
            _pendingServerAddress = finalAddr;
            _pendingServerPort = finalPort;
            _pendingServerName = finalName;

            // Client clock: SP battle menu TimeControlMode=0 (CampaignTimeControlMode.Stop)
            if (Campaign.Current != null)
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;

            // The client is on the host's side, so the host's attacker flag picks the team name
            // shown.
            var teamName = packet.HostIsAttacker ? "Attacker" : "Defender";

            InformationManager.DisplayMessage(new InformationMessage(
                $"[BattleLink] Co-op battle triggered — team: {teamName}. Waiting for server to be ready...",
                new Color(0.4f, 1f, 0.4f, 1f)));
            DiagnosticLog.Info($"[CLIENT BATTLELINK] Shown join message team={teamName}");
        }

        // ── Client: Poll for Ready ────────────────────────────────────────────────

        public void TickBattleLinkPending(float dt)
        {
            // Whenever no battle is pending the launch guard is cleared, so the next battle can
            // launch again.
            if (!CoopSession.BattleLinkPending) { _readyNotified = false; return; }

            var battleId = CoopSession.BattleLinkBattleId;
            if (string.IsNullOrEmpty(battleId)) return;

            // Example: with dt of 0.5 the checks run on the sixth call, after which the timer
            // starts again from zero.
            _readyPollTimer += dt;
            if (_readyPollTimer < 3f) return; // poll every 3 seconds
            _readyPollTimer = 0f;

            // Check failsafe: Result file = battle ended
            if (BattleLinkIO.ResultExists(FinishedFolder, battleId))
            {
                DiagnosticLog.Info($"[BATTLELINK] Result detected for {battleId} — auto-applying");
                // Cleared so a later battle is not blocked from launching by this one.
                _readyNotified = false;
                BattleLinkResultApplier.Instance?.Apply(FinishedFolder, battleId);
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BattleLink] Battle result applied!",
                    new Color(0.4f, 1f, 0.4f, 1f)));
                // The local multiplayer process is told to go idle; the host then forwards the
                // same event so the client's process is told too.
                SignalMpEnterIdle(battleId);
                // Host explicitly notifies the client.
                if (CoopSession.IsHost)
                {
                    try
                    {
                        CoopSession.Server?.BroadcastRawReliable(
                            PacketSerializer.SerializeBattleLinkMissionEnded(
                                new BattleLinkMissionEndedPacket { BattleId = battleId }));
                        DiagnosticLog.Info("[BATTLELINK] Broadcast BattleLinkMissionEnded packet battleId=" + battleId);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Info("[BATTLELINK] Broadcast BattleLinkMissionEnded failed: " + ex.Message);
                    }
                }
                return;
            }

            // Check Ready marker from MP server
            var readyPath = Path.Combine(BattleFolder, "Pending", "BL_" + battleId + "_Ready");
            DiagnosticLog.Info($"[BATTLELINK TICK] battleId={battleId} readyExists={File.Exists(readyPath)} notified={_readyNotified}");
            // Host and client both run this check; on the client, the host's Ready packet can set
            // _readyNotified first, and then this check does nothing for the battle.
            if (!_readyNotified && File.Exists(readyPath))
            {
                _readyNotified = true;
                DiagnosticLog.Info($"[BATTLELINK] Ready marker detected for {battleId} — notifying client + launching MP");

                // Host: actively tell the client so the client doesn't rely only on its file poll.
                if (CoopSession.IsHost)
                {
                    var readyPkt = new BattleLinkReadyPacket { BattleId = battleId };
                    CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeBattleLinkReady(readyPkt));
                    DiagnosticLog.Info($"[HOST BATTLELINK] Sent BattleLinkReady to client: {battleId}");
                }

                // Runs at most once per battle because _readyNotified stays set until no battle is
                // pending or a result is found.
                LaunchMultiplayer();
            }
        }

        /// <summary>
        /// Clears the session's pending state; the next tick then resets _readyNotified.
        /// </summary>
        public void HandleBattleLinkAbort(BattleLinkAbortPacket packet)
        {
            DiagnosticLog.Info($"[CLIENT BATTLELINK] Received BattleLinkAbort: id={packet.BattleId} reason={packet.Reason}");
            CoopSession.BattleLinkPending = false;
            CoopSession.BattleLinkBattleId = null;
            InformationManager.DisplayMessage(new InformationMessage(
                $"[BattleLink] Battle aborted: {packet.Reason}",
                new Color(1f, 0.5f, 0f, 1f)));
        }

        /// <summary>
        /// Host sent an explicit Ready packet. Mirror of the file-poll path.
        /// </summary>
        public void HandleBattleLinkReady(BattleLinkReadyPacket packet)
        {
            DiagnosticLog.Info($"[CLIENT BATTLELINK] Received BattleLinkReady: id={packet.BattleId} notified={_readyNotified}");
            // Shares the guard with the file poll, so whichever of the packet or the Ready marker
            // comes first launches the process and the other is ignored.
            if (_readyNotified) return;
            _readyNotified = true;
            DiagnosticLog.Info($"[CLIENT BATTLELINK] Launching MP window for {packet.BattleId}");
            LaunchMultiplayer();
        }

        /// <summary>
        /// Host sent an explicit MissionEnded packet.
        /// Signals this client's MP instance to return to lobby menu.
        /// </summary>
        public void HandleBattleLinkMissionEnded(BattleLinkMissionEndedPacket packet)
        {
            DiagnosticLog.Info("[CLIENT BATTLELINK] Recv BattleLinkMissionEnded battleId=" + packet.BattleId);
            // Writes this machine's idle signal; it does nothing for a blank id.
            SignalMpEnterIdle(packet.BattleId);
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        /// <summary>
        /// Writes the BattleLink enter-idle signal file. The MP instance watches
        /// for this file and returns to the lobby menu. Path:
        /// GetTempPath()/BattleLinkMP{Host,Client}/BattleLinkEnterIdle_{id}.txt.
        /// </summary>
        private static void SignalMpEnterIdle(string battleId)
        {
            // A blank id would only produce a file name with no battle id, so nothing is written.
            if (string.IsNullOrWhiteSpace(battleId)) return;
            try
            {
                // The folder depends on the role, so host and client each signal only their own
                // multiplayer process, which reads the same folder through /Config.
                var mpDir = Path.Combine(Path.GetTempPath(),
                    CoopSession.IsHost ? "BattleLinkMPHost" : "BattleLinkMPClient");
                Directory.CreateDirectory(mpDir);
                // Trailing separators are removed so the comparison below matches
                // GetDirectoryName, which returns the folder without one.
                var mpDirFull = Path.GetFullPath(mpDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var path = Path.GetFullPath(Path.Combine(mpDirFull, "BattleLinkEnterIdle_" + battleId + ".txt"));
                // If battleId holds path separators or "..", the resolved file lands outside
                // mpDirFull and the write is skipped.
                if (!string.Equals(Path.GetDirectoryName(path), mpDirFull, StringComparison.OrdinalIgnoreCase))
                {
                    DiagnosticLog.Info("[BATTLELINK] SignalMpEnterIdle skipped: battleId=" + battleId +
                        " does not name a file in " + mpDirFull);
                    return;
                }
                // An empty file is enough; only its presence is used as the signal.
                File.WriteAllText(path, "");
                DiagnosticLog.Info("[BATTLELINK] Signaled own MP to enter idle (" + path + ")");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[BATTLELINK] SignalMpEnterIdle failed battleId=" + battleId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the auto-connect files for this battle and then restores the tracked multiplayer
        /// window or starts a new game process in multiplayer mode.
        /// </summary>
        private void LaunchMultiplayer()
        {
            try
            {
                BattleLinkConfig.Load();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[BATTLELINK] BattleLinkConfig.Load failed: " + ex.Message);
            }

            // An address of "" is kept as is; only null falls back. A port of zero or less, or a
            // blank name, falls back to config.
            var address = _pendingServerAddress ?? BattleLinkConfig.ServerAddress;
            var port = _pendingServerPort > 0 ? _pendingServerPort : BattleLinkConfig.ServerPort;
            var name = string.IsNullOrWhiteSpace(_pendingServerName) ? BattleLinkConfig.ServerName : _pendingServerName;

            DiagnosticLog.Info($"[BATTLELINK] LaunchMultiplayer called serverPort={port} name={name} writing autoconnect file");

            try
            {
                // Without a resolvable path of the running game executable no process can be
                // started, so the player is told to join by hand.
                var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (string.IsNullOrEmpty(exePath))
                {
                    ShowManualJoinMessage();
                    return;
                }

                var mpDir = Path.Combine(Path.GetTempPath(),
                    CoopSession.IsHost ? "BattleLinkMPHost" : "BattleLinkMPClient");
                Directory.CreateDirectory(mpDir);

                // Clear any stale EnterIdle signals from prior battle
                try
                {
                    // Done before writing the new files and before either restoring or launching,
                    // and each failed delete is skipped so one locked file does not stop the
                    // launch.
                    foreach (var stale in Directory.GetFiles(mpDir, "BattleLinkEnterIdle_*.txt"))
                        try { File.Delete(stale); } catch { }
                }
                catch { }

                // "Guest" rather than "Client" is written for the client, matching the SlotId used
                // for the guest runtime character.
                var slotId = CoopSession.IsHost ? "Host" : "Guest";
                var autoConnectPath = Path.Combine(mpDir, "BattleLinkAutoConnect.txt");
                var battleId = CoopSession.BattleLinkBattleId ?? "";

                // Built by hand with EscapeJson on each string; port is written unquoted as a
                // number, e.g.
                // {"address":"srv","port":7210,"battleId":"3f2a9c1e","slotId":"Host","serverName":"BattleLinkServer"}.
                var json = "{\"address\":\"" + EscapeJson(address) + "\"," +
                           $"\"port\":{port}," +
                           "\"battleId\":\"" + EscapeJson(battleId) + "\"," +
                           "\"slotId\":\"" + EscapeJson(slotId) + "\"," +
                           "\"serverName\":\"" + EscapeJson(name) + "\"}";
                File.WriteAllText(autoConnectPath, json);

                // Write the local custom server override file.
                var overridePath = Path.Combine(Path.GetTempPath(), "bt-local-custom-server-override.json");
                var overrideJson = "{\"address\":\"" + EscapeJson(address) + "\"," +
                                   $"\"port\":{port}" +
                                   "}";
                File.WriteAllText(overridePath, overrideJson);
                DiagnosticLog.Info($"[BATTLELINK] Localhost override armed port={port}");

                // Reuse existing MP window if still alive
                if (BattleLinkCommonSvMp.MpWindowHelper.IsAliveWithWindow(_trackedMpProcess))
                {
                    DiagnosticLog.Info($"[BATTLELINK] Reusing existing MP process PID={_trackedMpProcess.Id} — restoring window");
                    BattleLinkCommonSvMp.MpWindowHelper.RestoreAndFocus(
                        _trackedMpProcess.MainWindowHandle);
                    // Failure to change priority is ignored because the window is already
                    // restored.
                    try { _trackedMpProcess.PriorityClass = ProcessPriorityClass.Normal; } catch { }
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BattleLink] Restoring MP window — it will reconnect to the new battle",
                        new Color(0.4f, 1f, 0.4f, 1f)));
                    return;
                }

                DiagnosticLog.Info("[BATTLELINK] No reusable MP process — launching fresh");

                // Log directory for the MP instance; BT_LOG_DIR overrides the default.
                string mpLogDir = Environment.GetEnvironmentVariable("BT_LOG_DIR")
                    ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BannerlordTogether", "logs");
                Directory.CreateDirectory(mpLogDir);

                // The module list is passed between _MODULES_ markers, and /Config points the new
                // process at the same role folder that holds the auto-connect and idle files.
                var args = "/multiplayer _MODULES_*Native*SandBoxCore*SandBoxCoreMP*Multiplayer*BattleLinkMPClient*_MODULES_ " +
                           "/Config \"" + mpDir + "\" " +
                           "/LogOutputPath \"" + mpLogDir + "\"";
                // EnvironmentVariables are only passed to the child when UseShellExecute is false;
                // BT_AUTOCONNECT_PATH gives the new process the file written above.
                var psi = new ProcessStartInfo(exePath, args)
                {
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = false,
                    EnvironmentVariables =
                    {
                        ["BT_AUTOCONNECT_PATH"] = autoConnectPath
                    }
                };
                var proc = Process.Start(psi);
                // Tracked even if null, in which case the next launch finds no reusable process
                // and starts fresh.
                _trackedMpProcess = proc;

                // Job Object: tie the MP child process to this process's lifetime.
                try
                {
                    // The previous job object is disposed before a new one is made, so at most one
                    // is held at a time; if assignment throws, the field stays null.
                    _trackedMpJobObject?.Dispose();
                    _trackedMpJobObject = null;
                    if (proc != null)
                    {
                        var job = new BattleLinkCommonSvMp.WindowsJobObject();
                        job.Assign(proc);
                        _trackedMpJobObject = job;
                        DiagnosticLog.Info($"[BATTLELINK] Job Object assigned to MP PID={proc.Id}");
                    }
                }
                catch (Exception jobEx)
                {
                    DiagnosticLog.Info("[BATTLELINK] Job Object assignment failed: " + jobEx.Message);
                }

                InformationManager.DisplayMessage(new InformationMessage(
                    "[BattleLink] Multiplayer window launching — it will auto-connect to the battle server",
                    new Color(0.4f, 1f, 0.4f, 1f)));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[BattleLink] LaunchMultiplayer failed: " + ex.Message);
                ShowManualJoinMessage();
            }
        }

        private static void ShowManualJoinMessage()
        {
            InformationManager.DisplayMessage(new InformationMessage(
                "[BattleLink] Open Bannerlord multiplayer manually and use the configured BattleLink server.",
                Color.White));
        }

        /// <summary>
        /// Resolves the battle scene from the map patch under the event's position; an empty result
        /// or an exception falls back to the fixed default scene.
        /// </summary>
        private static string TryGetBattleSceneName(MapEvent mapEvent)
        {
            try
            {
                // Get position and map patch — same resolution SP battle uses
                var pos = mapEvent.Position;
                var mapPatch = Campaign.Current.MapSceneWrapper.GetMapPatchAtPosition(ref pos);

                // Resolve battle background scene from map patch data (SceneModel)
                var sceneModel = Campaign.Current.Models.SceneModel;
                var scene = sceneModel.GetBattleSceneForMapPatch(mapPatch, false);

                if (!string.IsNullOrEmpty(scene))
                {
                    DiagnosticLog.Info($"[HOST BATTLELINK] Scene: {scene} (patchIdx={mapPatch.sceneIndex} terrain={mapEvent.EventTerrainType})");
                    return scene;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info($"[HOST BATTLELINK] TryGetBattleSceneName failed: {ex.Message}");
            }

            DiagnosticLog.Info("[HOST BATTLELINK] Using default scene: battle_terrain_007");
            return "battle_terrain_007";
        }

        /// <summary>
        /// Returns the first mobile party whose id is in CoopSession.GhostPartyIds, in
        /// MobileParty.All order, or null when none exists.
        /// </summary>
        private static MobileParty FindGhostParty()
        {
            foreach (var mp in MobileParty.All)
            {
                if (CoopSession.GhostPartyIds.Contains(mp.StringId))
                    return mp;
            }
            return null;
        }

        /// <summary>
        /// Yields at most two entries, host first and guest second; either is left out when
        /// AddRuntimeCharacter finds no hero or no party for it.
        /// </summary>
        private static List<BattleLinkRuntimeCharacterExport> BuildRuntimeCharacters(MobileParty ghostParty)
        {
            var list = new List<BattleLinkRuntimeCharacterExport>();

            AddRuntimeCharacter(list, Hero.MainHero, MobileParty.MainParty, "Host", "bt_runtime_host");

            // The guest hero is the ghost party's leader, or else the first hero found in its
            // roster.
            var guestHero = ghostParty?.LeaderHero
                ?? ghostParty?.MemberRoster.GetTroopRoster().Select(r => r.Character?.HeroObject).FirstOrDefault(h => h != null);
            AddRuntimeCharacter(list, guestHero, ghostParty, "Guest", "bt_runtime_guest");

            return list;
        }

        /// <summary>
        /// Adds one player-controlled character with the host-side values the battle server needs
        /// to rebuild it, or logs and adds nothing when the hero, its CharacterObject or the party
        /// is missing.
        /// </summary>
        private static void AddRuntimeCharacter(List<BattleLinkRuntimeCharacterExport> runtimeCharacters,
            Hero hero, MobileParty party, string slotId, string runtimeId)
        {
            if (hero?.CharacterObject == null || party == null)
            {
                DiagnosticLog.Info("[HOST BATTLELINK] Runtime character skipped for slot=" + slotId + ": hero=" + (hero?.StringId ?? "null") + " party=" + (party?.StringId ?? "null"));
                return;
            }

            // Use the hero's battle equipment code; fall back to the
            // CharacterObject template when it has none.
            var equipCode = hero.BattleEquipment?.CalculateEquipmentCode()
                         ?? hero.CharacterObject.FirstBattleEquipment?.CalculateEquipmentCode()
                         ?? "";

            // Compute real max hitpoints on the host.
            // Falls back to 100 if the computation fails.
            int realMaxHp = 100;
            try
            {
                // MathF.Round gives an int, so the model's value, e.g. 123.6, is exported as 124;
                // on failure realMaxHp keeps 100.
                realMaxHp = MathF.Round(
                    Campaign.Current.Models.CharacterStatsModel
                        .MaxHitpoints(hero.CharacterObject, false).ResultNumber);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Info("[HOST BATTLELINK] MaxHitpoints computation failed for " + hero.StringId + ": " + ex.Message);
            }

            runtimeCharacters.Add(new BattleLinkRuntimeCharacterExport
            {
                RuntimeId = runtimeId,
                SlotId = slotId,
                BaseCharacterId = hero.CharacterObject.StringId,
                HeroId = hero.StringId,
                PartyId = party.StringId,
                Name = hero.Name?.ToString() ?? hero.CharacterObject.Name?.ToString() ?? hero.StringId,
                CultureId = hero.Culture?.StringId ?? hero.CharacterObject.Culture?.StringId ?? "",
                IsFemale = hero.IsFemale,
                DefaultFormationGroup = (int)hero.CharacterObject.DefaultFormationClass,
                MaxHitPoints = realMaxHp,
                BodyPropertiesXml = hero.BodyProperties.ToString(),
                BattleEquipmentCode = equipCode
            });
        }

        /// <summary>
        /// Makes one human slot per runtime character, in the same order, copying the ids that link
        /// the slot to its character, hero and party.
        /// </summary>
        private static List<BattleLinkHumanSlotExport> BuildHumanSlots(
            List<BattleLinkRuntimeCharacterExport> runtimeCharacters)
        {
            return runtimeCharacters.Select(c => new BattleLinkHumanSlotExport
            {
                SlotId = c.SlotId,
                RuntimeCharacterId = c.RuntimeId,
                HeroId = c.HeroId,
                PartyId = c.PartyId,
                BaseCharacterId = c.BaseCharacterId
            }).ToList();
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: a"b becomes a\"b. Null or empty gives "".
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
