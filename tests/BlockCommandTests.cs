/*
 * Checks the block commands against the sample model. Each test gets a fresh document from
 * StandIn.Start, types a command and its answers through StandIn.Type, and then asserts on the
 * returned output and on the definitions, transforms and selection. The expected names and boxes
 * follow from the sample's blocks: Leg; Table, a top with four nested legs; and Chair. They also
 * follow from its instances table1, table2, chair1, chair-scaled and chair-mirrored. An empty
 * string stands for pressing Enter.
 */
using System;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace SolneNia.Tests
{
    public class BlockCommandTests
    {
        /// <summary>
        /// Keeps only the block references among a definition's objects, so Table's top is skipped
        /// and its four legs remain.
        /// </summary>
        static InstanceObject[] Nested(InstanceDefinition def) => def.GetObjects().OfType<InstanceObject>().ToArray();

        [Fact]
        public void SelModifiedBlocksSelectsScaledAndMirroredBlocks()
        {
            var doc = StandIn.Start();

            // With the default toggles only the scaled and the mirrored chair count as modified;
            // chair1 and the tables are only moved or rotated.
            string output = StandIn.Type("SelModifiedBlocks", "");

            Assert.Contains("Selected 2 modified blocks.", output);
            Assert.Equal(new[] { "chair-mirrored", "chair-scaled" }, doc.SelectedNames());
        }

        [Fact]
        public void SelModifiedBlocksFollowsItsToggles()
        {
            var doc = StandIn.Start();

            // SelectScaled turns scaled instances off, leaving the mirrored chair as the only
            // match.
            StandIn.Type("SelModifiedBlocks", "SelectScaled", "");
            Assert.Equal(new[] { "chair-mirrored" }, doc.SelectedNames());

            // With both toggles off nothing can match, so the command reports none and the
            // selection ends empty.
            string output = StandIn.Type("Cancel", "SelModifiedBlocks", "SelectScaled", "SelectMirrored", "");
            Assert.Contains("No modified blocks found matching criteria.", output);
            Assert.Empty(doc.SelectedNames());
        }

        [Fact]
        public void DuplicateBlockCopiesTheTopDefinitionOnly()
        {
            var doc = StandIn.Start();
            var table1 = (InstanceObject)doc.Named("table1");

            // A level count of 1 copies Table alone; the copy takes table1's transform and is the
            // only selected object, while its legs still reference the original Leg.
            StandIn.Type("DuplicateBlock", "table1", "1");

            var copy = (InstanceObject)doc.Objects.GetSelectedObjects(false, false).Single();
            Assert.Equal("Table_Copy", copy.InstanceDefinition.Name);
            Assert.Equal(table1.InstanceXform, copy.InstanceXform);
            Assert.All(Nested(copy.InstanceDefinition), leg => Assert.Equal("Leg", leg.InstanceDefinition.Name));
            Assert.Null(doc.InstanceDefinitions.Find("Leg_Copy"));
        }

        [Fact]
        public void DuplicateBlockRefusesZeroLevelsAndCopiesNestedBlocksToTheDepthGiven()
        {
            var doc = StandIn.Start();

            // The 0 is refused with a message, and the 2 typed next copies Table and its nested
            // Leg, so all four legs of Table_Copy point at Leg_Copy.
            string output = StandIn.Type("DuplicateBlock", "table1", "0", "2");

            Assert.Contains("Number must be at least 1.", output);
            var legs = Nested(doc.InstanceDefinitions.Find("Table_Copy"));
            Assert.Equal(4, legs.Length);
            Assert.All(legs, leg => Assert.Equal("Leg_Copy", leg.InstanceDefinition.Name));
        }

        [Fact]
        public void DuplicateAssemblyCopiesEveryLevelUnderUniqueNames()
        {
            var doc = StandIn.Start();

            StandIn.Type("DuplicateAssembly", "table1", "Cancel", "DuplicateAssembly", "table2");

            // The second run finds the _Copy names taken and adds _1. Each leg copy is added ahead
            // of its table copy, and Table_Copy_1 references its own Leg_Copy_1.
            Assert.Equal(new[] { "Leg", "Table", "Chair", "Leg_Copy", "Table_Copy", "Leg_Copy_1", "Table_Copy_1" }, doc.InstanceDefinitions.Select(d => d.Name));
            Assert.All(Nested(doc.InstanceDefinitions.Find("Table_Copy_1")), leg => Assert.Equal("Leg_Copy_1", leg.InstanceDefinition.Name));
        }

        [Fact]
        public void NormalizeBlockMovesTheScaleIntoANewDefinition()
        {
            var doc = StandIn.Start();

            // chair-scaled is scaled by 2 about the origin and then moved to (10,20,0).
            // Normalizing bakes the scale into Chair_Normalized, whose seat grows from
            // (-2,-2,0)-(2,2,4) to (-4,-4,0)-(4,4,8), and leaves only the translation on the
            // instance.
            StandIn.Type("NormalizeBlock", "chair-scaled");

            var chair = (InstanceObject)doc.Named("chair-scaled");
            Assert.Equal("Chair_Normalized", chair.InstanceDefinition.Name);
            Assert.Equal("(-4,-4,0)-(4,4,8)", chair.InstanceDefinition.GetObjects()[0].Geometry.GetBoundingBox(true).Text());
            Assert.Equal(Transform.Translation(10, 20, 0), chair.InstanceXform);
        }

        [Fact]
        public void NormalizeBlockLeavesAMirroredInstanceRigidInItsPlace()
        {
            var doc = StandIn.Start();
            // The mirror across the world YZ plane makes the transform's determinant -1. After
            // normalizing it must be +1, to six decimals, with the first member's world box
            // unchanged.
            string before = ((InstanceObject)doc.Named("chair-mirrored")).FirstMemberBox();

            StandIn.Type("NormalizeBlock", "chair-mirrored");

            var chair = (InstanceObject)doc.Named("chair-mirrored");
            Assert.Equal("Chair_Normalized", chair.InstanceDefinition.Name);
            Assert.Equal(1, chair.InstanceXform.Determinant, 6);
            Assert.Equal(before, chair.FirstMemberBox());
        }

        [Fact]
        public void RenameBlockNamesADefinitionByItsLength()
        {
            var doc = StandIn.Start();

            // The top spans x from -10 to 10, so ToggleLengthX appends 20 with two decimals and
            // the model unit.
            StandIn.Type("RenameBlock", "table1", "ToggleLengthX", "");

            Assert.Equal("Table_20.00Millimeters", ((InstanceObject)doc.Named("table1")).InstanceDefinition.Name);
        }

        [Fact]
        public void RenameBlockRenamesNestedDefinitionsToo()
        {
            var doc = StandIn.Start();

            // ToggleNested also renames Leg, 1 wide from -0.5 to 0.5, making two renames, while
            // Chair is untouched.
            string output = StandIn.Type("RenameBlock", "table1", "ToggleLengthX", "ToggleNested", "Rename");

            Assert.Contains("Renamed 2 block definition(s).", output);
            Assert.Equal(new[] { "Leg_1.00Millimeters", "Table_20.00Millimeters", "Chair" }, doc.InstanceDefinitions.Select(d => d.Name));
        }

        [Fact]
        public void RenameBlockNumbersATakenNameOnlyInASeries()
        {
            var doc = StandIn.Start();
            var chair1 = (InstanceObject)doc.Named("chair1");

            // "Table" is already a definition name, so after ToggleSeries nothing is renamed; with
            // the default toggles the second run numbers it _1.
            string output = StandIn.Type("RenameBlock", "chair1", "Prefix", "Table", "ToggleSeries", "");
            Assert.Contains("Renamed 0 block definition(s).", output);
            Assert.Equal("Chair", chair1.InstanceDefinition.Name);

            StandIn.Type("RenameBlock", "chair1", "Prefix", "Table", "");
            Assert.Equal("Table_1", chair1.InstanceDefinition.Name);
        }

        [Fact]
        public void CreateOrientedBlockMakesABlockOnThePickedPlane()
        {
            var doc = StandIn.Start();

            // The picked plane has its origin at (0,-20,0) and its axes along world X and Y. Rail1
            // is stored on the plane's X axis and rail2 two units below it, the instance is moved
            // by (0,-20,0), and the loose curves are gone.
            StandIn.Type("CreateOrientedBlock", "rail1 rail2", "0,-20,0", "10,-20,0", "0,-10,0", "Rails");

            var rails = (InstanceObject)doc.Objects.FindByObjectType(ObjectType.InstanceReference).Last();
            Assert.Equal("Rails", rails.InstanceDefinition.Name);
            Assert.Equal(new[] { "(0,0,0)-(10,0,0)", "(0,-2,0)-(10,-2,0)" }, rails.InstanceDefinition.GetObjects().Select(o => o.Geometry.GetBoundingBox(true).Text()));
            Assert.Equal(Transform.Translation(0, -20, 0), rails.InstanceXform);
            Assert.Empty(doc.Objects.FindByObjectType(ObjectType.Curve));
        }

        [Fact]
        public void CreateOrientedBlockTakesTheConstructionPlane()
        {
            var doc = StandIn.Start();

            // The construction plane here is world XY, so the geometry keeps world coordinates,
            // the transform is the identity and Enter takes the name OrientedBlock.
            StandIn.Type("CreateOrientedBlock", "rail1", "UseCPlane", "");

            var block = (InstanceObject)doc.Objects.FindByObjectType(ObjectType.InstanceReference).Last();
            Assert.Equal("OrientedBlock", block.InstanceDefinition.Name);
            Assert.Equal("(0,-20,0)-(10,-20,0)", block.InstanceDefinition.GetObjects()[0].Geometry.GetBoundingBox(true).Text());
            Assert.Equal(Transform.Identity, block.InstanceXform);
        }

        [Fact]
        public void CreateOrientedBlockRefusesANameInUseOrParallelAxes()
        {
            var doc = StandIn.Start();

            // A name in use aborts the command: the sample's three definitions stay and rail1
            // remains.
            string output = StandIn.Type("CreateOrientedBlock", "rail1", "UseCPlane", "Table");

            Assert.Contains("Block definition with that name already exists.", output);
            Assert.Equal(3, doc.InstanceDefinitions.Count());
            Assert.NotNull(doc.Named("rail1"));

            // The Y point (5,-20,0) lies on the X axis line, so the axes are parallel; nothing is
            // added and rail2 stays put.
            StandIn.Type("CreateOrientedBlock", "rail1 rail2", "0,-20,0", "10,-20,0", "5,-20,0", "Rails");

            Assert.Equal(3, doc.InstanceDefinitions.Count());
            Assert.Equal("(0,-22,0)-(10,-22,0)", doc.Named("rail2").Geometry.GetBoundingBox(true).Text());
        }

        [Fact]
        public void ChangeBlockOriginMovesTheDefinitionAndKeepsEveryInstanceInPlace()
        {
            var doc = StandIn.Start();
            var chairs = new[] { "chair1", "chair-scaled", "chair-mirrored" };
            var before = chairs.Select(name => ((InstanceObject)doc.Named(name)).FirstMemberBox()).ToArray();

            // The new origin (0,22,0) is (0,2,0) inside chair1, which sits at (0,20,0). The Chair
            // geometry therefore shifts -2 in Y, and all three chair instances are moved so their
            // world boxes match those taken before.
            string output = StandIn.Type("ChangeBlockOrigin", "chair1", "0,22,0", "1,22,0", "0,23,0");

            Assert.Contains("Updated origin for block 'Chair' and 3 instances.", output);
            Assert.Equal("(-2,-4,0)-(2,0,4)", doc.InstanceDefinitions.Find("Chair").GetObjects()[0].Geometry.GetBoundingBox(true).Text());
            Assert.Equal(before, chairs.Select(name => ((InstanceObject)doc.Named(name)).FirstMemberBox()));
        }

        [Fact]
        public void ChangeBlockOriginCorrectsNestedReferencesInTheirDefinition()
        {
            var doc = StandIn.Start();
            // A lone Leg at (40,40,0) is picked by its id. The origin (40,40,7) is the leg's top,
            // so Leg's geometry drops by 7.
            var leg = doc.Objects.AddInstanceObject(doc.InstanceDefinitions.Find("Leg").Index, Transform.Translation(40, 40, 0));
            int count = doc.Objects.Count();

            StandIn.Type("ChangeBlockOrigin", leg.ToString(), "40,40,7", "41,40,7", "40,41,7");

            Assert.Equal(count, doc.Objects.Count());
            var table = doc.InstanceDefinitions.Find("Table").GetObjects();
            // Index 1 is Table's first leg, after the top, at (9,5,0); its nested transform must
            // absorb the 7 to keep the world box (8.5,4.5,0)-(9.5,5.5,7).
            Assert.Equal("(8.5,4.5,0)-(9.5,5.5,7)", ((InstanceObject)table[1]).FirstMemberBox());
        }

        [Fact]
        public void InsertBlockSimpleFailsWithNoBlockChosen()
        {
            var doc = StandIn.Start();
            // BlockToInsert is static, so it is cleared here; with no block the command fails and
            // adds nothing.
            InsertBlockSimpleCommand.BlockToInsert = null;
            int count = doc.Objects.Count();

            string output = StandIn.Type("InsertBlockSimple");

            Assert.Contains("No block defined for insertion.", output);
            Assert.Contains("InsertBlockSimple: Failure", output);
            Assert.Equal(count, doc.Objects.Count());
        }
    }
}
