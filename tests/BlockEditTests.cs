/*
 * Checks block edit mode. Toggling BlockEditMode hides the block instances and shows proxies of
 * their members. Moving a proxy writes the change back into its definition and rebuilds the other
 * instances' proxies, and a second toggle restores the instances. The expected boxes come from the
 * sample model's tables and chairs.
 */
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace SolneNia.Tests
{
    public class BlockEditTests
    {
        /// <summary>
        /// The tests expect this list to hold the proxies in edit mode and the original instances
        /// after it.
        /// </summary>
        static RhinoObject[] Visible(RhinoDoc doc) => doc.Objects.ToArray();

        /// <summary>
        /// Finds the one visible object with the given world box, taking a block reference's first
        /// member box.
        /// </summary>
        static RhinoObject ProxyAt(RhinoDoc doc, string box) =>
            Visible(doc).Single(o => (o is InstanceObject i ? i.FirstMemberBox() : o.Geometry.GetBoundingBox(true).Text()) == box);

        static string MemberBox(RhinoDoc doc, string definition) =>
            doc.InstanceDefinitions.Find(definition).GetObjects()[0].Geometry.GetBoundingBox(true).Text();

        [Fact]
        public void EditsMadeInTheModeEndUpInTheDefinition()
        {
            var doc = StandIn.Start();

            string on = StandIn.Type("BlockEditMode");
            Assert.Contains("BlockEditMode: ON (Direct Edit Enabled)", on);
            Assert.Contains("Draw2dRectangle 300x25 at (350,10)", on);
            Assert.Contains("Draw2dText \"BLOCK EDIT MODE ACTIVE\" #FFFFFF at (500,14) centred", on);
            Assert.Contains("Draw2dRectangle 4x600 at (996,0)", on);
            // The five block instances are hidden while the two rails stay visible. The second top
            // belongs to table2, which is rotated 90 degrees and moved 30 in X.
            Assert.Equal(5, doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).Count(o => o.Attributes.Mode == ObjectMode.Hidden));
            Assert.Equal(new[] { "(-10,-6,7)-(10,6,8)", "(24,-10,7)-(36,10,8)" }, Visible(doc).Where(o => o.Attributes.Name == "top").Select(o => o.Geometry.GetBoundingBox(true).Text()));

            // Raising the top 1 in world Z raises Table's definition by 1 and rebuilds both
            // tables' proxies; the boxes are sorted before comparing.
            StandIn.Type("Move", "top", "0,0,0", "0,0,1");
            Assert.Equal("(-10,-6,8)-(10,6,9)", MemberBox(doc, "Table"));
            Assert.Equal(new[] { "(-10,-6,8)-(10,6,9)", "(24,-10,8)-(36,10,9)" }, Visible(doc).Where(o => o.Attributes.Name == "top").Select(o => o.Geometry.GetBoundingBox(true).Text()).OrderBy(b => b));

            string off = StandIn.Type("BlockEditMode");
            Assert.Contains("BlockEditMode: OFF (Changes Committed)", off);
            // Turning the mode off restores the original objects in order, disables all conduits
            // and keeps the edit.
            Assert.Equal(new[] { "table1", "table2", "chair1", "chair-scaled", "chair-mirrored", "rail1", "rail2" }, Visible(doc).Select(o => o.Attributes.Name));
            Assert.Empty(DisplayConduit.EnabledConduits);
            Assert.Equal("(-10,-6,8)-(10,6,9)", MemberBox(doc, "Table"));
        }

        [Fact]
        public void AnEditOnAScaledInstanceIsMappedBackAndItsPeersRebuilt()
        {
            var doc = StandIn.Start();
            StandIn.Type("BlockEditMode");

            // This is chair-scaled's seat: its scale of 2 maps the world move of 2 to 1 in Chair,
            // and chair1's proxy is rebuilt at (-1,18,0)-(3,22,4).
            StandIn.Type("Move", ProxyAt(doc, "(6,16,0)-(14,24,8)").Id.ToString(), "0,0,0", "2,0,0");

            Assert.Equal("(-1,-2,0)-(3,2,4)", MemberBox(doc, "Chair"));
            Assert.NotNull(ProxyAt(doc, "(-1,18,0)-(3,22,4)"));
            StandIn.Type("BlockEditMode");
        }

        [Fact]
        public void MovingANestedProxyMovesTheNestedBlock()
        {
            var doc = StandIn.Start();
            StandIn.Type("BlockEditMode");

            // table1's leg at (9,5,0) moved 1 in X gets the transform (10,5,0). In table2, rotated
            // and moved 30, that leg shows at (24.5,9.5,0)-(25.5,10.5,7).
            StandIn.Type("Move", ProxyAt(doc, "(8.5,4.5,0)-(9.5,5.5,7)").Id.ToString(), "0,0,0", "1,0,0");

            var leg = doc.InstanceDefinitions.Find("Table").GetObjects().OfType<InstanceObject>().First();
            Assert.Equal(Transform.Translation(10, 5, 0), leg.InstanceXform);
            Assert.NotNull(ProxyAt(doc, "(24.5,9.5,0)-(25.5,10.5,7)"));
            StandIn.Type("BlockEditMode");
        }

        [Fact]
        public void EditsOnTwoInstancesBeforeIdleAreBothKept()
        {
            var doc = StandIn.Start();
            StandIn.Type("BlockEditMode");

            // The two proxies are table1's top and table2's image of the leg at (9,5,0). Both
            // edits, moved in one command, must reach Table.
            StandIn.Type("Move", ProxyAt(doc, "(-10,-6,7)-(10,6,8)").Id + " " + ProxyAt(doc, "(24.5,8.5,0)-(25.5,9.5,7)").Id, "0,0,0", "0,0,1");

            Assert.Equal("(-10,-6,8)-(10,6,9)", MemberBox(doc, "Table"));
            Assert.Equal(Transform.Translation(9, 5, 1), doc.InstanceDefinitions.Find("Table").GetObjects().OfType<InstanceObject>().First().InstanceXform);
            StandIn.Type("BlockEditMode");
        }
    }
}
