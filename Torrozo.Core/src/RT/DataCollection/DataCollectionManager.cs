using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DataCollection
{
    /// <summary>
    /// What the program records: the DATA keys and how often.
    /// </summary>
    public interface IDataCollectionCallback
    {
        IEnumerable<string> GetKeys();

        int PeriodMs { get; }
    }

    /// <summary>
    /// Records the named DATA values, one row a period, into data_collection.
    /// </summary>
    public class DataCollectionManager
    {
        private PeriodicJob _job;

        public void Initialize(IDataCollectionCallback callback)
        {
            _job = new PeriodicJob(callback.PeriodMs, () =>
            {
                var values = callback.GetKeys().ToDictionary(key => key, DATA.Poll);
                DB.Execute("INSERT INTO data_collection(time, data) VALUES(now(), CAST(@p0 AS jsonb))",
                    JsonConvert.SerializeObject(values));
                return true;
            }, "DataCollection", true);
        }

        public void Terminate() => _job?.Stop();
    }
}
