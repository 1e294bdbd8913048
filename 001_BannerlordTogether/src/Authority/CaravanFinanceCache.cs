/*
 * Keeps caravan finance figures on a client, keyed by world-party sync id, as they arrive in
 * CaravanIncomePacket messages. ApplyCaravanFinance is the only writer: a snapshot overwrites the
 * current values, while a delta overwrites its nonzero fields and adds income and expense to
 * pending totals. Every party-based read goes through TryGetCachedEntry. ConsumeIncome and
 * ConsumeExpense either read the current value or drain the pending total. GetOwnerIncome and
 * GetWage only read.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether;
using BannerlordTogether.Packets;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TestCommands;
using TaleWorlds.ObjectSystem;

namespace Authority;

internal static class CaravanFinanceCache
{
    /// <summary>
    /// Income and expense hold the latest reported values, pending fields add up deltas until a
    /// consuming read zeroes them, and hasSnapshot stays true once any snapshot has arrived.
    /// </summary>
    private sealed class CaravanFinanceEntry
    {
        public int income;
        public int expense;
        public int ownerIncome;
        public int wage;
        public int pendingIncome;
        public int pendingExpense;
        public bool hasSnapshot;
    }

    /// <summary>
    /// Entries are created only by ApplyCaravanFinance, which skips sync id 0.
    /// </summary>
    private static readonly Dictionary<ulong, CaravanFinanceEntry> entries = new Dictionary<ulong, CaravanFinanceEntry>();

    internal static void ApplyCaravanFinance(CaravanIncomePacket packet)
    {
        // A zero sync id counts as unset, so the packet is dropped and no entry is created.
        if (packet.WorldPartySyncId == 0UL)
        {
            return;
        }

        var cache = GetOrCreateEntry(packet.WorldPartySyncId);
        // A snapshot clamps income, owner income and wage to at least 0 and expense to at most 0,
        // and leaves the pending totals untouched.
        if (packet.IsSnapshot)
        {
            cache.income = Math.Max(0, packet.Income);
            cache.expense = Math.Min(0, packet.Expense);
            cache.ownerIncome = Math.Max(0, packet.OwnerIncome);
            cache.wage = Math.Max(0, packet.Wage);
            cache.hasSnapshot = true;
            DiagnosticLog2.WriteLine(
                $"[CLIENT CARAVAN] ClientCaravanFinanceCache syncId={packet.WorldPartySyncId} snapshot=1 " +
                $"income={cache.income} expense={cache.expense} ownerIncome={cache.ownerIncome} wage={cache.wage} " +
                $"pendingIncome={cache.pendingIncome} pendingExpense={cache.pendingExpense}");
            return;
        }

        // Only nonzero fields update. Income deltas of 50 then 30 leave income at 30 and
        // pendingIncome at 80, while a negative income clamps to 0 and adds nothing.
        if (packet.Income != 0)
        {
            cache.income = Math.Max(0, packet.Income);
            cache.pendingIncome += Math.Max(0, packet.Income);
        }

        // Expense works the same way with the sign reversed, so only negative amounts build up in
        // pendingExpense.
        if (packet.Expense != 0)
        {
            cache.expense = Math.Min(0, packet.Expense);
            cache.pendingExpense += Math.Min(0, packet.Expense);
        }

        if (packet.OwnerIncome != 0)
        {
            cache.ownerIncome = Math.Max(0, packet.OwnerIncome);
        }

        if (packet.Wage != 0)
        {
            cache.wage = Math.Max(0, packet.Wage);
        }

        DiagnosticLog2.WriteLine(
            $"[CLIENT CARAVAN] ClientCaravanFinanceCache syncId={packet.WorldPartySyncId} snapshot=0 " +
            $"income={cache.income} expense={cache.expense} ownerIncome={cache.ownerIncome} wage={cache.wage} " +
            $"pendingIncome={cache.pendingIncome} pendingExpense={cache.pendingExpense}");
    }

    /// <summary>
    /// With consume true, the pending total is returned and zeroed, so each delta is handed out
    /// once. Otherwise the latest income is returned. The result is false without a usable entry,
    /// or when no snapshot was seen and both values are 0.
    /// </summary>
    internal static bool ConsumeIncome(MobileParty? party, bool consume, out int income)
    {
        income = 0;
        if (!TryGetCachedEntry(party, out var cache))
        {
            return false;
        }

        if (consume)
        {
            income = cache!.pendingIncome;
            cache.pendingIncome = 0;
        }
        else
        {
            income = cache!.income;
        }

        return cache.hasSnapshot || income != 0 || cache.income != 0;
    }

    /// <summary>
    /// Follows ConsumeIncome for expense values, which are always 0 or negative.
    /// </summary>
    internal static bool ConsumeExpense(MobileParty? party, bool consume, out int expense)
    {
        expense = 0;
        if (!TryGetCachedEntry(party, out var cache))
        {
            return false;
        }

        if (consume)
        {
            expense = cache!.pendingExpense;
            cache.pendingExpense = 0;
        }
        else
        {
            expense = cache!.expense;
        }

        return cache.hasSnapshot || expense != 0 || cache.expense != 0;
    }

    internal static bool GetOwnerIncome(MobileParty? party, out int ownerIncome)
    {
        ownerIncome = 0;
        if (!TryGetCachedEntry(party, out var cache))
        {
            return false;
        }

        ownerIncome = cache!.ownerIncome;
        return cache.hasSnapshot || ownerIncome != 0;
    }

    internal static bool GetWage(MobileParty? party, out int wage)
    {
        wage = 0;
        if (!TryGetCachedEntry(party, out var cache))
        {
            return false;
        }

        wage = cache!.wage;
        return cache.hasSnapshot || wage > 0;
    }

    internal static void Remove(ulong syncId)
    {
        if (syncId != 0UL)
        {
            entries.Remove(syncId);
        }
    }

    internal static void Clear()
    {
        entries.Clear();
    }

    /// <summary>
    /// Looks the sync id up directly, without the checks in TryGetCachedEntry, and returns true for
    /// any entry; snapshotSeen says whether a snapshot ever arrived.
    /// </summary>
    internal static bool TryGetSnapshot(ulong syncId, out int income, out int expense, out int ownerIncome, out int wage, out bool snapshotSeen)
    {
        income = 0;
        expense = 0;
        ownerIncome = 0;
        wage = 0;
        snapshotSeen = false;
        if (!entries.TryGetValue(syncId, out var cache))
        {
            return false;
        }

        income = cache.income;
        expense = cache.expense;
        ownerIncome = cache.ownerIncome;
        wage = cache.wage;
        snapshotSeen = cache.hasSnapshot;
        return true;
    }

    private static CaravanFinanceEntry GetOrCreateEntry(ulong syncId)
    {
        if (!entries.TryGetValue(syncId, out var cache))
        {
            cache = new CaravanFinanceEntry();
            entries[syncId] = cache;
        }

        return cache;
    }

    /// <summary>
    /// The dictionary is consulted only on a client, for a party in SyncedCaravanIds that the
    /// registry knows as a caravan, and only when its registry entry is absent or IsActiveAuthority
    /// reports its authority inactive.
    /// </summary>
    private static bool TryGetCachedEntry(MobileParty? party, out CaravanFinanceEntry? cache)
    {
        cache = null;
        if (!CoopSession.IsClient || party == null)
        {
            return false;
        }

        if (!CoopSession.SyncedCaravanIds.Contains(party.StringId))
        {
            return false;
        }

        if (!WorldPartyRegistry.TryGetRegisteredParty(party, out var syncId, out var kind)
            || kind != WorldPartyKind.Caravan)
        {
            return false;
        }

        if (WorldPartyRegistry.TryGetEntry(syncId, out var entry) && WorldPartyRegistry.IsActiveAuthority(entry.Authority))
        {
            return false;
        }

        return entries.TryGetValue(syncId, out cache);
    }
}
