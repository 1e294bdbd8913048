/*
 * Coordinates a two-player co-op attack on a bandit hideout between a host and a client. Every
 * campaign tick each peer records which hideout it is at and sends presence packets, so both sides
 * know when they are at the same one. While they are, the client is held on a waiting menu and the
 * host gets enabled "together" options. Choosing one makes the host broadcast a start-selection
 * packet and open its own troop picker. Both sides then report ready, and the host merges the two
 * picks and starts the battle through BattleSyncBehavior. Presence loss, an empty merge or a
 * failed start resets the shared readiness state.
 */
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using Helpers;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Adds two co-op options to the vanilla hideout menus (hideout_place and hideout_after_wait):
    /// "Assault together" (melee) and "Sneak in together" (ambush). When both players are at the
    /// hideout, the host opens troop selection on both peers, merges the two selections and
    /// starts the hideout battle.
    /// </summary>
    public class HideoutCoopMenuBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set in RegisterEvents. The static menu condition delegates read presence through it
        /// because they have no behavior instance of their own; while it is null, they keep the
        /// co-op options disabled.
        /// </summary>
        public static HideoutCoopMenuBehavior Instance { get; private set; }

        // True between the moment the client pressed "Leave" on the waiting menu and the next
        // local presence change. While set, PollClientMergedMenuSwitch does not switch menus.
        private static bool _clientLeaveRequested;

        // Per-peer presence: most-recent local hideout settlement StringId.
        // Updated from OnTick. When CurrentSettlement.Hideout == null, this resets to empty.
        private string _localPresenceSettlementId = string.Empty;

        // Most-recent remote hideout presence. Updated by HandleRemotePresence below.
        private string _remotePresenceSettlementId = string.Empty;

        // True if RegisterMenuOptions already ran this session.
        private bool _menuOptionsRegistered;

        // State of the in-flight readiness handshake.
        private string _activeFlowSettlementId = string.Empty;
        /// <summary>
        /// The flow fields describe the handshake currently in progress. _activeFlowSettlementId
        /// being empty is what marks "no flow", and ResetReadyState clears only that field, so this
        /// flag and _activeFlowMaxCount can keep stale values that are ignored until the next flow
        /// overwrites them.
        /// </summary>
        private bool _activeFlowIsAmbush;
        /// <summary>
        /// Only HostBeginTroopSelection sets this. On the host it caps how many client troops
        /// CheckAndStartIfBothReady accepts; the client never assigns it.
        /// </summary>
        private int _activeFlowMaxCount;
        /// <summary>
        /// The two ready bits can arrive in either order. Each arrival calls
        /// CheckAndStartIfBothReady, and the merge only proceeds once both are true.
        /// </summary>
        private bool _hostReady;
        private bool _clientReady;
        /// <summary>
        /// The host's own pick, taken from LocalReady after NormalizeReadyRoster. It is added to
        /// the merged roster whole.
        /// </summary>
        private TroopRoster _hostChosenRoster;
        /// <summary>
        /// The client's selection as it arrived over the network, as parallel id and count arrays.
        /// It is a value reset to default between flows, so the merge code null-checks its arrays.
        /// </summary>
        private HideoutCoopReadyPacket _clientReadyPacket;

        // Merged roster for the co-op hideout battle. Set by CheckAndStartIfBothReady just
        // before the battle starts, cleared on flow reset.
        public static TroopRoster PendingMergedHideoutTroops { get; set; }

        // Client-side: what the local player picked in the troop-selection dialog.
        // Cleared on flow reset.
        public static Dictionary<CharacterObject, int> ClientOwnHideoutPick { get; set; }
        /// <summary>
        /// Set from the same FromRoster call as ClientOwnHideoutPick, so the two always describe
        /// the same selection.
        /// </summary>
        public static bool ClientOwnHideoutPickIncludesPlayer { get; set; }

        /// <summary>
        /// Read-only views of the presence state, for code outside this class.
        /// </summary>
        public string LocalPresenceSettlementId => _localPresenceSettlementId;
        public string RemotePresenceSettlementId => _remotePresenceSettlementId;

        /// <summary>
        /// Called by the campaign when behaviors are set up. It publishes Instance before any tick
        /// or menu callback can need it.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
            // Menus must be registered on both a loaded game and a new game. Whichever of these
            // two hooks fires first registers them, and the shared flag makes the other return
            // early.
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, OnGameLoadedRegisterMenu);
            CampaignEvents.OnNewGameCreatedEvent.AddNonSerializedListener(this, OnNewGameCreatedRegisterMenu);
        }

        private void OnGameLoadedRegisterMenu(CampaignGameStarter starter)
        {
            // Keeps the four "together" options and the waiting menu from being added a second
            // time for this behavior instance.
            if (_menuOptionsRegistered) return;
            RegisterMenuOptions(starter);
            _menuOptionsRegistered = true;
        }

        private void OnNewGameCreatedRegisterMenu(CampaignGameStarter starter)
        {
            if (_menuOptionsRegistered) return;
            RegisterMenuOptions(starter);
            _menuOptionsRegistered = true;
        }

        public override void SyncData(IDataStore dataStore)
        {
            // State rehydrates from live presence packets and readiness packets; nothing to save.
        }

        /// <summary>
        /// Runs every campaign tick. It first records presence, so that the client menu poll below
        /// sees an up-to-date local presence.
        /// </summary>
        private void OnTick(float dt)
        {
            // If this peer is not currently at a hideout, its presence reports empty.
            var currentHideoutId = string.Empty;
            try
            {
                var settlement = Settlement.CurrentSettlement;
                // Only a settlement that has a Hideout counts. Standing in a town or village
                // reports empty, exactly like being on the map.
                if (settlement?.Hideout != null) currentHideoutId = settlement.StringId;
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] OnTick presence poll threw: " + ex.GetBaseException().Message);
                // On an exception the whole tick is skipped, so neither presence nor the client
                // menu changes until a later tick succeeds.
                return;
            }

            UpdateLocalPresence(currentHideoutId);
            PollClientMergedMenuSwitch();
        }

        // Client only: while both peers are at the same hideout, move the client from the vanilla
        // hideout menus onto the waiting menu; once that ends, move it back to hideout_place.
        private void PollClientMergedMenuSwitch()
        {
            // The host never calls SwitchToMenu here. Only the client is moved between the vanilla
            // and waiting menus.
            if (!CoopSession.IsClient) return;
            var campaign = Campaign.Current;
            if (campaign == null) return;
            var ctx = campaign.CurrentMenuContext;
            if (ctx == null) return;
            var curMenu = ctx.GameMenu?.StringId ?? string.Empty;
            if (string.IsNullOrEmpty(curMenu)) return;
            // This check comes after the menu checks. Once the client chose Leave, it stays off
            // the waiting menu until UpdateLocalPresence sees the presence change that the leave
            // causes.
            if (_clientLeaveRequested) return;

            var settlement = Settlement.CurrentSettlement;
            // Merged means both presences equal this settlement's StringId. A remote presence left
            // over from a different hideout does not count.
            var mergedNow = settlement?.Hideout != null && BothPresentAt(settlement);
            if (mergedNow)
            {
                // Only the two vanilla hideout menus are swapped out. Any other menu, such as an
                // open troop selection, is left alone while merged.
                if (curMenu == "hideout_place" || curMenu == "hideout_after_wait")
                {
                    try
                    {
                        GameMenu.SwitchToMenu("coop_hideout_waiting");
                        DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] client switched to coop_hideout_waiting (was " + curMenu + ") settlement=" + settlement.StringId);
                    }
                    catch (System.Exception ex)
                    {
                        DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] SwitchToMenu(coop_hideout_waiting) threw: " + ex.GetBaseException().Message);
                    }
                }
                return;
            }

            // Not merged: the client is returned to hideout_place only if it is still on the
            // waiting menu, for example after the host left and its "left" presence packet
            // arrived.
            if (curMenu != "coop_hideout_waiting") return;
            try
            {
                GameMenu.SwitchToMenu("hideout_place");
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] client switched back to hideout_place (merge ended) settlement="
                    + (settlement?.StringId ?? "(none)"));
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] SwitchToMenu(hideout_place) threw: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Called from OnTick with the current hideout id, or empty. It only does work on a change,
        /// and then clears the leave flag, may abort the host's flow, and sends presence packets.
        /// </summary>
        private void UpdateLocalPresence(string newSettlementId)
        {
            // No-op if unchanged - avoid spamming presence packets every tick.
            if (string.Equals(_localPresenceSettlementId, newSettlementId, System.StringComparison.Ordinal))
                return;

            var previous = _localPresenceSettlementId;
            _localPresenceSettlementId = newSettlementId ?? string.Empty;
            // Any presence change clears the client's leave request.
            _clientLeaveRequested = false;

            // Host-side abort: if the active flow's hideout is no longer the host's
            // CurrentSettlement, the readiness state would otherwise be stranded.
            // Only fire when the host was the one who left - if the client left, the
            // remote-presence path handles the abort instead.
            if (CoopSession.IsHost
                && !string.IsNullOrEmpty(_activeFlowSettlementId)
                && !string.Equals(_localPresenceSettlementId, _activeFlowSettlementId, System.StringComparison.Ordinal)
                && string.Equals(previous, _activeFlowSettlementId, System.StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] aborting active flow settlement=" + _activeFlowSettlementId
                    + " reason=local host left the hideout"
                    + $" (hostReady={_hostReady} clientReady={_clientReady})");
                ResetReadyState(clearPendingRoster: true);
            }

            // The previous hideout's "left" packet is sent before the new hideout's "present"
            // packet. The receiver only clears its remote value when a "left" id matches, so a
            // stale "left" cannot erase a newer presence.
            if (!string.IsNullOrEmpty(previous))
            {
                BroadcastPresence(previous, present: false);
            }
            if (!string.IsNullOrEmpty(_localPresenceSettlementId))
            {
                BroadcastPresence(_localPresenceSettlementId, present: true);
            }
            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] local presence updated previous='" + previous
                + "' current='" + _localPresenceSettlementId + "' remote='" + _remotePresenceSettlementId + "'");

            try
            {
                // On-screen debug line. Entering a hideout reports whether both peers are now at
                // the same one by looking the settlement up again through Settlement.Find.
                InformationManager.DisplayMessage(new InformationMessage(
                    string.IsNullOrEmpty(_localPresenceSettlementId)
                        ? "[BT] Left hideout menu (was at '" + previous + "'). remote='" + _remotePresenceSettlementId + "'"
                        : "[BT] At hideout '" + _localPresenceSettlementId + "'. remote='" + _remotePresenceSettlementId + "' both=" + (BothPresentAt(Settlement.Find(_localPresenceSettlementId)) ? "YES" : "no"),
                    new TaleWorlds.Library.Color(0.6f, 0.9f, 1f, 1f)));
            }
            catch { }
        }

        /// <summary>
        /// The host sends reliably to its connected peers, and the client sends to the host. A peer
        /// that is neither sends nothing, and send failures are only logged.
        /// </summary>
        private static void BroadcastPresence(string settlementId, bool present)
        {
            var packet = new HideoutCoopMenuPresencePacket
            {
                SettlementStringId = settlementId,
                Present = present,
            };
            var data = PacketSerializer.SerializeHideoutCoopMenuPresence(packet);
            try
            {
                if (CoopSession.IsHost) CoopSession.Server?.BroadcastRawReliable(data);
                else if (CoopSession.IsClient) CoopSession.Client?.SendRaw(data);
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] BroadcastPresence threw: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Receives a presence packet from the other peer. A "present" packet always replaces the
        /// remote value, and a "left" packet clears it only if the id matches what is stored.
        /// </summary>
        public void HandleRemotePresence(HideoutCoopMenuPresencePacket packet)
        {
            // A null id becomes empty, so a "left" packet with a null id clears the remote value
            // only when it is already empty.
            var settlementId = packet.SettlementStringId ?? string.Empty;
            var previousRemote = _remotePresenceSettlementId;
            if (packet.Present)
            {
                // Last-wins: we always track the most recent remote packet.
                _remotePresenceSettlementId = settlementId;
            }
            else if (string.Equals(_remotePresenceSettlementId, settlementId, System.StringComparison.Ordinal))
            {
                _remotePresenceSettlementId = string.Empty;
            }

            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] remote presence updated remote='" + _remotePresenceSettlementId
                + "' local='" + _localPresenceSettlementId + "'");

            // Host-side abort: if the active flow's hideout is the one the remote peer just
            // left (and that was previously their presence), the flow can no longer complete.
            // Display a clear message and reset.
            if (CoopSession.IsHost
                && !string.IsNullOrEmpty(_activeFlowSettlementId)
                && !string.Equals(_remotePresenceSettlementId, _activeFlowSettlementId, System.StringComparison.Ordinal)
                && string.Equals(previousRemote, _activeFlowSettlementId, System.StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] aborting active flow settlement=" + _activeFlowSettlementId
                    + " reason=remote peer left the hideout"
                    + $" (hostReady={_hostReady} clientReady={_clientReady})");
                try
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[Coop Hideout] Co-op partner left the hideout. Aborting troop selection.",
                        new TaleWorlds.Library.Color(1f, 0.7f, 0.3f, 1f)));
                }
                catch { }
                ResetReadyState(clearPendingRoster: true);
            }

            try
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    packet.Present
                        ? "[BT] Co-op partner is at hideout '" + settlementId + "'. local='" + _localPresenceSettlementId + "'"
                        : "[BT] Co-op partner left hideout '" + settlementId + "'.",
                    new TaleWorlds.Library.Color(0.6f, 1f, 0.6f, 1f)));
            }
            catch { }

            // Refresh the local menu if we're on a hideout menu so the option-disabled state
            // re-evaluates.
            try
            {
                var ctx = Campaign.Current?.CurrentMenuContext;
                var curMenu = ctx?.GameMenu?.StringId ?? string.Empty;
                // The option conditions are evaluated again only when options are refreshed.
                // Refreshing here lets the host's "together" options enable or disable as soon as
                // the partner arrives or leaves.
                if (curMenu == "hideout_place" || curMenu == "hideout_after_wait")
                {
                    if (Settlement.CurrentSettlement?.Hideout != null)
                    {
                        Campaign.Current?.GameMenuManager?.RefreshMenuOptions(ctx);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] RefreshMenuOptions threw: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// True only when the local and remote presences are both non-empty and both equal this
        /// settlement's StringId, using ordinal comparison. A null settlement gives false.
        /// </summary>
        public bool BothPresentAt(Settlement settlement)
        {
            if (settlement == null) return false;
            if (string.IsNullOrEmpty(_localPresenceSettlementId)) return false;
            if (string.IsNullOrEmpty(_remotePresenceSettlementId)) return false;
            if (!string.Equals(_localPresenceSettlementId, settlement.StringId, System.StringComparison.Ordinal)) return false;
            if (!string.Equals(_remotePresenceSettlementId, settlement.StringId, System.StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Adds the same two option ids to both vanilla hideout menus and builds the client's
        /// waiting menu with its Leave option. Each factory call makes a separate closure, with the
        /// ambush flag fixed at creation.
        /// </summary>
        public static void RegisterMenuOptions(CampaignGameStarter starter)
        {
            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] RegisterMenuOptions called - adding coop_assault + coop_sneak to hideout_place and hideout_after_wait");

            starter.AddGameMenuOption(
                "hideout_place",
                "coop_assault",
                "{=*}Assault together",
                CoopAssaultConditionFactory(isAmbush: false),
                CoopAssaultConsequenceFactory(isAmbush: false));
            starter.AddGameMenuOption(
                "hideout_place",
                "coop_sneak",
                "{=*}Sneak in together",
                CoopAssaultConditionFactory(isAmbush: true),
                CoopAssaultConsequenceFactory(isAmbush: true));
            starter.AddGameMenuOption(
                "hideout_after_wait",
                "coop_assault",
                "{=*}Assault together",
                CoopAssaultConditionFactory(isAmbush: false),
                CoopAssaultConsequenceFactory(isAmbush: false));
            starter.AddGameMenuOption(
                "hideout_after_wait",
                "coop_sneak",
                "{=*}Sneak in together",
                CoopAssaultConditionFactory(isAmbush: true),
                CoopAssaultConsequenceFactory(isAmbush: true));

            // The waiting menu has an empty init callback and offers only Leave.
            // PollClientMergedMenuSwitch is what moves the client onto it and off it.
            starter.AddGameMenu(
                "coop_hideout_waiting",
                "{=*}Your host is preparing the attack. Waiting for them to launch...",
                _ => { },
                GameMenu.MenuOverlayType.None,
                0);

            starter.AddGameMenuOption(
                "coop_hideout_waiting",
                "coop_waiting_leave",
                "{=3sRdGQou}Leave",
                args =>
                {
                    // Marks this option with the Leave type, and it is always available.
                    args.optionLeaveType = GameMenuOption.LeaveType.Leave;
                    return true;
                },
                args =>
                {
                    // The flag is set before leaving, so the next tick's poll does not immediately
                    // switch the client back onto the waiting menu while it still counts as
                    // merged.
                    _clientLeaveRequested = true;
                    PlayerEncounter.LeaveEncounter = true;
                    GameMenu.ExitToLast();
                },
                isLeave: true);

            try
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Hideout co-op menu options registered (Assault together / Sneak in together).",
                    new TaleWorlds.Library.Color(0.6f, 1f, 0.6f, 1f)));
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] registration display message failed: " + ex.GetBaseException().Message);
            }
        }

        // Conditions fire repeatedly while a menu is shown. Only the first fire of each option
        // is logged.
        private static readonly System.Collections.Generic.HashSet<string> _seenConditionFirstFire
            = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Builds the delegate the game runs each time it evaluates the option. Returning false
        /// hides the option, while returning true with IsEnabled false shows it greyed out with a
        /// tooltip.
        /// </summary>
        private static GameMenuOption.OnConditionDelegate CoopAssaultConditionFactory(bool isAmbush)
        {
            string optionStringId = isAmbush ? "coop_sneak" : "coop_assault";
            return args =>
            {
                if (_seenConditionFirstFire.Add(optionStringId))
                {
                    DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] condition first fire option='" + optionStringId
                        + "' settlement='" + (Settlement.CurrentSettlement?.StringId ?? "(none)")
                        + "' isHideout=" + (Settlement.CurrentSettlement?.IsHideout ?? false)
                        + " isHost=" + CoopSession.IsHost + " isClient=" + CoopSession.IsClient);
                }

                // The Continue leave type is set before any early return, so it applies whether
                // the option ends up shown, disabled or hidden.
                args.optionLeaveType = GameMenuOption.LeaveType.Continue;

                var hideout = Settlement.CurrentSettlement;
                if (hideout?.Hideout == null) return false;

                // Host-only: the client never sees these options.
                if (CoopSession.IsClient) return false;

                // Clients have already returned above, so this branch catches the case of no
                // session: the option is shown disabled with a tooltip rather than hidden.
                if (!(CoopSession.IsHost || CoopSession.IsClient))
                {
                    args.IsEnabled = false;
                    args.Tooltip = new TextObject("{=*}Requires an active BannerlordTogether co-op session.");
                    return true;
                }

                if (!TryValidateVanillaHideoutAttack(hideout, isAmbush, out var vanillaProblem, out var vanillaTooltip, out var shouldShow))
                {
                    // The vanilla gate tells apart problems that should hide the option (not
                    // hostile, no bandits, cooldown) from problems that should show it disabled
                    // with the vanilla tooltip (wounded, too few troops, wrong time of day).
                    if (!shouldShow) return false;
                    args.IsEnabled = false;
                    args.Tooltip = vanillaTooltip;
                    DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] option='" + optionStringId + "' disabled by vanilla gate: " + vanillaProblem);
                    return true;
                }

                // Both peers must be at the hideout before either can launch.
                if (Instance != null && Instance.BothPresentAt(hideout))
                {
                    args.IsEnabled = true;
                    return true;
                }
                else
                {
                    args.IsEnabled = false;
                    args.Tooltip = new TextObject("{=*}Waiting for your co-op partner to join you at this hideout...");
                    return true;
                }
            };
        }

        /// <summary>
        /// Runs when the option is chosen. It validates again, because conditions can go stale
        /// between refresh and click. The host then starts selection directly; a client sends a
        /// request to the host.
        /// </summary>
        private static GameMenuOption.OnConsequenceDelegate CoopAssaultConsequenceFactory(bool isAmbush)
        {
            return args =>
            {
                var hideout = Settlement.CurrentSettlement;
                if (hideout?.Hideout == null) return;

                if (!TryValidateVanillaHideoutAttack(hideout, isAmbush, out var vanillaProblem, out var vanillaTooltip, out var shouldShow))
                {
                    DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] consequence refused by vanilla gate settlement=" + hideout.StringId + " isAmbush=" + isAmbush + ": " + vanillaProblem);
                    InformationManager.DisplayMessage(new InformationMessage("[Coop Hideout] Cannot start: " + vanillaProblem, new TaleWorlds.Library.Color(1f, 0.4f, 0.4f, 1f)));
                    return;
                }

                if (CoopSession.IsHost)
                {
                    var density = Campaign.Current?.Models?.BanditDensityModel;
                    // The bandit density model gives the vanilla budget. The fallbacks of 15 and 1
                    // apply only if the model chain is null.
                    var vanillaMax = density?.GetMaximumTroopCountForHideoutMission(MobileParty.MainParty, !isAmbush) ?? 15;
                    var vanillaMin = density?.GetMinimumTroopCountForHideoutMission(MobileParty.MainParty, !isAmbush) ?? 1;
                    // Each peer gets half of the vanilla budget, rounded up and at least 1.
                    // Example: max 15 gives (15+1)/2 = 8, min 1 gives 1, and a min of 0 gives
                    // max(1, 0) = 1. HandleAssaultRequest computes the same split.
                    var maxCount = System.Math.Max(1, (vanillaMax + 1) / 2);
                    var minCount = System.Math.Max(1, (vanillaMin + 1) / 2);
                    Instance?.HostBeginTroopSelection(hideout.StringId, isAmbush, maxCount, minCount);
                }
                else if (CoopSession.IsClient)
                {
                    SendAssaultRequest(hideout.StringId, isAmbush);
                }
            };
        }

        /// <summary>
        /// Client to host: asks the host to begin the selection flow for this hideout and mode.
        /// Failures are only logged, and the on-screen message appears only after SendRaw returns
        /// without throwing.
        /// </summary>
        private static void SendAssaultRequest(string settlementId, bool isAmbush)
        {
            var packet = new HideoutCoopAssaultRequestPacket
            {
                SettlementStringId = settlementId,
                IsAmbush = isAmbush,
            };
            try
            {
                CoopSession.Client?.SendRaw(PacketSerializer.SerializeHideoutCoopAssaultRequest(packet));
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] client sent assault request settlement=" + settlementId + " isAmbush=" + isAmbush);
                InformationManager.DisplayMessage(new InformationMessage(
                    "{=*}Co-op hideout request sent. Waiting for host to start the battle...".ToString(),
                    new TaleWorlds.Library.Color(0.6f, 0.9f, 0.6f, 1f)));
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] SendAssaultRequest threw: " + ex.GetBaseException().Message);
            }
        }

        // ======================================================================
        // ASSAULT REQUEST HANDLER (FROM PACKETROUTER)
        //
        // Host receives the client's "I clicked Assault/Sneak together" packet. Validates
        // the settlement against the vanilla hideout attack rules, then begins troop selection.
        // ======================================================================

        public void HandleAssaultRequest(HideoutCoopAssaultRequestPacket packet)
        {
            if (!CoopSession.IsHost) return;
            if (string.IsNullOrEmpty(packet.SettlementStringId)) return;
            // Without BattleSyncBehavior, the battle could not be started at the end of the
            // handshake, so the request is dropped before any selection opens.
            if (BattleSyncBehavior.Instance == null) return;

            var hideout = Settlement.Find(packet.SettlementStringId);
            // Preset because of short-circuiting. If the lookup gives no hideout,
            // TryValidateVanillaHideoutAttack is never called, and this text is what gets logged.
            string problem = "not a hideout";
            if (hideout?.Hideout == null
                || !TryValidateVanillaHideoutAttack(hideout, packet.IsAmbush, out problem, out _, out _))
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] assault request refused settlement=" + packet.SettlementStringId +
                    " isAmbush=" + packet.IsAmbush + " detail=" + problem);
                return;
            }

            // Compute the per-side troop counts from the vanilla bandit-density model.
            // Each peer may select half of the vanilla budget.
            var density = Campaign.Current?.Models?.BanditDensityModel;
            // The budget comes from the host's own main party, not the client's, because that is
            // the only party the host can query.
            var vanillaMaxCount = density?.GetMaximumTroopCountForHideoutMission(
                MobileParty.MainParty,
                !packet.IsAmbush) ?? 15;
            var vanillaMinCount = density?.GetMinimumTroopCountForHideoutMission(
                MobileParty.MainParty,
                !packet.IsAmbush) ?? 1;

            var hostMaxCount = System.Math.Max(1, (vanillaMaxCount + 1) / 2);
            var hostMinCount = System.Math.Max(1, (vanillaMinCount + 1) / 2);

            HostBeginTroopSelection(packet.SettlementStringId, packet.IsAmbush, hostMaxCount, hostMinCount);
        }

        // ======================================================================
        // TROOP SELECTION FLOW (HOST-INITIATED)
        //
        // The host tells the client to open its troop selection, then opens its own. Each
        // side reports ready with its selection; once both are ready the host merges the
        // selections and starts the battle.
        // ======================================================================

        public void HostBeginTroopSelection(string settlementId, bool isAmbush, int maxCount, int minCount)
        {
            if (!CoopSession.IsHost) return;
            var hideout = Settlement.Find(settlementId);
            string problem = "not a hideout";
            if (hideout?.Hideout == null
                || !TryValidateVanillaHideoutAttack(hideout, isAmbush, out problem, out _, out _))
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] HostBeginTroopSelection refused settlement=" + settlementId +
                    " isAmbush=" + isAmbush + " detail=" + problem);
                return;
            }

            // Example: a client sends Assault twice after the host already confirmed. The second
            // request matches the settlement, mode and _hostReady, so it returns here instead of
            // wiping the host's pick. A different mode or hideout restarts the flow.
            if (!string.IsNullOrEmpty(_activeFlowSettlementId)
                && string.Equals(_activeFlowSettlementId, settlementId, System.StringComparison.Ordinal)
                && _activeFlowIsAmbush == isAmbush
                && _hostReady)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] HostBeginTroopSelection ignored: host already ready, waiting on client "
                    + $"settlement={settlementId} isAmbush={isAmbush} clientReady={_clientReady}");
                return;
            }

            // Starting a new flow discards any earlier ready state from either side, including a
            // client ready packet already received.
            _activeFlowSettlementId = settlementId;
            _activeFlowIsAmbush = isAmbush;
            _activeFlowMaxCount = maxCount;
            _hostReady = false;
            _clientReady = false;
            _hostChosenRoster = null;
            _clientReadyPacket = default;

            try
            {
                var packet = new HideoutCoopStartTroopSelectionPacket
                {
                    SettlementStringId = settlementId,
                    IsAmbush = isAmbush,
                    MaxCount = maxCount,
                    MinCount = minCount,
                };
                // Broadcast comes before the local picker opens. If the broadcast throws, the
                // error is logged and the host's picker still opens.
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeHideoutCoopStartTroopSelection(packet));
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] host began troop selection settlement=" + settlementId +
                    " isAmbush=" + isAmbush + " max=" + maxCount + " min=" + minCount);
            }
            catch (System.Exception ex)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] HostBeginTroopSelection broadcast threw: " + ex.GetBaseException().Message);
            }

            OpenLocalTroopSelection(settlementId, isAmbush, maxCount, minCount);
        }

        /// <summary>
        /// Client side of the start packet. It records the flow's settlement and mode, then opens
        /// the picker with the host's limits.
        /// </summary>
        public void HandleStartTroopSelection(HideoutCoopStartTroopSelectionPacket packet)
        {
            if (!CoopSession.IsClient) return;
            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] client received StartTroopSelection " +
                "settlement=" + packet.SettlementStringId + " isAmbush=" + packet.IsAmbush +
                " max=" + packet.MaxCount + " min=" + packet.MinCount);

            // The client keeps only settlement and mode; the count limits reach it through the
            // picker call below.
            _activeFlowSettlementId = packet.SettlementStringId;
            _activeFlowIsAmbush = packet.IsAmbush;

            OpenLocalTroopSelection(packet.SettlementStringId, packet.IsAmbush, packet.MaxCount, packet.MinCount);
        }

        /// <summary>
        /// Opens the game's troop-selection screen on the main party. LocalReady runs on confirm.
        /// Without a menu context, or in test mode, LocalReady is called right away.
        /// </summary>
        private void OpenLocalTroopSelection(string settlementId, bool isAmbush, int maxCount, int minCount)
        {
            try
            {
                var ctx = Campaign.Current?.CurrentMenuContext;
                if (ctx == null)
                {
                    DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] OpenLocalTroopSelection: no active menu context, falling back to direct ready");
                    // With no menu context the dialog cannot open, so this peer reports ready with
                    // an empty roster. NormalizeReadyRoster may then add only the player.
                    LocalReady(settlementId, isAmbush, TroopRoster.CreateDummyTroopRoster());
                    return;
                }

                var initialSelected = TroopRoster.CreateDummyTroopRoster();
                // Pre-selects the strongest and prior troops of the main party, up to the max
                // count, as the dialog's starting choice.
                var strongest = MobilePartyHelper.GetStrongestAndPriorTroops(MobileParty.MainParty, maxCount, true);
                if (strongest != null) initialSelected.Add(strongest);

                if (CoopSession.IsTestMode)
                {
                    DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] test auto-accepted preselected troops " +
                        $"settlement={settlementId} isAmbush={isAmbush} max={maxCount} min={minCount} " +
                        $"selected={initialSelected.TotalManCount}");
                    LocalReady(settlementId, isAmbush, initialSelected);
                    return;
                }

                // The picker works on the main party's member roster, with maxCount and minCount
                // as its limits. The callback fixes settlementId and isAmbush for the flow that
                // opened it.
                ctx.OpenTroopSelection(
                    MobileParty.MainParty.MemberRoster,
                    initialSelected,
                    CanChangeStatusOfTroop,
                    selectedRoster => LocalReady(settlementId, isAmbush, selectedRoster),
                    maxCount,
                    minCount);

                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] opened local OpenTroopSelection " +
                    $"settlement={settlementId} isAmbush={isAmbush} max={maxCount} min={minCount}");
            }
            catch (System.Exception ex)
            {
                // If anything above throws, LocalReady is not called for this peer, so its ready
                // bit stays unset for this flow.
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] OpenLocalTroopSelection threw: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Decides which troops the player may toggle in the picker. The player character and
        /// troops marked not transferable in hideouts are locked in their starting state.
        /// </summary>
        private static bool CanChangeStatusOfTroop(CharacterObject character)
        {
            if (character == null) return false;
            if (character.IsPlayerCharacter) return false;
            return !character.IsNotTransferableInHideouts;
        }

        /// <summary>
        /// Mirrors the vanilla hideout attack rules and returns true only when all of them pass.
        /// The out values give a log text, a tooltip for disabled options, and whether the option
        /// should be shown at all.
        /// </summary>
        internal static bool TryValidateVanillaHideoutAttack(Settlement settlement, bool isAmbush, out string detail, out TextObject tooltip, out bool shouldShowOption)
        {
            detail = string.Empty;
            tooltip = TextObject.GetEmpty();
            shouldShowOption = true;

            if (settlement?.Hideout == null)
            {
                detail = "not a hideout";
                shouldShowOption = false;
                return false;
            }

            // The hideout counts as not hostile when its map faction equals the main party's
            // faction.
            if (settlement.MapFaction == PartyBase.MainParty.MapFaction)
            {
                detail = "hideout faction is not hostile";
                shouldShowOption = false;
                return false;
            }

            // At least one bandit party must be inside the settlement.
            if (!settlement.Parties.Any(party => party.IsBandit))
            {
                detail = "hideout has no bandit party";
                shouldShowOption = false;
                return false;
            }

            if (!settlement.Hideout.NextPossibleAttackTime.IsPast)
            {
                detail = "hideout attack cooldown is active";
                shouldShowOption = false;
                return false;
            }

            // From here on shouldShowOption stays true, so the option is shown disabled with a
            // vanilla tooltip rather than hidden.
            if (Hero.MainHero?.IsWounded ?? false)
            {
                detail = isAmbush ? "main hero is wounded; cannot sneak in" : "main hero is wounded; cannot assault";
                tooltip = new TextObject(isAmbush
                    ? "{=pM9GOxrV}You are wounded, you can't sneak in!"
                    : "{=*}You are wounded, you can't assault the hideout!");
                return false;
            }

            // The minimum count is compared against healthy troops only. Example: minimum 5 with 4
            // healthy fails with "need 5 healthy troops; have 4".
            var minTroops = Campaign.Current?.Models?.BanditDensityModel?.GetMinimumTroopCountForHideoutMission(MobileParty.MainParty, !isAmbush) ?? 1;
            var healthyTroops = MobileParty.MainParty?.MemberRoster?.TotalHealthyCount ?? 0;
            if (healthyTroops < minTroops)
            {
                detail = $"need {minTroops} healthy troops; have {healthyTroops}";
                tooltip = new TextObject("{=XasRXCod}You should have more than {AMOUNT} healthy troops in your party to attack!");
                tooltip.SetTextVariable("AMOUNT", minTroops);
                return false;
            }

            // Sneak-in is allowed only inside the hideout model's attack window, and assault only
            // outside it, so exactly one of the two modes passes at any hour.
            var isNight = IsItNighttimeNow();
            if (isAmbush && !isNight)
            {
                detail = "sneak-in requires nighttime";
                tooltip = new TextObject("{=*}Bandits are awake and too aware to be ambushed.");
                return false;
            }
            if (!isAmbush && isNight)
            {
                detail = "assault is blocked at night";
                tooltip = new TextObject("{=*}A frontal assault against the hideout is too dangerous.");
                return false;
            }

            detail = "ok";
            return true;
        }

        /// <summary>
        /// Compares the current hour with the hideout model's attack window. A start hour above the
        /// end hour means the window wraps midnight. Example: start 22, end 5 gives true at 23.5
        /// and at 3, and false at 12.
        /// </summary>
        private static bool IsItNighttimeNow()
        {
            int startHour = Campaign.Current.Models.HideoutModel.CanAttackHideoutStartTime;
            int endHour = Campaign.Current.Models.HideoutModel.CanAttackHideoutEndTime;
            float currentHour = CampaignTime.Now.CurrentHourInDay;
            return (startHour > endHour && (currentHour >= startHour || currentHour <= endHour))
                || (startHour < endHour && currentHour >= startHour && currentHour <= endHour);
        }

        /// <summary>
        /// Called when this peer confirms its selection. The host stores its roster and tries to
        /// start; the client stores its pick for later use and sends a ready packet to the host.
        /// </summary>
        private void LocalReady(string settlementId, bool isAmbush, TroopRoster chosen)
        {
            // Normalization adds the local player when not wounded and not already selected, and
            // turns a null pick into an empty roster.
            chosen = NormalizeReadyRoster(chosen, out var restoredPlayer);
            DiagnosticLog2.WriteLine("[HIDEOUT SELECTION BUDGET] ready role=" + (CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "PEER") +
                $" settlement={settlementId} isAmbush={isAmbush} includesPlayer={RosterIncludesLocalPlayer(chosen)}" +
                $" types={chosen?.GetTroopRoster()?.Count ?? 0} total={chosen?.TotalManCount ?? 0}" +
                $" normalizedPlayer={restoredPlayer}");

            if (CoopSession.IsHost)
            {
                _hostReady = true;
                _hostChosenRoster = chosen;
                // If the client's ready packet arrived first, this call completes the handshake;
                // otherwise it returns and waits for HandleReady.
                CheckAndStartIfBothReady();
            }
            else if (CoopSession.IsClient)
            {
                // FromRoster reports whether the player was selected, and both values are kept as
                // static state so other code can read them.
                ClientOwnHideoutPick = BannerlordTogether.Patches.HideoutCoopSelectionRegistry.FromRoster(chosen, out var includesPlayer);
                ClientOwnHideoutPickIncludesPlayer = includesPlayer;
                var readyPacket = BuildReadyPacket(settlementId, isAmbush, chosen);
                try
                {
                    CoopSession.Client?.SendRaw(PacketSerializer.SerializeHideoutCoopReady(readyPacket));
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[BT] Troops ready. Waiting for host to start the assault...",
                        new TaleWorlds.Library.Color(0.6f, 0.9f, 0.6f, 1f)));
                }
                catch (System.Exception ex)
                {
                    DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] client ready send threw: " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Turns a roster into parallel id and count arrays that keep the same index. Each count
        /// holds only healthy men: Number 5 with WoundedNumber 2 gives 3. The player is left out of
        /// the arrays and reported as IncludesPlayerHero instead.
        /// </summary>
        private static HideoutCoopReadyPacket BuildReadyPacket(string settlementId, bool isAmbush, TroopRoster roster)
        {
            var elements = roster?.GetTroopRoster();
            var ids = new List<string>();
            var counts = new List<int>();
            bool includesPlayer = false;
            int total = elements?.Count ?? 0;

            for (int i = 0; i < total; i++)
            {
                var ch = elements[i].Character;
                int count = elements[i].Number - elements[i].WoundedNumber;
                // Elements with no character or no healthy men are skipped, so a fully wounded
                // stack is never sent.
                if (ch == null || count <= 0) continue;
                if (ch.IsPlayerCharacter)
                {
                    includesPlayer = true;
                    continue;
                }
                ids.Add(ch.StringId ?? string.Empty);
                counts.Add(count);
            }

            return new HideoutCoopReadyPacket
            {
                SettlementStringId = settlementId,
                IsAmbush = isAmbush,
                IncludesPlayerHero = includesPlayer,
                CharacterStringIds = ids.ToArray(),
                Counts = counts.ToArray(),
            };
        }

        /// <summary>
        /// When chosen is not null, the player entry is added to that same roster object, which is
        /// then returned.
        /// </summary>
        private static TroopRoster NormalizeReadyRoster(TroopRoster chosen, out bool restoredPlayer)
        {
            restoredPlayer = false;
            var roster = chosen ?? TroopRoster.CreateDummyTroopRoster();
            var player = CharacterObject.PlayerCharacter;
            // A wounded main hero is never added back, so that peer's selection can be without its
            // player.
            if (player == null || Hero.MainHero?.IsWounded == true) return roster;
            if (RosterIncludesLocalPlayer(roster)) return roster;

            roster.AddToCounts(player, 1, false, 0, 0, true);
            restoredPlayer = true;
            DiagnosticLog2.WriteLine("[HIDEOUT SELECTION BUDGET] restored local player to ready roster character=" + player.StringId);
            return roster;
        }

        /// <summary>
        /// True only when the player's element has at least one healthy man, so a wounded player
        /// entry counts as absent.
        /// </summary>
        private static bool RosterIncludesLocalPlayer(TroopRoster roster)
        {
            var elements = roster?.GetTroopRoster();
            if (elements == null) return false;
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].Character?.IsPlayerCharacter != true) continue;
                if (elements[i].Number - elements[i].WoundedNumber > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the character that stands for the remote player on the host. It prefers the live
        /// ghost hero; otherwise it looks the session's ghost id up first among heroes, then in the
        /// object manager. If the id is blank it returns null.
        /// </summary>
        internal static CharacterObject ResolveRemoteGhostCharacter()
        {
            var live = CoopCampaignBehavior.Instance?.RemoteGhostHero?.CharacterObject;
            if (live != null) return live;

            var ghostId = CoopSession.GhostHeroStringId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(ghostId)) return null;
            var hero = Hero.FindFirst(h => h != null && h.StringId == ghostId);
            return hero?.CharacterObject ?? MBObjectManager.Instance?.GetObject<CharacterObject>(ghostId);
        }

        /// <summary>
        /// Host side of the client's ready packet. It keeps the packet for the current flow and
        /// starts the battle once the host is ready too.
        /// </summary>
        public void HandleReady(HideoutCoopReadyPacket packet)
        {
            if (!CoopSession.IsHost) return;

            // Drop stale readiness packets - e.g. an Assault packet arriving while the host
            // is still driving a Sneak-in handshake.
            if (string.IsNullOrEmpty(_activeFlowSettlementId) ||
                !string.Equals(_activeFlowSettlementId, packet.SettlementStringId, System.StringComparison.Ordinal) ||
                _activeFlowIsAmbush != packet.IsAmbush)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] dropped stale client ready: packet settlement=" + packet.SettlementStringId +
                    " isAmbush=" + packet.IsAmbush + " vs active settlement=" + _activeFlowSettlementId +
                    " isAmbush=" + _activeFlowIsAmbush);
                return;
            }

            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] host received client ready settlement=" + packet.SettlementStringId +
                " isAmbush=" + packet.IsAmbush + " types=" + (packet.CharacterStringIds?.Length ?? 0));
            // The packet is stored whole; its ids are turned back into characters only during the
            // merge.
            _clientReady = true;
            _clientReadyPacket = packet;
            CheckAndStartIfBothReady();
        }

        /// <summary>
        /// Runs the merge only when both ready bits are set. Outcomes: abort and clear everything
        /// on a missing ghost body, an empty merge, missing battle sync or a failed start; on
        /// success it clears the ready bits but keeps the merged roster.
        /// </summary>
        private void CheckAndStartIfBothReady()
        {
            if (!CoopSession.IsHost) return;
            if (!_hostReady || !_clientReady) return;

            var merged = TroopRoster.CreateDummyTroopRoster();
            // Host priorities come from its own roster, with player inclusion reported through
            // hostPick. Client priorities are rebuilt below from the counts actually accepted.
            var priorities = BannerlordTogether.Patches.HideoutCoopSelectionRegistry.FromRoster(
                _hostChosenRoster, out bool hostPick);
            var clientPriorities = new Dictionary<CharacterObject, int>();
            // Starts from the client's own flag; the loop below can also set it if a received id
            // turns out to be a player character.
            bool includesPlayer = _clientReadyPacket.IncludesPlayerHero;
            int hostContribution = 0;
            int clientContribution = 0;
            int clientResolvedTypes = 0;
            int clientUnknownChars = 0;
            bool clientPlayerMissing = false;

            try
            {
                if (_hostChosenRoster != null)
                {
                    hostContribution = _hostChosenRoster.TotalManCount;
                    // The host roster is added whole. Only the client's entries are cut to the
                    // per-side budget below.
                    merged.Add(_hostChosenRoster);
                }

                var clientIds = _clientReadyPacket.CharacterStringIds;
                var clientCounts = _clientReadyPacket.Counts;
                if (clientIds != null && clientCounts != null)
                {
                    // Uses the shorter of the two arrays, so a mismatched packet cannot index past
                    // either one.
                    int entryCount = System.Math.Min(clientIds.Length, clientCounts.Length);
                    for (int i = 0; i < entryCount; i++)
                    {
                        var stringId = clientIds[i];
                        int count = clientCounts[i];
                        if (string.IsNullOrEmpty(stringId) || count <= 0) continue;

                        // Ids are resolved through the host's object manager. An id the host
                        // cannot resolve is counted and skipped rather than failing the merge.
                        var character = MBObjectManager.Instance?.GetObject<CharacterObject>(stringId);
                        if (character == null)
                        {
                            clientUnknownChars++;
                            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] client roster entry skipped: unknown CharacterObject '" + stringId +
                                "' count=" + count + " - host has no matching definition (modded char missing on host)");
                            continue;
                        }

                        if (character.IsPlayerCharacter)
                        {
                            includesPlayer = true;
                            continue;
                        }

                        // The client budget is used up in packet order. Example: max 8 with
                        // entries (A,5) then (B,6) adds 5 of A, then only 3 of B; any later entry
                        // finds 0 remaining and is skipped.
                        int remaining = _activeFlowMaxCount - clientContribution;
                        if (remaining <= 0)
                        {
                            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] client roster entry skipped: selection budget of " + _activeFlowMaxCount +
                                " reached character='" + stringId + "' count=" + count);
                            continue;
                        }
                        if (count > remaining) count = remaining;

                        merged.AddToCounts(character, count, false, 0, 0, true);
                        clientPriorities.TryGetValue(character, out int priority);
                        // Adds to the priority map, so repeated ids for the same character add up.
                        clientPriorities[character] = priority + count;
                        clientResolvedTypes++;
                        clientContribution += count;
                    }
                }

                // The client's player joins the merged roster as the remote ghost hero.
                if (includesPlayer)
                {
                    var ghostChar = ResolveRemoteGhostCharacter();
                    if (ghostChar != null)
                    {
                        merged.AddToCounts(ghostChar, 1, false, 0, 0, true);
                        clientContribution++;
                    }
                    else
                    {
                        clientPlayerMissing = true;
                        DiagnosticLog2.WriteLine("[HIDEOUT SELECTION BUDGET] client player budget unresolved on host: remote ghost character missing");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception ends the merge early. The entries added so far stay in merged, and
                // the checks below still run on them.
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] merged roster build threw: " + ex.GetBaseException().Message);
            }

            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] merge breakdown hostContrib=" + hostContribution
                + " clientContrib=" + clientContribution
                + " clientResolvedTypes=" + clientResolvedTypes
                + " clientUnknownChars=" + clientUnknownChars
                + " packetTypes=" + (_clientReadyPacket.CharacterStringIds?.Length ?? 0)
                + " hostIncludesPlayer=" + hostPick
                + " clientIncludesPlayer=" + includesPlayer);

            // Starting without the ghost would leave the client's player out of the battle, so the
            // whole flow is reset instead.
            if (clientPlayerMissing)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT SELECTION BUDGET] aborting hideout start: client player selected but host remote ghost character is unresolved");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Coop Hideout] Cannot start: the remote player body is not ready yet.",
                    new TaleWorlds.Library.Color(1f, 0.4f, 0.4f, 1f)));
                ResetReadyState(clearPendingRoster: true);
                return;
            }

            var mergedTotal = merged.TotalManCount;
            // Example: both peers confirmed empty picks with wounded heroes, so nothing was added
            // and the battle is not started.
            if (mergedTotal <= 0)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] both peers ready but merged roster is empty - aborting battle start");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Coop Hideout] Cannot start: both peers selected zero troops.",
                    new TaleWorlds.Library.Color(1f, 0.4f, 0.4f, 1f)));
                ResetReadyState(clearPendingRoster: true);
                return;
            }

            // The merged roster and both priority maps are published before StartCoopHideoutBattle
            // is called. The success path below keeps them, and every failure path clears them.
            PendingMergedHideoutTroops = merged;
            BannerlordTogether.Patches.HideoutCoopSelectionRegistry.SetForHost(
                priorities, hostPick, clientPriorities, includesPlayer);
            DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] both peers ready - starting battle settlement=" + _activeFlowSettlementId +
                " isAmbush=" + _activeFlowIsAmbush + " mergedTroopTypes=" + (merged.GetTroopRoster()?.Count ?? 0) +
                " mergedTotal=" + mergedTotal);

            var bt = BattleSyncBehavior.Instance;
            if (bt == null)
            {
                DiagnosticLog2.WriteLine("[HIDEOUT COOP MENU] StartCoopHideoutBattle skipped: BattleSyncBehavior unavailable");
                ResetReadyState(clearPendingRoster: true);
                return;
            }

            // Starts the battle for the settlement and mode stored in the flow fields. Failures
            // come back as false with a detail text.
            bool ok = bt.StartCoopHideoutBattle(
                _activeFlowSettlementId,
                _activeFlowIsAmbush,
                out string detail);
            DiagnosticLog2.WriteLine($"[HIDEOUT COOP MENU] StartCoopHideoutBattle ok={ok} detail='{detail ?? "(null)"}'");

            if (!ok)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Coop Hideout] Failed to start: " + detail,
                    new TaleWorlds.Library.Color(1f, 0.4f, 0.4f, 1f)));
                ResetReadyState(clearPendingRoster: true);
                return;
            }

            // Successful start - clear ready bits but keep PendingMergedHideoutTroops.
            ResetReadyState(clearPendingRoster: false);
        }

        /// <summary>
        /// For callers outside this class. It always does a full reset, including the merged roster
        /// and registry.
        /// </summary>
        public void ResetReadyStatePublic()
        {
            ResetReadyState(clearPendingRoster: true);
        }

        /// <summary>
        /// Clearing _activeFlowSettlementId ends the flow. After that, HandleReady drops packets
        /// and the presence abort checks no longer apply until a new flow begins.
        /// </summary>
        private void ResetReadyState(bool clearPendingRoster = true)
        {
            _hostReady = false;
            _clientReady = false;
            _hostChosenRoster = null;
            _clientReadyPacket = default;
            _activeFlowSettlementId = string.Empty;
            // The second group is the output of a finished merge. It is cleared on an abort or
            // full reset and kept after a successful battle start.
            if (clearPendingRoster)
            {
                PendingMergedHideoutTroops = null;
                ClientOwnHideoutPick = null;
                ClientOwnHideoutPickIncludesPlayer = false;
                BannerlordTogether.Patches.HideoutCoopSelectionRegistry.Clear();
            }
        }
    }
}
