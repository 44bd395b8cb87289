using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Lordalix.Config;
using Lordalix.Logging;

namespace NetAppUtils
{
    public static class Utils
    {
        public static Logger CreateLogger(Config conf)
        {
            return new Logger(conf["Debug"] as string);
        }

        public static T Convert<T>(string value, string name)
        {
            try
            {
                return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new FormatException(string.Format("{0}: '{1}' is no {2}", name, value, typeof(T).Name), ex);
            }
        }

        // The cache folder is the system's temp folder when none is given.
        public static SensorSetting findCounterHistory(string cacheDir, string name)
        {
            string dir = string.IsNullOrEmpty(cacheDir) ? Path.GetTempPath() : cacheDir;
            Directory.CreateDirectory(dir);
            return new SensorSetting(Path.Combine(dir, name + ".xml"));
        }
    }

    // The counters of one sensor, kept between runs in an XML file that is saved on every change.
    public class SensorSetting
    {
        readonly string path;
        readonly XElement counters;

        public SensorSetting(string path)
        {
            this.path = path;
            counters = File.Exists(path) ? XElement.Load(path) : new XElement("counters");
        }

        XElement find(string name)
        {
            return counters.Elements("counter").FirstOrDefault(c => (string)c.Attribute("name") == name);
        }

        public bool CounterExists(string name)
        {
            return find(name) != null;
        }

        public void AddCounter(string name, string value)
        {
            counters.Add(new XElement("counter", new XAttribute("name", name), value));
            counters.Save(path);
        }

        public void SetCounter(string name, string value)
        {
            XElement counter = find(name);
            if (counter == null)
            {
                AddCounter(name, value);
                return;
            }
            counter.Value = value;
            counters.Save(path);
        }

        // Values are stored with double.ToString(), so they are read back as a number in the
        // same culture, which also takes the exponent form (1.5E+15) for a whole number.
        public T GetCounter<T>(string name)
        {
            XElement counter = find(name);
            if (counter == null)
            {
                return default(T);
            }
            return (T)System.Convert.ChangeType(double.Parse(counter.Value), typeof(T));
        }
    }

    public class ResultCounter
    {
    }
}
