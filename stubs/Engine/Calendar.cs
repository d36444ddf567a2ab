/*
 * Stand-in game engine: the calendar (a fixed-speed clock over months of the world file's length;
 * seasons by the year's fraction with equinox and solstice bounds; sun and moon from the hour and a
 * moon cycle of eight days), the weather that /weather sets, and the ambient fog values.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace StandIn
{
    public partial class Calendar : IClientGameCalendar
    {
        public int DaysPerMonth = 9;
        public double TotalHoursValue;

        public float CalendarSpeedMul { get; set; } = 0.5f;
        public float SpeedOfTime { get; set; } = 60f;
        public float HoursPerDay => 24f;
        public double TotalHours => TotalHoursValue;
        public double TotalDays => TotalHoursValue / HoursPerDay;
        public int DaysPerYear => 12 * DaysPerMonth;
        public int DayOfYear => (int)(TotalDays % DaysPerYear);
        public float HourOfDay => (float)(TotalHoursValue % HoursPerDay);
        public int Month => DayOfYear / DaysPerMonth + 1;
        public double YearRel => TotalDays % DaysPerYear / DaysPerYear;

        /// <summary>Sets the clock to a month (1-12), day of that month (1..) and hour of the first year.</summary>
        public void Set(int month, int day, double hour) =>
            TotalHoursValue = (((month - 1) * DaysPerMonth + (day - 1)) * (double)HoursPerDay) + hour;

        public void Advance(float dt) => TotalHoursValue += dt * SpeedOfTime * CalendarSpeedMul / 3600.0;

        /// <summary>0..8 through the moon's eight-day cycle; 4 is full moon.</summary>
        public double MoonPhaseExact => TotalDays / 8.0 % 1.0 * 8.0;
        public float MoonPhaseBrightness => (float)((1 - Math.Cos(MoonPhaseExact / 8.0 * Math.PI * 2)) / 2);

        double SunAngle => (HourOfDay - 6) / 24.0 * Math.PI * 2;

        /// <summary>The direction to the sun: rising in the east (+X) at 6, highest at 12, setting in the west at 18.</summary>
        public Vec3f SunPosition() => new Vec3f((float)Math.Cos(SunAngle), (float)Math.Sin(SunAngle), 0.2f).Normalize();

        public float GetDayLightStrength(double x, double z) => GameMath.Clamp(0.55f + (float)Math.Sin(SunAngle) * 1.2f, 0.05f, 1f);

        /// <summary>The moon trails the sun by its phase: new moon with the sun, full moon opposite.</summary>
        public Vec3f GetMoonPosition(Vec3d position, double totaldays)
        {
            double a = SunAngle + MoonPhaseExact / 8.0 * Math.PI * 2;
            return new Vec3f((float)Math.Cos(a), (float)Math.Sin(a), -0.2f).Normalize();
        }

        public float GetSeasonRel(BlockPos pos) => (float)YearRel;

        public EnumSeason GetSeason(BlockPos pos)
        {
            float r = GetSeasonRel(pos);
            if (r >= 0.2164f && r < 0.4685f) return EnumSeason.Spring;
            if (r >= 0.4685f && r < 0.726f) return EnumSeason.Summer;
            if (r >= 0.726f && r < 0.9726f) return EnumSeason.Fall;
            return EnumSeason.Winter;
        }
    }

    /// <summary>What /weather sets: precipitation 0..1, its type (auto picks by temperature), temperature, wind, lightning.</summary>
    public partial class Weather
    {
        public float Precip;
        public EnumPrecipitationType Type = EnumPrecipitationType.Auto;
        public float Temperature = 12f;
        public float Wind = 0.2f;
        public float Lightning;

        public EnumPrecipitationType PrecType(float temperature, float snowThreshold) =>
            Type != EnumPrecipitationType.Auto ? Type : temperature < snowThreshold - 3f ? EnumPrecipitationType.Snow : EnumPrecipitationType.Rain;
    }

    public partial class Ambient : IAmbientManager
    {
        public Vec3f BlendedAmbientColor { get; } = new Vec3f(0.5f, 0.55f, 0.6f);
        public float BlendedFlatFogDensity { get; set; }
        public float BlendedFlatFogYPosForShader { get; set; } = 60f;
        public Vec4f BlendedFogColor { get; } = new Vec4f(0.6f, 0.65f, 0.7f, 1f);
        public float BlendedFogDensity { get; set; } = 0.002f;
        public float BlendedFogMin { get; set; }
    }
}
