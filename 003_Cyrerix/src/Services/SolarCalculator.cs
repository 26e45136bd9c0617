/*
 * Computes sunrise, sunset and solar noon in UTC for a calendar date and a location. ForDate turns
 * the date into a Julian day and then into Julian centuries, which feed the equation-of-time and
 * declination helpers. It places noon by longitude and sets sunrise and sunset symmetrically
 * around it from the hour angle. ToUtcSafe separately converts a zone's wall-clock time to UTC
 * without throwing on daylight-saving gaps or overlaps.
 */
namespace Cyrerix.Services;

/// <summary>
/// Sunrise, sunset and solar noon for a day and a location, using the NOAA algorithm, all in UTC.
/// </summary>
public static class SolarCalculator
{
    public enum DayKind
    {
        Normal,
        PolarDay,
        PolarNight
    }

    /// <summary>
    /// Sunrise and sunset are null exactly when Kind is PolarDay or PolarNight; solar noon is
    /// always set.
    /// </summary>
    public sealed record SunTimes(DateTime? SunriseUtc, DateTime? SunsetUtc, DateTime SolarNoonUtc, DayKind Kind);

    public static SunTimes ForDate(DateOnly localDate, double latitude, double longitude, TimeZoneInfo zone)
    {
        // Midnight UTC of the day; the NOAA algorithm works in degrees and solar minutes.
        var dateUtc = DateTime.SpecifyKind(localDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);

        var jd = JulianDay(localDate);
        // t counts Julian centuries of 36525 days from day 2451545.0; for 2000-01-01 JulianDay
        // gives 2451544.5, so t is -0.5/36525.
        var t = (jd - 2451545.0) / 36525.0;

        // With longitude 15 and an equation of time of 0, noon lands 660 minutes after midnight
        // UTC, at 11:00; positive (east) longitudes move noon earlier.
        var eqTime = EquationOfTime(t); // minutes
        var decl = SolarDeclination(t); // degrees

        // Solar noon in UTC: 720 − 4·longitude − eqTime.
        var noonUtc = dateUtc.AddMinutes(720.0 - 4.0 * longitude - eqTime);

        var lat = Rad(latitude);
        var dec = Rad(decl);
        const double zenith = 90.833; // 90° + 50′ for refraction and the solar diameter

        // Cosine of the hour angle at which the sun's centre reaches the zenith angle; a value
        // outside -1..1 means the sun never crosses that altitude on this day.
        var cosHaSunset = Math.Cos(Rad(zenith)) / (Math.Cos(lat) * Math.Cos(dec)) - Math.Tan(lat) * Math.Tan(dec);

        // Above 1 the sun stays below the threshold all day, below -1 it stays above it; Acos
        // would yield NaN in both cases.
        if (cosHaSunset > 1) return new SunTimes(null, null, noonUtc, DayKind.PolarNight);
        if (cosHaSunset < -1) return new SunTimes(null, null, noonUtc, DayKind.PolarDay);

        // For cosHaSunset = 0 the hour angle is 90°, i.e. 360 minutes, so sunrise falls six hours
        // before noon and sunset six hours after.
        var haMinutes = Deg(Math.Acos(cosHaSunset)) * 4.0; // hour angle in minutes (1° = 4 min)

        return new SunTimes(
            noonUtc.AddMinutes(-haMinutes),
            noonUtc.AddMinutes(haMinutes),
            noonUtc,
            DayKind.Normal);
    }

    public static DateTime ToUtcSafe(DateTime local, TimeZoneInfo zone)
    {
        // Dropping the Kind makes the zone methods read the value as a wall-clock time in zone
        // instead of by its own Kind.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

        if (zone.IsInvalidTime(local))
        {
            // Spring-forward gap (e.g. 02:xx when clocks jump 02→03): ConvertTimeToUtc would throw. The
            // nonexistent time is mapped to one hour later.
            local = local.AddHours(1);
        }

        if (zone.IsAmbiguousTime(local))
        {
            // Fall-back overlap: there are two candidate instants. The smallest offset is taken explicitly,
            // which gives the later of the two instants.
            var smallest = zone.GetAmbiguousTimeOffsets(local).Min();
            // For 02:30 with offsets +02:00 and +01:00, subtracting +01:00 gives 01:30 UTC rather
            // than 00:30.
            return DateTime.SpecifyKind(local - smallest, DateTimeKind.Utc);
        }

        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }

