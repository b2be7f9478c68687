/*
 * WCF service implementations the UI calls: InvokeService hands operation names to OP,
 * QueryDataService reads published DATA keys and SC settings, and RecipeService serves recipes
 * from RecipeFileManager.
 */
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Core.WCF;
using Torrozo.Triton160.Common;

namespace Torrozo.Triton160.RT.WCF
{
    public class InvokeService : IInvokeService
    {
        public bool DoOperation(string operationName, params object[] args) => OP.DoOperation(operationName, args);
    }

    public class QueryDataService : IQueryDataService
    {
        public DataBox GetData(string key) => new DataBox { Value = DATA.Poll(key) };

        /// <summary>
        /// Values come back in the order of keys: ["a", "b"] gives [Poll("a"), Poll("b")].
        /// </summary>
        public DataBox PollData(List<string> keys) => new DataBox { Values = keys.Select(DATA.Poll).ToArray() };

        public object GetConfig(string name) => SC.GetItemValue(name);
    }

    /// <summary>
    /// The RT has one recipe set, kept for module System; every module asking is served it.
    /// </summary>
    public class RecipeService : IRecipeService
    {
        public string GetXmlRecipeList(string module, bool includeUsedRecipe)
        {
            // The module argument is ignored; the System recipe set is returned for any module.
            return Singleton<RecipeFileManager>.Instance.GetXmlRecipeList(ModuleName.System.ToString(), includeUsedRecipe);
        }

        public string GetRecipeByBarcode(string module, string barcode)
        {
            // Same rule as the list: the barcode is looked up in the System recipe set whatever
            // module asks.
            return Singleton<RecipeFileManager>.Instance.GetRecipeByBarcode(ModuleName.System.ToString(), barcode);
        }
    }
}
