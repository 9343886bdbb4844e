/*
 * Runs the SQL reads and writes behind both web services, using DatabaseFactory commands and
 * SqlBulkCopy. Most methods open the default configured database on each call. The bulk-copy
 * methods instead use the "WPTConnectionString" entry read once in the constructor, so uploads
 * land wherever that entry points, which need not be the default database. Read methods return
 * tables cut down to fixed column lists. Write methods return a bool for exactly one affected row,
 * or a raw row count. The existence checks share isRecordExist, and no state is kept between calls
 * apart from the connection string and a logger.
 */
using System;
using System.Linq;
using System.Web;
using CYSYS.CommonComponent;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;

public class DBComponent
{
    /// <summary>
    /// Set only in the constructor and read only by the SqlBulkCopy calls in Merge and BulkUpload.
    /// </summary>
    private string connectionString = string.Empty;
    Common objCommon = new Common();
	public DBComponent()
	{
		// If the entry is missing from configuration, the indexer yields null and ToString throws,
		// so construction fails before any query runs.
		connectionString = ConfigurationManager.ConnectionStrings["WPTConnectionString"].ToString();
        objCommon.DebugLog("Connection String loaded.");
	}

    public DataSet GetFwdChannelData()
    {
        // Uses the named entry "WPTConnectionString1" rather than the default database. There is
        // no ORDER BY, so which ten rows come back is up to the server.
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase("WPTConnectionString1");

        //Create SqlQuery  
        string sqlCommand = string.Format("SELECT top 10 * from WPT_FwdChannelData");
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        DataSet dsFwdchannelData = null;
        dsFwdchannelData = dbLittleFordbase.ExecuteDataSet(dbCommand);
        return dsFwdchannelData;
    }

    public DataSet GetWPTFwdChannelData()
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();

