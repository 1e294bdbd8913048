// Stand-in for Steamworks.NET: the signed-in user. Each process is its own stand-in user, whose
// id is made from the process id, so a host and a client on one machine are two users.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    public static class SteamUser
    {
        private const ulong IndividualAccountBase = 76561197960265728UL;

        public static CSteamID GetSteamID()
        {
            return new CSteamID(IndividualAccountBase + (ulong)Environment.ProcessId);
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            return Environment.UserName;
        }
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultLimitExceeded = 25,
    }
}
