using System.Text;

namespace ComLib
{
    public class QMSLWrapper2
    {
        /// <summary>
        /// NV 550 IMEI bytes to the 15-digit IMEI: byte 0 is the length, then BCD digits low nibble
        /// first, the first nibble being the 0xA type nibble.
        /// </summary>
        public static string BCDDecode(byte[] data)
        {
            StringBuilder imei = new StringBuilder();
            for (int i = 1; i <= data[0] && i < data.Length; i++)
            {
                int low = data[i] & 0x0F, high = data[i] >> 4;
                if (i > 1)
                    imei.Append((char)('0' + low));
                if (high <= 9)
                    imei.Append((char)('0' + high));
            }
            return imei.ToString();
        }
    }
}
