using System.Collections.Generic;
using System.IO;
using System.Text;

namespace elecUSBMouse
{
    /// <summary>
    /// Reads and writes "key=value" lines under "[section]" headers of an INI file.
    /// </summary>
    public static class IniFunc
    {
        /// <summary>The value of key in section, or def when the file, section or key is missing.</summary>
        public static string getString(string section, string key, string def, string fileName)
        {
            if (!File.Exists(fileName))
                return def;
            string current = null;
            foreach (string raw in File.ReadAllLines(fileName, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && line.IndexOf('=') > 0 && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return def;
        }

        /// <summary>Sets key in section to value, adding the section or key where missing; other lines stay.</summary>
        public static void writeString(string section, string key, string value, string fileName)
        {
            var lines = File.Exists(fileName) ? new List<string>(File.ReadAllLines(fileName, Encoding.UTF8)) : new List<string>();
            string current = null;
            int end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && line.IndexOf('=') > 0 && line.Substring(0, line.IndexOf('=')).Trim() == key)
                {
                    lines[i] = key + "=" + value;
                    File.WriteAllLines(fileName, lines, Encoding.UTF8);
                    return;
                }
                if (current == section && line.Length > 0)
                    end = i;
            }
            if (end < 0)
            {
                lines.Add("[" + section + "]");
                end = lines.Count - 1;
            }
            lines.Insert(end + 1, key + "=" + value);
            File.WriteAllLines(fileName, lines, Encoding.UTF8);
        }
    }
}
