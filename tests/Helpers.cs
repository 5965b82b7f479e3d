using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    public static T Field<T>(object o, string name)
    {
        // Only instance fields that are not public are found; for a public or static field, or a
        // wrong name, GetField returns null and the call throws NullReferenceException.
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>A key press as the form's KeyDown sees it.</summary>
    public static void Press(Control c, Keys keys)
    {
        // OnKeyDown is protected, so it is called through reflection; this raises KeyDown on the
        // control without any key event from the system.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(c, new object[] { new KeyEventArgs(keys) });
    }

    /// <summary>Sends a window message through Mono's Windows Forms driver.</summary>
    public static void SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
    {
        // Msg and XplatUI are internal to Mono's System.Windows.Forms, so both are looked up by
        // name and the int message is turned into a Msg value.
        Assembly swf = typeof(Form).Assembly;
        Type msgType = swf.GetType("System.Windows.Forms.Msg");
        swf.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage", BindingFlags.NonPublic | BindingFlags.Static,
            null, new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null)
            .Invoke(null, new object[] { hwnd, Enum.ToObject(msgType, msg), wParam, lParam });
    }

    /// <summary>A file in the build folder of the stand-in project stubs/project.</summary>
    public static string StubPath(string project, string file)
    {
        // Four steps up from the test assembly's folder; if that folder is tests/bin/Debug/net48,
        // this reaches the folder that holds both tests and stubs.
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Helpers).Assembly.Location),
            "..", "..", "..", "..", "stubs", project, "bin", "Debug", "net48", file));
    }

    public static string TempDir()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call makes a new folder, and
        // nothing here deletes it.
        string dir = Path.Combine(Path.GetTempPath(), "pt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
