/*
 * Reads the allowed range for the maximum response size from the AppSettings section and the
 * site's current value from the shared per-site settings, then exposes all three rounded for
 * display. The constructor stores its inputs and calls SetMaxResponseSize once, so the three
 * properties are fixed after construction.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Globalization;
using LanriDor.Settings;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the info of the map mode including max response size information
/// </summary>
public class ResponseSizeInfoDto
{
    private readonly IConfiguration _configuration;
    private readonly ServerSite _serverSite;

    private const double ResponseSizeMinLimit = 1;
    private const double ResponseSizeMaxDefault = 100;

    public double MaxResponseSize { get; private set; }
    public double MaxResponseSizeMinVal { get; private set; }
    public double MaxResponseSizeMaxVal { get; private set; }

    public ResponseSizeInfoDto(IConfiguration configuration, ServerSite serverSite)
    {
        _configuration = configuration;
        _serverSite = serverSite;

        SetMaxResponseSize();
    }

    private void SetMaxResponseSize()
    {
        // A missing, unparsable or below-1 minimum becomes 1, so "0.5" gives 1.
        if (!double.TryParse(_configuration["AppSettings:MaxResponseSizeMinValue"], NumberStyles.Any, CultureInfo.InvariantCulture, out var vMin) || vMin < ResponseSizeMinLimit)
        {
            vMin = ResponseSizeMinLimit;
        }
        if (!double.TryParse(_configuration["AppSettings:MaxResponseSizeMaxValue"], NumberStyles.Any, CultureInfo.InvariantCulture, out var vMax))
        {
            vMax = ResponseSizeMaxDefault;
        }

        // Keeps the maximum above the minimum: a minimum of 150 with the default maximum of 100
        // gives 151.
        if (vMax <= vMin)
        {
            vMax = vMin + ResponseSizeMinLimit;
        }

        MaxResponseSizeMinVal = GetVal(vMin);
        MaxResponseSizeMaxVal = GetVal(vMax);

        var v = SFSSettings.Instance.SettingsBySites[_serverSite.Name].MaxResponseSize;
        // Zero is treated as unset: 20 is used when it lies inside the range, else the minimum.
        if (v == 0)
        {
            MaxResponseSize = (20 >= vMin && 20 <= vMax) ? GetVal(20) : GetVal(vMin);
        }
        else
        {
            MaxResponseSize = GetVal(v);
        }
    }

    private static double GetVal(double num)
    {
        // Fractions are rounded to two places, so 7.126 gives 7.13; whole values pass through
        // unchanged.
        return (num - Math.Floor(num) != 0) ? Math.Round(num, 2) : Math.Floor(num);
    }
}
