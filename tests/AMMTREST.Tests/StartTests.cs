/*
 * Runs AMMTREST.exe as the host would and checks that one run posts the report once, as a card
 * with the US labels, and creates AMMTREST.log in TempDir.
 */
using System.IO;
using Xunit;

namespace AMMTREST.Tests
{
    public class StartTests
    {
        [Fact]
        public void startPostsReportAsCardAndLogs()
        {
            using (Webhook webhook = new Webhook(200))
            {
                string tempDir = TestEnv.setUp("US", webhook.m_strURL, TestEnv.TITLE);
                string report = TestEnv.writeReport(tempDir, TestEnv.FIELDS, TestEnv.ENC_UTF8);

                Assert.Equal(0, TestEnv.runExe(report));

                Assert.Single(webhook.m_listBody);
                TestEnv.assertCard(webhook.m_listBody[0], TestEnv.NAMES_US, TestEnv.FIELDS);
                Assert.True(File.Exists(Path.Combine(tempDir, "AMMTREST.log")));
            }
        }
    }
}
