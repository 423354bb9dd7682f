/*
 * Duplicates the selected block instances together with their whole definition tree, so the copies
 * no longer share any definition with the originals. RunCommand gets the instances and passes each
 * definition to DeepCopyDefinition. That method copies loose geometry, recurses into nested
 * instances, and registers a new definition under a name from FindUniqueName. A fresh instance of
 * the new definition is then placed with the original's transform and attributes, and the new
 * instances end up selected. A single definition map lives for the whole run and is shared by
 * every call.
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
    public class DuplicateAssemblyCommand : Command
    {
        public DuplicateAssemblyCommand()
        {
            Instance = this;
        }

        public static DuplicateAssemblyCommand Instance { get; private set; }

        public override string EnglishName => "DuplicateAssembly";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select blocks to duplicate entirely");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.EnablePreSelect(true, true);
            // At least one object is required and there is no upper limit. Preselected blocks are
            // used directly, and preselected objects that are not blocks are ignored.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            // Copy Logic
            var definitionMap = new Dictionary<int, int>();
            // definitionMap goes from source definition index to copy index for the whole run. A
            // definition picked twice, or nested in several places, is copied once and that copy
            // is reused everywhere.
            var newIds = new List<Guid>();

            foreach (var objRef in go.Objects())
            {
                var obj = objRef.Object() as InstanceObject;
                if (obj == null) continue;

                var def = obj.InstanceDefinition;
                if (def == null) continue;

                // A negative index means InstanceDefinitions.Add failed for this definition. The
                // block is reported and skipped, and the rest of the selection continues.
                int newDefIndex = DeepCopyDefinition(doc, def, definitionMap);
                if (newDefIndex < 0)
                {
                    RhinoApp.WriteLine($"Failed to duplicate definition for {def.Name}");
                    continue;
                }

                // The original transform is reused and the attributes are duplicated, so each copy
                // sits exactly over its source on the same layer and with the same properties.
                var xform = obj.InstanceXform;
                var att = obj.Attributes.Duplicate();
                var newId = doc.Objects.AddInstanceObject(newDefIndex, xform, att);
                if (newId != Guid.Empty) newIds.Add(newId);
            }

            // Failure is returned only when no new instance was added, for example when every
            // definition copy failed.
            if (newIds.Count > 0)
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(newIds);
                doc.Views.Redraw();
                RhinoApp.WriteLine($"Duplicated {newIds.Count} assemblies.");
                return Result.Success;
            }

            return Result.Failure;
        }

        private int DeepCopyDefinition(RhinoDoc doc, InstanceDefinition def, Dictionary<int, int> definitionMap)
        {
            // A definition already copied in this run returns its cached copy, so shared nested
            // definitions are not duplicated again.
            if (definitionMap.ContainsKey(def.Index)) return definitionMap[def.Index];

            // Generate unique name
            string newName = FindUniqueName(doc, def.Name);
            
            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();

            // DEEP COPY: Recurse for nested instances
            foreach (var obj in def.GetObjects())
            {
                var subInst = obj as InstanceObject;
                if (subInst != null)
                {
                    // Recurse
                    int subDefIndex = DeepCopyDefinition(doc, subInst.InstanceDefinition, definitionMap);
                    
                    // Create new reference with the new definition index
                    var xform = subInst.InstanceXform;
                    // We use the ID of the new definition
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

            // Point3d.Origin as the base point, combined with geometry copied in definition space,
            // lets the reused instance transforms place the copies where the originals were.
            int newIndex = doc.InstanceDefinitions.Add(
                newName, 
                "Deep copied assembly", 
                Point3d.Origin, 
                geometry, 
                attributes
            );

            if (newIndex >= 0)
            {
                // The copy is cached only after Add succeeds, so a failed definition is tried
                // again if it is met later.
                definitionMap[def.Index] = newIndex;
            }
            return newIndex;
        }

        /// <summary>
        /// The search starts with baseName plus "_Copy" and then counts upward. If "Chair_Copy" and
        /// "Chair_Copy_1" already exist, the result is "Chair_Copy_2".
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
