/*
 * Holds a fixed table of one hundred tools in a static list, filled with defaults named "Mill 1"
 * to "Mill 100" on first use and addressed by 1-based tool number through GetTool and SetTool.
 * LoadFromFile reads Tools.ini from the user's application data folder, one line per tool, and
 * puts each parsed tool in the slot its own number names; SaveToFile writes all hundred slots back
 * in order. Each line is written by Tool.ToString and read by Tool.GetFromString as keyword/value
 * pairs, so the two must stay in step. Because Tool is a struct, callers get copies and must call
 * SetTool to store a change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using OpenTK.Mathematics;

namespace PathMaster
{
    public static class Tools
    {
        private static readonly string fileName;
        public const int MAX_TOOLS = 100;
        /// <summary>
        /// Slot i-1 holds tool i; the list always holds exactly MAX_TOOLS entries, since only the
        /// constructor adds and every other write replaces an entry.
        /// </summary>
        private static readonly List<Tool> _tools;

        // Static constructor to ensure _tools is initialized before any other usage
        static Tools()
        {
            fileName =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PathMaster CNC", "Tools.ini");

            _tools = new List<Tool>(MAX_TOOLS);

            // Initialize the list with default tools
            for (int i = 1; i <= MAX_TOOLS; i++)
            {
                _tools.Add(new Tool
                {
                    number = i,
                    name = $"Mill {i}"
                });
            }
        }

        public static Tool GetTool(int index)
        {
            // Number 0 stands for no tool: a fresh "Empty" tool is returned on each call and is
            // never stored, which is why SetTool refuses it.
            if (index == 0)
                return new Tool() { number = 0, pocket = 0, name = "Empty" };
            else if (index > 0 && index <= MAX_TOOLS)
                return _tools[index - 1];
            else
                throw new IndexOutOfRangeException("Invalid tool index");
        }

        /// <summary>
        /// Stores a changed copy back into its slot; there is no slot for tool 0.
        /// </summary>
        public static void SetTool(int index, Tool value)
        {
            if (index > 0 && index <= MAX_TOOLS)
                _tools[index - 1] = value;
            else if (index == 0)
                throw new InvalidOperationException("Cannot set zero tool");
            else
                throw new IndexOutOfRangeException("Invalid tool index");
        }

        public static int Count => _tools.Count;

        public static void LoadFromFile()
        {
            try
            {
                IniFile.EnsureDirectoryExists();

                // A missing or unreadable file, or any other failure, is caught below and leaves
                // the slots not yet read as they were, defaults included.
                using (StreamReader reader = new StreamReader(fileName))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Tool tool = new Tool();
                        tool.GetFromString(line);
                        // Lines whose number falls outside 1 to 100 are skipped, including lines
                        // GetFromString could not parse, where number stays 0; a later line for
                        // the same number replaces an earlier one.
                        if (tool.number > 0 && tool.number <= MAX_TOOLS)
                        {
                            _tools[tool.number - 1] = tool;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void SaveToFile()
        {
            try
            {
                IniFile.EnsureDirectoryExists();

                // Writes all hundred slots, one line each, replacing the whole file.
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    for (int i = 0; i < MAX_TOOLS; i++)
                    {
                        // The list hands back a copy of the struct, so this renumbering only
                        // affects the written line and keeps each line's Num equal to its slot.
                        Tool tool = _tools[i];
                        tool.number = i + 1;
                        writer.WriteLine(tool.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show("Error saving tools: " + exc.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

    public struct Tool
    {
        public float d_diam;
        public float d_plus;
        public float h_length;
        public float h_plus;
        public string name;
        public int number;
        public int pocket;
        private static readonly char[] separator = new[] { ' ', ';' };

        /// <summary>
        /// Pocket -1 marks no pocket, shown as an empty cell on the tools page. Only new Tool()
        /// runs this; default(Tool) leaves pocket at 0 and name null.
        /// </summary>
        public Tool()
        {
            d_diam = 0.0f;
            d_plus = 0.0f;
            h_length = 0.0f;
            h_plus = 0.0f;
            name = string.Empty;
            number = 0;
            pocket = -1;
        }

        public void GetFromString(string s)
        {
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            // Replace commas with dots for consistent parsing
            string temp_string = s.Replace(',', '.');
            // A line such as "Num 3 Pocket 2 D 6.000 D_plus 0.000 H 40.000 H_plus 0.000 Name End
            // mill" splits into keyword/value pairs with the values at the odd indexes 1 to 11;
            // the name words land from index 12 on and are not used here.
            string[] par = temp_string.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            // Shorter lines leave every numeric field untouched; a value that fails to parse is
            // set to 0 by TryParse.
            if (par.Length >= 12)
            {
                // Parse integer values
                int.TryParse(par[1], NumberStyles.Integer, invariantCulture, out number);   // Num
                int.TryParse(par[3], NumberStyles.Integer, invariantCulture, out pocket);   // Pocket

                // Parse float values
                float.TryParse(par[5], NumberStyles.Float, invariantCulture, out d_diam);  // D
                float.TryParse(par[7], NumberStyles.Float, invariantCulture, out d_plus);  // D_plus
                float.TryParse(par[9], NumberStyles.Float, invariantCulture, out h_length); // H
                float.TryParse(par[11], NumberStyles.Float, invariantCulture, out h_plus);  // H_plus
            }

            // Parse tool name
            int nameIndex = s.IndexOf(" Name ") + 6;
            // IndexOf gives -1 when " Name " is absent, so nameIndex becomes 5 and the name is
            // kept. The name is cut from the original line, so commas in it survive and it may
            // contain spaces.
            if (nameIndex >= 6)
            {
                name = s[nameIndex..];
            }
        }

        public override readonly string ToString()
        {
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            // Keywords and order must match the indexes GetFromString reads, and the name goes
            // last so its spaces cannot shift the other tokens; "0.000###" writes three to six
            // decimals, e.g. 6 as 6.000 and 1.2345678 as 1.234568.
            return $"Num {number.ToString(invariantCulture)} " +
                   $"Pocket {pocket.ToString(invariantCulture)} " +
                   $"D {d_diam.ToString("0.000###", invariantCulture)} " +
                   $"D_plus {d_plus.ToString("0.000###", invariantCulture)} " +
                   $"H {h_length.ToString("0.000###", invariantCulture)} " +
                   $"H_plus {h_plus.ToString("0.000###", invariantCulture)} " +
                   $"Name {name}";
        }
    }
}
