/*
 * Drives a vendor service-programming .NET assembly through reflection, so this code compiles
 * without a reference to it. The constructor loads three classes from
 * SubSysServiceProgramming_NET.dll in the folder given by QDARTBinPath.GetqdartBinPath. It creates
 * one instance of each and caches their methods and nested enum types by name. Each public wrapper
 * turns caller strings into those enums with Enum.Parse, packs every argument into an object array
 * in the DLL's parameter order, and invokes the cached method. It then reads out and ref results
 * back from that same array, because reflection writes them there and not into the caller's
 * locals. Several wrappers check the DLL method's parameter count, or catch an argument mismatch,
 * to fit more than one signature.
 */
using System;
using System.Reflection;

namespace MESUtils
{
    public class ReflectUIMSimLockFunctions
    {
        /// <summary>
        /// mType and mInstance are the sim lock functions class and its object; the other
        /// Type/object pairs hold the version class and the phone connection class. Each cached
        /// MethodInfo is invoked only on the instance of the type it was taken from.
        /// </summary>
        Type mType;
        Type mTypeGetAmssVer;
        Type mTypePhoneWrapper;
        object mInstance;
        object mInstanceGetAmssVer;
        object mInstancePhoneWrapper;
        /// <summary>
        /// Nested enum types of the sim lock class, used only as the target of Enum.Parse so
        /// callers can name enum values as strings.
        /// </summary>
        Type mTypeValueSlot;
        Type mTypeValuePolicy;
        Type mTypeValueSubPolicy;
        Type mTypeValueCategory;
        Type mTypeValueAutoLock;
        Type mTypeValueBlackList;

        //GetVersion
        MethodInfo mMi_GetVersion;
        //UIM_Simlock_GetAllCategoriesLockStatus
        MethodInfo mMi_UIM_Simlock_GetAllCategoriesLockStatus;
        //UIM_Simlock_SetPolicy
        MethodInfo mMi_UIM_Simlock_SetPolicy;
        //UIM_Simlock_GetLockInfo
        MethodInfo mMi_UIM_Simlock_GetLockInfo;
        //UIM_Simlock_Unlock
        MethodInfo mMi_UIM_Simlock_Unlock;
        //UIM_Simlock_CKLOCK_NW
        MethodInfo mMi_UIM_Simlock_CKLOCK_NW;
        //UIM_Simlock_GetCategoryData
        MethodInfo mMi_UIM_Simlock_GetCategoryData;
        //Save_Key_To_File
        MethodInfo mMi_Save_Key_To_File;
        //UIM_Simlock_GetStatus
        MethodInfo mMi_UIM_Simlock_GetStatus;
        //UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN
        MethodInfo mMi_UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN;
        //UIM_Simlock_CKLOCK
        MethodInfo mMi_UIM_Simlock_CKLOCK;
        //ConnectToPhone
        MethodInfo mMi_ConnectToPhone;
        //DisconnectPhone
        MethodInfo mMi_DisconnectPhone;
        /// <summary>
        /// Property setters of the phone wrapper, found under their accessor names because
        /// GetMethod returns accessors like ordinary methods.
        /// </summary>
        MethodInfo mMi_set_ComPortIn;
        MethodInfo mMi_set_ReturnDelay;
        MethodInfo mMi_set_TargetType;
        MethodInfo mMi_set_TimeOut;
        /// <summary>
        /// Enum type for the phone wrapper's target type, parsed from a fixed name in
        /// ConnectToPhone.
        /// </summary>
        Type mTypeValueTargetType;

