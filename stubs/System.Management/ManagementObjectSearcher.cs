// Заглушка System.Management (WMI) фреймворка: под Mono ManagementObjectSearcher.Get()
// бросает NotImplementedException. Здесь COM порты компьютера - это папка COM_PORTS_DIR
// (или ports в текущей папке): файл COM<n> - подключенный порт, его текст - описание порта.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        // список COM портов, какие они сейчас в папке
        public ManagementObjectCollection Get()
        {
            // The real searcher runs any WQL query against WMI; this stub answers only this one
            // query, case-insensitively, and throws NotSupportedException for any other.
            if (!string.Equals(_query, "select * from Win32_SerialPort", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(_query);

            string dir = Environment.GetEnvironmentVariable("COM_PORTS_DIR") ?? "ports";
            List<ManagementObject> ports = new List<ManagementObject>();
            string[] files;
            try { files = Directory.GetFiles(dir, "COM*"); }
            catch (DirectoryNotFoundException) { files = new string[0]; } // нет папки - нет портов

            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                if (!Regex.IsMatch(name, @"^COM\d+$")) continue;
                try
                {
                    string description = File.ReadAllText(file).TrimEnd('\r', '\n');
                    ports.Add(new ManagementObject(name, description));
                }
                catch (IOException) { } // порт отключили во время чтения
            }
            return new ManagementObjectCollection(ports);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ManagementObject(string device_id, string description)
        {
            _properties["DeviceID"] = device_id;
            _properties["Description"] = description;
        }

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here, where the real indexer
            // throws ManagementException.
            get { return _properties[propertyName]; }
        }
    }
}
