using System;
using System.Text;
using MESUtils;
using QC;

namespace ComLib
{
    /// <summary>
    /// NV access to the phone over QMSL, one phone handle at a time. Each NV call is true only when
    /// the call and the item status (0, done) both succeed.
    /// </summary>
    public static class QMSLWrapper
    {
        const int NV_FTM_MODE_I = 453;
        const int NV_IMEI_I = 550;
        const int NV_CAL_FLAGS_I = 569;
        const int NV_PCB_SN_I = 2497;
        const int NV_MMI_FLAGS_I = 2499;
        const int NV_SW_VERSION_I = 71531;
        const int NV_ITEM_SIZE = 128;

        static IntPtr sHandle = IntPtr.Zero;

        /// <summary>Connects on the auto-detected port; true when already connected.</summary>
        public static bool ConnectServer()
        {
            if (sHandle == IntPtr.Zero)
                sHandle = QMSL_MSVC10RImport.QLIB_ConnectServer(QMSL_MSVC10RImport.QLIB_COM_AUTO_DETECT);
            return sHandle != IntPtr.Zero;
        }

        public static void DisconnectServer()
        {
            if (sHandle != IntPtr.Zero)
                QMSL_MSVC10RImport.QLIB_DisconnectServer(sHandle);
            sHandle = IntPtr.Zero;
        }

        static bool ReadNv(int item, byte[] value, ref UInt16 status)
        {
            return QMSL_MSVC10RImport.QLIB_DIAG_NV_READ_F(sHandle, item, value, value.Length, ref status) != 0 && status == 0;
        }

        static bool WriteNv(int item, byte[] value, ref UInt16 status)
        {
            return QMSL_MSVC10RImport.QLIB_DIAG_NV_WRITE_F(sHandle, item, value, value.Length, ref status) != 0 && status == 0;
        }

        static string ReadNvText(int item)
        {
            byte[] value = new byte[NV_ITEM_SIZE];
            UInt16 status = 0;
            return ReadNv(item, value, ref status) ? Encoding.ASCII.GetString(value) : "";
        }

        public static bool ReadNv569(byte[] value, ref UInt16 status)
        {
            return ReadNv(NV_CAL_FLAGS_I, value, ref status);
        }

        public static bool WriteNv569(byte[] value, ref UInt16 status)
        {
            return WriteNv(NV_CAL_FLAGS_I, value, ref status);
        }

        public static bool SetFTMMode(byte[] value, ref UInt16 status)
        {
            return WriteNv(NV_FTM_MODE_I, value, ref status);
        }

        public static bool SyncNvToEFS(ref byte errorCode)
        {
            return QMSL_MSVC10RImport.QLIB_EFS2_SyncWithWait(sHandle, ref errorCode) != 0 && errorCode == 0;
        }

        /// <summary>Zeros the calibration flags (NV 569) and the MMI flags (NV 2499).</summary>
        public static bool ClearFlags()
        {
            UInt16 status = 0;
            return WriteNv569(new byte[8], ref status) && WriteNv(NV_MMI_FLAGS_I, new byte[NV_ITEM_SIZE], ref status);
        }

        public static string ReadNv71531()
        {
            return ReadNvText(NV_SW_VERSION_I);
        }

        /// <summary>The PCB SN without NULs; false when it is empty.</summary>
        public static bool ReadPCBSn(out string sn)
        {
            sn = ReadNvText(NV_PCB_SN_I).Replace("\0", "");
            return sn.Length > 0;
        }

        public static bool ReadIMEI(out byte[] imei)
        {
            imei = new byte[9];
            UInt16 status = 0;
            return ReadNv(NV_IMEI_I, imei, ref status);
        }

        public static bool ReadNv2499(out byte[] value, ref UInt16 status)
        {
            value = new byte[NV_ITEM_SIZE];
            return ReadNv(NV_MMI_FLAGS_I, value, ref status);
        }

        /// <summary>The production tracking client that the MES setting names, or null.</summary>
        public static IMes CreateIMesClient()
        {
            return "MTL".Equals(ConfigManager.ReadConfigItem("MES", "")) ? new MTL_MES() : null;
        }
    }
}
