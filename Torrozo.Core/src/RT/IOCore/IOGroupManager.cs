/*
 * Builds the shared I/O table and the PLC links behind it, and guards digital output writes.
 * Initialize reads one XML define file per group and creates a ModbusGroup for it. It registers
 * each item both in the global IO dictionaries and in the group's lists, noting its owning group,
 * then adds logic DIs and loads the interlock rules. WriteDO checks the matching rules against the
 * last scanned DI and DO values before writing through the owner; WriteAO writes with no rule
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// Loads the I/O groups, links each to its PLC and guards DO writes with the interlock file.
    /// </summary>
    public class IOGroupManager
    {
        private class Limit
        {
            public string Name;
            public bool Value;
        }

        private class Interlock
        {
            public string DO;
            public bool Value;
            public string Tip;
            public List<Limit> Limits;
        }

        private readonly List<ModbusGroup> _groups = new List<ModbusGroup>();
        private readonly Dictionary<string, ModbusGroup> _owner = new Dictionary<string, ModbusGroup>();
        private List<Interlock> _interlocks = new List<Interlock>();

        public bool Initialize(Dictionary<string, string> groupDefines, string interlockFile,
                               Dictionary<string, int[]> connectParams, List<string> logicDiList)
        {
            foreach (var define in groupDefines)
            {
                var doc = XDocument.Load(define.Value).Root;
                // The root's plc attribute is host or host:port; connectParams needs an entry for
                // each group key, or the lookup throws. The group's scan thread starts inside its
                // constructor.
                var group = new ModbusGroup(define.Key, (string)doc.Attribute("plc"), connectParams[define.Key]);
                Load(doc, "DI_ITEM", IO.DI, group.DI, group);
                Load(doc, "DO_ITEM", IO.DO, group.DO, group);
                Load(doc, "AI_ITEM", IO.AI, group.AI, group);
                Load(doc, "AO_ITEM", IO.AO, group.AO, group);
                _groups.Add(group);
            }
            // Address -1 and no owning group: these DIs are never scanned, and their values change
            // only where code sets them.
            foreach (var name in logicDiList)
                IO.DI[name] = new IoItem<bool> { Name = name, Address = -1 };

            // Every value attribute is required, since the bool cast throws when one is missing. A
            // limit names a DI through di or, when that is absent, a DO through do.
            _interlocks = XDocument.Load(interlockFile).Root.Elements("Action").Select(a => new Interlock
            {
                DO = (string)a.Attribute("do"),
                Value = (bool)a.Attribute("value"),
                Tip = (string)a.Attribute("tip"),
                Limits = a.Elements("Limit").Select(l => new Limit
                {
                    Name = (string)l.Attribute("di") ?? (string)l.Attribute("do"),
                    Value = (bool)l.Attribute("value"),
                }).ToList(),
            }).ToList();
            return true;
        }

        private void Load<T>(XElement doc, string element, Dictionary<string, IoItem<T>> table, List<IoItem<T>> list, ModbusGroup group)
        {
            foreach (var x in doc.Elements(element))
            {
                var item = new IoItem<T> { Name = (string)x.Attribute("Name"), Address = (int)x.Attribute("Address") };
                table[item.Name] = item;
                list.Add(item);
                _owner[item.Name] = group;
            }
        }

        public void Terminate()
        {
            _groups.ForEach(g => g.Stop());
        }

        internal bool WriteDO(string name, bool value, out string reason)
        {
            reason = string.Empty;
            // A rule applies only to its output and target value, so a rule with value true guards
            // switching on and leaves switching off unchecked. Rules run in file order, and the
            // first unmet limit refuses the write.
            foreach (var interlock in _interlocks.Where(x => x.DO == name && x.Value == value))
            {
                var broken = interlock.Limits.FirstOrDefault(l => Read(l.Name) != l.Value);
                if (broken != null)
                {
                    reason = $"Interlock: {interlock.Tip} ({broken.Name} is not {broken.Value})";
                    EV.PostMessage("System", EventEnum.InterlockRefused, reason);
                    return false;
                }
            }
            try
            {
                // A name with no owning group throws KeyNotFoundException here and is reported as
                // a failed write.
                _owner[name].WriteCoil(IO.DO[name], value);
                return true;
            }
            catch (Exception ex)
            {
                reason = $"write {name} failed: {ex.Message}";
                LOG.Error(reason);
                return false;
            }
        }

        internal bool WriteAO(string name, double value)
        {
            try
            {
                _owner[name].WriteFloat(IO.AO[name], value);
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error($"write {name} failed", ex);
                return false;
            }
        }

        /// <summary>
        /// DI wins when a name is in both tables; a name in neither throws out of WriteDO, since
        /// the interlock loop is outside the try.
        /// </summary>
        private static bool Read(string name) => IO.DI.ContainsKey(name) ? IO.DI[name].Value : IO.DO[name].Value;
    }
}
