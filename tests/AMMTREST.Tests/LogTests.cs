/*
 * Runs AMMTREST.exe against a local webhook and reads AMMTREST.log from each fresh TempDir,
 * checking which lines the log level lets through and how a size limit moves earlier lines to
 * AMMTREST.bak. Each test builds its registry values and report through TestEnv before starting
 * the process.
 */
using System.IO;
using Xunit;

namespace AMMTREST.Tests
{
    // The logger reads its settings once per process, so these start AMMTREST.exe.
    public class LogTests
    {
        [Theory]
        [InlineData(null, false)]
        [InlineData("15", true)]
        public void logLevelSelectsLines(string logLevel, bool detailed)
        {
            using (Webhook webhook = new Webhook(400))
            {
                // A null level leaves AMMTREST_L unset, so only the failure and result lines
                // appear; "15" adds the parameter and Start lines.
                string tempDir = TestEnv.setUp("US", webhook.m_strURL, TestEnv.TITLE, logLevel);
                string report = TestEnv.writeReport(tempDir, TestEnv.FIELDS, TestEnv.ENC_UTF8);

                TestEnv.runExe(report);

                string log = File.ReadAllText(Path.Combine(tempDir, "AMMTREST.log"));
                Assert.Contains("[sendDataToTeams] DoSerialRESTAPI_POST fail", log);
                // The webhook answers 400, so this is 0x01070190 written as hex digits, the code
                // ReportRuleTests expects for the same status.
                Assert.Contains("[sendDataToTeamsMain] sendDataToTeams result is 1070190", log);
                Assert.Equal(detailed, log.Contains("[sendDataToTeamsMain] Para is " + report));
                Assert.Equal(detailed, log.Contains("[sendDataToTeamsMain] Start"));
            }
        }

        [Fact]
        public void fullLogMovesToSingleBackup()
        {
            using (Webhook webhook = new Webhook(200))
            {
                // Each of the three standard lines of a run is longer than half of this size.
                string tempDir = TestEnv.setUp("US", webhook.m_strURL, TestEnv.TITLE, null, "120");
                string report = TestEnv.writeReport(tempDir, TestEnv.FIELDS, TestEnv.ENC_UTF8);

                TestEnv.runExe(report);

                string[] log = File.ReadAllLines(Path.Combine(tempDir, "AMMTREST.log"));
                string[] bak = File.ReadAllLines(Path.Combine(tempDir, "AMMTREST.bak"));
                // Two lines came before the final one, yet the backup holds only one, so each move
                // replaces the earlier backup.
                Assert.Single(log);
                Assert.EndsWith("[sendDataToTeamsMain] sendDataToTeams result is 0", log[0]);
                Assert.Single(bak);
                Assert.Contains("ServicePointManager.SecurityProtocol is", bak[0]);
            }
        }
    }
}
