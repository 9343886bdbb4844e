/*
 * Runs the whole program the way the tests see it. One Program instance is shared by every test
 * class in the "Program" collection. It starts the start script with WPT_DATABASE set to a path
 * where no file exists yet, waits until the upload service answers, and stops the script once the
 * collection is done. Tests reach the services through the SOAP Client and the database directly
 * through Query, which uses the WPTConnectionString of src/web.config.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Xunit;

// A SOAP client of both services, typed with the project's own classes, as their callers use them.
[WebServiceBinding(Namespace = "http://tempuri.org/")]
public class Client : SoapHttpClientProtocol
{
    public Client(string page) { Url = "http://127.0.0.1:8080/" + page; }

    /// <summary>
    /// Invoke returns the reply's return value first, followed by any out values; none of these
    /// methods has out parameters, so element 0 is the result.
    /// </summary>
    object Call(string method, params object[] arguments) { return Invoke(method, arguments)[0]; }

    [SoapDocumentMethod("http://tempuri.org/GetNodeData")] public OutputClass GetNodeData(string NodeID) { return (OutputClass)Call("GetNodeData", NodeID); }
    [SoapDocumentMethod("http://tempuri.org/GetWPTData")] public OutputClass GetWPTData() { return (OutputClass)Call("GetWPTData"); }
    [SoapDocumentMethod("http://tempuri.org/GetNodeHistory")] public OutputClass GetNodeHistory(string NodeID, string StartDate, string EndDate) { return (OutputClass)Call("GetNodeHistory", NodeID, StartDate, EndDate); }
    [SoapDocumentMethod("http://tempuri.org/GetAllNodeData")] public OutputClass GetAllNodeData() { return (OutputClass)Call("GetAllNodeData"); }
    [SoapDocumentMethod("http://tempuri.org/UpdateAduraData")] public OutputClass UpdateAduraData(string SensorName, float kw, float mAmps, float RelayState, int Status, DateTime TimeStamp) { return (OutputClass)Call("UpdateAduraData", SensorName, kw, mAmps, RelayState, Status, TimeStamp); }
    [SoapDocumentMethod("http://tempuri.org/GetSiteID")] public int GetSiteID() { return (int)Call("GetSiteID"); }
    [SoapDocumentMethod("http://tempuri.org/UploadData")] public UploadOutputClass UploadData(UploadInputClass objUploadInputClass) { return (UploadOutputClass)Call("UploadData", objUploadInputClass); }
    [SoapDocumentMethod("http://tempuri.org/UploadDataVersion2")] public UploadOutputClass UploadDataVersion2(UploadInputClass objUploadInputClass) { return (UploadOutputClass)Call("UploadDataVersion2", objUploadInputClass); }
    [SoapDocumentMethod("http://tempuri.org/UploadDataVersion2_BackUp")] public UploadOutputClass UploadDataVersion2_BackUp(UploadInputClass objUploadInputClass) { return (UploadOutputClass)Call("UploadDataVersion2_BackUp", objUploadInputClass); }
    [SoapDocumentMethod("http://tempuri.org/Add")] public int Add(int a, int b) { return (int)Call("Add", a, b); }
}

// Starts the program with the README's start command on a fresh database, and stops it.
public class Program : IDisposable
{
    /// <summary>
    /// The folder that holds start, src and tests, taken as three levels above the folder of the
    /// test assembly.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
    /// <summary>
    /// First throws if src/web.config has no add element named WPTConnectionString, which fails the
    /// fixture before anything starts.
    /// </summary>
    public static readonly string ConnectionString = XDocument.Load(Path.Combine(Root, "src", "web.config"))
        .Descendants("add").First(e => (string)e.Attribute("name") == "WPTConnectionString").Attribute("connectionString").Value;
    public readonly Client Service = new Client("Service.asmx"), Upload = new Client("UploadService.asmx");
    public readonly int FirstSiteID;
    readonly Process process;

    public Program()
    {
        // GetTempFileName creates the file, so it is deleted again to hand the start command a
        // free path with nothing in it yet.
        string database = Path.GetTempFileName();
        File.Delete(database);
        // The repository root arrives in bash as $0. exec makes the shell process become the start
        // script, so the Id that Dispose sends SIGTERM to is the script's own, and all of its
        // output goes to tests/bin/start.log.
        var start = new ProcessStartInfo("bash", "-c 'exec \"$0\"/start > \"$0\"/tests/bin/start.log 2>&1' " + Root) { UseShellExecute = false };
        start.EnvironmentVariables["WPT_DATABASE"] = database;
        process = Process.Start(start);
        // Polls GetSiteID every 500 ms. The filter lets the first 120 failures pass, so after
        // about a minute the 121st failure propagates and the fixture fails; the first answer is
        // kept as FirstSiteID.
        for (int tries = 0; ; tries++)
            try { FirstSiteID = Upload.GetSiteID(); break; }
            catch (Exception) when (tries < 120) { Thread.Sleep(500); }
    }

    public void Dispose()
    {
        // Sends SIGTERM through the kill command and waits for that command, then gives the
        // program up to 10 seconds to exit, with nothing harsher after that.
        Process.Start("kill", "-TERM " + process.Id).WaitForExit();
        process.WaitForExit(10000);
    }

    public static DataTable Query(string sql, params object[] values)
    {
        using (var connection = new SqlConnection(ConnectionString))
        using (var command = new SqlCommand(sql, connection))
        {
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            var table = new DataTable();
            new SqlDataAdapter(command).Fill(table);
            return table;
        }
    }
}

/// <summary>
/// Test classes marked [Collection("Program")] share one Program, built before the first of their
/// tests and disposed after the last.
/// </summary>
[CollectionDefinition("Program")]
public class ProgramCollection : ICollectionFixture<Program> { }
