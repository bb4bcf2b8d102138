/*
 * Static helpers that connect the plugin to an Aras Innovator server and an Altium Vault, plus
 * message-box, resource and string utilities. Connection state lives in static fields.
 * ConnectToInnovator loops a login dialog until a session exists and checks that the connector
 * package is installed. InnovatorInst re-checks the session on each read and reopens the login
 * when it has failed, so most Aras calls here can show a dialog or throw CancelException.
 * DisconnectFromInnovator clears the license id and the session, and the vault session id is
 * fetched lazily. The extension methods read and edit name="value" text, and the last helpers
 * reach the schematic server and product version.
 */
using Aras.IOM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Resources;

namespace WelneZo
{
    static class Utils
    {
        /// <summary>
        /// Class for use in "using" operator. First, current cursor changes to Waiting, second - current default cursor restores 
        /// </summary>
        public class WaitingCursor : IDisposable
        {
            /// <summary>
            /// Cursor captured at construction; Dispose puts it back, so nested instances restore
            /// in reverse order of creation.
            /// </summary>
            private Cursor current;

            public WaitingCursor()
            {
                current = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
            }

            public void Dispose()
            {
                Cursor.Current = current;
            }
        }

        /// <summary>
        /// Loads the resource manager on first use and looks the key up in it; for a key missing
        /// from the resources, ResourceManager.GetString returns null.
        /// </summary>
        public static string GetString(string name)
        {
            if (rm == null)
            {
                rm = Properties.Resources.ResourceManager;
            }
            return rm.GetString(name);
        }

        public static DialogResult ShowMessage(string message)
        {
            return ShowMessage(message, MessageBoxButtons.OK);
        }

        /// <summary>
        /// Resource texts may hold the two characters backslash and n, which become real line
        /// breaks here, so "A\nB" shows as two lines; the caption always comes from the MBCaption
        /// resource.
        /// </summary>
        public static DialogResult ShowMessage(string message, MessageBoxButtons buttons)
        {
            message = message.Replace(@"\n", Environment.NewLine);
            string caption = GetString("MBCaption");
            DialogResult result = MessageBox.Show(message, caption, buttons);
            return result;
        }

        /// <summary>
        /// Shows the login dialog repeatedly until a session exists, prefilled from saved settings
        /// (read failures leave the fields empty) and the database list of the URL. Cancel throws
        /// CancelException to the caller; any other non-OK result leaves the loop without a
        /// session. A failed login shows a message and reopens the dialog. URL, database and user
        /// name are saved only when connected at the end; the password is not saved.
        /// </summary>
        public static void ConnectToInnovator()
        {
            string url = "";
            string database = "";
            string userName = "";
            Configuration config = new Configuration();
            try
            {
                url = config.InnovatorURL;
                database = config.InnovatorDatabaseName;
                userName = config.InnovatorUserName;
            }
            catch
            {
            }

            // State is reset first, so an attempt that never logs in leaves IsConnectedToAras
            // false.
            currentDataBaseName = "";
            innovatorInstance = null;
            while (innovatorInstance == null)
            {

                string password = "";
                LoginForm loginForm = new LoginForm(url, database, GetBases(url), userName, password);
                DialogResult loginResult = loginForm.ShowDialog();
                if (loginResult == DialogResult.Cancel)
                {
                    throw new CancelException();
                }

                if (loginResult != DialogResult.OK)
                {
                    break;
                }
                url = loginForm.Url;

                database = loginForm.DB;
                userName = loginForm.UserName;
                password = loginForm.Password;

                using (new WaitingCursor())
                {
                    Item loginResultItem = null;
                    try
                    {
                        IServerConnection serverConnection = IomFactory.CreateHttpServerConnection(url, database, userName, password);
                        loginResultItem = (serverConnection as HttpServerConnection).Login();
                        // Throws with the server error text, which lands in the generic catch
                        // below, so the dialog opens again.
                        IsErrorItem(loginResultItem, true); //if error - error message will be shown

                        // The instance must be set before the package check, because
                        // IsArasInnovatorSetedUp reaches the server through InnovatorInst.
                        innovatorInstance = new Innovator(serverConnection);
                        innovatorUserPasswordHash = Aras.IOM.Innovator.ScalcMD5(password);
                        currentDataBaseName = serverConnection.GetDatabaseName();
                        currentUserName = userName;
                        currentServerUrl = url;

                        if (!IsArasInnovatorSetedUp())
                        {
                            throw new ServerIsNotConfigured();
                        }
                    }
                    catch (ServerIsNotConfigured)
                    {
                        string error = GetString("ServerNotConfigured");
                        ShowMessage(error);
                        // Logging out clears the instance, so the loop shows the login dialog
                        // again.
                        DisconnectFromInnovator();
                    }
                    catch (Exception)
                    {
                        string error = GetString("PMLAuthenticationFailed");
                        ShowMessage(error);
                    }
                }
            }

            if (IsConnectedToAras())
            {
                config.InnovatorURL = url;
                config.InnovatorDatabaseName = database;
                config.InnovatorUserName = userName;

                config.Save();
            }
        }
        
