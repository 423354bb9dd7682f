/*
 * Moves the base point and axes of a block definition to a picked plane while leaving each placed
 * top-level copy and each nested reference where it appears. The user picks one instance, then
 * either the active construction plane or a point with X and Y directions. That plane is carried
 * into definition space through the inverse of the instance's transform. A correction transform
 * moving that plane onto world XY rewrites the definition geometry. Its inverse is appended to
 * each top-level instance transform and to each nested reference inside other definitions, so
 * their world positions do not change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace SolneNia
{
    public class ChangeBlockOriginCommand : Command
    {
        public ChangeBlockOriginCommand()
        {
            Instance = this;
        }

        public static ChangeBlockOriginCommand Instance { get; private set; }

        public override string EnglishName => "ChangeBlockOrigin";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. Select Instance
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select block instance to redefine origin");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.EnablePreSelect(true, true);
            go.Get();

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var instObj = go.Object(0).Object() as InstanceObject;
            if (instObj == null) return Result.Failure;

            var idef = instObj.InstanceDefinition;
            // Referenced and missing definitions are refused before any point is asked for, so
            // nothing in the document has changed yet.
            if (idef == null || idef.IsReference)
            {
                RhinoApp.WriteLine("Cannot modify referenced or null definition.");
                return Result.Failure;
            }

            // 2. Select Origin Point
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt("New Base Point");
            
            Rhino.Input.Custom.OptionToggle optCp = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
            gp.AddOptionToggle("UseCPlane", ref optCp);
            Point3d ptRaw;
            Plane planeRaw;
            
            // Choosing the option while the toggle still reads No only shows the prompt again.
            // Once it reads Yes, the loop ends without a picked point and the construction plane
            // is used instead. Any result other than a point or an option cancels.
            while (true)
            {
                var r = gp.Get();
                if (r == GetResult.Option)
                {
                    if (!optCp.CurrentValue) continue;
                    break;
                }
                if (r != GetResult.Point) return Result.Cancel;
                break;
            }

            if (optCp.CurrentValue) {
                 // The construction plane of the active viewport supplies both origin and axes, so
                 // no direction points are asked for.
                 planeRaw = doc.Views.ActiveView.ActiveViewport.ConstructionPlane();
                 ptRaw = planeRaw.Origin;
            } else {
                ptRaw = gp.Point();
                var gp2 = new GetPoint();
                gp2.SetCommandPrompt("X direction");
                gp2.SetBasePoint(ptRaw, true);
                gp2.DrawLineFromPoint(ptRaw, true);
                if (gp2.Get() != GetResult.Point) return Result.Cancel; // Abort command
                Vector3d vecX = gp2.Point() - ptRaw;
                
                var gp3 = new GetPoint();
                gp3.SetCommandPrompt("Y direction");
                gp3.SetBasePoint(ptRaw, true);
                gp3.DrawLineFromPoint(ptRaw, true);
                if (gp3.Get() != GetResult.Point) return Result.Cancel; // Abort command
                Vector3d vecY = gp3.Point() - ptRaw;
                planeRaw = new Plane(ptRaw, vecX, vecY);
            }

            // 3. Calculate Transforms
            // To keep the instance visually stationary while moving the definition origin:
            // new_geom = correction * geom
            // new_instance = old_instance_xform * correction_inverse
            // Where correction = Transform(planeRaw in definition space -> WorldXY)
            
            Transform toLocal = instObj.InstanceXform.TryGetInverse(out Transform tempInv) ? tempInv : Transform.Identity;

            // The inverse is checked again here, so the identity fallback above never reaches the
            // plane math for a singular instance transform.
            if (!instObj.InstanceXform.TryGetInverse(out _))
            {
                RhinoApp.WriteLine("Instance transform is not invertible (Singular). Cannot proceed.");
                return Result.Failure;
            }

            var planeLocal = planeRaw;
            // The picked plane is in world space. Pulling it through the inverse instance
            // transform expresses it in the definition's own coordinates, where the correction
            // applies.
            planeLocal.Transform(toLocal);
            
            // Example: with an untransformed instance and a world-aligned plane at (5,0,0), the
            // correction moves by (-5,0,0). The geometry shifts 5 units left and each instance
            // gains a +5 move, so old transform times inverse times correction leaves every drawn
            // point in place.
            var correctionTransform = Transform.PlaneToPlane(planeLocal, Plane.WorldXY);
            
            if (!correctionTransform.TryGetInverse(out Transform correctionInv))
            {
                RhinoApp.WriteLine("Correction transform invalid.");
                return Result.Failure;
            }
            
            // Apply to Definition
            List<GeometryBase> newGeoms = new List<GeometryBase>();
            List<ObjectAttributes> newAttrs = new List<ObjectAttributes>();

            var defObjs = idef.GetObjects(); 
            foreach(var obj in defObjs)
            {
                var g = obj.Geometry.Duplicate();
                g.Transform(correctionTransform);
                newGeoms.Add(g);
                newAttrs.Add(obj.Attributes.Duplicate());
            }

            // Transformed duplicates go back with duplicated attributes in the same order, so each
            // piece keeps its own attributes.
            doc.InstanceDefinitions.ModifyGeometry(idef.Index, newGeoms, newAttrs);

            // Apply to Instances
            var allInstances = idef.GetReferences(1);
            
            foreach (var instRef in allInstances)
            {
                // The inverse correction sits on the right, so it undoes the definition change
                // before the old placement acts.
                var newXform = instRef.InstanceXform * correctionInv;
                var attrs = instRef.Attributes.Duplicate();
                
                // NewXform = OldXform * CorrectionInverse.
                
                // A nested reference is no document object and cannot be deleted, so it is not
                // re-added here: the definitions that hold one are rewritten below.
                if (!doc.Objects.Delete(instRef, true)) continue;
                // The replacement keeps the old attributes but is a new object.
                doc.Objects.AddInstanceObject(idef.Index, newXform, attrs);
            }

            // Each definition holding nested references is rewritten once, with them corrected.
            foreach (var parent in doc.InstanceDefinitions.ToList())
            {
                var members = parent.GetObjects();
                // Definitions that hold no reference to this block are left untouched.
                if (!members.Any(m => m is InstanceObject nested && nested.InstanceDefinition?.Index == idef.Index)) continue;
                // Only references to this block get the corrected transform; other members are
                // copied unchanged, and the attribute list is rebuilt in the same member order.
                var parentGeoms = members.Select(m => m is InstanceObject nested && nested.InstanceDefinition?.Index == idef.Index
                    ? new InstanceReferenceGeometry(idef.Id, nested.InstanceXform * correctionInv) : m.Geometry.Duplicate());
                doc.InstanceDefinitions.ModifyGeometry(parent.Index, parentGeoms.ToList(), members.Select(m => m.Attributes.Duplicate()).ToList());
            }

            doc.Views.Redraw();
            // The reported count is the length of the level-1 reference list, so nested references
            // are included.
            RhinoApp.WriteLine($"Updated origin for block '{idef.Name}' and {allInstances.Length} instances.");
            return Result.Success;
        }
    }
}
