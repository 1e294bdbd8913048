/*
 * Keeps server-sent war party finance figures in a static cache on the client and serves them per
 * MobileParty. LogFinanceSnapshot applies each packet with a nonzero sync id to the shared store
 * and logs the stored figures. The TryGet methods map a party to its sync id and read that same
 * store. A party resolves only on a client, when its StringId is in SyncedCaravanIds, its world
 * identity is a war party, and the registry has no entry for it or the entry's authority is not
 * active. ClearCache and RemoveCacheEntry drop all entries or one.
 */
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

        internal static void LogFinanceSnapshot(ClientWarPartyFinanceSnapshotPacket packet)
        {
            // A zero sync id returns before the cache is touched, so it never gets an entry.
            if (packet.WorldPartySyncId == 0UL)
            {
                return;
            }

            _cache.Apply(packet);

            // Values are read back after Apply, so the log shows what the cache now holds rather
            // than the raw packet fields.
            int ignoredIncome;
            int ignoredExpense;
            // The false flag passed here is the same argument callers pass as consume to
            // TryGetIncome and TryGetExpense.
            _cache.TryGetIncome(packet.WorldPartySyncId, false, out ignoredIncome);
            _cache.TryGetExpense(packet.WorldPartySyncId, false, out ignoredExpense);

            int ownerIncome;
            int wage;
            _cache.TryGetOwnerIncome(packet.WorldPartySyncId, out ownerIncome);
            _cache.TryGetWage(packet.WorldPartySyncId, out wage);

            DiagnosticLog2.WriteLine(
                "[CLIENT WARPARTY] ClientWarPartyFinanceCache syncId="
                + packet.WorldPartySyncId
                + " snapshot="
                + (packet.IsSnapshot ? 1 : 0)
                + " income="
                + ignoredIncome
                + " expense="
                + ignoredExpense
                + " ownerIncome="
                + ownerIncome
                + " wage="
                + wage);
        }

        internal static bool TryGetIncome(MobileParty party, bool consume, out int income)
        {
            // Zeroing first means a failed resolve returns false with income 0; the getters below
            // follow the same pattern.
            income = 0;
            UInt64 syncId;
            if (!TryResolveSyncId(party, out syncId))
            {
                return false;
            }

            return _cache.TryGetIncome(syncId, consume, out income);
        }

        internal static bool TryGetExpense(MobileParty party, bool consume, out int expense)
        {
            expense = 0;
            UInt64 syncId;
            if (!TryResolveSyncId(party, out syncId))
            {
                return false;
            }

            return _cache.TryGetExpense(syncId, consume, out expense);
        }

        internal static bool TryGetWage(MobileParty party, out int wage)
        {
            wage = 0;
            UInt64 syncId;
            if (!TryResolveSyncId(party, out syncId))
            {
                return false;
            }

            return _cache.TryGetWage(syncId, out wage);
        }

        private static bool TryResolveSyncId(MobileParty party, out UInt64 syncId)
        {
            syncId = 0UL;
            // Casting to object forces a reference comparison and bypasses any overloaded equality
            // operator.
            if ((object)party == null) return false;
            if (!CoopSession.IsClient) return false;
            if (!CoopSession.SyncedCaravanIds.Contains(party.StringId)) return false;

            WorldPartyKind kind;
            if (!WorldPartySyncBehavior.TryGetWorldPartyIdentity(party, out syncId, out kind)) return false;
            if (kind != WorldPartyKind.WarParty) return false;

            global::TestCommands.WorldPartyRegistry.RegistryEntry entry;
            // With an active-authority registry entry this returns false and callers get 0; with
            // no entry the resolved sync id is used. syncId stays set even when false is returned.
            return !global::TestCommands.WorldPartyRegistry.TryGetEntry(syncId, out entry) || !global::TestCommands.WorldPartyRegistry.IsActiveAuthority(entry.Authority);
        }

        internal static void ClearCache()
        {
            _cache.Clear();
        }

        internal static void RemoveCacheEntry(UInt64 syncId)
        {
            _cache.Remove(syncId);
        }
    }
}
