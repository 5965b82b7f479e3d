// Stand-in for the ServiceProgramming library (SubSysServiceProgramming_NET.dll): the types and
// methods that ReflectUIMSimLockFunctions looks up by name, one signature of each. The SIM lock
// state of the phone is kept in memory for the life of the process; the phone is the one the QC
// stand-in uses, the file named by QMSL_PHONE_NV.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ServiceProgramming
{
    public class GetAmssVersion
    {
        public bool GetVersion()
        {
            // This stub's GetVersion only returns a fixed true and reads nothing from the phone.
            return true;
        }
    }

    public class PhoneWrapper
    {
        public enum DiagTargetType
        {
            QLIB_TARGET_TYPE_MSM,
            QLIB_TARGET_TYPE_MSM_MDM,
        }

        public int ComPortIn { get; set; }
        public int ReturnDelay { get; set; }
        public DiagTargetType TargetType { get; set; }
        public uint TimeOut { get; set; }
        public bool IsConnected { get; private set; }

        public bool ConnectToPhone()
        {
            string phone = Environment.GetEnvironmentVariable("QMSL_PHONE_NV");
            // Connecting here only checks that the file named by QMSL_PHONE_NV exists. ComPortIn,
            // ReturnDelay, TargetType and TimeOut are stored but never used, so any port or
            // timeout "connects" whenever the file is present.
            IsConnected = !string.IsNullOrEmpty(phone) && File.Exists(phone);
            return IsConnected;
        }

        public void DisconnectPhone()
        {
            IsConnected = false;
        }
    }

    public class UIM_SimLock_Functions
    {
        public enum SIMLOCK_SLOT { SLOT_1, SLOT_2 }
        public enum SIMLOCK_POLICY { POLICY_NONE, POLICY_VALID_CARD_MUST_ON_ANY_SLOT, POLICY_VALID_CARD_MUST_ON_ALL_SLOTS }
        public enum SIMLOCK_SUBSCRIPTION_POLICY { SUBSCRIPTION_INDEPENDENT, SUBSCRIPTION_CROSS_MAPPED }
        public enum SIMLOCK_CATEGORY { CATEGORY_3GPP_NW, CATEGORY_3GPP_NS, CATEGORY_3GPP_SP, CATEGORY_3GPP_CP, CATEGORY_3GPP_SIM }
        public enum SIMLOCK_AUTOLOCK { AUTOLOCK_DISABLED, AUTOLOCK_ENABLED }
        public enum SIMLOCK_BLACKLIST { BLACKLIST_DISABLED, BLACKLIST_ENABLED }

        const uint STATUS_SUCCESS = 0;
        const uint STATUS_FAILED = 1;

        class Lock
        {
            public string Key;
            public byte[] Codes;
            public int NumCodes;
            public uint MaxRetries;
            public int Retries;
        }

        /// <summary>
        /// The lock table is static, so every UIM_SimLock_Functions instance shares one SIM lock
        /// state. It is held only in memory: it is never written to the QMSL_PHONE_NV file and is
        /// gone when the process ends.
        /// </summary>
        static readonly Dictionary<string, Lock> sLocks = new Dictionary<string, Lock>();
        static byte sPolicy;
        static byte sSubscription;

        static string Name(SIMLOCK_SLOT slot, SIMLOCK_CATEGORY category)
        {
            return slot + "/" + category;
        }

        bool AddLock(SIMLOCK_SLOT slot, SIMLOCK_CATEGORY category, uint num_retries_max, int ck_len, string ck_data, int num_codes, byte[] codes, out uint command_status)
        {
            command_status = STATUS_FAILED;
            if (ck_data == null || ck_len != ck_data.Length || sLocks.ContainsKey(Name(slot, category)))
                return false;
            sLocks[Name(slot, category)] = new Lock { Key = ck_data, Codes = codes, NumCodes = num_codes, MaxRetries = num_retries_max };
            command_status = STATUS_SUCCESS;
            return true;
        }

        public bool UIM_Simlock_CKLOCK_NW(SIMLOCK_SLOT slot, SIMLOCK_CATEGORY category, SIMLOCK_AUTOLOCK autolock, SIMLOCK_BLACKLIST blacklist,
            uint num_retries_max, uint iteration_cnt, int ck_len, string ck_data, string mcc, string mnc_length,
            string mnc, string mcc_mnc_csv_file, bool useCsvFile, int num_codes, out uint command_status)
        {
            // autolock, blacklist, iteration_cnt and mnc_length are ignored in this stub. The
            // stored code data is just the ASCII text of mcc + mnc, or the trimmed CSV file
            // contents when useCsvFile is set.
            string codes = useCsvFile ? File.ReadAllText(mcc_mnc_csv_file).Trim() : mcc + mnc;
            return AddLock(slot, category, num_retries_max, ck_len, ck_data, num_codes, Encoding.ASCII.GetBytes(codes), out command_status);
        }

        public bool UIM_Simlock_CKLOCK(SIMLOCK_SLOT slot, SIMLOCK_CATEGORY category, SIMLOCK_AUTOLOCK autolock, SIMLOCK_BLACKLIST blacklist,
            uint num_retries_max, uint iteration_cnt, int ck_len, string ck_data,
            int num_codes, string code_data_hex_string, out uint command_status)
        {
            byte[] codes = Enumerable.Range(0, code_data_hex_string.Length / 2)
                .Select(i => Convert.ToByte(code_data_hex_string.Substring(i * 2, 2), 16)).ToArray();
            return AddLock(slot, category, num_retries_max, ck_len, ck_data, num_codes, codes, out command_status);
        }

        /// <summary>A wrong key counts a retry and leaves the category locked.</summary>
        public bool UIM_Simlock_Unlock(SIMLOCK_SLOT slot, SIMLOCK_CATEGORY category, int ck_len, string ck_data, out uint command_status, uint iterations)
        {
            command_status = STATUS_FAILED;
            Lock simLock;
            if (!sLocks.TryGetValue(Name(slot, category), out simLock))
                return false;
            // A wrong key only increments Retries. This stub never compares Retries with
            // MaxRetries, so repeated wrong keys leave the category locked and still unlockable.
            if (simLock.Key != ck_data || ck_len != ck_data.Length)
            {
                simLock.Retries++;
                return false;
            }
            sLocks.Remove(Name(slot, category));
            command_status = STATUS_SUCCESS;
            return true;
        }

        public bool UIM_Simlock_GetLockInfo(SIMLOCK_SLOT slot, SIMLOCK_CATEGORY category, out uint command_status,
            out byte policy, out byte subscription, out byte isLocked, out byte blacklist_indicator, out int max_retries, out int current_retries)
        {
            Lock simLock;
            bool locked = sLocks.TryGetValue(Name(slot, category), out simLock);
            command_status = STATUS_SUCCESS;
            policy = sPolicy;
            subscription = sSubscription;
            isLocked = (byte)(locked ? 1 : 0);
            blacklist_indicator = 0;
            max_retries = locked ? (int)simLock.MaxRetries : 0;
            current_retries = locked ? simLock.Retries : 0;
            return true;
        }

        public bool UIM_Simlock_GetAllCategoriesLockStatus(out uint command_status, out byte policy, out byte subscription, out byte isLocked)
        {
            command_status = STATUS_SUCCESS;
            policy = sPolicy;
            subscription = sSubscription;
            isLocked = (byte)(sLocks.Count > 0 ? 1 : 0);
            return true;
        }

        public bool UIM_Simlock_SetPolicy(SIMLOCK_POLICY policy, SIMLOCK_SUBSCRIPTION_POLICY subscription_policy, out uint command_status)
        {
            sPolicy = (byte)policy;
            sSubscription = (byte)subscription_policy;
            command_status = STATUS_SUCCESS;
            return true;
        }

        public bool UIM_Simlock_GetCategoryData(SIMLOCK_SLOT slot, SIMLOCK_CATEGORY category, out uint command_status, out byte num_codes, out byte[] code_data)
        {
            Lock simLock;
            bool locked = sLocks.TryGetValue(Name(slot, category), out simLock);
            command_status = locked ? STATUS_SUCCESS : STATUS_FAILED;
            num_codes = (byte)(locked ? simLock.NumCodes : 0);
            code_data = locked ? simLock.Codes : new byte[0];
            return locked;
        }

        /// <summary>One byte per category of slot 1: 1 when it is locked.</summary>
        public bool UIM_Simlock_GetStatus(out uint command_status, out byte policy, out byte subscription, out byte[] lockinfo)
        {
            command_status = STATUS_SUCCESS;
            policy = sPolicy;
            subscription = sSubscription;
            lockinfo = Enum.GetValues(typeof(SIMLOCK_CATEGORY)).Cast<SIMLOCK_CATEGORY>()
                .Select(c => (byte)(sLocks.ContainsKey(Name(SIMLOCK_SLOT.SLOT_1, c)) ? 1 : 0)).ToArray();
            return true;
        }

        /// <summary>The SP code data: MCC, MNC (padded with F to three digits) and GID1, in hex.</summary>
        public bool UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN(string mcc, string mnc,
            string gid1_hex_string, string ehplmn_mcc, string ehplmn_mnc, string mcc_mnc_csv_file, bool useCsvFile,
            out int num_codes, out string code_data_hex_string, out uint category)
        {
            num_codes = 1;
            code_data_hex_string = mcc + mnc.PadRight(3, 'F') + gid1_hex_string;
            category = (uint)SIMLOCK_CATEGORY.CATEGORY_3GPP_SP;
            return mcc.Length == 3 && (mnc.Length == 2 || mnc.Length == 3);
        }

        public bool Save_Key_To_File(string file_name_prefix, string file_name_suffix, string file_name, string unlock_key, string directory)
        {
            File.WriteAllText(Path.Combine(directory, file_name_prefix + file_name + file_name_suffix), unlock_key);
            return true;
        }
    }
}