        /// <summary>
        /// All loading happens here, so a missing DLL file or class name makes construction throw.
        /// A method name that is not found leaves its MethodInfo null and fails only when that
        /// wrapper is called. GetMethod by name alone throws AmbiguousMatchException if the DLL
        /// overloads that name.
        /// </summary>
        public ReflectUIMSimLockFunctions()
        {
			string qdartBinFolder = QDARTBinPath.GetqdartBinPath();
			// CreateInstanceFrom returns a handle; Unwrap yields the object itself, whose runtime
			// type is then used for every lookup.
			mInstanceGetAmssVer = Activator.CreateInstanceFrom(qdartBinFolder + "\\SubSysServiceProgramming_NET.dll", "ServiceProgramming.GetAmssVersion").Unwrap();
            mTypeGetAmssVer = mInstanceGetAmssVer.GetType();
            //GetVersion
            mMi_GetVersion = mTypeGetAmssVer.GetMethod("GetVersion");
            //create instance
            mInstance = Activator.CreateInstanceFrom(qdartBinFolder + "\\SubSysServiceProgramming_NET.dll", "ServiceProgramming.UIM_SimLock_Functions").Unwrap();
            // Nested types are found by exact name; GetNestedType returns null for an absent name,
            // and Enum.Parse then throws ArgumentNullException on first use.
            mType = mInstance.GetType();
            mTypeValueSlot = mType.GetNestedType("SIMLOCK_SLOT"); 
            mTypeValuePolicy = mType.GetNestedType("SIMLOCK_POLICY");   
            mTypeValueSubPolicy = mType.GetNestedType("SIMLOCK_SUBSCRIPTION_POLICY");   
            mTypeValueCategory = mType.GetNestedType("SIMLOCK_CATEGORY");   
            mTypeValueAutoLock = mType.GetNestedType("SIMLOCK_AUTOLOCK");   
            mTypeValueBlackList = mType.GetNestedType("SIMLOCK_BLACKLIST"); 
            //UIM_Simlock_GetAllCategoriesLockStatus
            mMi_UIM_Simlock_GetAllCategoriesLockStatus = mType.GetMethod("UIM_Simlock_GetAllCategoriesLockStatus");
            //UIM_Simlock_SetPolicy
            mMi_UIM_Simlock_SetPolicy = mType.GetMethod("UIM_Simlock_SetPolicy");
            //UIM_Simlock_GetLockInfo
            mMi_UIM_Simlock_GetLockInfo = mType.GetMethod("UIM_Simlock_GetLockInfo");
            //UIM_Simlock_Unlock
            mMi_UIM_Simlock_Unlock = mType.GetMethod("UIM_Simlock_Unlock");
            //UIM_Simlock_CKLOCK_NW
            mMi_UIM_Simlock_CKLOCK_NW = mType.GetMethod("UIM_Simlock_CKLOCK_NW");
            //UIM_Simlock_GetCategoryData
            mMi_UIM_Simlock_GetCategoryData = mType.GetMethod("UIM_Simlock_GetCategoryData");
            //Save_Key_To_File
            mMi_Save_Key_To_File = mType.GetMethod("Save_Key_To_File");
            //UIM_Simlock_GetStatus
            mMi_UIM_Simlock_GetStatus = mType.GetMethod("UIM_Simlock_GetStatus");
            //UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN
            mMi_UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN = mType.GetMethod("UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN");
            //UIM_Simlock_CKLOCK
            mMi_UIM_Simlock_CKLOCK = mType.GetMethod("UIM_Simlock_CKLOCK");
			mInstancePhoneWrapper = Activator.CreateInstanceFrom(qdartBinFolder + "\\SubSysServiceProgramming_NET.dll", "ServiceProgramming.PhoneWrapper").Unwrap();
            mTypePhoneWrapper = mInstancePhoneWrapper.GetType();
            mMi_ConnectToPhone = mTypePhoneWrapper.GetMethod("ConnectToPhone");
            mMi_DisconnectPhone = mTypePhoneWrapper.GetMethod("DisconnectPhone");
            mMi_set_ComPortIn = mTypePhoneWrapper.GetMethod("set_ComPortIn");
            mMi_set_ReturnDelay = mTypePhoneWrapper.GetMethod("set_ReturnDelay");
            mMi_set_TimeOut = mTypePhoneWrapper.GetMethod("set_TimeOut");
            mMi_set_TargetType = mTypePhoneWrapper.GetMethod("set_TargetType");
            mTypeValueTargetType = mTypePhoneWrapper.GetNestedType("DiagTargetType");  
        }

        /// <summary>
        /// Returns only the DLL method's bool; no version value is passed back to the caller.
        /// </summary>
        public bool GetVersion()
        {
           return (bool)mMi_GetVersion.Invoke(mInstanceGetAmssVer, null);
        }

