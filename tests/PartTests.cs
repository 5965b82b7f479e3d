/*
 * Tests three WinForms helpers: ExceptionAssist writing one tab-separated line per exception to a
 * log file, its Ctrl+Alt+O monitor window, and WindowsShortcutKey and WindowsHotKey, which run
 * callbacks for key chords either on a form or as system hotkeys. Tests that write files switch
 * the process-wide current directory to a temp folder and restore it in finally. Private state is
 * read through Helpers.Field, and the assertions are made on the fields' contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class ExceptionLogTests
{
    [Fact]
    public void EachAddAppendsOneLineToTheLogInTheWorkingDirectory()
    {
        string old = Environment.CurrentDirectory;
        // ExceptionAssist writes _$error$_.txt relative to the current directory, so the directory
        // is switched to keep the log out of the real working folder.
        Environment.CurrentDirectory = Helpers.TempDir();
        try
        {
            // Built with no owner form, so only the file log is exercised here.
            var ea = new ExceptionAssist(null);
            try
            {
                // The nested throws build the chain A, then inner B, then inner C. Column 6 of the
                // first line expects "A|B|C": the messages joined by '|', outermost first.
                try { throw new Exception("C"); }
                catch (Exception c)
                {
                    try { throw new Exception("B", c); }
                    catch (Exception b) { throw new Exception("A", b); }
                }
            }
            catch (Exception a)
            {
                // The three overloads differ only in column 7. No extra argument gives "", a
                // string gives that string, and ("x", 3) gives "x 3 ", where each argument is
                // followed by a space.
                ea.Add(a);
                ea.Add(a, "text");
                ea.Add(a, "x", 3);
            }
            // Test writes its own line, with "Test" in column 1 and the given text after a prefix
            // in column 6.
            ea.Test("text");
            // An InternalException produces a line of eight empty fields, which is seven tabs.
            ea.Add(new InternalException());

            string[] lines = File.ReadAllLines("_$error$_.txt");
            // Five calls leave five lines, so each call appends exactly one line.
            Assert.Equal(5, lines.Length);
            string[] first = lines[0].Split('\t');
            Assert.Equal(8, first.Length);
            // Column 1 holds the name of the method that called Add.
            Assert.Equal("EachAddAppendsOneLineToTheLogInTheWorkingDirectory", first[1]);
            Assert.Equal("A|B|C", first[6]);
            Assert.Equal("", first[7]);
            Assert.Equal("text", lines[1].Split('\t')[7]);
            Assert.Equal("x 3 ", lines[2].Split('\t')[7]);
            string[] test = lines[3].Split('\t');
            Assert.Equal("Test", test[1]);
            Assert.Equal("异常测试：text", test[6]);
            Assert.Equal("\t\t\t\t\t\t\t", lines[4]);
        }
        finally
        {
            Environment.CurrentDirectory = old;
        }
    }
}

public class ExceptionMonitorTests
{
    [Fact]
    public void CtrlAltOShowsAndHidesTheMonitorAndRebuildsItAfterClose()
    {
        string old = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Helpers.TempDir();
        var host = new Form { Text = "Host" };
        try
        {
            // Built with a host form, so Ctrl+Alt+O pressed on that form toggles the monitor.
            var ea = new ExceptionAssist(host);
            host.Show();
            Keys chord = Keys.Control | Keys.Alt | Keys.O;

            Helpers.Press(host, chord);
            // The monitor lives in the private field EM, and its title is the host's title plus a
            // suffix.
            Form monitor = Helpers.Field<Form>(ea, "EM");
            Assert.True(monitor.Visible);
            Assert.Equal("Host - 异常监测器", monitor.Text);

            // The same chord pressed on the monitor itself hides it again.
            Helpers.Press(monitor, chord);
            Assert.False(monitor.Visible);

            Helpers.Press(host, chord);
            Assert.True(monitor.Visible);
            // Closing the monitor disposes it. The next chord must then create a new form in EM
            // rather than show the disposed one.
            monitor.Close();
            Assert.True(monitor.IsDisposed);

            Helpers.Press(host, chord);
            Form second = Helpers.Field<Form>(ea, "EM");
            Assert.NotSame(monitor, second);
            Assert.True(second.Visible);
            Helpers.Press(second, chord);
            Assert.False(second.Visible);
            // The second monitor is closed here and the host in finally, so no window outlives the
            // test.
            second.Close();
        }
        finally
        {
            host.Close();
            Environment.CurrentDirectory = old;
        }
    }
}

public class ShortcutKeyTests
{
    [Fact]
    public void FormShortcutsRunOnTheirChordOnlyUntilUnregistered()
    {
        var form = new Form();
        var wsk = new WindowsShortcutKey(form);
        int save = 0, delete = 0, help = 0;
        // These chords are registered per form, on the form this instance was built on.
        wsk.RegisterShortcutKey(form, Keys.Control | Keys.S, () => save++);
        wsk.RegisterShortcutKey(form, Keys.Control | Keys.D, () => delete++);
        // Registered with a null form, F1 still runs when pressed on form.
        wsk.RegisterShortcutKey(null, Keys.F1, () => help++);

        // Neither plain S nor Ctrl+Alt+S runs the Ctrl+S callback, so the chord must match
        // exactly, modifiers included.
        Helpers.Press(form, Keys.S);
        Helpers.Press(form, Keys.Control | Keys.Alt | Keys.S);
        Assert.Equal(0, save);
        Helpers.Press(form, Keys.Control | Keys.S);
        Helpers.Press(form, Keys.Control | Keys.D);
        Helpers.Press(form, Keys.F1);
        Assert.Equal(new[] { 1, 1, 1 }, new[] { save, delete, help });

        // The same chord on a second form: unregistering it there leaves the first form's.
        var other = new Form();
        int otherSave = 0;
        wsk.RegisterShortcutKey(other, Keys.Control | Keys.S, () => otherSave++);
        // Registrations are told apart by form and chord, so unregistering on other leaves form's
        // Ctrl+S running.
        wsk.UnregisterShortcutKey(other, Keys.Control | Keys.S);
        Helpers.Press(other, Keys.Control | Keys.S);
        Helpers.Press(form, Keys.Control | Keys.S);
        Assert.Equal(new[] { 0, 2 }, new[] { otherSave, save });

        // Removing Ctrl+S on form leaves its Ctrl+D in place.
        wsk.UnregisterShortcutKey(form, Keys.Control | Keys.S);
        Helpers.Press(form, Keys.Control | Keys.S);
        Helpers.Press(form, Keys.Control | Keys.D);
        Assert.Equal(new[] { 2, 2 }, new[] { save, delete });
        other.Dispose();
        form.Dispose();
    }

    /// <summary>
    /// The Win32 message sent to a window when one of its registered hotkeys is pressed.
    /// </summary>
    const int WM_HOTKEY = 0x0312;

    [Fact]
    public void SystemHotKeysRegisterThroughUser32AndRunOnWmHotKey()
    {
        // Built without a form, so null-form registrations go to the system hotkey window held in
        // mHotKey.
        var wsk = new WindowsShortcutKey();
        int runs = 0;
        Keys chord = Keys.Control | Keys.Alt | Keys.F9;
        wsk.RegisterShortcutKey(null, chord, () => runs++);
        var list = Helpers.Field<IList>(wsk, "ShortcutKeyList");
        Assert.Single(list);

        var hotKey = Helpers.Field<WindowsHotKey>(wsk, "mHotKey");
        // Sends WM_HOTKEY straight to the hotkey window, with the chord as wParam, in place of a
        // real key press.
        Helpers.SendMessage(hotKey.Handle, WM_HOTKEY, new IntPtr((int)chord), IntPtr.Zero);
        Assert.Equal(1, runs);

        // The chord is taken now, so neither a second registration nor WindowsHotKey takes it.
        wsk.RegisterShortcutKey(null, chord, () => runs++);
        Assert.Single(list);
        var other = new WindowsHotKey();
        // The system already holds this chord, so a separate WindowsHotKey fails to register it
        // and records nothing.
        Assert.False(other.RegHotKey(chord, () => runs++));
        Assert.Empty(Helpers.Field<ArrayList>(other, "HotKeyArrList"));

        // Unregistering through wsk frees the chord, so a direct UnregHotKey on the same window
        // then returns false.
        wsk.UnregisterShortcutKey(chord);
        Assert.Empty(list);
        Assert.False(hotKey.UnregHotKey(chord));
        // Re-registering the freed chord runs only the new callback.
        int again = 0;
        wsk.RegisterShortcutKey(null, chord, () => again++);
        Helpers.SendMessage(hotKey.Handle, WM_HOTKEY, new IntPtr((int)chord), IntPtr.Zero);
        // runs stays at 1, so the earlier callback was dropped with the unregistration.
        Assert.Equal(new[] { 1, 1 }, new[] { runs, again });
        wsk.UnregisterShortcutKey(chord);

        int own = 0;
        // Once freed, the chord can be taken by the other instance. Its second unregister returns
        // false because the chord is gone.
        Assert.True(other.RegHotKey(chord, () => own++));
        Helpers.SendMessage(other.Handle, WM_HOTKEY, new IntPtr((int)chord), IntPtr.Zero);
        Assert.Equal(1, own);
        Assert.True(other.UnregHotKey(chord));
        Assert.False(other.UnregHotKey(chord));
        // F12 shares bits with LWin's key code but is registered as itself, without the Windows key.
        Assert.True(other.RegHotKey(Keys.Control | Keys.F12, () => own++));
        // Calls user32 RegisterHotKey directly for Ctrl+F12 and expects it to fail, which shows
        // that other already holds that exact chord.
        Assert.False(WindowsHotKey.RegisterHotKey(other.Handle, 1, WindowsHotKey.KeyModifiers.Ctrl, Keys.F12));
        Assert.True(other.UnregHotKey(Keys.Control | Keys.F12));
        // Mono's X11 driver cannot destroy a plain NativeWindow's handle, which the finalizer tries.
        GC.SuppressFinalize(hotKey);
        GC.SuppressFinalize(other);
    }
}
