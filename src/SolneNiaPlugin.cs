/*
 * Sets up the plug-in, keeps its single instance in a static property, and on load registers a
 * dockable "Block Tree" panel.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace SolneNia
{
    public class SolneNiaPlugin : PlugIn
    {
        public SolneNiaPlugin()
        {
            Instance = this;
        }

        ///<summary>Gets the only instance of the SolneNiaPlugin plug-in.</summary>
        public static SolneNiaPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // The panel type is registered under the caption "Block Tree" with the system
            // information icon.
            Panels.RegisterPanel(this, typeof(BlockTreePanel), "Block Tree", SystemIcons.Information);
            return LoadReturnCode.Success;
        }
    }
}
