// Stand-in for GaltaTra.Utils.IniFile, the maker's utility library, which no registry serves.
// It writes a key in managed code as the Windows profile API does.
using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaTra.Utils
{
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Creates the file when it is missing (not its folder), replaces the value of a key that
        /// its section holds, adds a missing key at the end of its section and a missing section at
        /// the end of the file. Every other line stays as it was.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = new List<string>();

            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.OpenOrCreate)))
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    lines.Add(line);
                }
            }

            int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));

            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                int end = start + 1;
                while (end < lines.Count && !lines[end].TrimStart().StartsWith("["))
                {
                    end++;
                }

                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));

                if (at >= 0)
                {
                    lines[at] = key + "=" + value;
                }
                else
                {
                    while (end > start + 1 && lines[end - 1].Trim().Length == 0)
                    {
                        end--;
                    }
                    lines.Insert(end, key + "=" + value);
                }
            }

            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
        }
    }
}
