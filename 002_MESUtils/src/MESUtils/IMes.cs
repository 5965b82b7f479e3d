/*
 * Declares a route check, pass/fail logging, a version query and deriving a password from bytes.
 */
namespace MESUtils
{
    public interface IMes
    {
        bool CheckRoute(string pcbSn,out string errMsg);
        bool LogTestResult(string pcbSn, bool isPass);
        string GetSwVer();
        bool CalculatePassword(byte[] data, out string pass);
    }
}
