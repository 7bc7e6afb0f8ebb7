// Stand-in for INIParser, the free Unity "INI Parser" script (global namespace): reads an INI file's
// [sections] and key=value lines; ReadValue gives the default when the section or key is missing.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public class INIParser
{
    readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

    public void Open(string path)
    {
        sections.Clear();
        if (!File.Exists(path))
        {
            return;
        }
        Dictionary<string, string> section = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                string name = line.Substring(1, line.Length - 2).Trim();
                if (!sections.TryGetValue(name, out section))
                {
                    section = new Dictionary<string, string>();
                    sections[name] = section;
                }
                continue;
            }
            int eq = line.IndexOf('=');
            if (section != null && eq > 0)
            {
                section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public void Close()
    {
        sections.Clear();
    }

    public bool IsSectionExists(string SectionName)
    {
        return sections.ContainsKey(SectionName);
    }

    public string ReadValue(string SectionName, string Key, string DefaultValue)
    {
        Dictionary<string, string> section;
        string value;
        if (sections.TryGetValue(SectionName, out section) && section.TryGetValue(Key, out value))
        {
            return value;
        }
        return DefaultValue;
    }

    public int ReadValue(string SectionName, string Key, int DefaultValue)
    {
        int result;
        return int.TryParse(ReadValue(SectionName, Key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : DefaultValue;
    }

    public float ReadValue(string SectionName, string Key, float DefaultValue)
    {
        float result;
        return float.TryParse(ReadValue(SectionName, Key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : DefaultValue;
    }

    public bool ReadValue(string SectionName, string Key, bool DefaultValue)
    {
        string value = ReadValue(SectionName, Key, "");
        bool result;
        if (value == "1" || value == "0")
        {
            return value == "1";
        }
        return bool.TryParse(value, out result) ? result : DefaultValue;
    }
}
