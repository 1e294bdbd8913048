namespace Spectating
{
    /// <summary>A troop type and how many of it (of which wounded) to add to a roster.</summary>
    internal readonly struct TroopChoice
    {
        private readonly string troopId;
        private readonly int count;
        private readonly int woundedCount;

        public TroopChoice(string troopId, int count, int woundedCount)
        {
            this.troopId = troopId ?? "";
            this.count = count;
            this.woundedCount = woundedCount;
        }

        /// <summary>Troop character string id.</summary>
        public string TroopId()
        {
            return troopId;
        }

        /// <summary>Number of troops, wounded included.</summary>
        public int Count()
        {
            return count;
        }

        /// <summary>How many of them are wounded.</summary>
        public int WoundedCount()
        {
            return woundedCount;
        }
    }
}
