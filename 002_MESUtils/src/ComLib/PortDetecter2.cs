using System.Text.RegularExpressions;
using MESUtils;

namespace ComLib
{
    /// <summary>
    /// A PortDetecter that finds the phone among the Qualcomm ports that WMI lists.
    /// </summary>
    public class PortDetecter2 : PortDetecter
    {
        /// <summary>
        /// The COM number n of the first port whose name holds "(COMn)", or 0 when none does.
        /// </summary>
        public override int hasPhoneAvailable()
        {
            string[] ports = WMIUtils.GetQualcomComList();
            if (ports == null)
                return 0;
            foreach (string port in ports)
            {
                Match match = Regex.Match(port ?? "", @"\(COM(\d+)\)");
                if (match.Success)
                    return int.Parse(match.Groups[1].Value);
            }
            return 0;
        }
    }
}
