namespace MESUtils
{
    /// <summary>WMI classes that WMIUtils can query.</summary>
    public enum HardwareEnum
    {
        Win32_PnPEntity,
    }
}
