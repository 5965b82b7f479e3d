/*
 * Converts between byte arrays and space-separated two-digit hex text, in a form that StringToByte
 * can read back.
 */
using System;

class HexCon
{
    public static string ByteToString(byte[] InBytes)
    {
    string StringOut = "";
    foreach (byte InByte in InBytes)
        {
            StringOut = StringOut + String.Format("{0:X2} ", InByte);
        }
        return StringOut;
    }

    public static byte[] StringToByte(string InString)
    {
    string[] ByteStrings;
    ByteStrings = InString.Split(" ".ToCharArray());
    // ByteToString ends with a space, so splitting "0A FF " gives three parts with an empty last
    // one. Length - 1 keeps the two real bytes.
    byte[] ByteOut = new byte[ByteStrings.Length - 1];
    for (int i = 0; i < ByteStrings.Length - 1; i++)
    {
        ByteOut[i] = Convert.ToByte(("0x" + ByteStrings[i]), 16);
    }
    return ByteOut;
    }
}
