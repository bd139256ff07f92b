/*
 * Sends a JSON body to a REST endpoint with an HTTP POST and returns the response text along with
 * an integer result code. The static constructor runs once before first use. It logs the runtime's
 * target framework and TLS setting, and widens the allowed TLS versions unless the system default
 * is in force. DoRESTAPI_POST keeps the request, the response and their streams in public static
 * fields, and ReleaseData closes and clears them in its finally block, so those fields hold live
 * objects only while a call is running. When the server returns an HTTP error,
 * analyzeWebErrFromRep reads and logs the error body before the response is closed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using CALTETIX.ESMPRO.AM.Common.Logger;

namespace AMMTREST
{
    public static class CHTTPSender
    {
        private static readonly string REQUEST_DATA_CONTENTTYPE = "application/json";
        private static readonly string ENCODING_UTF8 = "utf-8";
        private static readonly string HTTP_METHOD_POST = "POST";

        /// <summary>
        /// Shared by every caller of this class; DoRESTAPI_POST sets these fields and ReleaseData
        /// resets them to null.
        /// </summary>
        public static HttpWebRequest m_request = null;
        public static HttpWebResponse m_response = null;

        public static Stream m_ReqStream = null;
        public static Stream m_RepStream = null;
        public static StreamReader m_streamReader = null;

        /// <summary>
        /// Any exception here is caught and logged, so a failure while logging or setting the
        /// protocol does not make the type initializer fail and block every later call.
        /// </summary>
        static CHTTPSender()
        {
            try
            {
                if (AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName == null)
                {
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_STANDARD, "AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName is null");
                }
                else
                {
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_STANDARD, "AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName is " + AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName);
                }
                
                Logger.log(Logger.LogLevel.REPORT_LEVEL_STANDARD, "ServicePointManager.SecurityProtocol is " + ServicePointManager.SecurityProtocol.ToString());

                // Unable to detect .NET version so use ServicePointManager.SecurityProtocol setting.
                if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
                {
                    // The OR keeps whatever protocols were already enabled and adds TLS 1.1, 1.2
                    // and 1.3; when the setting is SystemDefault it is left as it is, so the
                    // operating system chooses.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                    Logger.log(Logger.LogLevel.REPORT_LEVEL_STANDARD, "Changed SecurityProtocol to " + ServicePointManager.SecurityProtocol.ToString());
                }
            }
            catch (System.Exception ex)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[CHTTPSender] Exception =" + ex.Message + "\nStackTrace:\t" + ex.StackTrace);
            }
        }

        /// <summary>
        /// RestAPIへのリクエスト実行
        /// </summary>
        /// <param name="strURL">送信先URL</param>
        /// <param name="strBody">送信データ</param>
        /// <returns>成功なら0。失敗ならエラーコード。</returns>
        public static int DoRESTAPI_POST(string strURL, string strBody, out string strRep)
        {
            // Stays as the discard code unless the request completes or a WebException is caught;
            // any other exception leaves this value unchanged.
            int ireturn = CommonFuc.ERRCODE_FAILED_DISCARD;

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[DoRESTAPI_POST] start");
            Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "URL is " + strURL);
            Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "Body is " + strBody);

            // Assigned before the try so the out parameter is empty on every failure path.
            strRep = string.Empty;
            try
            {
                // ContentLength below takes the UTF-8 byte count, not the string length; for
                // example a body of "é" is one char but two bytes.
                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "ServicePointManager.SecurityProtocol is " + ServicePointManager.SecurityProtocol.ToString());
                //送信データをUTF-8でエンコード
                byte[] chbody = Encoding.UTF8.GetBytes(strBody);

                //リクエストを生成
                m_request = (HttpWebRequest)WebRequest.Create(strURL);
                //HTTPメソッド
                m_request.Method = HTTP_METHOD_POST;
                //データ形式
                m_request.ContentType = REQUEST_DATA_CONTENTTYPE;
                //データ長（バイト）
                m_request.ContentLength = chbody.Length;

                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[DoRESTAPI_POST] Create Request OK.");

                //ストリームに送信内容書き込み
                m_ReqStream = m_request.GetRequestStream();
                // Writes the whole encoded body; the stream is left open here and is closed later
                // by ReleaseData.
                m_ReqStream.Write(chbody, 0, chbody.Length);

                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[DoRESTAPI_POST] send request ok ");


                //リクエスト送信～レスポンス返信
                m_response = (HttpWebResponse)m_request.GetResponse();
                //レスポンスストリーム取得
                m_RepStream = m_response.GetResponseStream();
                //UTF-8でストリーム内容読み込み
                m_streamReader = new StreamReader(m_RepStream, Encoding.GetEncoding(ENCODING_UTF8));

                //レスポンスストリーム→文字列変換
                strRep = m_streamReader.ReadToEnd();

                Logger.log(Logger.LogLevel.REPORT_LEVEL_TRACE, "[DoRESTAPI_POST] receive response: " + strRep);

                // Reached only when GetResponse returned normally; HTTP error statuses surface as
                // the WebException handled below.
                ireturn = CommonFuc.ERRCODE_SUCCESS;
            }
            catch (WebException e)
            {
                //通信失敗
                ireturn = CommonFuc.ERRCODE_FAILED_RETRY | Convert.ToInt32(e.Status) << 16;

                if (e.Response != null)
                {
                    HttpWebResponse rep = (HttpWebResponse)e.Response;
                    // The result packs three parts: ERRCODE_FAILED_RETRY, the WebExceptionStatus
                    // shifted into bit 16 and above, and here the HTTP status in the low bits. For
                    // example, a 404 reported as ProtocolError (7) gives ERRCODE_FAILED_RETRY |
                    // 0x70000 | 404. Without a response, as on a timeout, the low bits carry no
                    // HTTP status.
                    ireturn |= (int)rep.StatusCode;

                    // The body is logged before Close, because closing the response makes its
                    // stream unreadable.
                    analyzeWebErrFromRep(rep);
                    rep.Close();
                    rep = null;
                }

                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[DoRESTAPI_POST] error occurred. WEBException Status : " + e.Status.ToString()
                    + "\nMeaasge：" + e.Message);
            }
            catch (System.Exception ex)
            {
                // Non-web failures are only logged, and ireturn keeps the discard code.
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[DoRESTAPI_POST] failed Exception =" + ex.Message + "\nStackTrace:\t" + ex.StackTrace);
            }
            finally
            {
                // Runs on every path, so the shared fields are closed and cleared even when the
                // request failed midway.
                ReleaseData();
            }

            // The final code is ERRCODE_SUCCESS, the composed retry code, or the initial discard
            // code.
            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[DoRESTAPI_POST] end with " + ireturn.ToString());
            return ireturn;
        }

        /// <summary>
        /// Reads the error response body as UTF-8 and logs it at error level. Read failures are
        /// logged and swallowed, so they never replace the caller's result code. It disposes only
        /// the stream and the reader; closing the response is left to the caller.
        /// </summary>
        private static void analyzeWebErrFromRep(HttpWebResponse response)
        {
            Stream repStream = null;
            StreamReader streamReader = null;

            string repBody = string.Empty;

            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[analyzeWebErrFromRep] start");
            try
            {
                repStream = response.GetResponseStream();
                streamReader = new StreamReader(repStream, Encoding.GetEncoding(ENCODING_UTF8));
                repBody = streamReader.ReadToEnd();
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[analyzeWebErrFromRep] Error is " + repBody);
            }
            catch (System.Exception ex)
            {
                Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "[analyzeWebErrFromRep] Exception occured. mess is " + ex.Message + "\nStackTrace:\t" + ex.StackTrace);
            }
            finally
            {
                if (repStream != null)
                {
                    repStream.Dispose();
                }
                if (streamReader != null)
                {
                    streamReader.Dispose();
                }
            }
            Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "[analyzeWebErrFromRep] end");
        }

        /// <summary>
        /// Closes each shared stream, the reader and the response, then sets them to null. Each
        /// field is null-checked, so calling this again, or after a partial failure, skips whatever
        /// was never created.
        /// </summary>
        public static void ReleaseData()
        {
            //クローズ
            if (m_ReqStream != null)
            {
                m_ReqStream.Close();
                m_ReqStream = null;
            }
            if (m_RepStream != null)
            {
                m_RepStream.Close();
                m_RepStream = null;
            }
            if (m_streamReader != null)
            {
                m_streamReader.Close();
                m_streamReader = null;
            }

            //開放
            m_request = null;
            // m_request has no Close, so it is only dropped; the response is closed to free its
            // connection.
            if (m_response != null)
            {
                m_response.Close();
                m_response = null;
            }
        }
    }
}
