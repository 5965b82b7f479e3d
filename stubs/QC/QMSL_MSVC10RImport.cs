// Stand-in for the QMSL phone link. The phone is a text file named by the environment variable
// QMSL_PHONE_NV, one NV item a line ("550=08 3A 09 ...", hex bytes). Reads give what the file holds,
// writes go back to the file, an absent item reads with a non-zero status, and no variable or no
// file means no phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QC
{
    public static class QMSL_MSVC10RImport
    {
        public const uint QLIB_COM_AUTO_DETECT = 0xFFFF;
        const ushort NV_DONE_S = 0;
        const ushort NV_NOTACTIVE_S = 5;

        static readonly object sLock = new object();

        static string PhoneFile()
        {
            string file = Environment.GetEnvironmentVariable("QMSL_PHONE_NV");
            return !string.IsNullOrEmpty(file) && File.Exists(file) ? file : null;
        }

        static Dictionary<int, byte[]> ReadItems(string file)
        {
            var items = new Dictionary<int, byte[]>();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                items[int.Parse(line.Substring(0, eq).Trim())] = line.Substring(eq + 1)
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(b => Convert.ToByte(b, 16)).ToArray();
            }
            return items;
        }

        /// <summary>QPST or direct link; the file phone answers the same either way.</summary>
        public static void QLIB_SetLibraryMode(byte useQPST)
        {
        }

        /// <summary>Returns a handle to the phone, or IntPtr.Zero when there is none.</summary>
        public static IntPtr QLIB_ConnectServer(uint comPort)
        {
            return PhoneFile() == null ? IntPtr.Zero : new IntPtr(comPort == QLIB_COM_AUTO_DETECT ? 1 : (int)comPort);
        }

        public static void QLIB_DisconnectServer(IntPtr handle)
        {
        }

        /// <summary>Copies up to size bytes of the item into data; non-zero when the call went through.</summary>
        public static byte QLIB_DIAG_NV_READ_F(IntPtr handle, int itemId, byte[] data, int size, ref ushort status)
        {
            lock (sLock)
            {
                string file = PhoneFile();
                if (handle == IntPtr.Zero || file == null)
                    return 0;
                byte[] value;
                if (!ReadItems(file).TryGetValue(itemId, out value))
                {
                    status = NV_NOTACTIVE_S;
                    return 1;
                }
                Array.Clear(data, 0, size);
                Array.Copy(value, data, Math.Min(size, value.Length));
                status = NV_DONE_S;
                return 1;
            }
        }

        public static byte QLIB_DIAG_NV_WRITE_F(IntPtr handle, int itemId, byte[] data, int size, ref ushort status)
        {
            lock (sLock)
            {
                string file = PhoneFile();
                if (handle == IntPtr.Zero || file == null)
                    return 0;
                var items = ReadItems(file);
                items[itemId] = data.Take(size).ToArray();
                File.WriteAllLines(file, items.Select(i => i.Key + "=" + BitConverter.ToString(i.Value).Replace('-', ' ')));
                status = NV_DONE_S;
                return 1;
            }
        }

        /// <summary>Flushes NV to the file system; the file is written at once, so this only checks the phone.</summary>
        public static byte QLIB_EFS2_SyncWithWait(IntPtr handle, ref byte errorCode)
        {
            errorCode = 0;
            return (byte)(handle != IntPtr.Zero && PhoneFile() != null ? 1 : 0);
        }
    }
}
