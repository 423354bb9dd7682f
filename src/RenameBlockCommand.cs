/*
 * Renames a block definition, and optionally every definition nested in it, to a prefix followed
 * by the selected bounding box dimensions. One instance is picked to find the root definition. An
 * option loop then toggles prefix, dimensions, numbering and nesting, printing a preview name for
 * the root on each pass. ProcessRename walks the definition tree depth-first and renames children
 * before their parent. A shared set of definition Ids ensures each definition is handled once.
 * GenerateName builds each candidate and resolves clashes with existing definition names.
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
    public class RenameBlockCommand : Command
    {
        public RenameBlockCommand()
        {
            Instance = this;
        }

        public static RenameBlockCommand Instance { get; private set; }

        public override string EnglishName => "RenameBlock";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Select Block to get base definition
            var go = new GetObject();
            go.SetCommandPrompt("Select block instance to rename definition");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.EnablePreSelect(true, true);
            // Existing selected objects are kept when the user picks interactively.
            go.DeselectAllBeforePostSelect = false;

            go.Get();
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var obj = go.Object(0).Object() as InstanceObject;
            if (obj == null) return Result.Failure;
            var def = obj.InstanceDefinition;
            if (def == null) return Result.Failure;

            // Option configuration
            string customPrefix = def.Name;
            bool includeLengthX = false;
            bool includeWidthY = false;
            bool includeHeightZ = false;
            bool series = true;
            bool nested = false; // Default nested off
            // The unit name is the enum name of the model unit system, for example "Millimeters".
            // It is appended to every dimension.
            string unitName = doc.ModelUnitSystem.ToString();

            while (true)
            {
                // Generate a preview name (Root only for preview)
                string previewName = "Preview N/A";
                // The preview is recomputed from the current settings on each pass, before the
                // options are shown again.
                var bbox = GetDefinitionBoundingBox(def);
                if (bbox.IsValid)
                {
                    previewName = GenerateName(doc, def, bbox, customPrefix, includeLengthX, includeWidthY, includeHeightZ, series, unitName);
                }
                RhinoApp.WriteLine($"Current Preview (Root): {previewName}");

                var gOption = new GetOption();
                gOption.SetCommandPrompt("Configure block rename options");
                // Pressing Enter with no option returns Nothing, which ends the loop and proceeds
                // exactly like the Rename option.
                gOption.AcceptNothing(true);
                int idxPrefix = gOption.AddOption("Prefix", $"Current: {customPrefix}");
                int idxLengthX = gOption.AddOption("ToggleLengthX", $"Current: {includeLengthX}");
                int idxWidthY = gOption.AddOption("ToggleWidthY", $"Current: {includeWidthY}");
                int idxHeightZ = gOption.AddOption("ToggleHeightZ", $"Current: {includeHeightZ}");
                int idxSeries = gOption.AddOption("ToggleSeries", $"Current: {series}");
                int idxNested = gOption.AddOption("ToggleNested", $"Current: {nested}");
                int idxRename = gOption.AddOption("Rename");

                var res = gOption.Get();

                if (res == GetResult.Option)
                {
                    var given = gOption.Option();
                    if (given.Index == idxPrefix)
                    {
                        var gs = new GetString();
                        gs.SetCommandPrompt("Enter new prefix");
                        gs.SetDefaultString(customPrefix);
                        // The prefix changes only when a string is actually entered. A cancelled
                        // prompt keeps the previous prefix and returns to the option loop.
                        if (gs.Get() == GetResult.String)
                        {
                            customPrefix = gs.StringResult();
                        }
                    }
                    else if (given.Index == idxLengthX) includeLengthX = !includeLengthX;
                    else if (given.Index == idxWidthY) includeWidthY = !includeWidthY;
                    else if (given.Index == idxHeightZ) includeHeightZ = !includeHeightZ;
                    else if (given.Index == idxSeries) series = !series;
                    else if (given.Index == idxNested) nested = !nested;
                    else if (given.Index == idxRename) break;
                }
                else if (res == GetResult.Cancel)
                {
                    return Result.Cancel;
                }
                else if (res == GetResult.Nothing)
                {
                    break;
                }
            }

            // One set is shared through the whole recursion, so a definition nested under several
            // parents is renamed only once.
            var processedIds = new HashSet<Guid>();
            int count = ProcessRename(doc, def, customPrefix, includeLengthX, includeWidthY, includeHeightZ, series, nested, unitName, processedIds);
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Renamed {count} block definition(s).");
            return Result.Success;
        }

        private int ProcessRename(RhinoDoc doc, InstanceDefinition def, string customPrefix, bool x, bool y, bool z, bool series, bool nested, string unitName, HashSet<Guid> processedIds)
        {
            // A null definition or one already in the set adds nothing to the count. This also
            // ends the recursion for repeated definitions.
            if (def == null || processedIds.Contains(def.Id)) return 0;
            processedIds.Add(def.Id);

            int count = 0;
            
            // 1. Process Nested Children first
            if (nested)
            {
                // Deep check not strictly needed; we can scan definition geometry or just rename;
                // To be safe, we iterate over definition objects.
                 foreach (var rhinoObj in def.GetObjects())
                 {
                     var instObj = rhinoObj as InstanceObject;
                     if (instObj != null)
                     {
                         // Children are passed a null prefix, so each keeps its own current name
                         // as its prefix. Nested processing is forced on for them, so the whole
                         // subtree is visited.
                         count += ProcessRename(doc, instObj.InstanceDefinition, null, x, y, z, series, true, unitName, processedIds);
                     }
                 }
            }

            // 2. Rename Self
            var bbox = GetDefinitionBoundingBox(def);
            string prefix = customPrefix ?? def.Name; 
            string newName = GenerateName(doc, def, bbox, prefix, x, y, z, series, unitName);

            // Nothing is renamed when the generated name is blank, for example with an empty
            // prefix and no dimensions, or when it equals the current name ignoring case.
            if (!string.IsNullOrWhiteSpace(newName) && !newName.Equals(def.Name, StringComparison.OrdinalIgnoreCase))
            {
                if (doc.InstanceDefinitions.Modify(def, newName, def.Description ?? "", true))
                {
                    count++;
                    RhinoApp.WriteLine($"Renamed '{def.Name}'");
                }
            }
            return count;
        }

        private Rhino.Geometry.BoundingBox GetDefinitionBoundingBox(InstanceDefinition def)
        {
            var bbox = BoundingBox.Unset;
            foreach (var geom in def.GetObjects())
            {
                bbox.Union(geom.Geometry.GetBoundingBox(true));
            }
            // An empty definition yields a zero-size box at the origin, so any selected dimension
            // is written as 0.00.
            if (!bbox.IsValid) bbox = new BoundingBox(Point3d.Origin, Point3d.Origin);
            return bbox;
        }

        private string FormatDimension(double val, string unitName)
        {
            return $"{val:F2}{unitName}";
        }

        string GenerateName(RhinoDoc doc, InstanceDefinition def, BoundingBox bbox, string prefix, bool x, bool y, bool z, bool series, string unitName)
        {
            var parts = new List<string>();
            
            // A blank prefix is left out and a non-blank one is trimmed, so the name can consist
            // of dimensions alone.
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                parts.Add(prefix.Trim());
            }
            
            if (bbox.IsValid)
            {
                // For prefix "Box", X and Z selected, a box 100 by 50 by 20, and unit
                // "Millimeters", the parts join to "Box_100.00Millimeters_20.00Millimeters".
                if (x) parts.Add(FormatDimension(bbox.Max.X - bbox.Min.X, unitName));
                if (y) parts.Add(FormatDimension(bbox.Max.Y - bbox.Min.Y, unitName));
                if (z) parts.Add(FormatDimension(bbox.Max.Z - bbox.Min.Z, unitName));
            }
            
            // Explicitly join with underscore
            string baseName = string.Join("_", parts);

            if (string.IsNullOrEmpty(baseName)) return "";
            // A name equal to the definition's own name is returned as is. That lets ProcessRename
            // recognise that no rename is needed instead of creating a numbered variant.
            if (baseName.Equals(def.Name, StringComparison.OrdinalIgnoreCase)) return baseName; 

            if (doc.InstanceDefinitions.Find(baseName, true) == null)
            {
                return baseName;
            }

            // With numbering off, a name already used by another definition is returned unchanged.
            if (!series) return baseName;

            // Numbering appends the first free suffix from 1. If "Box" and "Box_1" exist, the
            // result is "Box_2".
            int i = 1;
            while (true)
            {
                string candidate = $"{baseName}_{i}"; // Ensure underscore separator for series
                if (doc.InstanceDefinitions.Find(candidate, true) == null)
                {
                    return candidate;
                }
                i++;
            }
        }
    }
}
