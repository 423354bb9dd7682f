using Rhino;
using Rhino.Commands;

namespace SolneNia
{
    /// <summary>
    /// Custom command to toggle "Block Edit Mode", allowing direct manipulation
    /// (Move, Rotate, Scale) of geometry inside Block Instances.
    /// </summary>
    public class BlockEditModeCommand : Command
    {
        public BlockEditModeCommand()
        {
            // Set from the constructor, so Instance is null until the command object has been
            // built.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static BlockEditModeCommand Instance { get; private set; }

        public override string EnglishName => "BlockEditMode";

        /// <summary>
        /// Toggles the mode; turning it off deletes the proxies and shows the hidden instances
        /// again, and edits have already been written to the definitions by then.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (BlockEditSession.IsActive)
            {
                BlockEditSession.Disable(doc);
                RhinoApp.WriteLine("BlockEditMode: OFF (Changes Committed)");
            }
            else
            {
                BlockEditSession.Enable(doc);
                RhinoApp.WriteLine("BlockEditMode: ON (Direct Edit Enabled)");
            }
            return Result.Success;
        }
    }
}
