using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace SolneNia
{
    /// <summary>
    /// Manages the state and lifecycle of the "Block Edit Mode" session.
    /// </summary>
    public static class BlockEditSession
    {
        /// <summary>
        /// Ties one proxy object back to the instance it came from and the definition slot it
        /// edits.
        /// </summary>
        private class ProxyData
        {
            public int DefinitionIndex;
            public Guid OriginalInstanceId;
            /// <summary>
            /// The instance transform captured when the proxy was made; edits are mapped back to
            /// block space with its inverse.
            /// </summary>
            public Transform InstanceXform; // The xform of the instance when we exploded it
            /// <summary>
            /// Position in the definition's GetObjects() order; it only stays valid while that
            /// order and count stay the same.
            /// </summary>
            public int ObjectIndex; // Index of object within definition (to help identify it)
        }

        private static BlockEditHudConduit _hudConduit; 

        private struct PendingUpdate
        {
            public Guid ProxyId;
            public ProxyData Data;
        }

        public static bool IsActive { get; private set; } = false;
        /// <summary>
        /// Keyed by the current proxy id; a replace changes the id, so the entry is moved to the
        /// new key.
        /// </summary>
        private static Dictionary<Guid, ProxyData> _proxyMap = new Dictionary<Guid, ProxyData>();
        /// <summary>
        /// While true, replace events are ignored, so the session's own deletions are not taken as
        /// user edits.
        /// </summary>
        private static bool _isSyncing = false;
        private static Queue<PendingUpdate> _pendingUpdates = new Queue<PendingUpdate>();
        /// <summary>The instances this session hid, and so shows again when it ends.</summary>
        private static HashSet<Guid> _hiddenInstanceIds = new HashSet<Guid>();

        private static void OnIdle(object sender, EventArgs e)
        {
            // Definitions are rewritten on Idle, outside the replace event, and the queue is
            // drained in one pass.
            if (_pendingUpdates.Count == 0) return;

            // Process all pending updates
            while(_pendingUpdates.Count > 0)
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                // With no active document the loop stops and the remaining updates stay queued for
                // the next Idle.
                if (doc == null) return; 
                var update = _pendingUpdates.Dequeue();

                UpdateDefinitionAndPeers(doc, update.ProxyId, update.Data);
            }
        }

        public static void Enable(RhinoDoc doc)
        {
            // A second Enable would add a second set of proxies and double-hook the events.
            if (IsActive) return;

            IsActive = true;
            _proxyMap.Clear();
            _pendingUpdates.Clear();
            _hiddenInstanceIds.Clear();
            
            // Ensure Idle is hooked
            RhinoApp.Idle += OnIdle;

            // Hook HUD
            if (_hudConduit == null) _hudConduit = new BlockEditHudConduit();
            _hudConduit.Enabled = true;

            // 1. Find all Instance Objects (Top Level)
            var settings = new ObjectEnumeratorSettings { ObjectTypeFilter = ObjectType.InstanceReference, ActiveObjects = true };
            // Only top-level, active instances are collected; instances hidden before this call
            // are skipped.
            var instances = doc.Objects.GetObjectList(settings).Cast<InstanceObject>().ToList();

            // Deselect all first to start clean
            doc.Objects.UnselectAll();

            foreach (var instance in instances)
            {
                try
                {
                    // An instance with no definition is skipped and stays visible.
                    if (instance.InstanceDefinition == null) continue;

                    // 2. Create Proxies
                    CreateProxiesForInstance(doc, instance);

                    // 3. Hide the original instance
                    doc.Objects.Hide(instance, true);
                    _hiddenInstanceIds.Add(instance.Id);
                }
                catch (Exception ex)
                {
                    // One failing instance is reported and skipped so the other instances still
                    // get proxies.
                    RhinoApp.WriteLine($"[ERROR] Processing instance {instance.Id} failed: {ex.Message}");
                }
            }

            // Hook event handlers
            RhinoDoc.ReplaceRhinoObject += OnReplaceObject;
            // Hooked after the proxies exist, so adding them raises no replace handling.
            RhinoDoc.DeleteRhinoObject += OnDeleteObject;

            doc.Views.Redraw();
        }

        /// <summary>
        /// Ends the session; edits still queued are written first, the others were already written
        /// edit by edit on Idle.
        /// </summary>
        public static void Disable(RhinoDoc doc)
        {
            if (!IsActive) return;

            // Unhook event handlers FIRST to prevent reentrancy
            RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
            RhinoDoc.DeleteRhinoObject -= OnDeleteObject;
            RhinoApp.Idle -= OnIdle;
            // Queued edits still waiting for Idle are written now, before their proxies go.
            OnIdle(null, EventArgs.Empty);
            _pendingUpdates.Clear();

            // Hide the HUD but keep the instance for later reuse
            if (_hudConduit != null) _hudConduit.Enabled = false;
            
            // Temporary flag to ignore events triggered by our own deletion/cleanup
            _isSyncing = true;

            // Delete all proxies
            foreach (var id in _proxyMap.Keys.ToList())
            {
                doc.Objects.Delete(id, true);
            }
            _proxyMap.Clear();

            // Restore original instances (Unhide them)
            var settings = new ObjectEnumeratorSettings { ObjectTypeFilter = ObjectType.InstanceReference, HiddenObjects = true };
            // Only the instances this session hid are shown; any that were hidden before the mode
            // started stay hidden.
            var hiddenInstances = doc.Objects.GetObjectList(settings).Where(o => _hiddenInstanceIds.Contains(o.Id)).ToList();

            foreach (var rhinoObj in hiddenInstances)
            {
                doc.Objects.Show(rhinoObj, true);
            }

            _isSyncing = false;
            IsActive = false;
            doc.Views.Redraw();
        }

        private static void CreateProxiesForInstance(RhinoDoc doc, InstanceObject instance)
        {
            var def = instance.InstanceDefinition;
            var xform = instance.InstanceXform;

            // Iterate over Definition Geometry
            // We use Definition.GetObjects() which returns RhinoObjects for the definition content.
            var defObjects = def.GetObjects();

            for (int i = 0; i < defObjects.Length; i++)
            {
                var defObj = defObjects[i];

                // Create a copy of geometry and transform it to world space
                var geom = defObj.Geometry.Duplicate();
                // Moves the copy into world space so the proxy sits where the block shows it.
                geom.Transform(xform);

                // Handle Attributes: Clone them, but set to Normal to ensure visibility
                var attributes = defObj.Attributes.Duplicate();
                // Forces normal mode and visibility so geometry that is locked or hidden inside
                // the definition can still be picked.
                attributes.Mode = ObjectMode.Normal;
                attributes.Visible = true;

                // Handle Nested Block Instances: InstanceGeometry cannot be added directly as top-level objects via Add().
                // We must check if it is nested and use AddInstanceObject instead.
                Guid proxyId = Guid.Empty;
                
                // A nested block is added as an instance of its own definition with the reference
                // transform that was just multiplied by the outer xform.
                if (geom is InstanceReferenceGeometry nestedRef)
                {
                    // This is a nested block (e.g. a chair inside a table)
                    // We add it as an InstanceObject referencing the same definition, with the calculated world transform (geom).
                    var nestedDef = doc.InstanceDefinitions.FindId(nestedRef.ParentIdefId);
                    if (nestedDef != null)
                    {
                        // AddInstanceObject(definitionIndex, transform, attributes)
                        proxyId = doc.Objects.AddInstanceObject(nestedDef.Index, nestedRef.Xform, attributes);
                    }
                    else
                    {
                        RhinoApp.WriteLine($"[ERROR] Could not find definition for nested block {nestedRef.ParentIdefId}");
                    }
                }
                else
                {
                    // Standard Geometry (BrepObject, MeshObject, etc.)
                    proxyId = doc.Objects.Add(geom, attributes);
                }
                
                // Only proxies that were actually added are tracked; a failed add leaves that
                // definition slot with no proxy.
                if (proxyId != Guid.Empty)
                {
                    _proxyMap[proxyId] = new ProxyData
                    {
                        DefinitionIndex = def.Index,
                        OriginalInstanceId = instance.Id,
                        InstanceXform = xform,
                        ObjectIndex = i
                    };
                }
            }
        }

        private static void OnReplaceObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (_isSyncing || !IsActive) return;
            if (e.OldRhinoObject == null || e.NewRhinoObject == null) return;

            Guid oldId = e.OldRhinoObject.Id;
            Guid newId = e.NewRhinoObject.Id;

            // Changes to objects that are not proxies are ignored.
            if (_proxyMap.ContainsKey(oldId))
            {
                // It's a proxy that was modified. Re-queue on Idle
                ProxyData data = _proxyMap[oldId];
                
                _proxyMap.Remove(oldId);
                _proxyMap[newId] = data;
                
                // Enqueue update instead of syncing immediately, once per proxy
                if (!_pendingUpdates.Any(u => u.ProxyId == newId))
                {
                    _pendingUpdates.Enqueue(new PendingUpdate { ProxyId = newId, Data = data });
                }
            }
        }

        private static void OnDeleteObject(object sender, RhinoObjectEventArgs e)
        {
        }

        private static void UpdateDefinitionAndPeers(RhinoDoc doc, Guid modifiedProxyId, ProxyData data)
        {
            RhinoApp.WriteLine($"[DEBUG] Syncing Proxy {modifiedProxyId} to Definition Index {data.DefinitionIndex}");

            // 1. Get the modified proxy object
            RhinoObject proxyObj = doc.Objects.FindId(modifiedProxyId);
            // The proxy may have been deleted before Idle ran; in that case the edit is skipped.
            if (proxyObj == null) return;

            // 2. Calculate new geometry in local space
            // Current World = LocalOld * InstanceXform
            // We want LocalNew in ProxyObj: ProxyObj * InverseInstanceXform = LocalNew
            
            Transform inverseXform;
            // A singular instance transform, such as a scale of 0, cannot be undone, so the edit
            // is not written back.
            if (!data.InstanceXform.TryGetInverse(out inverseXform))
            {
                RhinoApp.WriteLine("Error: Non-invertible transform.");
                return;
            }
            
            GeometryBase newLocalGeom = proxyObj.Geometry.Duplicate();
            newLocalGeom.Transform(inverseXform);
            
            // 3. Update the Definition
            // We must replace the geometry at index data.ObjectIndex
            var definition = doc.InstanceDefinitions[data.DefinitionIndex];
            var objects = definition.GetObjects(); // RhinoObjects in definition
            
            // Create lists of new geometries and new attributes for ModifyGeometry
            var outGeoms = new List<GeometryBase>();
            var outAttrs = new List<ObjectAttributes>();

            for (int i = 0; i < objects.Length; i++)
            {
                // Every other slot is copied unchanged, so the definition keeps its object count
                // and order.
                if (i == data.ObjectIndex)
                {
                    // This is the one we modified; take its attributes from the proxy
                    outGeoms.Add(newLocalGeom);
                    // Attribute changes on the proxy go into the definition, but not the Normal
                    // mode and visibility forced at creation.
                    var proxyAttributes = proxyObj.Attributes.Duplicate();
                    proxyAttributes.Mode = objects[i].Attributes.Mode;
                    proxyAttributes.Visible = objects[i].Attributes.Visible;
                    outAttrs.Add(proxyAttributes);
                }
                else
                {
                    outGeoms.Add(objects[i].Geometry.Duplicate());
                    outAttrs.Add(objects[i].Attributes.Duplicate());
                }
            }
            
            // We use ModifyGeometry directly on the InstanceDefinition
            bool success = doc.InstanceDefinitions.ModifyGeometry(definition.Index, outGeoms, outAttrs);

            if (!success)
            {
                RhinoApp.WriteLine("[ERROR] Failed to modify definition " + definition.Name + ". Changes lost.");
            }
            
            if (success)
            {
                // 4. Update Peers: rebuild the proxies of the other instances of this definition
                RefreshProxiesForDefinition(doc, definition.Index, data.OriginalInstanceId);
            }
        }

        private static void RefreshProxiesForDefinition(RhinoDoc doc, int defIndex, Guid excludeInstanceId)
        {
             // Proxies of this definition that belong to other instances; an instance whose own
             // edit is still queued keeps its proxies, or that edit would find no proxy and be lost.
             var proxiesToRemove = _proxyMap.Where(kvp => kvp.Value.DefinitionIndex == defIndex && kvp.Value.OriginalInstanceId != excludeInstanceId
                 && !_pendingUpdates.Any(u => u.Data.OriginalInstanceId == kvp.Value.OriginalInstanceId)).ToList();
             // Collected before deletion so each affected instance is rebuilt once, even if it had
             // several proxies.
             var originalIds = proxiesToRemove.Select(kvp => kvp.Value.OriginalInstanceId).Distinct().ToList();
             
             // Delete Proxies
             foreach(var kvp in proxiesToRemove)
             {
                 _proxyMap.Remove(kvp.Key);
                 // The map entry is removed before Delete so the id is no longer tracked when the
                 // object goes.
                 doc.Objects.Delete(kvp.Key, true);
             }
             
             // Re-create proxies for the original instances
             foreach(var origId in originalIds)
             {
                 var obj = doc.Objects.FindId(origId) as InstanceObject;
                 if (obj != null)
                 {
                     // Proxies are already gone, so just re-create them
                     CreateProxiesForInstance(doc, obj);
                 }
             }
        }
    }
}
