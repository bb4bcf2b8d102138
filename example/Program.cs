// The host's part, played by a short program: it loads a project file into the host stand-in's
// workspace, creates the plug-in through its factory and runs the given commands in order, in one
// process, so that one PLM session spans them.
//   Host PROJECT_FILE COMMAND...   where COMMAND is Login, Logout, About, Register, BOMReport
//                                  or Release HRID OUTPUT_FOLDER...
using System;
using System.Collections.Generic;
using System.Linq;
using CSharpPlugin;
using DXP;

static class Program
{
    private static readonly string[] Commands = { "Login", "Logout", "About", "Register", "BOMReport", "Release" };

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Host PROJECT_FILE COMMAND... (" + string.Join(", ", Commands) + " HRID OUTPUT_FOLDER...)");
            return 2;
        }
        HostClient client = new HostClient(args[0]);
        Type factoryType = typeof(IPluginFactory).Assembly.GetTypes().First(t => typeof(IPluginFactory).IsAssignableFrom(t) && !t.IsInterface);
        IHostPlugin plugin = (IHostPlugin)((IPluginFactory)Activator.CreateInstance(factoryType)).InvokePluginFactory(client);
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] != "Release")
            {
                plugin.RunCommand(args[i]);
                continue;
            }
            string hrid = args[++i];
            List<string> outFolders = new List<string>();
            while (i + 1 < args.Length && !Commands.Contains(args[i + 1]))
            {
                outFolders.Add(args[++i]);
            }
            Console.WriteLine("Release " + hrid + ": " + (plugin.Release(client.FocusedProject, new ItemRevision(hrid), outFolders) ? "submitted" : "not submitted"));
        }
        return 0;
    }
}
