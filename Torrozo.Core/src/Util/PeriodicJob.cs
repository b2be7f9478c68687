/*
 * Runs a job on a background thread of its own, once per period, with the period waited out before
 * each call.
 */
using System;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.Util
{
    /// <summary>
    /// Calls the job every period on its own thread until Stop, or until the job returns false.
    /// </summary>
    public class PeriodicJob
    {
        private readonly int _periodMs;
        private readonly Func<bool> _job;
        private readonly string _name;
        private ManualResetEvent _stop;

        public PeriodicJob(int periodMs, Func<bool> job, string name, bool isStartNow = false)
        {
            _periodMs = periodMs;
            _job = job;
            _name = name;
            if (isStartNow)
                Start();
        }

        public void Start()
        {
            lock (this)
            {
                // While a run is registered, Start does nothing; a job that ended by answering
                // false stays registered until Stop.
                if (_stop != null)
                    return;
                // Each run gets its own stop event, so after Stop a new Start makes a fresh thread
                // while the old one ends on its own signal.
                var stop = _stop = new ManualResetEvent(false);
                new Thread(() => Run(stop)) { Name = _name, IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                _stop?.Set();
                _stop = null;
            }
        }

        private void Run(ManualResetEvent stop)
        {
            while (!stop.WaitOne(_periodMs))
            {
                try
                {
                    if (!_job())
                        break;
                }
                catch (Exception ex)
                {
                    // A throwing job is logged and called again next period.
                    LOG.Write(ex);
                }
            }
        }
    }
}
