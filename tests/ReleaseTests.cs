/*
 * Tests releasing a registered project with the plug-in's Release call, given an item revision and
 * a list of output folders. The BaseLineForm answer is queued first. The checks cover the BOM
 * lines and instances on the server, the PLM_bom parameters in the project file, the CAD
 * generations and vault files, and the cases where a release must stop: a locked part, instances
 * that differ from the design, and a failed check-in. OutFolders makes the Full output folders
 * with files, Cad fetches one CAD with its files, and CheckedBOM runs the pre-submit checks so a
 * test can read the comparison flags.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelneZo.PLM_Structure;
using Xunit;

namespace WelneZo.Tests
{
    public class ReleaseTests
    {
        /// <summary>Two output folders of the Full configuration with a few generated files.</summary>
        private static List<string> OutFolders(Harness h)
        {
            // Both folders lie under the test folder, outside the project folder.
            string gerber = Path.Combine(h.Folder, "out", "Full", "Gerber");
            string docs = Path.Combine(h.Folder, "out", "Full", "Docs");
            Directory.CreateDirectory(gerber);
            Directory.CreateDirectory(docs);
            // This text is compared later with the copy stored in the vault.
            File.WriteAllText(Path.Combine(gerber, "top.gbr"), "G04 top copper*");
            File.WriteAllText(Path.Combine(docs, "notes.txt"), "assembly notes");
            return new List<string>() { gerber, docs };
        }

        /// <summary>Names the baseline; the schematic is overwritten, the PCB gets a new generation.</summary>
        private static bool Release(Harness h, string hrid, List<string> outFolders = null)
        {
            h.Dialogs.Answer<BaseLineForm>(form =>
            {
                Dialogs.Set(form, "baselineTextBox", "Baseline " + hrid);
                Dialogs.Set(form, "commentTextBox", "released by the test");
                // The overwrite box is set, so the schematic keeps its generation while the PCB
                // gets a new one.
                Dialogs.Find<CheckBox>(form, "overwriteSchematicCheckBox").Checked = true;
                form.DialogResult = DialogResult.OK;
            });
            // A null hrid passes a null revision. If no folders are given, the default ones are
            // created.
            return h.Plugin.Release(h.Host.FocusedProject, hrid == null ? null : new DXP.ItemRevision(hrid), outFolders ?? OutFolders(h));
        }

        /// <summary>The checks a release makes before it submits, as SubmitCommand runs them.</summary>
        private static ProjectCADDoc CheckedBOM(Harness h)
        {
            // It reads the live host project. Tests rerun it after a PLM edit so that the flags
            // reflect the server.
            ProjectCADDoc project = DataManager.CreatePLMStructure(h.Host.FocusedProject);
            DataManager.UpdateStatuses(project);
            DataManager.CollectBOMComponents(project);
            DataManager.CheckBOMComponentsInPLM(project);
            DataManager.CheckBOMStructrue(project);
            return project;
        }

        private static string[] FileNames(Aras.IOM.Item cad)
        {
            // The XPath searches the whole result, so it collects every File nested under the
            // CAD's CADFiles.
            Aras.IOM.Item files = cad.getItemsByXPath("//Item[@type='File']");
            // Names are sorted so that the comparisons do not depend on server order.
            return Enumerable.Range(0, files.getItemCount()).Select(i => files.getItemByIndex(i).getProperty("filename")).OrderBy(n => n).ToArray();
        }

        private static Aras.IOM.Item Get(Harness h, string aml)
        {
            return h.Query("<AML>" + aml + "</AML>");
        }

        private static Aras.IOM.Item Cad(Harness h, string classification)
        {
            // Fetches the CAD of one classification with its CADFiles and their attached File
            // items expanded, so FileNames and the relationship counts can read them.
            return Get(h, "<Item type=\"CAD\" action=\"get\"><classification>" + classification + "</classification><Relationships><Item type=\"CADFiles\" action=\"get\"><attached_file><Item type=\"File\" action=\"get\"/></attached_file></Item></Relationships></Item>");
        }

        [Fact]
        public void AReleaseSubmitsTheBOMAndChecksInTheFilesOfItsConfiguration()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                h.Dialogs.Messages.Clear();
                // Release returns true when the submit and every check-in succeed.
                Assert.True(Release(h, "REL-1"));
                Assert.Equal(Utils.GetString("SubmitCompleted"), h.Dialogs.Messages.Last());
                // Four check-in completion messages are expected.
                Assert.Equal(4, h.Dialogs.Messages.Count(m => m.Contains("CheckinCompletedHandler")));

                ProjectCADDoc saved = DataManager.CreatePLMStructure(h.SavedProject());
                string full = saved.AssemblyCADDocList[2].AssemblyPart.ECAD_RelItemConfigId;
                Aras.IOM.Item lines = Get(h, "<Item type=\"Part BOM\" action=\"get\"><source_id>" + full + "</source_id><related_id><Item type=\"Part\" action=\"get\"/></related_id><Relationships><Item type=\"BOM Instance\" action=\"get\"/></Relationships></Item>");
                // The Full assembly has five BOM lines, because R1 and R2 share one line to
                // RES-10K.
                Assert.Equal(5, lines.getItemCount());
                Aras.IOM.Item resistors = lines.getItemsByXPath("//Item[@type='Part BOM'][related_id/Item/item_number='RES-10K']").getItemByIndex(0);
                Assert.Equal("2", resistors.getProperty("quantity"));
                // The shared line's quantity is 2, and its designators are joined as "R1 ,R2 ".
                Assert.Equal("R1 ,R2 ", resistors.getProperty("reference_designator"));
                Aras.IOM.Item r1 = resistors.getItemsByXPath("//Item[cad_comp_id='CMP-R1']").getItemByIndex(0);
                // R1's instance carries the design position, rotation, side and designator.
                Assert.Equal(new[] { "100", "200", "90", "Layer", "R1" }, new[] { "x", "y", "angle", "side", "reference_designator" }.Select(p => r1.getProperty(p)));
                Assert.Equal(1, lines.getItemsByXPath("//Item[@type='Part BOM'][related_id/Item/item_number='MCU-100']").getItemCount());

                System.Xml.XmlDocument file = new System.Xml.XmlDocument();
                file.Load(h.ProjectFile);
                string resistorConfig = Get(h, "<Item type=\"Part\" action=\"get\"><item_number>RES-10K</item_number></Item>").getProperty("config_id");
                // R1 gets one PLM_bom parameter per variant that contains it, Lite and Full, each
                // holding RES-10K's config id.
                Assert.Equal(new[] { "Lite", "Full" }.Select(v => "type=\"Part\" variant=\"" + v + "\" id=\"" + resistorConfig + "\" "),
                    file.SelectNodes("//Component[@Designator='R1']/Parameter[@Name='PLM_bom']/@Value").Cast<System.Xml.XmlNode>().Select(n => n.Value));

                Aras.IOM.Item sch = Cad(h, "Electronic/Logical");
                Aras.IOM.Item pcb = Cad(h, "Electronic/Physical");
                // The schematic stays at generation 1 through overwrite, while the PCB moves to 2.
                Assert.Equal(new[] { "1", "2" }, new[] { sch.getProperty("generation"), pcb.getProperty("generation") });
                // The revision goes to cad_pdm and the baseline name to cad_baseline.
                Assert.Equal(new[] { "REL-1", "Baseline REL-1" }, new[] { pcb.getProperty("cad_pdm"), pcb.getProperty("cad_baseline") });
                Aras.IOM.Item files = sch.getRelationships("CADFiles");
                // Three files are attached with three classifications, gerber and notes among
                // them.
                Assert.Equal(new[] { "Design/Archive", "Fabrication/Gerber", "Other" }, Enumerable.Range(0, 3).Select(i => files.getItemByIndex(i).getProperty("classification")).OrderBy(c => c));
                Aras.IOM.Item gerber = sch.getItemsByXPath("//Item[@type='File'][filename='top.gbr']").getItemByIndex(0);
                // The vault stores each file under a folder named by the File item's id.
                Assert.Equal("G04 top copper*", File.ReadAllText(Path.Combine(h.Folder, "vault", gerber.getID(), "top.gbr")));
                // The revision is also linked in the project file.
                Assert.Equal("REL-1", saved.ECAD_RelVaultItemId);
                // The two-argument getProperty returns "" when the design CAD has no cad_pdm.
                Assert.Equal("", Cad(h, "Electronic/Design").getProperty("cad_pdm", ""));
            }
        }

        [Fact]
        public void OverwriteKeepsTheGenerationAndANewGenerationDropsTheOldFilesOfTheConfiguration()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                Assert.True(Release(h, "REL-1"));
                Assert.True(Release(h, "REL-2"));
                Aras.IOM.Item sch = Cad(h, "Electronic/Logical");
                Aras.IOM.Item pcb = Cad(h, "Electronic/Physical");
                // After a second release, overwrite keeps the schematic at 1 and the PCB rises to
                // 3.
                Assert.Equal(new[] { "1", "3" }, new[] { sch.getProperty("generation"), pcb.getProperty("generation") });
                // Overwrite adds the second release's three files to the schematic's three. The
                // PCB's new generation keeps only the latest three.
                Assert.Equal(6, sch.getRelationships("CADFiles").getItemCount());
                Assert.Equal(3, pcb.getRelationships("CADFiles").getItemCount());
                Assert.Equal("REL-2", pcb.getProperty("cad_pdm"));
            }
        }

        [Fact]
        public void ALockedPartStopsTheReleaseNamingIt()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                // Locks the RES-10K part before the release.
                h.Query("<AML><Item type=\"Part\" action=\"lock\" id=\"F1E2D3C4B5A60718293A4B5C6D7E8F90\"/></AML>");
                h.Dialogs.Messages.Clear();
                // No BaseLineForm answer is queued, so the release must stop before that form
                // appears, or Dialogs would record a second message.
                Assert.False(h.Plugin.Release(h.Host.FocusedProject, new DXP.ItemRevision("REL-1"), OutFolders(h)));
                string message = h.Dialogs.Messages.Single();
                Assert.StartsWith(Utils.GetString("PLMVaultCantBeUpdated"), message);
                // The message names the locked part and not the unlocked capacitor.
                Assert.Contains("- Resistor 10k 0805", message);
                Assert.DoesNotContain("Capacitor", message);
                // A count of -1 means no BOM line to the locked part was written.
                Assert.Equal(-1, Get(h, "<Item type=\"Part BOM\" action=\"get\"><related_id>F1E2D3C4B5A60718293A4B5C6D7E8F90</related_id></Item>").getItemCount());
            }
        }

        [Fact]
        public void PartsWhoseBOMInstancesAllDifferFromTheDesignStopTheRelease()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                string full = DataManager.CreatePLMStructure(h.SavedProject()).AssemblyCADDocList[2].AssemblyPart.ECAD_RelItemConfigId;
                // One BOM line with a single R1 instance at x 999, so every instance of the part
                // differs from the design.
                h.Query("<AML><Item type=\"Part BOM\" action=\"add\"><source_id>" + full + "</source_id><related_id>F1E2D3C4B5A60718293A4B5C6D7E8F90</related_id><Relationships>"
                    + "<Item type=\"BOM Instance\" action=\"add\"><x>999</x><y>200</y><angle>90</angle><side>Layer</side><cad_comp_id>CMP-R1</cad_comp_id></Item></Relationships></Item></AML>");
                h.Dialogs.Messages.Clear();
                Assert.False(h.Plugin.Release(h.Host.FocusedProject, new DXP.ItemRevision("REL-1"), OutFolders(h)));
                Assert.Equal(new[] { Utils.GetString("PLMVaultCantBeUpdated2") }, h.Dialogs.Messages);
            }
        }

        [Fact]
        public void AnEmptyFirstOutputFolderTakesTheFilesOfTheProjectsOutputJobAndGeneratedDocuments()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                // These outputs lie under the project folder's out/Full, not under the folders the
                // test passes.
                string outputs = Path.Combine(h.Folder, "project", "out", "Full");
                Directory.CreateDirectory(Path.Combine(outputs, "Fabrication"));
                File.WriteAllText(Path.Combine(outputs, "Fabrication", "Gerber-Full.gbr"), "G04 top copper*");
                File.WriteAllText(Path.Combine(outputs, "Fabrication", "Drill-Lite.txt"), "M48");
                File.WriteAllText(Path.Combine(outputs, "Board1.pdf"), "%PDF");
                // The first folder is empty, so the release takes the project outputs. The Gerber
                // folder is passed but never created here.
                Assert.True(Release(h, "REL-1", new List<string>() { "", Path.Combine(h.Folder, "out", "Full", "Gerber") }));
                // Drill-Lite.txt is left out as another configuration's file, and the archive is
                // named after the revision.
                Assert.Equal(new[] { "Board1.pdf", "Gerber-Full.gbr", "itemREL-1.zip" }, FileNames(Cad(h, "Electronic/Logical")));
            }
        }

        [Fact]
        public void AReleaseHandedOverWithoutAnItemRevisionSubmitsAndLinksNoVaultItem()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                // Without a revision, no revision is written to the project or the PCB CAD.
                Assert.True(Release(h, null));
                Assert.Equal("", DataManager.CreatePLMStructure(h.SavedProject()).ECAD_RelVaultItemId);
                Assert.Equal("", Cad(h, "Electronic/Physical").getProperty("cad_pdm", ""));
                // The archive is then named item.zip.
                Assert.Equal(new[] { "item.zip", "notes.txt", "top.gbr" }, FileNames(Cad(h, "Electronic/Logical")));
            }
        }

        [Fact]
        public void ACheckInThatFailsStopsTheReleaseAndShowsWhy()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                // The server cannot store files: its vault folder is taken by a file.
                File.WriteAllText(Path.Combine(h.Folder, "vault"), "");
                h.Dialogs.Messages.Clear();
                Assert.False(Release(h, "REL-1"));
                Assert.Contains("upload complete with error", h.Dialogs.Messages[0]);
                // The upload error comes first, then exactly one check-in failure message.
                Assert.Equal(new[] { "Can not check in item." }, h.Dialogs.Messages.Skip(1));
            }
        }

        [Fact]
        public void ACheckInThatFailsIsShownAndReportedToTheCaller()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                // CheckIn with an id that does not exist returns false and shows the server's
                // error text.
                Assert.False(ConflictDetector.CheckIn("<AML><Item type=\"CAD\" action=\"edit\" id=\"NO-SUCH-ITEM\"><name>x</name></Item></AML>"));
                Assert.Contains(h.Dialogs.Messages, m => m.Contains("Error message: No CAD item with id NO-SUCH-ITEM"));
            }
        }

        [Fact]
        public void EachComponentIsCheckedAgainstItsOwnAssemblysInstancesAndEveryInstanceCounts()
        {
            using (Harness h = new Harness())
            {
                RegistrationTests.Register(h);
                Assert.True(Release(h, "REL-1"));
                ProjectCADDoc project = CheckedBOM(h);
                // Right after a release, every assembly's PLM component count matches the design.
                Assert.All(project.AssemblyCADDocList, a => Assert.True(a.AssemblyPart.HasSamePLMCompCount));

                // C1 is moved in PLM in the Full assembly only.
                Aras.IOM.Item c1 = Get(h, "<Item type=\"BOM Instance\" action=\"get\"><cad_comp_id>CMP-C1</cad_comp_id><source_id><Item type=\"Part BOM\" action=\"get\"><source_id>"
                    + project.AssemblyCADDocList[2].AssemblyPart.PLMItemId + "</source_id></Item></source_id></Item>");
                h.Query("<AML><Item type=\"BOM Instance\" action=\"edit\" id=\"" + c1.getID() + "\"><x>999</x></Item></AML>");
                project = CheckedBOM(h);
                // Lite still matches while Full differs, so each component is compared with its
                // own assembly's instances.
                Assert.Equal(new[] { true, false }, new[] { 1, 2 }.Select(i => project.AssemblyCADDocList[i].AssemblyPart.ComponentPartDic["CAP-100N"].Single().HasSamePLMProperties));
            }
        }

        [Fact]
        public void TheCADFilePropertiesComeInTheirOrderAndOneWithoutAnOrderCountsAsZero()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                string property = "<Item type=\"Property\" action=\"add\"><name>{0}</name><sort_order>{1}</sort_order><is_hidden>0</is_hidden><is_hidden2>0</is_hidden2></Item>";
                // Defines CADFiles properties with the sort orders 20, empty and 10.
                h.Query("<AML><Item type=\"ItemType\" action=\"add\"><name>CADFiles</name><Relationships>"
                    + string.Format(property, "classification", "20") + string.Format(property, "cad_pdm", "") + string.Format(property, "attached_file", "10") + "</Relationships></Item></AML>");
                // The empty order counts as 0, so the order is cad_pdm, then attached_file (10),
                // then classification (20).
                Assert.Equal(new[] { "cad_pdm", "attached_file", "classification" }, DataManager.GetCADFileProps().Select(p => p.name));
            }
        }

        [Fact]
        public void AFileIsClassifiedByItsExtensionWithTheStarAsFallback()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                PLMFileClassificationSettings settings = Preferences.GetPLMFileClassificationSettings();
                Assert.Equal(new[] { "Documentation", "Documentation", "Fabrication/Gerber", "Other", "Other" },
                    new[] { ".pdf", ".PDF", "gbr", ".PcbDoc", "" }.Select(settings.GetClassification));
            }
        }
    }
}
