/*
 * Exposes read queries and one sensor write as web methods, each creating a fresh DBComponent and
 * OutputClass per call. Exceptions raised inside the query calls are not returned as faults. Their
 * message is copied into ErrorMessage with an "Internal Error." prefix, and the default empty
 * table is returned. Callers tell success from failure by checking whether ErrorMessage is empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class Service : System.Web.Services.WebService
{
	public Service()
	{
	}

    [WebMethod(Description = "Get Data for a WPT Node")]
    public OutputClass GetNodeData(string NodeID)
    {
        // This object is built before the try, so a missing connection string entry surfaces as a
        // fault rather than as ErrorMessage.
        DBComponent objDB = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        try
        {
            objOutputClass.Data = objDB.GetWPTNodeData(NodeID);

        }
        catch (Exception exp)
        {
            objOutputClass.ErrorMessage = "Internal Error. " + exp.Message;
        }
        return objOutputClass;
    }

    //Overloaded to get all node data
    [WebMethod(Description = "Get latest forward channel Data, at most 50 rows")]
    public OutputClass GetAllNodeData()
    {
        DBComponent objDB = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        try
        {
            objOutputClass.Data = objDB.GetWPTNodeData();
        }
        catch (Exception exp)
        {
            objOutputClass.ErrorMessage = "Internal Error. " + exp.Message;
        }
        return objOutputClass;
    }

    [WebMethod(Description = "Store Data for an Adura lighting sensor")]
    public OutputClass UpdateAduraData(string SensorName, float kw, float mAmps, float RelayState, int Status, DateTime TimeStamp)
    {
        DBComponent objDB = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        try
        {
            // The bool result is ignored, so a write reporting a count other than 1 still returns
            // an empty ErrorMessage.
            objDB.UpdateAduraNodeData(SensorName, kw, mAmps, RelayState, Status, TimeStamp);
        }
        catch (Exception exp)
        {
            objOutputClass.ErrorMessage = "Internal Error. " + exp.Message;
        }
        return objOutputClass;
    }


    [WebMethod(Description = "Get latest Data for all WPT Nodes")]
    public OutputClass GetWPTData()
    {
        DBComponent objDB = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        try
        {
            objOutputClass.Data = objDB.GetWPTGridData();
        }
        catch (Exception exp)
        {
            objOutputClass.ErrorMessage = "Internal Error. " + exp.Message;
        }
        return objOutputClass;
    }

    [WebMethod(Description = "Get Data history for a WPT Node, input NodeID,StartDate, EndDate")]
    public OutputClass GetNodeHistory(string NodeID, string StartDate, string EndDate)
    {
        DBComponent objDB = new DBComponent();
        OutputClass objOutputClass = new OutputClass();
        DateTime dtStart;
        // Unparseable dates return null instead of an OutputClass, so callers must handle a
        // missing result as well as ErrorMessage. Parsing follows the server's current culture.
        if (!DateTime.TryParse(StartDate, out dtStart))
            return null;

        DateTime dtEnd;
        if (!DateTime.TryParse(EndDate, out dtEnd))
            return null;

        try
        {
            objOutputClass.Data = objDB.GetNodeHistory(NodeID, dtStart, dtEnd);
        }
        catch (Exception exp)
        {
            objOutputClass.ErrorMessage = "Internal Error. " + exp.Message;
        }
        return objOutputClass;

    }
}
