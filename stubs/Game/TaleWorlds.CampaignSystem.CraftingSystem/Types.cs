// Stand-in for the game's API: crafting orders and the fast random generator.
namespace TaleWorlds.CampaignSystem.CraftingSystem
{
    /// <summary>A town's smithing order.</summary>
    public class CraftingOrder
    {
        public CraftingOrder(Hero orderOwner, int slot, int randomSeed)
        {
            OrderOwner = orderOwner;
            Slot = slot;
            RandomSeed = randomSeed;
        }

        public Hero OrderOwner { get; private set; }
        public int Slot { get; private set; }
        public int RandomSeed { get; private set; }
    }

    /// <summary>A seedable xorshift generator.</summary>
    public class MBFastRandom
    {
        private uint _x;
        private uint _y;
        private uint _z;
        private uint _w;

        public MBFastRandom() : this((uint)System.Environment.TickCount) { }

        public MBFastRandom(uint seed) { SetSeed(seed, 0u); }

        public void SetSeed(uint seed, uint seed2)
        {
            _x = seed == 0 && seed2 == 0 ? 123456789u : seed;
            _y = 362436069u ^ seed2;
            _z = 521288629u;
            _w = 88675123u ^ (seed * 2654435761u);
            for (int i = 0; i < 8; i++) NextUInt();
        }

        private uint NextUInt()
        {
            uint t = _x ^ (_x << 11);
            _x = _y;
            _y = _z;
            _z = _w;
            _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
            return _w;
        }

        public int Next() => (int)(NextUInt() & 0x7fffffff);
        public int Next(int maxValue) => maxValue <= 0 ? 0 : (int)(NextFloat() * maxValue);
        public int Next(int minValue, int maxValue) => maxValue <= minValue ? minValue : minValue + Next(maxValue - minValue);
        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);
    }
}
