/*
 * Turns a temporary alert report file into a Microsoft Teams MessageCard and posts it to a
 * webhook. sendDataToTeamsMain runs the steps in a fixed order. Initialization resets the static
 * fields and picks Japanese or US fact names. getRptDataFromTmpFL reads the file, and
 * makeValueList splits it into ten length-prefixed values and picks out the source and event ID.
 * getReportURL uses those two to find the webhook URL and title in the registry, createReportData
 * builds the JSON and sendDataToTeams posts it. Each step reads static fields written by the steps
 * before it, so the order cannot change.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text;
using System.IO;
using CALTETIX.ESMPRO.AM.Common.Logger;
namespace AMMTREST
{
    //
    // CTeamsReport
    // @brief Send report to Teams.
    //
    public class CTeamsReport
    {
        // レポートデータ構成列挙型定義
        private enum RPTDATA_INDEX
        {
            /// <summary>
            /// Order must match both the field order in the report file and the order of
            /// tagNameList_JP/US, because makeValueList and createReportData use these values as
            /// list indexes; END gives the field count, ten.
            /// </summary>
            COMPUTER = 0,  // index of computer value
            PRODUCT,       // index of product value
            DATE,          // index of date value
            TIME,          // index of time value
            TRAPNAME,      // index of trap name value
            SOURCE,        // index of source value
            EVENTID,       // index of event ID value
            MESSAGE,       // index of message value
            ACTION,        // index of action value
            ALERTTYPE,     // index of alert type value
            END            // end of values
        }
        // RPTDATA_INDEX     : report data index

        // private定義
        // レジストリ
        private static readonly string REG_PATH_ALERTMAN = @"SOFTWARE\CALTETIX\ESMAlertMan";
        private static readonly string REG_VALUE_TEMPDIR = @"TempDir";
        private static readonly string REG_VALUE_INSTALLTYPE = @"InstallType";
        private static readonly string REG_VALUE_INSTALLTYPE_JP = @"JAPAN";
        private static readonly string REG_VALUE_INSTALLTYPE_US = @"US";
        /// <summary>
        /// Per-event Teams settings are looked up below this key as &lt;source&gt;\&lt;event
        /// ID&gt;\MS Teams; see getReportURL.
        /// </summary>
        private static readonly string REG_PATH_EVTTRG = @"SOFTWARE\CALTETIX\NVBASE\AlertViewer\ReportTable\EventTriggerReport\EventSetting";
        private static readonly string REG_PATH_MSTEAMS = @"MS Teams";
        private static readonly string REG_VALUE_WEBURL = @"WebhookURL";
        private static readonly string REG_VALUE_TITLE = @"TeamsTitle";

        // 言語リスト
        private static string[] tagNameList_JP = { "コンピュータ名", "製品名", "送信日付", "送信時間", "トラップ名", "ソース名",
            "イベントID", "詳細メッセージ", "対処方法", "アラートタイプ", };
        /// <summary>
        /// Both name lists hold ten entries, one per RPTDATA_INDEX value before END, in the same
        /// order.
        /// </summary>
        private static string[] tagNameList_US = { "Computer", "Product", "Date", "Time", "TrapName", "Source",
            "EventID", "Message", "Recovery Action", "AlertType", };

        // 長さ定義
        private static readonly int LENGTH_DATALEN = 8;    //  length of data header
        /// <summary>
        /// makeValueList copies exactly this many characters following EVENTID_STARTSTR into
        /// m_strEventID.
        /// </summary>
        private static readonly int LENGTH_EVENTID = 8;    //  length of event ID value

        // イベントID定義
        private static readonly string EVENTID_STARTSTR = @" ( ";  // start string of event ID

        // 文字定義
        private static readonly string STR_AT = "@"; // AT

        // ポジション定義
        private static readonly int POS_TYPE = 2;    // position of type define
        private static readonly int POS_CONTEXT = 24; // position of context define

        // public定義
        // true:Japan, false:US
        public static bool m_bIsJP;
        // WebhookURL
        public static string m_strURL;
        // title
        public static string m_strTitle;
        // fact名 list
        public static List<string> m_listFactName;
        // fact値 list
        public static List<string> m_listFactValue;
        // レポートデータ(一時ファイル)
        public static string m_strRptDataInTmp;
        // レポートデータ
        public static string m_strRptData;
        // ソース名
        public static string m_strSource;
        // イベントID
        public static string m_strEventID;
        /// <summary>
        /// Main function of sending trap data to Teams.
        /// </summary>
        /// <param name="szPara"></param>
        /// <returns>error code</returns>
        public static int sendDataToTeamsMain(string szPara)
        {
            // Stays FAILED_DISCARD unless every preparation step succeeds and the post is actually
            // attempted.
            int status = CommonFuc.ERRCODE_FAILED_DISCARD;

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[sendDataToTeamsMain] Start");

            if (szPara == null)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[sendDataToTeamsMain] Parameter is invalid");
            }
            else
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[sendDataToTeamsMain] Para is " + szPara);

                // Must run first: it creates the fact lists, clears values left by an earlier call
                // and sets m_bIsJP, which chooses the file encoding in the next step.
                Initialization();

                // Each step runs only if the one before returned true; the first failure is logged
                // and nothing is posted.
                if (!getRptDataFromTmpFL(szPara))
                {
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[sendDataToTeamsMain] getRptDataFromTmpFL fail");
                }
                else if (!makeValueList())
                {
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[sendDataToTeamsMain] makeValueList fail");
                }
                else if (!getReportURL())
                {
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[sendDataToTeamsMain] getReportURL fail");
                }
                else if (!createReportData())
                {
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[sendDataToTeamsMain] createReportData fail");
                }
                else
                {
                    status = sendDataToTeams();
                    // Hex output keeps the result class and the web and HTTP status parts, split
                    // by the CommonFuc masks, readable as separate digit groups.
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_STANDARD, "[sendDataToTeamsMain] sendDataToTeams result is " + status.ToString("X"));
                }
            }

            GC.Collect();
            return status;
        }

        //
        // @brief  get information that installed
        //
        // @param[in]  None
        // @retval None
        //
        public static void Initialization()
        {
            object oValue = null;
            String strLanguage = REG_VALUE_INSTALLTYPE_JP;
            string[] tagNameList = tagNameList_JP;

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[Initialization] start");

            m_bIsJP = true;
            m_strURL = String.Empty;
            m_strTitle = String.Empty;
            m_listFactName = new List<string>();
            m_listFactValue = new List<string>();
            m_strRptDataInTmp = String.Empty;
            m_strRptData = String.Empty;
            m_strSource = String.Empty;
            m_strEventID = String.Empty;

            // A missing or unreadable InstallType leaves the JAPAN default.
            if (CommonFuc.getRegData(REG_PATH_ALERTMAN, REG_VALUE_INSTALLTYPE, REG_VALUE_INSTALLTYPE_JP, out oValue) && oValue != null)
            {
                strLanguage = oValue.ToString();
                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[Initialization] InstallType is " + strLanguage);
            }
            // Only a case-insensitive match of "US" switches to English names and the default
            // encoding; any other value, e.g. "Japan" or "EU", keeps Japanese.
            if (String.Compare(strLanguage, REG_VALUE_INSTALLTYPE_US, true) == 0)
            {
                m_bIsJP = false;
                tagNameList = tagNameList_US;
            }
            foreach (string factName in tagNameList)
            {
                m_listFactName.Add(factName);
            }

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[Initialization] End");
        }

        //
        // @brief   get tmporary data file
        //
        // @param[in]  string    : Temporary data file
        // @retval  bool          : true -Success, false -Fail
        //
        public static bool getRptDataFromTmpFL(string strTmpFile)
        {
            object oValue = null;
            string filePath = string.Empty;

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[getRptDataFromTmpFL] start");

            if (strTmpFile == null)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[getRptDataFromTmpFL] Parameter is invalid");
                return false;
            }
            // TempDir is required; a missing key makes getRegData return false and the method
            // fails.
            if (!CommonFuc.getRegData(REG_PATH_ALERTMAN, REG_VALUE_TEMPDIR, "", out oValue) || oValue == null)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[getRptDataFromTmpFL] get " + REG_VALUE_TEMPDIR + " fail");
                return false;
            }
            filePath = oValue.ToString();

            try
            {
                // テンポラリファイルのパス作成
                if (filePath.LastIndexOf(CommonFuc.STR_BACKSLASH) != filePath.Length - 1)
                {
                    // Adds a separator only when TempDir does not already end with one, so dir and
                    // dir\ both give dir\name. An empty TempDir gives -1 on both sides of the
                    // test, so the file name is used on its own.
                    filePath = filePath + CommonFuc.STR_BACKSLASH + strTmpFile;
                }
                else
                {
                    filePath = filePath + strTmpFile;
                }

                // Japanese installs read the file as Shift_JIS; US installs use Encoding.Default.
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding(CommonFuc.ENCODE_JP);

                if (!m_bIsJP)
                {
                    enc = System.Text.Encoding.Default;
                }

                StreamReader sr = new StreamReader(filePath, enc);
                // The whole file is read into memory. Line endings are then collapsed to LF, so
                // the byte lengths in the record are matched against LF-only text.
                m_strRptDataInTmp = sr.ReadToEnd();

                sr.Dispose();

                // Delimiter substitution in data (CRLF => LF)
                m_strRptDataInTmp = m_strRptDataInTmp.Replace(CommonFuc.CRLF, CommonFuc.LF);

                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[getRptDataFromTmpFL] report data is\n" + m_strRptDataInTmp + "\n");
            }
            catch (Exception e)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[getRptDataFromTmpFL] Exception =" + e.Message + "\nStackTrace:\t" + e.StackTrace);
                return false;
            }

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[getRptDataFromTmpFL] end");
            return true;
        }

        /// <summary>
        /// Make value list
        /// </summary>
        /// <returns>ture : success, false : fail</returns>
        public static bool makeValueList()
        {
            bool ret = false;
            string strValue = string.Empty;
            int intLen = 0;
            int intPos = 0;

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[makeValueList] start");

            try
            {
                // Re-encoded with Encoding.Default because the length headers are applied to bytes
                // in that encoding, not to characters.
                byte[] bytes = System.Text.Encoding.Default.GetBytes(m_strRptDataInTmp);
                // Fields are read strictly in RPTDATA_INDEX order, each as an eight-byte decimal
                // length followed by that many bytes. For example, "00000005HOST1" yields HOST1
                // and moves intPos on by 13. A zero length adds an empty string, so the list still
                // gets one entry per field.
                for (RPTDATA_INDEX index = RPTDATA_INDEX.COMPUTER; index < RPTDATA_INDEX.END; index++)
                {
                    string strDataLen = System.Text.Encoding.Default.GetString(bytes, intPos, LENGTH_DATALEN);
                    intPos += LENGTH_DATALEN;
                    // int.Parse throws on a non-numeric header, and GetString throws when a length
                    // runs past the end of the data. Either exception is caught below and the
                    // method returns false, possibly with some values already added.
                    intLen = int.Parse(strDataLen);
                    strValue = string.Empty;
                    if (0 < intLen)
                    {
                        strValue = System.Text.Encoding.Default.GetString(bytes, intPos, intLen);
                    }
                    intPos += intLen;
                    m_listFactValue.Add(strValue);
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[makeValueList] fact value = " + strValue);
                    if (RPTDATA_INDEX.SOURCE == index)
                    {
                        m_strSource = strValue;
                        Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[makeValueList] Source = " + m_strSource);
                    }
                    if (RPTDATA_INDEX.EVENTID == index)
                    {
                        // Takes the eight characters after the first " ( ", e.g. "Warning (
                        // 12345678 )" gives "12345678"; a value too short for that throws and is
                        // caught below.
                        m_strEventID = strValue.Substring(strValue.IndexOf(EVENTID_STARTSTR) + EVENTID_STARTSTR.Length, LENGTH_EVENTID);
                        Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[makeValueList] EventID = " + m_strEventID);
                    }
                }
                ret = true;
            }
            catch (Exception e)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[makeValueList] Exception ocurred: " + e.Message + "\nStackTrace:\t" + e.StackTrace);
            }
            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[makeValueList] end with " + ret.ToString());
            return ret;
        }

        /// <summary>
        /// Get WebhookURL && Title
        /// </summary>
        /// <returns></returns>
        public static bool getReportURL()
        {
            string strRegTrgEvt = string.Empty;
            object oValue = null;

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[getReportURL] start");

            // Example: source App and event ID 12345678 give ...\EventSetting\App\12345678\MS
            // Teams.
            strRegTrgEvt = REG_PATH_EVTTRG + CommonFuc.STR_BACKSLASH + m_strSource +
                CommonFuc.STR_BACKSLASH + m_strEventID + CommonFuc.STR_BACKSLASH + REG_PATH_MSTEAMS;
            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[getReportURL] strRegTrgEvt = " + strRegTrgEvt);
            // A missing value leaves m_strURL or m_strTitle as the empty string set by
            // Initialization, which the check below rejects.
            if (CommonFuc.getRegData(strRegTrgEvt, REG_VALUE_WEBURL, "", out oValue) && oValue != null)
            {
                m_strURL = oValue.ToString();
                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[getReportURL] WebHookURL length is " + m_strURL.Length.ToString());
            }
            if (CommonFuc.getRegData(strRegTrgEvt, REG_VALUE_TITLE, "", out oValue) && oValue != null)
            {
                m_strTitle = oValue.ToString();
                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[getReportURL] Title is " + m_strTitle);
            }

            // Both must be non-empty; the URL may be up to 2083 characters and the title up to 50.
            if (m_strURL.Length <= 0 || m_strURL.Length > MAXLEN_WEBURL ||
                m_strTitle.Length <= 0 || m_strTitle.Length > MAXLEN_TITLE)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[getReportURL] URL or Title is invalid");
                return false;
            }

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[getReportURL] get URL and Title success");
            return true;
        }
        // WebURL 最大長
        private const int MAXLEN_WEBURL = 2083;
        // title 最大長
        private const int MAXLEN_TITLE = 50;

        /// <summary>
        /// Create report header
        /// </summary>
        /// <returns>true : success, false : false</returns>
        public static bool createReportData()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[createReportData] start");

            // Fact定義
            List<CFact> facts = new List<CFact>();

            // makeValueList has already returned true when this runs, so both lists hold ten
            // entries to pair by index.
            for (RPTDATA_INDEX index = RPTDATA_INDEX.COMPUTER; index < RPTDATA_INDEX.END; index++)
            {
                CFact fact = new CFact(m_listFactName[(int)index], m_listFactValue[(int)index]);
                facts.Add(fact);
            }

            // Section定義
            List<CSection> sections = new List<CSection>();
            // All ten facts go into a single section.
            CSection section = new CSection();
            section.facts = facts;
            sections.Add(section);

            // The constructor uses the title as the card summary as well.
            CMSTeamsData data = new CMSTeamsData(m_strTitle);
            data.sections = sections;

            try
            {
                // The serializer writes type and context without "@"; the two inserts turn them
                // into the "@type" and "@context" keys.
                m_strRptData = serializer.Serialize(data);
                m_strRptData = m_strRptData.Insert(POS_TYPE, STR_AT);
                m_strRptData = m_strRptData.Insert(POS_CONTEXT, STR_AT);
                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[createReportData] m_strReportData is " + m_strRptData);
            }
            catch (Exception e)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[createReportData]  Exception ocurred: " + e.Message + "\nStackTrace:\t" + e.StackTrace);
                return false;
            }

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[createReportData] end");
            return true;
        }

        /// <summary>
        /// Send report data to Teams
        /// </summary>
        /// <returns>error code</returns>
        public static int sendDataToTeams()
        {
            int status = CommonFuc.ERRCODE_FAILED_DISCARD;
            string strwkData = string.Empty;
            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[sendDataToTeams] start");

            // The returned code packs several parts, split by the CommonFuc masks. Only the
            // 0x0F000000 part decides success here, while the full code is returned to the caller.
            status = CHTTPSender.DoRESTAPI_POST(m_strURL, m_strRptData, out strwkData);
            switch (status & CommonFuc.FORMAT_CODE_SENDRESULT)
            {
                case CommonFuc.ERRCODE_SUCCESS: //Success
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[sendDataToTeams] DoSerialRESTAPI_POST success");
                    break;
                case CommonFuc.ERRCODE_FAILED_RETRY:
                case CommonFuc.ERRCODE_FAILED_DISCARD:
                // Retry and discard results are both only logged here; any other masked value is
                // treated the same way.
                default://Fail
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[sendDataToTeams] DoSerialRESTAPI_POST fail(" + status.ToString() + ")");
                    break;
            }
            return status;
        }
    }
}
