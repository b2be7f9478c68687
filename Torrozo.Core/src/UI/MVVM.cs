/*
 * Lets WPF view models show values the RT publishes through the query service. A view model marks
 * properties with [Subscription]. Each second its timer asks for all their keys in one call,
 * writes the answers into those properties, then raises PropertyChanged for every publicly
 * readable property not marked [IgnorePropertyChange]. GlobalObserver reads the auto mode each
 * second on its own job and reports only changes, and the remaining classes are small helpers for
 * commands and modal messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using Torrozo.Core.RT.Log;
using Torrozo.Core.WCF;

namespace Torrozo.Core.UI.MVVM
{
    /// <summary>
    /// The property shows the RT's published value "module.name".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SubscriptionAttribute : Attribute
    {
        /// <summary>
        /// Takes any name, such as an enum member, by its ToString: ("State", "PM") gives the key
        /// "PM.State".
        /// </summary>
        public SubscriptionAttribute(object name, string module) : this(name.ToString(), 0, module)
        {
        }

        /// <summary>
        /// With an empty module, the name is the whole key.
        /// </summary>
        public SubscriptionAttribute(string name, int index, string module)
        {
            Key = string.IsNullOrEmpty(module) ? name : module + "." + name;
        }

        public string Key { get; }
    }

    /// <summary>
    /// The view model raises no PropertyChanged for this member when it polls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IgnorePropertyChangeAttribute : Attribute
    {
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// The command is always executable, so its CanExecuteChanged handlers are never kept or
        /// called.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// A parameter that is not a T throws InvalidCastException.
        /// </summary>
        public void Execute(object parameter) => _execute((T)parameter);
    }

    /// <summary>
    /// Polls the RT every second for the values of its [Subscription] properties, sets them, and
    /// raises PropertyChanged for every property without [IgnorePropertyChange].
    /// </summary>
    public class UIViewModelBase : INotifyPropertyChanged
    {
        private readonly Dictionary<string, PropertyInfo> _subscriptions;
        private readonly string[] _notified;
        private readonly Timer _timer;
        private QueryDataClient _query;
        private int _polling;

        /// <summary>
        /// Raised by UpdateAllConfig: the program reads its settings again.
        /// </summary>
        public static event Action ConfigRequested;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }

        public ICommand InvokeCommand { get; set; }

        public UIViewModelBase(string name)
        {
            Name = name;
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Two properties with the same key make ToDictionary throw, so the constructor fails.
            _subscriptions = properties.Where(p => p.IsDefined(typeof(SubscriptionAttribute)))
                                       .ToDictionary(p => p.GetCustomAttribute<SubscriptionAttribute>().Key);
            _notified = properties.Where(p => p.GetMethod != null && p.GetMethod.IsPublic)
                                  .Where(p => !p.IsDefined(typeof(IgnorePropertyChangeAttribute)))
                                  .Select(p => p.Name)
                                  .ToArray();
            // The first poll comes one second after construction and each later one a second after
            // that, on a thread-pool thread, so PropertyChanged is raised off the UI thread.
            _timer = new Timer(state => Poll(), null, 1000, 1000);
        }

        private void Poll()
        {
            // A tick that arrives while the previous poll still runs returns at once instead of
            // overlapping it.
            if (Interlocked.Exchange(ref _polling, 1) == 1)
                return;
            try
            {
                // The channel is made on first use and dropped after any failure, so the next tick
                // connects again.
                _query = _query ?? new QueryDataClient(WcfServiceManager.CreateClient<IQueryDataService>("QueryDataService"));
                var keys = _subscriptions.Keys.ToList();
                var values = _query.PollData(keys);
                // Answers are matched to keys by position, since PollData returns them in the
                // keys' order; fewer values than keys throws and the poll is abandoned.
                var data = Enumerable.Range(0, keys.Count).ToDictionary(i => keys[i], i => values[i]);
                InvokeBeforeUpdateProperty(data);
                // A null answer is skipped for a value-type property, which keeps its previous
                // value.
                foreach (var item in data.Where(d => d.Value != null || !_subscriptions[d.Key].PropertyType.IsValueType))
                    _subscriptions[item.Key].SetValue(this, item.Value);
                // Every listed property is announced on each poll, whether or not its value
                // changed.
                foreach (var name in _notified)
                    InvokePropertyChanged(name);
            }
            catch (Exception ex)
            {
                _query = null;
                LOG.Error(Name + " poll failed", ex);
            }
            finally
            {
                _polling = 0;
            }
        }

        protected virtual void InvokeBeforeUpdateProperty(Dictionary<string, object> data)
        {
        }

        /// <summary>
        /// The event is static, so its handlers hear a request from any view model.
        /// </summary>
        protected void UpdateAllConfig() => ConfigRequested?.Invoke();

        public void InvokePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Torrozo.Core.Observer
{
    using Torrozo.Core.Util;

    /// <summary>
    /// Watches the RT's auto/manual mode ("PM.AutoMode") and raises OnIsAutoRaiseChanged when it
    /// changes, and once with the first value read.
    /// </summary>
    public class GlobalObserver
    {
        private static readonly Lazy<GlobalObserver> _instance = new Lazy<GlobalObserver>(() => new GlobalObserver());
        private readonly PeriodicJob _job;
        private QueryDataClient _query;
        private bool? _isAuto;

        public static GlobalObserver Instance => _instance.Value;

        public event Action<bool> OnIsAutoRaiseChanged;

        private GlobalObserver()
        {
            // Starts at once; the first read happens one period, 1000 ms, after construction.
            _job = new PeriodicJob(1000, Watch, "GlobalObserver", true);
        }

        private bool Watch()
        {
            try
            {
                _query = _query ?? new QueryDataClient(WcfServiceManager.CreateClient<IQueryDataService>("QueryDataService"));
                // A null answer throws on the cast and is handled like a lost connection.
                var isAuto = (bool)_query.GetData("PM.AutoMode");
                // _isAuto starts null, so the first successful read always differs and raises the
                // event; a handler added later hears only later changes.
                if (isAuto != _isAuto)
                {
                    _isAuto = isAuto;
                    OnIsAutoRaiseChanged?.Invoke(isAuto);
                }
            }
            catch (Exception ex)
            {
                _query = null;
                LOG.Error("auto mode not read", ex);
            }
            // Answers true even after a failure, so the job keeps watching.
            return true;
        }
    }
}

namespace Torrozo.Core.UI.Control.Message
{
    using System.Windows;

    public static class WPFMessageBox
    {
        /// <summary>
        /// Shows a modal box and returns when the user closes it.
        /// </summary>
        public static void ShowError(string message) => MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

        public static void ShowInformation(string message)
        {
            MessageBox.Show(message, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