        /// <summary>
        /// The license id is cleared even when not connected, so the next IsLicenseValid consumes a
        /// new one. Logout goes through the connection of the current session.
        /// </summary>
        public static void DisconnectFromInnovator()
        {
            featureLicenseId = null;

            if (!IsConnectedToAras())
            {
                return;
            }

            using (new Utils.WaitingCursor())
            {
                try
                {
                    IServerConnection serverConnection = innovatorInstance.getConnection();
                    HttpServerConnection httpServerConnection = (serverConnection as HttpServerConnection);
                    httpServerConnection.Logout();
                }
                catch (Exception e)
                {
                    // A failed logout is only reported; the instance is still cleared below.
                    MessageBox.Show(e.Message);
                }
            }
            innovatorInstance = null;
        }

        internal static bool IsConnectedToAras()
        {
            return (innovatorInstance != null);
        }

        /// <summary>
        /// Before returning the shared session, fetches the current User item as a liveness probe,
        /// and any exception discards the session. A missing session triggers ConnectToInnovator,
        /// so reading this property can open the login dialog, throw CancelException, or return
        /// null when the dialog ends with another result.
        /// </summary>
        public static Innovator InnovatorInst
        {
            get
            {
                if (innovatorInstance != null)
                {
                    try
                    {
                        innovatorInstance.getItemById("User", innovatorInstance.getUserID()); // If user is not loged in, exception will be throw, when accessing to Aras
                    }
                    catch
                    {
                        innovatorInstance = null;
                    }
                }
			    
                if(innovatorInstance == null)
                {
                    ConnectToInnovator();
                }
                return innovatorInstance;
            }
        }

