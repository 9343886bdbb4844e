/*
 * Carries a query result and an error text back from the service methods. If a query fails, the
 * empty table named NodeData stays in place beside the message.
 */
using System.Data;
using System.Web;

public class OutputClass
{
    #region Fields
    private DataTable dtFwdData = new DataTable("NodeData");
    private string strErrorMessage = "";

    #endregion

    public OutputClass()
	{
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
