/*
 * Checks the per-user registry helpers in Tools against a scratch key under the current user:
 * missing values read back as -1 and an empty string, each write returns 0, and an int written
 * under Level comes back as the text "3" from the string getter.
 */
using Helper;
using Microsoft.Win32;
using Xunit;

namespace CmUninsApoDrv.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void PerUserSettingsAreCreatedWrittenAndReadBack()
        {
            const string key = @"Software\CmUninsApoDrv.Tests";
            // Passing false means no error when the key is absent; clearing it first makes the
            // missing-value asserts hold even after a run that stopped midway.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            try
            {
                Assert.Equal(-1, Tools.GetRegistryDataInt(key, "Count"));
                Assert.Equal("", Tools.GetRegistryDataString(key, "Level"));

                Assert.Equal(0, Tools.SetRegistryDataInt(key, "Count", 7));
                Assert.Equal(0, Tools.SetRegistryDataInt(key, "Level", 3));

                Assert.Equal(7, Tools.GetRegistryDataInt(key, "Count"));
                Assert.Equal("3", Tools.GetRegistryDataString(key, "Level"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
