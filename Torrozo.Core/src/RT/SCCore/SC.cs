/*
 * Holds system settings kept in one XML file, converting each between its stored text and the type
 * its type attribute names. Initialize must run first: it loads the file and indexes the config
 * elements by name. Get and Set share one lock, and Set saves the whole file after each change.
 * The static SC class converts the result once more to what the caller asks for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.SCCore
{
    public class SCString
    {
        public string Value { get; set; }
    }

    /// <summary>
    /// System settings from Config/_scconfig.xml: one &lt;config name type value/&gt; a setting.
    /// A change is written back to the file.
    /// </summary>
    public class SCManager
    {
        /// <summary>
        /// Any other type name throws KeyNotFoundException on Get or Set, as does an unknown
        /// setting name.
        /// </summary>
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "Integer", typeof(int) }, { "Double", typeof(double) }, { "Bool", typeof(bool) }, { "String", typeof(string) },
        };

        private readonly object _locker = new object();
        private Dictionary<string, XElement> _items = new Dictionary<string, XElement>();
        private XDocument _doc;
        private string _file;

        public bool Initialize()
        {
            try
            {
                lock (_locker)
                {
                    _file = PathManager.GetCfgDir() + "_scconfig.xml";
                    _doc = XDocument.Load(_file);
                    // A repeated or missing name throws here, so Initialize logs it and answers
                    // false.
                    _items = _doc.Root.Elements("config").ToDictionary(x => (string)x.Attribute("name"));
                }
                return true;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                return false;
            }
        }

        public void Terminate()
        {
        }

        internal object Get(string name)
        {
            lock (_locker)
            {
                var item = _items[name];
                var type = Types[(string)item.Attribute("type")];
                return Convert.ChangeType((string)item.Attribute("value"), type, CultureInfo.InvariantCulture);
            }
        }

        internal void Set(string name, object value)
        {
            lock (_locker)
            {
                var item = _items[name];
                // Converting first means Set on an Integer with 2.5 stores "2" (rounding half to
                // even), and text that does not parse throws before the file is touched.
                var typed = Convert.ChangeType(value, Types[(string)item.Attribute("type")], CultureInfo.InvariantCulture);
                item.SetAttributeValue("value", Convert.ToString(typed, CultureInfo.InvariantCulture));
                _doc.Save(_file);
            }
            LOG.Info($"SC {name} = {value}");
        }
    }

    public static class SC
    {
        public static SCString GetSCString(string name)
        {
            return new SCString { Value = Convert.ToString(GetItemValue(name), CultureInfo.InvariantCulture) };
        }

        public static object GetItemValue(string name) => Singleton<SCManager>.Instance.Get(name);

        public static void SetItemValue(string name, object value) => Singleton<SCManager>.Instance.Set(name, value);

        /// <summary>
        /// An Integer stored as "1" comes back as int 1, and GetValue&lt;bool&gt; turns it into
        /// true.
        /// </summary>
        public static T GetValue<T>(string name) => (T)Convert.ChangeType(GetItemValue(name), typeof(T), CultureInfo.InvariantCulture);
    }
}
