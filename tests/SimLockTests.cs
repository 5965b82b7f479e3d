/*
 * Tests ReflectUIMSimLockFunctions, which finds its QDART bin folder through the registry open
 * command for .xtt files. Create writes that command under HKLM before each construction, so every
 * test starts from the same folder. The tests cover the folder lookup, the phone connection
 * through QMSL_PHONE_NV, locking and unlocking categories with control keys, saving keys to files,
 * and data queries.
 */
using System;
using System.IO;
using MESUtils;
using Microsoft.Win32;
using Xunit;

public class SimLockTests
{
    /// <summary>
    /// The folder holding the QDART.exe returned by Helpers.StubPath. The registry command points
    /// here.
    /// </summary>
    static readonly string StubFolder = Path.GetDirectoryName(Helpers.StubPath("SubSysServiceProgramming_NET", "QDART.exe"));

    /// <summary>Registers the stand-in's folder as the QDART bin folder, as installing QDART does.</summary>
    static ReflectUIMSimLockFunctions Create()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\xttfile\shell\Open\command"))
            key.SetValue("", "\"" + StubFolder + "\\QDART.exe\" %1");
        return new ReflectUIMSimLockFunctions();
    }

    [Fact]
    public void TheBinFolderComesFromTheXttCommandAndHoldsTheLibrary()
    {
        ReflectUIMSimLockFunctions functions = Create();
        Assert.Equal(StubFolder, QDARTBinPath.GetqdartBinPath());
        Assert.True(functions.GetVersion());
    }

    [Fact]
    public void ConnectToPhoneSetsTheLinkAndAnswersWhetherThePhoneIsThere()
    {
        ReflectUIMSimLockFunctions functions = Create();
        // Read as dynamic so the test can check the wrapper's properties without naming its type.
        dynamic phone = Helpers.Field<object>(functions, "mInstancePhoneWrapper");
        string file = Path.Combine(Helpers.TempDir(), "phone.nv");
        File.WriteAllText(file, "");
        Environment.SetEnvironmentVariable("QMSL_PHONE_NV", file);
        try
        {
            // A successful connect leaves the wrapper with ComPortIn -1, ReturnDelay 0, target
            // MSM_MDM, a timeout of 60, and IsConnected true.
            Assert.True(functions.ConnectToPhone());
            Assert.Equal(-1, (int)phone.ComPortIn);
            Assert.Equal(0, (int)phone.ReturnDelay);
            Assert.Equal("QLIB_TARGET_TYPE_MSM_MDM", phone.TargetType.ToString());
            Assert.Equal(60u, (uint)phone.TimeOut);
            Assert.True((bool)phone.IsConnected);
            functions.DisconnectPhone();
            Assert.False((bool)phone.IsConnected);
        }
        finally
        {
            Environment.SetEnvironmentVariable("QMSL_PHONE_NV", null);
        }
        // Once the phone path variable is cleared, connecting fails.
        Assert.False(functions.ConnectToPhone());
    }

    [Fact]
    public void ACategoryLocksWithAControlKeyAndUnlocksOnlyWithThatKey()
    {
        ReflectUIMSimLockFunctions functions = Create();
        uint status;
        byte policy, subscription, isLocked, blacklist;
        int maxRetries, retries;
        // Policy and subscription are passed as enum member names. An unknown name throws
        // ArgumentException instead of returning false.
        Assert.True(functions.UIM_Simlock_SetPolicy("POLICY_VALID_CARD_MUST_ON_ANY_SLOT", "SUBSCRIPTION_CROSS_MAPPED", out status));
        Assert.Throws<ArgumentException>(() => functions.UIM_Simlock_SetPolicy("NO_SUCH_POLICY", "SUBSCRIPTION_INDEPENDENT", out status));

        // Locks the 3GPP network category on slot 1 with the 8-character key "12345678" and a
        // limit of 10 retries.
        Assert.True(functions.UIM_Simlock_CKLOCK_NW("SLOT_1", "CATEGORY_3GPP_NW", "AUTOLOCK_DISABLED", "BLACKLIST_DISABLED",
            10, 1, 8, "12345678", "460", "2", "01", "", false, 1, out status));
        Assert.True(functions.UIM_Simlock_GetLockInfo("SLOT_1", "CATEGORY_3GPP_NW", out status, out policy, out subscription,
            out isLocked, out blacklist, out maxRetries, out retries));
        // The lock is on, the limit is 10, and no retries are used yet.
        Assert.Equal(new[] { 1, 1, 1, 10, 0 }, new[] { policy, subscription, isLocked, maxRetries, retries });
        Assert.True(functions.UIM_Simlock_GetAllCategoriesLockStatus(out status, out policy, out subscription, out isLocked));
        Assert.Equal(new byte[] { 1, 1, 1 }, new[] { policy, subscription, isLocked });

        // A wrong key fails, keeps the lock on, and uses one retry.
        Assert.False(functions.UIM_Simlock_Unlock("SLOT_1", "CATEGORY_3GPP_NW", 8, "00000000", out status, 1));
        functions.UIM_Simlock_GetLockInfo("SLOT_1", "CATEGORY_3GPP_NW", out status, out policy, out subscription, out isLocked, out blacklist, out maxRetries, out retries);
        Assert.Equal(new[] { 1, 1 }, new[] { isLocked, retries });
        Assert.True(functions.UIM_Simlock_Unlock("SLOT_1", "CATEGORY_3GPP_NW", 8, "12345678", out status, 1));
        functions.UIM_Simlock_GetLockInfo("SLOT_1", "CATEGORY_3GPP_NW", out status, out policy, out subscription, out isLocked, out blacklist, out maxRetries, out retries);
        Assert.Equal(0, isLocked);

        // A second category locks independently with its own 4-character key and must be unlocked
        // with that key.
        Assert.True(functions.UIM_Simlock_CKLOCK("SLOT_1", "CATEGORY_3GPP_SP", "AUTOLOCK_DISABLED", "BLACKLIST_DISABLED",
            10, 1, 4, "4321", 1, "64F01001", out status));
        functions.UIM_Simlock_GetLockInfo("SLOT_1", "CATEGORY_3GPP_SP", out status, out policy, out subscription, out isLocked, out blacklist, out maxRetries, out retries);
        Assert.Equal(1, isLocked);
        Assert.True(functions.UIM_Simlock_Unlock("SLOT_1", "CATEGORY_3GPP_SP", 4, "4321", out status, 1));
    }

    [Fact]
    public void KeysAreSavedAndDataCallsAnswer()
    {
        ReflectUIMSimLockFunctions functions = Create();
        string dir = Helpers.TempDir();
        // Writes the key as the whole content of dir/prefix + IMEI + suffix.
        Assert.True(functions.Save_Key_To_File("pre_", ".txt", "490154203237518", "12345678", dir));
        Assert.Equal("12345678", File.ReadAllText(Path.Combine(dir, "pre_490154203237518.txt")));

        uint status, category;
        byte policy, subscription, numCodes;
        byte[] data;
        int codes;
        string hex;
        Assert.True(functions.UIM_Simlock_CKLOCK_NW("SLOT_2", "CATEGORY_3GPP_NW", "AUTOLOCK_DISABLED", "BLACKLIST_DISABLED",
            10, 1, 8, "87654321", "460", "2", "01", "", false, 1, out status));
        // The network lock made from MCC "460" and MNC "01" reads back as one code whose bytes are
        // the ASCII text "46001".
        Assert.True(functions.UIM_Simlock_GetCategoryData("SLOT_2", "CATEGORY_3GPP_NW", out status, out numCodes, out data));
        Assert.Equal(1, numCodes);
        Assert.Equal("46001", System.Text.Encoding.ASCII.GetString(data));
        // A category that was never locked on this slot fails and reports status 1.
        Assert.False(functions.UIM_Simlock_GetCategoryData("SLOT_2", "CATEGORY_3GPP_CP", out status, out numCodes, out data));
        Assert.Equal(1u, status);
        Assert.True(functions.UIM_Simlock_GetStatus(out status, out policy, out subscription, out data));
        Assert.Equal(new byte[5], data);
        // Builds hex "46001FFF" and category 2 from MCC, MNC and "FF". A two-digit MCC is
        // rejected.
        Assert.True(functions.UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN("460", "01", "FF", "", "", "", false, out codes, out hex, out category));
        Assert.Equal("46001FFF", hex);
        Assert.Equal(2u, category);
        Assert.False(functions.UIM_Simlock_GetSimlockData_3GPP_SP_EHPLMN("46", "01", "FF", "", "", "", false, out codes, out hex, out category));
        // Unlocks slot 2 so the lock made here does not stay in place.
        Assert.True(functions.UIM_Simlock_Unlock("SLOT_2", "CATEGORY_3GPP_NW", 8, "87654321", out status, 1));
    }
}
