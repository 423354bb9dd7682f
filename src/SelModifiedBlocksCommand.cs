/*
 * Selects every block instance in the document whose transform scales or mirrors it. Two toggles,
 * both on by default, choose which of the two conditions count. The user adjusts the toggles and
 * confirms with Enter. The command then tests each instance transform with IsScaled and IsMirrored
 * and selects the matching instances, adding them to any existing selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace SolneNia
{
    public class SelModifiedBlocksCommand : Command
    {
        public SelModifiedBlocksCommand()
        {
            Instance = this;
        }

        public static SelModifiedBlocksCommand Instance { get; private set; }

        public override string EnglishName => "SelModifiedBlocks";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetOption();
            go.SetCommandPrompt("Select modified blocks");
            
            var scaleToggle = new OptionToggle(true, "No", "Yes");
            var mirrorToggle = new OptionToggle(true, "No", "Yes");
            
            go.AddOptionToggle("SelectScaled", ref scaleToggle);
            go.AddOptionToggle("SelectMirrored", ref mirrorToggle);
            go.AcceptNothing(true);

            // Loop to handle toggle changes
            GetResult res;
            // Each toggle press returns Option and updates the toggle in place, so the prompt
            // repeats until something other than an option is given.
            do
            {
                res = go.Get();
            } while (res == GetResult.Option);

            // Only Enter (Nothing) continues. Escape or any other input ends the command as
            // cancelled.
            if (res != GetResult.Nothing) return Result.Cancel;

            bool selectScaled = scaleToggle.CurrentValue;
            bool selectMirrored = mirrorToggle.CurrentValue;

            var blocks = doc.Objects.FindByObjectType(ObjectType.InstanceReference);
            var selectedIds = new List<Guid>();

            foreach (var b in blocks)
            {
                var instance = b as InstanceObject;
                if (instance == null) continue;

                bool scaled = IsScaled(instance.InstanceXform);
                bool mirrored = IsMirrored(instance.InstanceXform);

                // An instance matches if it satisfies at least one enabled condition. With both
                // toggles off, nothing is selected and the command still reports success.
                if ((scaled && selectScaled) || (mirrored && selectMirrored))
                {
                    instance.Select(true);
                    selectedIds.Add(instance.Id);
                }
            }

            if (selectedIds.Count > 0)
            {
                RhinoApp.WriteLine($"Selected {selectedIds.Count} modified blocks.");
                doc.Views.Redraw();
                return Result.Success;
            }
            else
            {
                RhinoApp.WriteLine("No modified blocks found matching criteria.");
                return Result.Success;
            }
        }

        private bool IsMirrored(Transform xform)
        {
            // A negative determinant means the transform reverses orientation, which happens with
            // an odd number of reflections.
            return xform.Determinant < 0;
        }

        private bool IsScaled(Transform xform)
        {
            // Shear or non-uniform scale makes the transform a non-similarity, which counts as
            // scaled at once.
            if (xform.SimilarityType == TransformSimilarityType.NotSimilarity)
                return true; // Anything non-rigid and not a perfect similarity

            Vector3d v = new Vector3d(xform.M00, xform.M10, xform.M20);
            // In a similarity, the first column is the image of the X axis, and its length is the
            // uniform scale factor. A uniform scale of 2 gives length 2 and is reported as scaled,
            // while a pure rotation gives 1.
            if (Math.Abs(v.Length - 1.0) > RhinoMath.ZeroTolerance) return true;
            return false;
        }
    }
}
