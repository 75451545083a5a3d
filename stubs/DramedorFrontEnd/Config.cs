// Stand-in for the maker's DramedorFrontEnd library (DramedorFrontEnd.Config): the configuration description
// (config-desc.json), the tree of values made from it and the configuration files (JSON or XML).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace DramedorFrontEnd.Config
{
    public enum ConfigFileExtension { Xml, Json }

    public class DescTreeVar
    {
        public string Name;
        public int Default;
        public int Min;
        public int Max;
        public bool User;
    }

    public class DescTreeArray
    {
        public string Name;
        public int Size = 1;
        public int Offset;
        public List<DescTreeVar> Variables = new List<DescTreeVar>();
    }

    public class DescTreeGui
    {
        public string Name;
        public List<DescTreeArray> Arrays = new List<DescTreeArray>();
    }

    public class DescTreeRoot
    {
        public string ApplicationTitle;
        public string FirmwareVersion;
        public List<DescTreeGui> Guis = new List<DescTreeGui>();
    }

    public static class JsonConverter
    {
        /// <summary>
        /// Reads the description; the stand-in's description has no part that depends on the link.
        /// </summary>
        public static DescTreeRoot LoadConfigDescTree(string x_file, bool x_skipSanityCheck, bool x_ethernet)
        {
            if (!File.Exists(x_file))
                throw new Exception("Description file missing", new FileNotFoundException($"The description file '{x_file}' is missing"));
            var l_root = JsonConvert.DeserializeObject<DescTreeRoot>(File.ReadAllText(x_file));
            if (!x_skipSanityCheck)
            {
                foreach (var l_gui in l_root.Guis)
                    foreach (var l_array in l_gui.Arrays)
                        foreach (var l_var in l_array.Variables)
                            if (l_var.Default < l_var.Min || l_var.Default > l_var.Max)
                                throw new Exception("Sanity check failed", new Exception(
                                    $"Variable '{l_gui.Name}/{l_array.Name}/{l_var.Name}': Default {l_var.Default} is outside [{l_var.Min}, {l_var.Max}]"));
            }
            return l_root;
        }
    }

    public class DataTreeVar
    {
        int m_value;

        internal DataTreeVar(DataTreeArray x_array, DescTreeVar x_desc, int x_index)
        {
            Array = x_array;
            Desc = x_desc;
            Index = x_index;
            m_value = x_desc.Default;
        }

        public DataTreeArray Array { get; }
        public DescTreeVar Desc { get; }
        public string Name { get { return Desc.Name; } }
        public int Index { get; }
        public string Path { get { return Array.Gui.Name + "." + Array.Name + "." + Name; } }

        /// <summary>
        /// Raised with the previous value when the value changes (widgets and the tree's ValueChanged).
        /// </summary>
        public event Action<DataTreeVar, object> Changed;

        public int Value
        {
            get { return m_value; }
            set
            {
                if (value == m_value)
                    return;
                if (value < Desc.Min || value > Desc.Max)
                    throw new ArgumentOutOfRangeException(Path, $"{value} is outside [{Desc.Min}, {Desc.Max}]");
                int l_previous = m_value;
                m_value = value;
                Changed?.Invoke(this, l_previous);
            }
        }
    }

    public class DataTreeArray
    {
        internal DataTreeArray(DataTreeGui x_gui, DescTreeArray x_desc)
        {
            Gui = x_gui;
            Desc = x_desc;
            Vars = x_desc.Variables.SelectMany(x_var => Enumerable.Range(0, x_desc.Size).Select(x_i => new DataTreeVar(this, x_var, x_i))).ToArray();
        }

        public DataTreeGui Gui { get; }
        public DescTreeArray Desc { get; }
        public string Name { get { return Desc.Name; } }
        public DataTreeVar[] Vars { get; }
    }

    public class DataTreeGui
    {
        internal DataTreeGui(DescTreeGui x_desc)
        {
            Name = x_desc.Name;
            Arrays = x_desc.Arrays.Select(x_array => new DataTreeArray(this, x_array)).ToArray();
        }

        public string Name { get; }
        public DataTreeArray[] Arrays { get; }
    }

    public class DataTreeRoot
    {
        public DataTreeRoot(DescTreeRoot x_desc)
        {
            Desc = x_desc;
            GuiRoots = x_desc.Guis.Select(x_gui => new DataTreeGui(x_gui)).ToArray();
            foreach (var l_var in AllVars)
                l_var.Changed += (x_var, x_previous) => ValueChanged?.Invoke(x_var, x_previous);
        }

        public DescTreeRoot Desc { get; }
        public DataTreeGui[] GuiRoots { get; }
        public IEnumerable<DataTreeVar> AllVars { get { return GuiRoots.SelectMany(x_gui => x_gui.Arrays).SelectMany(x_array => x_array.Vars); } }

        public event Action<DataTreeVar, object> ValueChanged;

        public void CopyFrom(DataTreeRoot x_other)
        {
            foreach (var l_pair in AllVars.Zip(x_other.AllVars, (x_mine, x_theirs) => new { x_mine, x_theirs }))
                l_pair.x_mine.Value = l_pair.x_theirs.Value;
        }

        /// <summary>
        /// Writes every value: JSON (path → values) or XML (one element a value), by the file's extension.
        /// </summary>
        internal void Save(string x_file)
        {
            if (IsXml(x_file))
            {
                new XElement("Configuration", AllVars.Select(x_var => new XElement("Var",
                    new XAttribute("Path", x_var.Path), new XAttribute("Index", x_var.Index), new XAttribute("Value", x_var.Value)))).Save(x_file);
                return;
            }
            var l_values = AllVars.GroupBy(x_var => x_var.Path).ToDictionary(x_group => x_group.Key, x_group => x_group.Select(x_var => x_var.Value).ToArray());
            File.WriteAllText(x_file, JsonConvert.SerializeObject(l_values, Formatting.Indented));
        }

        /// <summary>
        /// Reads a file written by Save into a new tree of the same description; throws when a value doesn't fit.
        /// </summary>
        internal static DataTreeRoot Load(string x_file, DescTreeRoot x_desc)
        {
            var l_tree = new DataTreeRoot(x_desc);
            var l_vars = l_tree.AllVars.ToDictionary(x_var => x_var.Path + "[" + x_var.Index + "]");
            Func<string, DataTreeVar> l_find = x_key =>
            {
                if (!l_vars.TryGetValue(x_key, out var l_var))
                    throw new InvalidDataException($"'{x_key}' is not in the configuration description");
                return l_var;
            };
            if (IsXml(x_file))
            {
                foreach (var l_element in XElement.Load(x_file).Elements("Var"))
                    l_find((string)l_element.Attribute("Path") + "[" + (int)l_element.Attribute("Index") + "]").Value = (int)l_element.Attribute("Value");
            }
            else
            {
                foreach (var l_entry in JsonConvert.DeserializeObject<Dictionary<string, int[]>>(File.ReadAllText(x_file)))
                    for (int l_i = 0; l_i < l_entry.Value.Length; l_i++)
                        l_find(l_entry.Key + "[" + l_i + "]").Value = l_entry.Value[l_i];
            }
            return l_tree;
        }

        static bool IsXml(string x_file)
        {
            return string.Equals(System.IO.Path.GetExtension(x_file), ".xml", StringComparison.OrdinalIgnoreCase);
        }
    }
}
