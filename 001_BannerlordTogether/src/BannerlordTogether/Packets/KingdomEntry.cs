/*
 * One kingdom's state in a full sync: an elimination flag, the ruling clan, policy ids and three
 * integer wallet balances.
 */
namespace BannerlordTogether.Packets
{
    public struct KingdomEntry
    {
        public string StringId;
        public bool IsEliminated;
        public string RulingClanStringId;
        public string[] PolicyStringIds;
        public int TributeWallet;
        public int KingdomBudgetWallet;
        public int CallToWarWallet;
    }
}
