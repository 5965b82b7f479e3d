/// <summary>
/// Validates a 15-character IMEI by the Luhn scheme. Digits at indexes 0–12 step 2 are added; those
/// at 1–13 are doubled and their digits added. The check digit (10 − sum mod 10) mod 10 must equal
/// the last character.
/// </summary>
public class Utils
{
    public static bool CheckIMEIValidity(string imei)
    {
        if(string.IsNullOrEmpty(imei)||imei.Length != 15)
            return false;
        int sum = 0;
        for (int index = 0; index <= 12; index=index+2)
        {
            sum += imei[index] - '0';
        }
        for (int index = 1; index <= 13; index=index+2)
        {
            int tmp = (imei[index] - '0') * 2;
            sum += (tmp % 10);
            sum += (tmp / 10);
        }
        sum = sum%10;
        sum = sum == 0 ? 0 : 10 - sum;
        char checkChar = (char) (sum + '0');
        return checkChar == imei[14];
    }

}
