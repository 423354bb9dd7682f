/*
 * Replaces selected block instances that carry scaling, shear or mirroring with instances that use
 * only a rotation and translation. The distortion is baked into new definitions instead. Each
 * instance transform is split into a rigid part and a leftover distortion. Instances are grouped
 * by definition and by a rounded text form of that distortion. Each group gets one new definition
 * whose geometry has the distortion applied. Its members are then re-added with only their rigid
 * transform, and the originals are deleted.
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
    public class NormalizeBlockCommand : Command
    {
        public override string EnglishName => "NormalizeBlock";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select block instances to normalize");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.EnablePreSelect(true, true);
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var instObjs = go.Objects().Select(o => o.Object() as InstanceObject).Where(o => o != null).ToList();
            if (instObjs.Count == 0) return Result.Nothing;

            var groups = new Dictionary<string, List<(InstanceObject obj, Transform norm)>>();

            foreach (var obj in instObjs)
            {
                // The split satisfies InstanceXform = rigid * distort. The rigid part can
                // therefore stand alone as the new instance transform once distort is applied to
                // the definition geometry.
                DecomposeTransform(obj.InstanceXform, out Transform rigid, out Transform distort);
                
                // Two instances share a group only if they use the same definition and their
                // distortion matrices agree to four decimals, so each group can use one baked
                // definition.
                string key = $"{obj.InstanceDefinition.Id}_{GetMatrixString(distort)}";

                if (!groups.ContainsKey(key))
                    groups[key] = new List<(InstanceObject, Transform)>();
                
                groups[key].Add((obj, rigid));
            }

            foreach (var kvp in groups)
            {
                var items = kvp.Value;
                var first = items[0];
                var def = first.obj.InstanceDefinition;
                
                // The whole group is baked with its first member's distortion. This is valid
                // because members differ by at most the four-decimal rounding of the key.
                DecomposeTransform(first.obj.InstanceXform, out Transform _, out Transform firstDistort);

                var newGeom = new List<GeometryBase>();
                var newAtts = new List<ObjectAttributes>();

                foreach (var rhinoObj in def.GetObjects())
                {
                    var dup = rhinoObj.Geometry.Duplicate();
                    // Objects whose geometry cannot take the transform are left out of the new
                    // definition.
                    if (dup.Transform(firstDistort))
                    {
                        newGeom.Add(dup);
                        newAtts.Add(rhinoObj.Attributes.Duplicate());
                    }
                }

                string uniqueName = FindUniqueName(doc, def.Name + "_Normalized");
                int newIdx = doc.InstanceDefinitions.Add(uniqueName, def.Description, Point3d.Origin, newGeom, newAtts);

                if (newIdx < 0)
                {
                    RhinoApp.WriteLine($"Failed to create definition {uniqueName}");
                    continue;
                }

                // Each new instance is added before its original is deleted. If creating the
                // definition failed, the loop above skips the group and its originals stay
                // untouched.
                foreach (var (obj, rigid) in items)
                {
                    doc.Objects.AddInstanceObject(newIdx, rigid, obj.Attributes);
                    doc.Objects.Delete(obj);
                }
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        private void DecomposeTransform(Transform input, out Transform rigid, out Transform distort)
        {
             // The frame is read from the transformed origin and the transformed X and Y axes. Y
             // is made perpendicular to X by subtracting its projection, and both are unitized, so
             // any scale or shear is dropped from the rigid part.
             Point3d p = input * Point3d.Origin;
             Vector3d vx = input * Vector3d.XAxis;
             Vector3d vy = input * Vector3d.YAxis;
             vx.Unitize();
             vy = vy - (vy * vx) * vx;
             vy.Unitize();

             var plane = new Plane(p, vx, vy);
             // Plane builds its Z axis as the cross product of X and Y, so the rigid part is
             // always right-handed. A mirrored instance therefore keeps the mirroring in distort.
             // A uniform scale of 2 with a 90 degree rotation gives a pure rotation as rigid and a
             // scale of 2 as distort.
             rigid = Transform.PlaneToPlane(Plane.WorldXY, plane);
             
             if (!rigid.TryGetInverse(out Transform inverseRigid))
             {
                 // Fallback for degenerate transforms
                 rigid = Transform.Identity;
                 distort = input;
                 RhinoApp.WriteLine("Warning: Failed to invert rigid transform");
                 return;
             }
             
             // Multiplying by the inverse of rigid removes the rotation and translation and leaves
             // only the distortion. For an already rigid instance the result is about the
             // identity.
             distort = inverseRigid * input;
        }

        private string GetMatrixString(Transform xform)
        {
            double[] vals = { xform.M00, xform.M01, xform.M02, xform.M03,
                              xform.M10, xform.M11, xform.M12, xform.M13,
                              xform.M20, xform.M21, xform.M22, xform.M23,
                              xform.M30, xform.M31, xform.M32, xform.M33 };
            // Rounding each entry to four decimals makes nearly equal matrices produce the same
            // key despite floating point noise.
            return string.Join("_", vals.Select(v => v.ToString("F4")));
        }
        
        /// <summary>
        /// The plain name is used if it is free. Otherwise "_1", "_2" and so on are appended, for
        /// example "Table_Normalized_1".
        /// </summary>
        private string FindUniqueName(RhinoDoc doc, string baseName)
        {
            string name = baseName;
            int i = 1;
            while (doc.InstanceDefinitions.Find(name) != null) name = $"{baseName}_{i++}";
            return name;
        }
    }
}
