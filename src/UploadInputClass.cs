using System.Data;

/// <summary>
/// Carries one site's upload as a plain holder: it does no checking and runs no logic, so every
/// rule about table contents belongs to the code that fills or reads it.
/// </summary>
public class UploadInputClass
{
    private int intSiteID;
    /// <summary>
    /// Each table starts out empty rather than null, so a reader may walk its Rows even when the
    /// sender supplied no data for it.
    /// </summary>
    private DataTable dtFwdChannel = new DataTable();
    private DataTable dtBwdChannel = new DataTable();
    private DataTable dtCurrentSetPoint = new DataTable();
    private DataTable dtNodes = new DataTable();
    private DataTable dtSiteSettings = new DataTable();
    private DataTable dtWPT_NodeMonitor = new DataTable();
    private DataTable dtFwdChannelRawData = new DataTable();
    private DataTable dtRepeaters = new DataTable();
    private DataTable dtFCDNetworkStatus = new DataTable();

	/// <summary>
	/// Leaves every table empty and SiteID at 0 until the caller sets them.
	/// </summary>
	public UploadInputClass()
	{
	}

    /// <summary>
    /// Get set the site ID
    /// </summary>
    public int SiteID
    {
        get { return intSiteID; }
        set { intSiteID = value; }
    }

    /// <summary>
    /// Get, set WPT_FwdChannelData datatable
    /// </summary>
    public DataTable WPT_FwdChannelData
    {
        get { return dtFwdChannel; }
        // Each setter stores the caller's table as given, with no copy and no null check, so
        // assigning null here makes the getter return null.
        set { dtFwdChannel = value; }
    }

    /// <summary>
    /// Get, set WPT_BwdChannelData datatable
    /// </summary>
    public DataTable WPT_BwdChannelData
    {
        get { return dtBwdChannel; }
        set { dtBwdChannel = value; }
    }

    /// <summary>
    /// Get, set WPT_NodeCurrentSetPoint data table
    /// </summary>
    public DataTable WPT_NodeCurrentSetPoint
    {
        get { return dtCurrentSetPoint; }
        set { dtCurrentSetPoint = value; }
    }
    
    /// <summary>
    /// Get, set WPT_Nodes data table
    /// </summary>
    public DataTable WPT_Nodes
    {
        get { return dtNodes; }
        set { dtNodes = value; }
    }
    
    /// <summary>
    /// Get, set WPT_SiteSettings data table
    /// </summary>
    public DataTable WPT_SiteSettings
    {
        get { return dtSiteSettings; }
        set { dtSiteSettings = value; }
    }

    /// <summary>
    /// Get, set WPT_NodeMonitor data table
    /// </summary>
    public DataTable WPT_NodeMonitor
    {
        get { return dtWPT_NodeMonitor; }
        set { dtWPT_NodeMonitor = value; }
    }

    /// <summary>
    /// Get, set WPT_FwdChannelRawData data table
    /// </summary>
    public DataTable WPT_FwdChannelRawdata
    {
        get { return dtFwdChannelRawData; }
        set { dtFwdChannelRawData = value; }
    }

    /// <summary>
    /// Get, set WPT_Repeaters data table
    /// </summary>
    public DataTable WPT_Repeaters
    {
        get { return dtRepeaters; }
        set { dtRepeaters = value; }
    }
   
    /// <summary>
    /// Get, set WPT_FCDNetworkStatus data table
    /// </summary>
    public DataTable WPT_FCDNetworkStatus
    {
        get { return dtFCDNetworkStatus; }
        set { dtFCDNetworkStatus = value; }
    }
}
