/*
 * Fills a list of argument items from -Name=value arguments: each item answers to its name or key
 * in any case, the base item keeps the text, and the integer item parses a whole number within a
 * range, starting from a default. parseArguments stops at the first value an item rejects, then
 * names the first required item left empty. The indexer reads values afterwards, so items must be
 * in Items before parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordalix.Config
{
    // One argument of the program, given as -Name=value.
    public class ConfigItem
    {
        public string Name { get; }
        public string Key { get; }
        public bool Required { get; }
        public object Value { get; protected set; }

        public ConfigItem(string name, string key, string description, bool required)
        {
            Name = name;
            Key = key;
            Required = required;
        }

        public bool Matches(string name)
        {
            return string.Equals(name, Name, StringComparison.OrdinalIgnoreCase) || string.Equals(name, Key, StringComparison.OrdinalIgnoreCase);
        }

        public virtual bool Parse(string value, out string error)
        {
            Value = value;
            error = null;
            return true;
        }
    }

    public class ConfigItemInteger : ConfigItem
    {
        public int Minimum { get; set; } = int.MinValue;
        public int Maximum { get; set; } = int.MaxValue;

        /// <summary>
        /// Integer items are never required and begin with the default, so an absent argument
        /// leaves the default in place.
        /// </summary>
        public ConfigItemInteger(string name, string key, string description, int defaultValue) : base(name, key, description, false)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// On a bad value, Value keeps what it held before. With Name Port, Minimum 1 and Maximum
        /// 65535, '70000' gives 'Port: 70000 is outside 1..65535'.
        /// </summary>
        public override bool Parse(string value, out string error)
        {
            error = null;
            if (!int.TryParse(value, out int number))
            {
                error = string.Format("{0}: '{1}' is no whole number", Name, value);
            }
            else if (number < Minimum || number > Maximum)
            {
                error = string.Format("{0}: {1} is outside {2}..{3}", Name, number, Minimum, Maximum);
            }
            else
            {
                Value = number;
            }
            return error == null;
        }
    }

    public class Config
    {
        public static Config Instance { get; } = new Config();

        public List<ConfigItem> Items { get; } = new List<ConfigItem>();

        public object this[string name]
        {
            // First throws InvalidOperationException when no item has this name or key.
            get { return Items.First(i => i.Matches(name)).Value; }
        }

        public bool parseArguments(string[] args, out string error)
        {
            error = null;
            foreach (string arg in args)
            {
                // Only the first '=' splits, so '-password=net=app1' gives the value 'net=app1'.
                // Arguments without '=' are skipped.
                int split = arg.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                // Every leading dash is trimmed, and names that match no item are ignored. A
                // repeated argument overwrites the earlier value.
                ConfigItem item = Items.FirstOrDefault(i => i.Matches(arg.Substring(0, split).TrimStart('-')));
                if (item != null && !item.Parse(arg.Substring(split + 1), out error))
                {
                    return false;
                }
            }
            // Value is read as a string, so an empty string or a value that is not a string counts
            // as missing.
            ConfigItem missing = Items.FirstOrDefault(i => i.Required && string.IsNullOrEmpty(i.Value as string));
            if (missing != null)
            {
                error = "Missing argument " + missing.Name;
            }
            return error == null;
        }
    }
}
