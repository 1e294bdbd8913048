using System;
using BannerlordTogether;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;

namespace Diagnostics
{
    // Client-side cache of server-authored war party finance figures.
    internal static class WarPartyFinanceBridge
    {
        private static readonly global::Authority.FinanceCacheStore _cache = new global::Authority.FinanceCacheStore();

        internal static void LogFinanceSnapshot(ClientWarPartyFinanceSnapshotPacket aa)
        {
            // A sync id of zero marks an unidentified party, so the packet is dropped before it
            // reaches the cache.
            if (aa.WorldPartySyncId == 0UL)
            {
                return;
            }

            _cache.Apply(aa);

            int ignoredIncome;
            int ignoredExpense;
            // The false flag passed here is the same argument callers pass as ab to TryGetIncome
            // and TryGetExpense.
            _cache.TryGetIncome(aa.WorldPartySyncId, false, out ignoredIncome);
            _cache.TryGetExpense(aa.WorldPartySyncId, false, out ignoredExpense);

            int ownerIncome;
            int wage;
            _cache.TryGetOwnerIncome(aa.WorldPartySyncId, out ownerIncome);
            _cache.TryGetWage(aa.WorldPartySyncId, out wage);

            // Only logs the cached values; no local gold or troops are changed.
            DiagnosticLog2.WriteLine(
                "[CLIENT WARPARTY] ClientWarPartyFinanceCache syncId="
                + aa.WorldPartySyncId
                + " snapshot="
                + (aa.IsSnapshot ? 1 : 0)
                + " income="
                + ignoredIncome
                + " expense="
                + ignoredExpense
                + " ownerIncome="
                + ownerIncome
                + " wage="
                + wage);
        }

        internal static bool TryGetIncome(MobileParty aa, bool ab, out int ac)
        {
            // The out value is zeroed first so callers read zero whenever resolution or lookup
            // fails.
            ac = 0;
            UInt64 ad;
            if (!TryResolveSyncId(aa, out ad))
            {
                return false;
            }

            return _cache.TryGetIncome(ad, ab, out ac);
        }

        internal static bool TryGetExpense(MobileParty aa, bool ab, out int ac)
        {
            ac = 0;
            UInt64 ad;
            if (!TryResolveSyncId(aa, out ad))
            {
                return false;
            }

            return _cache.TryGetExpense(ad, ab, out ac);
        }

        internal static bool TryGetOwnerIncome(MobileParty aa, out int ab)
        {
            ab = 0;
            UInt64 ac;
            if (!TryResolveSyncId(aa, out ac))
            {
                return false;
            }

            return _cache.TryGetWage(ac, out ab);
        }

        private static bool TryResolveSyncId(MobileParty aa, out UInt64 ab)
        {
            ab = 0UL;
            if ((object)aa == null) return false;
            if (!CoopSession.IsClient) return false;
            // Only parties listed in the synced caravan ids are answered from the cache; any other
            // party gets false with a zero result.
            if (!CoopSession.SyncedCaravanIds.Contains(aa.StringId)) return false;

            WorldPartyKind ac;
            if (!WorldPartySyncBehavior.TryGetWorldPartyIdentity(aa, out ab, out ac)) return false;
            // Identities of any other world party kind are rejected, so only war parties resolve
            // to a sync id.
            if (ac != WorldPartyKind.WarParty) return false;

            global::TestCommands.WorldPartyRegistry.RegistryEntry ad;
            // A registered party is resolved only when its registry authority is not active
            // locally; an unregistered id still resolves, so cached figures answer for it.
            return !global::TestCommands.WorldPartyRegistry.TryGetEntry(ab, out ad) || !global::TestCommands.WorldPartyRegistry.IsActiveAuthority(ad.Authority);
        }

        internal static void ClearCache()
        {
            _cache.Clear();
        }

        internal static void RemoveCacheEntry(UInt64 aa)
        {
            _cache.Remove(aa);
        }
    }
}
