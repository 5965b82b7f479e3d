/*
 * Tests NVHandler against a phone whose NV items are lines of the form "item=hex bytes" in the
 * file named by the QMSL_PHONE_NV environment variable. Each test writes that file through
 * PhoneHolds, calls handler steps, and checks both the returned bool and the file afterwards. The
 * class fixture runs one SQL Server process, which the MES route test uses for its work order. The
 * constructor points configuration at a default.ini under Helpers.TempDir(). Dispose releases the
 * handler and clears the variable, so each test must set up its own phone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using MESUtils;
using Xunit;
using static SqlServerFixture;

/// <summary>Each test writes the phone file that the QMSL stand-in reads.</summary>
public class NVHandlerTests : IClassFixture<SqlServerFixture>, IDisposable
{
    // IMEI 490154203237518, PCB SN "PCB123", software version "V1.2".
    const string Imei = "550=08 4A 09 51 24 30 32 57 81";
    const string PcbSn = "2497=50 43 42 31 32 33";
    const string SwVer = "71531=56 31 2E 32 00 00";
    /// <summary>
    /// Built per instance of the class, and xUnit creates a new instance for every test.
    /// </summary>
    readonly string Phone = Path.Combine(Helpers.TempDir(), "phone.nv");
    readonly SqlServerFixture Server;
    readonly NVHandler Handler = new NVHandler();

    public NVHandlerTests(SqlServerFixture server)
    {
        Server = server;
        // Set before any handler call, so the handler's first connection reads this file.
        Environment.SetEnvironmentVariable("QMSL_PHONE_NV", Phone);
        ConfigManager.Init(Path.Combine(Helpers.TempDir(), "default.ini"));
    }

    public void Dispose()
    {
        // Releases first and then clears the variable, so a later test's handler cannot reach this
        // test's phone path.
        Handler.ReleaseNVHandler();
        Environment.SetEnvironmentVariable("QMSL_PHONE_NV", null);
    }

    void PhoneHolds(params string[] items)
    {
        // WriteAllLines replaces the whole file, so the listed items become the phone's entire NV
        // contents and any other item is absent.
        File.WriteAllLines(Phone, items);
    }

    [Fact]
    public void TheTestHostRunsCalibrationFlagStepsInOrder()
    {
        PhoneHolds("569=00 00 00 00 00 00 00 00");
        // Runs QTM.exe under mono as a separate process, passing it the NVHandler assembly path
        // and a list of steps in the form "Name:Arg". The host runs the steps in the given order
        // and prints one line for each.
        var host = Process.Start(new ProcessStartInfo("mono", "\"" + Helpers.StubPath("QTM", "QTM.exe") + "\" \""
            + typeof(NVHandler).Assembly.Location + "\" WriteNV569CalFlag:GSM WriteNV569CalFlag:V_GSM WriteNV569CalFlag:R_WCDMA ReadPCBSn")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // The three flag writes succeed. ReadPCBSn fails with an empty sn because the file holds
        // no item 2497. The \r characters are stripped so the comparison holds whichever line
        // ending the host writes.
        Assert.Equal("WriteNV569CalFlag: True\nWriteNV569CalFlag: True\nWriteNV569CalFlag: True\nReadPCBSn: False (sn=)\n", output.Replace("\r", ""));
        // The file still has one line, so the three writes update item 569 in place instead of
        // appending new lines.
        Assert.Equal(new[] { "569=00 00 00 05 00 00 00 10" }, File.ReadAllLines(Phone));
    }

    [Fact]
    public void FtmModeIsWrittenAndSynced()
    {
        PhoneHolds(Imei);
        // The assertion checks that FTM mode 1 lands in item 453 as the single byte 01.
        Assert.True(Handler.SetFTMMode(1, true));
        Assert.Contains("453=01", File.ReadAllLines(Phone));
        // Lib mode and start delay are checked only by their return values, not by the file.
        Assert.True(Handler.SetLibMode(true));
        Assert.True(Handler.SetStartDelay(10));
    }

    [Fact]
    public void MmiFlagsFollowNv2499AndClearFlagsClearsThem()
    {
        // With item 2499 set to 01 only the PCBA check passes; with 02 only the assembly check
        // passes. The file is rewritten in between, so the handler rereads it on each check.
        PhoneHolds("2499=01", "569=01 00 00 05 00 00 00 10");
        Assert.True(Handler.CheckMMIPCBAFlag());
        Assert.False(Handler.CheckMMIAssemblyFlag());
        PhoneHolds("2499=02", "569=01 00 00 05 00 00 00 10");
        Assert.False(Handler.CheckMMIPCBAFlag());
        Assert.True(Handler.CheckMMIAssemblyFlag());

        // After ClearFlags, item 569 is all zeros and the assembly check turns false even though
        // the file was last written with 2499=02.
        Assert.True(Handler.ClearFlags());
        Assert.False(Handler.CheckMMIAssemblyFlag());
        Assert.Contains("569=00 00 00 00 00 00 00 00", File.ReadAllLines(Phone));
    }

    [Fact]
    public void StepsNeedAPhoneAndReconnectAfterRelease()
    {
        PhoneHolds(PcbSn);
        string sn;
        Assert.True(Handler.ReadPCBSn(out sn));
        Assert.Equal("PCB123", sn);

        // Once released and with the phone file deleted, every step returns false instead of
        // throwing.
        Assert.True(Handler.ReleaseNVHandler());
        File.Delete(Phone);
        string pass;
        Assert.False(Handler.ReadPCBSn(out sn));
        Assert.False(Handler.WriteNV569CalFlag(NVHandler.NetworkMode.GSM));
        Assert.False(Handler.SetFTMMode(1, false));
        Assert.False(Handler.ClearFlags());
        Assert.False(Handler.CheckSwVer());
        Assert.False(Handler.CheckRoute());
        Assert.False(Handler.LogTestResult("Passed"));
        Assert.False(Handler.CalculatePassword(out pass));
        Assert.False(Handler.CheckMMIPCBAFlag());
        Assert.False(Handler.CheckMMIAssemblyFlag());
        // With no path variable at all, the step also returns false.
        Environment.SetEnvironmentVariable("QMSL_PHONE_NV", null);
        Assert.False(Handler.ReadPCBSn(out sn));

        // Restoring the variable and the file makes ReadPCBSn succeed again, so after a release
        // the handler reconnects on its next call.
        Environment.SetEnvironmentVariable("QMSL_PHONE_NV", Phone);
        PhoneHolds(PcbSn);
        Assert.True(Handler.ReadPCBSn(out sn));
    }

    [Fact]
    public void MesStepsFollowTheRouteOfTheBoard()
    {
        // The work order holds PSN "PCB123", which matches the PCB serial number the phone
        // reports.
        string workOrder = Server.NewWorkOrder("PCB123");
        string pass;
        PhoneHolds(Imei, PcbSn, SwVer);
        // Before any MES configuration is written, CalculatePassword succeeds and yields
        // "00000000".
        Assert.True(Handler.CalculatePassword(out pass));
        Assert.Equal("00000000", pass);

        // Keys are split at the first '=', so the whole remainder of each item becomes the value,
        // even if it contains another '='.
        foreach (var item in new[] { "MES=MTL", "Station=XH", "WorkOrder=" + workOrder, "Host=" + Server.Host, "DBName=" + DB, "UserId=" + User, "Password=" + Password, "SwVer=V1.2" })
            ConfigManager.WriteConfigItem(item.Split('=')[0], item.Substring(item.IndexOf('=') + 1));

        // The first route check and the result log pass. Once a pass is logged, the board is no
        // longer on this station's route, so both calls fail the second time.
        Assert.True(Handler.CheckRoute());
        Assert.True(Handler.LogTestResult("Passed"));
        Assert.False(Handler.CheckRoute());
        Assert.False(Handler.LogTestResult("Passed"));

        // CheckSwVer compares the phone's version with the SwVer setting: V1.2 matches, and V1.3
        // does not.
        Assert.True(Handler.CheckSwVer());
        ConfigManager.WriteConfigItem("SwVer", "V1.3");
        Assert.False(Handler.CheckSwVer());

        // Trace.Listeners is shared by the whole process, so the listener is removed in finally
        // even when an assertion fails.
        var trace = new StringBuilder();
        var listener = new TextWriterTraceListener(new StringWriter(trace));
        Trace.Listeners.Add(listener);
        try
        {
            // With the MES settings in place, CalculatePassword fails and returns an empty
            // password, but it still traces the IMEI it read.
            Assert.False(Handler.CalculatePassword(out pass));
            Assert.Equal("", pass);
            // Flushes the listener so the buffered trace text reaches the StringBuilder before it
            // is searched.
            listener.Flush();
            Assert.Contains("[Debug] The phone's IMEI is: 490154203237518", trace.ToString());
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
    }
}
