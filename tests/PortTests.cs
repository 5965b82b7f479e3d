/*
 * Tests port listing and phone detection against a device file named by the WMI_DEVICES
 * environment variable. Each line of the file is one device, written as semicolon-separated Name,
 * DeviceId, ClassGuid and Manufacturer pairs. DeviceListTest sets the variable for each test
 * instance and clears it in Dispose, and List rewrites the file to change the visible devices. The
 * tests cover one-shot queries in WMIUtils, change reports from WMIPortDetector, and the status
 * sequences of the PortDetecter classes. Polling tests wait with a bounded WaitFor and then
 * assert, so a timeout shows up as a failed assertion instead of a hang.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ComLib;
using MESUtils;
using Xunit;

/// <summary>Each test writes the device list that the WMI stand-in reads.</summary>
public abstract class DeviceListTest : IDisposable
{
    /// <summary>
    /// Only this entry is picked out by the Qualcomm port queries. The entry on the next line is a
    /// plain serial port that they skip.
    /// </summary>
    protected const string Qualcomm = @"Name=Qualcomm HS-USB Diagnostics 9091 (COM7);DeviceId=USB\VID_05C6&PID_9091\1;ClassGuid={4d36e978-e325-11ce-bfc1-08002be10318};Manufacturer=Qualcomm Incorporated";
    protected const string Other = @"Name=USB Serial Port (COM3);DeviceId=FTDIBUS\VID_0403\2;ClassGuid={4d36e978-e325-11ce-bfc1-08002be10318};Manufacturer=FTDI";
    protected readonly string Devices = Path.Combine(Helpers.TempDir(), "devices.txt");

    protected DeviceListTest()
    {
        Environment.SetEnvironmentVariable("WMI_DEVICES", Devices);
    }

    protected void List(params string[] devices)
    {
        File.WriteAllLines(Devices, devices);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WMI_DEVICES", null);
    }

    protected static void WaitFor(Func<bool> done, int ms)
    {
        // Polls every 20 ms until done() is true or about ms milliseconds have been slept. It
        // returns nothing, so callers must assert afterwards.
        for (int waited = 0; !done() && waited < ms; waited += 20)
            Thread.Sleep(20);
    }
}

public class PortListTests : DeviceListTest
{
    [Fact]
    public void QualcommPortsAreListedByName()
    {
        List(Qualcomm, Other);
        // Both queries keep only the Qualcomm port, and COMInfo carries its Name and DeviceId.
        Assert.Equal(new[] { "Qualcomm HS-USB Diagnostics 9091 (COM7)" }, WMIUtils.GetQualcomComList());

        COMInfo port = WMIUtils.GetComList<COMInfo>().Single();
        Assert.Equal("Qualcomm HS-USB Diagnostics 9091 (COM7)", port.Name);
        Assert.Equal(@"USB\VID_05C6&PID_9091\1", port.DeviceId);

        // The generic query returns one entry per device, two here. Asking for an unknown property
        // returns null rather than a partial result.
        Assert.Equal(2, WMIUtils.MulGetHardwareInfo(HardwareEnum.Win32_PnPEntity, null, "Name").Length);
        Assert.Null(WMIUtils.MulGetHardwareInfo(HardwareEnum.Win32_PnPEntity, null, "Name", "NoSuchProperty"));
    }

    [Fact]
    public void PortChangesAreReportedUntilStop()
    {
        List(Other);
        var seen = new List<string[]>();
        var threads = new List<int>();
        var detector = new WMIPortDetector();
        // Records each report, together with the thread it arrived on, so the last assertion can
        // tell which loop reported it.
        detector.OnPortChanged += ports => { lock (seen) { seen.Add(ports); threads.Add(Thread.CurrentThread.ManagedThreadId); } };
        detector.Start();
        // The first report comes after Start from the current list alone, with no change needed;
        // it is empty because only a non-Qualcomm port exists.
        WaitFor(() => seen.Count == 1, 3000);
        Assert.Empty(seen[0]);

        List(Qualcomm, Other);
        WaitFor(() => seen.Count == 2, 3000);
        Assert.Equal(new[] { "Qualcomm HS-USB Diagnostics 9091 (COM7)" }, seen[1]);

        List(Other);
        WaitFor(() => seen.Count == 3, 3000);
        Assert.Empty(seen[2]);

        // After Stop, a change made during the next 1.5 s produces no report.
        detector.Stop();
        List(Qualcomm);
        Thread.Sleep(1500);
        Assert.Equal(3, seen.Count);

        // Restarted while its loop sleeps, the detector reports the next change from the new loop only.
        detector.Start();
        WaitFor(() => seen.Count == 4, 3000);
        // Waits so that the restarted loop is likely inside its sleep when the quick Stop and
        // Start below hit it.
        Thread.Sleep(400);
        detector.Stop();
        detector.Start();
        Thread.Sleep(200);
        List(Other);
        WaitFor(() => seen.Count == 5, 3000);
        Thread.Sleep(1200);
        detector.Stop();
        // The count stays at 5 after the wait, so the stopped loop reports nothing. The last two
        // reports came on different threads.
        Assert.Equal(5, seen.Count);
        Assert.NotEqual(threads[3], threads[4]);
    }

    [Fact]
    public void WaitForComPortFindsAMatchOrTimesOut()
    {
        List(Other, Qualcomm);
        string com;
        // The pattern is matched against port names, and the matching name is returned through
        // com. On timeout the result is false and com is null.
        Assert.True(WMIPortDetector.WaitForCOMPort(@"\(COM\d+\)", 1, out com));
        Assert.Equal("Qualcomm HS-USB Diagnostics 9091 (COM7)", com);
        Assert.False(WMIPortDetector.WaitForCOMPort(@"\(COM8\)", 1, out com));
        Assert.Null(com);
        // A device without a Name fails the query, which counts as no match until the timeout.
        List(Qualcomm.Substring(Qualcomm.IndexOf(';') + 1));
        Assert.False(WMIPortDetector.WaitForCOMPort(@"\(COM\d+\)", 1, out com));
    }
}

public class PhoneDetectionTests : DeviceListTest
{
    [Fact]
    public void PortDetecter2FindsThePhoneAndReportsSyncExecute()
    {
        List(Other, Qualcomm);
        var events = new List<PortDetecter.LinkStatus>();
        // With IsSync set, the sequence after Executing ends in SyncExecute.
        PortDetecter detecter = new PortDetecter2 { IsSync = true };
        detecter.OnStatusChanged += s => { lock (events) events.Add(s); };
        detecter.beginDetect();
        // Only the first four events are compared, in order; the loop may add more before
        // quitDetect.
        WaitFor(() => events.Count >= 4, 3000);
        detecter.quitDetect();
        lock (events)
            Assert.Equal(new[] { PortDetecter.LinkStatus.Waiting, PortDetecter.LinkStatus.Connecting, PortDetecter.LinkStatus.Executing, PortDetecter.LinkStatus.SyncExecute },
                events.Take(4).ToArray());
    }

    [Fact]
    public void PortDetecter1WaitsUntilAPhonePortIsListed()
    {
        // The Qualcomm name without "(COM7)" names no port, so the detector stays in Waiting.
        List(Other, Qualcomm.Replace(" (COM7)", ""));
        var events = new List<PortDetecter1.LinkStatus>();
        var detecter = new PortDetecter1();
        detecter.OnStatusChanged += s => { lock (events) events.Add(s); };
        detecter.beginDetect(0);
        // A second call while the loop polls leaves it running.
        detecter.beginDetect(0);
        Thread.Sleep(500);
        lock (events)
            Assert.Equal(new[] { PortDetecter1.LinkStatus.Waiting }, events.ToArray());

        List(Other, Qualcomm);
        WaitFor(() => events.Count >= 3, 3000);
        lock (events)
            Assert.Equal(new[] { PortDetecter1.LinkStatus.Waiting, PortDetecter1.LinkStatus.Connecting, PortDetecter1.LinkStatus.Executing },
                events.Take(3).ToArray());
    }

    [Fact]
    public void QuitDetectEndsTheLoop()
    {
        List(Other);
        var detecter = new PortDetecter2();
        var events = new List<PortDetecter.LinkStatus>();
        detecter.OnStatusChanged += s => { lock (events) events.Add(s); };
        detecter.beginDetect();
        // mThrDetect holds the detection loop's thread, and the second beginDetect keeps that same
        // thread.
        Thread thread = detecter.mThrDetect;
        // A second call while the loop polls leaves it running.
        detecter.beginDetect();
        Assert.Same(thread, detecter.mThrDetect);
        Thread.Sleep(300);
        // Restarted at once, only the new loop runs, and it keeps its reference.
        detecter.quitDetect();
        detecter.beginDetect();
        Thread second = detecter.mThrDetect;
        // The old loop ends within two seconds even though a new loop started right after
        // quitDetect.
        Assert.True(thread.Join(2000));
        Assert.Same(second, detecter.mThrDetect);
        detecter.quitDetect();
        Assert.True(second.Join(2000));
        // With no phone listed, the two loops together report a single Waiting.
        Assert.Equal(new[] { PortDetecter.LinkStatus.Waiting }, events.ToArray());
    }
}
