using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;

namespace SolneNia
{
  /// <summary>
  /// The panel id is read back from this attribute through PanelId, so changing the string makes
  /// the host treat it as a different panel.
  /// </summary>
  [System.Runtime.InteropServices.Guid("98606406-EF62-4C1F-9311-53697DC0A894")]
  public class BlockTreePanel : Panel
  {
    TreeGridView tree;
    
    // We store the doc we last saw to avoid ActiveDoc switching away from us
    private RhinoDoc _currentDoc;
    
    // Conduit to handle highlighting
    private static HighlightConduit _conduit;
    
    // Debounce logic
    private bool _updatePending = false;
    private DateTime _lastUpdate = DateTime.MinValue;
    /// <summary>
    /// Minimum gap in milliseconds between two tree rebuilds, checked in OnIdle.
    /// </summary>
    private const int DebounceMs = 200;

    public static Guid PanelId
    {
      get { return typeof(BlockTreePanel).GUID; }
    }

    public BlockTreePanel()
    {
      if (_conduit == null)
      {
        _conduit = new HighlightConduit();
      }

      // Initialize Tree View (TreeGridView)
      tree = new TreeGridView();
      tree.ShowHeader = true;
      
      // Columns
      tree.Columns.Add(new GridColumn { HeaderText = "Block Name", DataCell = new TextBoxCell(0), Width = 180 });
      tree.Columns.Add(new GridColumn { HeaderText = "Instances in Selection", DataCell = new TextBoxCell(1), Width = 120 });
      tree.Columns.Add(new GridColumn { HeaderText = "Instances in Model", DataCell = new TextBoxCell(2), Width = 110 });

      Content = tree;

      // Context Menu
      var contextMenu = new ContextMenu();
      var insertItem = new ButtonMenuItem { Text = "Insert Block" };
      insertItem.Click += OnInsertBlock;
      contextMenu.Items.Add(insertItem);
      
      var highlightItem = new ButtonMenuItem { Text = "Highlight Instances" };
      highlightItem.Click += OnHighlightInstances;
      contextMenu.Items.Add(highlightItem);
      
      tree.ContextMenu = contextMenu;

      // Event Subscriptions
      RhinoDoc.SelectObjects += OnEvent;
      RhinoDoc.DeselectObjects += OnEvent;
      RhinoDoc.DeselectAllObjects += OnEvent;
      RhinoApp.Idle += OnIdle;

      // Initial Update
      if (RhinoDoc.ActiveDoc != null)
      {
        _currentDoc = RhinoDoc.ActiveDoc;
        // Only flags the update; the tree is first filled by OnIdle, not here.
        TriggerUpdate();
      }
    }

    protected override void Dispose(bool disposing)
    {
      // The events are static: a closed panel lets go of them, or it stays alive and rebuilding.
      RhinoDoc.SelectObjects -= OnEvent;
      RhinoDoc.DeselectObjects -= OnEvent;
      RhinoDoc.DeselectAllObjects -= OnEvent;
      RhinoApp.Idle -= OnIdle;
      base.Dispose(disposing);
    }

    private void OnInsertBlock(object sender, EventArgs e)
    {
      if (tree.SelectedItem is TreeGridItem item)
      {
        if (item.Tag is InstanceDefinition idef)
        {
          // The command reads this static handoff when it runs, so it must be set before
          // RunScript.
          InsertBlockSimpleCommand.BlockToInsert = idef;
          RhinoApp.RunScript("InsertBlockSimple", false);
        }
      }
    }
    
    private void OnHighlightInstances(object sender, EventArgs e)
    {
       // Highlighting is disabled for performance
       RhinoApp.WriteLine("Highlighting is currently disabled for performance.");
       if (_conduit != null)
       {
         // The conduit is only switched off here; TargetDefinitionId and the cached boxes stay as
         // they were.
         _conduit.Enabled = false;
         _currentDoc?.Views.Redraw();
       }
    }

