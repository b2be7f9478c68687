/*
 * Writes recipe-run history to the database: AddRecord inserts one row per event into
 * process_step_data, keyed by run id and stamped with the database's now(). The two Update methods
 * change the status or running recipe name of the run's existing process_data row. All three go
 * through Run, which logs and swallows any exception, so a database failure does not reach the run
 * being recorded.
 */
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Triton160.RT.Module.Server
{
    /// <summary>
    /// Stored by name through ToString, so renaming a member changes the text written for new
    /// records.
    /// </summary>
    public enum CarrierDataType
    {
        Process,
        RecipeAbort,
        FormulatedRunBeginStep,
        FormulatedRunEndStep,
        FormulatedRunPause,
        FormulatedRunContinue,
        FormulatedRunSkipStep,
        FormulatedRunUpdateRecipe,
    }

    /// <summary>
    /// Keeps what happens in a recipe run in process_step_data, and the run's status and running
    /// recipe name in process_data.
    /// </summary>
    public class ProcessRecorder : Singleton<ProcessRecorder>
    {
        public void AddRecord(Guid recipeRunId, CarrierDataType type, string value, string description)
        {
            Run(() => DB.Execute("INSERT INTO process_step_data(run_id, time, type, value, description) VALUES(@p0, now(), @p1, @p2, @p3)",
                recipeRunId, type.ToString(), value, description));
        }

        /// <summary>
        /// An UPDATE matching no run_id changes nothing and raises no error, so a run with no
        /// process_data row is silently not updated.
        /// </summary>
        public void UpdateProcessStatus(Guid recipeRunId, JobStatus status)
        {
            Run(() => DB.Execute("UPDATE process_data SET status = @p1 WHERE run_id = @p0", recipeRunId, status.ToString()));
        }

        public void UpdateProcessRecipeName(Guid recipeRunId, string runningRecipeName)
        {
            Run(() => DB.Execute("UPDATE process_data SET running_recipe_name = @p1 WHERE run_id = @p0", recipeRunId, runningRecipeName));
        }

        /// <summary>
        /// Catches every exception of the statement, logging it under one message; callers get no
        /// result to check.
        /// </summary>
        private static void Run(Action sql)
        {
            try
            {
                sql();
            }
            catch (Exception ex)
            {
                LOG.Error("process record not kept", ex);
            }
        }
    }
}
