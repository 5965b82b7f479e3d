/*
 * Runs WMI queries against Win32_PnPEntity and flattens the results into string arrays, one row
 * per device and one column per requested property. GetQualcomComList and GetComList<T> apply a
 * fixed class-GUID and manufacturer filter. The first returns device names, and the second fills
 * COMInfo objects column by column through their indexer. A null return means the query failed,
 * while an empty array means nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace MESUtils
{
    public class WMIUtils
    {
        /// <summary>
        /// The condition is appended verbatim after WHERE, so it must be valid WQL. A property name
        /// the class lacks makes Properties[...] throw, and like any other exception this turns the
        /// whole result into null.
        /// </summary>
        public static string[][] MulGetHardwareInfo(HardwareEnum hardType, string condition, params string[] infos)
        {
            List<string[]> infoList = new List<string[]>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity " + (string.IsNullOrEmpty(condition) ? "" : "where " + condition)))
                {
                    // The collection and each object hold WMI resources, released here, not at
                    // finalization.
                    using (ManagementObjectCollection moc = searcher.Get())
                    foreach (ManagementObject mo in moc)
                    {
                        string[] info = new string[infos.Length];
                        for (int i = 0; i < infos.Length; i++)
                        {
                            object valObj = mo.Properties[infos[i]].Value;
                            // A null property value leaves that column null, not empty.
                            if (valObj != null)
                                info[i] = valObj.ToString();
                        }

                        infoList.Add(info);
                        mo.Dispose();
                    }

                    searcher.Dispose();
                }
                return infoList.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                infoList = null;
            }
        }

        public static string[] GetQualcomComList()
        {
            string[][] ret = MulGetHardwareInfo(HardwareEnum.Win32_PnPEntity,
                "ClassGuid = '{4d36e978-e325-11ce-bfc1-08002be10318}' AND Manufacturer = 'Qualcomm Incorporated'", "Name");
            if (ret == null)
                return null;
            // Only column 0 is taken, because Name is the single requested property.
            string[] ports = new string[ret.GetLength(0)];
            for (int i = 0; i < ret.GetLength(0); i++)
            {
                ports[i] = ret[i][0];
            }
            return ports;
        }

        /// <summary>
        /// The first instance only supplies the filter and the property list. GetCondition and
        /// GetProps are not virtual, so they are COMInfo's for every T. T needs a public
        /// parameterless constructor, or CreateInstance throws MissingMethodException.
        /// </summary>
        public static T[] GetComList<T>() where T : COMInfo
        {
            T info = Activator.CreateInstance<T>();
            string[][] ret = MulGetHardwareInfo(HardwareEnum.Win32_PnPEntity,
                info.GetCondition(), info.GetProps());
            if (ret == null)
                return null;
            T[] ports = new T[ret.GetLength(0)];
            for (int i = 0; i < ports.Length; i++)
            {
                ports[i] = Activator.CreateInstance<T>();
                for (int j = 0; j < ret[i].Length; j++)
                {
                    // Column j goes through the indexer, where 0 is Name and 1 is DeviceId, as
                    // ordered in GetProps; Address is not filled here.
                    ports[i][j] = ret[i][j];
                }
            }
            return ports;
        }

        /// <summary>
        /// CreateSubKey opens the device's key, creating it if absent and requiring write access.
        /// The int cast needs Address to be stored as a DWORD value.
        /// </summary>
        private static int GetAddress(string deviceId)
        {
            //HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_05C6&PID_9026_05\5&1CBF1B19&2&2\Device Parameters
            RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + deviceId);
            return (int)rk.GetValue("Address");
        }
    }

    public class COMInfo
    {
        public string Name;
        public string DeviceId;
        public int Address;

        /// <summary>
        /// Write-only positional setter: indices other than 0 and 1 are ignored, so extra columns
        /// are dropped.
        /// </summary>
        public string this[int index]
        {
            set
            {
                switch (index)
                {
                    case 0:
                        Name = value;
                        break;
                    case 1:
                        DeviceId = value;
                        break;
                    default: break;
                }
            }
        }

        public string GetCondition()
        {
            return "ClassGuid = '{4d36e978-e325-11ce-bfc1-08002be10318}' AND Manufacturer = 'Qualcomm Incorporated'";
        }

        /// <summary>
        /// The order of these names defines the column numbers that the indexer maps.
        /// </summary>
        public string[] GetProps()
        {
            return new string[] { "Name", "DeviceId" };
        }
    }
}
