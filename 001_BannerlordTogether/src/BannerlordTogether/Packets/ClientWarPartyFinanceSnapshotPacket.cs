/*
 * Finance figures for one war party as whole-number ints; IsSnapshot is a separate flag and
 * defaults to false when unset.
 */
namespace BannerlordTogether.Packets
{
    public struct ClientWarPartyFinanceSnapshotPacket
    {
        public ulong WorldPartySyncId;
        public int Income;
        public int Expense;
        public int OwnerIncome;
        public int Wage;
        public bool IsSnapshot;
    }
}
