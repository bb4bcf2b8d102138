using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using DXP;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelneZo.Tests
{
    /// <summary>
    /// One test's world: a PLM server stand-in on a free loopback port, a copy of the example project
    /// in a folder of its own, the host stand-in with that project, and the plug-in made by its factory.
    /// </summary>
    class Harness : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "WelneZo.Tests", Guid.NewGuid().ToString("N"));
        public readonly InnovatorServer.Server Server;
        public readonly HostClient Host;
        public readonly IHostPlugin Plugin;
        public readonly Dialogs Dialogs = new Dialogs();

        public Harness(string seedFile = null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "project"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Board1.PrjPcb"), ProjectFile);
            Server = new InnovatorServer.Server(FreePort(), seedFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.aml"), Path.Combine(Folder, "vault"));
            Server.Start();
            Host = new HostClient(ProjectFile);
            Plugin = (IHostPlugin)new PluginFactory().InvokePluginFactory(Host);
            SetUtils("innovatorInstance", null);
            SetUtils("featureLicenseId", null);
        }

        public string ProjectFile { get { return Path.Combine(Folder, "project", "Board1.PrjPcb"); } }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void SetUtils(string field, object value)
        {
            typeof(Utils).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        /// <summary>The state a consumed licence leaves; the server stand-in refuses every licence.</summary>
        public void GrantLicence()
        {
            SetUtils("featureLicenseId", "licence-of-this-test");
        }

        /// <summary>Answers the login form with the seeded user.</summary>
        public void AnswerLogin(string password = "innovator")
        {
            Dialogs.Answer<LoginForm>(form =>
            {
                Dialogs.Set(form, "urlTextBox", Server.Url);
                Dialogs.Set(form, "databaseComboBox", "PLM");
                Dialogs.Set(form, "userNameTextBox", "admin");
                Dialogs.Set(form, "passwordTextBox", password);
                form.DialogResult = DialogResult.OK;
            });
        }

        public void Login()
        {
            AnswerLogin();
            Plugin.RunCommand("Login");
        }

        /// <summary>The project file as a fresh host reads it.</summary>
        public EDP.IProject SavedProject()
        {
            return new EDP.Project(ProjectFile);
        }

        public Aras.IOM.Item Query(string aml)
        {
            return Utils.InnovatorInst.applyAML(aml);
        }

        public void Dispose()
        {
            Dialogs.Dispose();
            Server.Stop();
            GlobalVars.Client = null;
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Answers the modal forms and message boxes the plug-in shows, from a Windows Forms timer that
    /// ticks in their modal loop. Forms are answered in the order the test queued; message boxes are
    /// recorded and answered by MessageAnswer, OK unless the test says otherwise.
    /// </summary>
    class Dialogs : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        public Func<string, DialogResult> MessageAnswer = text => DialogResult.OK;
        private readonly Queue<Action<Form>> forms = new Queue<Action<Form>>();
        private readonly HashSet<Form> seen = new HashSet<Form>();
        private readonly Timer timer = new Timer() { Interval = 50 };

        public Dialogs()
        {
            timer.Tick += (sender, e) => Tick();
            timer.Start();
        }

        public void Answer<T>(Action<T> answer) where T : Form
        {
            forms.Enqueue(form =>
            {
                if (!(form is T)) throw new InvalidOperationException("Expected " + typeof(T).Name + ", the plug-in showed " + form.GetType().Name + " " + form.Text);
                answer((T)form);
            });
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static void Set(Form form, string name, string text)
        {
            Find<Control>(form, name).Text = text;
        }

        private void Tick()
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
            if (form == null) return;
            seen.Add(form);
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text != null)
            {
                Messages.Add((string)text.GetValue(form));
                form.DialogResult = MessageAnswer(Messages.Last());
                return;
            }
            if (forms.Count == 0)
            {
                Messages.Add("unexpected form: " + form.GetType().Name);
                form.DialogResult = DialogResult.Cancel;
                return;
            }
            try
            {
                forms.Dequeue()(form);
            }
            catch (Exception e)
            {
                Messages.Add("answer failed: " + e.Message);
                form.DialogResult = DialogResult.Cancel;
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
