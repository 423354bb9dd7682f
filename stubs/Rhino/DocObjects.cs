// Stand-in for Rhino 8 (RhinoCommon's Rhino.DocObjects): document objects, block definitions and
// their events, with only the members that src/ calls. Geometry and attributes are Rhino3dm's.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public RhinoDoc Document { get; }

        internal bool IsSelected;
        internal bool IsHidden => Attributes.Mode == ObjectMode.Hidden;

        /// <summary>Selects or unselects the object; returns how many objects changed.</summary>
        public int Select(bool on) => Document.Objects.SetSelected(new[] { this }, on);

        /// <summary>
        /// Makes a document object from copies of the geometry and attributes, as Rhino does when
        /// it adds one; block instance geometry always becomes an InstanceObject.
        /// </summary>
        internal static RhinoObject Create(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            geometry = geometry.Duplicate();
            attributes = attributes?.Duplicate() ?? new ObjectAttributes();
            attributes.ObjectId = id;
            return geometry is InstanceReferenceGeometry
                ? new InstanceObject(doc, id, geometry, attributes)
                : new RhinoObject(doc, id, geometry, attributes);
        }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
            : base(doc, id, geometry, attributes)
        {
        }

        public InstanceDefinition InstanceDefinition =>
            Document.InstanceDefinitions.FindId(((InstanceReferenceGeometry)Geometry).ParentIdefId);

        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public class InstanceDefinition
    {
        readonly RhinoDoc _doc;
        internal List<RhinoObject> Objects = new List<RhinoObject>();
        internal InstanceDefinitionUpdateType UpdateType = InstanceDefinitionUpdateType.Static;

        internal InstanceDefinition(RhinoDoc doc, int index, Guid id, string name, string description)
        {
            _doc = doc;
            Index = index;
            Id = id;
            Name = name;
            Description = description;
        }

        public int Index { get; }
        public Guid Id { get; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        // The stand-in deletes no definitions.
        public bool IsDeleted => false;
        public bool IsReference { get; internal set; }
        public string SourceArchive { get; internal set; } = "";

        /// <summary>The member objects; nested blocks are InstanceObjects.</summary>
        public RhinoObject[] GetObjects() => Objects.ToArray();

        /// <summary>The instances of this definition, top-level and nested: what wheretoLook 1 asks for.</summary>
        public InstanceObject[] GetReferences(int wheretoLook) =>
            _doc.Objects.List.Concat(_doc.InstanceDefinitions.SelectMany(d => d.Objects)).OfType<InstanceObject>().Where(o => o.InstanceDefinition == this).ToArray();
    }

    public class ObjRef
    {
        readonly RhinoDoc _doc;
        readonly Guid _id;

        internal ObjRef(RhinoObject rhinoObject)
        {
            _doc = rhinoObject.Document;
            _id = rhinoObject.Id;
        }

        /// <summary>The object as it is in the document now, or null once it is deleted.</summary>
        public RhinoObject Object() => _doc.Objects.FindId(_id);
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        // Every object of the stand-in is active: it has no worksession references.
        public bool ActiveObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject rhinoObject) => TheObject = rhinoObject;
        public RhinoObject TheObject { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc) => Document = doc;
        public RhinoDoc Document { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc) => Document = doc;
        public RhinoDoc Document { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
        {
            OldRhinoObject = oldObject;
            NewRhinoObject = newObject;
        }

        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }
}
