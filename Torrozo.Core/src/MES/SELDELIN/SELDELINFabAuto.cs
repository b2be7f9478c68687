/*
 * Connects one fab's MES over HTTP and logs process data for a job. GetRecipeByMultipleLot queries
 * recipes for several lots with one GET, and SaveMachineErrorRecord and SaveMachineStatusRecord
 * post JSON lists. During a job, StartJobRecord, the timer callback and EndJobRecord each add
 * sample rows. An export then writes those rows as CSV to a local Logs folder and to a configured
 * path. All job state is in static fields, so every instance shares one job at a time, and a
 * second start returns false until EndJobRecord runs.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Torrozo.Core.MES.SELDELIN
{
    /// <summary>
    /// One CSV row per sample. StartTime is set only on the row added by StartJobRecord, and
    /// EndTime only on the row added by EndJobRecord.
    /// </summary>
    public class JobRecord
    {
        public string LotId { get; set; }
        public string MachineNumber { get; set; }
        public string MachineType { get; set; }
        public string OperatorId { get; set; }
        public string RecipeName { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string OxygenConcentration { get; set; }
        public string ChamberPressure { get; set; }
        public string Power { get; set; }

        public string Operation { get; set; }
    }

    public class RequestMachineErrorRecord
    {
        public string LotId { get; set; }
        public string MachineNumber { get; set; }
        public string MachineType { get; set; }
        public string RecipeName { get; set; }

        public string ErrorMessage { get; set; }
    }

    public class RequestMachineStatusRecord
    {
        public string MachineNumber { get; set; }
        public string MachineType { get; set; }
        public string UploadTime { get; set; }

        public string ColorName { get; set; }

        public string Status { get; set; }
    }

    public class RequestRecipe
    {
        public string LotId { get; set; }
        public string MachineNumber { get; set; }
        public string MachineType { get; set; }
    }

    public class ResponseRecipe
    {
        public string LotId { get; set; }
        public string DeviceName { get; set; }
        public string RecipeName { get; set; }
        public int ComponentQty { get; set; }

        public string Operation { get; set; }
    }

    /// <summary>
    /// Status is a numeric code, and Data holds the recipes returned for the queried lots.
    /// </summary>
    public class ResponseResult
    {
        public string Message { get; set; }
        public int Status { get; set; }
        public List<ResponseRecipe> Data { get; set; }
    }

    public class SELDELINFabAuto : FabAutoComm
    {
        /// <summary>
        /// Static, so a job started through one instance can be ended through another, such as a
        /// fresh one from tnt.SelectFab.
        /// </summary>
        private static bool jobStart = false;
        private static PeriodicJob _timer;
        private static string m_LotId;
        private static string m_RecipeName;
        private static string m_machineNumber;
        private static string m_machineType;
        private static string m_wanPanPath;
        private static string m_operation;
        private static string m_operatorId;
        /// <summary>
        /// Null until the first StartJobRecord, then reused and cleared for each job.
        /// </summary>
        private static List<JobRecord> records;
        /// <summary>
        /// The task of the last export, which StartJobRecord waits on.
        /// </summary>
        private static Task _export;

        /// <summary>
        /// Returns null when the reply is empty or cannot be parsed. Because HttpGet returns
        /// string.Empty on failure, a network error also ends as null here.
        /// </summary>
        public override ResponseResult GetRecipeByMultipleLot(List<string> list, string machineNumber, string machineType, string webApi)
        {
            var requestRecipes = new List<RequestRecipe>();

            foreach (var item in list)
            {
                RequestRecipe requestRecipe = new RequestRecipe();
                requestRecipe.LotId = item;
                requestRecipe.MachineNumber = machineNumber;
                requestRecipe.MachineType = machineType;
                requestRecipes.Add(requestRecipe);
            }
            // The JSON array goes into the query string URL-encoded. For lots L1 and L2 it reads
            // strQuery=[{"LotId":"L1",...},{"LotId":"L2",...}] once decoded.
            var url = webApi + "/api/mes/GetRecipeByMultipleLot?strQuery={0}";           
            var requestData = JsonConvert.SerializeObject(requestRecipes);
            // The logged URL carries the raw JSON, while the request below escapes it with
            // Uri.EscapeDataString.
            LOG.Info("GetRecipeByMultipleLot|" + string.Format(url, requestData) );
            string results = HttpClient.HttpGet(string.Format(url, Uri.EscapeDataString(requestData)));

            LOG.Info("GetRecipeByMultipleLot|" + results);

            if (!string.IsNullOrEmpty(results))
            {
                try
                {
                    ResponseResult responseResult = JsonConvert.DeserializeObject<ResponseResult>(results);
                    return responseResult;
                }
                catch (Exception)
                {
                    return null;
                }
                      
            }
            return null;
            
        }

    
        /// <summary>
        /// Returns true whenever PostResponse does not throw, even for a non-success status. In
        /// that case the reply body is empty and is only logged. The web API base address is read
        /// from configuration on every call.
        /// </summary>
        public override bool SaveMachineErrorRecord(List<RequestMachineErrorRecord> requestRecords)
        {
          
            try
            {
                var postDataStr = JsonConvert.SerializeObject(requestRecords);
                string uploadAddress = Core.RT.SCCore.SC.GetSCString("System_SELDELINWebapi").Value + "/api/mes/SaveMachineErrorRecord";
                var statusCode = string.Empty;
               

                var response = HttpClient.PostResponse(uploadAddress, postDataStr, out statusCode);
                LOG.Info("MES|ErrorResponse|" + response);
                return true;
            }
            catch (Exception ex)
            {
                LOG.Info("MES|ErrorResponse|" + ex.Message);
                return false;
            }
        }

        public override bool SaveMachineStatusRecord(int State)
        {
            var requestList = new List<RequestMachineStatusRecord>();
            RequestMachineStatusRecord requestMachineStatusRecord = new RequestMachineStatusRecord();
            // Idle is sent as idle with yellow, and Error as alarm with red. Every other value is
            // sent as running with green, including numbers outside PState.
            PState pState = (PState)State;
            string Status;
            string ColorName;
            switch (pState)
            {
                case PState.Idle:
                    Status = "空闲";
                    ColorName = "黄色";
                    break;
                case PState.Error:
                    Status = "报警";
                    ColorName = "红色";
                    break;
                default:
                    Status = "运行";
                    ColorName = "绿色";
                    break;
            }
            requestMachineStatusRecord.Status = Status;
            requestMachineStatusRecord.MachineNumber = Core.RT.SCCore.SC.GetSCString("System_SELDELINMachineNumber").Value;
            requestMachineStatusRecord.ColorName = ColorName;
            requestMachineStatusRecord.MachineType = Core.RT.SCCore.SC.GetSCString("System_SELDELINMachineType").Value;
            // Local time in the current culture's default format, as are StartTime and EndTime in
            // the job rows.
            requestMachineStatusRecord.UploadTime = DateTime.Now.ToString();
            requestList.Add(requestMachineStatusRecord);
            try
            {
                var postDataStr = JsonConvert.SerializeObject(requestList);
                string uploadAddress = Core.RT.SCCore.SC.GetSCString("System_SELDELINWebapi").Value + "/api/mes/SaveMachineStatusRecord";
                LOG.Info("SaveMachineStatusRecord|" + pState.ToString());

                var statusCode = string.Empty;

                #region request

                //MachineNumber  机台编号
                //MachineType 机台类型
                //Status 机台状态
                //ColorName  机台状态名称
                //UploadTime  上传时间

                #endregion

                var response = HttpClient.PostResponse(uploadAddress, postDataStr, out statusCode);
                // As in SaveMachineErrorRecord, true only means that no exception occurred.
                return true;
            }
            catch (Exception ex)
            {
                LOG.Info("MES|ErrorResponse|" + ex.Message);
                return false;
            }
        }

        public override bool StartJobRecord(string lotId = "", string recipeName = "", string operation="", string operatorId = "")
        {

            LOG.Info("StartJobRecord|start|" + lotId+ "|" +recipeName);
            // A start while a job runs leaves that job's fields and rows untouched.
            if (jobStart)
                return false;
            // The previous job's export reads the lot id and the rows, so it finishes first.
            _export?.Wait();

            jobStart = true;
            m_LotId = lotId;
            m_RecipeName = recipeName;
            m_operation = operation;
            m_operatorId = operatorId;
            if (records == null)
            {
                records = new List<JobRecord>();
            }
            else
                records.Clear();
           
            // The first row, the only one that has StartTime.
            work(start: true, end: false);
         
            // A new PeriodicJob is made for each job with OnTimer as its callback, and each call
            // adds one sample row. EndJobRecord stops it.
            _timer = new PeriodicJob(30000, OnTimer, "DBJob", true);
            _timer.Start();
            return true;

        }

        private bool OnTimer()
        {
            return work();
        }

        /// <summary>
        /// Builds one row from the static job fields and three analog input readings stored as
        /// text, and always returns true. Machine number and type come from configuration the first
        /// time and stay cached in static fields for later jobs.
        /// </summary>
        private bool work(bool start=false,bool end=false)
        {
            LOG.Info("work |0");
            if (string.IsNullOrEmpty(m_machineNumber))
                m_machineNumber = Core.RT.SCCore.SC.GetSCString("System_SELDELINMachineNumber").Value;
            if (string.IsNullOrEmpty(m_machineType))
                m_machineType = Core.RT.SCCore.SC.GetSCString("System_SELDELINMachineType").Value;
          
            JobRecord jobRecord = new JobRecord();
            if (start)
                jobRecord.StartTime = DateTime.Now.ToString();
            if (end)
                jobRecord.EndTime = DateTime.Now.ToString();

            jobRecord.ChamberPressure = Core.RT.IOCore.IO.AI["AI_Chamber_real_pressure_fb_"].Value.ToString();
            jobRecord.OxygenConcentration = Core.RT.IOCore.IO.AI["AI_MFC1_real_flow__fb"].Value.ToString();
            jobRecord.Power = Core.RT.IOCore.IO.AI["AI_RF_forward_power_fb"].Value.ToString();
            jobRecord.LotId = m_LotId;
            jobRecord.MachineNumber = m_machineNumber;
            jobRecord.MachineType = m_machineType;
            jobRecord.RecipeName = m_RecipeName;
            jobRecord.Operation = m_operation;
            jobRecord.OperatorId = m_operatorId;
            records.Add(jobRecord);
            return true;
        }


        public override void EndJobRecord()
        {
           
            LOG.Info("EndJobRecord|");
            // Without a running job this does nothing, so a repeated EndJobRecord adds no row and
            // exports nothing.
            if (!jobStart)
                return;
            jobStart = false;
            // The closing row, the only one that has EndTime, added before the timer stops.
            work(start:false, end: true);
            if (_timer != null)
                _timer.Stop();

            // saveToWanpan assigns _export before its first await. The task is therefore set when
            // EndJobRecord returns, and a following StartJobRecord waits on it.
            saveToWanpan();
        }

        /// <summary>
        /// async void, so EndJobRecord returns before the files are written, and the caller cannot
        /// observe an error; the next StartJobRecord waits for it. Both export methods catch their
        /// own exceptions, so records is cleared even if one write fails.
        /// </summary>
        private async void saveToWanpan()
        {
            // Task.Run moves the file writing off the caller's thread. The local copy is written
            // first, then the copy at the configured path.
            await (_export = Task.Run(() =>
            {
                Export2CsvLocalFile();
                Export2CsvWanPanFile();
                records.Clear();
            }));

        }
        private void Export2CsvLocalFile()
        {
            try
            {
                // The relative name resolves against the process's current directory. If the
                // folder is missing, the StreamWriter throws and only the message is logged.
                DirectoryInfo directoryInfo = new DirectoryInfo("Logs");
                // Example: lot id "L01/02/" becomes "L01-02-", then "L01-02.csv". The copy at the
                // configured path uses the same name.
                string fileName = m_LotId.Replace("/", "-").TrimEnd('-') + ".csv";
                string filePath = Path.Combine(directoryInfo.FullName, fileName);
                LOG.Info("Export2CsvLocalFile" + filePath);
                // false overwrites any file of the same name, so a rerun of the same lot replaces
                // its earlier rows. Encoding.UTF8 writes a byte order mark first.
                using (StreamWriter sw = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    // The header columns follow the order of the writes below: lot, operation,
                    // operator id, machine number, machine type, recipe, start time, end time,
                    // oxygen concentration, chamber pressure and power.
                    sw.Write("【批号】,【工序】,【作业员ID】,【机台号】,【机台类型】,【程序名称】,【开始时间】,【结束时间】,【氧气浓度】,【腔体压力】,【功率】");
                    sw.WriteLine();
                    foreach (var item in records)
                    {
                        // Trailing slashes are trimmed from the lot id. Every field is written as
                        // it stands, without quoting.
                        sw.Write(item.LotId.TrimEnd('/'));
                        sw.Write(",");
                        sw.Write(item.Operation);
                        sw.Write(",");
                        sw.Write(item.OperatorId);
                        sw.Write(",");
                        sw.Write(item.MachineNumber);
                        sw.Write(",");
                        sw.Write(item.MachineType);
                        sw.Write(",");
                        sw.Write(item.RecipeName);
                        sw.Write(",");
                        sw.Write(item.StartTime);
                        sw.Write(",");
                        sw.Write(item.EndTime);
                        sw.Write(",");
                        sw.Write(item.OxygenConcentration);
                        sw.Write(",");
                        sw.Write(item.ChamberPressure);
                        sw.Write(",");
                        sw.Write(item.Power);
                        // Rows end with "\n", while the header line ends with WriteLine, which
                        // writes Environment.NewLine.
                        sw.Write("\n");
                    }
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                LOG.Info(ex.Message);
            }


        }

        private void Export2CsvWanPanFile()
        {

            try
            {
                // Read from configuration on the first export, then cached in a static field for
                // later jobs.
                if (string.IsNullOrEmpty(m_wanPanPath))
                    m_wanPanPath = Core.RT.SCCore.SC.GetSCString("System_SELDELINWanPan").Value;

                string fileName = m_LotId.Replace("/", "-").TrimEnd('-') + ".csv";
                string filePath = Path.Combine(m_wanPanPath, fileName);
              
                LOG.Info("Export2CsvWanPanFile" + filePath);



                // Same layout as the local file, so a column change has to be made in both
                // methods.
                using (StreamWriter sw = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    sw.Write("【批号】,【工序】,【作业员ID】,【机台号】,【机台类型】,【程序名称】,【开始时间】,【结束时间】,【氧气浓度】,【腔体压力】,【功率】");
                    sw.WriteLine();
                    foreach (var item in records)
                    {
                        sw.Write(item.LotId.TrimEnd('/'));
                        sw.Write(",");
                        sw.Write(item.Operation);
                        sw.Write(",");
                        sw.Write(item.OperatorId);
                        sw.Write(",");
                        sw.Write(item.MachineNumber);
                        sw.Write(",");
                        sw.Write(item.MachineType);
                        sw.Write(",");
                        sw.Write(item.RecipeName);
                        sw.Write(",");
                        sw.Write(item.StartTime);
                        sw.Write(",");
                        sw.Write(item.EndTime);
                        sw.Write(",");
                        sw.Write(item.OxygenConcentration);
                        sw.Write(",");
                        sw.Write(item.ChamberPressure);
                        sw.Write(",");
                        sw.Write(item.Power);
                        sw.Write("\n");
                    }
                    sw.Close();
                }

            }
            catch (Exception ex)
            {

                LOG.Info(ex.Message);
            }
        }
    }
}
