/*
 * Holds shared serializer options: web defaults, case-insensitive property matching and compact
 * output.
 */
using System.Text.Json;

namespace VelriVio.Launcher.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };
}
