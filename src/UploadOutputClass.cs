/*
 * Reports the outcome of an upload. Status is 0 on success and 1 on failure, and ErrorMessage then
 * holds the exception text. All fields start at zero or empty values.
 */
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public class UploadOutputClass
{

    #region Fields
    private int intSiteID = 0;
    private DataTable dtFwdData = new DataTable();
    private string strErrorMessage = "";
    private int intStatusID = 0;
    
    #endregion
    public UploadOutputClass()
    {
    }

    public int SiteID
    {
        set
        {
            intSiteID = value;
        }
        get
        {
            return intSiteID;
        }
    }


    public string ErrorMessage
    {
        set
        {
            strErrorMessage = value;
        }
        get
        {
            return strErrorMessage;
        }
    }

    /// <summary>
    /// Set by UploadService. It stays 0 if never assigned, which reads the same as success.
    /// </summary>
    public int Status
    {
        set
        {
            intStatusID = value;
        }
        get
        {
            return intStatusID;
        }
    }
}
