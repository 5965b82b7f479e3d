/*
 * Tests for MESUtils: ConfigManager reading and writing ini files, the IMEI check digit,
 * TimeCounter, the wait overlay from Initializer, TimerControl ticking, and AssemblyHelper loading
 * assemblies from extra folders. The form tests pump the message loop themselves through
 * PumpUntil, because the overlay and the timer only change state when window messages are handled.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MESUtils;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void ConfigItemsRoundTripThroughTheIniFileAndKeepOtherLines()
    {
        string old = Environment.CurrentDirectory;
        // The relative names default.ini and named.ini then land in a fresh empty folder; the
        // finally block puts the old directory back, even when an assert fails.
        Environment.CurrentDirectory = Helpers.TempDir();
        try
        {
            // Without Init, each kind of read or write falls back to default.ini as its first call.
            var sConfig = typeof(ConfigManager).GetField("sConfig", BindingFlags.NonPublic | BindingFlags.Static);
            File.WriteAllLines("default.ini", new[] { "[General]", "Early=false", "EarlyInt=5" });
            // Setting the private static sConfig to null before each call makes that call behave
            // as the first one, so the boolean read, the int read and the write each load
            // default.ini on their own.
            sConfig.SetValue(null, null);
            Assert.False(ConfigManager.ReadBooleanConfigItem("Early", true));
            sConfig.SetValue(null, null);
            Assert.Equal(5, ConfigManager.ReadIntConfigItem("EarlyInt", 9));
            sConfig.SetValue(null, null);
            ConfigManager.WriteConfigItem("Station", "XH");
            Assert.Equal("XH", ConfigManager.ReadConfigItem("Station", ""));
            // The write reaches the file on disk at once, not only the copy held in memory.
            Assert.Contains("Station=XH", File.ReadAllLines("default.ini"));

            File.WriteAllLines("named.ini", new[] { "; kept", "[General]", "Count=7", "Flag=True", "Bad=abc", "", "[Other]", "Station=ZC" });
            ConfigManager.Init("named.ini");
            ConfigManager.WriteConfigItem("Station", "JZ");
            ConfigManager.WriteConfigItem("Count", "8");
            Assert.Equal("JZ", ConfigManager.ReadConfigItem("Station", ""));
            Assert.Equal("none", ConfigManager.ReadConfigItem("Missing", "none"));
            // Count is changed in place, the new key Station is added at the end of [General]
            // before its blank line, the Station under [Other] is left as it was, and the comment
            // line is kept.
            Assert.Equal(new[] { "; kept", "[General]", "Count=8", "Flag=True", "Bad=abc", "Station=JZ", "", "[Other]", "Station=ZC" },
                File.ReadAllLines("named.ini"));

            Assert.Equal(8, ConfigManager.ReadIntConfigItem("Count", 0));
            // "abc" parses neither as an int nor as a bool, so this read and the boolean read of
            // Bad both return the default they are given.
            Assert.Equal(5, ConfigManager.ReadIntConfigItem("Bad", 5));
            Assert.Equal(5, ConfigManager.ReadIntConfigItem("Missing", 5));
            Assert.True(ConfigManager.ReadBooleanConfigItem("Flag", false));
            Assert.True(ConfigManager.ReadBooleanConfigItem("Bad", true));
            Assert.False(ConfigManager.ReadBooleanConfigItem("Missing", false));
        }
        finally
        {
            Environment.CurrentDirectory = old;
        }
    }
}

public class UtilsTests
{
    [Fact]
    public void ImeiCheckDigitFollowsLuhn()
    {
        // Luhn worked example: from the right, every second digit is doubled and the digits of
        // each product are added (7 doubles to 14, which counts 5), so the 15 digits sum to 60, a
        // multiple of ten; ending in 7 instead gives 59, which fails.
        Assert.True(Utils.CheckIMEIValidity("490154203237518"));
        Assert.False(Utils.CheckIMEIValidity("490154203237517"));
        Assert.False(Utils.CheckIMEIValidity("49015420323751"));
        Assert.False(Utils.CheckIMEIValidity(""));
    }

    [Fact]
    public void TimeCounterTimesOutAfterItsSeconds()
    {
        // With a limit of one second, sleeping 1100 ms leaves a 100 ms margin before the timeout
        // is checked.
        TimeCounter.InitCounter(1);
        Assert.False(TimeCounter.IsTimeout());
        Thread.Sleep(1100);
        Assert.True(TimeCounter.IsTimeout());
    }
}

public class FormPartsTests
{
    /// <summary>
    /// Handles window messages every 10 ms until done returns true or ms milliseconds have passed;
    /// it never fails on its own, so callers assert afterwards, and PumpUntil(() =&gt; false, n)
    /// simply pumps for n ms.
    /// </summary>
    static void PumpUntil(Func<bool> done, int ms)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void OverlayCoversTheFormWhileTheActionRuns()
    {
        var form = new Form { ClientSize = new System.Drawing.Size(300, 200) };
        form.Controls.Add(new Button());
        form.Show();
        var release = new ManualResetEvent(false);
        bool ran = false;
        // The action blocks on release, so the overlay has to stay up until the test sets it.
        Initializer.initialize(form, () => { release.WaitOne(); ran = true; });

        // The overlay is found at index 0, ahead of the button that was added earlier, and it
        // holds a "Please wait..." label at its own index 0.
        var panel = (Panel)form.Controls[0];
        Assert.Equal("Please wait...", panel.Controls[0].Text);
        Assert.Equal(form.ClientRectangle.Size, panel.Size);
        Assert.True(panel.Visible);
        PumpUntil(() => false, 100);
        Assert.True(panel.Visible);

        release.Set();
        // The panel can only be hidden once messages are pumped, because the worker reaches the
        // form through Invoke.
        PumpUntil(() => !panel.Visible, 5000);
        Assert.True(ran);
        Assert.False(panel.Visible);
        form.Close();

        // A form that closes after the disposed check, before Invoke, ends the worker quietly.
        var closing = new Form();
        closing.Show();
        // The listener blocks the worker at its trace line, so the form is closed while the worker
        // is held; Join then proves the worker still ends within five seconds.
        var pause = new PauseAtTrace();
        Trace.Listeners.Add(pause);
        try
        {
            Initializer.initialize(closing, () => { });
            Assert.True(pause.Reached.WaitOne(5000));
            closing.Close();
            pause.Go.Set();
            Assert.True(pause.Worker.Join(5000));
        }
        finally
        {
            Trace.Listeners.Remove(pause);
        }
    }

    /// <summary>Holds the thread that writes the overlay's trace line until Go is set.</summary>
    class PauseAtTrace : TraceListener
    {
        public readonly ManualResetEvent Reached = new ManualResetEvent(false), Go = new ManualResetEvent(false);
        public Thread Worker;

        public override void Write(string message) { }

        public override void WriteLine(string message)
        {
            // Only the line that starts with this text pauses its thread; every other trace line
            // goes straight through.
            if (!message.StartsWith("System.Diagnostics.Trace can prevent"))
                return;
            // The thread is saved so the test can Join the very thread it blocked.
            Worker = Thread.CurrentThread;
            Reached.Set();
            Go.WaitOne();
        }
    }

    [Fact]
    public void TimerControlCountsIntervalPerTickUntilStopped()
    {
        // Ticks before the control has a handle are counted, not painted.
        var loose = new TimerControl { Interval = 50 };
        loose.Start();
        // At Interval 50, reaching 150 ms takes at least three ticks.
        PumpUntil(() => loose.GetTimeSpan().TotalMilliseconds >= 150, 5000);
        Assert.True(loose.GetTimeSpan().TotalMilliseconds >= 150);
        loose.Dispose();

        var form = new Form();
        var timer = new TimerControl { Interval = 100 };
        form.Controls.Add(timer);
        form.Show();

        timer.Start();
        PumpUntil(() => timer.GetTimeSpan().TotalMilliseconds >= 300, 5000);
        timer.Stop();
        PumpUntil(() => false, 200);
        TimeSpan stopped = timer.GetTimeSpan();
        Assert.True(stopped.TotalMilliseconds >= 300);
        // Each tick adds exactly Interval rather than the real time elapsed, so the total is a
        // whole multiple of 100 ms, for example 300 ms after three ticks.
        Assert.Equal(0, stopped.Ticks % TimeSpan.FromMilliseconds(100).Ticks);
        PumpUntil(() => false, 300);
        // After Stop and a further 300 ms of pumping, the value has not moved.
        Assert.Equal(stopped, timer.GetTimeSpan());

        // With ResetWhenStart left false, Start goes on from the stopped value instead of from
        // zero.
        timer.Start();
        PumpUntil(() => timer.GetTimeSpan() != stopped, 5000);
        timer.Stop();
        Assert.True(timer.GetTimeSpan() > stopped);

        timer.ResetWhenStart = true;
        // With ResetWhenStart set, Start clears the count, so an immediate Stop leaves it below
        // the earlier total of at least 300 ms.
        timer.Start();
        timer.Stop();
        PumpUntil(() => false, 200);
        Assert.True(timer.GetTimeSpan() < stopped);

        // Closing the form disposes the control, and its timer stops with it.
        timer.Start();
        // The count first climbs back to at least the earlier total, so the ticks that stop on
        // close are real ones.
        PumpUntil(() => timer.GetTimeSpan() >= stopped, 5000);
        form.Close();
        PumpUntil(() => false, 100);
        TimeSpan closed = timer.GetTimeSpan();
        PumpUntil(() => false, 400);
        Assert.Equal(closed, timer.GetTimeSpan());
    }
}

public class AssemblyResolveTests
{
    /// <summary>
    /// Builds an assembly holding only the class Probe into a subfolder beside the MESUtils
    /// assembly and returns its simple name, which is what Assembly.Load is then given.
    /// </summary>
    static string Compile(string folder, string name)
    {
        string dir = Path.Combine(Path.GetDirectoryName(typeof(AssemblyHelper).Assembly.Location), folder);
        Directory.CreateDirectory(dir);
        var options = new CompilerParameters { OutputAssembly = Path.Combine(dir, name + ".dll") };
        var result = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(options, "public class Probe {}");
        Assert.Empty(result.Errors);
        return name;
    }

    [Fact]
    public void AssembliesInThePrivateBinFoldersLoadByName()
    {
        string first = Compile("sub", "ProbeSub");
        // After SetPrivateBinPath2 the load by simple name succeeds, and the test itself adds no
        // resolve handler for it.
        AssemblyHelper.SetPrivateBinPath2("sub");
        Assert.NotNull(Assembly.Load(first).GetType("Probe"));

        string second = Compile("sub2", "ProbeSub2");
        // This test never creates the folder "none"; ProbeSub2 loads only once the resolve handler
        // is attached, and the handler returns null for a name it cannot find.
        AssemblyHelper.SetPrivateBinPath("none", "sub2");
        ResolveEventHandler handler = AssemblyHelper.CurrentDomainOnAssemblyResolve;
        AppDomain.CurrentDomain.AssemblyResolve += handler;
        try
        {
            Assert.NotNull(Assembly.Load(second).GetType("Probe"));
            Assert.Null(AssemblyHelper.CurrentDomainOnAssemblyResolve(null, new ResolveEventArgs("NoSuchAssembly")));
        }
        finally
        {
            AppDomain.CurrentDomain.AssemblyResolve -= handler;
            // Removing the same method a second time takes off one more subscription of it, if
            // another was added; removing one that is not there does nothing.
            AppDomain.CurrentDomain.AssemblyResolve -= AssemblyHelper.CurrentDomainOnAssemblyResolve;
        }
    }
}
