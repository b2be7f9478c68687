/*
 * Talks to one fab's MES through form POSTs and JSON replies. GetRecipeByLot fetches each lot's
 * record, keeps the replies and returns the first reply's runcard recipe. CheckIn then posts the
 * lots, the components and tags from those replies, the user id and that recipe, and stores the
 * returned batch id. CheckOut sends that batch id back. The calls depend on that order through
 * shared fields. m_userId and m_lotList are public fields that the caller sets before CheckIn. A
 * failure makes these methods return string.Empty or false rather than throw.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
namespace Torrozo.Core.MES.JC
{
    /// <summary>
    /// Json.NET matches property names without regard to case by default, so the reply's data key
    /// binds here. Success and IsSuccess are bool here but string in CheckOutInformation.
    /// </summary>
    public class CheckInInformation
    {
        public bool Success { get; set; }
        public bool IsSuccess { get; set; }

        public Data data { get; set; }
        public string CreateTime { get; set; }
        public string MachineName { get; set; }
        public string UserId { get; set; }
        public string ClientIpAddress { get; set; }



        /// <summary>
        /// A nested type, separate from Torrozo.Core.MES.JC.Data. CheckIn reads only BATCHID.
        /// </summary>
        public class Data
        {
            public string BATCHID { get; set; }
            public string LOTS { get; set; }
            public string COMPONENTS { get; set; }
            public string QTYS { get; set; }

            public string PCS { get; set; }
            public string LOAD_TIME { get; set; }
        }

    }


    public class CheckOutInformation
    {
        public string Success { get; set; }
        public string IsSuccess { get; set; }
        public Data data { get; set; }
        public string CreateTime { get; set; }
        public string MachineName { get; set; }
        public string UserId { get; set; }
        public string ClientIpAddress { get; set; }
        public class Data
        {
            public string BatchID { get; set; }
        }
    }


    /// <summary>
    /// Lot replies are kept in m_lotInformationList, which GetRecipeByLot clears before each new
    /// batch of lots. CheckIn uses every stored reply.
    /// </summary>
    public class JCFabAuto : FabAutoComm
    {
        /// <summary>
        /// 指定用户ID
        /// </summary> 
        public string m_userId;


        private string m_recipe;

        private string m_batchID;

        /// <summary>
        /// CheckIn builds sLots from this list, in this order, not from the list given to
        /// GetRecipeByLot.
        /// </summary>
        public List<string> m_lotList = new List<string>();

        List<LotInformation> m_lotInformationList = new List<LotInformation>();


        public override string GetRecipeByLot(List<string> list)
        {
            try
            {
                // Cleared first so that replies from an earlier batch never reach CheckIn.
                m_lotInformationList.Clear();
                list.ForEach(x =>
               {
                   string URL = "http://api.lotservice.example/WIP/GetLotByLot";

                   IDictionary<string, string> parameters = new Dictionary<string, string>();
                   parameters.Add("lot", x);

                   var result = HttpClient.HttpPost(URL, parameters);
                   // A lot without a reply is skipped. The stored list can then be shorter than
                   // the input, and CheckIn sends fewer components and tags than lots.
                   if (result != "")  //判断是否有响应数据
                   {
                       var lotInformation = JsonConvert.DeserializeObject<LotInformation>(result); //获取响应数据（json）

                       m_lotInformationList.Add(lotInformation);
                   }
               });
                // Only the first stored reply supplies the recipe. If no lot got a reply, indexing
                // [0] throws, the catch returns string.Empty, and m_recipe keeps its earlier
                // value.
                m_recipe = m_lotInformationList[0].Data.Lot.RuncardRecipe;

                return m_recipe;
            }
            catch (Exception)
            {

                return string.Empty;
            }
         
        }


        public override bool CheckIn()
        {
            try
            {
                string URL = "http://automation.lotservice.example/API/WIP/CheckIn";
                IDictionary<string, string> parameters = new Dictionary<string, string>();
                var machineName = Dns.GetHostName();
                //拼装数据
                StringBuilder sLots = new StringBuilder();
                StringBuilder sComponents = new StringBuilder();
                StringBuilder sLotTags = new StringBuilder();

                m_lotInformationList.ForEach(lotInformation =>
                {
                    // The last reply is found by reference, so its components and tag get no
                    // trailing comma. Example: replies with components C1, C2 and C3 and tags T1
                    // and T2 give sComponents "C1,C2,C3" and sLotTags "T1,T2".
                    if (lotInformation == m_lotInformationList[m_lotInformationList.Count - 1])
                    {
                        var components = lotInformation.Data.Components;
                        components.ForEach(x =>
                        {
                            if (x == components[components.Count - 1])
                                sComponents.Append(x.ComponentID); //按照sys文档，components的相关数据末尾不需要带','
                            else
                                sComponents.Append(x.ComponentID + ',');
                        });
                        sLotTags.Append(lotInformation.Data.Lot.TAG);
                    }
                    else
                    {
                        lotInformation.Data.Components.ForEach(x =>
                        {
                            sComponents.Append(x.ComponentID + ',');
                        });

                        sLotTags.Append(lotInformation.Data.Lot.TAG + ',');
                    }
                });

                int lotCount = 0;
                m_lotList.ForEach(lot =>
                {
                    // The last lot is found by its position, so ["A","B","A"] gives "A,B,A".
                    if (++lotCount == m_lotList.Count)
                    {
                        sLots.Append(lot);
                    }
                    else
                    {
                        sLots.Append(lot + ',');
                    }
                });

                parameters.Add("equipmentName", machineName);
                parameters.Add("sLots", sLots.ToString());
                parameters.Add("sComponents", sComponents.ToString());
                parameters.Add("sLotTags", sLotTags.ToString());
                parameters.Add("userID", m_userId);
                // The value from the last GetRecipeByLot that got at least one reply.
                parameters.Add("recipe", m_recipe);

                var result = HttpClient.HttpPost(URL, parameters);
                if (result != "")  //判断是否有响应数据
                {
                    var response = JsonConvert.DeserializeObject<CheckInInformation>(result); //获取响应数据（json）
                    // Both flags must be true. Otherwise m_batchID keeps the batch of an earlier
                    // check-in.
                    if (!response.Success || !response.IsSuccess)
                        return false;

                    // Kept for CheckOut. A reply that is not JSON throws and returns false.
                    m_batchID = response.data.BATCHID;

                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Sends the batch id from the last successful CheckIn. True only when the reply's success
        /// flags are both "true".
        /// </summary>
        public override bool CheckOut()
        {
            try
            {
                string URL = "http://automation.lotservice.example/API/WIP/CheckOut";

                IDictionary<string, string> parameters = new Dictionary<string, string>();
                // m_batchID is null until a CheckIn succeeds.
                parameters.Add("batchID", m_batchID);
                parameters.Add("userId", m_userId);

                var result = HttpClient.HttpPost(URL, parameters);
                if (result != "")  //判断是否有响应数据
                {
                    var response = JsonConvert.DeserializeObject<CheckOutInformation>(result);
                    return string.Equals(response.Success, "true", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(response.IsSuccess, "true", StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
