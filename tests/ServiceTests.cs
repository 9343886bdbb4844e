/*
 * Checks each web method end to end against the program started by the shared Program fixture.
 * Most tests first upload a new site built by Input, then read it back through the Service methods
 * or count its rows straight from the database. Every site gets the ID that GetSiteID hands out,
 * with node IDs site*16+1 and site*16+2, so its rows and nodes can be picked out from those of the
 * other tests in the one shared database. Expected numbers are worked out from the fixed SetTemp
 * and time formulas in Input.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

[Collection("Program")]
public class ServiceTests
{
    /// <summary>
    /// Base time of every reading: reading k of node i is at Day plus k days plus i hours.
    /// </summary>
    static readonly DateTime Day = new DateTime(2026, 12, 1, 8, 0, 0);
    readonly Program program;

    public ServiceTests(Program program) { this.program = program; }

    /// <summary>
    /// Column types come from the first row, with a DBNull there or no rows at all giving string.
    /// For example, Table("X", "ID Name", new object[] { 3, "a" }) has an int ID and a string Name.
    /// </summary>
    static DataTable Table(string name, string columns, params object[][] rows)
    {
        var table = new DataTable(name);
        string[] names = columns.Split(' ');
        for (int i = 0; i < names.Length; i++)
            table.Columns.Add(names[i], rows.Length == 0 || rows[0][i] is DBNull ? typeof(string) : rows[0][i].GetType());
        foreach (object[] row in rows)
            table.Rows.Add(row);
        return table;
    }

    // A site's upload with two nodes; each node has two readings, a day apart, the latest with SetTemp 80 + i.
    static UploadInputClass Input(int site, string name)
    {
        // Node numbers stay below the next site's first node, so NodeID / 16 gives back the site:
        // site 3 has nodes 49 and 50, sent in hex as 31 and 32.
        int[] nodes = { site * 16 + 1, site * 16 + 2 };
        // Four readings: one for each node i in 0 and 1 and each day k in 0 and 1.
        var readings = nodes.SelectMany((node, i) => new[] { 0, 1 }.Select(k => new { node, i, k, time = Day.AddDays(k).AddHours(i) })).ToArray();
        // Forward SetTemp is 70 + 10k + i: 70 then 80 for the first node, 71 then 81 for the
        // second. CoolAbove is 76 + i, and the settings row's LastUploadedTime is DBNull, so that
        // column is typed string.
        return new UploadInputClass
        {
            SiteID = site,
            WPT_SiteSettings = Table("WPT_SiteSettings", "ID Name LastUploadedTime", new object[] { site, name, DBNull.Value }),
            WPT_Nodes = Table("WPT_Nodes", "ID SiteID NodeID NodeName", nodes.Select(n => new object[] { n, site, n, "Node " + n }).ToArray()),
            WPT_FwdChannelData = Table("WPT_FwdChannelData", "ID SiteID NodeID SetTemp AmbientTemp Pressure BatteryStatus OverrideFlag Occupancy CreatedTime",
                readings.Select(r => new object[] { r.k, site, r.node, 70.0 + 10 * r.k + r.i, 71.5 + r.i, 14.7, 3, r.i == 0, r.k == 1, r.time }).ToArray()),
            WPT_BwdChannelData = Table("WPT_BwdChannelData", "ID SiteID NodeID SetTemp OverrideFlag CreatedTime", readings.Select(r => new object[] { r.k, site, r.node, 72.0, false, r.time }).ToArray()),
            WPT_NodeCurrentSetPoint = Table("WPT_NodeCurrentSetPoint", "ID SiteID NodeID CoolAbove HeatBelow IsDeadband CreatedTime", nodes.Select((n, i) => new object[] { i, site, n, 76.0 + i, 66.0, true, Day }).ToArray()),
            WPT_NodeMonitor = Table("WPT_NodeMonitor", "ID SiteID NodeID Status LastSeenTime", nodes.Select(n => new object[] { n, site, n, 1, Day }).ToArray()),
            WPT_FwdChannelRawdata = Table("WPT_FwdChannelRawdata", "ID SiteID NodeID RawData CreatedTime", readings.Select(r => new object[] { r.k, site, r.node, "7E01", r.time }).ToArray()),
            WPT_Repeaters = Table("WPT_Repeaters", "ID SiteID RepeaterID RepeaterName", new object[] { 1, site, 1, "R1" }, new object[] { 2, site, 2, "R2" }),
            WPT_FCDNetworkStatus = Table("WPT_FCDNetworkStatus", "ID SiteID Status CreatedTime", new object[] { 1, site, 0, Day }, new object[] { 2, site, 1, Day.AddDays(1) }),
        };
    }

    /// <summary>
    /// Takes the next free site ID and loads a complete upload under it, failing the calling test
    /// unless Status is 0.
    /// </summary>
    int UploadSite()
    {
        int site = program.Upload.GetSiteID();
        Assert.Equal(0, program.Upload.UploadData(Input(site, "Site " + site)).Status);
        return site;
    }

    /// <summary>
    /// table goes into the SQL text as it is, so only the fixed table names of these tests are
    /// passed here.
    /// </summary>
    static int Count(string table, int site)
    {
        return Convert.ToInt32(Program.Query("SELECT COUNT(*) FROM " + table + " WHERE SiteID = @p0", site).Rows[0][0]);
    }

    static int ConnectionsToTheDatabase()
    {
        // The port is the part after the comma of a host,port data source.
        int port = int.Parse(new SqlConnectionStringBuilder(Program.ConnectionString).DataSource.Split(',')[1]);
        // Client and server both run on this machine, so each connection is listed twice; counting
        // only sockets whose local port is the server's counts each connection once, from the
        // server's side.
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.LocalEndPoint.Port == port && c.State == TcpState.Established);
    }

    [Fact]
    public void GetNodeDataAnswersThatNodeAloneWithoutSiteID()
    {
        int node = UploadSite() * 16 + 2;
        // For the second node, 81 is its latest forward SetTemp (k = 1, i = 1) and 77 is its
        // CoolAbove (76 + 1).
        DataTable data = program.Service.GetNodeData(node.ToString("X")).Data;
        Assert.Equal(node, (int)data.Rows.Cast<DataRow>().Single()["NodeID"]);
        Assert.Equal(81.0, data.Rows[0]["SetTemp"]);
        Assert.Equal(77.0, data.Rows[0]["CoolAbove"]);
        Assert.False(data.Columns.Contains("SiteID"));
    }

    [Fact]
    public void GetNodeDataAnswersAnErrorForANodeIDThatIsNotHex()
    {
        Assert.StartsWith("Internal Error. ", program.Service.GetNodeData("zz").ErrorMessage);
    }

    [Fact]
    public void GetWPTDataAnswersEveryNodesLatestReading()
    {
        int site = UploadSite();
        // NodeID / 16 keeps only this site's two nodes out of every site the other tests have
        // loaded.
        DataRow[] rows = program.Service.GetWPTData().Data.Rows.Cast<DataRow>().Where(r => (int)r["NodeID"] / 16 == site).ToArray();
        Assert.Equal(new[] { 80.0, 81.0 }, rows.Select(r => (double)r["SetTemp"]));
        Assert.Equal(new[] { "Node " + (site * 16 + 1), "Node " + (site * 16 + 2) }, rows.Select(r => (string)r["NodeName"]));
        // The first node's latest reading, with k = 1 and i = 0, is at Day plus one day.
        Assert.Equal(Day.AddDays(1), rows[0]["CreatedTime"]);
    }

    [Fact]
    public void GetNodeHistoryAnswersTheReadingsWithinTheDates()
    {
        string node = (UploadSite() * 16 + 1).ToString("X");
        // Between one hour before Day and one hour after it, only the first node's k = 0 reading
        // falls inside: it is at Day, with SetTemp 70. Widening the end to two days lets in its k
        // = 1 reading as well. An empty start date gives a null answer rather than an error
        // message.
        DataTable data = program.Service.GetNodeHistory(node, Day.AddHours(-1).ToString("s"), Day.AddHours(1).ToString("s")).Data;
        Assert.Equal(Day, data.Rows.Cast<DataRow>().Single()["ct"]);
        Assert.Equal(70.0, data.Rows[0]["SetTemp"]);
        Assert.Equal(2, program.Service.GetNodeHistory(node, Day.AddHours(-1).ToString("s"), Day.AddDays(2).ToString("s")).Data.Rows.Count);
        Assert.Null(program.Service.GetNodeHistory(node, "", Day.ToString("s")));
    }

    [Fact]
    public void GetAllNodeDataAnswersTheLatestForwardChannelReadings()
    {
        UploadSite();
        DataTable data = program.Service.GetAllNodeData().Data;
        // Rows of other tests' sites count too, so only a range is checked, along with the
        // presence of this site's latest SetTemp of 81.
        Assert.InRange(data.Rows.Count, 4, 50);
        Assert.Contains(81.0, data.Rows.Cast<DataRow>().Select(r => (double)r["SetTemp"]));
    }

    [Fact]
    public void UpdateAduraDataInsertsEachSensorThenUpdatesIt()
    {
        // The first two calls insert Sensor A and Sensor B; the third finds Sensor A and
        // overwrites it, so the query sees two rows, with A holding the third call's values.
        Assert.Equal("", program.Service.UpdateAduraData("Sensor A", 1.5f, 200, 1, 1, Day).ErrorMessage);
        Assert.Equal("", program.Service.UpdateAduraData("Sensor B", 2.5f, 300, 0, 0, Day).ErrorMessage);
        Assert.Equal("", program.Service.UpdateAduraData("Sensor A", 3.5f, 400, 0, 2, Day.AddHours(1)).ErrorMessage);
        DataTable rows = Program.Query("SELECT * FROM Adura_Lighting WHERE SensorName IN (@p0, @p1) ORDER BY SensorName", "Sensor A", "Sensor B");
        // The floats sent come back as doubles: KW 3.5, mAmps 400 and RelayState 0 from the third
        // call, with its time of Day plus one hour.
        Assert.Equal(new object[] { 3.5, 400.0, 0.0, 2, 2520, Day.AddHours(1) }, new[] { "KW", "mAmps", "RelayState", "Status", "BACnetStatus", "UpdatedTime" }.Select(c => rows.Rows[0][c]));
        Assert.Equal(2.5, rows.Rows[1]["KW"]);
        Assert.NotEqual(rows.Rows[0]["ID"], rows.Rows[1]["ID"]);
    }

    [Fact]
    public void GetSiteIDAnswersOneMoreThanTheHighestSiteID()
    {
        // FirstSiteID was answered while the database was still empty, so 1 is the answer when
        // there are no sites.
        Assert.Equal(1, program.FirstSiteID);
        int site = UploadSite();
        // A site five above this one becomes the highest, so the next ID is site + 6; the Status
        // of this upload is not checked.
        program.Upload.UploadData(Input(site + 5, "Later"));
        Assert.Equal(site + 6, program.Upload.GetSiteID());
    }

    [Fact]
    public void UploadDataLoadsTheSiteAndItsTables()
    {
        int site = UploadSite();
        // Each bulk copy hands its connection back to the pool: one stays open for the services, one for these tests' queries.
        Assert.InRange(ConnectionsToTheDatabase(), 1, 2);
        DataRow settings = Program.Query("SELECT Name, LastUploadedTime FROM WPT_SiteSettings WHERE ID = @p0", site).Rows[0];
        Assert.Equal("Site " + site, settings["Name"]);
        // The input leaves LastUploadedTime empty, so a DateTime here was written by the upload
        // itself.
        Assert.IsType<DateTime>(settings["LastUploadedTime"]);
        // The row counts Input builds: 2 nodes, 4 forward and 4 backward readings, 2 set points
        // and 2 monitor rows.
        Assert.Equal(new[] { 2, 4, 4, 2, 2 }, new[] { "WPT_Nodes", "WPT_FwdChannelData", "WPT_BwdChannelData", "WPT_NodeCurrentSetPoint", "WPT_NodeMonitor" }.Select(t => Count(t, site)));
    }

    [Fact]
    public void UploadDataAgainRenamesTheSiteAndKeepsItsNodes()
    {
        int site = UploadSite();
        UploadInputClass input = Input(site, "Renamed");
        input.WPT_Nodes.Rows[0]["NodeName"] = "Not loaded";
        // The second upload adds its 4 forward readings to the first 4, giving 8, while nodes and
        // monitor rows stay at 2. The changed node name never reaching WPT_Nodes shows that the
        // nodes were not loaded again.
        Assert.Equal(0, program.Upload.UploadData(input).Status);
        Assert.Equal("Renamed", Program.Query("SELECT Name FROM WPT_SiteSettings WHERE ID = @p0", site).Rows[0][0]);
        Assert.Equal(new[] { 2, 8, 2 }, new[] { "WPT_Nodes", "WPT_FwdChannelData", "WPT_NodeMonitor" }.Select(t => Count(t, site)));
        Assert.Empty(Program.Query("SELECT * FROM WPT_Nodes WHERE NodeName = @p0", "Not loaded").Rows);
    }

    [Fact]
    public void UploadDataWithoutSiteSettingsAnswersStatusOne()
    {
        // The ID is taken but the site is never loaded, so a later test may be handed the same ID
        // again.
        UploadInputClass input = Input(program.Upload.GetSiteID(), "None");
        input.WPT_SiteSettings.Rows.Clear();
        UploadOutputClass output = program.Upload.UploadData(input);
        Assert.Equal(1, output.Status);
        Assert.StartsWith("Exception:", output.ErrorMessage);
    }

    [Fact]
    public void UploadDataVersion2LoadsTheTablesWithSuffix2AndReplacesNodesRepeatersAndMonitorRows()
    {
        int site = program.Upload.GetSiteID();
        // After two identical uploads, the forward, backward and raw readings reach 8 and the set
        // points and network status rows reach 4, while nodes, monitor rows and repeaters stay at
        // 2. Nothing reaches the unsuffixed WPT_FwdChannelData.
        Assert.Equal(0, program.Upload.UploadDataVersion2(Input(site, "Version 2")).Status);
        Assert.Equal(0, program.Upload.UploadDataVersion2(Input(site, "Version 2")).Status);
        Assert.Equal(new[] { 2, 8, 8, 4, 2, 8, 2, 4 }, new[] { "WPT_Nodes2", "WPT_FwdChannelData2", "WPT_BwdChannelData2", "WPT_NodeCurrentSetPoint2", "WPT_NodeMonitor2",
            "WPT_FwdChannelRawdata2", "WPT_Repeaters2", "WPT_FCDNetworkStatus2" }.Select(t => Count(t, site)));
        Assert.Equal(0, Count("WPT_FwdChannelData", site));
    }

    [Fact]
    public void UploadDataVersion2BackUpLoadsTheTablesWithoutSuffix()
    {
        int site = program.Upload.GetSiteID();
        // A single upload, so each table holds exactly the rows Input builds for it.
        Assert.Equal(0, program.Upload.UploadDataVersion2_BackUp(Input(site, "Back up")).Status);
        Assert.Equal(new[] { 2, 4, 4, 2, 2, 4, 2, 2 }, new[] { "WPT_Nodes", "WPT_FwdChannelData", "WPT_BwdChannelData", "WPT_NodeCurrentSetPoint", "WPT_NodeMonitor",
            "WPT_FwdChannelRawdata", "WPT_Repeaters", "WPT_FCDNetworkStatus" }.Select(t => Count(t, site)));
    }

    [Fact]
    public void AddAnswersTheSum()
    {
        Assert.Equal(5, program.Upload.Add(2, 3));
    }
}
