/*
 * Logs messages through the shared LogUtility with one fixed service prefix, and turns hexadecimal
 * text into integers. Debug, information and error messages each pass a level to the same logging
 * call. Fatal entries also carry the exception.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using CYSYS.CommonComponent;

public class Common
{
	private LogUtility AppLog = new LogUtility();
    public string LogPrefix = "WPT_WebService : ";
	public Common()
	{
	}


    /// <summary>
    /// Accepts bare hex digits only, with no 0x prefix: "1A" gives 26. Eight-digit values from
    /// 80000000 up come back negative ("FFFFFFFF" gives -1), and invalid text throws.
    /// </summary>
    public int HextoDecimal(string HexNumber)
    {
        int iDecimalValue = 0;
        iDecimalValue = int.Parse(HexNumber, System.Globalization.NumberStyles.HexNumber);
        return iDecimalValue;
    }


    public void DebugLog(string Message)
    {
        LogUtility.LogMessage(LogPrefix, Message, LogUtility.LogLevel.Debug);
    }

    public void InfoLog(string Message)
    {
        LogUtility.LogMessage(LogPrefix, Message, LogUtility.LogLevel.Information);
    }

    public void ErrorLog(string Message)
    {
        LogUtility.LogMessage(LogPrefix, Message, LogUtility.LogLevel.Error);
    }

    public void FatalLog(string Message, Exception ex)
    {
        LogUtility.LogException(LogPrefix, Message, LogUtility.LogLevel.Fatal, ex, null);
    }
}
