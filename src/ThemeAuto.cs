/*
 * Turns a theme setting into a concrete Light or Dark choice. ModeOf picks the stored mode, and
 * Resolve maps it to Light or Dark, reading the Windows registry for System and comparing against
 * sun times for Sun. For Sun, SunTimes computes a date's sunrise and sunset from coordinates that
 * EstimatedLocation guesses from the local time zone. IsDaytime and NextSunEvent build on
 * SunTimes, the latter giving the next sunrise or sunset after a moment.
 */
using System;
using System.Collections.Generic;

namespace PdfAnnotator;

public static class ThemeAuto
{
    public const string Light = "Light";
    public const string Dark = "Dark";
    public const string Sun = "Sun";
    public const string System = "System";

    public static string ModeOf(AppSettings s)
    {
        // A ThemeMode other than the four known names, null included, falls back to Theme: Dark
        // only when Theme is exactly "Dark", anything else gives Light.
        return s.ThemeMode is Light or Dark or Sun or System ? s.ThemeMode
            : s.Theme == Dark ? Dark : Light;
    }

    public static string Resolve(string mode, DateTime now)
    {
        // Light and any unrecognized mode both resolve to Light; Sun is judged at the given time,
        // while System ignores it and reads the current OS setting.
        return mode switch
        {
            Dark => Dark,
            Sun => IsDaytime(now) ? Light : Dark,
            System => SystemUsesLightTheme() ? Light : Dark,
            _ => Light,
        };
    }

