/*
 * Replicates crafted weapon definitions between co-op peers so that each machine can register the
 * same item. On a craft event, a client stores the definition in `_local`, rewrites its per-role
 * text file and sends the definition to the host. The host instead caches it in `_known` and
 * pushes it to gameplay peers and to ready spectators. An incoming definition is rebuilt through
 * `CraftedItemReplication.ReconstructAndRegister`, and only a successful rebuild is cached, which
 * is what `SendCachedDefinitionsToSpectator` later replays to a late spectator. On restore, a
 * client reloads its file, re-registers each design and can schedule four timed re-sends that the
 * campaign tick carries out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BannerlordTogether;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Multiplayer crafted-item replication.
    ///
    /// A crafted item is created and registered only on the machine that crafted it, so other
    /// peers cannot resolve it. The lightweight definition (item id, template id, culture id,
    /// ordered piece ids with scales, weapon name) is sent to the peers, which rebuild and
    /// register the item themselves. Designs persist to a small per-role local sidecar so they
    /// survive save/quit and are re-sent on the next join.
    /// </summary>
    public sealed class CraftedItemReplicationBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Assigned in `RegisterEvents`, so it is null until a behavior has registered, and the
        /// most recently registered behavior replaces it.
        /// </summary>
        public static CraftedItemReplicationBehavior Instance { get; private set; }

        // Designs THIS client owns locally.
        private readonly Dictionary<string, CraftedItemReplication.Definition> _local =
            new Dictionary<string, CraftedItemReplication.Definition>(StringComparer.Ordinal);
        // Full session replication cache. A spectator can join long after the crafted
        // item was first sent, so every definition the host receives/authors must
        // be replayable on demand.
        private readonly Dictionary<string, CraftedItemReplication.Definition> _known =
            new Dictionary<string, CraftedItemReplication.Definition>(StringComparer.Ordinal);

        /// <summary>
        /// Recomputed on every access, so the file used depends on the session role at the moment
        /// of each load or save; a client, for example, uses `crafted_items_client.txt` under the
        /// local application data folder.
        /// </summary>
        private static string SidecarPath
        {
            get
            {
                // Per-role sidecar, so a host and a client on the same machine keep their
                // own designs apart.
                var role = CoopSession.IsHost ? "host" : (CoopSession.IsClient ? "client" : "solo");
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BannerlordTogether", "crafted_items_" + role + ".txt");
            }
        }

        public override void RegisterEvents()
        {
            Instance = this;
            // Replaces `_local` with the file contents for the role current at registration;
            // `RestoreCraftedItems` reloads it later, when the role may have changed.
            LoadSidecar();
            CampaignEvents.OnNewItemCraftedEvent.AddNonSerializedListener(this, OnNewItemCrafted);
            // Client delayed re-send: covers restore / late host-ready.
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        /// <summary>
        /// Number of pending re-send rounds: `RestoreCraftedItems` sets it to 4, and `OnTick`
        /// counts it down, spacing rounds by `_nextResendUtc`.
        /// </summary>
        private int _resendsRemaining;
        private DateTime _nextResendUtc;

        /// <summary>
        /// Runs on every campaign tick but does work only on a client with rounds left whose
        /// deadline has passed. Each round sends every `_local` definition and pushes the deadline
        /// 5 s ahead, so four rounds fire about 5, 10, 15 and 20 s after a restore. A round is used
        /// up even when `_local` is empty or a send fails, because `SendDefinition` catches its own
        /// errors.
        /// </summary>
        private void OnTick(float dt)
        {
            if (!CoopSession.IsClient || _resendsRemaining <= 0) return;
            if (DateTime.UtcNow < _nextResendUtc) return;
            int sent = 0;
            // `sent` counts send attempts, not confirmed deliveries.
            foreach (var def in _local.Values) { SendDefinition(def); sent++; }
            _resendsRemaining--;
            _nextResendUtc = DateTime.UtcNow.AddSeconds(5);
            if (sent > 0) DiagnosticLog2.Write(
                $"[CRAFTED-REPL] client delayed re-send: defs={sent} resendsLeft={_resendsRemaining}");
        }

        /// <summary>
        /// Nothing is written to the savegame; persistence relies on the sidecar file and on
        /// re-sending each session.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { /* crafted defs are session-resynced, not savegame-blob */ }

        // ---------------- Craft event hook ----------------

        private void OnNewItemCrafted(ItemObject itemObject, ItemModifier _, bool __)
        {
            // Client: replicate to host + remember for restore/resend.
            // Host: cache for spectators and send to gameplay peers and ready spectators.
            if (!CraftedItemReplication.TryExtract(itemObject, out var def)) return;
            // A craft made in neither role (solo) is dropped here: it is not cached, written to
            // the file or sent.
            if (CoopSession.IsClient)
            {
                // Keyed by item id, so a definition with an id already present overwrites the
                // earlier one, and the whole file is rewritten on each craft.
                _local[def.ItemId] = def;
                SaveSidecar();
                SendDefinition(def);
            }
            else if (CoopSession.IsHost)
            {
                CacheKnownDefinition(def);
                SendDefinitionToGameplayPeers(def, "host-crafted");
                SendDefinitionToReadySpectators(def, "host-crafted");
            }
        }

        /// <summary>
        /// When `CoopSession.Client` is null the packet is silently not sent, yet the "sent" log
        /// line is still written. Serialization or send exceptions are logged and swallowed, so a
        /// loop such as `OnTick` keeps going.
        /// </summary>
        public void SendDefinition(CraftedItemReplication.Definition def)
        {
            try
            {
                byte[] packet = PacketSerializer.SerializeCraftedItemDefinition(def);
                CoopSession.Client?.SendRawReliableUnordered(packet);
                DiagnosticLog2.Write(
                    $"[CRAFTED-REPL] client sent definition item={def.ItemId} template={def.TemplateId}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write($"[CRAFTED-REPL] SendDefinition error item={def.ItemId}: {ex.Message}");
            }
        }

        // ---------------- Apply incoming definition ----------------

        public bool HandleCraftedItemDefinition(CraftedItemReplication.Definition def)
        {
            // A failed rebuild is neither cached nor relayed, so spectators never receive a
            // definition the host itself could not register.
            bool ok = CraftedItemReplication.ReconstructAndRegister(def);
            if (ok) CacheKnownDefinition(def);
            if (CoopSession.IsHost)
            {
                // The host registers the definition, then relays it to the ready spectators.
                if (ok) SendDefinitionToReadySpectators(def, "client-definition");
                DiagnosticLog2.Write($"[CRAFTED-REPL] host applied definition item={def.ItemId} ok={ok}");
                return ok;
            }
            if (CoopSession.IsSpectator)
            {
                DiagnosticLog2.Write($"[CRAFTED-REPL] spectator applied definition item={def.ItemId} ok={ok}");
                return ok;
            }
            // The return value is the rebuild result in every branch; the role only decides the
            // relay and the log text.
            DiagnosticLog2.Write($"[CRAFTED-REPL] applied definition role=unknown item={def.ItemId} ok={ok}");
            return ok;
        }

        /// <summary>
        /// Looks in `_local`, then `_known`, and finally at an item already registered in
        /// `MBObjectManager` whose definition can be extracted. That last hit is cached, so the
        /// next lookup is answered from `_known`. A blank id returns false with a default
        /// definition.
        /// </summary>
        public bool TryGetLocalOrKnownDefinition(string itemId, out CraftedItemReplication.Definition def)
        {
            def = default;
            if (string.IsNullOrWhiteSpace(itemId)) return false;
            if (_local.TryGetValue(itemId, out def)) return true;
            if (_known.TryGetValue(itemId, out def)) return true;

            var existing = MBObjectManager.Instance.GetObject<ItemObject>(itemId);
            if (existing != null && CraftedItemReplication.TryExtract(existing, out def))
            {
                CacheKnownDefinition(def);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Caches only: it does not rebuild, register or send the definition.
        /// </summary>
        public void RememberDefinition(CraftedItemReplication.Definition def) => CacheKnownDefinition(def);

        /// <summary>
        /// Host-only replay of every cached definition to a single peer, using the ordered channel
        /// that bypasses the battle gate. Each definition is serialized and sent in its own try
        /// block, so one failure does not stop the rest. The log line appears only if at least one
        /// send reported success.
        /// </summary>
        public void SendCachedDefinitionsToSpectator(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            int sent = 0;
            foreach (var def in _known.Values)
            {
                try
                {
                    byte[] packet = PacketSerializer.SerializeCraftedItemDefinition(def);
                    if (CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(peerId, packet)) sent++;
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Write($"[CRAFTED-REPL] spectator replay failed peer={peerId} item={def.ItemId} " +
                                         $"error={ex.GetType().Name}: {ex.Message}");
                }
            }
            if (sent > 0)
                DiagnosticLog2.Write($"[CRAFTED-REPL] replayed definitions to spectator peer={peerId} defs={sent} reason={reason ?? ""}");
        }

        /// <summary>
        /// Serializes once and reuses the packet for every gameplay peer over the plain reliable
        /// send. Because the try block wraps the whole loop, an exception skips the peers that
        /// remain.
        /// </summary>
        private void SendDefinitionToGameplayPeers(CraftedItemReplication.Definition def, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            try
            {
                byte[] packet = PacketSerializer.SerializeCraftedItemDefinition(def);
                int sent = 0;
                foreach (var peerId in CoopSession.Server.GameplayPeerIds)
                {
                    if (CoopSession.Server.SendToPeerReliable(peerId, packet)) sent++;
                }
                if (sent > 0)
                    DiagnosticLog2.Write($"[CRAFTED-REPL] sent definition to gameplay peers item={def.ItemId} peers={sent} reason={reason ?? ""}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write($"[CRAFTED-REPL] gameplay send failed item={def.ItemId}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private void SendDefinitionToReadySpectators(CraftedItemReplication.Definition def, string reason)
        {
            // Returning early when there are no ready spectators avoids serializing a packet
            // nobody would receive.
            if (!CoopSession.IsHost || CoopSession.Server == null || !CoopSession.Server.HasReadySpectators) return;
            try
            {
                byte[] packet = PacketSerializer.SerializeCraftedItemDefinition(def);
                int sent = 0;
                foreach (var peer in CoopSession.Server.ReadySpectatorPeerIds)
                {
                    if (CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(peer, packet)) sent++;
                }
                if (sent > 0)
                    DiagnosticLog2.Write($"[CRAFTED-REPL] relayed definition to spectators item={def.ItemId} spectators={sent} reason={reason ?? ""}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write($"[CRAFTED-REPL] spectator relay failed item={def.ItemId}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Blank ids are ignored; a later definition with the same id replaces the earlier one.
        /// </summary>
        private void CacheKnownDefinition(CraftedItemReplication.Definition def)
        {
            if (string.IsNullOrWhiteSpace(def.ItemId)) return;
            _known[def.ItemId] = def;
        }

        // ---------------- Restore on load / join ----------------

        public void RestoreCraftedItems(bool resend)
        {
            if (!CoopSession.IsClient) return; // only the crafter needs them locally
            try
            {
                // Discards the in-memory `_local` in favour of what is on disk, so a design that
                // was never saved is lost here.
                LoadSidecar();
                int reg = 0;
                foreach (var def in _local.Values)
                    if (CraftedItemReplication.ReconstructAndRegister(def)) reg++;
                // Re-sends are scheduled only when there is something to send; the first round
                // comes 5 s later.
                if (resend && _local.Count > 0)
                {
                    _resendsRemaining = 4;
                    _nextResendUtc = DateTime.UtcNow.AddSeconds(5);
                }
                if (_local.Count > 0)
                    DiagnosticLog2.Write(
                        $"[CRAFTED-REPL] client restore: defs={_local.Count} registered={reg} " +
                        $"resendScheduled={(resend ? _resendsRemaining : 0)}");
            }
            catch (Exception ex) { DiagnosticLog2.Write($"[CRAFTED-REPL] RestoreCraftedItems error: {ex.GetType().Name}: {ex.Message}"); }
        }

        #region Sidecar (crafted_items_<role>.txt)

        /// <summary>
        /// Clears first, so a missing file leaves `_local` empty. Lines that fail `TryParseLine`
        /// are skipped, and a later line with the same item id wins. An exception part-way through
        /// leaves whatever was read before it.
        /// </summary>
        private void LoadSidecar()
        {
            try
            {
                _local.Clear();
                string path = SidecarPath;
                if (!File.Exists(path)) return;
                foreach (var line in File.ReadAllLines(path))
                    if (TryParseLine(line, out var d)) _local[d.ItemId] = d;
            }
            catch (Exception ex) { DiagnosticLog2.Write("[CRAFTED-REPL] LoadSidecar error: " + ex.Message); }
        }

        private void SaveSidecar()
        {
            try
            {
                string path = SidecarPath;
                // The directory is created first because `File.WriteAllLines` throws when the
                // directory does not exist.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                var lines = new List<string>();
                foreach (var d in _local.Values) lines.Add(FormatLine(d));
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex) { DiagnosticLog2.Write("[CRAFTED-REPL] SaveSidecar error: " + ex.Message); }
        }

        /// <summary>
        /// Builds one tab-separated line: item id, template id, culture id, pieces, weapon name.
        /// Pieces are comma-joined `id:scale` pairs, and a missing scale is written as 100. For
        /// example, pieces `p1,p2` with scales `[110]` become `p1:110,p2:100`. Only the weapon name
        /// has tabs replaced with spaces.
        /// </summary>
        private static string FormatLine(CraftedItemReplication.Definition d)
        {
            var parts = new List<string>();
            int n = d.PieceIds?.Length ?? 0;
            for (int i = 0; i < n; i++)
            {
                int scale = d.PieceScales != null && i < d.PieceScales.Length ? d.PieceScales[i] : 100;
                parts.Add($"{d.PieceIds[i]}:{scale}");
            }

            return string.Join("\t", new[]
            {
                d.ItemId ?? "", d.TemplateId ?? "", d.CultureId ?? "",
                string.Join(",", parts),
                (d.WeaponName ?? "").Replace('\t', ' ')
            });
        }

        /// <summary>
        /// Reverses `FormatLine`. It needs at least four tab fields, and when the fifth is absent
        /// the weapon name falls back to the item id.
        /// </summary>
        internal static bool TryParseLine(string line, out CraftedItemReplication.Definition def)
        {
            def = default;
            if (string.IsNullOrWhiteSpace(line)) return false;
            string[] f = line.Split('\t');
            if (f.Length < 4) return false;
            // An empty pieces field yields zero pieces rather than one empty id.
            string[] entries = f[3].Length == 0 ? Array.Empty<string>() : f[3].Split(',');
            var pieceIds = new string[entries.Length];
            var scales = new int[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                // Splitting at the last colon keeps earlier colons in the id, so `a:b:90` becomes
                // id `a:b` with scale 90. An entry with no colon, or with an unparsable scale,
                // gets 100.
                int colon = entries[i].LastIndexOf(':');
                if (colon < 0)
                {
                    pieceIds[i] = entries[i];
                    scales[i] = 100;
                    continue;
                }

                pieceIds[i] = entries[i].Substring(0, colon);
                scales[i] = int.TryParse(entries[i].Substring(colon + 1), out int scale) ? scale : 100;
            }
            def = new CraftedItemReplication.Definition
            {
                ItemId = f[0], TemplateId = f[1], CultureId = f[2],
                PieceIds = pieceIds, PieceScales = scales,
                WeaponName = f.Length > 4 ? f[4] : f[0],
            };
            // `def` is filled in even when this returns false; `LoadSidecar` stores it only on
            // true, that is, when both the item id and the template id are non-empty.
            return !string.IsNullOrEmpty(def.ItemId) && !string.IsNullOrEmpty(def.TemplateId);
        }
        #endregion
    }
}
