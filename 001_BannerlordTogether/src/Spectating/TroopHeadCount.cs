namespace Spectating
{
    /// <summary>Healthy and wounded head count of one troop type in a roster.</summary>
    internal readonly struct TroopHeadCount
    {
        public TroopHeadCount(int healthy, int wounded)
        {
            Healthy = healthy;
            Wounded = wounded;
        }

        public int Healthy { get; }

        public int Wounded { get; }

        /// <summary>Total head count, healthy plus wounded.</summary>
        public int Total()
        {
            return Healthy + Wounded;
        }
    }
}
