// Stand-in for the CAD host's SDK, namespace DXP: the host client, its workspace and the message router.
// A plain stand-in of the host, not the host itself: it holds one project read from a project file
// (see EDP.Project) and saves it back when the plug-in asks the workspace manager to save.
using System;
using System.Collections.Generic;

namespace DXP
{
    public interface IClient
    {
        string GetProductName();
        string GetProductVersion();
        IDXPWorkSpace DXPWorkSpace { get; }
    }

    public interface IDXPWorkSpace
    {
        EDP.IProject FocusedProject { get; }
    }

    public interface IServerDocument
    {
    }

    public interface IULB_ItemRevision
    {
        string GetHRID();
    }

    /// <summary>
    /// What the host asks of a plug-in object: run a command by name, and hand over a release.
    /// </summary>
    public interface IHostPlugin
    {
        void RunCommand(string commandName);
        bool Release(EDP.IProject project, IULB_ItemRevision itemRevision, List<string> outFolders);
    }

    /// <summary>
    /// The stand-in host: a client whose workspace has the project of one project file focused.
    /// </summary>
    public class HostClient : IClient, IDXPWorkSpace
    {
        public HostClient(string projectFile)
        {
            // A new host has no schematic documents loaded yet.
            SCH.GlobalVars.SchServer = null;
            FocusedProject = new EDP.Project(projectFile);
        }

        public EDP.IProject FocusedProject { get; private set; }
        public IDXPWorkSpace DXPWorkSpace { get { return this; } }
        public string GetProductName() { return "CAD Host Stand-in"; }
        public string GetProductVersion() { return "Version 1.0.0"; }
    }

    public class ItemRevision : IULB_ItemRevision
    {
        private readonly string hrid;
        public ItemRevision(string hrid) { this.hrid = hrid; }
        public string GetHRID() { return hrid; }
    }

    public static class GlobalVars
    {
        public static IClient Client { get; set; }
        public static IDXPWorkSpace DXPWorkSpace { get { return Client == null ? null : Client.DXPWorkSpace; } }
    }

    public static class IDXPWorkSpaceHelper
    {
        public static object DM_FocusedProject(IDXPWorkSpace workspace)
        {
            return workspace == null ? null : workspace.FocusedProject;
        }
    }

    public static class IClientHelper
    {
        /// <summary>Opens an output job of the focused project; the stand-in opens no other documents.</summary>
        public static IServerDocument OpenDocument(IClient client, string kind, string path)
        {
            EDP.IDocument document = EDP.IProjectHelper.DM_GetDocumentFromPath(client.DXPWorkSpace.FocusedProject, path);
            return kind == "OUTPUTJOB" && document != null && document.DM_DocumentKind() == kind ? new EDP.OutputJob((EDP.Document)document) : null;
        }
    }

    public struct Point
    {
        public int X;
        public int Y;
        public Point(int x, int y) { X = x; Y = y; }
    }

    public static class Utils
    {
        /// <summary>Parameters are kept as Name=Value pairs separated by '|'.</summary>
        public static void SetParamterValue(ref string parameters, string name, string value)
        {
            parameters = (string.IsNullOrEmpty(parameters) ? "" : parameters + "|") + name + "=" + value;
        }

        /// <summary>Only the workspace manager's project save is served.</summary>
        public static void MessageRouterSendCommandToModule(string command, ref string parameters, object handle)
        {
            if (command == "WorkspaceManager:SaveObject" && Array.IndexOf(parameters.Split('|'), "ObjectKind=Project") >= 0)
            {
                ((EDP.Project)GlobalVars.DXPWorkSpace.FocusedProject).Save();
                return;
            }
            throw new NotSupportedException("The host stand-in does not serve " + command);
        }
    }
}

namespace Altium.Sdk.DxpAppServer
{
    public class IDSLoginResult
    {
        public string SessionId { get; set; }
    }

    /// <summary>Stand-in for the host's vault client; there is no vault server here.</summary>
    public class IDSClient
    {
        public IDSClient(string url) { }

        public IDSLoginResult Login(string user, string password, bool force)
        {
            throw new NotSupportedException("No vault server is available to the host stand-in.");
        }
    }
}
