/*
 * Writes each chosen block definition to its own .3dm file in a folder the user picks, and can
 * then relink the document's definition to that file. The flow runs from selection, through a loop
 * of options, a folder dialog and gathering the definition indices (plus, with AllNested, every
 * definition nested under them), to SortDefinitionsByDependency, which orders them so nested ones
 * come first. Each definition is then built into a fresh File3dm by the recursive
 * AddDefinitionToFile, and its members are added again as top-level objects. The file is written
 * and optionally linked. A failure in one definition is logged and the rest go on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using System.Windows.Forms;

namespace SolneNia;

public class BlockRefLinkCommand : Command
{
    public override string EnglishName => "BlockRefLink";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // 1. Select Objects
        GetObject go = new GetObject();
        go.SetCommandPrompt("Select blocks to export and link");
        go.GeometryFilter = ObjectType.InstanceReference;
        go.GroupSelect = true;
        go.SubObjectSelect = false;
        // At least one object is required and there is no upper limit, because a maximum of 0
        // means unbounded.
        go.GetMultiple(1, 0);

        if (go.CommandResult() != Result.Success) return go.CommandResult();

        // Any selected object that is not an InstanceObject becomes null and is filtered out, so
        // an empty list ends the command with Failure.
        var selectedInstances = go.Objects()
            .Select(o => o.Object() as InstanceObject)
            .Where(o => o != null)
            .ToList();

        if (!selectedInstances.Any()) return Result.Failure;

        // 2. Configure Options
        var optHierarchy = new OptionToggle(false, "TopLevel", "AllNested");
        // The toggle starts true, which shows as "Yes", while Hierarchy starts false, which shows
        // as "TopLevel".
        var optLink = new OptionToggle(true, "No", "Yes"); // Default Yes
        
        GetOption goOptions = new GetOption();
        goOptions.SetCommandPrompt("Export Options");
        goOptions.AcceptNothing(true);
        goOptions.AddOptionToggle("Hierarchy", ref optHierarchy);
        goOptions.AddOptionToggle("Link", ref optLink);
        
        // Loop to allow multiple option changes
        GetResult resultStep;
        // Clicking an option flips its toggle and returns GetResult.Option, so the prompt repeats.
        // Enter gives Nothing, because AcceptNothing is on, and that ends the loop with the
        // current toggle values.
        do
        {
            resultStep = goOptions.Get(); 
        } while (resultStep == GetResult.Option);
        
        // Only Cancel stops here, and every other non-option result goes on with the toggles as
        // they stand.
        if (resultStep == GetResult.Cancel) return Result.Cancel;
        
        // If we exited the loop, it means the user accepted (Enter/Space) or we got Nothing (meaning Enter was pressed).
        bool exportHierarchy = optHierarchy.CurrentValue;
        bool linkFile = optLink.CurrentValue;

        // 3. Select Folder
        string exportFolder = null;
        // A scripted run never gets a folder, so it always ends with Cancel before anything is
        // exported.
        if (mode == RunMode.Interactive)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select a folder to save exported blocks";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    exportFolder = dialog.SelectedPath;
                }
            }
        }
        else
        {
            RhinoApp.WriteLine("Folder selection required in interactive mode.");
            return Result.Cancel;
        }

        // Closing the dialog without OK leaves exportFolder null, which cancels the command.
        if (string.IsNullOrWhiteSpace(exportFolder) || !Directory.Exists(exportFolder))
            return Result.Cancel;

        // 4. Gather Definitions
        var definitions = new HashSet<int>();
        foreach (var instance in selectedInstances)
        {
            if (instance.InstanceDefinition != null)
                definitions.Add(instance.InstanceDefinition.Index);
        }

        // A walk with an explicit stack, where the definitions set doubles as the visited set.
        // Each index is pushed at most once, so nesting that loops back on itself still ends.
        if (exportHierarchy)
        {
            var stack = new Stack<int>(definitions);
            while (stack.Count > 0)
            {
                int defIndex = stack.Pop();
                var def = doc.InstanceDefinitions[defIndex];
                if (def == null) continue;

                var defObjects = def.GetObjects();
                foreach (var obj in defObjects)
                {
                    if (obj is InstanceObject nestedInstance && nestedInstance.InstanceDefinition != null)
                    {
                        if (!definitions.Contains(nestedInstance.InstanceDefinition.Index))
                        {
                            definitions.Add(nestedInstance.InstanceDefinition.Index);
                            stack.Push(nestedInstance.InstanceDefinition.Index);
                        }
                    }
                }
            }
        }
        
        // Nested definitions that are also in the set are exported and linked before the
        // definitions that contain them.
        var sortedIndices = SortDefinitionsByDependency(doc, definitions);
        
        // 5. Process
        int successCount = 0;

        foreach (int defIndex in sortedIndices)
        {
             var def = doc.InstanceDefinitions[defIndex];
             if (def == null || def.IsDeleted) continue;
             
             string fileName = def.Name + ".3dm";
             string filePath = Path.Combine(exportFolder, fileName);
             
             // An exception here is logged for this definition only, and that definition is not
             // counted in successCount.
             try
             {
                 // Export INCLUDING all dependencies as a standalone file
                 using var fileToExport = new File3dm();
                 var usedDefs = new HashSet<Guid>();
                 // usedDefs is new for each file, so every exported file carries its own copy of
                 // all the definitions nested under it.
                 AddDefinitionToFile(doc, def, fileToExport, usedDefs);
                 // A linked block takes the file's top-level model objects, not its definitions, so
                 // the block's own objects are written as model objects too.
                 var defInFile = fileToExport.AllInstanceDefinitions.FindName(def.Name);
                 // The members are read from the file's copy of the definition. Their nested
                 // references therefore already point at the file's definition ids, and Mode is
                 // reset to Normal so the top-level copies are not hidden or locked.
                 foreach (var member in defInFile.GetObjectIds().Select(fileToExport.Objects.FindId).ToList())
                 {
                     var attributes = member.Attributes.Duplicate();
                     attributes.Mode = ObjectMode.Normal;
                     fileToExport.Objects.Add(member.Geometry, attributes);
                 }
                 
                 var options = new File3dmWriteOptions();
                 fileToExport.Write(filePath, options);
                 
                 if (linkFile)
                 {
                    // A false return only prints a warning, and the definition is not counted.
                    bool updated = doc.InstanceDefinitions.ModifySourceArchive(def.Index, filePath, InstanceDefinitionUpdateType.Linked, true);
                    
                    if(updated)
                    {
                        successCount++;
                    }
                    else
                    {
                        RhinoApp.WriteLine($"[Warning] Failed to link {def.Name}");
                    }
                 }
                 else
                 {
                     successCount++;
                 }
             }
             catch (System.Exception ex)
             {
                 RhinoApp.WriteLine($"[Error] Processing {def.Name}: {ex.Message}");
             }
        }
        
        RhinoApp.WriteLine($"Successfully processed {successCount} blocks.");
        doc.Views.Redraw();
        // The command returns Success even when successCount is 0.
        return Result.Success;
    }

    /// <summary>
    /// The definition is marked in usedDefs before its members are walked. A definition shared by
    /// several children is added once, and a loop back to a definition already in progress returns
    /// at once. Nested definitions are added to the file before their parent.
    /// </summary>
    private void AddDefinitionToFile(RhinoDoc doc, InstanceDefinition def, File3dm file, HashSet<Guid> usedDefs)
    {
        if (def == null || usedDefs.Contains(def.Id)) return;
        usedDefs.Add(def.Id);
        
        // 1. Prepare geometry for this definition
        var geoms = new List<GeometryBase>();
        var attrs = new List<ObjectAttributes>();
        
        var objs = def.GetObjects();
        foreach (var obj in objs)
        {
            geoms.Add(obj.Geometry.Duplicate());
            attrs.Add(obj.Attributes.Duplicate());
            
            // RECURSION: If this object references other blocks, add those too
            if (obj is InstanceObject nestedInstance && nestedInstance.InstanceDefinition != null)
            {
                AddDefinitionToFile(doc, nestedInstance.InstanceDefinition, file, usedDefs);
                // The file gives the nested definition a new id, so the reference is pointed at it.
                var nestedInFile = file.AllInstanceDefinitions.FindName(nestedInstance.InstanceDefinition.Name);
                // The geometry added last, the duplicated reference, is replaced by one that
                // points at the file's definition with the same transform. If no definition of
                // that name is in the file, the duplicate stays.
                if (nestedInFile != null) geoms[geoms.Count - 1] = new InstanceReferenceGeometry(nestedInFile.Id, nestedInstance.InstanceXform);
            }
        }
        
        // 2. Add to destination file
        string archive = def.SourceArchive;
        // The definition gets the origin as its base point and an empty URL tag.
        file.AllInstanceDefinitions.Add(
            def.Name, 
            def.Description, 
            archive, 
            "", 
            Point3d.Origin, 
            geoms, 
            attrs
        );
    }
    
    /// <summary>
    /// Returns the given indices in post-order, where every definition comes after the definitions
    /// of the set nested in it. Edges only link members of the set.
    /// </summary>
    private List<int> SortDefinitionsByDependency(RhinoDoc doc, HashSet<int> definitions)
    {
        // 1. Build Dependency Graph
        // Node -> List of Dependencies (Nested Blocks)
        var graph = new Dictionary<int, List<int>>();
        var defIndices = definitions.ToList();

        foreach (var defIndex in defIndices)
        {
            graph[defIndex] = new List<int>();
            var def = doc.InstanceDefinitions[defIndex];
            if (def == null) continue;

            foreach (var obj in def.GetObjects())
            {
                if (obj is InstanceObject nested && nested.InstanceDefinition != null)
                {
                    int nestedIndex = nested.InstanceDefinition.Index;
                    if (definitions.Contains(nestedIndex))
                    {
                        graph[defIndex].Add(nestedIndex);
                    }
                }
            }
        }

        // 2. Perform Topological Sort (DFS)
        var sorted = new List<int>();
        var visited = new HashSet<int>();
        var visiting = new HashSet<int>(); // Cycle detection

        // visiting holds the current path, so reaching a node already on it returns and breaks the
        // loop, while each node still lands in sorted once. Example: with A containing B and the
        // order [A, B], Visit(A) calls Visit(B), which gives [B], and then [B, A].
        void Visit(int node)
        {
            if (visited.Contains(node)) return;
            if (visiting.Contains(node)) 
            {
                // Cycle detected, skip
                return; 
            }

            visiting.Add(node);

            if (graph.ContainsKey(node))
            {
                foreach (var dep in graph[node])
                {
                    Visit(dep);
                }
            }

            visiting.Remove(node);
            visited.Add(node);
            sorted.Add(node); // Add after dependencies are processed
        }

        // Definitions with no nesting are still added, in the order of defIndices.
        foreach (var defIndex in defIndices)
        {
            Visit(defIndex);
        }

        // Return new list without mutating insertion order of 'definitions'
        return sorted; 
    }
}
