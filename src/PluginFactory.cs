using System;
using System.Collections.Generic;
using CSharpPlugin;
using DXP;

namespace WelneZo
{
    /// <summary>
    /// The host's entry point: keeps the host client where the plug-in reads it and returns the
    /// plug-in object.
    /// </summary>
    public class PluginFactory : IPluginFactory
    {
        public object InvokePluginFactory(IClient client)
        {
            GlobalVars.Client = client;
            return new Plugin();
        }
    }

    /// <summary>
    /// Runs the host's commands by name and takes the host's release hand-over.
    /// </summary>
    class Plugin : IHostPlugin
    {
        public void RunCommand(string commandName)
        {
            switch (commandName)
            {
                case "Login":
                    try
                    {
                        Utils.ConnectToInnovator();
                    }
                    catch (CancelException)
                    {
                    }
                    break;
                case "Logout":
                    Utils.DisconnectFromInnovator();
                    break;
                case "Register":
                    RegistrationCommand.Do();
                    break;
                case "BOMReport":
                    BOMReportCommnad.Do();
                    break;
                case "About":
                    Utils.ShowMessage(Utils.AssemblyVersion + "\n" + Utils.InnovatorVersion);
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + commandName);
            }
        }

        /// <summary>
        /// The life cycle state is updated only after a successful submit.
        /// </summary>
        public bool Release(EDP.IProject project, IULB_ItemRevision itemRevision, List<string> outFolders)
        {
            if (!SubmitCommand.Do(project, itemRevision, outFolders))
            {
                return false;
            }
            SubmitCommand.UpdateLifeCycleState();
            return true;
        }
    }
}
