// Stand-in for the CAD host's SDK, namespace SCH: the schematic server and the objects of a schematic
// sheet (components, their parameters and footprint models), read from the sheet's element in the
// project file of the host stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SCH
{
    public enum TObjectId { Component, eParameter, eImplementation }
    public enum TIterationDepth { eIterateFirstLevel }
    public enum TRotationBy90 { eRotate0, eRotate90, eRotate180, eRotate270 }

    public class TObjectSet : HashSet<TObjectId>
    {
    }

    public interface ISch_BasicContainer { }
    public interface ISch_ServerInterface { }
    public interface ISch_Document : ISch_BasicContainer { }

    public interface ISch_Component : ISch_BasicContainer
    {
        string FullPartDesignator(int index);
        bool GetState_IsMirrored();
        string GetState_DesignItemId();
        string GetState_UniqueId();
    }

    public interface ISch_Parameter : ISch_BasicContainer
    {
        string GetState_Name();
        void SetState_Name(string name);
        string GetState_Text();
        void SetState_Text(string text);
    }

    public interface ISch_Implementation : ISch_BasicContainer
    {
        string GetState_ModelType();
        bool GetState_IsCurrent();
        string GetState_ModelName();
    }

    public interface ISch_Iterator
    {
        void SetState_IterationDepth(TIterationDepth depth);
    }

    public static class GlobalVars
    {
        public static ISch_ServerInterface SchServer { get; set; }
    }

    public class SchServer : ISch_ServerInterface
    {
        private readonly Dictionary<string, ISch_Document> documents = new Dictionary<string, ISch_Document>(StringComparer.OrdinalIgnoreCase);

        public void Open(string path, XmlElement element)
        {
            if (!documents.ContainsKey(path)) documents.Add(path, new SchDocument(element));
        }

        internal ISch_Document Get(string path)
        {
            ISch_Document doc;
            return documents.TryGetValue(path, out doc) ? doc : null;
        }
    }

    public static class ISch_ServerInterfaceHelper
    {
        public static ISch_Document GetSchDocumentByPath(ISch_ServerInterface server, string path)
        {
            return server == null ? null : ((SchServer)server).Get(path);
        }
    }

    /// <summary>An object of a sheet, with the objects it holds.</summary>
    internal abstract class SchObject
    {
        public abstract TObjectId ObjectId { get; }
        public virtual IEnumerable<object> Children { get { return Enumerable.Empty<object>(); } }
    }

    internal class SchDocument : SchObject, ISch_Document
    {
        private readonly List<SchComponent> components;
        public SchDocument(XmlElement element)
        {
            components = element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Component").Select(e => new SchComponent(e)).ToList();
        }
        /// <summary>
        /// A sheet has no object id in this stub, and asking for one throws, while the host gives
        /// every sheet object one.
        /// </summary>
        public override TObjectId ObjectId { get { throw new NotSupportedException(); } }
        public override IEnumerable<object> Children { get { return components; } }
    }

    internal class SchComponent : SchObject, ISch_Component
    {
        internal readonly XmlElement Element;
        public SchComponent(XmlElement element) { Element = element; }
        public override TObjectId ObjectId { get { return TObjectId.Component; } }

        public override IEnumerable<object> Children
        {
            get
            {
                foreach (XmlElement e in Element.ChildNodes.OfType<XmlElement>())
                {
                    if (e.Name == "Parameter") yield return new SchParameter(e);
                    if (e.Name == "Model") yield return new SchImplementation(e);
                }
            }
        }

        /// <summary>
        /// The index is ignored, so every part gives the stored Designator attribute as it is,
        /// while the host builds the designator of the part with that index.
        /// </summary>
        public string FullPartDesignator(int index) { return Element.GetAttribute("Designator"); }
        public bool GetState_IsMirrored() { return Element.GetAttribute("Mirrored") == "true"; }
        public string GetState_DesignItemId() { return Element.GetAttribute("DesignItemId"); }
        public string GetState_UniqueId() { return Element.GetAttribute("UniqueId"); }

        internal int Attribute(string name)
        {
            string value = Element.GetAttribute(name);
            return value == "" ? 0 : int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal class SchParameter : SchObject, ISch_Parameter
    {
        private readonly XmlElement element;
        public SchParameter(XmlElement element) { this.element = element; }
        public override TObjectId ObjectId { get { return TObjectId.eParameter; } }
        public string GetState_Name() { return element.GetAttribute("Name"); }
        public void SetState_Name(string name) { element.SetAttribute("Name", name); }
        public string GetState_Text() { return element.GetAttribute("Value"); }
        public void SetState_Text(string text) { element.SetAttribute("Value", text); }
    }

    internal class SchImplementation : SchObject, ISch_Implementation
    {
        private readonly XmlElement element;
        public SchImplementation(XmlElement element) { this.element = element; }
        public override TObjectId ObjectId { get { return TObjectId.eImplementation; } }
        public string GetState_ModelType() { return element.GetAttribute("Type"); }
        public bool GetState_IsCurrent() { return element.GetAttribute("Current") == "true"; }
        public string GetState_ModelName() { return element.GetAttribute("Name"); }
    }

    internal class SchIterator : ISch_Iterator
    {
        public SchObject Container;
        public TObjectSet Filter;
        public IEnumerator<object> Position;
        public void SetState_IterationDepth(TIterationDepth depth) { }
    }

    public static class ISch_BasicContainerHelper
    {
        public static void GetState_SchBasicContainer(ISch_BasicContainer container) { }

        public static ISch_Iterator SchIterator_Create(ISch_BasicContainer container)
        {
            return new SchIterator { Container = (SchObject)container };
        }

        public static void SchIterator_Destroy(ISch_BasicContainer container, ref ISch_Iterator iterator)
        {
            iterator = null;
        }

        public static TObjectId GetState_ObjectId(ISch_BasicContainer obj)
        {
            return ((SchObject)obj).ObjectId;
        }
    }

    public static class ISch_IteratorHelper
    {
        public static void SetState_IterationDepth(ISch_Iterator iterator, TIterationDepth depth) { }

        public static void AddFilter_ObjectSet(ISch_Iterator iterator, TObjectSet set)
        {
            ((SchIterator)iterator).Filter = set;
        }

        public static ISch_BasicContainer FirstSchObject(ISch_Iterator iterator)
        {
            SchIterator it = (SchIterator)iterator;
            it.Position = it.Container.Children.Where(o => it.Filter == null || it.Filter.Contains(((SchObject)o).ObjectId)).ToList().GetEnumerator();
            return NextSchObject(iterator);
        }

        public static ISch_BasicContainer NextSchObject(ISch_Iterator iterator)
        {
            SchIterator it = (SchIterator)iterator;
            return it.Position.MoveNext() ? (ISch_BasicContainer)it.Position.Current : null;
        }
    }

    public static class ISch_ComponentHelper
    {
        public static ISch_Parameter AddSchParameter(ISch_Component component)
        {
            XmlElement owner = ((SchComponent)component).Element;
            XmlElement e = owner.OwnerDocument.CreateElement("Parameter");
            owner.AppendChild(e);
            return new SchParameter(e);
        }

        public static TRotationBy90 GetState_Orientation(ISch_Component component)
        {
            return (TRotationBy90)(((SchComponent)component).Attribute("Orientation") / 90 % 4);
        }
    }

    public static class ISch_GraphicalObjectHelper
    {
        /// <summary>
        /// Only components have a location in this stub, and any other object fails the cast, while
        /// the host gives a location for every graphical object, parameters included.
        /// </summary>
        public static DXP.Point GetState_Location(ISch_BasicContainer obj)
        {
            SchComponent component = (SchComponent)obj;
            return new DXP.Point(component.Attribute("X"), component.Attribute("Y"));
        }
    }
}
