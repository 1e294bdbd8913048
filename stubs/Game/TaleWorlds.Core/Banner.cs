// Stand-in for the game's API: a clan's or formation's banner, kept as its code and colours.
namespace TaleWorlds.Core
{
    public class Banner
    {
        private const uint DefaultColor = 0xFFFFFFFF;

        public Banner(string bannerCode)
            : this(bannerCode, DefaultColor, DefaultColor)
        {
        }

        public Banner(string bannerCode, uint color1, uint color2)
        {
            BannerCode = bannerCode;
            PrimaryColor = color1;
            SecondaryColor = color2;
        }

        public string BannerCode { get; private set; }
        private uint PrimaryColor { get; }
        private uint SecondaryColor { get; }

        public void Deserialize(string bannerCode)
        {
            BannerCode = bannerCode;
        }

        public uint GetPrimaryColor() => PrimaryColor;
        public uint GetSecondaryColor() => SecondaryColor;
    }
}
