using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.WCF
{
    [ServiceContract]
    public interface IInvokeService
    {
        [OperationContract]
        bool DoOperation(string operationName, params object[] args);
    }

    [ServiceContract]
    [ServiceKnownType(typeof(AITValveData))]
    [ServiceKnownType(typeof(AITMfcData))]
    [ServiceKnownType(typeof(AITRfData))]
    [ServiceKnownType(typeof(AITPumpData))]
    [ServiceKnownType(typeof(AITBoostPumpData))]
    [ServiceKnownType(typeof(AITThrottleValveData))]
    [ServiceKnownType(typeof(AITPressureMeterData))]
    [ServiceKnownType(typeof(AITSensorData))]
    [ServiceKnownType(typeof(List<string>))]
    public interface IQueryDataService
    {
        /// <summary>
        /// A published DATA value, or null.
        /// </summary>
        [OperationContract]
        object GetData(string key);

        [OperationContract]
        Dictionary<string, object> PollData(List<string> keys);

        /// <summary>
        /// A system setting's value.
        /// </summary>
        [OperationContract]
        object GetConfig(string name);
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
    /// service's name (one port a service: Mono does not share a port between hosts).
    /// </summary>
    public class WcfServiceManager
    {
        private readonly List<ServiceHost> _hosts = new List<ServiceHost>();

        public static NetTcpBinding Binding => new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 16 * 1024 * 1024, ReceiveTimeout = TimeSpan.MaxValue };

        public static string Address(string serviceName) => ConfigurationManager.AppSettings[serviceName];

        public void Initialize(params Type[] serviceTypes)
        {
            foreach (var type in serviceTypes)
            {
                var contract = type.GetInterfaces().First(i => i.IsDefined(typeof(ServiceContractAttribute), false));
                var host = new ServiceHost(type);
                host.AddServiceEndpoint(contract, Binding, Address(type.Name));
                host.Open();
                _hosts.Add(host);
                LOG.Info($"WCF {contract.Name} at {Address(type.Name)}");
            }
        }

        public void Terminate()
        {
            foreach (var host in _hosts)
                host.Abort();
            _hosts.Clear();
        }
    }
}
