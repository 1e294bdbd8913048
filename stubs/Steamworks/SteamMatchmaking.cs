// Stand-in for Steamworks.NET: lobbies. A lobby is a folder under the temp dir, so a lobby made
// by a host process can be listed and joined by a client process on the same machine: its owner
// alone writes lobby.json (type, joinable, limit, data), and each member holds a file in members/.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Steamworks
{
    public enum ELobbyType
    {
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqual = 0,
    }

    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterWorldwide = 3,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseFull = 4,
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
    }

    public static class SteamMatchmaking
    {
        private const ulong LobbyIdBase = 109775240000000000UL;
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "steamworks-standin", "lobbies");
        private static readonly List<KeyValuePair<string, string>> s_stringFilters = new List<KeyValuePair<string, string>>();
        private static int s_resultCountFilter = int.MaxValue;
        private static CSteamID[] s_lobbyList = Array.Empty<CSteamID>();
        private static ulong s_lastLobby;

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            var lobbyId = new CSteamID(LobbyIdBase + ((ulong)Environment.ProcessId << 16) + ++s_lastLobby);
            var result = new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobbyId.m_SteamID };
            try
            {
                Save(lobbyId, new LobbyFile
                {
                    Type = eLobbyType,
                    Joinable = true,
                    MemberLimit = cMaxMembers,
                    Owner = SteamUser.GetSteamID().m_SteamID,
                    OwnerProcessId = Environment.ProcessId,
                });
                AddMember(lobbyId);
            }
            catch (IOException)
            {
                result = new LobbyCreated_t { m_eResult = EResult.k_EResultFail };
            }

            return SteamAPI.PostCallResult(result);
        }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            s_stringFilters.Add(new KeyValuePair<string, string>(pchKeyToMatch, pchValueToMatch));
        }

        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
        {
        }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults)
        {
            s_resultCountFilter = cMaxResults;
        }

        /// <summary>Lists the public, joinable lobbies whose data matches the filters added since the last request.</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            var found = new List<CSteamID>();
            string[] folders = Directory.Exists(s_root) ? Directory.GetDirectories(s_root) : Array.Empty<string>();
            foreach (string folder in folders)
            {
                if (!ulong.TryParse(Path.GetFileName(folder), out ulong id))
                {
                    continue;
                }

                var lobbyId = new CSteamID(id);
                LobbyFile lobby = Load(lobbyId);
                if (lobby == null)
                {
                    continue;
                }

                if (!IsProcessAlive(lobby.OwnerProcessId))
                {
                    // Left behind by a process that ended without leaving it.
                    TryDelete(folder);
                    continue;
                }

                if (lobby.Type == ELobbyType.k_ELobbyTypePublic && lobby.Joinable
                    && s_stringFilters.All(filter => lobby.Data.TryGetValue(filter.Key, out string value) && value == filter.Value))
                {
                    found.Add(lobbyId);
                }
            }

            CSteamID[] list = found.Take(s_resultCountFilter).ToArray();
            s_stringFilters.Clear();
            s_resultCountFilter = int.MaxValue;
            s_lobbyList = list;
            return SteamAPI.PostCallResult(new LobbyMatchList_t { m_nLobbiesMatching = (uint)list.Length });
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            return iLobby >= 0 && iLobby < s_lobbyList.Length ? s_lobbyList[iLobby] : default;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            LobbyFile lobby = Load(steamIDLobby);
            EChatRoomEnterResponse response;
            if (lobby == null || !lobby.Joinable || !IsProcessAlive(lobby.OwnerProcessId))
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            }
            else if (GetNumLobbyMembers(steamIDLobby) >= lobby.MemberLimit)
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            }
            else
            {
                AddMember(steamIDLobby);
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            }

            return SteamAPI.PostCallResult(new LobbyEnter_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_EChatRoomEnterResponse = (uint)response,
            });
        }

        /// <summary>The lobby goes away when its last member leaves.</summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            string members = MembersFolder(steamIDLobby);
            TryDelete(Path.Combine(members, SteamUser.GetSteamID().m_SteamID.ToString()));
            if (Directory.Exists(members) && Directory.GetFiles(members).Length == 0)
            {
                TryDelete(LobbyFolder(steamIDLobby));
            }
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            LobbyFile lobby = Load(steamIDLobby);
            return lobby != null && lobby.Data.TryGetValue(pchKey, out string value) ? value : "";
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            return ChangeOwnLobby(steamIDLobby, lobby => lobby.Data[pchKey] = pchValue ?? "");
        }

        public static bool DeleteLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            return ChangeOwnLobby(steamIDLobby, lobby => lobby.Data.Remove(pchKey));
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            return ChangeOwnLobby(steamIDLobby, lobby => lobby.Joinable = bLobbyJoinable);
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            return ChangeOwnLobby(steamIDLobby, lobby => lobby.MemberLimit = cMaxMembers);
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
        {
            return Load(steamIDLobby)?.MemberLimit ?? 0;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            string members = MembersFolder(steamIDLobby);
            return Directory.Exists(members) ? Directory.GetFiles(members).Length : 0;
        }

        private sealed class LobbyFile
        {
            public ELobbyType Type { get; set; }
            public bool Joinable { get; set; }
            public int MemberLimit { get; set; }
            public ulong Owner { get; set; }
            public int OwnerProcessId { get; set; }
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>Only the owner may change a lobby, as with Steam.</summary>
        private static bool ChangeOwnLobby(CSteamID steamIDLobby, Action<LobbyFile> change)
        {
            LobbyFile lobby = Load(steamIDLobby);
            if (lobby == null || lobby.Owner != SteamUser.GetSteamID().m_SteamID)
            {
                return false;
            }

            change(lobby);
            try
            {
                Save(steamIDLobby, lobby);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static string LobbyFolder(CSteamID steamIDLobby)
        {
            return Path.Combine(s_root, steamIDLobby.m_SteamID.ToString());
        }

        private static string MembersFolder(CSteamID steamIDLobby)
        {
            return Path.Combine(LobbyFolder(steamIDLobby), "members");
        }

        private static LobbyFile Load(CSteamID steamIDLobby)
        {
            try
            {
                return JsonSerializer.Deserialize<LobbyFile>(File.ReadAllText(Path.Combine(LobbyFolder(steamIDLobby), "lobby.json")));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }

        /// <summary>Written aside and moved into place, so a reader in another process never sees half a file.</summary>
        private static void Save(CSteamID steamIDLobby, LobbyFile lobby)
        {
            string folder = LobbyFolder(steamIDLobby);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "lobby.json");
            string temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(lobby));
            File.Move(temp, path, true);
        }

        private static void AddMember(CSteamID steamIDLobby)
        {
            string members = MembersFolder(steamIDLobby);
            Directory.CreateDirectory(members);
            File.WriteAllText(Path.Combine(members, SteamUser.GetSteamID().m_SteamID.ToString()), "");
        }

        private static bool IsProcessAlive(int processId)
        {
            try
            {
                using Process process = Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
