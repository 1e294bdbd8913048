/*
 * Keeps campaign-unlocked crafting pieces across loads by mirroring them in a per-role text file
 * of template and piece id pairs. `Capture` adds a pair to `_local` and rewrites the file only
 * when the pair is new. After a game load, `RestoreAfterLoad` reloads the file and edits
 * `CraftingCampaignBehavior`'s private opened-parts dictionary through reflection. A client both
 * removes and adds pieces there, while a host only adds them. Nothing goes into the savegame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BannerlordTogether;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Captures and restores campaign-unlocked crafting pieces.
    ///
    /// Vanilla keeps those unlocks in a CraftingCampaignBehavior dictionary. Captured unlocks
    /// go into a small per-role sidecar, and the saved pieces are reattached to that
    /// dictionary after load.
    /// </summary>
    public sealed class CraftingUnlockPersistenceBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set in `RegisterEvents`; null before that.
        /// </summary>
        public static CraftingUnlockPersistenceBehavior Instance { get; private set; }

        /// <summary>
        /// Template string id to the set of unlocked piece string ids, compared ordinally.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _local =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Looked up once by name. If it is null, `GetOpenedParts` returns null and
        /// `RestoreAfterLoad` logs and gives up.
        /// </summary>
        private static readonly FieldInfo OpenedPartsField =
            typeof(CraftingCampaignBehavior).GetField("_openedPartsDictionary", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Recomputed on each access, so the role at load or save time picks the file, for example
        /// `crafting_unlocks_client.txt`.
        /// </summary>
        private static string SidecarPath
        {
            get
            {
                var role = CoopSession.IsHost ? "host" : (CoopSession.IsClient ? "client" : "solo");
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BannerlordTogether",
                    "crafting_unlocks_" + role + ".txt");
            }
        }

        public override void RegisterEvents()
        {
            Instance = this;
            LoadSidecar();
            CampaignEvents.OnGameLoadedEvent.AddNonSerializedListener(this, starter => RestoreAfterLoad());
        }

        public override void SyncData(IDataStore dataStore) { }

        /// <summary>
        /// Null or empty ids are ignored, and a duplicate pair neither rewrites the file nor logs.
        /// </summary>
        public void Capture(string templateId, string pieceId)
        {
            if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(pieceId)) return;
            if (!_local.TryGetValue(templateId, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                _local[templateId] = set;
            }

            if (set.Add(pieceId))
            {
                SaveSidecar();
                DiagnosticLog2.Write("[CRAFTING-UNLOCK] captured template=" + templateId + " piece=" + pieceId);
            }
        }

        public void RestoreAfterLoad()
        {
            try
            {
                LoadSidecar();
                var opened = GetOpenedParts(Campaign.Current?.GetCampaignBehavior<CraftingCampaignBehavior>());
                if (opened == null)
                {
                    DiagnosticLog2.Write("[CRAFTING-UNLOCK] RestoreAfterLoad: opened parts dictionary unavailable");
                    return;
                }

                // On a client the local unlock cache is the exact opened-part set: non-default
                // parts it does not list are removed. The host only adds the cached parts.
                bool client = CoopSession.IsClient;
                int added = 0;
                int removed = 0;
                foreach (var template in CraftingTemplate.All)
                {
                    // A template with no entry or a null list is skipped entirely: a client
                    // neither trims nor extends it.
                    if (!opened.TryGetValue(template, out var list) || list == null) continue;
                    // `allowed` stays null when the file has no pieces for this template.
                    _local.TryGetValue((template as MBObjectBase)?.StringId, out var allowed);

                    if (client)
                    {
                        // Iterating backward keeps `RemoveAt` from skipping the element that
                        // shifts into the freed slot.
                        for (int i = list.Count - 1; i >= 0; i--)
                        {
                            CraftingPiece piece = list[i];
                            if (piece == null || piece.IsGivenByDefault) continue;
                            // A client with no entries for this template strips every non-default
                            // piece from it. For example, a list `[d (default), p1]` with a file
                            // listing only `p2` loses `p1` here and may gain `p2` below.
                            if (allowed == null || !allowed.Contains((piece as MBObjectBase)?.StringId))
                            {
                                list.RemoveAt(i);
                                removed++;
                            }
                        }
                    }

                    if (allowed == null || allowed.Count == 0) continue;

                    // Only pieces that belong to `template.Pieces` can be added, so ids in the
                    // file that no longer match a piece are ignored.
                    foreach (var piece in template.Pieces)
                    {
                        if (piece == null || piece.IsGivenByDefault) continue;
                        string pieceId = (piece as MBObjectBase)?.StringId;
                        if (!allowed.Contains(pieceId)) continue;
                        // Skipping pieces already present keeps repeated loads from adding
                        // duplicates.
                        if (list.Contains(piece)) continue;
                        list.Add(piece);
                        added++;
                    }
                }

                DiagnosticLog2.Write("[CRAFTING-UNLOCK] RestoreAfterLoad mode=" +
                    (client ? "client-reconcile" : "host-additive") + " " +
                    $"localTemplates={_local.Count} added={added} removed={removed}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write("[CRAFTING-UNLOCK] RestoreAfterLoad error: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Lines are trimmed and split at the first `|`, so a piece id may itself contain `|`.
        /// Lines with nothing before or after the separator are skipped.
        /// </summary>
        private void LoadSidecar()
        {
            try
            {
                _local.Clear();
                string path = SidecarPath;
                if (!File.Exists(path)) return;
                foreach (var line in File.ReadAllLines(path))
                {
                    var trimmed = line?.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    int split = trimmed.IndexOf('|');
                    if (split <= 0 || split >= trimmed.Length - 1) continue;
                    var templateId = trimmed.Substring(0, split);
                    var pieceId = trimmed.Substring(split + 1);
                    if (!_local.TryGetValue(templateId, out var set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        _local[templateId] = set;
                    }
                    set.Add(pieceId);
                }
            }
            catch (Exception ex) { DiagnosticLog2.Write("[CRAFTING-UNLOCK] LoadSidecar error: " + ex.Message); }
        }

        /// <summary>
        /// Writes one `template|piece` line per pair, replacing the whole file.
        /// </summary>
        private void SaveSidecar()
        {
            try
            {
                string path = SidecarPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string>();
                foreach (var kv in _local)
                    foreach (var pieceId in kv.Value)
                        lines.Add(kv.Key + "|" + pieceId);
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex) { DiagnosticLog2.Write("[CRAFTING-UNLOCK] SaveSidecar error: " + ex.Message); }
        }

        private static Dictionary<CraftingTemplate, List<CraftingPiece>> GetOpenedParts(
            CraftingCampaignBehavior behavior)
        {
            if (behavior == null) return null;
            // Returns null when the behavior is absent, the field was not found, or its value is
            // not that exact dictionary type.
            return OpenedPartsField?.GetValue(behavior) as Dictionary<CraftingTemplate, List<CraftingPiece>>;
        }
    }
}
