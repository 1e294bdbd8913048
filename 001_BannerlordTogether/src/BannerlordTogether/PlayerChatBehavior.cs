/*
 * Runs the campaign-map chat for a co-op session. Each campaign tick it keeps a chat panel shown
 * while map chat is allowed, opens it on Ctrl+Enter, and submits or collapses it on Enter. Locally
 * typed text is normalized, given a fresh id and displayed, then a client sends it to the server
 * and the host broadcasts it. Incoming packets go through HandlePlayerChat, which cleans the
 * fields and lets the host override the sender role from the connected peer. It then drops empty
 * text and recently seen ids, displays the message and, on the host, relays packets not marked
 * Host-side to everyone. Both paths share the seen-id set and queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.UI;
using TaleWorlds.CampaignSystem;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using Diagnostics;
using Spectating;
using SandBox.View.Map;
using InputKey = TaleWorlds.InputSystem.InputKey;
using Input = TaleWorlds.InputSystem.Input;

namespace BannerlordTogether
{
    public class PlayerChatBehavior : CampaignBehaviorBase
    {
        public const int MaxChatMessageLength = 200;
        private const int MaxSenderNameLength = 64;
        /// <summary>
        /// Bound on remembered message ids; the oldest is forgotten first, so an id repeated after
        /// 128 newer ids is shown again.
        /// </summary>
        private const int MaxSeenMessageIds = 128;
        public static PlayerChatBehavior Instance { get; private set; }

        /// <summary>
        /// The set gives fast duplicate lookups and the queue keeps insertion order for eviction;
        /// both must always change together.
        /// </summary>
        private readonly HashSet<string> _seenMessageIds = new HashSet<string>();
        private readonly Queue<string> _seenMessageOrder = new Queue<string>();
        /// <summary>
        /// Earliest time another hotkey action is accepted; only opening the panel pushes it
        /// forward.
        /// </summary>
        private DateTime _nextHotkeyAllowedUtc = DateTime.MinValue;
        private PlayerChatPanel _panel;
        private static readonly TimeSpan HotkeyCooldown = TimeSpan.FromMilliseconds(300);
        private static readonly Color ChatMessageColor = new Color(0.25f, 0.75f, 0.25f, 1f);

        public override void RegisterEvents()
        {
            // Static handle used by BroadcastSystemMessage; the most recently registered behavior
            // replaces any earlier one.
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        public override void SyncData(IDataStore dataStore) { }

        private void OnTick(float dt)
        {
            if (!CoopSession.IsActive || Campaign.Current == null)
            {
                ClosePanelIfOpen();
                return;
            }

            if (!CanUseMapChat(out string blockReason))
            {
                ClosePanelIfOpen();
                return;
            }

            EnsurePanel();
            // For 300 ms after opening, neither Enter nor Ctrl+Enter is handled.
            if (DateTime.UtcNow < _nextHotkeyAllowedUtc)
                return;

            bool chatDown = IsChatHotkeyPressed();
            // While the panel is expanded, Enter with Control held collapses it and plain Enter
            // submits its text; either way the tick ends here.
            if (_panel?.IsExpanded == true && Input.IsKeyPressed(InputKey.Enter))
            {
                if (chatDown)
                {
                    _panel.Collapse();
                }
                else
                {
                    _panel.Submit();
                }
                return;
            }

            if (!chatDown)
                return;

            _nextHotkeyAllowedUtc = DateTime.UtcNow.Add(HotkeyCooldown);
            OpenPanel();
        }

        public void HandlePlayerChat(PlayerChatPacket packet, int senderPeerId = -1)
        {
            // The id is capped at the sender-name length (64), and all three fields are cleaned
            // before any check reads them.
            packet.MessageId = NormalizePacketText(packet.MessageId, MaxSenderNameLength);
            packet.SenderHeroName = NormalizePacketText(packet.SenderHeroName, MaxSenderNameLength);
            packet.Text = NormalizePacketText(packet.Text, MaxChatMessageLength);
            // Runs after normalization so the host's stamped name replaces the cleaned one;
            // senderPeerId -1 leaves the packet as sent.
            StampTrustedRemoteSenderForHost(ref packet, senderPeerId);

            if (string.IsNullOrWhiteSpace(packet.Text))
            {
                DiagnosticLog2.WriteLine("[BT CHAT] ReceiveIgnored reason=empty");
                return;
            }

            if (!RememberMessageId(packet.MessageId))
            {
                DiagnosticLog2.WriteLine("[BT CHAT] ReceiveIgnored reason=duplicate id=" + packet.MessageId);
                return;
            }

            Display(packet);
            DiagnosticLog2.WriteLine($"[BT CHAT] Received id={packet.MessageId} senderSide={packet.SenderSide} name=\"{packet.SenderHeroName}\" chars={packet.Text.Length}");

            // Only the host relays, and only packets not marked Host-side; a system message
            // arrives here marked Host and is broadcast by BroadcastSystemMessage instead.
            if (CoopSession.IsHost && packet.SenderSide != PlayerChatSenderSide.Host)
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializePlayerChat(packet));
        }

        public static void BroadcastSystemMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            PlayerChatPacket packet = new PlayerChatPacket
            {
                MessageId = Guid.NewGuid().ToString("N"),
                SenderSide = PlayerChatSenderSide.Host,
                SenderHeroName = "BT",
                Text = NormalizePacketText(text, MaxChatMessageLength)
            };
            // Shows the message locally through the normal receive path; with no registered
            // behavior the local display is skipped, but the host still broadcasts.
            Instance?.HandlePlayerChat(packet);
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializePlayerChat(packet));
        }

        private void OpenPanel()
        {
            EnsurePanel();
            // A failed Expand discards the panel so that the next EnsurePanel builds a new one.
            if (_panel?.Expand() != true)
            {
                _panel = null;
                ShowInfo("[BT Chat] Could not open chat input on the current screen.", Colors.Yellow);
            }
        }

        private void EnsurePanel()
        {
            if (_panel?.IsVisible == true)
                return;

            // The close callback clears the field, so a panel closed from its own UI is rebuilt on
            // a later tick.
            _panel = new PlayerChatPanel(SendLocalChat, () => _panel = null);
            if (!_panel.Show())
                _panel = null;
        }

        private void ClosePanelIfOpen()
        {
            if (_panel?.IsVisible == true)
                _panel.Close();
            _panel = null;
        }

        private void SendLocalChat(string rawText)
        {
            if (!CanUseMapChat(out string blockReason))
            {
                ShowInfo("[BT Chat] Not sent: " + blockReason, Colors.Yellow);
                return;
            }

            string text = NormalizePacketText(rawText, MaxChatMessageLength);
            if (string.IsNullOrWhiteSpace(text))
                return;

            PlayerChatPacket packet = new PlayerChatPacket
            {
                MessageId = Guid.NewGuid().ToString("N"),
                SenderSide = LocalSide,
                SenderHeroName = GetLocalHeroName(),
                Text = text
            };
            // The id is remembered before sending, so if this packet is later received back it is
            // dropped as a duplicate.
            RememberMessageId(packet.MessageId);
            Display(packet);
            DiagnosticLog2.WriteLine($"[BT CHAT] Sent id={packet.MessageId} senderSide={packet.SenderSide} name=\"{packet.SenderHeroName}\" chars={packet.Text.Length}");

            byte[] bytes = PacketSerializer.SerializePlayerChat(packet);
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(bytes);
            else
                CoopSession.Client?.SendRaw(bytes);
        }

        /// <summary>
        /// Checks run in order and reason holds the first failure; a ready session with a pending
        /// battle link reports the battle reason even if the map screen is also not ready.
        /// </summary>
        private static bool CanUseMapChat(out string reason)
        {
            reason = "";
            if (!CoopSession.IsActive)
            {
                reason = "co-op is not active";
                return false;
            }

            if (!IsChatSessionReady())
            {
                reason = "session is not ready";
                return false;
            }

            if (CoopSession.InSpNativeBattle || CoopSession.BattleLinkPending)
            {
                reason = "battle chat is not part of this first pass";
                return false;
            }

            MapScreen mapScreen = MapScreen.Instance;
            if (mapScreen == null || !mapScreen.IsReady)
            {
                reason = "open the campaign map first";
                return false;
            }

            return true;
        }

        private void Display(PlayerChatPacket packet)
        {
            string sender = string.IsNullOrWhiteSpace(packet.SenderHeroName)
                ? packet.SenderSide.ToString()
                : packet.SenderHeroName;
            // If no panel can be shown, the message falls back to the game's information message
            // feed.
            EnsurePanel();
            if (_panel != null)
            {
                _panel.AddMessage(sender, packet.Text);
                return;
            }

            InformationManager.DisplayMessage(new InformationMessage("[BT Chat] " + sender + ": " + packet.Text, ChatMessageColor));
        }

        private bool RememberMessageId(string messageId)
        {
            // Blank ids are never recorded, so such messages are never treated as duplicates.
            if (string.IsNullOrWhiteSpace(messageId))
                return true;

            if (!_seenMessageIds.Add(messageId))
                return false;

            _seenMessageOrder.Enqueue(messageId);
            // Example: the 129th new id raises the count to 129, so the first id is dequeued and
            // removed from the set.
            while (_seenMessageOrder.Count > MaxSeenMessageIds)
            {
                string oldest = _seenMessageOrder.Dequeue();
                _seenMessageIds.Remove(oldest);
            }

            return true;
        }

        private static PlayerChatSenderSide LocalSide
        {
            get
            {
                if (CoopSession.IsHost)
                    return PlayerChatSenderSide.Host;
                return CoopSession.IsSpectator
                    ? PlayerChatSenderSide.Spectator
                    : PlayerChatSenderSide.Client;
            }
        }

        private static bool IsChatSessionReady()
        {
            // Spectators also count as ready once the session state is Ready, even when
            // IsSessionReady is false.
            return CoopSession.IsSessionReady ||
                   (CoopSession.IsSpectator && CoopSession.State == CoopSessionState.Ready);
        }

        private static bool IsChatHotkeyPressed()
        {
            return (Input.IsKeyDown(InputKey.LeftControl) || Input.IsKeyDown(InputKey.RightControl)) &&
                   Input.IsKeyPressed(InputKey.Enter);
        }

        private static string GetLocalHeroName()
        {
            // Fallback chain: the sanitized spectator name, then the main hero's Name, then
            // FirstName, then a role label.
            if (CoopSession.IsSpectator)
            {
                string spectatorName = SpectatorNameSanitizer.SanitizeName(
                    CoopSession.RequestedSpectatorDisplayName);
                spectatorName = NormalizePacketText(spectatorName, MaxSenderNameLength);
                if (!string.IsNullOrWhiteSpace(spectatorName))
                    return spectatorName;
            }

            string name = Hero.MainHero?.Name?.ToString() ?? Hero.MainHero?.FirstName?.ToString() ?? "";
            name = NormalizePacketText(name, MaxSenderNameLength);
            if (!string.IsNullOrWhiteSpace(name))
                return name;
            return CoopSession.IsHost ? "Host" : "Client";
        }

        private static void StampTrustedRemoteSenderForHost(ref PlayerChatPacket packet, int senderPeerId)
        {
            // Only the host stamps, and -1 marks a packet with no known remote peer, such as a
            // local system message.
            if (!CoopSession.IsHost || senderPeerId == -1)
                return;

            PeerSession connectedClient = null;
            // A peer id the server does not know leaves the packet untouched.
            if (CoopSession.Server?.TryGetPeer(senderPeerId, out connectedClient) == true)
                SenderSanitizer.ApplySenderRole(ref packet, connectedClient);
        }

        private static string NormalizePacketText(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            // Example: "  hi\tthere\n" becomes "hi there": control characters are removed except
            // tabs, which become spaces, and the result is trimmed.
            string cleaned = new string(value
                .Where(c => !char.IsControl(c) || c == '\t')
                .Select(c => c == '\t' ? ' ' : c)
                .ToArray())
                .Trim();
            if (cleaned.Length > maxLength)
                cleaned = cleaned.Substring(0, maxLength).Trim();
            return cleaned;
        }

        private static void ShowInfo(string text, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(text, color));
            DiagnosticLog2.WriteLine($"[BT CHAT] Info text=\"{text}\"");
        }
    }
}
