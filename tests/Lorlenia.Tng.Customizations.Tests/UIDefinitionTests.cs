/*
 * Drives the element-configuration, instruction-file and client-mode customizations through the
 * shared test host, then inspects the resulting records. Tests seed records as XML text keyed by
 * predictable GUIDs from G and run a customization with config or instruction files. Several tests
 * chain runs with Again, so a later run starts from the data an earlier one left, which lets them
 * check moves, hiding and mode switches. Grid contents are compared as flat lists of section names
 * and cell elements taken from the XML stored inside UIDefinition records.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lorlenia.Tng.Core;
using Xunit;
using static Lorlenia.Tng.Customizations.Tests.TestHost;

namespace Lorlenia.Tng.Customizations.Tests
{
    public class UIDefinitionTests
    {
        /// <summary>
        /// Pads n to twelve digits in the last GUID group, so G(4) gives
        /// dd000000-0000-4000-8000-000000000004; tests seed records under these keys and look them
        /// up again.
        /// </summary>
        private static string G(int n)
        {
            return string.Format("dd000000-0000-4000-8000-{0:D12}", n);
        }

        /// <summary>
        /// Single throws unless exactly one UIDefinition has that Name. The stored XML text in the
        /// named child element is parsed, and every descendant yields its Element attribute, else
        /// its Name, in document order. Sections therefore appear by Name and cells by Element, and
        /// an element with neither gives null.
        /// </summary>
        private static string[] Items(Run run, string definition, string xml = "Xml")
        {
            XElement record = run.Data.Elements("UIDefinition").Single(d => (string)d.Attribute("Name") == definition);
            return XElement.Parse(record.Element(xml).Value).Descendants().Select(e => (string)e.Attribute("Element") ?? (string)e.Attribute("Name")).ToArray();
        }

        /// <summary>
        /// Reads the notifications parameter of the restriction whose key R returns for the given
        /// name.
        /// </summary>
        private static string Notifications(Run run, string restriction)
        {
            return run.Parameter("Restriction", R(restriction), "notifications");
        }

        /// <summary>
        /// Every restriction of the resources, each with an empty notifications parameter.
        /// </summary>
        private static string Restrictions()
        {
            // Parameter keys start at G(1000) so they never collide with the small G numbers the
            // tests use for their own records.
            return string.Concat(Names("Restriction_").Select((name, i) => string.Format(
                "<Restriction Guid=\"{0}\" Active=\"true\" /><RestrictionParameter Guid=\"{1}\" Name=\"notifications\" Type=\"string\" Value=\"\" Restriction=\"{0}\" />", R(name), G(1000 + i))));
        }

        [Fact]
        public void ConfigureElementsAddsASegmentationAndConfiguresAnElement()
        {
            // Definition holds one cell and Execution none, which gives the new link cell a known
            // neighbour to be placed after.
            string grid = "<PropertyGrid><Section Name=\"Definition\" Title=\"Definition\"><Cell Element=\"Audit.Name\" /></Section><Section Name=\"Execution\" Title=\"Execution\" /></PropertyGrid>";
            string records = Restrictions();
            string permissions = R("Behavior_ApplyPermissionSetting_PermissionSetting");
            // The permission-setting behavior's dynamic parameter starts as Client and is later
            // expected to read "Client, Region" once the segmentation exists.
            records += "<Behavior Guid=\"" + permissions + "\" /><BehaviorParameter Guid=\"" + G(1) + "\" Name=\"dynamic\" Type=\"string\" Value=\"Client\" Behavior=\"" + permissions + "\" />" +
                Setting(G(2), "Copy.Audit.Definition", "") + Setting(G(3), "Copy.Audit.Execution", "") +
                UIDefinition(G(4), "Audit.Properties", "Custom", grid) + UIDefinition(G(5), "DataGridCellDefaults.Audit", "Standard", "<DataGridCellDefaults />") +
                UIDefinition(G(6), "ColumnDefaults_Audit", "Standard", "<ColumnDefaults />") + UIDefinition(G(7), "FilterDefaults.Audit", "Standard", "<FilterDefaults />") +
                UIDefinition(G(8), "ChartSegmentations.Audit", "Standard", "<ChartSegmentations />") +
                UIDefinition(G(9), "HierarchyMatrixSegmentations.Audit", "Standard", "<HierarchyMatrixSegmentations />");
            // Region has no parameters and is expected to produce a whole new segmentation.
            // Audit.Unknown also has no parameters, yet the run must still exit 0. Audit.Region's
            // Section, Mandatory, IncludeInCopy and RelativeTo values drive the restrictions,
            // validation, copy setting and cell placement asserted below.
            string config = "<Elements>\n<Region>\n</Region>\n<Audit.Unknown />\n<Audit.Region>\n<Parameter Name=\"Section\">Definition</Parameter>\n" +
                "<Parameter Name=\"Mandatory\">Always</Parameter>\n<Parameter Name=\"IncludeInCopy\" Type=\"boolean\">true</Parameter>\n" +
                "<Parameter Name=\"RelativeTo\">Audit.Name</Parameter>\n</Audit.Region>\n</Elements>";

            Run run = Run("ConfigureElements", records, "Config.xml", config);

            Assert.Equal(0, run.ExitCode);
            // Lists every record whose EntityType is Region as kind plus trigger, in data order,
            // so the assert pins both which rules are created and their sequence.
            string[] segmentationRules = run.Data.Elements().Where(e => (string)e.Attribute("EntityType") == "Region")
                .Select(e => e.Name.LocalName + " " + (string)e.Attribute("Trigger")).ToArray();
            Assert.Equal(new[] { "Validation TriggerSet", "Restriction TriggerSet", "Restriction EntityDelete", "Validation TriggerSet", "Behavior EntityAddEdit", "Behavior TriggerSet", "Restriction EntityDelete" }, segmentationRules);
            // Only the two name validations carry a PropertyType, the default one and the fr one,
            // in that order.
            Assert.Equal(new[] { "Region.Name", "Region.Name_fr" }, run.Data.Elements("Validation").Select(v => (string)v.Attribute("PropertyType")).Where(p => p != null));
            Assert.Equal("Region.Active", run.Data.Elements("Behavior").Select(b => (string)b.Attribute("PropertyType")).Single(p => p != null));
            Assert.Equal("Client, Region", run.Value(G(1), "Value"));
            // Each generated Region definition must get exactly one alias pointing at its own
            // GUID.
            foreach (string definition in new[] { "DataGridCellDefaults.Region", "ColumnDefaults_Region", "Admin.Segmentation.Region.Grid", "Region.Properties", "Region.Properties.Default" })
            {
                string guid = run.Data.Elements("UIDefinition").Single(d => (string)d.Attribute("Name") == definition).Attribute("Guid").Value;
                Assert.Single(run.Data.Elements("Alias"), a => (string)a.Attribute("UIDefinition") == guid);
            }
            Assert.Single(run.Data.Elements("Alias"), a => (string)a.Attribute("Text") == "{Region}");
            // The generated property grid holds a Default section and an fr section with the
            // localized name and description cells.
            Assert.Equal(new[] { "Default", "Region.Name", "Region.Active", "fr", "Region.Name_fr", "Region.Description_fr" }, Items(run, "Region.Properties"));
            Assert.Contains("log: permission settings refreshed for Region (0 records)", run.Output);

            // Section Definition puts the link into the notifications of both Definition edit
            // restrictions.
            Assert.Equal("Audit.Region", Notifications(run, "Restriction_AlwaysPreventEdit_AuditDefinition"));
            Assert.Equal("Audit.Region", Notifications(run, "Restriction_PreventEditIfSignedOff_AuditDefinition_Confirmed"));
            // Exactly one delete-if-linked restriction is expected, and its link parameter names
            // the reverse link Region.Audits.
            XElement linked = run.Data.Elements("Restriction").Single(r => (string)r.Attribute("Type") == R("Restriction_PreventDeleteIfLinked"));
            Assert.Equal("Region.Audits", run.Parameter("Restriction", (string)linked.Attribute("Guid"), "link"));
            Assert.Equal("LinkInitialize", (string)run.Data.Elements("Behavior").Single(b => (string)b.Attribute("LinkType") == "Audit.Region").Attribute("Trigger"));
            Assert.Equal(R("Validation_CheckLinkIsNotEmpty"), (string)run.Data.Elements("Validation").Single(v => (string)v.Attribute("LinkType") == "Audit.Region").Attribute("Type"));
            Assert.Equal("Audit.Region", run.Setting("Copy.Audit.Definition"));
            // RelativeTo places the new cell right after Audit.Name, in both the Xml and
            // Xml_Default copies.
            Assert.Equal(new[] { "Definition", "Audit.Name", "Audit.Region", "Execution" }, Items(run, "Audit.Properties"));
            Assert.Equal(new[] { "Definition", "Audit.Name", "Audit.Region", "Execution" }, Items(run, "Audit.Properties", "Xml_Default"));
            // Every default definition that started empty now holds just the new link.
            foreach (string definition in new[] { "DataGridCellDefaults.Audit", "ColumnDefaults_Audit", "FilterDefaults.Audit", "ChartSegmentations.Audit", "HierarchyMatrixSegmentations.Audit" })
            {
                Assert.Equal(new[] { "Audit.Region" }, Items(run, definition));
            }

            // Again reruns on this run's data. Modifying the Section to Execution must move the
            // link out of the Definition notifications and copy setting and into the Execution
            // ones.
            Run moved = run.Again("ConfigureElements", "Config.xml", "<Elements>\n<Audit.Region>\n<Parameter Name=\"Action\">Modify</Parameter>\n" +
                "<Parameter Name=\"Section\">Execution</Parameter>\n<Parameter Name=\"IncludeInCopy\" Type=\"boolean\">true</Parameter>\n</Audit.Region>\n</Elements>");
            Assert.Equal(0, moved.ExitCode);
            Assert.Equal("", Notifications(moved, "Restriction_AlwaysPreventEdit_AuditDefinition"));
            Assert.Equal("Audit.Region", Notifications(moved, "Restriction_AlwaysPreventEdit_AuditExecution"));
            Assert.Equal("", moved.Setting("Copy.Audit.Definition"));
            Assert.Equal("Audit.Region", moved.Setting("Copy.Audit.Execution"));
            // The Modify config does not restate Mandatory, and the link's not-empty validation is
            // expected to be gone.
            Assert.DoesNotContain(moved.Data.Elements("Validation"), v => (string)v.Attribute("LinkType") == "Audit.Region");
            // A section change leaves the grid cell where it was.
            Assert.Equal(new[] { "Definition", "Audit.Name", "Audit.Region", "Execution" }, Items(moved, "Audit.Properties"));

            // Chaining from moved checks that a second move clears Execution and fills Management.
            Run movedAgain = moved.Again("ConfigureElements", "Config.xml", "<Elements>\n<Audit.Region>\n<Parameter Name=\"Action\">Modify</Parameter>\n" +
                "<Parameter Name=\"Section\">Management</Parameter>\n</Audit.Region>\n</Elements>");
            Assert.Equal("", Notifications(movedAgain, "Restriction_AlwaysPreventEdit_AuditExecution"));
            Assert.Equal("Audit.Region", Notifications(movedAgain, "Restriction_AlwaysPreventEdit_AuditManagement"));

            // This run starts from moved, not movedAgain. ModifyUI with Appearance Hidden removes
            // the cell from the property grid and empties every default definition.
            Run hidden = moved.Again("ConfigureElements", "Config.xml", "<Elements>\n<Audit.Region>\n<Parameter Name=\"Action\">ModifyUI</Parameter>\n" +
                "<Parameter Name=\"Appearance\">Hidden</Parameter>\n</Audit.Region>\n</Elements>");
            Assert.Equal(new[] { "Definition", "Audit.Name", "Execution" }, Items(hidden, "Audit.Properties"));
            foreach (string definition in new[] { "DataGridCellDefaults.Audit", "ColumnDefaults_Audit", "FilterDefaults.Audit", "ChartSegmentations.Audit", "HierarchyMatrixSegmentations.Audit" })
            {
                Assert.Empty(Items(hidden, definition));
            }
        }

        [Fact]
        public void ConfigureElementsRemovesOnlyTheModifiedElementsConditionalRule()
        {
            // The Region definitions are pre-seeded so the run can modify Region.Name. The seeded
            // conditional validation has triggers Region.Name_fr and Region.Active, which do not
            // include Region.Name.
            string records = Restrictions() + string.Concat(new[] { "Region.Properties", "DataGridCellDefaults.Region", "ColumnDefaults_Region", "FilterDefaults.Region", "ChartSegmentations.Region", "HierarchyMatrixSegmentations.Region" }
                .Select((name, i) => UIDefinition(G(20 + i), name, "Standard", "<Items />"))) +
                Rec("Validation", G(30), "Type=\"" + R("Validation_CheckElementIsNotEmptyIfElementIsSet") + "\" EntityType=\"Region\"") +
                Rec("ValidationParameter", G(31), "Name=\"triggers\" Type=\"string\" Value=\"Region.Name_fr, Region.Active\" Validation=\"" + G(30) + "\"");

            Run run = Run("ConfigureElements", records, "Config.xml", "<Elements>\n<Region.Name>\n<Parameter Name=\"Action\">Modify</Parameter>\n</Region.Name>\n</Elements>");

            Assert.Equal(0, run.ExitCode);
            // Modifying Region.Name must leave this validation in place, because its triggers do
            // not name the modified element.
            Assert.NotNull(run.Record(G(30)));
        }

        [Fact]
        public void UpdateUIDefinitionsAppliesTheInstructionFiles()
        {
            // Audit.Obsolete exists only to be deleted by an instruction, and Old.Grid only to be
            // removed by the delete file.
            string records = UIDefinition(G(1), "Audit.Properties", "Custom",
                "<PropertyGrid><Section Name=\"Definition\" Title=\"Definition\"><Cell Element=\"Audit.Name\" /><Cell Element=\"Audit.Obsolete\" /></Section></PropertyGrid>") +
                UIDefinition(G(2), "Old.Grid", "Custom", "<PropertyGrid />");
            // Each instruction file is a run of comment headers, then XML. The headers give the
            // target definition, the instruction, the class and the action; here Create makes a
            // new Custom.Grid.
            string create = "<!--Custom.Grid-->\n<!--UpdateDefinition-->\n<!--PropertyGrid-->\n<!--Create-->\n<PropertyGrid><Section Name=\"Main\" Title=\"Main\" /></PropertyGrid>\n";
            // Applied in order: Update swaps the two cells to Obsolete, Name; AddCell After
            // Audit.Name inserts Region, giving Obsolete, Name, Region; DeleteCell in Definition
            // drops Obsolete, giving Name, Region.
            string update = "<!--Audit.Properties-->\n<!--UpdateDefinition-->\n<!--PropertyGrid-->\n<!--Update-->\n" +
                "<PropertyGrid><Section Name=\"Definition\" Title=\"Definition\"><Cell Element=\"Audit.Obsolete\" /><Cell Element=\"Audit.Name\" /></Section></PropertyGrid>\n" +
                "<!--PropertyGridDefinition.AddCell-->\n<!--After-->\n<!--Audit.Name-->\n<Cell Element=\"Audit.Region\" />\n" +
                "<!--PropertyGridDefinition.DeleteCell-->\n<!--Definition-->\n<!--Audit.Obsolete-->\n";
            string delete = "<!--Old.Grid-->\n<!--UpdateDefinition-->\n<!--PropertyGrid-->\n<!--Delete-->\n<PropertyGrid />\n";

            Run run = Run("UpdateUIDefinitions", records, "UIDefinitions/create.xml", create, "UIDefinitions/update.xml", update, "UIDefinitions/delete.xml", delete);

            Assert.Equal(0, run.ExitCode);
            XElement created = run.Data.Elements("UIDefinition").Single(d => (string)d.Attribute("Name") == "Custom.Grid");
            Assert.Equal("PropertyGrid", (string)created.Attribute("Class"));
            Assert.Equal("Custom", (string)created.Attribute("Type"));
            // A created definition gets identical Xml and Xml_Default and an alias whose text is
            // its own name.
            Assert.Equal(created.Element("Xml").Value, created.Element("Xml_Default").Value);
            Assert.Equal("Custom.Grid", (string)run.Data.Elements("Alias").Single(a => (string)a.Attribute("UIDefinition") == (string)created.Attribute("Guid")).Attribute("Text"));
            Assert.Equal(new[] { "Definition", "Audit.Name", "Audit.Region" }, Items(run, "Audit.Properties"));
            Assert.Equal(new[] { "Definition", "Audit.Name", "Audit.Region" }, Items(run, "Audit.Properties", "Xml_Default"));
            Assert.Null(run.Record(G(2)));
            // Opening update.xml with FileShare.None succeeds only if nothing still holds the file
            // open after the run.
            File.Open(Path.Combine(run.Folder, "UIDefinitions", "update.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            // An unknown instruction header is reported by name.
            Run invalid = Run("UpdateUIDefinitions", records, "UIDefinitions/bad.xml", "<!--Audit.Properties-->\n<!--Bogus-->\n");
            Assert.Contains("Cannot apply instruction Bogus because it is not valid", invalid.Output);
            // With no instruction files at all, the run exits 1.
            Assert.Equal(1, Run("UpdateUIDefinitions", records).ExitCode);
        }

        [Fact]
        public void SetClientModeSwitchesBetweenMultiAndSingleClient()
        {
            // The staff person type and the workflow keys are needed to seed and query those
            // records.
            string staff = PersonType.Staff.Guid.ToString();
            string workflow = R("Workflow_ManageClientAssignmentsStaff");
            // Keyed G(40) to G(42), each assignment grid holds a department-names cell and an
            // org-unit cell reached through the assignment's Person.
            string assignments = string.Concat(new[] { "Client", "Entity", "Audit" }.Select((x, i) => UIDefinition(G(40 + i), x + "Assignment.Staff.Properties", "Custom",
                "<PropertyGrid><Section Name=\"Main\" Title=\"Main\"><Cell Element=\"" + x + "Assignment.Person\\Person.DepartmentNames\" /><Cell Element=\"" + x + "Assignment.Person\\Person.OrgUnit\" /></Section></PropertyGrid>")));
            // The seeded state is single-client: Mode Single, ShowStaff True, workflow inactive,
            // staff document layout SingleClient, and the view pointing at G(23). Person G(3) is
            // Staff; G(4) has no type. Both belong to org unit G(2).
            string records = "<Restriction Guid=\"" + G(1) + "\" Active=\"true\" /><OrgUnit Guid=\"" + G(2) + "\" />" +
                "<Person Guid=\"" + G(3) + "\" Type=\"" + staff + "\" OrgUnit=\"" + G(2) + "\" /><Person Guid=\"" + G(4) + "\" OrgUnit=\"" + G(2) + "\" />" +
                Setting(G(10), "Client.Mode", "Single") + Setting(G(11), "Client.Guid", "") + Setting(G(12), "Client.ShowStaff", "True") +
                "<Workflow Guid=\"" + workflow + "\" Active=\"false\" />" +
                UIDefinition(G(20), "Client.Properties", "Custom", "<PropertyGrid><Section Name=\"Main\" Title=\"Main\"><Cell Element=\"Client.Name\" /></Section></PropertyGrid>") +
                UIDefinition(G(21), "Person.Staff.Properties", "Custom", "<PropertyGrid><Section Name=\"Main\" Title=\"Main\"><Cell Element=\"Person.Departments\" /><Cell Element=\"Person.OrgUnit\" /></Section></PropertyGrid>") +
                assignments + UIDefinition(G(22), "Admin.Staff.Document", "Custom", "<DataGridDocument><Mode Name=\"Person\" Layout=\"SingleClient\" /></DataGridDocument>") +
                UIDefinition(G(23), "Universe.Audit.Document", "Standard", "<Document />") + UIDefinition(G(24), "Client.Audit.Document", "Standard", "<Document />") +
                "<UIView Guid=\"" + G(25) + "\" Document=\"" + G(23) + "\" />";
            string clients = "<Client Guid=\"" + G(30) + "\" /><Client Guid=\"" + G(31) + "\" />";

            // Two clients exist, so switching to Multi can proceed.
            Run multi = Run("SetClientMode", records + clients, "Config.xml", "<root>\n<Mode>Multi</Mode>\n</root>");

            Assert.Equal(0, multi.ExitCode);
            Assert.Equal("Multi", multi.Setting("Client.Mode"));
            Assert.Equal("", multi.Setting("Client.Guid"));
            Assert.Equal("False", multi.Setting("Client.ShowStaff"));
            // Only the staff person loses its org unit; the untyped person keeps G(2).
            Assert.Null(multi.Value(G(3), "OrgUnit"));
            Assert.Equal(G(2), multi.Value(G(4), "OrgUnit"));
            // Multi adds Client.Active to the client grid and drops every org-unit cell from the
            // staff and assignment grids.
            Assert.Equal(new[] { "Main", "Client.Name", "Client.Active" }, Items(multi, "Client.Properties"));
            Assert.Equal(new[] { "Main", "Person.Departments" }, Items(multi, "Person.Staff.Properties"));
            Assert.Equal(new[] { "Main", "AuditAssignment.Person\\Person.DepartmentNames" }, Items(multi, "AuditAssignment.Staff.Properties"));
            Assert.Contains("MultiClient", multi.Value(G(22), "Xml"));
            Assert.Equal("True", multi.Value(workflow, "Active"));
            // The view is repointed from document G(23) to the client audit document G(24).
            Assert.Equal(G(24), multi.Value(G(25), "Document"));
            Assert.Equal("True", multi.Value(G(1), "Active"));

            // With no Guid given, switching back picks the first client, G(30). It restores
            // ShowStaff, the org-unit cells, the SingleClient layout, the inactive workflow and
            // the original document.
            Run single = multi.Again("SetClientMode", "Config.xml", "<root>\n<Mode>Single</Mode>\n</root>");
            Assert.Equal(G(30), single.Setting("Client.Guid"));
            Assert.Equal("True", single.Setting("Client.ShowStaff"));
            Assert.Equal(new[] { "Main", "Client.Name" }, Items(single, "Client.Properties"));
            Assert.Equal(new[] { "Main", "Person.Departments", "Person.OrgUnit" }, Items(single, "Person.Staff.Properties"));
            Assert.Equal(new[] { "Main", "EntityAssignment.Person\\Person.DepartmentNames", "EntityAssignment.Person\\Person.OrgUnit" }, Items(single, "EntityAssignment.Staff.Properties"));
            Assert.Contains("SingleClient", single.Value(G(22), "Xml"));
            Assert.Equal("False", single.Value(workflow, "Active"));
            Assert.Equal(G(23), single.Value(G(25), "Document"));

            // An explicit Guid in the config overrides the first-client choice.
            Run chosen = multi.Again("SetClientMode", "Config.xml", "<root><Mode>Single</Mode><Guid>" + G(31) + "</Guid></root>");
            Assert.Equal(G(31), chosen.Setting("Client.Guid"));

            // Without Client records, single mode has no client to pick and the run fails with
            // that reason.
            Run none = Run("SetClientMode", records, "Config.xml", "<root>\n<Mode>Single</Mode>\n</root>");
            Assert.Contains("failed: SetClientMode cannot be run because no clients exist", none.Output);

            // Cutting the records at the first UIDefinition drops every grid and document, so the
            // UI procedure fails and the message names it.
            Run noGrids = Run("SetClientMode", records.Substring(0, records.IndexOf("<UIDefinition")) + clients, "Config.xml", "<root>\n<Mode>Multi</Mode>\n</root>");
            Assert.Contains("failed: Procedure UpdateClientModeUIDefinitions failed", noGrids.Output);
            // The restriction G(1) is expected to read True even after the failed run.
            Assert.Equal("True", noGrids.Value(G(1), "Active"));
        }
    }
}
