/*
 * Starts a SQL Server process under mono on a free loopback port, waits for its first output line,
 * and kills it on Dispose. Through IClassFixture, xUnit shares one instance among all tests of a
 * class. NewWorkOrder creates a uniquely named work-order table through MTL_MES and fills it with
 * PSNs.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>Runs the SQL Server stand-in on a free loopback port in a folder of its own.</summary>
public sealed class SqlServerFixture : IDisposable
{
    public const string DB = "MTL", User = "sa", Password = "pw";
    readonly Process mServer;
    public readonly string Host;

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back and then released for the server
        // to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public SqlServerFixture()
    {
        int port = FreePort();
        // SQL Server's "host,port" form, with a comma before the port.
        Host = "127.0.0.1," + port;
        mServer = Process.Start(new ProcessStartInfo("mono", "\"" + Helpers.StubPath("SqlServer", "SqlServer.exe") + "\" " + port)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = Helpers.TempDir(),
        });
        // Reading one line blocks until the server prints, so the constructor returns only after
        // its first output.
        mServer.StandardOutput.ReadLine();
    }

    /// <summary>A new work-order table in DB that holds the given PSNs.</summary>
    public string NewWorkOrder(params string[] psns)
    {
        // The first eight hex digits of a new GUID give each test its own table on the shared
        // server.
        string workOrder = "WO-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string error;
        // The error text becomes the assertion message, so a failed table creation shows the
        // reason.
        Assert.True(MESUtils.MTL_MES.CreateTable(Host, DB, User, Password, workOrder, out error), error);
        foreach (string psn in psns)
            Assert.True(MESUtils.MTL_MES.InsertData(workOrder, Host, DB, User, Password, psn, out error), error);
        return workOrder;
    }

    public void Dispose()
    {
        mServer.Kill();
        mServer.WaitForExit();
    }
}
