/*
 * Checks that a value written through IniUpdate reaches the ini file: a second FDUtilities, loaded
 * on its own, must read the new refresh rate back. The finally block writes the earlier value back
 * even when the assertion fails, so other tests keep their settings.
 */
using BraleLio;
using log4net;
using Xunit;

namespace BraleLio.Tests
{
    // The ini file is shared with the window tests.
    [Collection("UI")]
    public class FDUtilitiesTests
    {
        [Fact]
        public void SavedIniValueIsReadBackByANewInstance()
        {
            ILog log = LogManager.GetLogger(typeof(FDUtilitiesTests));
            FDUtilities utils = new FDUtilities(log);
            utils.LoadIniFile();
            string old = utils.IniGetValue(FDUtilities.IniKeys.ListRefreshRate);
            try
            {
                utils.IniUpdate(FDUtilities.IniKeys.ListRefreshRate, "250");

                // A separate instance is used so the read comes from the file it loads, not from
                // the first instance's memory.
                FDUtilities again = new FDUtilities(log);
                again.LoadIniFile();
                Assert.Equal("250", again.IniGetValue(FDUtilities.IniKeys.ListRefreshRate));
            }
            finally
            {
                utils.IniUpdate(FDUtilities.IniKeys.ListRefreshRate, old);
            }
        }
    }
}
