/*
 * Places one instance of a block definition held in a static property at a point the user picks.
 * The command fails if no definition has been set.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace SolneNia
{
    public class InsertBlockSimpleCommand : Command
    {
        /// <summary>
        /// This static property is shared by every run. It stays null until code outside this
        /// command assigns it.
        /// </summary>
        public static InstanceDefinition BlockToInsert { get; set; }
        
        public InsertBlockSimpleCommand()
        {
            Instance = this;
        }

        public static InsertBlockSimpleCommand Instance { get; private set; }

        public override string EnglishName => "InsertBlockSimple";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
             if (BlockToInsert == null)
             {
                 RhinoApp.WriteLine("No block defined for insertion.");
                 return Result.Failure;
             }

            var gp = new GetPoint();
            gp.SetCommandPrompt($"Insertion point for {BlockToInsert.Name}");
            gp.Get();
            if (gp.CommandResult() != Result.Success) return gp.CommandResult();

            // The transform is a pure translation from the world origin to the picked point, so
            // the block is inserted unrotated and at scale 1.
            var xform = Transform.Translation(gp.Point() - Point3d.Origin);
            doc.Objects.AddInstanceObject(BlockToInsert.Index, xform);
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
