/*
 * Appends timestamped lines to AMMTREST.log in the alert manager temporary directory. The path,
 * level threshold and size limit are read from the registry on first use. Each log call takes a
 * shared lock, filters by level and rotates the file to AMMTREST.bak when the next line would go
 * past the size limit. It then appends the line and closes the file. Exceptions while writing are
 * swallowed.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;


namespace CALTETIX.ESMPRO.AM.Common.Logger
{
    /// <summary>
    /// AM共通ロガークラス
    /// </summary>
    internal class Logger
    {
        /// <summary>
        /// ロガーレベル
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// エラー
            /// </summary>
            REPORT_LEVEL_ERROR = 0,
            /// <summary>
            /// 標準
            /// </summary>
            REPORT_LEVEL_STANDARD = 1,
            /// <summary>
            /// トレース
            /// </summary>
            REPORT_LEVEL_TRACE = 5,
            /// <summary>
            /// デバッグ
            /// </summary>
            REPORT_LEVEL_DEBUG = 10,
            /// <summary>
            /// 詳細
            /// </summary>
            REPORT_LEVEL_DETAIL = 15
        }

        private static readonly string AMRegKeyRoot = "SOFTWARE\\CALTETIX\\ESMAlertMan";
        private static string LOG_FILE_NAME = "AMMTREST.log";
        private static string BAK_FILE_NAME = "AMMTREST.bak";
        /// <summary>
        /// Names of the level and size values read under REG_LOG.
        /// </summary>
        private static string LOG_LEVEL_KEY = "AMMTREST_L";
        private static string LOG_SIZE_KEY = "AMMTREST_S";
        /// <summary>
        /// Default size limit, 1 MiB, used when AMMTREST_S is missing or not a number.
        /// </summary>
        private static uint DEFAULT_LOG_SIZE = 1048576u;
        private static string REG_LOG = "SOFTWARE\\CALTETIX\\ESMAlertMan\\Log";
        /// <summary>
        /// ロガーレベル
        /// </summary>
        private static uint logLevel;
        /// <summary>
        /// ロガーサイズ
        /// </summary>
        private static Int64 logSize;
        /// <summary>
        /// ロガーロックオブジェクト
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// ロガーファイルパス
        /// </summary>
        private static string logFilePath = string.Empty;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private Logger()
        {
        }

        /// <summary>
        /// ロガー初期化
        /// </summary>
        private static void init()
        {
            // Called from log, under its lock, while logFilePath is empty. The file name is always
            // appended, so the path is non-empty afterwards and init runs once per process. The
            // name is appended directly, so the log lands inside TempDir only when that value ends
            // with a separator.
            bool getRegStatus = false;
            object valStr;

            //ファイル名
            logFilePath = getAMTempDir() + LOG_FILE_NAME;

            //ログ出力レベル
            getRegStatus = getRegData(REG_LOG, LOG_LEVEL_KEY, Logger.LogLevel.REPORT_LEVEL_STANDARD, out valStr);
            // A missing value yields the STANDARD default, and a value that does not parse as an
            // unsigned number falls back to STANDARD as well.
            if (getRegStatus)
            {
                getRegStatus = UInt32.TryParse(valStr.ToString(), out logLevel);
            }
            if (!getRegStatus)
            {
                logLevel = (uint)Logger.LogLevel.REPORT_LEVEL_STANDARD;
            }

            //ログ出力サイズ
            getRegStatus = getRegData(REG_LOG, LOG_SIZE_KEY, DEFAULT_LOG_SIZE, out valStr);
            // The size value follows the same rule: missing or unparsable falls back to
            // DEFAULT_LOG_SIZE.
            if (getRegStatus)
            {
                getRegStatus = Int64.TryParse(valStr.ToString(), out logSize);

            }
            if (!getRegStatus)
            {
                logSize = DEFAULT_LOG_SIZE;
            }
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="str">ログ内容</param>
        public static void log(string str)
        {
            log(Logger.LogLevel.REPORT_LEVEL_STANDARD, str);
        }

        /// <summary>
        /// ログ出力(ログレベル指定)
        /// </summary>
        /// <param name="level">ログ出力レベル</param>
        /// <param name="str">ログ内容</param>
        public static void log(LogLevel level, string str)
        {
            StreamWriter w = null;
            lock (locker)
            {
                if (logFilePath.Equals(String.Empty))
                {
                    init();
                }
                // Lower numbers matter more: a line is written when its level is at or below the
                // threshold. The default of 1 writes ERROR and STANDARD lines and drops TRACE (5),
                // DEBUG (10) and DETAIL (15).
                if ((int)level > logLevel)
                {
                    return;
                }

                try
                {
                    DateTime cur = DateTime.Now;
                    int tid = Thread.CurrentThread.ManagedThreadId;
                    string format = cur.ToString() + ":" + string.Format("{0:d3}", cur.Millisecond) + "(" + tid.ToString() + ")" + ":" + str;
                    if (System.IO.File.Exists(logFilePath))
                    {
                        FileInfo fs = new FileInfo(logFilePath);
                        // Compares the bytes already in the file plus the character count of the
                        // new line against logSize. When the sum exceeds it, the current log
                        // replaces any earlier .bak, and AppendText below starts a fresh file.
                        if (fs.Length + format.Length > logSize)
                        {
                            string bakPath = getAMTempDir() + BAK_FILE_NAME;
                            if (System.IO.File.Exists(bakPath))
                            {
                                File.Delete(bakPath);
                            }
                            fs.MoveTo(bakPath);
                        }
                    }

                    // The file is opened and closed for every line, so nothing stays open between
                    // calls.
                    w = System.IO.File.AppendText(logFilePath);
                    w.WriteLine(format);
                    w.Flush();
                }
                catch (Exception)
                {
                    // Write errors are dropped so that logging cannot fail the caller.
                    return;
                }
                finally
                {
                    if (w != null)
                    {
                        w.Close();
                    }
                }
            }
        }

        /// <summary>
        /// :get Registry value
        /// </summary>
        /// <param name="subKey">path</param>
        /// <param name="name">regist key name</param>
        /// <param name="defaultValue">default value</param>
        /// <param name="value">regist value</param>
        /// <returns></returns>
        private static bool getRegData(string subKey, string name, object defaultValue, out object value)
        {
            Microsoft.Win32.RegistryKey Key;
            Microsoft.Win32.RegistryKey cKey = null;

            value = defaultValue;
            Key = Microsoft.Win32.Registry.LocalMachine;
            try
            {
                // OpenSubKey returns null for a missing key, so GetValue then throws and the
                // method returns false with value left at the default.
                cKey = Key.OpenSubKey(subKey);
                value = cKey.GetValue(name, defaultValue);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (cKey != null)
                {
                    cKey.Close();
                }
                Key.Close();
            }

            return true;
        }

        /// <summary>
        /// get ESMAlertMan Temporary dir
        /// </summary>
        /// <returns></returns>
        public static string getAMTempDir()
        {
            // Returns the empty default when the key or value is absent, since the result of
            // getRegData is not checked.
            object value;
            getRegData(AMRegKeyRoot, "TempDir", "", out value);
            return value.ToString();
        }
    }
}
