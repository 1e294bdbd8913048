/*
 * Keeps two static tables of PartyRecord: hostParties, keyed by party StringId, and
 * pendingProxies, keyed by proxy hero id. A proxy registered before its party is known waits in
 * pendingProxies. The first TryGetRecord or TryGetClientLeader for a party whose leader hero id
 * matches moves it into hostParties. ExportMetadata writes the host table as FieldCodec lines and
 * RestorePersistentMetadata parses them back into it. RecoverOrphanMetadata, on the host only,
 * builds records for unregistered lord parties that belong to a remote clan. Clear empties both
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Marriage;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.Library;

namespace Authority
{
    internal static class PartyRegistry
    {
        /// <summary>
        /// The proxy id is both the key and the record's HostProxy, with LayerKind.Value2 as owner
        /// slot. Registering the same id again replaces the earlier record.
        /// </summary>
        internal static void RegisterProxy(string proxyId, string clientLeader, string hostOwner, uint request)
        {
            if (string.IsNullOrEmpty(proxyId))
            {
                return;
            }
            pendingProxies[proxyId] = new PartyRecord(LayerKind.Value2, clientLeader, proxyId, hostOwner, request);
        }

        /// <summary>
        /// Removes only a record still pending; one already moved into hostParties stays until
        /// RemoveParty.
        /// </summary>
        internal static void UnregisterProxy(string proxyId)
        {
            if (string.IsNullOrEmpty(proxyId))
            {
                return;
            }
            pendingProxies.Remove(proxyId);
        }

        /// <summary>
        /// Checks hostParties by party id first, then pendingProxies by leader hero id. A pending
        /// match is promoted, so this method is not a pure lookup.
        /// </summary>
        internal static bool TryGetRecord(MobileParty party, out PartyRecord record)
        {
            record = default(PartyRecord);
            if (party == null)
            {
                return false;
            }
            if (hostParties.TryGetValue(party.StringId, out record))
            {
                return true;
            }
            string text = party.LeaderHero?.StringId ?? "";
            if (!string.IsNullOrEmpty(text) && pendingProxies.TryGetValue(text, out record))
            {
                // The pending entry is removed before registration, so a proxy binds to the first
                // party found with that leader. A later party led by the same hero finds nothing
                // here.
                pendingProxies.Remove(text);
                RegisterHostParty(party, record, "pending-proxy");
                return true;
            }
            return false;
        }

        internal static bool TryGetClientLeader(MobileParty party, out string clientLeader)
        {
            clientLeader = "";
            PartyRecord value;
            if (!TryGetRecord(party, out value))
            {
                return false;
            }
            // A record with an empty client leader reports false, although it may have just been
            // promoted into hostParties.
            if (string.IsNullOrEmpty(value.ClientLeader()))
            {
                return false;
            }
            clientLeader = value.ClientLeader();
            return true;
        }

        internal static void RegisterHostParty(MobileParty party, PartyRecord record, string source = "register")
        {
            if (party == null)
            {
                return;
            }
            // Overwrites any record already stored under the same party id.
            hostParties[party.StringId] = record;
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] RegisterHostParty source={source ?? ""} party={party.StringId} ownerSlot={record.OwnerSlot()} " + $"hostOwner={record.HostOwner()} hostProxy={record.HostProxy()} " + $"clientLeader={record.ClientLeader()} request={record.Request()}");
        }

        /// <summary>
        /// Same two checks as TryGetRecord, but nothing is promoted or removed.
        /// </summary>
        internal static bool IsTracked(MobileParty party)
        {
            if (party == null)
            {
                return false;
            }
            if (hostParties.ContainsKey(party.StringId))
            {
                return true;
            }
            string key = party.LeaderHero?.StringId ?? "";
            return !string.IsNullOrEmpty(key) && pendingProxies.ContainsKey(key);
        }

        internal static void RemoveParty(MobileParty party)
        {
            // Also drops a pending proxy keyed by the removed record's HostProxy. Untracked
            // parties, and pending entries never promoted, are left untouched.
            if (party != null && hostParties.TryGetValue(party.StringId, out var value))
            {
                hostParties.Remove(party.StringId);
                if (!string.IsNullOrEmpty(value.HostProxy()))
                {
                    pendingProxies.Remove(value.HostProxy());
                }
            }
        }

        internal static string ExportMetadata()
        {
            // Returns an empty string when there is no campaign or nothing is tracked.
            if (Campaign.Current == null || hostParties.Count == 0)
            {
                return "";
            }
            List<string> list = new List<string>();
            // Entries are ordered by party id with ordinal comparison, so the same table always
            // exports the same text.
            foreach (KeyValuePair<string, PartyRecord> item in hostParties.OrderBy((KeyValuePair<string, PartyRecord> pair) => pair.Key, StringComparer.Ordinal))
            {
                KeyValuePair<string, PartyRecord> entry = item;
                MobileParty mobileParty = Campaign.Current.MobileParties.FirstOrDefault((MobileParty candidate) => candidate.StringId == entry.Key);
                // Parties that are gone, inactive or not lord parties are left out of the export
                // but remain in the table.
                if (mobileParty != null && mobileParty.IsActive && mobileParty.PartyComponent is LordPartyComponent)
                {
                    PartyRecord value = entry.Value;
                    // Six fields per line: party id, owner slot as a byte number, client leader,
                    // host proxy, host owner, request. TryParseEntry reads them back in this
                    // order.
                    list.Add(FieldCodec.JoinFields(new string[] { entry.Key, ((byte)value.OwnerSlot()).ToString(), value.ClientLeader(), value.HostProxy(), value.HostOwner(), value.Request().ToString() }));
                }
            }
            return string.Join("\n", list);
        }

        /// <summary>
        /// The table is not cleared first, so restored lines add to or overwrite existing records.
        /// num counts restored lines, num2 lines whose party is missing, inactive or not a lord
        /// party, and num3 lines that fail to parse. Only num is returned.
        /// </summary>
        internal static int RestorePersistentMetadata(string data, string source)
        {
            if (string.IsNullOrWhiteSpace(data) || Campaign.Current == null)
            {
                return 0;
            }
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            string[] array = data.Split(new char[1] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in array)
            {
                if (!TryParseEntry(line.Trim(), out var persisted))
                {
                    num3++;
                    continue;
                }
                MobileParty mobileParty = FindParty(persisted);
                if (mobileParty == null || !mobileParty.IsActive || !(mobileParty.PartyComponent is LordPartyComponent))
                {
                    num2++;
                    continue;
                }
                RegisterHostParty(mobileParty, persisted.Record(), "restore:" + source);
                num++;
            }
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] RestorePersistentMetadata source={source} restored={num} missing={num2} invalid={num3}");
            return num;
        }

        internal static int RecoverOrphanMetadata(string source)
        {
            // Runs only on the host with a live campaign; otherwise nothing is recovered and 0 is
            // returned.
            if (!CoopSession.IsHost || Campaign.Current == null)
            {
                return 0;
            }
            int num = 0;
            int num2 = 0;
            List<MobileParty> list = Campaign.Current.MobileParties.ToList();
            foreach (MobileParty party in list)
            {
                // The null-conditional comparison skips null parties as well as inactive ones.
                // Already tracked parties are skipped too.
                if (party?.IsActive != true || hostParties.ContainsKey(party.StringId))
                {
                    continue;
                }
                LordPartyComponent lordPartyComponent = party.PartyComponent as LordPartyComponent;
                if (lordPartyComponent == null)
                {
                    continue;
                }
                // A remote-clan party led or owned by a native lord is counted and logged but gets
                // no record.
                if (IsRemoteClanParty(party, lordPartyComponent) && IsNativeLordParty(party, lordPartyComponent))
                {
                    num2++;
                    DiagnosticLog2.WriteLine("[CLIENT WARPARTY] RecoverOrphanMetadataSkipped source=" + source + " reason=native-lord party=" + party.StringId + " leader=" + (party.LeaderHero?.StringId ?? "none") + " leaderClan=" + (party.LeaderHero?.Clan?.StringId ?? "none") + " leaderOccupation=" + (party.LeaderHero?.CharacterObject?.Occupation.ToString() ?? "none") + " lordOwner=" + (lordPartyComponent.Owner?.StringId ?? "none") + " lordOwnerClan=" + (lordPartyComponent.Owner?.Clan?.StringId ?? "none") + " actualClan=" + (party.ActualClan?.StringId ?? "none") + " mapFaction=" + (((party.MapFaction as Clan)?.StringId) ?? (party.MapFaction?.StringId ?? "none")));
                }
                else
                {
                    if (!IsOrphanCandidate(party, lordPartyComponent))
                    {
                        continue;
                    }
                    // The leader hero is preferred over the lord owner. A party with neither is
                    // skipped without being counted.
                    Hero hero = party.LeaderHero ?? lordPartyComponent.Owner;
                    if (hero != null)
                    {
                        // Client leader and host proxy are both set to that hero's id. The host
                        // owner comes from ResolveRemoteLeaderId and the request is 0.
                        PartyRecord data = new PartyRecord(LayerKind.Value2, hero.StringId, hero.StringId, ResolveRemoteLeaderId(lordPartyComponent, hero), 0u);
                        RegisterHostParty(party, data, "orphan-recovery:" + source);
                        num++;
                    }
                }
            }
            // Logs only when at least one party was recovered or skipped.
            if (num > 0 || num2 > 0)
            {
                DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] RecoverOrphanMetadata source={source} recovered={num} " + $"skippedNativeLords={num2}");
            }
            return num;
        }

        internal static void Clear()
        {
            hostParties.Clear();
            pendingProxies.Clear();
        }

        /// <summary>
        /// Excludes the main party, CoopPartyComponent parties, and ghost parties, whether listed
        /// in the session or carrying the bt_ghost_ id prefix. Whatever remains must still be a
        /// remote-clan party.
        /// </summary>
        private static bool IsOrphanCandidate(MobileParty party, LordPartyComponent component)
        {
            if (party == MobileParty.MainParty)
            {
                return false;
            }
            if (party.PartyComponent is CoopPartyComponent)
            {
                return false;
            }
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return false;
            }
            if (party.StringId?.StartsWith("bt_ghost_", StringComparison.Ordinal) == true)
            {
                return false;
            }
            return IsRemoteClanParty(party, component);
        }

        private static bool IsRemoteClanParty(MobileParty party, LordPartyComponent component)
        {
            // True when any of four clans counts as remote: actual clan, map faction as a clan,
            // leader's clan or owner's clan.
            if (!IsRemoteClan(party.ActualClan) && !IsRemoteClan(party.MapFaction as Clan) && !IsRemoteClan(party.LeaderHero?.Clan) && !IsRemoteClan(component.Owner?.Clan))
            {
                return false;
            }
            return true;
        }

        private static bool IsRemoteClan(Clan clan)
        {
            return clan != null && RemoteClanSync.IsRemoteKey(clan.StringId);
        }

        private static bool IsNativeLordParty(MobileParty party, LordPartyComponent component)
        {
            if (!IsNativeLord(party.LeaderHero))
            {
                return IsNativeLord(component.Owner);
            }
            return true;
        }

        /// <summary>
        /// An id prefix of lord_ decides true and CharacterObject_ decides false before the
        /// occupation is read. So a CharacterObject_ hero with occupation Lord is still not native.
        /// A null hero ends with a null occupation string and false.
        /// </summary>
        private static bool IsNativeLord(Hero hero)
        {
            string text = hero?.StringId ?? "";
            if (text.StartsWith("lord_", StringComparison.Ordinal))
            {
                return true;
            }
            if (text.StartsWith("CharacterObject_", StringComparison.Ordinal))
            {
                return false;
            }
            return string.Equals(hero?.CharacterObject?.Occupation.ToString(), "Lord", StringComparison.Ordinal);
        }

        private static string ResolveRemoteLeaderId(LordPartyComponent component, Hero hero)
        {
            // Tries, in order: the leader of FindRemoteClan's clan, the leader of the first clan
            // in Clan.All with a remote key, the component owner, then the hero itself.
            return (RemoteClanSync.FindRemoteClan() ?? Clan.All.FirstOrDefault((Clan clan) => RemoteClanSync.IsRemoteKey(clan.StringId)))?.Leader?.StringId ?? component.Owner?.StringId ?? hero.StringId;
        }

        private static MobileParty FindParty(PersistedParty persisted)
        {
            MBReadOnlyList<MobileParty> mobileParties = Campaign.Current?.MobileParties;
            if (mobileParties == null)
            {
                return null;
            }
            // An exact party id match is tried first.
            MobileParty mobileParty = mobileParties.FirstOrDefault((MobileParty candidate) => candidate.StringId == persisted.PartyId());
            if (mobileParty != null)
            {
                return mobileParty;
            }
            string proxyId = persisted.Record().HostProxy();
            if (string.IsNullOrEmpty(proxyId))
            {
                return null;
            }
            // Otherwise the first lord party whose leader or owner id equals the record's
            // HostProxy is used. The restored record is then stored under that party's current id.
            return mobileParties.FirstOrDefault((MobileParty candidate) => candidate.PartyComponent is LordPartyComponent lordPartyComponent && (candidate.LeaderHero?.StringId == proxyId || lordPartyComponent.Owner?.StringId == proxyId));
        }

        private static bool TryParseEntry(string line, out PersistedParty persisted)
        {
            persisted = default(PersistedParty);
            // FieldCodec must yield the six fields that ExportMetadata writes.
            if (!FieldCodec.TrySplitFields(line, 6, out string[] split))
            {
                return false;
            }
            // The owner slot must parse as a byte, so a value such as 300 or text marks the whole
            // line invalid.
            if (!byte.TryParse(split[1], out var result))
            {
                return false;
            }
            // An unparsable request does not reject the line; it is stored as 0.
            if (!uint.TryParse(split[5], out var result2))
            {
                result2 = 0u;
            }
            PartyRecord data = new PartyRecord((LayerKind)result, split[2], split[3], split[4], result2);
            persisted = new PersistedParty(split[0], data);
            // A line with an empty party id is rejected even though every other field parsed.
            return !string.IsNullOrEmpty(persisted.PartyId());
        }

        /// <summary>
        /// Keyed by MobileParty.StringId.
        /// </summary>
        private static readonly Dictionary<string, PartyRecord> hostParties = new Dictionary<string, PartyRecord>();

        /// <summary>
        /// Keyed by the proxy hero id, which TryGetRecord matches against a party's leader hero id.
        /// </summary>
        private static readonly Dictionary<string, PartyRecord> pendingProxies = new Dictionary<string, PartyRecord>();

        /// <summary>
        /// An immutable record whose constructor turns null strings into empty ones, so the string
        /// accessors never return null.
        /// </summary>
        internal readonly struct PartyRecord
        {
            private readonly LayerKind ownerSlot;

            private readonly string clientLeader;

            private readonly string hostProxy;

            private readonly string hostOwner;

            private readonly uint request;

            public PartyRecord(LayerKind ownerSlot, string clientLeader, string hostProxy, string hostOwner, uint request)
            {
                this.ownerSlot = ownerSlot;
                this.clientLeader = clientLeader ?? "";
                this.hostProxy = hostProxy ?? "";
                this.hostOwner = hostOwner ?? "";
                this.request = request;
            }

            public LayerKind OwnerSlot()
            {
                return ownerSlot;
            }

            public string ClientLeader()
            {
                return clientLeader;
            }

            public string HostProxy()
            {
                return hostProxy;
            }

            public string HostOwner()
            {
                return hostOwner;
            }

            public uint Request()
            {
                return request;
            }
        }

        /// <summary>
        /// Pairs a persisted party id with its record. A null id becomes empty, which TryParseEntry
        /// then rejects.
        /// </summary>
        internal readonly struct PersistedParty
        {
            private readonly string partyId;

            private readonly PartyRecord record;

            public PersistedParty(string partyId, PartyRecord record)
            {
                this.partyId = partyId ?? "";
                this.record = record;
            }

            public string PartyId()
            {
                return partyId;
            }

            public PartyRecord Record()
            {
                return record;
            }
        }
    }
}
