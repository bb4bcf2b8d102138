// Stand-in for the PLM server: items kept in memory as XML, the AML actions the plug-in sends
// (get, add, edit, delete, lock, unlock, version, getItemAllVersions and the connector's AC_ECOTrigger),
// logins against the seeded users, sequences, and file uploads into a vault folder. Every licence is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace InnovatorServer
{
    public class Server
    {
        private class Fault : Exception
        {
            public readonly string Code;
            public Fault(string code, string message) : base(message) { Code = code; }
        }

        private static readonly string[] SystemProperties = { "id", "config_id", "generation", "is_current", "locked_by_id", "keyed_name" };

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Items live only in this document, filled from the seed at construction and lost when the
        /// process ends, while the real server keeps them in its database.
        /// </summary>
        private readonly XmlDocument store = new XmlDocument();
        private readonly Dictionary<string, int> sequences = new Dictionary<string, int>();
        private readonly string vault;
        private string userId = "";

        public string Url { get; private set; }
        public string Database { get; private set; }

        public Server(int port, string seedFile, string vaultFolder)
        {
            Url = "http://127.0.0.1:" + port;
            vault = vaultFolder;
            XmlDocument seed = new XmlDocument();
            seed.Load(seedFile);
            Database = seed.DocumentElement.GetAttribute("database");
            store.AppendChild(store.CreateElement("Items"));
            foreach (XmlElement item in Children(seed.DocumentElement, "Item")) Add(item, null);
            listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            listener.Start();
            new System.Threading.Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception e) { Console.Error.WriteLine(e); }
                finally { context.Response.Close(); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = path.Contains("/vault/") ? "" : new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string reply;
            if (path.EndsWith("/Server/DBList.aspx"))
            {
                reply = "<DBList><DB id=\"" + System.Security.SecurityElement.Escape(Database) + "\"/></DBList>";
            }
            else if (path.EndsWith("/Server/InnovatorServer.aspx") || path.Contains("/vault/"))
            {
                try
                {
                    Authenticate(context.Request);
                    reply = path.Contains("/vault/") ? Upload(context.Request) : Call(context.Request.Headers["SOAPACTION"], body);
                }
                catch (Fault f)
                {
                    reply = "<Fault><faultcode>" + f.Code + "</faultcode><faultstring>" + System.Security.SecurityElement.Escape(f.Message) + "</faultstring></Fault>";
                }
                catch (XmlException e)
                {
                    reply = "<Fault><faultcode>SOAP-ENV:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></Fault>";
                }
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            // The reply is a bare Result or Fault element, without the SOAP Envelope and Body that
            // the real server wraps around it.
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private void Authenticate(HttpListenerRequest request)
        {
            string login = Uri.UnescapeDataString(request.Headers["AUTHUSER"] ?? "");
            string password = request.Headers["AUTHPASSWORD"] ?? "";
            string database = Uri.UnescapeDataString(request.Headers["DATABASE"] ?? "");
            XmlElement user = Stored.FirstOrDefault(e => e.GetAttribute("type") == "User" && Prop(e, "login_name") == login && Prop(e, "password") == password);
            if (user == null || database != Database)
            {
                throw new Fault("SOAP-ENV:Server.Authentication", "Authentication failed for " + login);
            }
            userId = user.GetAttribute("id");
        }

        private string Call(string action, string body)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(body);
            switch (action)
            {
                case "ValidateUser":
                    return "<Result><id>" + userId + "</id></Result>";
                case "Logoff":
                    return "<Result/>";
                case "GetNextSequence":
                    // Each name counts from 1 in steps of 1, is kept only in memory and comes back
                    // as a bare number, while the real server takes start, step, prefix, suffix
                    // and padding from the stored Sequence item.
                    string name = request.DocumentElement.InnerText;
                    int value;
                    sequences.TryGetValue(name, out value);
                    sequences[name] = ++value;
                    return "<Result>" + value + "</Result>";
                case "ConsumeLicense":
                    throw new Fault("SOAP-ENV:Server.License", "No licence is available for " + request.DocumentElement.InnerText);
                case "ApplyAML":
                    return ApplyAML(request);
            }
            throw new Fault("SOAP-ENV:Client", "Unknown action " + action);
        }

        private string Upload(HttpListenerRequest request)
        {
            string[] segments = request.Url.AbsolutePath.Split('/');
            string folder = Path.Combine(vault, Uri.UnescapeDataString(segments[segments.Length - 2]));
            Directory.CreateDirectory(folder);
            using (FileStream file = File.Create(Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(segments[segments.Length - 1])))))
            {
                request.InputStream.CopyTo(file);
            }
            return "<Result/>";
        }

        /// <summary>
        /// The items of one request are applied in order; their results make one Result. A request
        /// that asked for items and found none answers the fault with code 0.
        /// </summary>
        private string ApplyAML(XmlDocument request)
        {
            XmlDocument output = new XmlDocument();
            XmlElement result = output.CreateElement("Result");
            output.AppendChild(result);
            List<XmlElement> items = request.DocumentElement.Name == "Item" ? new List<XmlElement> { request.DocumentElement } : Children(request.DocumentElement, "Item").ToList();
            // The changes of each item stay in the store even when a later item of the same
            // request faults, while the real server applies a request in one transaction and rolls
            // all of it back.
            foreach (XmlElement item in items)
            {
                foreach (XmlElement stored in Apply(item, null))
                {
                    result.AppendChild(output.ImportNode(stored, true));
                }
            }
            if (!result.HasChildNodes && items.Any(i => i.GetAttribute("action") == "get"))
            {
                throw new Fault("0", "No items of type " + items[0].GetAttribute("type") + " found.");
            }
            return output.OuterXml;
        }

        private IEnumerable<XmlElement> Stored { get { return Children(store.DocumentElement, "Item"); } }

        private static IEnumerable<XmlElement> Children(XmlNode parent, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(e => name == null || e.Name == name).ToList();
        }

        private static string Prop(XmlElement item, string name)
        {
            XmlElement p = item[name];
            return p == null ? "" : p.InnerText;
        }

        private static void SetProp(XmlElement item, string name, string value)
        {
            XmlElement p = item[name] ?? (XmlElement)item.AppendChild(item.OwnerDocument.CreateElement(name));
            p.InnerText = value;
        }

        /// <summary>
        /// The real server builds keyed_name from the properties that the item's type names for it;
        /// this stub takes the first non-empty one of these four properties, or else the id.
        /// </summary>
        private static string KeyedName(XmlElement item)
        {
            foreach (string name in new[] { "keyed_name", "item_number", "name", "login_name" })
            {
                if (Prop(item, name) != "") return Prop(item, name);
            }
            return item.GetAttribute("id");
        }

        private XmlElement ById(string type, string id)
        {
            XmlElement stored = Stored.FirstOrDefault(e => e.GetAttribute("id") == id && (type == "" || e.GetAttribute("type") == type));
            if (stored == null) throw new Fault("SOAP-ENV:Server", "No " + type + " item with id " + id);
            return stored;
        }

        private List<XmlElement> Apply(XmlElement item, string parentId)
        {
            string type = item.GetAttribute("type");
            string id = item.GetAttribute("id");
            XmlElement stored;
            switch (item.GetAttribute("action"))
            {
                case "get":
                    return Query(item).Select(s => Render(s, item)).ToList();
                case "add":
                    return new List<XmlElement> { Render(Add(item, parentId), null) };
                // This stub treats edit and update alike and checks no lock, so it changes an item
                // even when another user has locked it. The real server locks, updates and unlocks
                // for edit, and it fails an update of an item that the user has not locked.
                case "edit":
                case "update":
                    stored = ById(type, id);
                    SetProperties(stored, item);
                    ApplyRelationships(item, id);
                    return new List<XmlElement> { Render(stored, null) };
                case "delete":
                    Delete(ById(type, id));
                    return new List<XmlElement>();
                case "lock":
                case "unlock":
                    stored = ById(type, id);
                    string lockedBy = Prop(stored, "locked_by_id");
                    if (lockedBy != "" && lockedBy != userId) throw new Fault("SOAP-ENV:Server.ItemIsLocked", "The item is locked by another user.");
                    SetProp(stored, "locked_by_id", item.GetAttribute("action") == "lock" ? userId : "");
                    return new List<XmlElement> { Render(stored, null) };
                case "version":
                    return new List<XmlElement> { Render(Version(ById(type, id)), null) };
                case "getItemAllVersions":
                    string configId = Prop(ById(type, id), "config_id");
                    return Stored.Where(e => e.GetAttribute("type") == type && Prop(e, "config_id") == configId)
                        .OrderBy(e => int.Parse(Prop(e, "generation"))).Select(e => Render(e, null)).ToList();
                case "AC_ECOTrigger":
                    XmlElement target = item["item"]["Item"];
                    return new List<XmlElement> { Render(ById(target.GetAttribute("type"), target.GetAttribute("id")), null) };
            }
            throw new Fault("SOAP-ENV:Server", "Unknown action " + item.GetAttribute("action"));
        }

        /// <summary>
        /// A new item keeps the id it was sent with; its config id is that id and it is generation 1.
        /// A relationship takes its parent as source. Nested Relationships are added after it.
        /// </summary>
        private XmlElement Add(XmlElement item, string parentId)
        {
            string id = item.HasAttribute("id") ? item.GetAttribute("id") : Guid.NewGuid().ToString("N").ToUpperInvariant();
            if (Stored.Any(e => e.GetAttribute("id") == id)) throw new Fault("SOAP-ENV:Server", "An item with id " + id + " already exists.");
            XmlElement stored = store.CreateElement("Item");
            stored.SetAttribute("type", item.GetAttribute("type"));
            stored.SetAttribute("id", id);
            SetProp(stored, "config_id", id);
            SetProp(stored, "generation", "1");
            SetProp(stored, "is_current", "1");
            SetProp(stored, "created_by_id", userId);
            if (parentId != null) SetProp(stored, "source_id", parentId);
            foreach (XmlElement p in Children(item, null).Where(p => p.Name != "Relationships"))
            {
                SetProp(stored, p.Name, Value(p));
            }
            store.DocumentElement.AppendChild(stored);
            ApplyRelationships(item, id);
            return stored;
        }

        private void SetProperties(XmlElement stored, XmlElement item)
        {
            foreach (XmlElement p in Children(item, null).Where(p => p.Name != "Relationships" && !SystemProperties.Contains(p.Name)))
            {
                SetProp(stored, p.Name, Value(p));
            }
        }

        /// <summary>A property that holds an item refers to it: one found by a get, or one this request adds.</summary>
        private string Value(XmlElement property)
        {
            XmlElement nested = property["Item"];
            if (nested == null) return property.InnerText;
            string action = nested.GetAttribute("action");
            if (action == "" || action == "get")
            {
                if (nested.HasAttribute("id")) return nested.GetAttribute("id");
                XmlElement found = Query(nested).FirstOrDefault();
                if (found == null) throw new Fault("SOAP-ENV:Server", "No " + nested.GetAttribute("type") + " item matches the reference in " + property.Name);
                return found.GetAttribute("id");
            }
            return Apply(nested, null)[0].GetAttribute("id");
        }

        private void ApplyRelationships(XmlElement item, string parentId)
        {
            XmlElement relationships = item["Relationships"];
            if (relationships == null) return;
            foreach (XmlElement relationship in Children(relationships, "Item").Where(r => r.HasAttribute("action")))
            {
                Apply(relationship, parentId);
            }
        }

        private void Delete(XmlElement stored)
        {
            string id = stored.GetAttribute("id");
            foreach (XmlElement relationship in Stored.Where(e => Prop(e, "source_id") == id)) Delete(relationship);
            store.DocumentElement.RemoveChild(stored);
        }

        /// <summary>The new generation, with copies of its relationships, is left locked by the user.</summary>
        private XmlElement Version(XmlElement stored)
        {
            string oldId = stored.GetAttribute("id");
            XmlElement next = Copy(stored, null);
            SetProp(next, "config_id", Prop(stored, "config_id"));
            SetProp(next, "generation", (int.Parse(Prop(stored, "generation")) + 1).ToString());
            SetProp(next, "locked_by_id", userId);
            SetProp(stored, "is_current", "0");
            foreach (XmlElement relationship in Stored.Where(e => Prop(e, "source_id") == oldId)) Copy(relationship, next.GetAttribute("id"));
            return next;
        }

        private XmlElement Copy(XmlElement stored, string sourceId)
        {
            XmlElement copy = (XmlElement)stored.CloneNode(true);
            string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            copy.SetAttribute("id", id);
            SetProp(copy, "config_id", id);
            if (sourceId != null) SetProp(copy, "source_id", sourceId);
            return (XmlElement)store.DocumentElement.AppendChild(copy);
        }

        /// <summary>Only current generations are found, unless an id is asked for.</summary>
        private List<XmlElement> Query(XmlElement criteria)
        {
            return Stored.Where(e => Matches(e, criteria)).ToList();
        }

        private bool Matches(XmlElement stored, XmlElement criteria)
        {
            if (stored.GetAttribute("type") != criteria.GetAttribute("type")) return false;
            if (criteria.HasAttribute("id")) { if (stored.GetAttribute("id") != criteria.GetAttribute("id")) return false; }
            else if (Prop(stored, "is_current") != "1") return false;
            foreach (XmlElement c in Children(criteria, null).Where(c => c.Name != "Relationships"))
            {
                string value = c.Name == "id" ? stored.GetAttribute("id") : c.Name == "keyed_name" ? KeyedName(stored) : Prop(stored, c.Name);
                XmlElement nested = c["Item"];
                if (nested != null)
                {
                    if (!Query(nested).Any(e => e.GetAttribute("id") == value)) return false;
                }
                else if (c.GetAttribute("condition") == "in")
                {
                    if (!ParseIn(c.InnerText).Contains(value)) return false;
                }
                else if (c.GetAttribute("condition") == "like")
                {
                    string pattern = "^" + Regex.Escape(c.InnerText).Replace("%", ".*").Replace(@"\*", ".*") + "$";
                    if (!Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase)) return false;
                }
                else if (value != c.InnerText) return false;
            }
            return true;
        }

        /// <summary>The values of an "in" list: 'a','b''c' gives a and b'c.</summary>
        private static List<string> ParseIn(string list)
        {
            List<string> values = new List<string>();
            StringBuilder value = null;
            for (int i = 0; i < list.Length; i++)
            {
                char ch = list[i];
                if (value == null)
                {
                    if (ch == '\'') value = new StringBuilder();
                }
                else if (ch == '\'' && i + 1 < list.Length && list[i + 1] == '\'')
                {
                    value.Append('\'');
                    i++;
                }
                else if (ch == '\'')
                {
                    values.Add(value.ToString());
                    value = null;
                }
                else value.Append(ch);
            }
            return values;
        }

        /// <summary>
        /// The stored item, with the items that nested criteria asked for expanded in place and the
        /// relationships that the criteria's Relationships asked for.
        /// </summary>
        private XmlElement Render(XmlElement stored, XmlElement criteria)
        {
            XmlElement e = (XmlElement)stored.CloneNode(true);
            SetProp(e, "keyed_name", KeyedName(stored));
            if (criteria == null) return e;
            foreach (XmlElement c in Children(criteria, null).Where(c => c.Name != "Relationships" && c["Item"] != null))
            {
                XmlElement referenced = Stored.FirstOrDefault(s => s.GetAttribute("id") == Prop(stored, c.Name));
                if (referenced == null) continue;
                e[c.Name].RemoveAll();
                e[c.Name].AppendChild(Render(referenced, c["Item"]));
            }
            XmlElement relationships = criteria["Relationships"];
            if (relationships != null)
            {
                XmlElement output = (XmlElement)e.AppendChild(store.CreateElement("Relationships"));
                string id = stored.GetAttribute("id");
                foreach (XmlElement r in Children(relationships, "Item"))
                {
                    foreach (XmlElement related in Query(r).Where(s => Prop(s, "source_id") == id)) output.AppendChild(Render(related, r));
                }
            }
            return e;
        }
    }
}
