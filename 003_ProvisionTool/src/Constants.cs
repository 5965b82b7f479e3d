/*
 * Defines fixed string values in two static classes, so other code can use named constants instead
 * of repeating the literals. The values are compile-time constants, so they are copied into any
 * assembly that uses them, and changing one means rebuilding those callers.
 */
using System;
using ec = EckyLanguage;

namespace ProvisionTool
{
    /// <summary>
    /// Constant names and their values do not always match: SWITCH_MODE holds "SwitchModeChecked"
    /// and SOFTWARE_VERSION holds "SwVer". Search by the string value when tracing where an item is
    /// used.
    /// </summary>
    static class CONFIG_ITEM
    {
        public const string IMEI = "IMEIChecked";
        public const string SSD = "SSDChecked";
        public const string OVK = "OVKChecked";
        public const string OPM = "OPMChecked";
        public const string LOCK = "LockChecked";
        public const string FUSE = "FuseChecked";
        public const string IMEI2 = "IMEI2Checked";
        public const string MacAddr = "MacAddrChecked";
        public const string BTMacAddr = "BTMacAddrChecked";
        public const string ACTION = "CompletedAction";
        public const string QCN_OPERATION = "QCNOperation";
        public const string QCN_PATH = "QCNPath";
        public const string EXPORT_LOG = "ExportLog";
        public const string CHECK_FLAGS = "CheckFlags";
        public const string SWITCH_MODE = "SwitchModeChecked";
        public const string PROJ_NAME = "ProjectName";
        /// <summary>
        /// The value is the abbreviation "SwVer", not the constant's name spelled out.
        /// </summary>
        public const string SOFTWARE_VERSION = "SwVer";
        public const string MAC_LAST_ONE = "MACLastOne";
        public const string MAC_START = "MACStart";
        public const string MAC_END = "MACEnd";
        public const string MAC_GEN_METHOD = "MACGenMethod";
        public const string MEID = "MEIDChecked";
        public const string SN = "SNChecked";
        public const string BOARD_SN = "BoardSNChecked";
        public const string SIM_LOCK = "SIMLockChecked";
        public const string WRITE_NV = "WriteNVChecked";
        public const string WORK_MODE = "WorkMode";
        public const string FACTORY_CODE = "FactoryCode";
        public const string SN_LENGTH = "SnLength";
        public const string STATION = "Station";
        public const string TYPE = "Type";
        public const string USER = "User";
    }

    /// <summary>
    /// Holds four distinct string values that are compared as exact text, so any stored copy must
    /// keep the same case and spelling.
    /// </summary>
    static class MacGenMethods
    {
        public const string AUTO_GEN_FROM_POOL = "AutoGenFromPool";
        public const string AUTO_GEN = "AutoGen";
        public const string MANUAL_GEN = "ManualGen";
        public const string FROM_MES = "FromMES";
    }
}
