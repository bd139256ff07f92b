/*
 * Calls sendDataToTeamsMain in-process against a local webhook to check how a report is read and
 * which code each outcome returns. Each case writes registry values and a report file through
 * TestEnv, then compares the return code and the bodies the webhook kept. A good report returns 0
 * and posts one card, a failed post returns a code with the retry bit set, and rejected input
 * returns 0x02000000 with nothing posted.
 */
using System.Text;
using Xunit;

namespace AMMTREST.Tests
{
    public class ReportRuleTests
    {
        private static readonly Encoding ENC_SJIS = Encoding.GetEncoding("shift_jis");

        // Japanese unless InstallType is "US" in any case; a Japanese report is read as Shift_JIS.
        [Theory]
        [InlineData("JAPAN", true)]
        [InlineData(null, true)]
        [InlineData("us", false)]
        public void installTypeSelectsLabelsAndEncoding(string installType, bool isJP)
        {
            using (Webhook webhook = new Webhook(200))
            {
                string tempDir = TestEnv.setUp(installType, webhook.m_strURL, TestEnv.TITLE);
                // Header lengths stay UTF-8 byte counts whatever the file encoding, and the fields
                // must still come back intact.
                string report = TestEnv.writeReport(tempDir, TestEnv.FIELDS_JP, isJP ? ENC_SJIS : TestEnv.ENC_UTF8);

                Assert.Equal(0, CTeamsReport.sendDataToTeamsMain(report));

                Assert.Single(webhook.m_listBody);
                TestEnv.assertCard(webhook.m_listBody[0], isJP ? TestEnv.NAMES_JP : TestEnv.NAMES_US, TestEnv.FIELDS_JP);
            }
        }

        // Retry bit, WebExceptionStatus in bits 16-23, HTTP status in the low 16 bits.
        [Theory]
        [InlineData(400, 0x01070190)]
        [InlineData(0, 0x01020000)]
        public void failedPostGivesRetryCode(int httpStatus, int expected)
        {
            using (Webhook webhook = new Webhook(httpStatus))
            {
                // Status 0: nothing listens on the URL.
                string url = httpStatus == 0 ? "http://127.0.0.1:" + TestEnv.freePort() + "/" : webhook.m_strURL;
                string tempDir = TestEnv.setUp("US", url, TestEnv.TITLE);
                string report = TestEnv.writeReport(tempDir, TestEnv.FIELDS, TestEnv.ENC_UTF8);

                // For 400: retry bit 0x01000000, ProtocolError (7) as 0x070000, and 0x0190; the
                // closed port gives ConnectFailure (2) and no HTTP status.
                Assert.Equal(expected, CTeamsReport.sendDataToTeamsMain(report));
            }
        }

        [Theory]
        [InlineData("no parameter")]
        [InlineData("no report file")]
        [InlineData("header not a number")]
        [InlineData("file shorter than its lengths")]
        [InlineData("no webhook setting")]
        [InlineData("title over 50")]
        public void badInputIsDiscardedWithoutPost(string fault)
        {
            using (Webhook webhook = new Webhook(200))
            {
                string title = fault == "title over 50" ? new string('T', 51) : TestEnv.TITLE;
                string tempDir = TestEnv.setUp("US", fault == "no webhook setting" ? null : webhook.m_strURL, title);
                string report = TestEnv.writeReport(tempDir, TestEnv.FIELDS, TestEnv.ENC_UTF8);
                if (fault == "no parameter")
                {
                    report = null;
                }
                else if (fault == "no report file")
                {
                    report = "missing.rpt";
                }
                else if (fault == "header not a number")
                {
                    // The 'X' in the first header is not a digit, so no length can be read.
                    TestEnv.writeRaw(tempDir, "0000000Xsrv01", TestEnv.ENC_UTF8);
                }
                else if (fault == "file shorter than its lengths")
                {
                    // The first field takes 5 characters; the second header then asks for 10, but
                    // only 7 remain.
                    TestEnv.writeRaw(tempDir, "00000005srv0100000010Monitor", TestEnv.ENC_UTF8);
                }

                // Every fault returns this same code, without the retry bit that failed posts
                // carry.
                Assert.Equal(0x02000000, CTeamsReport.sendDataToTeamsMain(report));

                Assert.Empty(webhook.m_listBody);
            }
        }
    }
}