        /// <summary>
        /// The DLL method may take 4, 6 or 5 parameters, and the count picks which pre-built array
        /// is passed. isLocked is always the last element. Any count other than 4 or 6 is treated
        /// as the 5-parameter form.
        /// </summary>
        public bool UIM_Simlock_GetAllCategoriesLockStatus(out uint command_status, out byte policy, out byte subscription, out byte isLocked)
        {
            command_status = 0;
            policy = 0;
            subscription = 0;
            isLocked = 0;
            uint num_codes = 0;
            uint policy_orig = 0;
            bool bRet = false;
            // Boxing copies the locals into the arrays, so the DLL's outputs exist only in the
            // array it received, not in these variables.
            object[] parameters = new object[] { command_status, policy, subscription, isLocked };
            object[] parameters2 = new object[] { command_status, policy, subscription, num_codes, policy_orig, isLocked };
            object[] parameters3 = new object[] { command_status, policy, subscription, num_codes, isLocked };
            int count = mMi_UIM_Simlock_GetAllCategoriesLockStatus.GetParameters().Length;
            if (count == 4)
            {
                bRet = (bool)mMi_UIM_Simlock_GetAllCategoriesLockStatus.Invoke(mInstance, parameters);
                isLocked = (byte)parameters[3];
            }
            else if (count == 6)
            {
                bRet = (bool)mMi_UIM_Simlock_GetAllCategoriesLockStatus.Invoke(mInstance, parameters2);
                isLocked = (byte)parameters2[5];
                // Pointing parameters at the array actually passed lets the shared reads below
                // pick up the DLL's values. For count 6 they read parameters2[0..2]; without this
                // line they would read the untouched zeros of the 4-element array.
                parameters = parameters2;
            }
            else
            {
                bRet = (bool)mMi_UIM_Simlock_GetAllCategoriesLockStatus.Invoke(mInstance, parameters3);
                isLocked = (byte)parameters3[4];
                parameters = parameters3;
            }
            // command_status, policy and subscription lead every version.
            command_status = (uint)parameters[0];
            policy = (byte)parameters[1];
            subscription = (byte)parameters[2];
            return bRet;
        }

        /// <summary>
        /// Both names must be members of the DLL's policy and subscription-policy enums; the status
        /// returns in the third slot.
        /// </summary>
        public bool UIM_Simlock_SetPolicy(string policy, string subcription_policy, out uint command_status)
        {
            command_status = 0;
            // Enum.Parse is case-sensitive and also accepts a numeric string. An unknown name
            // throws ArgumentException before the DLL is called.
            object[] parameters = new object[] { 
                Enum.Parse(mTypeValuePolicy, policy), 
                Enum.Parse(mTypeValueSubPolicy, subcription_policy), 
                command_status };
            bool bRet = (bool)mMi_UIM_Simlock_SetPolicy.Invoke(mInstance, parameters);
            command_status = (uint)parameters[2];
            return bRet;
        }

        /// <summary>
        /// Slot and category go in as enum values, and the seven outputs occupy positions 2 to 8 in
        /// the order of the out parameters. Each is unboxed to the exact type it was boxed as, so
        /// the DLL must write back those same types.
        /// </summary>
        public bool UIM_Simlock_GetLockInfo(string slot, string category, out uint command_status,
            out byte policy, out byte subscription, out byte isLocked, out byte blacklist_indicator, out int max_retries, out int current_retries)
        {
            command_status = 0;
            policy = 0;
            subscription = 0;
            isLocked = 0;
            blacklist_indicator = 0;
            max_retries = 0;
            current_retries = 0;
            bool bRet = false;
            object[] parameters = new object[] { Enum.Parse(mTypeValueSlot, slot), Enum.Parse(mTypeValueCategory, category), 
                command_status, policy, subscription, isLocked, blacklist_indicator, max_retries, current_retries };
             bRet = (bool)mMi_UIM_Simlock_GetLockInfo.Invoke(mInstance, parameters);
             command_status = (uint)parameters[2];
             policy = (byte)parameters[3];
             subscription = (byte)parameters[4];
             isLocked = (byte)parameters[5];
             blacklist_indicator = (byte)parameters[6];
             max_retries = (int)parameters[7];
             current_retries = (int)parameters[8];
             return bRet;
        }

