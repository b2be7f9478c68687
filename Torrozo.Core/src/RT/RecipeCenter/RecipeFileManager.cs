using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.RecipeCenter
{
    /// <summary>
    /// What the program adds to the recipe check: its own rules on the parsed recipe.
    /// </summary>
    public interface IRecipeFileContext
    {
        bool CheckRecipe(string content, out List<string> errors);
    }

    /// <summary>
    /// Recipe files under Recipes/&lt;module&gt;/&lt;name&gt;.rcp beside the program; edited running
    /// recipes are kept under Recipes/History/&lt;module&gt;.
    /// </summary>
    public class RecipeFileManager : Singleton<RecipeFileManager>
    {
        private IRecipeFileContext _context;

        public static string RecipeRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recipes");

        public void Initialize(IRecipeFileContext context)
        {
            _context = context;
            Directory.CreateDirectory(RecipeRoot);
        }

        private static string FileOf(string module, string name) => Path.Combine(RecipeRoot, module, name + ".rcp");

        /// <summary>
        /// The recipe's content, or an empty string when it can not be read.
        /// </summary>
        public string LoadRecipe(string module, string name, bool writeLog)
        {
            try
            {
                return File.ReadAllText(FileOf(module, name));
            }
            catch (Exception ex)
            {
                if (writeLog)
                    LOG.Info($"recipe {module}/{name} not loaded: {ex.Message}");
                return string.Empty;
            }
        }

        public bool CheckRecipe(string module, string content, out List<string> errors)
        {
            return _context.CheckRecipe(content, out errors);
        }

        public IEnumerable<string> GetRecipes(string module, bool includeHistory)
        {
            var folder = Path.Combine(RecipeRoot, module);
            if (!Directory.Exists(folder))
                return new List<string>();
            return Directory.GetFiles(folder, "*.rcp").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// The recipe list as XML: &lt;Recipes&gt;&lt;Recipe Name=".." Barcode=".."/&gt;...&lt;/Recipes&gt;.
        /// </summary>
        public string GetXmlRecipeList(string module, bool includeHistory)
        {
            return new XElement("Recipes", GetRecipes(module, includeHistory).Select(name =>
                new XElement("Recipe", new XAttribute("Name", name), new XAttribute("Barcode", Barcode(module, name))))).ToString();
        }

        /// <summary>
        /// The name of the recipe whose head carries the barcode, or an empty string.
        /// </summary>
        public string GetRecipeByBarcode(string module, string barcode)
        {
            return GetRecipes(module, false).FirstOrDefault(name => Barcode(module, name) == barcode) ?? string.Empty;
        }

        private string Barcode(string module, string name)
        {
            Recipe.Recipe.Parse(LoadRecipe(module, name, false), out var head, out _);
            return head?.Barcode ?? string.Empty;
        }

        public void SaveRecipeHistory(string module, string name, string content, bool writeLog)
        {
            var folder = Path.Combine(RecipeRoot, "History", module);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".rcp"), content);
            if (writeLog)
                LOG.Info($"recipe history {module}/{name} saved");
        }
    }
}
