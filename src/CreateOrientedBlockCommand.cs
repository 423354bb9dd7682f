/*
 * Turns picked objects into a new block whose origin and axes follow a chosen plane, then puts one
 * instance where the objects were. The plane comes from the active construction plane or from a
 * picked origin with X and Y direction points. Copies of the geometry are moved from that plane
 * onto world XY to form the definition. The instance uses the reverse plane-to-plane transform, so
 * the block shows up in place of the originals, which are deleted only after the definition is
 * added.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace SolneNia
{
    public class CreateOrientedBlockCommand : Command
    {
        public CreateOrientedBlockCommand()
        {
            Instance = this;
        }

        public static CreateOrientedBlockCommand Instance { get; private set; }

        public override string EnglishName => "CreateOrientedBlock";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. Select Objects
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select objects to define block");
            go.EnablePreSelect(true, true);
            // At least one object is required, and zero as the maximum sets no upper limit.
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var objRefs = go.Objects();

            // 2. Pick Origin
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt("Block origin");
            
            Rhino.Input.Custom.OptionToggle optCp = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
            gp.AddOptionToggle("UseCPlane", ref optCp);
            Point3d origin;
            Plane plane;
            
            // Choosing the option while the toggle still reads No only shows the prompt again;
            // turning it to Yes leaves the loop without a point. Anything other than a point or an
            // option cancels the command.
            while (true)
            {
                // gp.Get() handles the options.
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
                 // The construction plane of the active viewport supplies origin and axes, so no
                 // direction points are asked for.
                 plane = doc.Views.ActiveView.ActiveViewport.ConstructionPlane();
                 origin = plane.Origin;
            } else {
                origin = gp.Point();
                GetPoint gp2 = new GetPoint();
                gp2.SetCommandPrompt("X direction");
                gp2.SetBasePoint(origin, true);
                gp2.DrawLineFromPoint(origin, true);
                if (gp2.Get() != GetResult.Point) return Result.Cancel; // Abort command
                Vector3d xAxis = gp2.Point() - origin;
                
                GetPoint gp3 = new GetPoint();
                gp3.SetCommandPrompt("Y direction");
                gp3.SetBasePoint(origin, true);
                gp3.DrawLineFromPoint(origin, true);
                if (gp3.Get() != GetResult.Point) return Result.Cancel; // Abort command
                Vector3d yAxis = gp3.Point() - origin;
                // Parallel or zero axes give an invalid plane, which stops the command before
                // anything is changed.
                plane = new Plane(origin, xAxis, yAxis);
                if (!plane.IsValid)
                {
                    RhinoApp.WriteLine("X and Y directions must not be parallel or zero.");
                    return Result.Failure;
                }
            }

            // 3. Block Name
            string name = "OrientedBlock";
            GetString gs = new GetString();
            gs.SetCommandPrompt("Enter block name");
            gs.SetDefaultString(name);
            if (gs.Get() != GetResult.String) return Result.Cancel;
            name = gs.StringResult();

            // A name already in the table is refused before any geometry is copied or the document
            // is changed.
            if (doc.InstanceDefinitions.Find(name) != null)
            {
                RhinoApp.WriteLine("Block definition with that name already exists.");
                return Result.Failure;
            }

            // Example: a world-aligned plane at (10,0,0) gives a move by (-10,0,0), so a point at
            // (12,3,0) is stored at (2,3,0) in the definition.
            Transform xform = Transform.PlaneToPlane(plane, Plane.WorldXY);

            // 4. Create Definition
            List<GeometryBase> geometry = new List<GeometryBase>();
            List<ObjectAttributes> attributes = new List<ObjectAttributes>();

            foreach (var objRef in objRefs)
            {
                var rhObj = objRef.Object();
                // References whose object can no longer be found are skipped. The geometry and
                // attribute lists stay the same length because both are filled only here.
                if (rhObj == null) continue;
                
                var geom = rhObj.Geometry.Duplicate();
                geom.Transform(xform);
                geometry.Add(geom);
                attributes.Add(rhObj.Attributes.Duplicate());
            }

            // The base point is the world origin because the geometry was already moved onto world
            // XY. A negative index means the table did not add the definition.
            int idx = doc.InstanceDefinitions.Add(name, "", Point3d.Origin, geometry, attributes);
            
            if (idx >= 0)
            {
                // 5. Insert Instance
                Transform insertXform = Transform.PlaneToPlane(Plane.WorldXY, plane);
                doc.Objects.AddInstanceObject(idx, insertXform);
                
                // 6. Delete Originals
                foreach(var objRef in objRefs)
                {
                    // Originals are removed only after the definition and its instance exist;
                    // passing true deletes them quietly.
                    doc.Objects.Delete(objRef, true);
                }
                
                doc.Views.Redraw();
                return Result.Success;
            }

            // When the add fails, the originals stay in the document and no instance is inserted.
            return Result.Failure;
        }
    }
}
