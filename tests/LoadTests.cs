using System.Text.RegularExpressions;
using HowToFishDirect;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingPatchesRegistersAndMakesAnInstallId()
        {
            using (var run = new Run())
            {
                Assert.True(Plugin.PatchesCriticalOk);
                Assert.True(Plugin.PatchesOptionalOk);
                Assert.True(Plugin.SerializersOk);
                Assert.Matches(new Regex(@"InstallId = [0-9a-f]{32}\n"), run.ConfigText);
            }
        }
    }
}
