/*
 * Exercises the BlockRefLink command by typing its command lines while a Windows Forms timer
 * answers the modal folder dialog, then reads back the written .3dm files and the live document's
 * block definitions. Each test starts a fresh document from sample.3dm, makes its own temp folder,
 * and arms AnswerFolderDialog before typing the command. The Hierarchy and Link options are
 * toggled by typing their names before the empty line that ends the command.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace SolneNia.Tests
{
    /// <summary>BlockRefLink runs Mono's real folder dialog: these tests need an X display (xvfb-run).</summary>
    public class BlockRefLinkTests
    {
        /// <summary>
        /// The new GUID in the folder name keeps each test from seeing files left by another run;
        /// folders are not deleted afterwards.
        /// </summary>
        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "blockreflink-" + Guid.NewGuid())).FullName;

        /// <summary>Once the folder dialog is open, picks the folder in its tree and presses OK, or presses Cancel for null.</summary>
        static void AnswerFolderDialog(string folder)
        {
            // A Windows Forms timer ticks on the message loop, so it keeps firing while the modal
            // dialog pumps messages, polling every 100 ms until the dialog exists.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The dialog is recognised as the first open form holding a TreeView; until one
                // appears the tick returns and polling goes on.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<TreeView>().Any());
                if (dialog == null) return;
                // Stopping before acting means a later tick cannot click a second time.
                timer.Stop();
                if (folder != null)
                {
                    var tree = dialog.Controls.OfType<TreeView>().Single();
                    // The walk starts from the "My Computer" child of the tree's first root, whose
                    // descendants carry absolute paths in their tags.
                    var node = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "My Computer");
                    var parts = folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // For "/tmp/abc" the prefixes are "/", "/tmp" and "/tmp/abc"; each step
                    // expands the current node, then takes the one child whose tag equals the next
                    // prefix.
                    foreach (var path in new[] { "/" }.Concat(parts.Select((_, i) => "/" + string.Join("/", parts.Take(i + 1)))))
                    {
                        node.Expand();
                        node = node.Nodes.Cast<TreeNode>().Single(n => n.Tag?.ToString() == path);
                    }
                    tree.SelectedNode = node;
                }
                // With a null folder nothing is selected and Cancel is pressed instead of OK.
                dialog.Controls.OfType<Button>().Single(b => b.Text == (folder != null ? "OK" : "Cancel")).PerformClick();
            };
            // The timer is started before the command is typed, because Type does not return until
            // the command and its dialog have finished.
            timer.Start();
        }

        [Fact]
        public void ExportsTheHierarchyAndLinksEachBlockToItsFile()
        {
            var doc = StandIn.Start();
            string folder = NewFolder();

            AnswerFolderDialog(folder);
            // Picks the table1 instance and turns Hierarchy on, so Table and the nested Leg are
            // each exported.
            string output = StandIn.Type("BlockRefLink", "table1", "Hierarchy", "");

            Assert.Contains("Successfully processed 2 blocks.", output);
            Assert.Equal(new[] { "Leg" }, File3dm.Read(Path.Combine(folder, "Leg.3dm")).AllInstanceDefinitions.Select(d => d.Name));
            var table = File3dm.Read(Path.Combine(folder, "Table.3dm"));
            Assert.Equal(new[] { "Leg", "Table" }, table.AllInstanceDefinitions.Select(d => d.Name));
            var legId = table.AllInstanceDefinitions.FindName("Leg").Id;
            // The first member of Table is left out; every member after it must be a reference to
            // the Leg definition written into the same file.
            Assert.All(table.AllInstanceDefinitions.FindName("Table").GetObjectIds().Skip(1), id => Assert.Equal(legId, ((InstanceReferenceGeometry)table.Objects.FindId(id).Geometry).ParentIdefId));
            Assert.All(new[] { "Leg", "Table" }, name =>
            {
                var def = doc.InstanceDefinitions.Find(name);
                Assert.True(def.IsReference);
                Assert.Equal(Path.Combine(folder, name + ".3dm"), def.SourceArchive);
            });
            // Linked, each block shows its file's model objects, so it keeps its geometry.
            Assert.Equal("(-10,-6,7)-(10,6,8)", ((InstanceObject)doc.Named("table1")).FirstMemberBox());
            // Five members remain after linking: the first member plus the four Leg references
            // that the panel tests count for one table.
            Assert.Equal(5, doc.InstanceDefinitions.Find("Table").GetObjects().Length);

            // A linked definition is refused by ChangeBlockOrigin.
            Assert.Contains("Cannot modify referenced or null definition.", StandIn.Type("ChangeBlockOrigin", "table1"));
        }

        [Fact]
        public void WithoutLinkOnlyTheTopBlockIsWrittenAndNothingLinked()
        {
            var doc = StandIn.Start();
            string folder = NewFolder();

            AnswerFolderDialog(folder);
            // Typing Link turns linking off, and with Hierarchy left off only the top block is
            // exported.
            StandIn.Type("BlockRefLink", "table1", "Link", "");

            Assert.Equal(new[] { "Table.3dm" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.DoesNotContain(doc.InstanceDefinitions, d => d.IsReference);
        }

        [Fact]
        public void WritesNothingScriptedOrWhenTheDialogIsCancelled()
        {
            var doc = StandIn.Start();

            // The dash-prefixed scripted form cannot show the dialog, so it stops with a message.
            Assert.Contains("Folder selection required in interactive mode.", StandIn.Type("-BlockRefLink", "table1", ""));

            AnswerFolderDialog(null);
            Assert.DoesNotContain("Successfully processed", StandIn.Type("BlockRefLink", "table1", ""));
            Assert.DoesNotContain(doc.InstanceDefinitions, d => d.IsReference);
        }

        [Fact]
        public void AHierarchyWithACycleIsWalkedOnce()
        {
            var doc = StandIn.Start();
            var leg = doc.InstanceDefinitions.Find("Leg");
            var post = leg.GetObjects()[0];
            var tableInLeg = new InstanceReferenceGeometry(doc.InstanceDefinitions.Find("Table").Id, Transform.Identity);
            // Leg now holds its first object plus a Table reference, closing the cycle Table → Leg
            // → Table.
            doc.InstanceDefinitions.ModifyGeometry(leg.Index, new[] { post.Geometry, tableInLeg }, new[] { post.Attributes, new ObjectAttributes() });
            string folder = NewFolder();

            AnswerFolderDialog(folder);
            string output = StandIn.Type("BlockRefLink", "table1", "Hierarchy", "");

            Assert.Contains("Successfully processed 2 blocks.", output);
            // Leg.3dm carries both definitions because Leg now contains Table; the names are
            // sorted since their order is not fixed.
            Assert.Equal(new[] { "Leg", "Table" }, File3dm.Read(Path.Combine(folder, "Leg.3dm")).AllInstanceDefinitions.Select(d => d.Name).OrderBy(n => n));
        }
    }
}