    // ---- NOAA helpers ----

    private static double JulianDay(DateOnly d)
    {
        var year = d.Year;
        var month = d.Month;

        // January and February count as months 13 and 14 of the previous year, so the leap day
        // falls at the end of the computed year.
        if (month <= 2)
        {
            year -= 1;
            month += 12;
        }

        var a = year / 100;
        // b is the Gregorian century correction: for year 1999, a is 19 and b is -13.
        var b = 2 - a + a / 4;

        return Math.Floor(365.25 * (year + 4716))
             + Math.Floor(30.6001 * (month + 1))
             + d.Day + b - 1524.5;
    }

    private static double EquationOfTime(double t)
    {
        var epsilon = Rad(ObliquityCorrection(t));
        var l0 = Rad(GeomMeanLongSun(t));
        var e = EccentricityEarthOrbit(t);
        var m = Rad(GeomMeanAnomalySun(t));

        var y = Math.Tan(epsilon / 2) * Math.Tan(epsilon / 2);

        var etRad = y * Math.Sin(2 * l0)
                  - 2 * e * Math.Sin(m)
                  + 4 * e * y * Math.Sin(m) * Math.Cos(2 * l0)
                  - 0.5 * y * y * Math.Sin(4 * l0)
                  - 1.25 * e * e * Math.Sin(2 * m);

        return Deg(etRad) * 4.0; // minutes
    }

    private static double SolarDeclination(double t)
    {
        var epsilon = Rad(ObliquityCorrection(t));
        var lambda = Rad(SunApparentLong(t));

        return Deg(Math.Asin(Math.Sin(epsilon) * Math.Sin(lambda)));
    }

    private static double GeomMeanLongSun(double t)
    {
        var l0 = 280.46646 + t * (36000.76983 + t * 0.0003032);
        l0 %= 360.0;

        // C# % keeps the sign of the dividend, so a negative remainder is shifted into 0..360.
        return l0 < 0 ? l0 + 360.0 : l0;
    }

    private static double GeomMeanAnomalySun(double t) => 357.52911 + t * (35999.05029 - 0.0001537 * t);

    private static double EccentricityEarthOrbit(double t) => 0.016708634 - t * (0.000042037 + 0.0000001267 * t);

    private static double SunEqOfCenter(double t)
    {
        var m = Rad(GeomMeanAnomalySun(t));

        return Math.Sin(m) * (1.914602 - t * (0.004817 + 0.000014 * t))
             + Math.Sin(2 * m) * (0.019993 - 0.000101 * t)
             + Math.Sin(3 * m) * 0.000289;
    }

    private static double SunTrueLong(double t) => GeomMeanLongSun(t) + SunEqOfCenter(t);

    private static double SunApparentLong(double t)
    {
        var omega = 125.04 - 1934.136 * t;

        return SunTrueLong(t) - 0.00569 - 0.00478 * Math.Sin(Rad(omega));
    }

    private static double MeanObliquityOfEcliptic(double t)
    {
        var seconds = 21.448 - t * (46.8150 + t * (0.00059 - t * 0.001813));

        return 23.0 + (26.0 + seconds / 60.0) / 60.0;
    }

    private static double ObliquityCorrection(double t)
    {
        var omega = 125.04 - 1934.136 * t;

        return MeanObliquityOfEcliptic(t) + 0.00256 * Math.Cos(Rad(omega));
    }

    private static double Rad(double degrees) => degrees * Math.PI / 180.0;

    private static double Deg(double radians) => radians * 180.0 / Math.PI;
}
