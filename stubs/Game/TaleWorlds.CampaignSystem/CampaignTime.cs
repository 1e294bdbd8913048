// Stand-in for the game's API: campaign time and campaign map positions.
using System;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem
{
    /// <summary>A point of campaign time, counted in ticks from the campaign's start.</summary>
    public struct CampaignTime : IComparable<CampaignTime>, IEquatable<CampaignTime>
    {
        internal static readonly long TimeTicksPerHour = 10000L;
        public const int HoursInDay = 24;
        public const int DaysInYear = 84;

        private readonly long _numTicks;

        internal CampaignTime(long numTicks) { _numTicks = numTicks; }

        internal long NumTicks => _numTicks;

        public static CampaignTime Zero => new CampaignTime(0L);
        public static CampaignTime Now => Campaign.Current?.CampaignTimeNow ?? Zero;

        public static CampaignTime Hours(float hours) => new CampaignTime((long)(hours * TimeTicksPerHour));
        public static CampaignTime Days(float days) => Hours(days * HoursInDay);
        public static CampaignTime HoursFromNow(float hours) => new CampaignTime(Now._numTicks + (long)(hours * TimeTicksPerHour));
        public static CampaignTime DaysFromNow(float days) => HoursFromNow(days * HoursInDay);
        public static CampaignTime YearsFromNow(float years) => DaysFromNow(years * DaysInYear);

        public double ToHours => (double)_numTicks / TimeTicksPerHour;
        public double ToDays => ToHours / HoursInDay;
        public double ToYears => ToDays / DaysInYear;
        public float CurrentHourInDay => (float)(ToHours % HoursInDay);
        public bool IsFuture => _numTicks > Now._numTicks;
        public bool IsPast => _numTicks < Now._numTicks;
        public float RemainingHoursFromNow => (float)((double)(_numTicks - Now._numTicks) / TimeTicksPerHour);

        public static CampaignTime operator +(CampaignTime a, CampaignTime b) => new CampaignTime(a._numTicks + b._numTicks);
        public static CampaignTime operator -(CampaignTime a, CampaignTime b) => new CampaignTime(a._numTicks - b._numTicks);
        public static bool operator <(CampaignTime a, CampaignTime b) => a._numTicks < b._numTicks;
        public static bool operator >(CampaignTime a, CampaignTime b) => a._numTicks > b._numTicks;
        public static bool operator <=(CampaignTime a, CampaignTime b) => a._numTicks <= b._numTicks;
        public static bool operator >=(CampaignTime a, CampaignTime b) => a._numTicks >= b._numTicks;
        public static bool operator ==(CampaignTime a, CampaignTime b) => a._numTicks == b._numTicks;
        public static bool operator !=(CampaignTime a, CampaignTime b) => a._numTicks != b._numTicks;

        public int CompareTo(CampaignTime other) => _numTicks.CompareTo(other._numTicks);
        public bool Equals(CampaignTime other) => _numTicks == other._numTicks;
        public override bool Equals(object obj) => obj is CampaignTime other && Equals(other);
        public override int GetHashCode() => _numTicks.GetHashCode();
        public override string ToString() => ToHours.ToString("0.##") + "h";
    }

    /// <summary>A position on the campaign map, on land or at sea.</summary>
    public struct CampaignVec2 : IEquatable<CampaignVec2>
    {
        public float x;
        public float y;
        public bool IsOnLand;

        public CampaignVec2(Vec2 position, bool isOnLand)
        {
            x = position.x;
            y = position.y;
            IsOnLand = isOnLand;
        }

        public static CampaignVec2 Zero => new CampaignVec2(new Vec2(0f, 0f), true);
        public static CampaignVec2 Invalid => new CampaignVec2(new Vec2(float.NaN, float.NaN), true);

        public float X => x;
        public float Y => y;

        public bool IsValid() => !float.IsNaN(x) && !float.IsNaN(y);
        public Vec2 ToVec2() => new Vec2(x, y);
        public float Distance(CampaignVec2 other) => ToVec2().Distance(other.ToVec2());
        public float Distance(Vec2 other) => ToVec2().Distance(other);
        public float DistanceSquared(CampaignVec2 other) => ToVec2().DistanceSquared(other.ToVec2());
        public float DistanceSquared(Vec2 other) => ToVec2().DistanceSquared(other);
        public float Length => ToVec2().Length;
        public float LengthSquared => ToVec2().LengthSquared;

        public static CampaignVec2 operator +(CampaignVec2 a, Vec2 b) => new CampaignVec2(a.ToVec2() + b, a.IsOnLand);
        public static CampaignVec2 operator -(CampaignVec2 a, Vec2 b) => new CampaignVec2(a.ToVec2() - b, a.IsOnLand);
        public static Vec2 operator -(CampaignVec2 a, CampaignVec2 b) => a.ToVec2() - b.ToVec2();
        public static bool operator ==(CampaignVec2 a, CampaignVec2 b) => a.Equals(b);
        public static bool operator !=(CampaignVec2 a, CampaignVec2 b) => !a.Equals(b);

        public bool Equals(CampaignVec2 other) => x == other.x && y == other.y && IsOnLand == other.IsOnLand;
        public override bool Equals(object obj) => obj is CampaignVec2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, IsOnLand);
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
