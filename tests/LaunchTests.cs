/*
 * Checks AppWire's start-up through a separate process per test: the GetLaunchArguments echo, a
 * missing UI name and launch values that are not JSON.
 */
using Xunit;

namespace Torritix.SupportAssist.Client.AppWire.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void AnswersGetLaunchArgumentsWithTheLaunchValues()
        {
            // The answer is the first argument unchanged, so this string is compared exactly.
            const string launchValues = "{\"CertificatePath\":null}";
            using var appWire = new AppWireProcess(launchValues);
            appWire.Send("GetLaunchArguments", "");
            Assert.Equal(KeyValuePair.Create("GetLaunchArguments", launchValues), appWire.Receive());
        }

        [Fact]
        public void OpensNoConnectionWithoutTheUIName()
        {
            using var appWire = new AppWireProcess("{}", uiName: null);
            // OpenAsync starts the reading thread only on success, so AppWire ends by itself here.
            Assert.Contains("ERROR AppWireService: App service connection with UI failed : AppServiceUnavailable", appWire.WaitForExit());
        }

        [Fact]
        public void LogsLaunchValuesThatAreNotJson()
        {
            using var appWire = new AppWireProcess("not json");
            Assert.Contains("ERROR AppWireService: Unhandled exception : System.Text.Json.JsonException", appWire.WaitForExit());
        }
    }
}
