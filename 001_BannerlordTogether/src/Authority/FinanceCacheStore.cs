using System;
using System.Collections.Generic;
using BannerlordTogether.Packets;

namespace Authority;

/// <summary>
/// Client-side war party finance figures from host packets, keyed by world party sync id. Works
/// like CaravanFinanceCache: a snapshot replaces the figures, a delta changes only its nonzero
/// fields and adds up pending income and expense until a consuming read drains them.
/// </summary>
internal sealed class FinanceCacheStore
{
    private sealed class Entry
    {
        public int income;
        public int expense;
        public int ownerIncome;
        public int wage;
        public int pendingIncome;
        public int pendingExpense;
        public bool hasSnapshot;
    }

    private readonly Dictionary<ulong, Entry> entries = new Dictionary<ulong, Entry>();

    /// <summary>Applies a snapshot or delta.</summary>
    internal void Apply(ClientWarPartyFinanceSnapshotPacket packet)
    {
        if (!entries.TryGetValue(packet.WorldPartySyncId, out var cache))
        {
            cache = new Entry();
            entries[packet.WorldPartySyncId] = cache;
        }

        if (packet.IsSnapshot)
        {
            cache.income = Math.Max(0, packet.Income);
            cache.expense = Math.Min(0, packet.Expense);
            cache.ownerIncome = Math.Max(0, packet.OwnerIncome);
            cache.wage = Math.Max(0, packet.Wage);
            cache.hasSnapshot = true;
            return;
        }

        if (packet.Income != 0)
        {
            cache.income = Math.Max(0, packet.Income);
            cache.pendingIncome += Math.Max(0, packet.Income);
        }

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
    }

    /// <summary>Income: with consume, the pending total, which is then reset; otherwise the last income.</summary>
    internal bool TryGetIncome(ulong syncId, bool consume, out int income)
    {
        income = 0;
        if (!entries.TryGetValue(syncId, out var cache))
        {
            return false;
        }

        if (consume)
        {
            income = cache.pendingIncome;
            cache.pendingIncome = 0;
        }
        else
        {
            income = cache.income;
        }

        return cache.hasSnapshot || income != 0 || cache.income != 0;
    }

    /// <summary>Expense, read like income; expense figures are zero or negative.</summary>
    internal bool TryGetExpense(ulong syncId, bool consume, out int expense)
    {
        expense = 0;
        if (!entries.TryGetValue(syncId, out var cache))
        {
            return false;
        }

        if (consume)
        {
            expense = cache.pendingExpense;
            cache.pendingExpense = 0;
        }
        else
        {
            expense = cache.expense;
        }

        return cache.hasSnapshot || expense != 0 || cache.expense != 0;
    }

    /// <summary>Owner income.</summary>
    internal bool TryGetOwnerIncome(ulong syncId, out int ownerIncome)
    {
        ownerIncome = 0;
        if (!entries.TryGetValue(syncId, out var cache))
        {
            return false;
        }

        ownerIncome = cache.ownerIncome;
        return cache.hasSnapshot || ownerIncome != 0;
    }

    /// <summary>Wage.</summary>
    internal bool TryGetWage(ulong syncId, out int wage)
    {
        wage = 0;
        if (!entries.TryGetValue(syncId, out var cache))
        {
            return false;
        }

        wage = cache.wage;
        return cache.hasSnapshot || wage > 0;
    }

    /// <summary>Removes one party's figures.</summary>
    internal void Remove(ulong syncId)
    {
        entries.Remove(syncId);
    }

    /// <summary>Removes every party's figures.</summary>
    internal void Clear()
    {
        entries.Clear();
    }
}
