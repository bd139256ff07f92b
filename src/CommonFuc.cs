using Microsoft.Win32;
using CALTETIX.ESMPRO.AM.Common.Logger;
using System;

/// <summary>
/// 共通機能クラス
/// </summary>
class CommonFuc
{
    /// <summary>
    /// Success code
    /// </summary>
    public const int ERRCODE_SUCCESS = 0;

    /// <summary>
    /// failed! しかし、リトライ必要
    /// </summary>
    public const int ERRCODE_FAILED_RETRY = 0x01000000;

    /// <summary>
    /// failed! リトライ不要
    /// </summary>
    public const int ERRCODE_FAILED_DISCARD = 0x02000000;

    /// <summary>
    /// format for sendresult  mask
    /// </summary>
    public const int FORMAT_CODE_SENDRESULT = 0x0F000000;
    /// <summary>
    /// format for 一時エラー  mask
    /// </summary>
    public const int FORMAT_CODE_WEBSTATUS = 0x00FF0000;

    /// <summary>
    /// format for http status  mask
    /// </summary>
    public const int FORMAT_CODE_HTTPSTATUS = 0x0000FFFF;

    /// <summary>
    /// 改行: \r\n
    /// </summary>
    public static readonly string CRLF = "\r\n";

    /// <summary>
    /// 改行: \n
    /// </summary>
    public static readonly string LF = "\n";

    /// <summary>
    /// バックスラッシュ: "\"
    /// </summary>
    public static readonly string STR_BACKSLASH = @"\";

    /// <summary>
    /// Encoding: shift_jis
    /// </summary>
    public static readonly string ENCODE_JP = "shift_jis";

    /// <summary>
    /// get registry information
    /// </summary>
    /// <param name="subKey">regist path </param>
    /// <param name="name">regist value name</param>
    /// <param name="defaultValue">get value default</param>
    /// <param name="value">value</param>
    /// <returns>true : success, false : failed</returns>
    public static bool getRegData(string subKey, string name, object defaultValue, out object value)
    {
        // Returns false only when the open or read throws; a missing value under an existing key
        // still returns true with value set to defaultValue.
        bool result = false;
        value = defaultValue;
        RegistryKey subKeyinterior = null;
        Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "#getRegData:\tParameter List:\tsubKey:" + subKey + "\tname:" + name + "\tdefaultValue:" + (defaultValue == null ? null : defaultValue.ToString()));
        try
        {
            // OpenSubKey returns null for a missing key, so GetValue then throws and the method
            // returns false with value left at defaultValue.
            subKeyinterior = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
            value = subKeyinterior.GetValue(name, defaultValue);
            result = true;
        }
        catch (Exception ex)
        {
            // Every exception is logged and swallowed, so callers must check the return value
            // rather than expect a throw.
            Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "#getRegData:\t" + ex.GetType().ToString() + " Occurs:\t" + ex.Message + "\nStackTrace:\t" + ex.StackTrace);
        }
        finally
        {
            if (subKeyinterior != null)
            {
                // The key is closed on both the success and the failure path so the handle is not
                // held past the call.
                subKeyinterior.Close();
            }
        }

        Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "#getRegData:\tParameter List:\tvalue:" + (value == null ? null : value.ToString()));
        return result;
    }

    /// <summary>
    /// set registry information
    /// </summary>
    /// <param name="subKey">regist path </param>
    /// <param name="name">regist value name</param>
    /// <param name="Value">regist value</param>
    /// <param name="valueKind">regist value type</param>
    /// <returns>True : success, flase : failed</returns>
    public static bool setRegData(string subKey, string name, object Value, RegistryValueKind valueKind)
    {
        bool result = false;
        RegistryKey subKeyinterior = null;
        Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "#setRegData# Parameter List:\tsubKey:" + subKey + "\tname:" + name + "\tValue:" + (Value == null ? null : Value.ToString()) + "\tvalueKind:" + valueKind.ToString());
        try
        {
            // CreateSubKey makes the whole path if it is absent, so writing to a new key path
            // succeeds without a separate create step.
            subKeyinterior = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            subKeyinterior.SetValue(name, Value, valueKind);
            result = true;
        }
        catch (Exception ex)
        {
            // On failure the value is not written and the method returns false; no exception
            // reaches the caller.
            Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "#setRegData#" + ex.GetType().ToString() + " Occurs:\t" + ex.Message + "\nStackTrace:\t" + ex.StackTrace);
        }
        finally
        {
            if (subKeyinterior != null)
            {
                subKeyinterior.Close();
            }
        }

        Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "#setRegData# Parameter List:\tvalue:" + (Value == null ? null : Value.ToString()));
        return result;
    }

    /// <summary>
    /// delete registry information
    /// </summary>
    /// <param name="subKey">regist path </param>
    public static void delRegData(string subKey)
    {
        Logger.log(Logger.LogLevel.REPORT_LEVEL_DETAIL, "#delRegData# Parameter List:\tsubKey:" + subKey);
        try
        {
            // Passing false means a missing subkey raises no error; a key that still has subkeys
            // throws and is only logged.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(subKey, false);
        }
        catch (Exception ex)
        {
            Logger.log(Logger.LogLevel.REPORT_LEVEL_ERROR, "#setRegData#" + ex.GetType().ToString() + " Occurs:\t" + ex.Message + "\nStackTrace:\t" + ex.StackTrace);
        }
    }
}
