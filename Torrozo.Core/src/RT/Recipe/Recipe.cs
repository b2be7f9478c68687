/*
 * Turns recipe XML into a head and a list of steps. It collects every problem it finds instead of
 * stopping at the first, except when the text is not XML at all. A step with a bad time is still
 * added, with StepTime 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Torrozo.Core.RT.Recipe
{
    public class RecipeHead
    {
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string Description { get; set; }
    }

    public class RecipeStep
    {
        public string StepName { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public double StepTime { get; set; }

        public bool IsLoopStartStep { get; set; }
        public bool IsLoopEndStep { get; set; }
        public int LoopCount { get; set; }
        public bool IsJumpStep { get; set; }

        /// <summary>
        /// "Device.Operation" → value.
        /// </summary>
        public Dictionary<string, string> RecipeCommands { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// A recipe file: &lt;TableRecipeData&gt; with one &lt;Head&gt; and &lt;Step&gt; elements. A step's
    /// Name, Time (HH:mm:ss), LoopStart, LoopEnd, LoopCount and Jump are its control; every other
    /// attribute is a device command.
    /// </summary>
    public static class Recipe
    {
        private static readonly string[] Control = { "Name", "Time", "LoopStart", "LoopEnd", "LoopCount", "Jump" };

        public static bool Parse(string content, out RecipeHead head, out List<RecipeStep> steps)
        {
            // Errors go into a list the caller never sees; only the bool reports them.
            return Parse(content, out head, out steps, new List<string>());
        }

        /// <summary>
        /// Parses and lists what is wrong; true when nothing is.
        /// </summary>
        public static bool Parse(string content, out RecipeHead head, out List<RecipeStep> steps, List<string> errors)
        {
            head = null;
            steps = new List<RecipeStep>();
            XElement root;
            try
            {
                root = XElement.Parse(content);
            }
            catch (Exception ex)
            {
                errors.Add("recipe is not valid XML: " + ex.Message + "\r\n");
                return false;
            }
            var h = root.Element("Head");
            // A missing Head gives a head whose fields are all null.
            head = new RecipeHead
            {
                Name = (string)h?.Attribute("Name"),
                Barcode = (string)h?.Attribute("Barcode"),
                Description = (string)h?.Attribute("Description"),
            };
            int number = 0;
            bool inLoop = false;
            foreach (var x in root.Elements("Step"))
            {
                number++;
                // An absent control attribute takes its default; one present but not a valid bool
                // or int throws out of Parse instead of being listed.
                var step = new RecipeStep
                {
                    StepName = (string)x.Attribute("Name") ?? "",
                    IsLoopStartStep = (bool?)x.Attribute("LoopStart") ?? false,
                    IsLoopEndStep = (bool?)x.Attribute("LoopEnd") ?? false,
                    LoopCount = (int?)x.Attribute("LoopCount") ?? 0,
                    IsJumpStep = (bool?)x.Attribute("Jump") ?? false,
                };
                // Hours run 00 to 23, so "01:30:00" gives 5400 seconds; a missing Time is checked
                // as an empty string and reported.
                if (TimeSpan.TryParseExact((string)x.Attribute("Time") ?? "", @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var time))
                    step.StepTime = time.TotalSeconds;
                else
                    errors.Add($"step {number}: time \"{(string)x.Attribute("Time")}\" is not HH:mm:ss\r\n");
                // Heater.Temp="300" becomes command "Heater.Temp" with value "300"; a namespace
                // prefix is dropped and only the local name kept.
                foreach (var a in x.Attributes().Where(a => !Control.Contains(a.Name.LocalName)))
                    step.RecipeCommands[a.Name.LocalName] = a.Value;
                // Loops cannot nest. A step that is both LoopStart and LoopEnd opens and closes in
                // one step: inLoop turns true, so the end check passes, then false again, giving a
                // one-step loop.
                if (step.IsLoopStartStep && inLoop)
                    errors.Add($"step {number}: loop starts inside another loop\r\n");
                if (step.IsLoopStartStep)
                    inLoop = true;
                // LoopCount is checked only on start steps, where 0 is reported; Jump is only
                // parsed.
                if (step.IsLoopStartStep && step.LoopCount < 1)
                    errors.Add($"step {number}: loop count {step.LoopCount} is less than 1\r\n");
                if (step.IsLoopEndStep && !inLoop)
                    errors.Add($"step {number}: loop ends with no loop started\r\n");
                if (step.IsLoopEndStep)
                    inLoop = false;
                steps.Add(step);
            }
            if (inLoop)
                errors.Add("the last loop has no end step\r\n");
            if (steps.Count == 0)
                errors.Add("recipe has no step\r\n");
            // Entries already in a list passed in by the caller also make the result false; each
            // message ends in \r\n so joined messages read as lines.
            return errors.Count == 0;
        }
    }
}
