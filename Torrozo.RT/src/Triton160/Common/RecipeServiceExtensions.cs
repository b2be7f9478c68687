/*
 * Lets callers name the module with a ModuleName instead of a string; each overload forwards to
 * the IRecipeService method of the same name with the module's ToString() text.
 */
using Torrozo.Core.WCF;

namespace Torrozo.Triton160.Common
{
    /// <summary>
    /// The recipe service asked by module name.
    /// </summary>
    public static class RecipeServiceExtensions
    {
        public static string GetXmlRecipeList(this IRecipeService service, ModuleName module, bool includeUsedRecipe)
        {
            return service.GetXmlRecipeList(module.ToString(), includeUsedRecipe);
        }

        public static string GetRecipeByBarcode(this IRecipeService service, ModuleName module, string barcode)
        {
            return service.GetRecipeByBarcode(module.ToString(), barcode);
        }
    }
}
