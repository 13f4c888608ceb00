/*
 * Every Read and Write loads the whole file again, and Write saves all of it back. Nothing is
 * cached, so edits made by others between calls are seen, and a missing file reads as empty. Keys
 * and section names are matched exactly, case included.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CoreLibrary.Config
{
    /// <summary>
    /// Reads and writes an ini file of [section] headers and key=value lines, keeping every other
    /// line as it is.
    /// </summary>
    public class IniRw2
    {
        private readonly string _path;

        public IniRw2(string path)
        {
            _path = path;
        }

        public string Read(string section, string key, string defaultValue)
        {
            var lines = ReadLines();
            var index = FindKey(lines, section, key);
            // Everything after the first '=' is the value, trimmed: "ThreadsNumber = 8" gives "8".
            return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void Write(string section, string key, string value)
        {
            var lines = ReadLines();
            var index = FindKey(lines, section, key);
            if (index >= 0)
            {
                // An existing line is replaced as key=value with no spaces, losing any spacing it
                // had.
                lines[index] = key + "=" + value;
            }
            else
            {
                // A new key goes at the end of the first section of that name, just before the
                // next header; a missing section is added as a header at the end of the file.
                var sectionIndex = lines.FindIndex(line => SectionName(line) == section);
                if (sectionIndex < 0)
                {
                    lines.Add("[" + section + "]");
                    sectionIndex = lines.Count - 1;
                }
                var end = sectionIndex + 1;
                while (end < lines.Count && SectionName(lines[end]) == null)
                    end++;
                lines.Insert(end, key + "=" + value);
            }
            File.WriteAllLines(_path, lines);
        }

        public string[] ListSections()
        {
            return ReadLines().Select(SectionName).Where(name => name != null).ToArray();
        }

        private List<string> ReadLines()
        {
            return File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            string current = null;
            for (var i = 0; i < lines.Count; i++)
            {
                // Lines before the first header have a null section and never match a named one.
                current = SectionName(lines[i]) ?? current;
                var equals = lines[i].IndexOf('=');
                // Requiring equals > 0 skips lines that begin with '='; with duplicate keys, the
                // first one wins.
                if (current == section && equals > 0 && lines[i].Substring(0, equals).Trim() == key)
                    return i;
            }
            return -1;
        }

        private static string SectionName(string line)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]") ? line.Substring(1, line.Length - 2) : null;
        }
    }
}