    /// <summary>
    /// The order of checks matters: a RhinoDoc sender wins, then the active document, and the
    /// event-args casts are only tried when there is no active document.
    /// </summary>
    private void OnEvent(object sender, EventArgs e)
    {
       // Update _currentDoc based on sender if possible, to persist context when switching tabs
       if (sender is RhinoDoc doc) _currentDoc = doc;
       else if (RhinoDoc.ActiveDoc != null) _currentDoc = RhinoDoc.ActiveDoc;
       else if (e is RhinoObjectEventArgs objArgs) _currentDoc = objArgs.TheObject.Document;
       else if (e is RhinoObjectSelectionEventArgs selArgs) _currentDoc = selArgs.Document;
       else if (e is RhinoDeselectAllObjectsEventArgs deselArgs) _currentDoc = deselArgs.Document;
       
       TriggerUpdate();
    }

    private void TriggerUpdate()
    {
        // Mark as pending. The actual update happens in OnIdle.
        _updatePending = true;
    }

    private void OnIdle(object sender, EventArgs e)
    {
      // Debounce: only update if X ms passed since last update
      if (_updatePending)
      {
         // Uses wall-clock time, so a pending update waits until more than 200 ms have passed
         // since the last rebuild, then runs on a later idle tick.
         if ((DateTime.Now - _lastUpdate).TotalMilliseconds > DebounceMs)
         {
             // The flag is cleared before UpdateTree, so an event raised during the rebuild
             // schedules another one.
             _updatePending = false;
             _lastUpdate = DateTime.Now;
             UpdateTree();
         }
      }
    }

    private void UpdateTree()
    {
      // With no document seen yet, the tree keeps whatever it last showed.
      if (_currentDoc == null) return;
      
      // Detach DataStore to allow modification
      tree.DataStore = null;

      // Calculate Model Counts
      var modelCounts = CalculateModelCounts(_currentDoc);

      // 1. Get Selected Objects (Roots)
      var selectedObjects = _currentDoc.Objects.GetSelectedObjects(false, false);
      // Keyed by InstanceDefinition object, so two references to one definition count together
      // only if they are the same object.
      var selectedInstCounts = new Dictionary<InstanceDefinition, int>();

      foreach (var obj in selectedObjects)
      {
        if (obj is InstanceObject instObj)
        {
          if (instObj.InstanceDefinition != null)
          {
             if (!selectedInstCounts.ContainsKey(instObj.InstanceDefinition))
               selectedInstCounts[instObj.InstanceDefinition] = 0;
             selectedInstCounts[instObj.InstanceDefinition]++;
          }
        }
      }

      var rootCollection = new TreeGridItemCollection();

      // 2. Build Tree Recursively
      // Render all selected instances, even if their definition is also selected.
      // This gives a tree structure of What You See.
      foreach (var kvp in selectedInstCounts)
      {
        // Roots start with multiplier 1, so a root row shows the plain number of selected
        // instances.
        var item = CreateTreeItem(kvp.Key, kvp.Value, modelCounts, 1);
        rootCollection.Add(item);
      }
      
      // With nothing selected the DataStore stays null, so the tree shows empty.
      if (rootCollection.Count > 0)
      {
        tree.DataStore = rootCollection;
      }
    }
    
