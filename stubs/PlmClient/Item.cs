// Stand-in for the PLM client library, namespace Aras.IOM: an Item is XML work over an XmlDocument.
// A new item's document holds just its Item element; an item taken out of a result stands in a document
// of its own; a result of several items shares the response document.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.IOM
{
    public class Item
    {
        public XmlDocument dom;
        public XmlElement node;
        private List<XmlElement> nodes = new List<XmlElement>();
        private readonly Innovator innovator;
        internal Innovator Innovator { get { return innovator; } }

        internal Item(Innovator innovator, XmlDocument dom, IEnumerable<XmlElement> items)
        {
            this.innovator = innovator;
            this.dom = dom;
            SetNodes(items);
        }

        private void SetNodes(IEnumerable<XmlElement> items)
        {
            nodes = items.ToList();
            node = nodes.Count == 1 ? nodes[0] : null;
        }

        /// <summary>An item of its own document, with the given Item element as its root.</summary>
        internal static Item Alone(Innovator innovator, XmlElement element)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.ImportNode(element, true);
            doc.AppendChild(root);
            return new Item(innovator, doc, new[] { root });
        }

        /// <summary>The items of a server response: the children of Result, or none for a fault.</summary>
        internal static Item FromResponse(Innovator innovator, XmlDocument response)
        {
            XmlElement result = response.DocumentElement.Name == "Result" ? response.DocumentElement : null;
            IEnumerable<XmlElement> items = result == null ? new XmlElement[0] : result.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Item");
            return new Item(innovator, response, items);
        }

        public int getItemCount()
        {
            return isError() ? -1 : nodes.Count;
        }

        public Item getItemByIndex(int index)
        {
            if (nodes.Count == 1 && index == 0 && node == dom.DocumentElement) return this;
            return Alone(innovator, nodes[index]);
        }

        /// <summary>A relative path is taken from the item itself; for a collection, from the document.</summary>
        public Item getItemsByXPath(string xpath)
        {
            XmlNode context = node != null ? (XmlNode)node : dom;
            return new Item(innovator, dom, context.SelectNodes(xpath).OfType<XmlElement>());
        }

        public bool isError() { return dom.DocumentElement != null && dom.DocumentElement.Name == "Fault"; }
        public string getErrorCode() { return Fault("faultcode"); }
        public string getErrorString() { return Fault("faultstring"); }

        private string Fault(string name)
        {
            XmlNode n = isError() ? dom.DocumentElement.SelectSingleNode(name) : null;
            return n == null ? "" : n.InnerText;
        }

        public string getID() { return getAttribute("id", ""); }
        public void setID(string id) { setAttribute("id", id); }
        public string getType() { return getAttribute("type", ""); }
        public string getAction() { return getAttribute("action", ""); }
        public void setAction(string action) { setAttribute("action", action); }
        public bool isNew() { return getAttribute("isNew", "") == "1"; }

        /// <summary>
        /// This is private in this stub, while the library's Item offers getAttribute publicly, so
        /// code outside this class can read attributes only through the typed getters such as
        /// getID, getType and getAction.
        /// </summary>
        private string getAttribute(string name, string defaultValue = null)
        {
            return node != null && node.HasAttribute(name) ? node.GetAttribute(name) : defaultValue;
        }

        public void setAttribute(string name, string value) { node.SetAttribute(name, value); }
        public void removeAttribute(string name) { node.RemoveAttribute(name); }

        private XmlElement Property(string name, bool create)
        {
            XmlElement p = node == null ? null : node.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == name);
            if (p == null && create)
            {
                p = dom.CreateElement(name);
                XmlElement relationships = Property("Relationships", false);
                if (relationships != null) node.InsertBefore(p, relationships);
                else node.AppendChild(p);
            }
            return p;
        }

        /// <summary>A property holding an item reads as that item's id.</summary>
        public string getProperty(string name, string defaultValue = null)
        {
            XmlElement p = Property(name, false);
            if (p == null) return defaultValue;
            XmlElement inner = p["Item"];
            return inner != null ? inner.GetAttribute("id") : p.InnerText;
        }

        public void setProperty(string name, string value) { Property(name, true).InnerText = value ?? ""; }

        public string getPropertyAttribute(string name, string attribute, string defaultValue = null)
        {
            XmlElement p = Property(name, false);
            return p != null && p.HasAttribute(attribute) ? p.GetAttribute(attribute) : defaultValue;
        }

        public void setPropertyAttribute(string name, string attribute, string value)
        {
            Property(name, true).SetAttribute(attribute, value);
        }

        /// <summary>The item is moved into this item's document; the passed object then refers to it there.</summary>
        public void setPropertyItem(string name, Item item)
        {
            XmlElement p = Property(name, true);
            p.RemoveAll();
            Adopt(p, item);
        }

        public void setRelatedItem(Item item) { setPropertyItem("related_id", item); }

        public void addRelationship(Item item) { Adopt(Property("Relationships", true), item); }

        private void Adopt(XmlElement parent, Item item)
        {
            XmlElement imported = (XmlElement)dom.ImportNode(item.node, true);
            parent.AppendChild(imported);
            item.dom = dom;
            item.SetNodes(new[] { imported });
        }

        public Item getRelationships(string type)
        {
            XmlElement relationships = Property("Relationships", false);
            IEnumerable<XmlElement> items = relationships == null ? new XmlElement[0] : relationships.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Item" && e.GetAttribute("type") == type);
            return new Item(innovator, dom, items);
        }

        public void loadAML(string aml)
        {
            dom.LoadXml(aml);
            SetNodes(dom.SelectNodes("//Item").OfType<XmlElement>().Take(1));
        }

        public Item apply()
        {
            return innovator.applyAML("<AML>" + node.OuterXml + "</AML>");
        }

        public override string ToString()
        {
            return node != null ? node.OuterXml : dom.OuterXml;
        }
    }
}
