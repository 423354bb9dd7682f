/*
 * Duplicates the selected block instances, copying nested definitions only down to a depth chosen
 * by the user. Below that depth the copies keep referencing the original nested definitions.
 * RunCommand asks for the instances and a level count, then calls DeepCopyDefinition for each
 * instance's definition starting at level 1. The recursion raises the level at each nested
 * instance. One definition map is shared across the run. Each new definition is registered under a
 * unique name, and a new instance of it is placed with the original transform and attributes.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace SolneNia
{
    public class DuplicateBlockCommand : Command
    {
        public DuplicateBlockCommand()
        {
            Instance = this;
        }

        public static DuplicateBlockCommand Instance { get; private set; }

        public override string EnglishName => "DuplicateBlock";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select blocks to duplicate");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.EnablePreSelect(true, true);
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var gi = new GetInteger();
            gi.SetCommandPrompt("Duplication Levels (1=Top only)");
            gi.SetDefaultInteger(1);
            // The lower limit is inclusive, so 1 is allowed and means only the top definition is
            // copied.
            gi.SetLowerLimit(1, false);
            gi.Get();
            if (gi.CommandResult() != Result.Success) return gi.CommandResult();
            
            int levels = gi.Number();

            // Copy Logic
            var definitionMap = new Dictionary<int, int>();
            var newIds = new List<Guid>();

            foreach (var objRef in go.Objects())
            {
                var obj = objRef.Object() as InstanceObject;
                if (obj == null) continue;

                var def = obj.InstanceDefinition;
                if (def == null) continue;

                // The top definition counts as level 1. This makes levels equal to the number of
                // definition layers that receive fresh copies.
                int newDefIndex = DeepCopyDefinition(doc, def, definitionMap, 1, levels);
                if (newDefIndex < 0)
                {
                    RhinoApp.WriteLine($"Failed to duplicate definition for {def.Name}");
                    continue;
                }

                var xform = obj.InstanceXform;
                var att = obj.Attributes.Duplicate();
                var newId = doc.Objects.AddInstanceObject(newDefIndex, xform, att);
                if (newId != Guid.Empty) newIds.Add(newId);
            }

            if (newIds.Count > 0)
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(newIds);
                doc.Views.Redraw();
                RhinoApp.WriteLine($"Duplicated {newIds.Count} blocks at depth {levels}.");
                return Result.Success;
            }

            return Result.Failure;
        }

        private int DeepCopyDefinition(RhinoDoc doc, InstanceDefinition def, Dictionary<int, int> definitionMap, int currentLevel, int maxDepth)
        {
            // The map is keyed only by source index, not by depth. A definition reached again at
            // another level reuses whichever copy was made first, together with the nested depth
            // that copy was made with.
            if (definitionMap.ContainsKey(def.Index)) return definitionMap[def.Index];

            // Generate unique name
            string newName = FindUniqueName(doc, def.Name);
            
            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();

            // DEEP COPY: Recurse while currentLevel < maxDepth
            foreach (var obj in def.GetObjects())
            {
                var subInst = obj as InstanceObject;
                if (subInst != null)
                {
                    int subDefIndex;
                    // With levels 2, the top definition and its direct children are copied.
                    // Grandchildren, at level 2 where 2 is not less than 2, keep their original
                    // definitions. With levels 1, every nested instance keeps pointing at its
                    // original definition.
                    if (currentLevel < maxDepth)
                    {
                        subDefIndex = DeepCopyDefinition(doc, subInst.InstanceDefinition, definitionMap, currentLevel + 1, maxDepth);
                    }
                    else
                    {
                        // Reuse existing definition (By Reference)
                        subDefIndex = subInst.InstanceDefinition.Index;
                    }
                    // A nested copy that failed fails this copy too.
                    if (subDefIndex < 0) return -1;
                    
                    // Create new reference with the new definition index (or existing if reused)
                    var xform = subInst.InstanceXform;
                    // For a reused nested block this is the original definition's Id, so that
                    // nested definition is shared between the original and the copy.
                    var subIrg = new InstanceReferenceGeometry(doc.InstanceDefinitions[subDefIndex].Id, xform);
                    geometry.Add(subIrg);
                    attributes.Add(obj.Attributes.Duplicate());
                }
                else
                {
                    // Normal geometry
                    var dup = obj.Geometry.Duplicate();
                    geometry.Add(dup);
                    attributes.Add(obj.Attributes.Duplicate());
                }
            }

            int newIndex = doc.InstanceDefinitions.Add(
                newName, 
                "Duplicated block", 
                Point3d.Origin, 
                geometry, 
                attributes
            );

            if (newIndex >= 0)
            {
                // The copy is recorded only on success, so a failed definition is not cached and
                // can be attempted again later in the run.
                definitionMap[def.Index] = newIndex;
            }
            return newIndex;
        }

        /// <summary>
        /// The result is baseName plus "_Copy", or baseName plus "_Copy_N" with the first free N
        /// from 1 upward. For example, "Door" becomes "Door_Copy" and, if that is taken,
        /// "Door_Copy_1".
        /// </summary>
        private string FindUniqueName(RhinoDoc doc, string baseName)
        {
             string newName = baseName + "_Copy";
             int counter = 1;
             while (doc.InstanceDefinitions.Find(newName) != null)
             {
                 newName = $"{baseName}_Copy_{counter++}";
             }
             return newName;
        }
    }
}
