/*
 * Maps faction keys in a two-player session onto clan ids, and applies a remote player's kingdom
 * to a locally kept synthetic clan. GetFactionKey turns a side into a mirror key; per
 * GetLocalSlot, Value1 is the host and Value2 the client. TryGetRemoteClanId and FindRemoteClan
 * first use the side from ClanModeSyncBehavior's remote snapshot, then fall back to the handshake
 * id in CoopSession.RemoteClanStringId. The four Resolve methods return every key except
 * "player_faction" unchanged. They rewrite that key only while the sync behaviour's mode allows
 * it, pointing it at either the remote clan id or the local side's mirror key.
 * TryApplyKingdomSnapshot acts only on clans whose id carries the remote prefix and reports what
 * it did in a short result string.
 */
using System;
using System.Linq;
using Authority;
using Diagnostics;

namespace BannerlordTogether.Marriage
{
    internal static class RemoteClanSync
    {
        internal const string RemotePrefix = "bt_remote_";
        internal const string RemotePlayerFactionKey = "bt_remote_player_faction";
        internal const string PlayerFactionKey = "player_faction";

        /// <summary>
        /// Value0, and any other side, has no mirror key and yields an empty string; callers treat
        /// that as "no key" through their IsNullOrEmpty checks.
        /// </summary>
        internal static string GetFactionKey(LayerKind slot)
        {
            switch (slot)
            {
                case LayerKind.Value1:
                    return "bt_remote_host_player_faction";
                case LayerKind.Value2:
                    return "bt_remote_client_player_faction";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns true with a non-empty id when either source gives one. The snapshot side wins.
        /// If the snapshot is absent or its side is Value0, the handshake clan id is used, with
        /// null turned into an empty string. Example: a snapshot with side Value2 yields
        /// "bt_remote_client_player_faction" even when a handshake id is also set.
        /// </summary>
        internal static bool TryGetRemoteClanId(out string clanId)
        {
            clanId = "";
            var coopBehavior = BannerlordTogether.ClanModeSyncBehavior.Instance;
            if (coopBehavior?.HasRemoteSnapshot == true)
            {
                clanId = GetFactionKey(coopBehavior.RemoteSnapshot.Side);
            }

            if (string.IsNullOrEmpty(clanId))
            {
                clanId = BannerlordTogether.CoopSession.RemoteClanStringId ?? "";
            }
            return !string.IsNullOrEmpty(clanId);
        }

        /// <summary>
        /// Ordinal prefix test, so letter case must match exactly; null and empty keys are never
        /// remote.
        /// </summary>
        internal static bool IsRemoteKey(string key)
        {
            return !string.IsNullOrEmpty(key) && key.StartsWith(RemotePrefix, StringComparison.Ordinal);
        }

        internal static bool IsKeyForSlot(string key, LayerKind slot)
        {
            // Without this check an empty key would equal the empty string GetFactionKey returns
            // for Value0 and count as a match.
            if (slot == LayerKind.Value0)
            {
                return false;
            }
            return string.Equals(key, GetFactionKey(slot), StringComparison.Ordinal);
        }

        /// <summary>
        /// Host takes precedence if both session flags are set; Value0 means neither role is
        /// active.
        /// </summary>
        internal static LayerKind GetLocalSlot()
        {
            if (BannerlordTogether.CoopSession.IsHost)
            {
                return LayerKind.Value1;
            }
            if (BannerlordTogether.CoopSession.IsClient)
            {
                return LayerKind.Value2;
            }
            return LayerKind.Value0;
        }

        internal static TaleWorlds.CampaignSystem.Clan FindRemoteClan()
        {
            // Outside a running campaign there is no clan list to search, so nothing is returned.
            if (TaleWorlds.CampaignSystem.Campaign.Current == null || TaleWorlds.CampaignSystem.Clan.All == null)
            {
                return null;
            }

            // Prefer explicit remote snapshot clan identity, then handshake identity.
            if (TryGetRemoteClanId(out var remoteClanId))
            {
                // The id may be a mirror key from the snapshot side or the handshake id; only an
                // exact ordinal StringId match counts.
                var exact = TaleWorlds.CampaignSystem.Clan.All.FirstOrDefault(clan => string.Equals(clan.StringId, remoteClanId, StringComparison.Ordinal));
                if (exact != null)
                {
                    return exact;
                }
            }

            // Reached when the first lookup found no clan, so a snapshot-derived mirror id with no
            // matching clan still falls back to the handshake id here; if that also has no match,
            // FirstOrDefault gives null.
            if (!string.IsNullOrEmpty(BannerlordTogether.CoopSession.RemoteClanStringId))
            {
                return TaleWorlds.CampaignSystem.Clan.All.FirstOrDefault(clan =>
                    string.Equals(clan.StringId, BannerlordTogether.CoopSession.RemoteClanStringId, StringComparison.Ordinal));
            }

            return null;
        }

        /// <summary>
        /// Rewrites "player_faction" to the remote clan id only while the sync behaviour exists and
        /// is in mode Value1; in every other case, including when no remote id is found, the key
        /// comes back unchanged.
        /// </summary>
        internal static string ResolveRemoteFactionKey(string factionKey)
        {
            if (!string.Equals(factionKey, PlayerFactionKey, StringComparison.Ordinal))
            {
                return factionKey;
            }

            var coopBehavior = BannerlordTogether.ClanModeSyncBehavior.Instance;
            if (coopBehavior == null || coopBehavior.CurrentMode != ScopeKind.Value1)
            {
                return factionKey;
            }
            return TryGetRemoteClanId(out var remoteClanId) ? remoteClanId : factionKey;
        }

        internal static string ResolveLocalFactionKey(string factionKey)
        {
            if (!string.Equals(factionKey, PlayerFactionKey, StringComparison.Ordinal))
            {
                return factionKey;
            }

            var coopBehavior = BannerlordTogether.ClanModeSyncBehavior.Instance;
            if (coopBehavior == null || coopBehavior.CurrentMode != ScopeKind.Value1)
            {
                return factionKey;
            }

            // Uses the same host-then-client precedence as GetLocalSlot; when neither role is
            // active, Value0 gives an empty key and the original key is returned.
            var localMirrorClanId = GetFactionKey(BannerlordTogether.CoopSession.IsHost
                ? LayerKind.Value1
                : BannerlordTogether.CoopSession.IsClient
                    ? LayerKind.Value2
                    : LayerKind.Value0);
            return !string.IsNullOrEmpty(localMirrorClanId) ? localMirrorClanId : factionKey;
        }

        internal static string ResolveSharedFactionKey(string factionKey)
        {
            if (!string.Equals(factionKey, PlayerFactionKey, StringComparison.Ordinal))
            {
                return factionKey;
            }

            var currentMode = BannerlordTogether.ClanModeSyncBehavior.Instance?.CurrentMode;
            // A missing behaviour gives a null mode, which fails both comparisons, so the key is
            // returned unchanged; unlike ResolveLocalFactionKey, mode Value2 is accepted as well.
            if (currentMode != ScopeKind.Value1 && currentMode != ScopeKind.Value2)
            {
                return factionKey;
            }

            // The key chosen is the local side's mirror key: the host gets the Value1 key and the
            // client the Value2 key.
            var hostMirrorClanId = GetFactionKey(BannerlordTogether.CoopSession.IsHost
                ? LayerKind.Value1
                : BannerlordTogether.CoopSession.IsClient
                    ? LayerKind.Value2
                    : LayerKind.Value0);
            return !string.IsNullOrEmpty(hostMirrorClanId) ? hostMirrorClanId : factionKey;
        }

        internal static string ResolveSnapshotFactionKey(string factionKey)
        {
            if (!string.Equals(factionKey, PlayerFactionKey, StringComparison.Ordinal))
            {
                return factionKey;
            }

            var currentMode = BannerlordTogether.ClanModeSyncBehavior.Instance?.CurrentMode;
            if (currentMode != ScopeKind.Value1 && currentMode != ScopeKind.Value2)
            {
                return factionKey;
            }

            // Same mode gate as ResolveSharedFactionKey, but the key becomes the remote clan id
            // instead of the local mirror key.
            return TryGetRemoteClanId(out var remoteClanId) ? remoteClanId : factionKey;
        }

        /// <summary>
        /// Returns true only when the clan's kingdom was changed; no-ops and failures return false.
        /// In both cases result explains the outcome. A log line is written for changes and for an
        /// unknown kingdom id, but not for the guard or already-* cases.
        /// </summary>
        internal static bool TryApplyKingdomSnapshot(
            TaleWorlds.CampaignSystem.Clan clan,
            PartyInfo snapshot,
            string source,
            out string result)
        {
            result = "";
            if (clan == null)
            {
                result = "clan-missing";
                return false;
            }

            // Only clans whose StringId carries the remote prefix are ever changed here.
            if (!IsRemoteKey(clan.StringId))
            {
                result = "not-synthetic:" + clan.StringId;
                return false;
            }

            // An empty kingdom id in the snapshot means the clan should belong to no kingdom.
            if (string.IsNullOrEmpty(snapshot.KingdomId))
            {
                // Example: a clan with no kingdom and no mercenary service gives "already-none"
                // and false; a clan in kingdom "k1" gives "k1->none" and true.
                if (clan.Kingdom == null && !clan.IsUnderMercenaryService)
                {
                    result = "already-none";
                    return false;
                }

                var oldKingdomId = clan.Kingdom?.StringId ?? "none";
                if (clan.IsUnderMercenaryService)
                {
                    clan.EndMercenaryService(true);
                }
                clan.Kingdom = null;
                result = oldKingdomId + "->none";
                DiagnosticLog2.WriteLine("[REMOTE CLAN] KingdomSnapshot source=" + source + " clan=" + clan.StringId + " " + result);
                return true;
            }

            // Kingdom ids are matched exactly and ordinally; an unknown id leaves the clan
            // untouched.
            var kingdom = TaleWorlds.CampaignSystem.Kingdom.All.FirstOrDefault(candidate =>
                string.Equals(candidate.StringId, snapshot.KingdomId, StringComparison.Ordinal));
            if (kingdom == null)
            {
                result = "kingdom-missing:" + snapshot.KingdomId;
                DiagnosticLog2.WriteLine("[REMOTE CLAN] KingdomSnapshot source=" + source + " clan=" + clan.StringId + " " + result);
                return false;
            }

            // A mercenary clan passes this test even when it already sits in the target kingdom.
            // Example: a clan in "k1" serving as a mercenary, with snapshot KingdomId "k1", has
            // its service ended and gets result "k1->k1".
            if (ReferenceEquals(clan.Kingdom, kingdom) && !clan.IsUnderMercenaryService)
            {
                result = "already:" + kingdom.StringId;
                return false;
            }

            var previousKingdomId = clan.Kingdom?.StringId ?? "none";
            if (clan.IsUnderMercenaryService)
            {
                clan.EndMercenaryService(true);
            }
            clan.Kingdom = kingdom;
            result = previousKingdomId + "->" + kingdom.StringId;
            DiagnosticLog2.WriteLine("[REMOTE CLAN] KingdomSnapshot source=" + source + " clan=" + clan.StringId + " " + result);
            return true;
        }
    }

    internal static class SessionGate
    {
        /// <summary>
        /// True only when both flags are false; when first is true, second is never looked at.
        /// </summary>
        public static bool NeitherFlagSet(bool first, bool second)
        {
            if (first)
            {
                return false;
            }
            return !second;
        }

        public static bool IsSessionReady(BannerlordTogether.CoopSessionState state)
        {
            return state == BannerlordTogether.CoopSessionState.Ready;
        }
    }
}