        /// <summary>
        /// A 5-parameter DLL method has no iterations argument, so the value is dropped; otherwise
        /// it is appended sixth. command_status sits at index 4 in both layouts.
        /// </summary>
        public bool UIM_Simlock_Unlock(string slot, string category, int ck_len, string ck_data, out uint command_status, uint iterations)
        {
            command_status = 0;
            int count = mMi_UIM_Simlock_Unlock.GetParameters().Length;
            object[] parameters;
            if (count == 5)
            {
                parameters = new object[] { 
                    Enum.Parse(mTypeValueSlot, slot), Enum.Parse(mTypeValueCategory, category),
                    ck_len, ck_data, command_status};
            }
            else
            {
                parameters = new object[] { 
                    Enum.Parse(mTypeValueSlot, slot), Enum.Parse(mTypeValueCategory, category),
                    ck_len, ck_data, command_status, iterations};
            }
            bool bRet = (bool)mMi_UIM_Simlock_Unlock.Invoke(mInstance, parameters);
            command_status = (uint)parameters[4];
            return bRet;
        }

        public bool UIM_Simlock_CKLOCK_NW(string slot, string category, string autolock, string blacklist,
            uint num_retries_max, uint iteration_cnt, int ck_len, string ck_data, string mcc, string mnc_length,
            string mnc, string mcc_mnc_csv_file, bool useCsvFile, int num_codes, out uint command_status)
        {
            command_status = 0;
            // The argument order must match the DLL method exactly, since Invoke binds by
            // position.
            object[] parameters = new object[] { Enum.Parse(mTypeValueSlot, slot), Enum.Parse(mTypeValueCategory, category),
                    Enum.Parse(mTypeValueAutoLock, autolock), Enum.Parse(mTypeValueBlackList, blacklist),
                    num_retries_max, iteration_cnt, ck_len, ck_data, mcc, mnc_length,
            mnc,mcc_mnc_csv_file,useCsvFile,num_codes,command_status};
            bool bRet = (bool)mMi_UIM_Simlock_CKLOCK_NW.Invoke(mInstance, parameters);
            // Index 14 is the fifteenth element, command_status, which is the only value read back
            // after the call.
            command_status = (uint)parameters[14];
            return bRet;
        }

        public bool UIM_Simlock_GetCategoryData(string slot, string category, out uint command_status, out byte num_codes, out byte[] code_data)
        {
            command_status = 0;
            num_codes = 0;
            code_data = new byte[] { };
            object[] parameters;
            bool bRet;
            try
            {
                // The first try passes code_data as byte[]. A DLL whose method takes a string there
                // rejects that argument, which triggers a second call with a string in that
                // position; code_data then stays empty.
                parameters = new object[] { Enum.Parse(mTypeValueSlot, slot), Enum.Parse(mTypeValueCategory, category),
                command_status, num_codes, code_data };
                bRet = (bool)mMi_UIM_Simlock_GetCategoryData.Invoke(mInstance, parameters);
                code_data = (byte[])parameters[4];
            }
            catch (ArgumentException)
            {
                // Enum.Parse also throws ArgumentException, so a bad slot or category name lands
                // here too and throws again from the same parse below.
                string str = "";
                parameters = new object[] { Enum.Parse(mTypeValueSlot, slot), Enum.Parse(mTypeValueCategory, category),
                command_status, num_codes, str };
                bRet = (bool)mMi_UIM_Simlock_GetCategoryData.Invoke(mInstance, parameters);
            }
            // Status and code count come from whichever array was passed last, because the catch
            // reassigns parameters.
            command_status = (uint)parameters[2];
            num_codes = (byte)parameters[3];
            return bRet;
        }

        /// <summary>
        /// A 3-parameter DLL method takes only name, key and directory, so prefix and suffix are
        /// ignored. Any other count passes all five values in the order received.
        /// </summary>
        public bool Save_Key_To_File(string file_name_prefix, string file_name_suffix, string file_name, string unlock_key, string directory)
        {
            int count = mMi_Save_Key_To_File.GetParameters().Length;
            if (count==3)
            {
                return (bool)mMi_Save_Key_To_File.Invoke(mInstance, new object[] { file_name, unlock_key, directory});
            }
            else
            {
                return (bool)mMi_Save_Key_To_File.Invoke(mInstance, new object[] {file_name_prefix,
                file_name_suffix,file_name, unlock_key, directory});
            }
        }

