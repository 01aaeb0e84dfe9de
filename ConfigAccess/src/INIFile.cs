/*
 * Keeps one INI file on disk and answers each read or write by loading every line, finding the
 * section header and then the key line inside that section; a write then saves all the lines back.
 * IniWriteValue and IniReadValue share FindSection, FindKey and the same section-end scan, so both
 * treat a section as ending at the next header line. The lock is static, so reads and writes are
 * serialized across all instances in the process, not only across instances for the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ConfigAccess
{
    /// <summary>
    /// Reads and writes one INI file ([section] and key=value lines), as the Win32 private
    /// profile calls do: names are matched without regard to case, a missing key gives the
    /// default, and writing a null value removes the key.
    /// </summary>
    public class INIFile
    {
        private static readonly object m_lock = new object();
        private readonly string m_path;

        public INIFile(string iniPath)
        {
            m_path = iniPath;
        }

        public void IniWriteValue(string section, string key, string value)
        {
            lock (m_lock)
            {
                // A missing file starts as no lines, so a write creates it.
                List<string> lines = File.Exists(m_path) ? new List<string>(File.ReadAllLines(m_path)) : new List<string>();
                int sectionLine = FindSection(lines, section);
                if (sectionLine < 0)
                {
                    if (value == null)
                    {
                        // Removing a key from a section that does not exist changes nothing, and
                        // the file is not rewritten.
                        return;
                    }
                    lines.Add("[" + section + "]");
                    sectionLine = lines.Count - 1;
                }

                // end becomes the index of the next line whose trimmed start is '[', or the line
                // count; a new key is inserted there, before the next header: [A], x=1, [B] plus
                // y=2 gives [A], x=1, y=2, [B].
                int end = sectionLine + 1;
                while (end < lines.Count && !lines[end].TrimStart().StartsWith("["))
                {
                    end++;
                }

                int keyLine = FindKey(lines, sectionLine + 1, end, key);
                if (value == null)
                {
                    if (keyLine >= 0)
                    {
                        lines.RemoveAt(keyLine);
                    }
                }
                else if (keyLine >= 0)
                {
                    lines[keyLine] = key + "=" + value;
                }
                else
                {
                    lines.Insert(end, key + "=" + value);
                }
                File.WriteAllLines(m_path, lines);
            }
        }

        public string IniReadValue(string section, string key, string defaultValue)
        {
            lock (m_lock)
            {
                if (!File.Exists(m_path))
                {
                    return defaultValue;
                }
                List<string> lines = new List<string>(File.ReadAllLines(m_path));
                int sectionLine = FindSection(lines, section);
                if (sectionLine < 0)
                {
                    return defaultValue;
                }
                int end = sectionLine + 1;
                while (end < lines.Count && !lines[end].TrimStart().StartsWith("["))
                {
                    end++;
                }
                int keyLine = FindKey(lines, sectionLine + 1, end, key);
                if (keyLine < 0)
                {
                    return defaultValue;
                }
                // Everything after the first '=' is the value, trimmed, so 'k = a=b' reads as
                // 'a=b'.
                return lines[keyLine].Substring(lines[keyLine].IndexOf('=') + 1).Trim();
            }
        }

        private static int FindSection(List<string> lines, string section)
        {
            // When a header appears twice, the first one is used for both reads and writes.
            return lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
        }

        private static int FindKey(List<string> lines, int start, int end, string key)
        {
            for (int i = start; i < end; i++)
            {
                int eq = lines[i].IndexOf('=');
                // eq > 0 skips lines that have no '=' or that start with it; the first matching
                // key in the range wins.
                if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
