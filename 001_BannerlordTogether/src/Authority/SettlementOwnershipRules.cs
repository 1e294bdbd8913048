/*
 * Predicates over settlement owner-change packets that decide by the new owner's clan id and by
 * whether the packet maps to the local player's clan.
 */
using System;
using TaleWorlds.CampaignSystem.Settlements;

namespace Authority
{
    internal static class SettlementOwnershipRules
    {
        internal static bool IsRebelClanName(string clanStringId)
        {
            // Ordinal suffix match; null gives false.
            return clanStringId?.EndsWith("_rebel_clan", StringComparison.Ordinal) == true;
        }

        internal static bool IsForeignRebelTakeover(BannerlordTogether.SettlementOwnerChangedPacket packet)
        {
            return !packet.MapsToLocalPlayerClan && IsRebelClanName(packet.NewOwnerClanStringId);
        }

        internal static bool IsLocalOrNonRebelOwner(BannerlordTogether.SettlementOwnerChangedPacket packet)
        {
            return packet.MapsToLocalPlayerClan || BannerlordTogether.Marriage.RemoteClanSync.IsRemoteKey(packet.NewOwnerClanStringId);
        }

        internal static bool IsSafeOwnerChange(BannerlordTogether.SettlementOwnerChangedPacket packet, ScopeKind state)
        {
            // Requires state to equal the ScopeKind default (zero) value, as well as a local owner
            // or one whose id is a remote key.
            return state == default(ScopeKind) && IsLocalOrNonRebelOwner(packet);
        }
    }
}
