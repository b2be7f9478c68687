/*
 * Keeps recipe runs in process_data. CreateJob inserts a row with a new run id, the default status
 * and the begin time. Each later set of JobResult or ProcessEndTime on the JobInfo writes status
 * and end time back through the JobManager singleton. Before Initialize and after Terminate no SQL
 * runs, and database errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Job
{
    /// <summary>
    /// One recipe run. Its result and end time are kept in process_data as they change.
    /// </summary>
    public class JobInfo
    {
        private JobStatus _jobResult;
        private DateTime _processEndTime;

        public Guid RecipeRunId { get; } = Guid.NewGuid();
        public DateTime ProcessBeginTime { get; set; } = DateTime.Now;

        public JobStatus JobResult
        {
            get { return _jobResult; }
            // Every set updates the row, even with an unchanged value, so setting the result and
            // then the end time makes two updates.
            set { _jobResult = value; Singleton<JobManager>.Instance.Save(this); }
        }

        public DateTime ProcessEndTime
        {
            get { return _processEndTime; }
            set { _processEndTime = value; Singleton<JobManager>.Instance.Save(this); }
        }
    }

    /// <summary>
    /// Keeps the recipe runs in process_data: a row when a job is created, its result and end time after.
    /// </summary>
    public class JobManager
    {
        private bool _running;

        public void Initialize() => _running = true;

        public void Terminate() => _running = false;

        public JobInfo CreateJob(string jobName, string recipeName, string lotName, string waferName)
        {
            var job = new JobInfo();
            Run(() => DB.Execute("INSERT INTO process_data(run_id, job_name, recipe_name, lot_id, wafer_id, status, process_begin_time) " +
                                 "VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                job.RecipeRunId, jobName, recipeName, lotName, waferName, job.JobResult.ToString(), job.ProcessBeginTime));
            // The job is returned even when the insert was skipped or failed; later updates then
            // match no row.
            return job;
        }

        internal void Save(JobInfo job)
        {
            // An end time never set, default(DateTime), is written as null.
            Run(() => DB.Execute("UPDATE process_data SET status = @p1, process_end_time = @p2 WHERE run_id = @p0",
                job.RecipeRunId, job.JobResult.ToString(), job.ProcessEndTime == default(DateTime) ? (object)null : job.ProcessEndTime));
        }

        private void Run(Action sql)
        {
            if (!_running)
                return;
            try
            {
                sql();
            }
            catch (Exception ex)
            {
                LOG.Error("job not kept in the database", ex);
            }
        }
    }
}
