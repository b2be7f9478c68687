using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Recipe;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Triton160.RT.Device;

namespace Torrozo.Triton160.RT
{
    /// <summary>
    /// A Triton160 recipe is valid when it parses and every command names a device operation and
    /// has a value; the value itself is not checked.
    /// </summary>
    public class RtRecipeFileContext : IRecipeFileContext
    {
        public bool CheckRecipe(string content, out List<string> errors)
        {
            errors = new List<string>();
            Recipe.Parse(content, out _, out var steps, errors);
            for (int i = 0; i < steps.Count; i++)
                foreach (var command in steps[i].RecipeCommands)
                {
                    if (!DEVICE.CanDo(command.Key))
                        errors.Add($"step {i + 1}: {command.Key} is not a device operation\r\n");
                    else if (string.IsNullOrWhiteSpace(command.Value))
                        errors.Add($"step {i + 1}: {command.Key} has no value\r\n");
                }
            return errors.Count == 0;
        }
    }

    /// <summary>
    /// The chamber's state and physical values, recorded every second.
    /// </summary>
    public class RtDataCollectionCallback : IDataCollectionCallback
    {
        public IEnumerable<string> GetKeys()
        {
            return new[] { "PM.State", "PM.RecipeRunningName", "PM.RecipeStep" }
                .Concat(IoDevice.All.Where(d => d != DeviceModel.PlcDateTime).Select(d => "Device.System." + d.Name));
        }

        public int PeriodMs => 1000;
    }
}
