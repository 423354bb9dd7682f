/*
 * Starts the host with the plug-in loaded and checks that the Block Tree panel is registered under
 * its id with that caption and that each listed command name is in the host's command table.
 */
using System.Linq;
using Rhino;
using Rhino.UI;
using Xunit;

namespace SolneNia.Tests
{
    public class PlugInTests
    {
        [Fact]
        public void LoadsAsRhinoLoadsIt()
        {
            StandIn.Start();

            Assert.Equal("Block Tree", Panels.Registered[BlockTreePanel.PanelId].Caption);
            var names = new[]
            {
                "BlockEditMode", "BlockRefLink", "ChangeBlockOrigin", "CreateOrientedBlock", "DuplicateAssembly", "DuplicateBlock",
                "InsertBlockSimple", "NormalizeBlock", "RenameBlock", "SelModifiedBlocks", "ViewBlockTree",
            };
            Assert.All(names, name => Assert.Contains(name, Host.Commands.Keys));
        }
    }
}
