/*
 * Turns named events into posted records. EventManager holds the definitions loaded from the event
 * files and the list of uncleared alarms, and EV is the static entry point: it looks up a
 * definition, fills in the source and text, and hands the item to Post. Post stamps the time,
 * logs, stores a row in event_data and raises FireEvent; for Alarm and Error it also keeps the
 * item and raises OnAlarmEvent. Definitions are matched by name, so enum members passed to
 * PostMessage must equal a Name in the files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Event
{
    public enum EventLevel
    {
        Information,
        Warning,
        Alarm,
        Error,
        Prompt,
    }

    public enum EventEnum
    {
        DefaultInformation,
        DefaultWarning,
        DefaultAlarm,
        GuiCmdExecFailed,
        JobActionNotValid,
        ParameterFileNotLoaded,
        RecipeStart,
        RecipeStep,
        RecipeEndStep,
        RecipePaused,
        RecipeResumed,
        RecipeSkip,
        RecipeAbort,
        RecipeCompleted,
        RecipeStopInError,
        RecipeRunningUpdated,
        RecipeRunningUpdateError,
        SkipUnsupportCommand,
        InterlockRefused,
    }

    public enum Triton160EventEnum
    {
        UI_NOTIFY,
    }

    public class EventItem
    {
        /// <summary>
        /// The query service's serializer builds the last alarm through this constructor.
        /// </summary>
        public EventItem()
        {
        }

        public EventItem(string type, string name, string description)
        {
            EventEnum = name;
            Description = description;
        }

        public int Id { get; set; }
        public string Source { get; set; }
        public string EventEnum { get; set; }
        public string Description { get; set; }
        public EventLevel Level { get; set; }
        public DateTime OccuringTime { get; set; }
        /// <summary>
        /// Clone copies this reference, so a clone shares its data dictionary with the stored
        /// definition until Notify replaces it.
        /// </summary>
        public SerializableDictionary<string, string> dvid { get; set; } = new SerializableDictionary<string, string>();

        public EventItem Clone() => (EventItem)MemberwiseClone();
    }

    /// <summary>
    /// Formats events from the definition files, keeps them in the database, and raises FireEvent
    /// for every event and OnAlarmEvent for Alarm and Error levels.
    /// </summary>
    public class EventManager
    {
        private readonly Dictionary<string, EventItem> _definitions = new Dictionary<string, EventItem>();
        private readonly List<EventItem> _alarms = new List<EventItem>();
        private bool _keepInDatabase;
        private bool _writeLog;
        private bool _showPopDialogs;

        public event Action<EventItem> OnAlarmEvent;
        public event Action<EventItem> FireEvent;

        public void Initialize(string commonEventFile, bool keepInDatabase, bool writeLog, bool showPopDialogs, string localEventFile)
        {
            _keepInDatabase = keepInDatabase;
            _writeLog = writeLog;
            _showPopDialogs = showPopDialogs;
            // The local file loads after the common one, so an event with the same Name there
            // replaces the common definition. Each Event needs an Id and a Level spelled as an
            // EventLevel member, or loading throws.
            foreach (var file in new[] { commonEventFile, localEventFile })
                foreach (var x in XDocument.Load(file).Root.Elements("Event"))
                    Define(new EventItem("Event", (string)x.Attribute("Name"), (string)x.Attribute("Text"))
                    {
                        Id = (int)x.Attribute("Id"),
                        Level = (EventLevel)Enum.Parse(typeof(EventLevel), (string)x.Attribute("Level")),
                    });
        }

        public void Terminate()
        {
        }

        internal void Define(EventItem item)
        {
            lock (_definitions)
                _definitions[item.EventEnum] = item;
        }

        internal EventItem Definition(string name)
        {
            lock (_definitions)
                return _definitions.TryGetValue(name, out var item) ? item.Clone() : new EventItem("Event", name, "{0}");
        }

        internal void Post(EventItem item, bool isDialog = false)
        {
            item.OccuringTime = DateTime.Now;
            if (_writeLog)
                LOG.Info($"[{item.Level}] {item.Source} {item.EventEnum}: {item.Description}");
            // A dialog is logged even when pop dialogs are off, but it is then neither stored nor
            // raised.
            if (isDialog && !_showPopDialogs)
                return;
            if (_keepInDatabase)
            {
                try
                {
                    DB.Execute("INSERT INTO event_data(event_id, event_enum, level, source, description, occur_time) " +
                               "VALUES(@p0, @p1, @p2, @p3, @p4, @p5)",
                        item.Id, item.EventEnum, item.Level.ToString(), item.Source ?? "", item.Description ?? "", item.OccuringTime);
                }
                catch (Exception ex)
                {
                    // A database failure is only logged, so listeners still get the event.
                    LOG.Error("event not kept in the database", ex);
                }
            }
            // Handlers run on the posting thread before the alarm is kept. A FireEvent handler
            // therefore does not yet see this item through GetAlarmEvent, and a handler that
            // throws stops the rest of Post.
            FireEvent?.Invoke(item);
            if (item.Level == EventLevel.Alarm || item.Level == EventLevel.Error)
            {
                // The list grows until ClearAlarmEvent empties it in full.
                lock (_alarms)
                    _alarms.Add(item);
                OnAlarmEvent?.Invoke(item);
            }
        }

        internal EventItem LastAlarm()
        {
            lock (_alarms)
                return _alarms.LastOrDefault();
        }

        internal void ClearAlarms()
        {
            lock (_alarms)
                _alarms.Clear();
        }
    }

    public static class EV
    {
        private static EventManager Manager => Singleton<EventManager>.Instance;

        /// <summary>
        /// Posts the defined event, its text formatted with the arguments.
        /// </summary>
        public static void PostMessage<T>(string module, T eventEnum, params object[] args) where T : struct
        {
            var item = Manager.Definition(eventEnum.ToString());
            item.Source = module;
            item.Description = Format(item.Description, args);
            Manager.Post(item);
        }

        private static string Format(string text, object[] args)
        {
            try
            {
                // With the text "{0} lost" and the argument "Gas1", this gives "Gas1 lost". When
                // the text asks for more arguments than are given, the arguments are appended
                // after the raw text instead.
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text + " " + string.Join(" ", args);
            }
        }

        public static void Subscribe(EventItem item) => Manager.Define(item);

        /// <summary>
        /// Raises a subscribed event with its data values.
        /// </summary>
        public static void Notify(string name, SerializableDictionary<string, string> dvid)
        {
            var item = Manager.Definition(name);
            item.Source = "System";
            // The caller's dictionary replaces the copied one, and the source is always System.
            item.dvid = dvid;
            Manager.Post(item);
        }

        public static void PostPopDialogMessage(EventLevel level, string title, string message)
        {
            var item = new EventItem("Dialog", "PopDialog", title + ": " + message)
            {
                Level = level == EventLevel.Prompt ? EventLevel.Information : EventLevel.Warning,
                Source = "System",
            };
            Manager.Post(item, true);
        }

        public static void PostSoundMessage(string message) => LOG.Info("sound: " + message);

        public static void PostWarningLog(string module, string message, int depth = 0)
        {
            // The message is the only format argument, e.g. a DefaultWarning defined as "{0}"
            // yields the message itself.
            PostMessage(module, EventEnum.DefaultWarning, message);
        }

        /// <summary>
        /// The last alarm not yet cleared, or null.
        /// </summary>
        public static EventItem GetAlarmEvent() => Manager.LastAlarm();

        public static void ClearAlarmEvent() => Manager.ClearAlarms();
    }
}