        /// <summary>
        /// A null or error result for the connector package definition means the server is not set
        /// up.
        /// </summary>
        public static bool IsArasInnovatorSetedUp()
        {
            Item package = InnovatorInst.getItemByKeyedName("PackageDefinition", "com.aras.altiumconnector.core");
            if (package == null || IsErrorItem(package))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Consumes a feature license once and caches its id until DisconnectFromInnovator clears
        /// it. CancelException from a login dialog opened through InnovatorInst passes to the
        /// caller; any other failure yields false.
        /// </summary>
        public static bool IsLicenseValid()
        {
            try
            {
                if(!string.IsNullOrEmpty(featureLicenseId))
                    return true;

                featureLicenseId = InnovatorInst.ConsumeLicense("Aras.AltiumConnector");

                if (!string.IsNullOrEmpty(featureLicenseId))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (CancelException e)
            {
                throw e;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Builds the start-item link from the URL of a new Configuration, e.g. type Part and id
        /// 123 give &lt;url&gt;/?StartItem=Part:123, and opens it in Internet Explorer.
        /// </summary>
        public static void NavigateToArasItem(Item item)
        {
            Configuration config = new Configuration();
            string itemTemplateURL = config.InnovatorURL + "/?StartItem={0}:{1}";
            string type = item.getType();
            string id = item.getID();
            string url = string.Format(itemTemplateURL, type, id);
            Process.Start("IExplore.exe", url);
        }

        /// <summary>
        /// Returns empty text when not connected. Otherwise it reads rev.inc over HTTP and, if that
        /// gave text, appends " Build" and the content of build.inc, ignoring HTTP failures. Only
        /// when that produced nothing does it query the three version variables on the server.
        /// </summary>
        public static string InnovatorVersion
        {
            get
            {
                // Default response
                string ret = "";
                try
                {
                    if (innovatorInstance == null)
                        // Cannot get current version when the client is not connected
                        return ret;

                    // URL processing
                    Uri baseurl = new Uri(CurrentServerUrl + "/");

                    // Get version by http request to rev.inc
                    Uri revUrl = new Uri(baseurl, "Innovator/Client/scripts/include/rev.inc");
                    System.Net.WebRequest request = System.Net.WebRequest.Create(revUrl.AbsoluteUri);
                    using (var webResponse = request.GetResponse())
                        using (var stream = webResponse.GetResponseStream())
                            using (StreamReader reader = new StreamReader(stream)) 
                                ret = reader.ReadToEnd();

                    // Get build number by http request to build.inc
                    if (ret.Length > 0)
                    {
                        Uri buildUrl = new Uri(baseurl, "Innovator/Client/scripts/include/build.inc");
                        request = System.Net.WebRequest.Create(buildUrl.AbsoluteUri);
                        using (var webResponse = request.GetResponse())
                            using (var stream = webResponse.GetResponseStream())
                                using (StreamReader reader = new StreamReader(stream))
                                    ret += " Build" + reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {

                }
                // GetVersion successful
                if (ret.Length > 0)
                    return ret;

                try
                {
                    string xml =
                        "<AML>" +
                            "<Item type=\"Variable\" action=\"get\">" +
                                "<name>VersionMajor</name>" +
                            "</Item>" +
                            "<Item type=\"Variable\" action=\"get\">" +
                                "<name>VersionMinor</name>" +
                            "</Item>" +
                            "<Item type=\"Variable\" action=\"get\">" +
                                "<name>VersionBuild</name>" +
                            "</Item>" +
                        "</AML>";

                    // Fallback to old way for retrieving versions
                    Item res = innovatorInstance.applyAML(xml);
                    // Values are joined by position, so the result follows the order the server
                    // returns them: 11, 0 and 5000 give "11.0 Build 5000".
                    Item vars = res.getItemsByXPath("//Item[@type='Variable']");
                    for (int i = 0; i < vars.getItemCount(); i++)
                    {
                        Item v = vars.getItemByIndex(i);
                        if (i == 1)
                            ret += ".";
                        if (i == 2)
                            ret += " Build ";
                        ret += v.getProperty("value");
                    }
                }
                catch (Exception e)
                {
                    // Unlike the HTTP path, failures here are shown to the user, and the text
                    // built so far is still returned.
                    MessageBox.Show(e.Message);
                }
                return ret;
            }
        }

        public static string AssemblyVersion
        {
            get
            {
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string[] vals = version.Split(new char[] { '.' });
                string ret = "";
                if (vals.Length >= 3)
                {
                    ret = string.Format(Utils.GetString("VersionAbout"), vals[0] + "." + vals[1], vals[2]);
                }
                else // less in theory
                    ret = string.Format(Utils.GetString("VersionAbout"), version, "1");

                return ret;
            }
        }

        public static string CurrentServerUrl
        {
            get
            {
                return currentServerUrl;
            }
        }

        public static string CurrentDataBaseName
        {
            get
            {
                return currentDataBaseName;
            }
        }

        /// <summary>
        /// Default vault item fetched through InnovatorInst on first read and then cached;
        /// DisconnectFromInnovator does not clear it.
        /// </summary>
        public static Item VaultItem
        {
            get
            {
                if (_vaultItem == null)
                {
                    _vaultItem = InnovatorInst.getItemByKeyedName("Vault", "Default");
                }
                return _vaultItem;
            }
        }

        public static string CurrentUserPasswordHash
        {
            get
            {
                return innovatorUserPasswordHash;
            }
        }

        public static string CurrentUserName
        {
            get
            {
                return currentUserName;
            }
        }

        /// <summary>
        /// Asks the server at the URL for its database names; a failure while listing gives an
        /// empty array, so the login dialog can still open.
        /// </summary>
        internal static string[] GetBases(string url)
        {
            using (new WaitingCursor())
            {
                HttpServerConnection connection = IomFactory.CreateHttpServerConnection(url);
                try
                {
                    return connection.GetDatabases();
                }
                catch
                {
                    return new string[0];
                }
            }
        }

        /// <summary>
        /// True only for a non-null error item whose error code is not "0"; with throwError set it
        /// throws an Exception carrying the converted error text instead of returning true.
        /// </summary>
        internal static bool IsErrorItem(Item item, bool throwError = false)
        {
            if (item != null && item.isError() && item.getErrorCode() != "0")
            {
                if (throwError) throw new Exception(GetMessageOfArasServerCoreException(item));
                        else return true;
                    }
            return false;
        }

        /// <summary>
        /// Turns the error string into resource-key form by replacing each dot with an underscore,
        /// e.g. "Login.Failed" becomes "Login_Failed"; returns null for items that are not errors
        /// by the rule of IsErrorItem.
        /// </summary>
        internal static string GetMessageOfArasServerCoreException(Item errorItem)
        {
            if ((errorItem != null) && errorItem.isError() && (errorItem.getErrorCode() != "0"))
            {
                string error = errorItem.getErrorString();
                string errorKeyForResources = error.Replace('.', '_');
                return errorKeyForResources ?? error;
            }
            return null;
        }

        /// <summary>
        /// Fetches a List with its Value relationships and returns each value text in result order;
        /// the list name is XML-escaped before going into the AML. An error result gives an empty
        /// list, and a value without the property adds an empty string.
        /// </summary>
        internal static List<string> GetList(string listName)
        {
            List<string> resultList = new List<string>();
            string amlTemplate = "<AML><Item type=\"List\" action=\"get\"><name>{0}</name><Relationships><Item action=\"get\" type=\"Value\"></Item></Relationships></Item></AML>";
            string aml = string.Format(amlTemplate, System.Security.SecurityElement.Escape(listName));
            Item resultItem = InnovatorInst.applyAML(aml);
            if (IsErrorItem(resultItem))
                return resultList;

            Item values = resultItem.getItemsByXPath("//Item[@type='Value']");
            for (int i = 0; i < values.getItemCount(); i++)
            {
                Item value = values.getItemByIndex(i);
                string s = value.getProperty("value", "");
                resultList.Add(s);
            }
            return resultList;
        }
        private static ResourceManager rm = null;
        /// <summary>
        /// The one shared Aras session; null means not connected, and the Innovator members here
        /// read or replace it.
        /// </summary>
        private static Innovator innovatorInstance = null;
        private static string currentServerUrl = "";
        private static string currentDataBaseName = "";
        private static string currentUserName = "";
        /// <summary>
        /// MD5 from ScalcMD5 of the password of the last successful login.
        /// </summary>
        private static string innovatorUserPasswordHash = "";
        
        /// <summary>
        /// Id of the consumed feature license; null or empty makes IsLicenseValid consume a new
        /// one.
        /// </summary>
        private static string featureLicenseId;

        #region Altium Vault SOAP URL

        private static string vaultUrl = "http://203.0.113.10:9780/ids/?cls=soap";
        /// <summary>
        /// Lowercases the stored URL and replaces every "ids" in it with "vault";
        /// ConnectToAltiumVault logs in with the stored field unchanged.
        /// </summary>
        public static string VaultUrl
        {
            get
            {
                return vaultUrl.ToLower().Replace("ids", "vault");
            }
        }

        #endregion // Altium Vault SOAP URL

        #region Altium Vault Session ID
        private static string sessionID = "";
        /// <summary>
        /// Logs in lazily while the id is empty; a failed login leaves it empty, so each later read
        /// tries again.
        /// </summary>
        public static string VaultSessionID
        {
            get
            {
                if (sessionID == "")
                {
                    ConnectToAltiumVault();
                }
                return sessionID;
            }
        }

        /// <summary>
        /// Logs in with the vault user name and password of the saved settings. On failure a
        /// message is shown and the previous session id is kept.
        /// </summary>
        public static void ConnectToAltiumVault()
        {
            try
            {
                Altium.Sdk.DxpAppServer.IDSClient client;
                client = new Altium.Sdk.DxpAppServer.IDSClient(vaultUrl);
                // Credentials come from the lazily loaded Configuration property, not from a new
                // instance.
                Altium.Sdk.DxpAppServer.IDSLoginResult loginResult = client.Login(Configuration.VaultUserName, Configuration.VaultPassword, false);
                sessionID = loginResult.SessionId;

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        #endregion // Altium Vault Session ID

        private static Item _vaultItem;

        /// <summary>
        /// Backs the Configuration property; instances made with new Configuration() elsewhere in
        /// this class are separate from it.
        /// </summary>
        private static Configuration config;

        #region Helpers

        public static string GetTemporaryFolder()
        {
            string root = Path.GetTempPath();
            return root;
        }
        /// <summary>
        /// Integer division rounds toward zero: X 10 and Width 5 give 12.
        /// </summary>
        public static Point GetCentrPoint(this Rectangle rect)
        {
            Point res = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            return res;
        }

        /// <summary>
        /// Wraps every element in prefix and postfix and puts the separator only between elements:
        /// {1,2} with ",", "[", "]" gives "[1],[2]"; an empty collection gives an empty string.
        /// </summary>
        public static string Join(this System.Collections.IEnumerable collection, string separator, string prefix, string postfix)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (var element in collection)
            {
                if (!first) sb.Append(separator);
                sb.Append(prefix + element.ToString() + postfix);
                first = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the value of a name="value" pair: from the first occurrence of the name it skips
        /// the name plus =" and takes the text up to the next quote. In a="1" b="2", name b sits at
        /// 6, so the value spans 9 to 10 and is "2". The name is matched as plain text, so it can
        /// also match inside a longer name or a value.
        /// </summary>
        public static string GetSubParam(this string str, string paramName)
        {
            string res = ""; int startValuePosition;
            int paramPosition = str.IndexOf(paramName);
            if (paramPosition == -1) return "";
            startValuePosition = paramPosition + paramName.Length + "=\"".Length;
            int endValuePosition = str.IndexOf("\"", startValuePosition);
            res = str.Substring(startValuePosition, endValuePosition - startValuePosition);
            return res;
        }
        /// <summary>
        /// Appends name="value" and a trailing space when the name is absent; otherwise it swaps
        /// only the text between the quotes, so a="1" with value 9 becomes a="9".
        /// </summary>
        public static string PutSubParam(this string str, string paramName, string paramValue)
        {
            int paramPosition = str.IndexOf(paramName);
            if (paramPosition == -1)
            {
                str += paramName + "=\"" + paramValue + "\" ";

            }
            else
            {
                int startValuePosition = paramPosition + paramName.Length + "=\"".Length;
                int endValuePosition = str.IndexOf("\"", startValuePosition);
                string startStr = str.Substring(0, startValuePosition);
                string endStr = str.Substring(endValuePosition, str.Length - endValuePosition);
                str = startStr + paramValue + endStr;
            }
            return str;
        }
        /// <summary>
        /// Cuts from the start of the name through its closing quote and leaves the following
        /// space, so removing a from a="1" b="2" gives " b="2""; an absent name leaves the text
        /// unchanged.
        /// </summary>
        public static string RemoveSubParam(this string str, string paramName)
        {
            int paramPosition = str.IndexOf(paramName);
            if (paramPosition != -1)
            {
                int startPosition = paramPosition;
                int endPositon = str.IndexOf("\"", startPosition + paramName.Length + "=\"".Length) + "\"".Length;
                string startStr = str.Substring(0, startPosition);
                string endStr = str.Substring(endPositon, str.Length - endPositon);
                str = startStr + endStr;
            }
            return str;
        }
        /// <summary>
        /// Wraps the first item matching the XPath in a PLMItem, or returns null when nothing
        /// matches.
        /// </summary>
        public static WelneZo.PLM_Structure.PLMItem GetPLMItemFromResponse(this Item item, string xPath)
        {
            Item result = item.getItemsByXPath(xPath);
            if (result.getItemCount() < 1) return null;
            PLM_Structure.PLMItem plmItem = new WelneZo.PLM_Structure.PLMItem(result.getItemByIndex(0));
            return plmItem;
        }

        #endregion

        /// <summary>
        /// When no schematic server is set, loads every logical SCH document of the current project
        /// and then returns whatever SchServer holds, which can still be null.
        /// </summary>
        public static SCH.ISch_ServerInterface GetSchServer()
        {
            if (SCH.GlobalVars.SchServer != null) return SCH.GlobalVars.SchServer;
            EDP.IProject ipr = DataManager.GetCurProject();
            int count = ipr.DM_LogicalDocumentCount();
            for (int i = 0; i < count; i++)
            {
                EDP.IDocument iDoc = EDP.IProjectHelper.DM_LogicalDocuments(ipr, i);
                if (iDoc.DM_DocumentKind() == "SCH")
                    iDoc.DM_LoadDocument();
            }

            return SCH.GlobalVars.SchServer;
        }

        /// <summary>
        /// Lowercases the client product version, drops the word "version" and trims, e.g. "Version
        /// 18.1" gives "18.1".
        /// </summary>
        public static string GetProductVersion()
        {
            return DXP.GlobalVars.Client.GetProductVersion().ToLower().Replace("version", string.Empty).Trim();
        }

        /// <summary>
        /// Creates and loads the settings on first read and keeps that one instance afterwards.
        /// </summary>
        public static Configuration Configuration
        {
            get {
                if (config == null) {
                    config = new Configuration();
                    config.Load();
                }
                return config;
            }
        }
    }
}