        public bool UIM_Simlock_GetStatus(out uint command_status, out byte policy, out byte subscription, out byte[] lockinfo)
        {
            command_status = 0;
            policy = 0;
            subscription = 0;
            lockinfo = new byte[] { };
            // lockinfo goes in as an empty array, and the caller receives whatever the DLL leaves
            // in the fourth slot.
            object[] parameters = new object[] {
                command_status, policy, subscription, lockinfo		
            };
            bool bRet = (bool)mMi_UIM_Simlock_GetStatus.Invoke(mInstance, parameters);
            command_status = (uint)parameters[0];
            policy = (byte)parameters[1];
            subscription = (byte)parameters[2];
            lockinfo = (byte[])parameters[3];
            return bRet;
        }

        public bool UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN(string mcc, string mnc,
            string gid1_hex_string, string ehplmn_mcc, string ehplmn_mnc, string mcc_mnc_csv_file, bool useCsvFile, 
            out int num_codes, out string code_data_hex_string, out uint category)
        {
            // 1, an empty string and 14 go in; the DLL's values are read back from the array.
            num_codes = 1;
            code_data_hex_string = "";
            category = 14;
            // No enum is parsed here: all ten values go in as given, and the last three are read
            // back by position as int, string and uint.
            object[] parameters = new object[] { mcc, mnc,
            gid1_hex_string, ehplmn_mcc, ehplmn_mnc, mcc_mnc_csv_file, useCsvFile, num_codes, code_data_hex_string, category};
            bool bRet = (bool)mMi_UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN.Invoke(mInstance, parameters);
            num_codes = (int)parameters[7];
            code_data_hex_string = (string)parameters[8];
            category = (uint)parameters[9];
            return bRet;
        }

        /// <summary>
        /// Shares the leading layout of UIM_Simlock_CKLOCK_NW, but codes arrive as a count plus a
        /// hex string instead of MCC/MNC or a CSV file. That moves command_status to index 10.
        /// </summary>
        public bool UIM_Simlock_CKLOCK(string slot, string category, string autolock, string blacklist,
        uint num_retries_max, uint iteration_cnt, int ck_len, string ck_data,
        int num_codes, string code_data_hex_string, out uint command_status)
        {
            command_status = 0;
            object[] parameters = new object[] { Enum.Parse(mTypeValueSlot, slot), Enum.Parse(mTypeValueCategory, category),
                    Enum.Parse(mTypeValueAutoLock, autolock), Enum.Parse(mTypeValueBlackList, blacklist),
                    num_retries_max, iteration_cnt, ck_len, ck_data, num_codes, code_data_hex_string,
                    command_status};
            bool bRet = (bool)mMi_UIM_Simlock_CKLOCK.Invoke(mInstance, parameters);
            command_status = (uint)parameters[10];
            return bRet;
        }

        /// <summary>
        /// Sets port, return delay, target type and timeout on the same wrapper object, then calls
        /// its argument-less ConnectToPhone. Only the connect result is returned; the setters'
        /// results are not checked.
        /// </summary>
        public bool ConnectToPhone()
        {
            object[] parameters = new object[] { -1 };
            mMi_set_ComPortIn.Invoke(mInstancePhoneWrapper, parameters);

            parameters = new object[] { 0};
            mMi_set_ReturnDelay.Invoke(mInstancePhoneWrapper, parameters);
            parameters = new object[] { Enum.Parse(mTypeValueTargetType, "QLIB_TARGET_TYPE_MSM_MDM") };
            mMi_set_TargetType.Invoke(mInstancePhoneWrapper, parameters);
            // Written as 60u so it is boxed as uint, not int; Invoke only widens boxed primitives,
            // and int never widens to uint.
            parameters = new object[] { 60u };
            mMi_set_TimeOut.Invoke(mInstancePhoneWrapper, parameters);
            return (Boolean)mMi_ConnectToPhone.Invoke(mInstancePhoneWrapper, null);
        }

        public void DisconnectPhone()
        {
            // Any value the DLL method returns is discarded.
            mMi_DisconnectPhone.Invoke(mInstancePhoneWrapper, null);
        }
    }
}
