using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>Runs the SQL Server stand-in on a free loopback port in a folder of its own.</summary>
public sealed class SqlServerFixture : IDisposable
{
    readonly Process mServer;
    public readonly string Host;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public SqlServerFixture()
    {
        int port = FreePort();
        Host = "127.0.0.1," + port;
        mServer = Process.Start(new ProcessStartInfo("mono", "\"" + Helpers.StubPath("SqlServer", "SqlServer.exe") + "\" " + port)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = Helpers.TempDir(),
        });
        mServer.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        mServer.Kill();
        mServer.WaitForExit();
    }
}
