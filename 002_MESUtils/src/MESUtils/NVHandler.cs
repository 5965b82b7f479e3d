/*
 * Provides test steps to a QTM test sequence through the QTMTestClass and QTMParameter attributes,
 * each returning pass or fail. Most steps first call QMSLWrapper.ConnectServer. They then read or
 * write phone NV items, or ask the IMes client from QMSLWrapper.CreateIMesClient about the board.
 * CheckRoute and LogTestResult share the static sCheckRoutResult, so CheckRoute must run for a
 * board before LogTestResult will record anything for it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ComLib;
using QC;
using System.Windows.Forms;
using QC.QTMDotNetKernelInterface;

namespace MESUtils
{
    [QTMTestClass]
    public class NVHandler
    {
       
        /// <summary>
        /// Static, so all NVHandler instances share it. It holds the last CheckRoute result for
        /// LogTestResult.
        /// </summary>
        static bool sCheckRoutResult = false;
        /// <summary>
        /// The first eight values are byte indexes 0 to 7 of NV 569. The V_ group starts at 8 and
        /// the R_ group at 16, and both reuse those same byte indexes.
        /// </summary>
        public enum NetworkMode
        {
            RESERVE = 0,
            CDMA_1X,
            CDMA_EVDO,
            GSM,
            FDDLTE,
            TDDLTE,
            TDSCDMA,
            WCDMA,
            V_RESERVE,
            V_CDMA_1X,
            V_CDMA_EVDO,
            V_GSM,
            V_FDDLTE,
            V_TDDLTE,
            V_TDSCDMA,
            V_WCDMA,
            R_RESERVE, //0x10
            R_CDMA_1X,
            R_CDMA_EVDO,
            R_GSM,
            R_FDDLTE,
            R_TDDLTE,
            R_TDSCDMA,
            R_WCDMA
        }

        public bool ReleaseNVHandler()
        {
            QMSLWrapper.DisconnectServer();

            return true;
        }

        [QTMParameter(ArgumentName = "nMode")]
        public bool WriteNV569CalFlag(NetworkMode nMode)
        {
            if (!QMSLWrapper.ConnectServer())
                return false;

            UInt16 status = 0;
            byte[] Value = new byte[8];
            if (!QMSLWrapper.ReadNv569(Value, ref status))
                return false;

            int index;
            switch (nMode)
            {
                case NetworkMode.RESERVE:
                case NetworkMode.CDMA_1X:
                case NetworkMode.CDMA_EVDO:
                case NetworkMode.GSM:
                case NetworkMode.FDDLTE:
                case NetworkMode.TDDLTE:
                case NetworkMode.TDSCDMA:
                case NetworkMode.WCDMA: 
                    // The enum value itself is the byte index, from 0 to 7.
                    Value[((int)nMode)] = 1;
                    break;
                case NetworkMode.V_RESERVE:
                case NetworkMode.V_CDMA_1X:
                case NetworkMode.V_CDMA_EVDO:
                case NetworkMode.V_GSM:
                case NetworkMode.V_FDDLTE:
                case NetworkMode.V_TDDLTE:
                case NetworkMode.V_TDSCDMA:
                case NetworkMode.V_WCDMA:
                    // For example, V_GSM - V_RESERVE gives byte 3.
                    index = nMode - NetworkMode.V_RESERVE;
                    Value[index] = (Byte)(4 | Value[index]);
                    break;
                case NetworkMode.R_RESERVE:
                case NetworkMode.R_CDMA_1X:
                case NetworkMode.R_CDMA_EVDO:
                case NetworkMode.R_GSM:
                case NetworkMode.R_FDDLTE:
                case NetworkMode.R_TDDLTE:
                case NetworkMode.R_TDSCDMA:
                case NetworkMode.R_WCDMA:
                    index = nMode - NetworkMode.R_RESERVE;
                    Value[index] = (Byte)(16 | Value[index]);
                    break;
            
            }
           if (!QMSLWrapper.WriteNv569(Value, ref status))
                return false;

            return true;
        }

        [QTMParameter(ArgumentName = "Value")]
        [QTMParameter(ArgumentName = "isSync")]
        public bool SetFTMMode(int value, bool isSync)
        {
            if (!QMSLWrapper.ConnectServer())
                return false;

            UInt16 status = 0;
            byte[] Value = new byte[1];
            Value[0] = (byte)value;
            if (!QMSLWrapper.SetFTMMode(Value, ref status))
                return false;

            if (isSync)
            {
                byte nErrorCode = 0;
                if (!QMSLWrapper.SyncNvToEFS(ref nErrorCode))
                    return false;
            }
            return true;
        }

        [QTMParameter(ArgumentName = "DelayTimeInMS")]
        public bool SetStartDelay(int DelayTimeInMS)
        {
            // Blocks the calling sequence for the given milliseconds; the step always passes.
            Thread.Sleep(DelayTimeInMS);
            return true;
        }

        [QTMParameter(ArgumentName = "IsUseQPST")]
        public bool SetLibMode(bool isUseQPST)
        {
            QMSL_MSVC10RImport.QLIB_SetLibraryMode((byte)( isUseQPST?1:0 ));
            return true;
        }

        public bool ClearFlags()
        {
            if (!QMSLWrapper.ConnectServer())
                return false;

            return QMSLWrapper.ClearFlags();
        }

        /// <summary>
        /// Compares the version read from NV 71531, with NUL padding trimmed from both ends,
        /// against the IMes client's GetSwVer. The comparison is exact and case-sensitive.
        /// </summary>
        public bool CheckSwVer()
        {
            if (!QMSLWrapper.ConnectServer())
            {
                return false;
            }

            IMes mes = QMSLWrapper.CreateIMesClient();
            if (mes == null)
                return false;
            string swVer = QMSLWrapper.ReadNv71531();
            swVer = swVer.Trim(new char[] { '\0' });
            DebugMessage.Write("Debug", "swVer = " + swVer);
            DebugMessage.Write("Debug", "mes.GetSwVer() = " + mes.GetSwVer());
            if (swVer.Equals(mes.GetSwVer() ))
            {
                return true;
            }
            else return false;
        }

        public bool CheckRoute()
        {
            // A failed check of this board must not leave an earlier board's pass in place.
            NVHandler.sCheckRoutResult = false;
            if (!QMSLWrapper.ConnectServer())
            {
                return false;
            }

            IMes mes = QMSLWrapper.CreateIMesClient();
            if (mes == null)
                return false;
            string pcbSN;
            // A failed serial read fails the step, and whatever serial text came back is logged.
            if (!QMSLWrapper.ReadPCBSn(out pcbSN))
            {
                DebugMessage.Write("Debug", "PCBSN = " + pcbSN);
                return false;
            }

            string errMsg;
            bool result = mes.CheckRoute(pcbSN, out errMsg);
            if (!result)
            {
                DebugMessage.Write("Debug", "CheckRoute Error:" + errMsg + pcbSN);
            }
            // Records the result for LogTestResult.
            NVHandler.sCheckRoutResult = result;
            return result;
        }

        [QTMParameter(ArgumentName = "result")]
        public bool LogTestResult( string result )
        {
            if (!QMSLWrapper.ConnectServer())
                return false;
            // Nothing is logged unless the last CheckRoute passed, so a board refused by the route
            // check never has its station flag changed.
            if ( !sCheckRoutResult )
            {
                return false;
            }

            // Only the exact text "Passed" counts as a pass; "passed", "Failed" or anything else
            // logs a fail.
            bool bln = ( "Passed".Equals(result) ? true : false );
            IMes mes = QMSLWrapper.CreateIMesClient();
            // With no IMes client, the step passes without logging anything.
            if (mes == null)
                return true;
            string pcbSN;
            if (!QMSLWrapper.ReadPCBSn(out pcbSN))
                return false;

            return mes.LogTestResult(pcbSN, bln);
        }

        [QTMParameter(ArgumentName = "result")]
        public bool CalculatePassword( out string pass)
        {
            pass = "00000000";
            if (!QMSLWrapper.ConnectServer())
                return false;

            IMes mes = QMSLWrapper.CreateIMesClient();
            if (mes == null)
                return true;
            byte[] imei = new byte[9];
            if (!QMSLWrapper.ReadIMEI(out imei))
                return false;

            DebugMessage.Write("Debug", "The phone's IMEI is: " + QMSLWrapper2.BCDDecode(imei));

            return mes.CalculatePassword(imei, out pass);
        }
        [QTMParameter(ArgumentName = "sn")]
        public bool ReadPCBSn(out string sn)
        {
            sn = "";
            if (!QMSLWrapper.ConnectServer())
                return false;
            if( !QMSLWrapper.ReadPCBSn(out sn) )
                return false;
            return true;
        }

        public bool CheckMMIPCBAFlag()
        {
            if (!QMSLWrapper.ConnectServer())
                return false;

             byte[] Value;
            UInt16 status = 0;
            if (!QMSLWrapper.ReadNv2499(out Value, ref status))
                return false;

            // Bit 0 of the first NV 2499 byte is the PCBA flag; CheckMMIAssemblyFlag reads bit 1
            // (0x02) of the same byte.
            if ((Value[0] & 0x01) > 0)
            {
                return true;
            }
            else return false;
        }

        public bool CheckMMIAssemblyFlag()
        {
            if (!QMSLWrapper.ConnectServer())
                return false;

            byte[] Value;
            UInt16 status = 0;
            if (!QMSLWrapper.ReadNv2499(out Value, ref status))
                return false;

            if ((Value[0] & 0x02) > 0)
            {
                return true;
            }
            else return false;
        }
    }
}
