/*
 * Managed INI reading and writing with the calling form of GetPrivateProfileString and
 * WritePrivateProfileString, which Mono does not have. Section and key names match without regard
 * to case; values are trimmed. A write creates the file and the section when missing and keeps
 * every other line.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AliV2CR
{
    public static class SIIniFile
    {
        public static string GetLocalSysParam(string section, string key, string defValue, string fileName)
        {
            if (!File.Exists(fileName))
            {
                return defValue;
            }
            string[] lines = File.ReadAllLines(fileName);
            int end;
            int i = Find(lines, section, key, out end);
            return i < 0 ? defValue : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public static void SetLocalSysParam(string section, string key, string value, string fileName)
        {
            List<string> lines = File.Exists(fileName) ? new List<string>(File.ReadAllLines(fileName)) : new List<string>();
            string line = key + "=" + value;
            int end;
            int i = Find(lines, section, key, out end);
            if (i >= 0)
            {
                lines[i] = line;
            }
            else if (end >= 0)
            {
                lines.Insert(end, line);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }
            File.WriteAllLines(fileName, lines);
        }

        /// <summary>
        /// Returns the index of the key's line in the section, or -1. end is the index after the
        /// section's last line, or -1 when the file has no such section.
        /// </summary>
        static int Find(IList<string> lines, string section, string key, out int end)
        {
            end = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    inSection = string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        end = i + 1;
                    }
                    continue;
                }
                if (!inSection)
                {
                    continue;
                }
                end = i + 1;
                int eq = t.IndexOf('=');
                if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
