/*
 * Holds a site ID and a DataTable passed in together. They start as 0 and an empty table, and the
 * setters accept any value, including null.
 */
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public class InputClass
{
    #region Fields
    private int intSiteID=0;
    private DataTable dtFwdData = new DataTable();

    #endregion


	public InputClass()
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

    public DataTable Data
    {
        set
        {
            dtFwdData = value;
        }
        get
        {
            return dtFwdData;
        }

    }

}
