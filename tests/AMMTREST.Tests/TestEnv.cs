using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AMMTREST;
using Microsoft.Win32;
using Xunit;

// The code under test keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AMMTREST.Tests
{
    /// <summary>
    /// What the alerting host does before it starts AMMTREST: registry values in a scratch store,
    /// a report file in TempDir.
    /// </summary>
    internal static class TestEnv
    {
        public const string REG_PATH_ALERTMAN = @"SOFTWARE\CALTETIX\ESMAlertMan";
        public const string REG_PATH_EVENT = @"SOFTWARE\CALTETIX\NVBASE\AlertViewer\ReportTable\EventTriggerReport\EventSetting\DiskMon\00001234\MS Teams";
        public const string TITLE = "Disk alert";
        public static readonly Encoding ENC_UTF8 = new UTF8Encoding(false);
        public static readonly string[] FIELDS = { "srv01", "Monitor", "2026/12/13", "19:30:00", "DiskFull",
            "DiskMon", "Error ( 00001234 )", "Disk C: is full", "Free some space", "Error" };
        public static readonly string[] FIELDS_JP = { "サーバ01", "監視", "2026/12/13", "19:30:00", "ディスク満杯",
            "DiskMon", "エラー ( 00001234 )", "Cドライブが満杯です", "空き容量を確保してください", "エラー" };
        public static readonly string[] NAMES_US = { "Computer", "Product", "Date", "Time", "TrapName", "Source",
            "EventID", "Message", "Recovery Action", "AlertType" };
        public static readonly string[] NAMES_JP = { "コンピュータ名", "製品名", "送信日付", "送信時間", "トラップ名", "ソース名",
            "イベントID", "詳細メッセージ", "対処方法", "アラートタイプ" };

        private static readonly string m_strRoot = Path.Combine(Path.GetTempPath(), "ammtrest-tests-" + Process.GetCurrentProcess().Id);
        private static readonly string m_strRegistryStore = Path.Combine(m_strRoot, "registry");

        static TestEnv()
        {
            // Mono reads this on the first registry access, which comes after this.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", m_strRegistryStore);
        }

        /// <summary>
        /// Sets the registry anew and returns a new, empty TempDir. A null value is left out.
        /// </summary>
        public static string setUp(string installType, string url, string title, string logLevel = null, string logSize = null)
        {
            string tempDir = Path.Combine(m_strRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CALTETIX", false);
            setValues(REG_PATH_ALERTMAN, "TempDir", tempDir + @"\", "InstallType", installType);
            setValues(REG_PATH_ALERTMAN + @"\Log", "AMMTREST_L", logLevel, "AMMTREST_S", logSize);
            setValues(REG_PATH_EVENT, "WebhookURL", url, "TeamsTitle", title);
            return tempDir;
        }

        private static void setValues(string subKey, string name1, string value1, string name2, string value2)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                if (value1 != null) key.SetValue(name1, value1);
                if (value2 != null) key.SetValue(name2, value2);
                // A child process reads the store's files.
                key.Flush();
            }
        }

        /// <summary>
        /// Writes the fields as the host does: per field its byte length in the default encoding
        /// (UTF-8 under Mono) as 8 digits, then the value.
        /// </summary>
        public static string writeReport(string tempDir, string[] fields, Encoding fileEncoding)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string field in fields)
            {
                sb.Append(Encoding.UTF8.GetByteCount(field).ToString("D8")).Append(field);
            }
            return writeRaw(tempDir, sb.ToString(), fileEncoding);
        }

        public static string writeRaw(string tempDir, string content, Encoding fileEncoding)
        {
            string name = "report.rpt";
            File.WriteAllText(Path.Combine(tempDir, name), content, fileEncoding);
            return name;
        }

        /// <summary>
        /// Starts the built AMMTREST.exe under mono as the host does and returns its exit code.
        /// </summary>
        public static int runExe(string reportName)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(CTeamsReport).Assembly.Location + "\" " + reportName);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = m_strRegistryStore;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static int freePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Checks a posted MessageCard: type, context, title and the ten facts in order.
        /// </summary>
        public static void assertCard(string body, string[] names, string[] values)
        {
            Dictionary<string, object> card = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body);
            Assert.Equal("MessageCard", card["@type"]);
            Assert.Equal("https://schema.org/extensions", card["@context"]);
            Assert.Equal(TITLE, card["title"]);
            object[] sections = (object[])card["sections"];
            object[] facts = (object[])((Dictionary<string, object>)sections[0])["facts"];
            Assert.Equal(names.Length, facts.Length);
            for (int i = 0; i < facts.Length; i++)
            {
                Dictionary<string, object> fact = (Dictionary<string, object>)facts[i];
                Assert.Equal(names[i], fact["name"]);
                Assert.Equal(values[i], fact["value"]);
            }
        }
    }

    /// <summary>
    /// The Teams webhook: an HttpListener on 127.0.0.1 that keeps each body and answers a fixed
    /// status.
    /// </summary>
    internal sealed class Webhook : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        public readonly string m_strURL = "http://127.0.0.1:" + TestEnv.freePort() + "/";
        public readonly List<string> m_listBody = new List<string>();

        public Webhook(int status)
        {
            m_listener.Prefixes.Add(m_strURL);
            m_listener.Start();
            Task.Run(() => serve(status));
        }

        private void serve(int status)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    lock (m_listBody) m_listBody.Add(sr.ReadToEnd());
                }
                byte[] reply = Encoding.UTF8.GetBytes(status == 200 ? "1" : "Bad payload");
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
