using System;
using System.IO;

namespace NortaLor.Win
{
    /// <summary>The Windows API calls the platform and the scan need.</summary>
    public static class Native
    {
        const string Todo = "issue 5: Windows API calls";
        public static Guid ActiveScheme() { throw new NotImplementedException(Todo); }
        public static uint ReadAc(Guid scheme, Guid subgroup, Guid setting) { throw new NotImplementedException(Todo); }
        public static void WriteAc(Guid scheme, Guid subgroup, Guid setting, uint value) { throw new NotImplementedException(Todo); }
        public static void SetScheme(Guid scheme) { throw new NotImplementedException(Todo); }
        public static string Overlay() { throw new NotImplementedException(Todo); }
        public static void SetOverlay(string guid) { throw new NotImplementedException(Todo); }
        public static (int Hz, int Max, int W, int H) Display() { throw new NotImplementedException(Todo); }
        public static void SetHz(int hz) { throw new NotImplementedException(Todo); }
        public static string SpiGet(string name) { throw new NotImplementedException(Todo); }
        public static void SpiSet(string name, string value) { throw new NotImplementedException(Todo); }
        public static (bool battery, bool laptop) Power() { throw new NotImplementedException(Todo); }
        public static (bool hybrid, int l3) CpuTopology() { throw new NotImplementedException(Todo); }
        public static (double Total, double Used) Memory() { throw new NotImplementedException(Todo); }
        public static bool FlushDns() { throw new NotImplementedException(Todo); }
        public static void SettingChanged(string area) { throw new NotImplementedException(Todo); }
    }

    /// <summary>NVIDIA driver settings of the global profile.</summary>
    public sealed class Npi
    {
        const string Todo = "issue 5: NVIDIA driver settings";
        public static Npi Prepare(string toolDir, Func<Stream> bundled, out string why) { throw new NotImplementedException(Todo); }
        public static string Hash(string path) { throw new NotImplementedException(Todo); }
        public uint? ReadGlobal(uint id) { throw new NotImplementedException(Todo); }
        public void WriteGlobal(uint id, uint? value) { throw new NotImplementedException(Todo); }
    }
}
