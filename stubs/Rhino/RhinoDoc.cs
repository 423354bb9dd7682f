// Stand-in for Rhino 8 (RhinoCommon's RhinoDoc and its tables): the document's own lists of
// objects and block definitions, opened from a .3dm model through Rhino3dm, with only the members
// that src/ calls. No undo, layers or worksessions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        internal RhinoDoc()
        {
            Objects = new ObjectTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable();
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;

        public ObjectTable Objects { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }
        public UnitSystem ModelUnitSystem { get; private set; } = UnitSystem.Millimeters;

        /// <summary>
        /// Opens a model: its block definitions with their member objects, its top-level objects
        /// and its unit system, all keeping the ids they have in the file. Without a path the
        /// document is empty.
        /// </summary>
        internal static RhinoDoc Open(string path)
        {
            var doc = new RhinoDoc();
            if (path == null) return doc;
            var file = File3dm.Read(path) ?? throw new IOException($"Cannot read the model {path}");
            doc.ModelUnitSystem = file.Settings.ModelUnitSystem;
            foreach (var idef in file.AllInstanceDefinitions.OrderBy(d => d.Index))
            {
                var members = idef.GetObjectIds().Select(file.Objects.FindId).Where(o => o != null);
                var def = doc.InstanceDefinitions.Insert(idef.Id, idef.Name, idef.Description);
                def.Objects = members.Select(o => RhinoObject.Create(doc, o.Id, o.Geometry, o.Attributes)).ToList();
            }
            foreach (var obj in file.Objects.Where(o => !o.Attributes.IsInstanceDefinitionObject))
                doc.Objects.Insert(obj.Id, obj.Geometry, obj.Attributes);
            return doc;
        }

        /// <summary>A host that starts again starts with no handlers.</summary>
        internal static void ClearEvents()
        {
            SelectObjects = null;
            DeselectObjects = null;
            DeselectAllObjects = null;
            ReplaceRhinoObject = null;
            DeleteRhinoObject = null;
        }

        internal void RaiseSelection(bool selected)
        {
            // These args carry only the document; Rhino's selection args also give the objects
            // whose selection changed and whether they were selected.
            var args = new RhinoObjectSelectionEventArgs(this);
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, args);
        }

        internal void RaiseDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this));
        internal void RaiseReplace(RhinoObject oldObject, RhinoObject newObject) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(oldObject, newObject));
        internal void RaiseDelete(RhinoObject rhinoObject) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(rhinoObject));
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's top-level objects, in the order they were added.</summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        internal readonly List<RhinoObject> List = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        internal Guid Insert(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            List.Add(RhinoObject.Create(_doc, id, geometry, attributes));
            return id;
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => Insert(Guid.NewGuid(), geometry, attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
            AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            return def == null ? Guid.Empty : Add(new InstanceReferenceGeometry(def.Id, instanceXform), attributes);
        }

        /// <summary>Puts a changed copy in the object's place under the same id, as Rhino's Move does.</summary>
        internal void Replace(RhinoObject rhinoObject, GeometryBase geometry)
        {
            int index = List.IndexOf(rhinoObject);
            if (index < 0) return;
            var replacement = RhinoObject.Create(_doc, rhinoObject.Id, geometry, rhinoObject.Attributes);
            replacement.IsSelected = rhinoObject.IsSelected;
            List[index] = replacement;
            // Only the replace event is raised here; Rhino follows it with a delete event and an
            // add event for the same id.
            _doc.RaiseReplace(rhinoObject, replacement);
        }

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);
        public bool Delete(ObjRef objref, bool quiet) => Delete(objref.Object(), quiet);

        public bool Delete(RhinoObject obj, bool quiet = true)
        {
            if (obj == null || !List.Remove(obj)) return false;
            _doc.RaiseDelete(obj);
            return true;
        }

        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Hidden);
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Normal);

        bool SetMode(RhinoObject obj, ObjectMode mode)
        {
            if (!List.Contains(obj)) return false;
            if (mode == ObjectMode.Hidden) SetSelected(new[] { obj }, false);
            obj.Attributes.Mode = mode;
            return true;
        }

        public int UnselectAll()
        {
            var selected = List.Where(o => o.IsSelected).ToList();
            selected.ForEach(o => o.IsSelected = false);
            if (selected.Count > 0) _doc.RaiseDeselectAll();
            return selected.Count;
        }

        public int Select(IEnumerable<Guid> objectIds) => SetSelected(objectIds.Select(FindId), true);

        /// <summary>Hidden objects cannot be selected; returns how many objects changed.</summary>
        internal int SetSelected(IEnumerable<RhinoObject> objects, bool select)
        {
            var changed = objects.Where(o => o != null && List.Contains(o) && o.IsSelected != select && !(select && o.IsHidden)).Distinct().ToList();
            changed.ForEach(o => o.IsSelected = select);
            if (changed.Count > 0) _doc.RaiseSelection(select);
            return changed.Count;
        }

        public RhinoObject FindId(Guid id) => List.FirstOrDefault(o => o.Id == id);

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            List.Where(o => (settings.HiddenObjects || !o.IsHidden) && (o.Geometry.ObjectType & settings.ObjectTypeFilter) != 0).ToList();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => List.Where(o => o.IsSelected).ToList();

        public RhinoObject[] FindByObjectType(ObjectType filter) =>
            GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = filter }).ToArray();

        public IEnumerator<RhinoObject> GetEnumerator() => GetObjectList(new ObjectEnumeratorSettings()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's block definitions; a definition's index is its place here.</summary>
    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _list = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

        public InstanceDefinition this[int index] => index >= 0 && index < _list.Count ? _list[index] : null;

        public InstanceDefinition Find(string instanceDefinitionName) => Find(instanceDefinitionName, true);

        // Names are compared without regard to case, as Rhino does; no definition is ever deleted here.
        public InstanceDefinition Find(string instanceDefinitionName, bool ignoreDeletedInstanceDefinitions) =>
            _list.FirstOrDefault(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        public InstanceDefinition FindId(Guid id) => _list.FirstOrDefault(d => d.Id == id);

        internal InstanceDefinition Insert(Guid id, string name, string description)
        {
            var def = new InstanceDefinition(_doc, _list.Count, id, name, description ?? "");
            _list.Add(def);
            return def;
        }

        /// <summary>Returns the new definition's index, or -1 when the name is empty or in use.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
            var def = Insert(Guid.NewGuid(), name, description);
            def.Objects = Members(geometry, attributes, Transform.Translation(Point3d.Origin - basePoint));
            return def.Index;
        }

        List<RhinoObject> Members(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes, Transform xform)
        {
            var members = geometry.Zip(attributes, (g, a) => RhinoObject.Create(_doc, Guid.NewGuid(), g, a)).ToList();
            members.ForEach(o => o.Geometry.Transform(xform));
            return members;
        }

        /// <summary>Renames a definition; a name that another definition has is refused.</summary>
        public bool Modify(InstanceDefinition idef, string newName, string newDescription, bool quiet)
        {
            var holder = Find(newName);
            if (idef == null || string.IsNullOrWhiteSpace(newName) || (holder != null && holder != idef)) return false;
            idef.Name = newName;
            idef.Description = newDescription;
            return true;
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var def = this[idefIndex];
            if (def == null) return false;
            def.Objects = Members(newGeometry, newAttributes, Transform.Identity);
            return true;
        }

        /// <summary>
        /// Links a definition to a file that exists, which makes it a reference. Linked, it takes the
        /// file's top-level model objects; a block among them is the document's definition of that name.
        /// </summary>
        public bool ModifySourceArchive(int idefIndex, string sourceArchive, InstanceDefinitionUpdateType updateType, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || !File.Exists(sourceArchive)) return false;
            if (updateType == InstanceDefinitionUpdateType.Linked)
                using (var file = File3dm.Read(sourceArchive))
                    def.Objects = file.Objects.Where(o => !o.Attributes.IsInstanceDefinitionObject).Select(o => RhinoObject.Create(_doc, Guid.NewGuid(),
                        o.Geometry is InstanceReferenceGeometry nested ? new InstanceReferenceGeometry(Find(file.AllInstanceDefinitions.First(d => d.Id == nested.ParentIdefId).Name).Id, nested.Xform) : o.Geometry,
                        o.Attributes)).ToList();
            def.SourceArchive = sourceArchive;
            def.UpdateType = updateType;
            def.IsReference = true;
            return true;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
