/*
 * Keeps one shared Config for the "General" section. Any read or write helper first creates it
 * from default.ini if Init has not been called. The typed readers return the caller's default both
 * when the key is missing and when the stored text fails to parse.
 */
using System;
using EckyLanguage;

public class ConfigManager
{
    private const string FN_DEFAULT = "default.ini";
    private const string SECTION_NAME_GERNERAL = "General";

    private static Config sConfig = null;
    
    public static void Init(string fn)
    {
        sConfig = new Config(fn);
    }

    /// <summary>
    /// Unlike the helpers below, this does not create the default config, so it returns null until
    /// Init or one of them has run.
    /// </summary>
    public static Config GetConfig()
    {
        return sConfig;
    }

    public static void WriteConfigItem(string name, string value)
    {
        if (sConfig == null)
            Init(FN_DEFAULT);
        sConfig.WriteString(SECTION_NAME_GERNERAL, name, value);
    }

    public static string ReadConfigItem(string name, string defValue)
    {
        if (sConfig == null)
            Init(FN_DEFAULT);
        return sConfig.ReadString(SECTION_NAME_GERNERAL, name, defValue);
    }

    public static bool ReadBooleanConfigItem(string name, bool defValue)
    {
        if (sConfig == null)
            Init(FN_DEFAULT);
        try
        {
            // bool.Parse ignores case, so the "TRUE"/"FALSE" default text parses. A stored value
            // such as "yes" throws and falls back to defValue.
            return bool.Parse(sConfig.ReadString(SECTION_NAME_GERNERAL, name, defValue ? "TRUE" : "FALSE"));
        }
        catch (Exception)
        {
            return defValue;
        }
    }

    public static int ReadIntConfigItem(string name, int defValue)
    {
        if (sConfig == null)
            Init(FN_DEFAULT);
        try
        {
            // Text such as "12x" or a number outside the int range makes int.Parse throw, and
            // defValue is returned instead.
            return int.Parse(sConfig.ReadString(SECTION_NAME_GERNERAL, name, defValue.ToString()));
        }
        catch (Exception)
        {
            return defValue;
        }
    }
}