    // Calculate Aggregates: Total Count of Definition in Model
    // Formula: TotalCount(D) = TopLevelCount(D) + Sum(TotalCount(Parent) * Multiplier)
    private Dictionary<Guid, int> CalculateModelCounts(RhinoDoc doc)
    {
        // Each definition maps to its number of top-level instances, plus placements inside other
        // definitions once resolved.
        var counts = new Dictionary<Guid, int>();
        // Keyed by child definition: each entry lists a parent that contains it and how many
        // copies one parent holds.
        var parents = new Dictionary<Guid, List<(Guid ParentId, int Multiplier)>>();
        
        // Initialize
        foreach (var def in doc.InstanceDefinitions)
        {
            counts[def.Id] = 0;
        }

        // 1. Top-Level Counts (O(N_objects))
        foreach (var obj in doc.Objects.OfType<InstanceObject>())
        {
            if (obj.InstanceDefinition != null)
            {
                 // Instances whose definition was not listed by the enumeration above still get a
                 // starting count.
                 if (!counts.ContainsKey(obj.InstanceDefinition.Id)) counts[obj.InstanceDefinition.Id] = 0;
                 counts[obj.InstanceDefinition.Id]++;
            }
        }

        // 2. Build Parent Map (O(N_defs * N_children))
        foreach (var def in doc.InstanceDefinitions)
        {
            // Deleted definitions add no parent links, so their contents do not inflate child
            // totals.
            if (def.IsDeleted) continue;
            
            var childCounts = new Dictionary<Guid, int>();
            var objects = def.GetObjects();
            foreach (var obj in objects)
            {
                if (obj is InstanceObject nestedInst)
                {
                    if (nestedInst.InstanceDefinition != null)
                    {
                        var childId = nestedInst.InstanceDefinition.Id;
                        // Copies of the same child inside one definition are merged into a single
                        // multiplier, e.g. 3 nested copies give one (parent, 3) entry.
                        if (!childCounts.ContainsKey(childId)) childCounts[childId] = 0;
                        childCounts[childId]++;
                    }
                }
            }
            
            foreach (var kvp in childCounts)
            {
                var childId = kvp.Key;
                var count = kvp.Value;
                if (!parents.ContainsKey(childId)) parents[childId] = new List<(Guid, int)>();
                parents[childId].Add((def.Id, count));
            }
        }

        // 3. Resolve Totals (Memoized DFS)
        var memo = new Dictionary<Guid, int>();
        
        // We want "Total Count in Model" for every def.
        
        foreach (var def in doc.InstanceDefinitions)
        {
            GetTotalCount(def.Id, counts, parents, memo);
        }
        
        // Only ids reached through the definition loop are in the result; the tree falls back to 0
        // for anything missing.
        return memo; // This now contains Total Counts
    }
    
    private int GetTotalCount(Guid defId, Dictionary<Guid, int> topLevelCounts, Dictionary<Guid, List<(Guid ParentId, int Multiplier)>> parents, Dictionary<Guid, int> memo)
    {
        // Memoization makes each definition resolve once; a definition that contains itself would
        // recurse without end, since nothing marks nodes in progress.
        if (memo.ContainsKey(defId)) return memo[defId];
        
        // If not in TopLevel or Parents, Total is 0
        int total = topLevelCounts.ContainsKey(defId) ? topLevelCounts[defId] : 0;
        
        if (parents.ContainsKey(defId))
        {
            foreach (var (pId, mult) in parents[defId])
            {
                int pTotal = GetTotalCount(pId, topLevelCounts, parents, memo);
                // Example: parent P placed 2 times on its own and holding 3 copies of D, with D
                // placed once on its own, gives D = 1 + 2*3 = 7.
                total += (pTotal * mult);
            }
        }
        
        // Stored only after all parents resolve, so a shared parent is computed once, not once per
        // path.
        memo[defId] = total;
        return total;
    }

