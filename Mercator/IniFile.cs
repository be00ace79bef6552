using System;
using System.IO;

namespace MercatorIni
{
    /// <summary>
    /// Reads values from an ini file ([section] lines, key=value lines, ';' comments). Section and
    /// key names are compared without regard to case; the file is read on every call.
    /// </summary>
    public class IniFile
    {
        readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The key's value, or "" when the file, the section or the key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (inSection && !line.StartsWith(";") && equals > 0 &&
                    string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return "";
        }
    }
}
