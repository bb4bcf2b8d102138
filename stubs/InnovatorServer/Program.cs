// Stand-in for the PLM server: a console program that listens on 127.0.0.1 at the port it is given,
// keeps its items in memory, seeded from an AML file, and answers the requests of the PLM client
// stand-in (AML, sequences, licences, logins, the database list and file uploads into a vault folder).
using System;
using System.IO;

namespace InnovatorServer
{
    public static class Program
    {
        /// <summary>InnovatorServer PORT [SEED.aml] [VAULT_FOLDER]</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: InnovatorServer PORT [SEED.aml] [VAULT_FOLDER]");
                return 2;
            }
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string seed = args.Length > 1 ? args[1] : Path.Combine(baseDir, "seed.aml");
            string vault = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "InnovatorVault");
            Server server = new Server(int.Parse(args[0]), seed, vault);
            server.Start();
            Console.WriteLine("PLM server stand-in listening on " + server.Url + " (database " + server.Database + ")");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
