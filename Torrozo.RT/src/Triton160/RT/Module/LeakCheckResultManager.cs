/*
 * Stores and deletes leak check results in the leak_check_data table through DB, each row keyed by
 * a new Guid.
 */
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;

namespace Torrozo.Triton160.RT.Module
{
    /// <summary>
    /// Leak check results in leak_check_data.
    /// </summary>
    public class LeakCheckResultManager
    {
        public void Initialize()
        {
            // Logs the row count at start; [0][0] is the single value of the count query.
            LOG.Info($"{DB.Query("SELECT count(*) FROM leak_check_data")[0][0]} leak check results kept");
        }

        /// <summary>
        /// Keeps one result; its id is what Delete takes.
        /// </summary>
        public string Save(double beginPressure, double endPressure, double leakRate, int checkTimeSeconds, string status)
        {
            // The id is made here rather than by the database, so Save can return it without a
            // second query.
            var id = Guid.NewGuid();
            DB.Execute("INSERT INTO leak_check_data(id, time, begin_pressure, end_pressure, leak_rate, check_time, status) " +
                       "VALUES(@p0, now(), @p1, @p2, @p3, @p4, @p5)",
                id, beginPressure, endPressure, leakRate, checkTimeSeconds, status);
            return id.ToString();
        }

        public void Delete(string id)
        {
            // Guid.Parse throws on text that is not a GUID, so pass ids as Save returned them.
            DB.Execute("DELETE FROM leak_check_data WHERE id = @p0", Guid.Parse(id));
        }
    }
}
