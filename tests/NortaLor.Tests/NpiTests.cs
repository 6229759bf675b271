using System.IO;
using NortaLor.Win;
using Xunit;

namespace NortaLor.Tests
{
    public class NpiTests
    {
        // Without a usable bundled tool there is no NVIDIA tool, and the reason says which stage failed.
        [Fact]
        public void PrepareSaysWhyWhenTheBundledToolIsMissingOrBroken()
        {
            var dir = Path.Combine(Path.GetTempPath(), "npi-test-" + Path.GetRandomFileName());

            Assert.Null(Npi.Prepare(dir, () => null, out var why));
            Assert.Equal("NVIDIA Profile Inspector is missing from this build.", why);

            Assert.Null(Npi.Prepare(dir, () => new MemoryStream(new byte[] { 1, 2, 3 }), out why));
            Assert.StartsWith("NVIDIA Profile Inspector could not be unpacked: ", why);
        }
    }
}
