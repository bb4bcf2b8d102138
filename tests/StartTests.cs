/*
 * Tests drive the plugin the way its host would, by running commands by name on a Harness that
 * holds the host, the plugin, a seeded server and a dialog recorder. Each test queues answers for
 * the forms a command will show, and then checks the recorded messages and the connection state.
 * Every Harness is disposed at the end of its test, so no session carries over to the next test.
 */
using System.Linq;
using Xunit;

namespace WelneZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheFactoryKeepsTheHostClientAndItsObjectRunsACommandByName()
        {
            using (Harness h = new Harness())
            {
                Assert.Same(h.Host, DXP.GlobalVars.Client);
                h.Plugin.RunCommand("About");
                Assert.Single(h.Dialogs.Messages);
                // An unknown command name is expected to fail with ArgumentException rather than
                // be ignored.
                Assert.Throws<System.ArgumentException>(() => h.Plugin.RunCommand("NoSuchCommand"));
            }
        }

        [Fact]
        public void LoginConnectsWithTheSeededUserAndSavesTheSettingsForNextTime()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                Assert.True(Utils.IsConnectedToAras());
                Assert.Equal("PLM", Utils.CurrentDataBaseName);
                Assert.Empty(h.Dialogs.Messages);

                string shownUrl = null, shownUser = null;
                // The answer reads the fields that the login form shows before cancelling it, so
                // the assertions below can check the URL and user saved by the earlier login.
                h.Dialogs.Answer<LoginForm>(form =>
                {
                    shownUrl = form.Url;
                    shownUser = form.UserName;
                    form.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                });
                h.Plugin.RunCommand("Login");
                Assert.Equal(h.Server.Url, shownUrl);
                Assert.Equal("admin", shownUser);
                // Cancelling is expected to leave the plugin disconnected, even though it was
                // connected before this command ran.
                Assert.False(Utils.IsConnectedToAras());
            }
        }

        [Fact]
        public void AWrongPasswordShowsTheAuthenticationMessageAndTheFormAgain()
        {
            using (Harness h = new Harness())
            {
                // The answers are used in the order they were queued: the wrong password fails and
                // shows one message, and the second answer then connects.
                h.AnswerLogin("wrong");
                h.AnswerLogin();
                h.Plugin.RunCommand("Login");
                Assert.Equal(new[] { Utils.GetString("PMLAuthenticationFailed") }, h.Dialogs.Messages);
                Assert.True(Utils.IsConnectedToAras());
            }
        }

        [Fact]
        public void AServerWithoutTheConnectorPackageIsNotConfigured()
        {
            string seed = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".aml");
            string text = System.IO.File.ReadAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "seed.aml"));
            // The copy of the seed replaces the connector package name, so the server no longer
            // has that package.
            System.IO.File.WriteAllText(seed, text.Replace("com.aras.altiumconnector.core", "another.package"));
            using (Harness h = new Harness(seed))
            {
                h.AnswerLogin();
                // The queued cancel lets the command end if it shows the form again, and the test
                // checks only the first message.
                h.Dialogs.Answer<LoginForm>(form => form.DialogResult = System.Windows.Forms.DialogResult.Cancel);
                h.Plugin.RunCommand("Login");
                Assert.Equal(Utils.GetString("ServerNotConfigured"), h.Dialogs.Messages[0]);
                Assert.False(Utils.IsConnectedToAras());
            }
        }

        [Fact]
        public void LogoutEndsTheSessionAndTheNextCommandAsksForALogin()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                h.Plugin.RunCommand("Logout");
                Assert.False(Utils.IsConnectedToAras());

                h.AnswerLogin();
                // With no session, Register first asks for a login through the queued answer, and
                // after connecting its only message is the license error.
                h.Plugin.RunCommand("Register");
                Assert.True(Utils.IsConnectedToAras());
                Assert.Equal(new[] { Utils.GetString("LicenseError") }, h.Dialogs.Messages);
            }
        }

        [Fact]
        public void AboutShowsThePluginsAndTheServersVersionsInOneMessage()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                h.Plugin.RunCommand("About");
                // The plugin version and the server version are joined by a newline into a single
                // message.
                Assert.Equal("Version 1.2 Build 0\n12.0 Build 15", h.Dialogs.Messages.Single());
            }
        }
    }
}