    public static bool SystemUsesLightTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Light unless the value exists as an int equal to 0, so a missing key, a missing
            // value or a value of another type all count as light.
            return key?.GetValue("AppsUseLightTheme") is not int v || v != 0;
        }
        catch
        {
            // Any failure reading the registry also defaults to light.
            return true;
        }
    }

    public static bool IsDaytime(DateTime now)
    {
        var (sunrise, sunset, fixedKind) = SunTimes(now.Date);
        // On a day when the sun never sets or never rises, the fixed flag decides alone; otherwise
        // daytime runs from sunrise inclusive to sunset exclusive.
        return fixedKind ?? (now >= sunrise && now < sunset);
    }

    /// <summary>The next sunrise/sunset strictly after <paramref name="now"/>.</summary>
    public static DateTime NextSunEvent(DateTime now)
    {
        // Scans forward day by day from the date of now, checking each day's sunrise before its
        // sunset; midnight-sun and polar-night days have no events and are skipped, so 400 days
        // reaches past a whole polar season.
        for (int i = 0; i < 400; i++)
        {
            var (sunrise, sunset, fixedKind) = SunTimes(now.Date.AddDays(i));
            if (fixedKind is not null) continue;
            if (sunrise > now) return sunrise;
            if (sunset > now) return sunset;
        }
        // If no event turns up in the scan window, one day later is reported as the next time to
        // check.
        return now.AddDays(1);
    }

    /// <summary>
    /// Sunrise / sunset from coarse coordinates for <paramref name="localDate"/>.
    /// When the sun never rises or never sets that day, the day is all one kind.
    /// </summary>
    public static (DateTime Sunrise, DateTime Sunset, bool? FixedDaytime) SunTimes(DateTime localDate)
    {
        // The location is estimated again on every call from the current local time zone.
        var (latitude, longitude) = EstimatedLocation();

        const double rad = Math.PI / 180;
        const double zenith = 90.833; // standard sunrise/sunset zenith
        // gamma is the fraction of the year as an angle in radians, from which the equation of
        // time in minutes and the solar declination in radians are evaluated as short Fourier
        // series.
        var n = localDate.DayOfYear - 1;
        var gamma = 2 * Math.PI / 365 * n;
        var eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(gamma)
            - 0.032077 * Math.Sin(gamma) - 0.014615 * Math.Cos(2 * gamma)
            - 0.040849 * Math.Sin(2 * gamma));
        var decl = 0.006918 - 0.399912 * Math.Cos(gamma) + 0.070257 * Math.Sin(gamma)
            - 0.006758 * Math.Cos(2 * gamma) + 0.000907 * Math.Sin(2 * gamma)
            - 0.002697 * Math.Cos(3 * gamma) + 0.00148 * Math.Sin(3 * gamma);

        var latRad = latitude * rad;
        // Cosine of the hour angle at which the sun reaches the sunrise zenith; a value outside
        // -1..1 means no crossing that day.
        var cosH = Math.Cos(zenith * rad) / (Math.Cos(latRad) * Math.Cos(decl))
                   - Math.Tan(latRad) * Math.Tan(decl);

        // Times are counted as minutes after UTC midnight of the same calendar date; minutes below
        // zero or above a day are carried into the neighbouring date by AddMinutes.
        var midnightUtc = new DateTime(localDate.Year, localDate.Month, localDate.Day, 0, 0, 0, DateTimeKind.Utc);
        DateTime ToLocal(double minutes) => TimeZoneInfo.ConvertTimeFromUtc(
            midnightUtc.AddMinutes(minutes), TimeZoneInfo.Local);

        // Fixed days still return times on the date, a full day for midnight sun and an empty span
        // for polar night, so callers that ignore the flag see a consistent range.
        if (cosH < -1) return (localDate, localDate.AddDays(1), true);  // midnight sun
        if (cosH > 1) return (localDate, localDate, false);              // polar night

        var hourAngle = Math.Acos(cosH) / rad;
        // 720 is UTC noon in minutes and each degree of east longitude moves solar noon 4 minutes
        // earlier; at longitude 135 with eqTime 0, solar noon is 720 - 540 = 180, 03:00 UTC, and a
        // 90-degree hour angle puts sunrise 360 minutes earlier, at 06:00 local time in a UTC+9
        // zone.
        var sunriseUtc = 720 - 4 * (longitude + hourAngle) - eqTime;
        var sunsetUtc = 720 - 4 * (longitude - hourAngle) - eqTime;

        var sunrise = ToLocal(sunriseUtc);
        var sunset = ToLocal(sunsetUtc);

        // Keep these as clock times for the requested date. Converting a UTC
        // clock value can shift the date on time-zone boundaries.
        sunrise = localDate.Date + (sunrise - sunrise.Date);
        sunset = localDate.Date + (sunset - sunset.Date);
        // Once both clock times sit on the requested date, a sunset at or before sunrise belonged
        // to the following local day and is moved one day later.
        if (sunset <= sunrise) sunset = sunset.AddDays(1);
        return (sunrise, sunset, null);
    }

    /// <summary>Coarse coordinates, guessed from the capital of the active time zone.</summary>
    public static (double Latitude, double Longitude) EstimatedLocation()
    {
        var zone = TimeZoneInfo.Local;
        // Unknown zone ids fall back to latitude 35 and a longitude of 15 degrees per hour of base
        // UTC offset, clamped to -180..180; a base offset of +9 hours gives 135, and daylight
        // saving is not counted.
        return Cities.TryGetValue(zone.Id, out var city)
            ? city
            : (35, Math.Clamp(zone.BaseUtcOffset.TotalHours * 15, -180, 180));
    }

    /// <summary>
    /// Keyed by Windows time zone id, compared case-insensitively, with one latitude and longitude
    /// per zone.
    /// </summary>
    static readonly Dictionary<string, (double Latitude, double Longitude)> Cities = new(StringComparer.OrdinalIgnoreCase)
    {
        ["China Standard Time"] = (30.60, 114.30),
        ["Taipei Standard Time"] = (25.00, 121.50),
        ["Tokyo Standard Time"] = (35.70, 139.70),
        ["Korea Standard Time"] = (37.60, 127.00),
        ["Singapore Standard Time"] = (1.35, 103.80),
        ["SE Asia Standard Time"] = (13.75, 100.50),
        ["Myanmar Standard Time"] = (16.80, 96.15),
        ["Bangladesh Standard Time"] = (23.80, 90.40),
        ["Nepal Standard Time"] = (27.70, 85.30),
        ["India Standard Time"] = (28.60, 77.20),
        ["Pakistan Standard Time"] = (24.86, 67.00),
        ["Iran Standard Time"] = (35.70, 51.40),
        ["Arabian Standard Time"] = (25.20, 55.30),
        ["Arab Standard Time"] = (24.70, 46.70),
        ["Ulaanbaatar Standard Time"] = (47.90, 106.90),
        ["Vladivostok Standard Time"] = (43.10, 131.90),
        ["Russian Standard Time"] = (55.75, 37.60),
        ["Turkey Standard Time"] = (41.00, 29.00),
        ["Israel Standard Time"] = (31.80, 35.20),
        ["Egypt Standard Time"] = (30.00, 31.20),
        ["South Africa Standard Time"] = (-26.20, 28.00),
        ["GTB Standard Time"] = (37.98, 23.70),
        ["FLE Standard Time"] = (50.45, 30.50),
        ["E. Europe Standard Time"] = (47.00, 28.80),
        ["Central European Standard Time"] = (52.20, 21.00),
        ["Central Europe Standard Time"] = (50.10, 14.40),
        ["Romance Standard Time"] = (48.86, 2.35),
        ["W. Europe Standard Time"] = (50.10, 8.70),
        ["GMT Standard Time"] = (51.50, -0.13),
        ["W. Australia Standard Time"] = (-31.95, 115.86),
        ["Cen. Australia Standard Time"] = (-34.93, 138.60),
        ["E. Australia Standard Time"] = (-27.47, 153.03),
        ["AUS Eastern Standard Time"] = (-33.87, 151.21),
        ["New Zealand Standard Time"] = (-36.85, 174.76),
        ["Hawaiian Standard Time"] = (21.30, -157.90),
        ["Alaskan Standard Time"] = (61.20, -149.90),
        ["Pacific Standard Time"] = (34.05, -118.24),
        ["US Mountain Standard Time"] = (33.40, -112.10),
        ["Mountain Standard Time"] = (39.70, -105.00),
        ["Central Standard Time"] = (41.90, -87.60),
        ["Central Standard Time (Mexico)"] = (19.43, -99.13),
        ["Canada Central Standard Time"] = (50.45, -104.60),
        ["Eastern Standard Time"] = (40.70, -74.00),
        ["SA Pacific Standard Time"] = (4.70, -74.07),
        ["Atlantic Standard Time"] = (44.60, -63.60),
        ["Pacific SA Standard Time"] = (-33.45, -70.67),
        ["Argentina Standard Time"] = (-34.60, -58.40),
        ["E. South America Standard Time"] = (-23.55, -46.63),
    };
}
