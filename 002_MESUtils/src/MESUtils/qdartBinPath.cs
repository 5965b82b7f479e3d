/*
 * Finds the QDART bin folder once and caches it in sPath. It reads the open command registered
 * under HKLM for the xttfile class and keeps its folder part. If that fails, it falls back to
 * Qualcomm\QDART\bin under Program Files.
 */
using System;
using Microsoft.Win32;
using System.Timers;
namespace MESUtils
{
    public class QDARTBinPath
    {
        private static string sPath = null;
        public static string GetqdartBinPath()
        {
            if (!string.IsNullOrEmpty(sPath))
                return sPath;
            RegistryKey runkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\xttfile\\shell\\Open\\command\\");
            try
            {
                string temp = runkey.GetValue("").ToString();
                // The command text starts with a quote, so Substring(1, ...) drops it and stops
                // before the last backslash. For example, "C:\Q\bin\tool.exe" "%1" gives C:\Q\bin.
                sPath = temp.Substring(1, temp.LastIndexOf(@"\") - 1);
            }
            catch
            {
                // A missing key or value, or text with no backslash, throws and ends up here.
                sPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Qualcomm\QDART\bin";
            }
            if (runkey != null)
            {
                runkey.Close();
            }
            return sPath;
        }
    }
}
