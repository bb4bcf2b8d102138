/*
 * Tests the Register command and the project-parameter rules its links depend on. Register logs
 * in, sets the licence field and queues a RegisterForm2 answer before running the command. Tests
 * then read server items through Items, and the stored links through a fresh read of the project
 * file, SavedProject. The cases cover a first registration, a repeat that keeps the same config
 * ids, recovery after items are deleted on the server, a failure that repeats on every attempt, a
 * project stored against another database, and clearing the links from the form.
 * ProjectParameterTests checks typed lookup, indexed update and sub-parameter editing without the
 * command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WelneZo.PLM_Structure;
using WelneZo.UI;
using Xunit;

namespace WelneZo.Tests
{
    public class RegistrationTests
    {
        /// <summary>Gives the schematic, PCB and fabrication to Full and each variant's assembly to its own configuration.</summary>
        internal static void AnswerRegisterForm(Harness h)
        {
            // The answer must be queued before RunCommand, because the form is modal and the
            // Dialogs timer answers it in the order queued.
            h.Dialogs.Answer<RegisterForm2>(form =>
            {
                foreach (string name in new[] { "schematicConfig", "pcbConfig", "fabricationConfig", "assemblyConfig2" })
                {
                    Dialogs.Find<ComboBox>(form, name).SelectedItem = "Full";
                }
                // assemblyConfig1 is the Lite variant's assembly, so each variant's assembly maps
                // to a configuration of its own name.
                Dialogs.Find<ComboBox>(form, "assemblyConfig1").SelectedItem = "Lite";
                form.DialogResult = DialogResult.OK;
            });
        }

        /// <summary>Logs in, and registers the example project behind the licence.</summary>
        internal static void Register(Harness h)
        {
            // The order matters: login sets up the server session, and the licence field is set
            // directly because the server refuses every licence.
            h.Login();
            h.GrantLicence();
            AnswerRegisterForm(h);
            h.Plugin.RunCommand("Register");
        }

        private static Aras.IOM.Item[] Items(Harness h, string type)
        {
            Aras.IOM.Item items = h.Query("<AML><Item type=\"" + type + "\" action=\"get\"/></AML>");
            // getItemCount can be -1 when nothing matches, and Enumerable.Range throws on a
            // negative count, so Math.Max turns that into an empty array.
            return Enumerable.Range(0, System.Math.Max(0, items.getItemCount())).Select(i => items.getItemByIndex(i)).ToArray();
        }

        private static Dictionary<string, string> ConfigIds(Harness h)
        {
            // Maps item id to config_id for every CAD and Part. ToDictionary throws on a duplicate
            // id.
            return Items(h, "CAD").Concat(Items(h, "Part")).ToDictionary(i => i.getID(), i => i.getProperty("config_id"));
        }

        [Fact]
        public void AFirstRegistrationPutsTheStructureOnTheServerAndItsLinksIntoTheProjectFile()
        {
            using (Harness h = new Harness())
            {
                Register(h);
                // RegCompleted must be the only message, so no prompt or error came first.
                Assert.Equal(new[] { Utils.GetString("RegCompleted") }, h.Dialogs.Messages);

                Aras.IOM.Item[] cads = Items(h, "CAD");
                // One CAD per variant assembly, plus fabrication, PCB, project and schematic,
                // sorted by item number.
                Assert.Equal(new[] { "ASM-1-Default Variant", "ASM-1-Full", "ASM-1-Lite", "FABR-1", "PCB-1", "PRJ-1", "SCH-1" }, cads.Select(c => c.getProperty("item_number")).OrderBy(n => n));
                // The "PART-" prefix keeps the generated parts and leaves out the seeded ones such
                // as RES-10K.
                Aras.IOM.Item[] parts = Items(h, "Part").Where(p => p.getProperty("item_number").StartsWith("PART-")).ToArray();
                Assert.Equal(5, parts.Length);
                string user = Utils.InnovatorInst.getUserID();
                // Every item the first registration created stays locked by the logged-in user.
                Assert.All(cads.Concat(parts), i => Assert.Equal(user, i.getProperty("locked_by_id")));

                Aras.IOM.Item prj = cads.Single(c => c.getProperty("item_number") == "PRJ-1");
                // The project CAD holds a structure row for each of the six other CAD documents.
                Assert.Equal(6, Items(h, "CAD Structure").Count(r => r.getProperty("source_id") == prj.getID()));
                Assert.Equal(6, Items(h, "Part BOM").Length);
                Assert.Equal(5, Items(h, "Part CAD").Length);

                // Reading the file again shows the links were written to disk, not only held in
                // memory.
                ProjectCADDoc saved = DataManager.CreatePLMStructure(h.SavedProject());
                Assert.Equal("PLM", saved.ECAD_RelDataBase);
                Assert.Equal(prj.getProperty("config_id"), saved.ECAD_RelItemConfigId);
                Assert.Equal("Electronic/Logical", saved.SchematicCADDoc.ECAD_RelType);
                Assert.Equal("Full", saved.PCBCADDoc.ECAD_RelConfig);
                // Index 1 is the Lite variant, which the register form gave to the Lite
                // configuration.
                AssemblyCADDoc lite = saved.AssemblyCADDocList[1];
                Assert.Equal("Lite", lite.ECAD_RelVariant);
                Assert.Equal("Lite", lite.ECAD_RelConfig);
                Assert.Equal("ASM-1-Lite", cads.Single(c => c.getProperty("config_id") == lite.ECAD_RelItemConfigId).getProperty("item_number"));
                Assert.Contains(parts, p => p.getProperty("config_id") == lite.AssemblyPart.ECAD_RelItemConfigId);
                // The bare board part is one of the generated parts and is classified Component.
                Assert.Contains(parts, p => p.getProperty("config_id") == lite.AssemblyPart.BareBoardPart.ECAD_RelItemConfigId && p.getProperty("classification") == "Component");
            }
        }

        [Fact]
        public void RegisteringAgainKeepsTheSameItems()
        {
            using (Harness h = new Harness())
            {
                Register(h);
                // A snapshot of ids and config ids, taken to compare against after the second run.
                Dictionary<string, string> before = ConfigIds(h);
                // OK without touching the combos keeps the configurations that are already stored.
                h.Dialogs.Answer<RegisterForm2>(form => form.DialogResult = DialogResult.OK);
                h.Plugin.RunCommand("Register");
                Assert.Equal(Utils.GetString("RegCompleted"), h.Dialogs.Messages.Last());
                // Removing the placeholder lets the prefix match the missed-assemblies message
                // whatever it names.
                Assert.DoesNotContain(h.Dialogs.Messages, m => m.StartsWith(Utils.GetString("AsmsMissed").Replace("{0}", "")));
                // An equal map means no item was added, dropped or recreated.
                Assert.Equal(before, ConfigIds(h));
            }
        }

        [Fact]
        public void AnItemDeletedOnTheServerIsNamedAndRecreatedAfterYesAndNoStartsAgain()
        {
            using (Harness h = new Harness())
            {
                Register(h);
                Aras.IOM.Item pcb = Items(h, "CAD").Single(c => c.getProperty("item_number") == "PCB-1");
                h.Query("<AML><Item type=\"CAD\" action=\"delete\" id=\"" + pcb.getID() + "\"/></AML>");
                // The Full assembly part and its schematic part are deleted as well as the PCB
                // CAD.
                AssemblyPart full = DataManager.CreatePLMStructure(h.SavedProject()).AssemblyCADDocList[2].AssemblyPart;
                foreach (string part in new[] { full.ECAD_RelItemConfigId, full.SchematicPart.ECAD_RelItemConfigId })
                {
                    h.Query("<AML><Item type=\"Part\" action=\"delete\" id=\"" + part + "\"/></AML>");
                }
                h.Dialogs.Messages.Clear();
                string prompt = Utils.GetString("SomePartsOfModelAreMissing");
                int prompts = 0;
                // The first missing-parts prompt is answered No and later ones Yes. Every other
                // message box gets OK.
                h.Dialogs.MessageAnswer = text => text != prompt ? DialogResult.OK : (++prompts == 1 ? DialogResult.No : DialogResult.Yes);
                h.Dialogs.Answer<RegisterForm2>(form => form.DialogResult = DialogResult.OK);
                h.Plugin.RunCommand("Register");

                // Two prompts mean No started the registration again and asked a second time.
                Assert.Equal(2, prompts);
                // The missing-items message names the deleted PCB by its config id.
                Assert.Contains(h.Dialogs.Messages, m => m.StartsWith(Utils.GetString("ItemsMissed").Replace("{0}", "")) && m.Contains(pcb.getProperty("config_id")));
                Assert.Equal(Utils.GetString("RegCompleted"), h.Dialogs.Messages.Last());
                Aras.IOM.Item[] cads = Items(h, "CAD");
                // Seven CAD items again: the PCB was replaced, not added beside a leftover.
                Assert.Equal(7, cads.Length);
                // It is found by classification because the new item number is generated, and it
                // is only checked to start with "PCB-".
                Aras.IOM.Item newPcb = cads.Single(c => c.getProperty("classification") == "Electronic/Physical");
                Assert.StartsWith("PCB-", newPcb.getProperty("item_number"));
                Assert.NotEqual(pcb.getID(), newPcb.getID());
                Assert.Contains(Items(h, "CAD Structure"), r => r.getProperty("related_id") == newPcb.getID());
                ProjectCADDoc saved = DataManager.CreatePLMStructure(h.SavedProject());
                Assert.Equal(newPcb.getProperty("config_id"), saved.PCBCADDoc.ECAD_RelItemConfigId);
                // Each assembly part, the new one too, has one BOM line to the new schematic part, which is linked once to its document.
                string schematic = saved.AssemblyCADDocList[2].AssemblyPart.SchematicPart.ECAD_RelItemConfigId;
                // Each of the three assembly parts has one BOM line to the single new schematic
                // part.
                Assert.Equal(3, Items(h, "Part BOM").Count(r => r.getProperty("related_id") == schematic));
                Assert.Single(Items(h, "Part CAD"), r => r.getProperty("source_id") == schematic);
            }
        }

        [Fact]
        public void AnErrorThatComesBackOnEveryAttemptIsShownOnceAndEndsTheRegistration()
        {
            using (Harness h = new Harness())
            {
                // A configuration named twice fails every attempt the same way.
                System.IO.File.WriteAllText(h.ProjectFile, System.IO.File.ReadAllText(h.ProjectFile).Replace("<Configuration Name=\"Lite\"", "<Configuration Name=\"Full\""));
                // The plug-in is built on a host created from the edited file, where two
                // configurations are named Full.
                DXP.IHostPlugin plugin = (DXP.IHostPlugin)new PluginFactory().InvokePluginFactory(new DXP.HostClient(h.ProjectFile));
                h.Login();
                h.GrantLicence();
                // Should it try again, a second message ends it through a cancelled login.
                h.Dialogs.MessageAnswer = text =>
                {
                    // On the second message, the session is dropped and a cancelled login is
                    // queued, so a retry would end at login.
                    if (h.Dialogs.Messages.Count == 2)
                    {
                        Harness.SetUtils("innovatorInstance", null);
                        h.Dialogs.Answer<LoginForm>(form => form.DialogResult = DialogResult.Cancel);
                    }
                    return DialogResult.OK;
                };
                plugin.RunCommand("Register");
                // A single message means the repeating error was shown once.
                Assert.Single(h.Dialogs.Messages);
                // No CAD item was created.
                Assert.Empty(Items(h, "CAD"));
            }
        }

        [Fact]
        public void AProjectStoredAgainstAnotherDatabaseAsksAndNoCancels()
        {
            using (Harness h = new Harness())
            {
                // The stored database OTHER differs from the PLM database the harness logs in to.
                h.Host.FocusedProject.DM_AddParameter("PLM_database", "OTHER");
                h.Login();
                h.GrantLicence();
                h.Dialogs.MessageAnswer = text => DialogResult.No;
                h.Plugin.RunCommand("Register");
                // The message is formatted with the stored database, then the current one. Literal
                // "\n" pairs in the resource text become newlines.
                Assert.Equal(new[] { string.Format(Utils.GetString("RegisterInNewBase"), "OTHER", "PLM").Replace(@"\n", "\n") }, h.Dialogs.Messages);
                Assert.Empty(Items(h, "CAD"));
            }
        }

        [Fact]
        public void TheRegisterFormClearsTheProjectsLinks()
        {
            using (Harness h = new Harness())
            {
                Register(h);
                h.Dialogs.Answer<RegisterForm2>(form =>
                {
                    // The links are cleared by the button even though the form is then cancelled.
                    Dialogs.Find<Button>(form, "clearButton").PerformClick();
                    form.DialogResult = DialogResult.Cancel;
                });
                h.Plugin.RunCommand("Register");
                ProjectCADDoc saved = DataManager.CreatePLMStructure(h.SavedProject());
                Assert.Equal("", saved.ECAD_RelDataBase);
                Assert.Equal("", saved.ECAD_RelItemConfigId);
                Assert.Equal("", saved.PCBCADDoc.ECAD_RelItemConfigId);
                Assert.Equal("", saved.PCBCADDoc.ECAD_RelConfig);
                Assert.Equal("", saved.AssemblyCADDocList[2].AssemblyPart.ECAD_RelItemConfigId);
                // With the links emptied, the project counts as unregistered.
                Assert.False(DataManager.IsRegistered(h.SavedProject()));
            }
        }
    }

    /// <summary>The parameter rules the structure's links rest on.</summary>
    public class ProjectParameterTests
    {
        [Fact]
        public void TypedLookupsTakeTheFirstEntryOfTheirTypeOrAnUntypedOne()
        {
            using (Harness h = new Harness())
            {
                EDP.IProject prj = h.Host.FocusedProject;
                // The entries, in order, are A (assembly), L (logical) and B (assembly). The index
                // counts only entries of the requested type.
                prj.DM_AddParameter("PLM_document", "id=\"A\" type=\"Electronic/Assembly\" ");
                prj.DM_AddParameter("PLM_document", "id=\"L\" type=\"Electronic/Logical\" ");
                prj.DM_AddParameter("PLM_document", "id=\"B\" type=\"Electronic/Assembly\" ");
                ProjectCADDoc project = new ProjectCADDoc(prj, null);

                // Without an index, the lookup gives the first entry of that type.
                Assert.Equal("id=\"L\" type=\"Electronic/Logical\" ", project.ECAD_GetParam("PLM_document", "Electronic/Logical"));
                Assert.Equal("id=\"B\" type=\"Electronic/Assembly\" ", project.ECAD_GetParam("PLM_document", "Electronic/Assembly", 1));
                // Index 2 of the assembly type does not exist, and a missing entry reads as an
                // empty string.
                Assert.Equal("", project.ECAD_GetParam("PLM_document", "Electronic/Assembly", 2));
                // An unknown parameter name also reads as empty.
                Assert.Equal("", project.ECAD_GetParam("PLM_bom", "Assembly"));

                // Index 1 replaces B's value, and index 2, which does not exist, adds a new entry.
                // The saved values show the type sub-parameter kept on both.
                project.ECAD_UpdateParam("PLM_document", "Electronic/Assembly", 1, "id=\"C\" ");
                project.ECAD_UpdateParam("PLM_document", "Electronic/Assembly", 2, "id=\"D\" ");
                // FlushParams writes the changes to the file, which a fresh read then checks.
                project.FlushParams();
                ProjectCADDoc saved = new ProjectCADDoc(h.SavedProject(), null);
                Assert.Equal("id=\"A\" type=\"Electronic/Assembly\" ", saved.ECAD_GetParam("PLM_document", "Electronic/Assembly", 0));
                Assert.Equal("id=\"C\" type=\"Electronic/Assembly\" ", saved.ECAD_GetParam("PLM_document", "Electronic/Assembly", 1));
                Assert.Equal("id=\"D\" type=\"Electronic/Assembly\" ", saved.ECAD_GetParam("PLM_document", "Electronic/Assembly", 2));
            }
        }

        [Fact]
        public void AnUntypedEntryAnswersEveryTypeAndCountsInTheIndexedLookup()
        {
            using (Harness h = new Harness())
            {
                EDP.IProject prj = h.Host.FocusedProject;
                // U has no type and comes before S.
                prj.DM_AddParameter("PLM_bom", "id=\"U\" ");
                prj.DM_AddParameter("PLM_bom", "id=\"S\" type=\"Schematic\" ");
                ProjectCADDoc project = new ProjectCADDoc(prj, null);
                // The untyped entry answers a Schematic lookup at index 0.
                Assert.Equal("id=\"U\" ", project.ECAD_GetParam("PLM_bom", "Schematic"));
                // Because U takes index 0, S moves to index 1.
                Assert.Equal("id=\"S\" type=\"Schematic\" ", project.ECAD_GetParam("PLM_bom", "Schematic", 1));
            }
        }

        [Fact]
        public void SubParametersAreReadReplacedAppendedAndRemoved()
        {
            // Sub-parameters take the form name="value", each followed by a space.
            string value = "w=\"10\" h=\"5\" ";
            Assert.Equal("5", value.GetSubParam("h"));
            Assert.Equal("", value.GetSubParam("d"));
            // An existing name is replaced in place, and an unknown one is appended at the end.
            Assert.Equal("w=\"10\" h=\"7\" ", value.PutSubParam("h", "7"));
            Assert.Equal("w=\"10\" h=\"5\" d=\"2\" ", value.PutSubParam("d", "2"));
            // Removing w leaves the space that followed h's leading text, " h=\"5\" ".
            Assert.Equal(" h=\"5\" ", value.RemoveSubParam("w"));
            // An empty value that is put and then read back gives an empty string.
            Assert.Equal("", "".PutSubParam("id", "").GetSubParam("id"));
        }
    }
}
