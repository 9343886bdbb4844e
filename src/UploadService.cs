/*
 * Takes a site's tables from an uploader and writes them into the database one table at a time.
 * Each upload first inserts or renames the site row. It then copies the node table only when the
 * site has no nodes yet, appends the channel, set-point and monitor tables, and stamps the last
 * upload time. UploadDataVersion2 first clears the site's rows in three of the tables ending in 2,
 * then writes to the tables ending in 2 and adds raw data, repeaters and network status.
 * UploadDataVersion2_BackUp runs the same steps against the original table names. Each step runs
 * as its own database call, so a failure stops the later steps but leaves the earlier ones
 * written.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using CYSYS.CommonComponent;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class UploadService : System.Web.Services.WebService
{
    public UploadService()
    {
    }

    [WebMethod]
    public int GetSiteID()
    {
        DBComponent objDB = new DBComponent();
        // Returns one past the highest stored site ID, or 1 when there are no sites, without
        // reserving it.
        return objDB.GetMaxSiteID();
    }


    [WebMethod]
    public UploadOutputClass UploadData(UploadInputClass objUploadInputClass)
    {
        DBComponent objDB = new DBComponent();
        UploadOutputClass objOutputClass = new UploadOutputClass();
        Common objCommon = new Common();
        objCommon.DebugLog("--------------------------------------------");
        // SiteID is read before the try, so a null input object becomes a fault instead of Status
        // 1.
        objCommon.DebugLog("Upload Service Started.Entering UploadData for site " + objUploadInputClass.SiteID.ToString());

        try
        {
            objCommon.DebugLog("Start Inserting WPT_SiteSettings");

            // Existence is checked with the input's SiteID, but the row is written from the first
            // row of WPT_SiteSettings, so the two must agree. An empty settings table throws and
            // ends in Status 1.
            if (!objDB.IsSiteExist(objUploadInputClass.SiteID))
            {
                objDB.InsertSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }
            else
            {
                objCommon.DebugLog("Start updating WPT_SiteSettings");
                objDB.UpdateSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }

            objCommon.DebugLog("Completed Uploading WPT_SiteSettings");


            objCommon.DebugLog("Start Uploading WPT_Nodes");
            // Once any node exists for the site, later node tables are not copied at all, so node
            // changes after the first upload are not stored.
            if (!objDB.IsNodeExistForSite(objUploadInputClass.SiteID))
            {
                objDB.BulkUpload(objUploadInputClass.WPT_Nodes, "WPT_Nodes");
                objCommon.DebugLog("Completed Uploading WPT_Nodes");
            }
            else
            {
                objCommon.DebugLog("Node data already exist.");
            }


            objCommon.DebugLog("Start Uploading WPT_FwdChannelData");
            // These tables are appended on every call, so sending the same rows again adds them
            // again unless the table's constraints reject them.
            objDB.BulkUpload(objUploadInputClass.WPT_FwdChannelData, "WPT_FwdChannelData");
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelData");


            objCommon.DebugLog("Start Uploading WPT_BwdChannelData");
            objDB.BulkUpload(objUploadInputClass.WPT_BwdChannelData, "WPT_BwdChannelData");
            objCommon.DebugLog("Completed Uploading WPT_BwdChannelData");

            objCommon.DebugLog("Start Uploading WPT_NodeCurrentSetPoint");
            objDB.BulkUpload(objUploadInputClass.WPT_NodeCurrentSetPoint, "WPT_NodeCurrentSetPoint");
            objCommon.DebugLog("Completed Uploading WPT_NodeCurrentSetPoint");

            objCommon.DebugLog("Start tmpWPT_NodeMonitor");
            objCommon.DebugLog("Deleting the existing rows in tmpWPT_NodeMonitor");

            // Monitor rows are replaced rather than appended: the site's old rows are deleted
            // first, so the table holds only the latest upload. If the copy below then fails, the
            // site has no monitor rows until the next upload.
            int intNumRows = objDB.DeleteOldData(objUploadInputClass.SiteID);
            objCommon.DebugLog(intNumRows.ToString() + " Rows deleted from tmpWPT_NodeMonitor");

            objDB.BulkUpload(objUploadInputClass.WPT_NodeMonitor, "WPT_NodeMonitor");
            objCommon.DebugLog("Completed Uploading tmpWPT_NodeMonitor");
            objCommon.DebugLog("Updating the last uploaded time");

            // Runs only after every copy above has succeeded, so the stamp marks the last complete
            // upload.
            intNumRows = objDB.UpdateLastUploadedTime(objUploadInputClass.SiteID);
            objCommon.DebugLog(intNumRows.ToString() + " Rows updated with last uploaded time");

            objOutputClass.Status = 0;
        }
        catch (Exception exp)
        {
            objOutputClass.Status = 1;
            // Only the outer message and the first inner message are returned; deeper inner
            // exceptions appear only in the fatal log.
            objOutputClass.ErrorMessage = "Exception:" + exp.Message + ". Inner Exception:" + (exp.InnerException != null ? exp.InnerException.Message : "");
            objCommon.FatalLog("Error in UploadData.", exp);
        }
        return objOutputClass;
    }
    /// <summary>
    /// Adds in the default unchecked context, so int.MaxValue + 1 wraps to int.MinValue.
    /// </summary>
    [WebMethod]
    public int Add(int a, int b)
    { return a + b; }

    [WebMethod]
    public UploadOutputClass UploadDataVersion2(UploadInputClass objUploadInputClass)
    {
        DBComponent objDB = new DBComponent();
        UploadOutputClass objOutputClass = new UploadOutputClass();
        Common objCommon = new Common();
        objCommon.DebugLog("--------------------------------------------");
        objCommon.DebugLog("Upload Service Started.Entering UploadData for site " + objUploadInputClass.SiteID.ToString());

        try
        {
            objCommon.DebugLog("Start Inserting WPT_SiteSettings");

            if (!objDB.IsSiteExist(objUploadInputClass.SiteID))
            {
                objDB.InsertSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }
            else
            {
                objCommon.DebugLog("Start updating WPT_SiteSettings");
                objDB.UpdateSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }

            objCommon.DebugLog("Completed Uploading WPT_SiteSettings");


            objCommon.DebugLog("Deleting the old node/repeater/nodemonitor data");
            // Deletes the site's rows from WPT_Nodes2, WPT_Repeaters2 and WPT_NodeMonitor2 before
            // any copy runs. The count is their total.
            int intNumRows = objDB.DeleteOldData2(objUploadInputClass.SiteID);
            objCommon.DebugLog(intNumRows.ToString() + " Rows deleted from node/repeater/nodemonitor");

            objCommon.DebugLog("Start Uploading WPT_Nodes");
            // The existence check reads WPT_Nodes, while the copy goes to WPT_Nodes2. A site with
            // rows in WPT_Nodes therefore gets no rows in WPT_Nodes2 after the delete above.
            if (!objDB.IsNodeExistForSite(objUploadInputClass.SiteID))
            {
                objDB.BulkUpload(objUploadInputClass.WPT_Nodes, "WPT_Nodes2");
                objCommon.DebugLog("Completed Uploading WPT_Nodes");
            }
            else
            {
                objCommon.DebugLog("Node data already exist.");
            }

            objCommon.DebugLog("Start Uploading WPT_FwdChannelData");
            
            objDB.BulkUpload(objUploadInputClass.WPT_FwdChannelData, "WPT_FwdChannelData2");
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelData");


            objCommon.DebugLog("Start Uploading WPT_BwdChannelData");
            objDB.BulkUpload(objUploadInputClass.WPT_BwdChannelData, "WPT_BwdChannelData2");
            objCommon.DebugLog("Completed Uploading WPT_BwdChannelData");

            objCommon.DebugLog("Start Uploading WPT_NodeCurrentSetPoint");
            objDB.BulkUpload(objUploadInputClass.WPT_NodeCurrentSetPoint, "WPT_NodeCurrentSetPoint2");
            objCommon.DebugLog("Completed Uploading WPT_NodeCurrentSetPoint");

            objCommon.DebugLog("Start tmpWPT_NodeMonitor");
            objCommon.DebugLog("Deleting the existing rows in tmpWPT_NodeMonitor");


            // No further delete runs here, because the batch above already cleared this site's
            // WPT_NodeMonitor2 rows.
            objDB.BulkUpload(objUploadInputClass.WPT_NodeMonitor, "WPT_NodeMonitor2");
            objCommon.DebugLog("Completed Uploading tmpWPT_NodeMonitor");
            objCommon.DebugLog("Updating the last uploaded time");

            // Here the time is stamped before the last three tables are copied, so it is set even
            // if one of those copies then fails.
            intNumRows = objDB.UpdateLastUploadedTime(objUploadInputClass.SiteID);
            objCommon.DebugLog(intNumRows.ToString() + " Rows updated with last uploaded time");


            objCommon.DebugLog("Start Uploading WPT_FwdChannelRawdata");
            // Raw data, repeaters and network status are sent only by the two version 2 methods.
            objDB.BulkUpload(objUploadInputClass.WPT_FwdChannelRawdata, "WPT_FwdChannelRawdata2");
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelRawdata");

            objCommon.DebugLog("Start Uploading WPT_Repeaters");
            objDB.BulkUpload(objUploadInputClass.WPT_Repeaters, "WPT_Repeaters2");
            objCommon.DebugLog("Completed Uploading WPT_Repeaters");

            objCommon.DebugLog("Start Uploading WPT_FCDNetworkStatus");
            objDB.BulkUpload(objUploadInputClass.WPT_FCDNetworkStatus, "WPT_FCDNetworkStatus2");
            objCommon.DebugLog("Completed Uploading WPT_FCDNetworkStatus");

            objOutputClass.Status = 0;
        }
        catch (Exception exp)
        {
            objOutputClass.Status = 1;
            objOutputClass.ErrorMessage = "Exception:" + exp.Message + ". Inner Exception:" + (exp.InnerException != null ? exp.InnerException.Message : "");
            objCommon.FatalLog("Error in UploadData.", exp);
        }
        return objOutputClass;
    }

    [WebMethod]
    public UploadOutputClass UploadDataVersion2_BackUp(UploadInputClass objUploadInputClass)
    {
        DBComponent objDB = new DBComponent();
        UploadOutputClass objOutputClass = new UploadOutputClass();
        Common objCommon = new Common();
        objCommon.DebugLog("--------------------------------------------");
        objCommon.DebugLog("Upload Service Started.Entering UploadData for site " + objUploadInputClass.SiteID.ToString());

        try
        {
            objCommon.DebugLog("Start Inserting WPT_SiteSettings");

            if (!objDB.IsSiteExist(objUploadInputClass.SiteID))
            {
                objDB.InsertSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }
            else
            {
                objCommon.DebugLog("Start updating WPT_SiteSettings");
                objDB.UpdateSiteInfo(int.Parse(objUploadInputClass.WPT_SiteSettings.Rows[0]["ID"].ToString()), objUploadInputClass.WPT_SiteSettings.Rows[0]["Name"].ToString());
            }

            objCommon.DebugLog("Completed Uploading WPT_SiteSettings");


            objCommon.DebugLog("Deleting the old node/repeater/nodemonitor data");
            // Only the site's WPT_NodeMonitor rows are removed here; nodes and repeaters in the
            // original tables are kept and appended to.
            int intNumRows = objDB.DeleteOldData(objUploadInputClass.SiteID);
            objCommon.DebugLog(intNumRows.ToString() + " Rows deleted from node/repeater/nodemonitor");

            objCommon.DebugLog("Start Uploading WPT_Nodes");
            if (!objDB.IsNodeExistForSite(objUploadInputClass.SiteID))
            {
                objDB.BulkUpload(objUploadInputClass.WPT_Nodes, "WPT_Nodes");
                objCommon.DebugLog("Completed Uploading WPT_Nodes");
            }
            else
            {
                objCommon.DebugLog("Node data already exist.");
            }

            objCommon.DebugLog("Start Uploading WPT_FwdChannelData");
            objDB.BulkUpload(objUploadInputClass.WPT_FwdChannelData, "WPT_FwdChannelData");
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelData");


            objCommon.DebugLog("Start Uploading WPT_BwdChannelData");
            objDB.BulkUpload(objUploadInputClass.WPT_BwdChannelData, "WPT_BwdChannelData");
            objCommon.DebugLog("Completed Uploading WPT_BwdChannelData");

            objCommon.DebugLog("Start Uploading WPT_NodeCurrentSetPoint");
            objDB.BulkUpload(objUploadInputClass.WPT_NodeCurrentSetPoint, "WPT_NodeCurrentSetPoint");
            objCommon.DebugLog("Completed Uploading WPT_NodeCurrentSetPoint");

            objCommon.DebugLog("Start tmpWPT_NodeMonitor");
            objCommon.DebugLog("Deleting the existing rows in tmpWPT_NodeMonitor");


            objDB.BulkUpload(objUploadInputClass.WPT_NodeMonitor, "WPT_NodeMonitor");
            objCommon.DebugLog("Completed Uploading tmpWPT_NodeMonitor");
            objCommon.DebugLog("Updating the last uploaded time");

            // As in UploadDataVersion2, the stamp comes before the raw data, repeater and network
            // status copies.
            intNumRows = objDB.UpdateLastUploadedTime(objUploadInputClass.SiteID);
            objCommon.DebugLog(intNumRows.ToString() + " Rows updated with last uploaded time");


            objCommon.DebugLog("Start Uploading WPT_FwdChannelRawdata");
            objDB.BulkUpload(objUploadInputClass.WPT_FwdChannelRawdata, "WPT_FwdChannelRawdata");
            objCommon.DebugLog("Completed Uploading WPT_FwdChannelRawdata");

            objCommon.DebugLog("Start Uploading WPT_Repeaters");
            // Repeaters are appended to WPT_Repeaters on every call, since nothing above clears
            // them for the site.
            objDB.BulkUpload(objUploadInputClass.WPT_Repeaters, "WPT_Repeaters");
            objCommon.DebugLog("Completed Uploading WPT_Repeaters");

            objCommon.DebugLog("Start Uploading WPT_FCDNetworkStatus");
            objDB.BulkUpload(objUploadInputClass.WPT_FCDNetworkStatus, "WPT_FCDNetworkStatus");
            objCommon.DebugLog("Completed Uploading WPT_FCDNetworkStatus");

            objOutputClass.Status = 0;
        }
        catch (Exception exp)
        {
            objOutputClass.Status = 1;
            objOutputClass.ErrorMessage = "Exception:" + exp.Message + ". Inner Exception:" + (exp.InnerException != null ? exp.InnerException.Message : "");
            objCommon.FatalLog("Error in UploadData.", exp);
        }
        return objOutputClass;
    }
}
