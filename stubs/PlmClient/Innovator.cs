// Stand-in for the PLM client library, namespace Aras.IOM: the connection and the Innovator object.
// Every call goes over HTTP to the server the user named (here the PLM server stand-in); the user name
// and the MD5 of the password travel with each request.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Aras.IOM
{
    public interface IServerConnection
    {
        string GetDatabaseName();
    }

    public class IomFactory
    {
        public Aras.IOME.CheckinManager CreateCheckinManager(Item item)
        {
            return new Aras.IOME.CheckinManager(item.Innovator, item);
        }

        public static HttpServerConnection CreateHttpServerConnection(string url, string database, string userName, string password)
        {
            return new HttpServerConnection(url, database, userName, password);
        }

        public static HttpServerConnection CreateHttpServerConnection(string url)
        {
            return new HttpServerConnection(url, "", "", "");
        }
    }

    public class HttpServerConnection : IServerConnection
    {
        private readonly string url;
        private readonly string database;
        private readonly string userName;
        private readonly string passwordHash;
        internal string UserId = "";

        internal HttpServerConnection(string url, string database, string userName, string password)
        {
            this.url = (url ?? "").TrimEnd('/');
            this.database = database;
            this.userName = userName;
            passwordHash = Innovator.ScalcMD5(password ?? "");
        }

        public string GetDatabaseName() { return database; }

        public Item Login()
        {
            XmlDocument response = Call("ValidateUser", "<ValidateUser/>");
            XmlNode id = response.SelectSingleNode("/Result/id");
            if (id != null) UserId = id.InnerText;
            return Item.FromResponse(null, response);
        }

        public void Logout()
        {
            Call("Logoff", "<Logoff/>");
        }

        public string[] GetDatabases()
        {
            XmlDocument list = Send(url + "/Server/DBList.aspx", "GET", null);
            return list.SelectNodes("//DB").OfType<XmlElement>().Select(e => e.GetAttribute("id")).ToArray();
        }

        internal XmlDocument Call(string action, string body)
        {
            return Send(url + "/Server/InnovatorServer.aspx", action, Encoding.UTF8.GetBytes(body));
        }

        internal void Upload(string fileId, string fileName, string path)
        {
            Send(url + "/vault/" + Uri.EscapeDataString(fileId) + "/" + Uri.EscapeDataString(fileName), "UploadFile", System.IO.File.ReadAllBytes(path));
        }

        /// <summary>
        /// One request on a connection of its own, with the credentials in its headers.
        /// </summary>
        private XmlDocument Send(string address, string action, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Proxy = null;
            request.KeepAlive = false;
            request.Method = (body == null) ? "GET" : "POST";
            request.Headers["SOAPACTION"] = action;
            request.Headers["AUTHUSER"] = Uri.EscapeDataString(userName ?? "");
            request.Headers["AUTHPASSWORD"] = passwordHash;
            request.Headers["DATABASE"] = Uri.EscapeDataString(database ?? "");
            if (body != null)
            {
                request.ContentLength = body.Length;
                using (System.IO.Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            XmlDocument response = new XmlDocument();
            using (WebResponse reply = request.GetResponse())
            using (System.IO.Stream stream = reply.GetResponseStream())
            {
                response.Load(stream);
            }
            return response;
        }
    }

    public class Innovator
    {
        internal readonly HttpServerConnection Connection;

        public Innovator(IServerConnection connection)
        {
            // Any connection that is not an HttpServerConnection makes this cast throw
            // InvalidCastException, whereas the library's Innovator works with a connection only
            // through the IServerConnection interface it takes.
            Connection = (HttpServerConnection)connection;
        }

        public static string ScalcMD5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        public IServerConnection getConnection() { return Connection; }

        public string getUserID() { return Connection.UserId; }

        public string getNewID() { return Guid.NewGuid().ToString("N").ToUpperInvariant(); }

        /// <summary>Every item but a "get" is given a new id and marked new.</summary>
        public Item newItem(string itemType = null, string action = null)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement e = doc.CreateElement("Item");
            doc.AppendChild(e);
            Item item = new Item(this, doc, new[] { e });
            if (itemType == null) return item;
            e.SetAttribute("type", itemType);
            if (action != null) e.SetAttribute("action", action);
            if (action != "get")
            {
                e.SetAttribute("id", getNewID());
                e.SetAttribute("isNew", "1");
                e.SetAttribute("isTemp", "1");
            }
            return item;
        }

        public Item applyAML(string aml)
        {
            return Item.FromResponse(this, Connection.Call("ApplyAML", aml));
        }

        public Item getItemById(string itemType, string id)
        {
            Item query = newItem(itemType, "get");
            query.setID(id);
            return Single(query.apply());
        }

        public Item getItemByKeyedName(string itemType, string keyedName)
        {
            Item query = newItem(itemType, "get");
            query.setProperty("keyed_name", keyedName);
            return Single(query.apply());
        }

        private static Item Single(Item result)
        {
            return result.getItemCount() == 1 ? result.getItemByIndex(0) : null;
        }

        public string getNextSequence(string sequenceName)
        {
            return Value(Connection.Call("GetNextSequence", "<name>" + System.Security.SecurityElement.Escape(sequenceName) + "</name>"));
        }

        public string ConsumeLicense(string featureName)
        {
            return Value(Connection.Call("ConsumeLicense", "<feature>" + System.Security.SecurityElement.Escape(featureName) + "</feature>"));
        }

        /// <summary>The text of a one-value result; a fault throws with its message.</summary>
        private static string Value(XmlDocument response)
        {
            Item result = Item.FromResponse(null, response);
            if (result.isError()) throw new Exception(result.getErrorString());
            return response.DocumentElement.InnerText;
        }
    }
}
