using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.WCF
{
    [ServiceContract]
    public interface IInvokeService
    {
        [OperationContract]
        bool DoOperation(string operationName, params object[] args);
    }

    /// <summary>
    /// Published values travel in this box: Mono's WCF finds the device data types and the last
    /// alarm's EventItem through its [KnownType]s, and reads no ServiceKnownType.
    /// </summary>
    [DataContract]
    [KnownType(typeof(AITValveData))]
    [KnownType(typeof(AITMfcData))]
    [KnownType(typeof(AITRfData))]
    [KnownType(typeof(AITPumpData))]
    [KnownType(typeof(AITBoostPumpData))]
    [KnownType(typeof(AITThrottleValveData))]
    [KnownType(typeof(AITPressureMeterData))]
    [KnownType(typeof(AITSensorData))]
    [KnownType(typeof(List<string>))]
    [KnownType(typeof(EventItem))]
    public class DataBox
    {
        [DataMember]
        public object Value { get; set; }

        [DataMember]
        public object[] Values { get; set; }
    }

    [ServiceContract]
    public interface IQueryDataService
    {
        /// <summary>
        /// A published DATA value, or null.
        /// </summary>
        [OperationContract]
        DataBox GetData(string key);

        /// <summary>
        /// The values of the keys, in their order.
        /// </summary>
        [OperationContract]
        DataBox PollData(List<string> keys);

        /// <summary>
        /// A system setting's value.
        /// </summary>
        [OperationContract]
        object GetConfig(string name);
    }

    /// <summary>
    /// The query service with its values taken out of their boxes.
    /// </summary>
    public class QueryDataClient
    {
        private readonly IQueryDataService _service;

        public QueryDataClient(IQueryDataService service)
        {
            _service = service;
        }

        public object GetData(string key) => _service.GetData(key).Value;

        public object[] PollData(List<string> keys) => _service.PollData(keys).Values;

        public object GetConfig(string name) => _service.GetConfig(name);
    }

    [ServiceContract]
    public interface IRecipeService
    {
        [OperationContract]
        string GetXmlRecipeList(string module, bool includeUsedRecipe);

        [OperationContract]
        string GetRecipeByBarcode(string module, string barcode);
    }

    [ServiceContract]
    public interface IAccountService
    {
        [OperationContract]
        bool Login(string userName, string password);
    }

    /// <summary>
    /// Hosts each service over net.tcp at the address the program's config gives under the
    /// service's name (one port a service: Mono does not share a port between hosts), for as many
    /// screens' sessions as connect (Mono's own limit is 10).
    /// </summary>
    public class WcfServiceManager
    {
        private readonly List<ServiceHost> _hosts = new List<ServiceHost>();

        public static NetTcpBinding Binding => new NetTcpBinding(SecurityMode.None)
        {
            MaxReceivedMessageSize = 16 * 1024 * 1024,
            ReceiveTimeout = TimeSpan.MaxValue,
        };

        public static string Address(string serviceName) => ConfigurationManager.AppSettings[serviceName];

        public void Initialize(params Type[] serviceTypes)
        {
            foreach (var type in serviceTypes)
            {
                var contract = type.GetInterfaces().First(i => i.IsDefined(typeof(ServiceContractAttribute), false));
                var host = new ServiceHost(type);
                host.AddServiceEndpoint(contract, Binding, Address(type.Name));
                host.Description.Behaviors.Add(new ServiceThrottlingBehavior
                {
                    MaxConcurrentSessions = 1000,
                    MaxConcurrentInstances = 1000,
                    MaxConcurrentCalls = 100,
                });
                host.Open();
                _hosts.Add(host);
                LOG.Info($"WCF {contract.Name} at {Address(type.Name)}");
            }
        }

        /// <summary>
        /// A client of the service at its configured address.
        /// </summary>
        public static T CreateClient<T>(string serviceName)
        {
            return new ChannelFactory<T>(Binding, Address(serviceName)).CreateChannel();
        }

        public void Terminate()
        {
            foreach (var host in _hosts)
                host.Abort();
            _hosts.Clear();
        }
    }
}
