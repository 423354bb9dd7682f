/*
 * Opens the Block Tree panel and checks the rows it prints after each later command, each row
 * being index, name indented by depth, instances in the selection and instances in the model.
 * Counts are multiplied down through nesting, and instances placed on their own add only to the
 * model count.
 */
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace SolneNia.Tests
{
    public class PanelTests
    {
        [Fact]
        public void TreeFollowsTheSelection()
        {
            StandIn.Start();

            // Typed twice, the output must still show the empty panel and no line starting with
            // the command name and a colon.
            string opened = StandIn.Type("ViewBlockTree", "ViewBlockTree");
            Assert.Contains("Panel \"Block Tree\": Block Name | Instances in Selection | Instances in Model" + System.Environment.NewLine + "  (empty)", opened);
            Assert.DoesNotContain("ViewBlockTree:", opened);

            string selected = StandIn.Type("SelName table1 chair-scaled");
            Assert.Contains("  1 Table | 1 | 2", selected);
            // One selected table holds 4 legs; the two tables in the model hold 8.
            Assert.Contains("  2   Leg | 4 | 8", selected);
            Assert.Contains("  3 Chair | 1 | 3", selected);

            string duplicated = StandIn.Type("DuplicateBlock", "1");
            Assert.Contains("  1 Table_Copy | 1 | 1", duplicated);
            // The copy adds its own 4 legs to the model, taking 8 to 12.
            Assert.Contains("  2   Leg | 4 | 12", duplicated);
        }

        [Fact]
        public void InsertBlockPlacesTheRowsDefinition()
        {
            var doc = StandIn.Start();

            // Row 1 is Table, so its definition is placed by a plain translation to the point
            // typed.
            StandIn.Type("ViewBlockTree", "SelName table1", "Insert Block 1", "40,40,0");

            var inserted = (InstanceObject)doc.Objects.Last();
            Assert.Equal("Table", inserted.InstanceDefinition.Name);
            Assert.Equal(Transform.Translation(40, 40, 0), inserted.InstanceXform);
        }

        [Fact]
        public void CountsMultiplyThroughNestingAndAddPlacementsOnTheirOwn()
        {
            StandIn.Start();

            string both = StandIn.Type("ViewBlockTree", "SelName table1 table2");
            Assert.Contains("  1 Table | 2 | 2", both);
            Assert.Contains("  2   Leg | 8 | 8", both);

            string withLoneLeg = StandIn.Type("Insert Block 2", "50,50,0", "Cancel", "SelName table1 table2");
            // The lone Leg placed from row 2 raises the model count from 8 to 9 but, being
            // unselected, leaves the selection count at 8.
            Assert.Contains("  2   Leg | 8 | 9", withLoneLeg);
        }

        [Fact]
        public void HighlightInstancesSaysItIsDisabled()
        {
            StandIn.Start();

            string output = StandIn.Type("ViewBlockTree", "SelName table1", "Highlight Instances 1");

            Assert.Contains("Highlighting is currently disabled for performance.", output);
            // Besides the message, no highlight conduit may be left enabled.
            Assert.DoesNotContain(DisplayConduit.EnabledConduits, c => c is HighlightConduit);
        }
    }
}