    /// <summary>
    /// parentMultiplier is how many copies of the parent are in the selection; roots pass 1.
    /// </summary>
    private TreeGridItem CreateTreeItem(InstanceDefinition def, int countInImmediateParent, Dictionary<Guid, int> modelCounts, int parentMultiplier)
    {
      var item = new TreeGridItem();
      
      // Helper recurrence:
      // CurrentWorldCount = ParentWorldCount * CountInParent
      // ParentMultiplier passed in is the parent's World Multiplier. 
      // And CountInImmediateParent is how many times THIS def appears in parent.
      
      int displayCountInSelection = countInImmediateParent * parentMultiplier;

      // The model column shows the whole-document total, the same for every row of this definition
      // however deep it sits.
      int totalInModel = modelCounts.ContainsKey(def.Id) ? modelCounts[def.Id] : 0;

      item.Values = new object[] 
      { 
        def.Name, 
        displayCountInSelection.ToString(), 
        totalInModel.ToString() 
      };
      
      item.Tag = def;

      var childCounts = new Dictionary<InstanceDefinition, int>();
      var objects = def.GetObjects();
      foreach (var obj in objects)
      {
        if (obj is InstanceObject nestedInst)
        {
           if (nestedInst.InstanceDefinition != null)
           {
              if (!childCounts.ContainsKey(nestedInst.InstanceDefinition))
                childCounts[nestedInst.InstanceDefinition] = 0;
              childCounts[nestedInst.InstanceDefinition]++;
           }
        }
      }

      // Example: 2 selected copies of A, each holding 3 of B, give B the row count 6; every nested
      // level gets its own row and recursion.
      foreach(var kvp in childCounts)
      {
        // child: countInParent = kvp.Value
        // My multiplier for child = displayCountInSelection (Recursion!)
        // "displayCountInSelection" is the TOTAL number of instances of This Def in View.
        // Children of This Def = displayCountInSelection * childCountPerThis.
        var childItem = CreateTreeItem(kvp.Key, kvp.Value, modelCounts, displayCountInSelection);
        item.Children.Add(childItem);
      }

      // Every level starts expanded, so the full nesting shows without clicks.
      item.Expanded = true;
      return item;
    }
  }

  // ---------------------------------------------------------------------------------------------
  // HIGHLIGHT CONDUIT
  // ---------------------------------------------------------------------------------------------
  public class HighlightConduit : DisplayConduit
  {
    public Guid TargetDefinitionId { get; set; } = Guid.Empty;
    public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Cyan;
    
    // Cache for bounding boxes to avoid recalculation every frame
    private List<BoundingBox> _cachedBoxes = new List<BoundingBox>();

    public void Recalculate(RhinoDoc doc)
    {
       _cachedBoxes.Clear();
       // The cache is cleared first, so an empty target or null document always leaves nothing to
       // draw.
       if (TargetDefinitionId == Guid.Empty || doc == null) return;

       foreach (var obj in doc.Objects.OfType<InstanceObject>())
       {
         CacheRecursive(obj, Transform.Identity);
       }
    }
    
    
    private void CacheRecursive(InstanceObject instance, Transform parentXform)
    {
       if (instance == null || instance.InstanceDefinition == null) return;
       
       // The parent transform is applied after this instance's own, so nested boxes land in world
       // space.
       Transform fullXform = parentXform * instance.InstanceXform;
       
       if (instance.InstanceDefinition.Id == TargetDefinitionId)
       {
          var def = instance.InstanceDefinition;
          // Calculate 'pure' local content box using objects
          BoundingBox localBox = BoundingBox.Unset;
          foreach(var o in def.GetObjects())
          {
             var geom = o.Geometry;
             
             var b = geom.GetBoundingBox(true);
             // Boxes are unioned in definition space and only then moved, so each instance adds a
             // single box.
             if (localBox.IsValid) localBox.Union(b);
             else localBox = b;
          }
          
          if (localBox.IsValid)
          {
             var corners = localBox.GetCorners();
             // All eight corners are transformed and re-boxed, so the box stays axis-aligned in
             // world space even under rotation.
             for(int i=0; i<corners.Length; i++) corners[i].Transform(fullXform);
             
             var worldBox = new BoundingBox(corners);
             _cachedBoxes.Add(worldBox);
          }
       }

       // Recurse
       foreach(var obj in instance.InstanceDefinition.GetObjects())
       {
          if (obj is InstanceObject nested)
          {
             // Recursion runs even below a match, so targets nested inside targets are boxed too.
             CacheRecursive(nested, fullXform);
          }
       }
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
       // The boxes are added to the view bounds so zoom-extents and clipping do not cut them off.
       if (_cachedBoxes.Count > 0)
       {
          foreach(var b in _cachedBoxes) e.IncludeBoundingBox(b);
       }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
       if (_cachedBoxes.Count == 0) return;
       
       foreach(var b in _cachedBoxes)
       {
          e.Display.DrawBox(b, Color, 2);
       }
    }
  }
}
