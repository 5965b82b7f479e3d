using System.Collections.Generic;
using System.IO;

namespace EckyLanguage
{
    /// <summary>
    /// An INI settings file: [Section] headers and key=value lines. Reading a missing file, section
    /// or key gives the default; writing creates what is missing and keeps every other line.
    /// </summary>
    public class Config
    {
        private string mFileName;

        public Config(string fileName)
        {
            mFileName = fileName;
        }

        public string ReadString(string section, string key, string defValue)
        {
            List<string> lines = ReadLines();
            int index = FindKey(lines, section, key);
            return index < 0 ? defValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void WriteString(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int index = FindKey(lines, section, key);
            if (index >= 0)
            {
                lines[index] = key + "=" + value;
            }
            else
            {
                int start = lines.FindIndex(l => IsSection(l, section));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                int end = start + 1;
                while (end < lines.Count && !lines[end].Trim().StartsWith("["))
                    end++;
                // After the section's last setting, before any blank lines that close it.
                while (end > start + 1 && lines[end - 1].Trim().Length == 0)
                    end--;
                lines.Insert(end, key + "=" + value);
            }
            File.WriteAllLines(mFileName, lines);
        }

        private List<string> ReadLines()
        {
            return File.Exists(mFileName) ? new List<string>(File.ReadAllLines(mFileName)) : new List<string>();
        }

        private static bool IsSection(string line, string section)
        {
            return string.Equals(line.Trim(), "[" + section + "]", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The line index of key within section, or -1.</summary>
        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                    inSection = IsSection(line, section);
                else if (inSection && line.Contains("=") &&
                    string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, System.StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
