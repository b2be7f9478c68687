using Torrozo.Core.WCF;

namespace Torrozo.Triton160.UI.Wcf
{
    /// <summary>
    /// The RT's services at the addresses of the screen's config. Each channel opens on its first
    /// use: under Mono a connected channel that sends nothing holds up the service's next client.
    /// </summary>
    public class WcfClient
    {
        private QueryDataClient _query;
        private IInvokeService _invoker;
        private IRecipeService _recipe;

        public QueryDataClient Query
        {
            get { return _query ?? (_query = new QueryDataClient(WcfServiceManager.CreateClient<IQueryDataService>("QueryDataService"))); }
        }

        public IInvokeService Invoker => _invoker ?? (_invoker = WcfServiceManager.CreateClient<IInvokeService>("InvokeService"));

        public IRecipeService Recipe => _recipe ?? (_recipe = WcfServiceManager.CreateClient<IRecipeService>("RecipeService"));

        public bool InvokeService_DoOperation(string operationName, params object[] args) => Invoker.DoOperation(operationName, args);
    }
}
