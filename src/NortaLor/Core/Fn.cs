using System.Globalization;

namespace NortaLor.Core
{
    // Fortnite-specific names: its executable and the settings sections and keys it uses.
    public static class Fn
    {
        public const string Exe = "FortniteClient-Win64-Shipping.exe";
        public const string User = "/Script/FortniteGame.FortGameUserSettings";
        public const string Sg = "ScalabilityGroups";
        public const string Rhi = "D3DRHIPreference";
        public const string Perf = "PerformanceMode";  // the game's own Performance Mode switch

        // Formats a number the way the settings files store it: six decimals, invariant culture.
        public static string F(double v)
        {
            return v.ToString("0.000000", CultureInfo.InvariantCulture);
        }
    }
}
