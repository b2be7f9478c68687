using System.Collections.Generic;
using Torrozo.Core.Account;
using Torrozo.Core.RT.Job;
using Torrozo.Core.RT.Recipe;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using Torrozo.Triton160.RT.Device;
using Torrozo.Triton160.RT.Module;
using Torrozo.Triton160.RT.Routine.PM;

namespace Torrozo.Triton160.RT.Routine.Process
{
    /// <summary>
    /// Loads the recipe a run is given, makes its job, and pumps the chamber down.
    /// </summary>
    public class PreProcess : PmRoutine
    {
        public PreProcess(string module, string name) : base(module, name)
        {
        }

        public string CurrentRecipeBaseName { get; private set; }
        public string CurrentRecipeRunningName { get; private set; }
        public string CurrentRecipeContent { get; private set; }
        public RecipeHead CurrentRecipeHead { get; private set; }
        public List<RecipeStep> CurrentRecipeStepList { get; private set; }
        public string CurrentLotName { get; private set; }
        public string CurrentJobName { get; private set; }
        public string CurrentUserId { get; private set; }

        /// <summary>
        /// Arguments: recipe name, recipe content, job id, lot, wafer.
        /// </summary>
        public Result LoadRecipe(object[] objs)
        {
            if (!Recipe.Parse((string)objs[1], out var head, out var steps))
                return Result.FAIL;
            CurrentRecipeBaseName = (string)objs[0];
            CurrentRecipeContent = (string)objs[1];
            CurrentRecipeHead = head;
            CurrentRecipeStepList = steps;
            CurrentLotName = (string)objs[3];
            CurrentUserId = AccountService.CurrentUser;
            CurrentRecipeRunningName = $"{System.DateTime.Now:yyyyMMddHHmmss}-{CurrentRecipeBaseName}";
            var job = Singleton<JobManager>.Instance.CreateJob((string)objs[2], CurrentRecipeBaseName, CurrentLotName, (string)objs[4]);
            CurrentJobName = string.IsNullOrEmpty((string)objs[2]) ? job.RecipeRunId.ToString() : (string)objs[2];
            PMEntity.Instance.CurrentRunningJob = job;
            return Result.DONE;
        }

        public Result Start(params object[] objs) => Run(PumpDown());
    }

    /// <summary>
    /// After a run: RF and gas off together, then the cycle purge.
    /// </summary>
    public class PostProcess : PmRoutine
    {
        public PostProcess(string module, string name) : base(module, name)
        {
        }

        public Result Start(params object[] objs)
        {
            var steps = new List<Step>();
            steps.Add(Do("RF and gas off", () => DeviceModel.Rf.Enable(false) & GasOff(), () => !DeviceModel.Rf.IsRfOn && IsGasOff, 10000));
            steps.AddRange(CyclePurge());
            return Run(steps);
        }

        /// <summary>
        /// RF and gas off and the purge valve closed at once.
        /// </summary>
        public override Result Abort()
        {
            base.Abort();
            var done = DeviceModel.Rf.Enable(false) & GasOff() & DeviceModel.ValveChamberPurge.TurnValve(false, out _);
            return done ? Result.DONE : Result.FAIL;
        }

        /// <summary>
        /// Rearms the completion message for the next run.
        /// </summary>
        public void Exit() => _trigExitMessage.CLK = false;
    }
}
