using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;

namespace Torrozo.Core.RT.Routine
{
    /// <summary>
    /// A routine's answer: still running, done, failed or timed out. Process.Monitor's CLEAR
    /// ("recipe completed") and TMO ("error") are DONE and FAIL.
    /// </summary>
    public enum Result
    {
        RUN,
        DONE,
        FAIL,
        TIMEOUT,
        CLEAR = DONE,
        TMO = FAIL,
    }

    /// <summary>
    /// A recipe run's status.
    /// </summary>
    public enum JobStatus
    {
        Created,
        Processing,
        Completed,
        Aborted,
    }

    public class CommonRoutine
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }

        protected void InitCommon()
        {
        }

        /// <summary>
        /// Stops every MFC ramp where it is.
        /// </summary>
        protected void StopRamp()
        {
            foreach (var mfc in IoDevice.All.OfType<IoMfc>())
                mfc.StopRamp();
        }
    }

    /// <summary>
    /// A routine run as a sequence of steps: each step's action runs once, then its condition is
    /// polled by Monitor until it holds (next step) or its time runs out (TIMEOUT). A step with no
    /// condition goes on as soon as its action is accepted; a Wait step lasts its time. A refused
    /// action fails the routine.
    /// </summary>
    public class SequenceRoutine : CommonRoutine
    {
        public static R_TRIG _trigExitMessage = new R_TRIG();

        protected class Step
        {
            public string Name;
            public Func<bool> Action;
            public Func<bool> Until;
            public double TimeoutMs;
        }

        private List<Step> _steps = new List<Step>();
        private int _index;
        private bool _actionDone;
        private Result _result = Result.DONE;
        private readonly DeviceTimer _timer = new DeviceTimer();

        protected static Step Do(string name, Func<bool> action, Func<bool> until = null, double timeoutMs = 5000)
        {
            return new Step { Name = name, Action = action, Until = until ?? (() => true), TimeoutMs = timeoutMs };
        }

        /// <summary>
        /// A step that lasts the given time once its action (none by default) is accepted.
        /// </summary>
        protected static Step Wait(string name, double ms, Func<bool> action = null)
        {
            return new Step { Name = name, Action = action ?? (() => true), TimeoutMs = ms };
        }

        /// <summary>
        /// Starts the steps and runs as far as they go now. A start that did not fail answers RUN:
        /// completion is for Monitor to report.
        /// </summary>
        protected Result Run(IEnumerable<Step> steps)
        {
            _steps = steps.ToList();
            _index = 0;
            _actionDone = false;
            _result = Result.RUN;
            var result = Monitor();
            return result == Result.DONE ? Result.RUN : result;
        }

        public Result Monitor()
        {
            while (_result == Result.RUN)
            {
                if (_index >= _steps.Count)
                    return _result = Result.DONE;
                var step = _steps[_index];
                if (!_actionDone)
                {
                    _actionDone = true;
                    _timer.Start(step.TimeoutMs);
                    if (!step.Action())
                        return Stop(Result.FAIL, step, "was refused");
                }
                if (step.Until == null ? !_timer.IsTimeout() : !step.Until())
                {
                    if (step.Until != null && _timer.IsTimeout())
                        return Stop(Result.TIMEOUT, step, "timed out");
                    return Result.RUN;
                }
                _index++;
                _actionDone = false;
            }
            return _result;
        }

        private Result Stop(Result result, Step step, string what)
        {
            EV.PostMessage(Module, EventEnum.DefaultWarning, $"{Name}: {step.Name} {what}");
            return _result = result;
        }

        /// <summary>
        /// Stops the steps where they are.
        /// </summary>
        public virtual Result Abort()
        {
            _result = Result.FAIL;
            return Result.DONE;
        }

        public bool Initialize()
        {
            InitCommon();
            return true;
        }
    }
}