        //Create SqlQuery  
        string sqlCommand = string.Format("SELECT * from WPT_test WHERE 1=0");
        // WHERE 1=0 matches nothing, so the result has WPT_test's columns but no rows.
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        DataSet dsFwdchannelData = null;
        dsFwdchannelData = dbLittleFordbase.ExecuteDataSet(dbCommand);
        return dsFwdchannelData;
    }

    public DataTable GetWPTNodeData(string strNodeID)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();
        // The node ID arrives as hex text: "1A" becomes 26, and the filter below then reads
        // NodeID=26. A null ID gives 0, and non-hex text throws before the procedure runs.
        int iNodeID = Convert.ToInt32(strNodeID, 16);
        DbCommand dbCommand = dbLittleFordbase.GetStoredProcCommand("usp_GetGridViewData");
        // The procedure returns every node's grid row, and filtering happens in memory afterwards,
        // so the whole result is fetched even for a single-node request.
        DataSet dsFwdchannelData = dbLittleFordbase.ExecuteDataSet(dbCommand);
        DataView dv = dsFwdchannelData.Tables[0].DefaultView;
        dv.RowFilter = string.Format("NodeID={0}", iNodeID);
        // Copies only the rows that pass the filter. If no node matches, the table is empty but
        // keeps the same columns.
        DataTable dtNode = dv.ToTable();

        //EXCLUDE THE SITEID FROM THE VIEW
        DataView viewSource = dtNode.AsDataView();
        // Passing false keeps duplicate rows. The list leaves out every other column, such as
        // SiteID, and any listed name absent from the result throws.
        DataTable dtView = viewSource.ToTable(false, new string[] { "NodeID", "NodeName", "SetTemp", "AmbientTemp", "Pressure", "BatteryStatus", "OverrideFlag", "CreatedTime", "CoolAbove", "HeatBelow", "IsDeadband" });
        return dtView;
    }

    //Overloaded to get all Node Data
    public DataTable GetWPTNodeData()
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();
        //Create SqlQuery  
        string sqlCommand = string.Format("SELECT TOP(50) ROW_NUMBER() OVER(ORDER BY CreatedTime DESC) as 'NodeID',SetTemp,AmbientTemp,Pressure,BatteryStatus,OverrideFlag,getdate() as 'CreatedTime' from WPT_FwdChannelData Order By CreatedTime DESC");
        // ROW_NUMBER is exposed as NodeID, so the IDs are ranks 1 to 50 ordered by newest
        // CreatedTime, not stored node IDs. CreatedTime is replaced by the server's current time.
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        DataSet dsFwdchannelData = null;
        dsFwdchannelData = dbLittleFordbase.ExecuteDataSet(dbCommand);
        return dsFwdchannelData.Tables[0];
    }

    /// <summary>
    /// Bulk-copies the given table into WPT_Test through the configured connection string, and
    /// returns true unless the copy throws.
    /// </summary>
    public bool Merge(DataTable dtFwdChanneldata)
    {
        GetWPTFwdChannelData();
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();
        using (SqlBulkCopy objSqlBulkCopy = new SqlBulkCopy(connectionString))
        {
            objSqlBulkCopy.DestinationTableName = "WPT_Test";
            objSqlBulkCopy.WriteToServer(dtFwdChanneldata);
        }
        return true;
    }

    public bool BulkUpload(DataTable dtInput, string strTableName)
    {
        // With no column mappings set, SqlBulkCopy matches columns by position, so the DataTable's
        // columns must follow the destination table's order. The result is always true unless the
        // copy throws, and a null table throws.
        using (SqlBulkCopy objSqlBulkCopy = new SqlBulkCopy(connectionString))
        {
            objCommon.DebugLog("Entered in Bulkupload.");
            objSqlBulkCopy.DestinationTableName = strTableName;
            objSqlBulkCopy.WriteToServer(dtInput);
        }
        
        return true;
    }

    public bool IsSiteExist(int SiteID)
    {
        //Create SqlQuery  
        string sqlCommand = string.Format("SELECT ID from WPT_SiteSettings WHERE ID={0}", SiteID);
        objCommon.DebugLog("IS Site Exist Query" + sqlCommand);
        // True as soon as one row matches. The query logged above is the exact text sent.
        return isRecordExist(sqlCommand);
    }

    public bool IsNodeExistForSite(int SiteID)
    {
        // Any node row for the site counts, so a single existing node makes the uploaders skip the
        // whole node table.
        string sqlCommand = string.Format("SELECT ID from WPT_Nodes WHERE SiteID={0}", SiteID);
        objCommon.DebugLog("IS Node Exist Query" + sqlCommand);
        return isRecordExist(sqlCommand);
    }

    public bool InsertSiteInfo(int SiteID, string SiteName)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();

        //Create SqlQuery  
        string sqlCommand = string.Format("Insert Into WPT_SiteSettings (ID,Name)Values({0},@Name)", SiteID);
        objCommon.DebugLog("Insert Site Info Query" +  sqlCommand);
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);
        // Only the name is a bound parameter; the ID is already part of the command text.
        dbLittleFordbase.AddInParameter(dbCommand, "@Name", DbType.String, SiteName);
        int iReturn = dbLittleFordbase.ExecuteNonQuery(dbCommand);
        // The insert counts as successful only when exactly one row is affected.
        if (iReturn == 1)
            return true;
        else
            return false;
    }

    public bool UpdateSiteInfo(int SiteID, string SiteName)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();

        //Create SqlQuery  
        string sqlCommand = string.Format("UPDATE WPT_SiteSettings SET [Name]=@Name WHERE ID={0}", SiteID);
        objCommon.DebugLog("Update Site Info Query" + sqlCommand);
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);
        dbLittleFordbase.AddInParameter(dbCommand, "@Name", DbType.String, SiteName);
        int iReturn = dbLittleFordbase.ExecuteNonQuery(dbCommand);
        // Returns false when no row has this ID, since zero rows are affected.
        if (iReturn == 1)
            return true;
        else
            return false;
    }

    public int GetMaxSiteID()
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();
        string sqlCommand = string.Format("Select Max(ID) as 'ID' from WPT_SiteSettings");
        objCommon.DebugLog("Select max Site Info Query" + sqlCommand);
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        DataSet dsSite = null;
        int iSiteID = 0;

        dsSite = dbLittleFordbase.ExecuteDataSet(dbCommand);
        // Max over an empty table still returns one row whose ID is NULL, so iSiteID stays 0 and
        // the result is 1. With a highest ID of 7, the result is 8. Nothing reserves the number,
        // so two calls made before any insert return the same value.
        if (!dsSite.Tables[0].Rows[0].IsNull("ID"))
            iSiteID = int.Parse(dsSite.Tables[0].Rows[0]["ID"].ToString());

        iSiteID++;
        return iSiteID;
    }

    public int DeleteOldData2(int SiteID)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();

        //Create SqlQuery  
        string sqlCommand = string.Format("DELETE FROM WPT_Nodes2 WHERE SiteID={0};DELETE FROM WPT_Repeaters2 WHERE SiteID={0};DELETE FROM WPT_NodeMonitor2 WHERE SiteID={0}", SiteID);
        objCommon.DebugLog("DELETE Query" + sqlCommand);
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        // The three DELETE statements run as one batch, and the returned count is the total number
        // of rows removed across the three tables.
        int iReturn = dbLittleFordbase.ExecuteNonQuery(dbCommand);
        
        return iReturn;
    }

    public int DeleteOldData(int SiteID)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();

        //Create SqlQuery  
        string sqlCommand = string.Format("DELETE FROM WPT_NodeMonitor WHERE SiteID={0}", SiteID);
        objCommon.DebugLog("DELETE Query" + sqlCommand);
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        // Removes only the site's WPT_NodeMonitor rows; other per-site tables are left as they
        // are.
        int iReturn = dbLittleFordbase.ExecuteNonQuery(dbCommand);

        return iReturn;
    }

    public int UpdateLastUploadedTime(int SiteID)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();

        //Create SqlQuery  
        string sqlCommand = string.Format("UPDATE WPT_SiteSettings SET LastUploadedTime=getdate() WHERE ID={0}", SiteID);
        objCommon.DebugLog("Update Upload Time Query" + sqlCommand);
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        // getdate() stamps the database server's clock, not the caller's. The count is 0 when no
        // site row has this ID.
        int iReturn = dbLittleFordbase.ExecuteNonQuery(dbCommand);

        return iReturn;
    }

    /// <summary>
    /// Fetches the full result set just to count its rows. It serves IsSiteExist and
    /// IsNodeExistForSite with their prebuilt SQL.
    /// </summary>
    private bool isRecordExist(string sqlCommand)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();

        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);

        DataSet ds = null;
        ds = dbLittleFordbase.ExecuteDataSet(dbCommand);
        objCommon.DebugLog("Record Count:" + ds.Tables[0].Rows.Count.ToString());
        if (ds.Tables[0].Rows.Count > 0)
            return true;
        else
            return false;
    }

    public bool UpdateAduraNodeData(string SensorName, float kw, float mAmps, float RelayState, int Status, DateTime TimeStamp)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();
        // The batch first creates Adura_Lighting if it is missing, keyed on SensorName, so the
        // first call against a new database sets up the table.
        string sqlCommand = @"
                if Not Exists(select * from sys.tables where Name = N'Adura_Lighting' and Object_ID = Object_ID(N'Adura_Lighting'))
                    CREATE TABLE [dbo].[Adura_Lighting](
                        [ID] [int] IDENTITY(1,1) NOT NULL,
                        [SensorName] [varchar](200) NOT NULL,
                        [KW] [float] NULL,
                        [mAmps] [float] NULL,
                        [RelayState] [float] NULL,
                        [Status] [int] NULL,
                        [BACnetStatus] [int] NULL,
                        [UpdatedTime] [datetime] NULL,
                     CONSTRAINT [PK_Adura_Lighting] PRIMARY KEY CLUSTERED 
                    (
                        [SensorName] ASC
                    )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
                    ) ON [PRIMARY] ";


        // The batch then updates the sensor's row or inserts one. Both branches write the constant
        // 2520 to BACnetStatus and share the same parameters.
        sqlCommand = sqlCommand + @"
                if Exists (select ID from [dbo].[Adura_Lighting] where SensorName = @SensorName)
                    update [dbo].[Adura_Lighting] set KW = @KW, mAmps = @mAmps, RelayState = @RelayState, [Status] = @Status, [BACnetStatus] = 2520, UpdatedTime = @UpdatedTime 
	                    where SensorName = @SensorName
                else
	                INSERT INTO [dbo].[Adura_Lighting]([SensorName],[KW],[mAmps],[RelayState],[Status],[BACnetStatus],[UpdatedTime])
	                VALUES (@SensorName, @KW, @mAmps, @RelayState, @Status, 2520, @UpdatedTime)";
        DbCommand dbCommand = dbLittleFordbase.GetSqlStringCommand(sqlCommand);
        dbLittleFordbase.AddInParameter(dbCommand, "@SensorName", DbType.String, SensorName);
        // The floats are widened to double to match the float columns.
        dbLittleFordbase.AddInParameter(dbCommand, "@KW", DbType.Double, (double)kw);
        dbLittleFordbase.AddInParameter(dbCommand, "@mAmps", DbType.Double, (double)mAmps);
        dbLittleFordbase.AddInParameter(dbCommand, "@RelayState", DbType.Double, (double)RelayState);
        dbLittleFordbase.AddInParameter(dbCommand, "@Status", DbType.Int32, Status);
        dbLittleFordbase.AddInParameter(dbCommand, "@UpdatedTime", DbType.DateTime, TimeStamp);
        int iReturn = dbLittleFordbase.ExecuteNonQuery(dbCommand);
        // True only when the reported count is 1. The primary key on SensorName keeps each sensor
        // to one row.
        if (iReturn == 1)
            return true;
        else
            return false;
    }

    public DataTable GetWPTGridData()
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();
        // Same procedure as the single-node lookup but unfiltered, so every row comes back with
        // the same column list.
        DbCommand dbCommand = dbLittleFordbase.GetStoredProcCommand("usp_GetGridViewData");
        DataSet dsFwdchannelData = dbLittleFordbase.ExecuteDataSet(dbCommand);

        DataView viewSource = dsFwdchannelData.Tables[0].AsDataView();

        DataTable dtView = viewSource.ToTable(false, new string[] { "NodeID", "NodeName", "SetTemp", "AmbientTemp", "Pressure", "BatteryStatus", "OverrideFlag", "CreatedTime", "CoolAbove", "HeatBelow", "IsDeadband" });

        return dtView;

    }//End GetWPTGridData

    public DataTable GetNodeHistory(string strNodeID, DateTime StartDate, DateTime EndDate)
    {
        Database dbLittleFordbase = DatabaseFactory.CreateDatabase();
        // Same hex conversion as GetWPTNodeData: "1A" is passed to the procedure as 26.
        int iNodeID = Convert.ToInt32(strNodeID, 16);
        DbCommand dbCommand = dbLittleFordbase.GetStoredProcCommand("usp_DailyPerformanceReport_Node");
        dbLittleFordbase.AddInParameter(dbCommand, "@p_NodeID", DbType.Int32, iNodeID);
        dbLittleFordbase.AddInParameter(dbCommand, "@p_FromDate", DbType.DateTime, StartDate);
        dbLittleFordbase.AddInParameter(dbCommand, "@p_ToDate", DbType.DateTime, EndDate);
        DataSet dsFwdchannelData = dbLittleFordbase.ExecuteDataSet(dbCommand);

        DataView viewSource = dsFwdchannelData.Tables[0].AsDataView();
        // This report's list has Occupancy and ct where the grid list has OverrideFlag and
        // CreatedTime. A listed name absent from the result throws.
        DataTable dtView = viewSource.ToTable(false, new string[] { "NodeID", "NodeName", "SetTemp", "AmbientTemp", "Pressure", "BatteryStatus", "Occupancy", "ct", "CoolAbove", "HeatBelow", "IsDeadband" });
        return dtView;

    }//End GetNodeHistory
}
