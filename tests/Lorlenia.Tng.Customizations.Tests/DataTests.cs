/*
 * Covers the customizations that delete, rewrite or relink data records. Each test seeds records,
 * runs a customization with an optional Config.xml, then checks which records remain and which
 * attributes changed. Tests that seed ActiveRules finish with AssertRulesActive. It checks that
 * the seeded restriction and validation are still active afterwards, including after a failed run.
 * Audits are placed in Draft, Open or a third state so that tests can show which audits a
 * customization selects.
 */
using System.Linq;
using System.Xml.Linq;
using Lorlenia.Tng.Core;
using Xunit;
using static Lorlenia.Tng.Customizations.Tests.TestHost;

namespace Lorlenia.Tng.Customizations.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Draft and Open are read from AuditState, so seeded audits carry the same identifiers as
        /// those states; Closed is a fixed value equal to neither.
        /// </summary>
        private static readonly string Draft = AuditState.Draft.Guid.ToString();
        private static readonly string Open = AuditState.Open.Guid.ToString();
        /// <summary>
        /// Closed ends in cc, which G never produces because it pads decimal digits, so it cannot
        /// clash with a seeded record.
        /// </summary>
        private const string Closed = "bb000000-0000-4000-8000-0000000000cc";

        /// <summary>
        /// Same scheme as the other test classes with a bb prefix, so G(12) gives
        /// bb000000-0000-4000-8000-000000000012.
        /// </summary>
        private static string G(int n)
        {
            return string.Format("bb000000-0000-4000-8000-{0:D12}", n);
        }

        /// <summary>
        /// One active restriction and one active validation, with Guids ending in a1 and a2, which
        /// are outside G's decimal range.
        /// </summary>
        private const string ActiveRules = "<Restriction Guid=\"bb000000-0000-4000-8000-0000000000a1\" Active=\"true\" /><Validation Guid=\"bb000000-0000-4000-8000-0000000000a2\" Active=\"true\" />";

        /// <summary>
        /// Both ActiveRules records must read True after the run.
        /// </summary>
        private static void AssertRulesActive(Run run)
        {
            Assert.Equal("True", run.Value("bb000000-0000-4000-8000-0000000000a1", "Active"));
            Assert.Equal("True", run.Value("bb000000-0000-4000-8000-0000000000a2", "Active"));
        }

        [Fact]
        public void DeletePeopleDeletesTheNamedPeopleAndTheirLogins()
        {
            // Jane Smith has two logins and John Doe has one. This shows that deletion follows the
            // Person link to every login of the named person and to no one else's.
            string data = ActiveRules + Rec("Person", G(1), "Name=\"Jane Smith\"") + Rec("Login", G(2), "Person=\"" + G(1) + "\"") + Rec("Login", G(3), "Person=\"" + G(1) + "\"") +
                Rec("Person", G(4), "Name=\"John Doe\"") + Rec("Login", G(5), "Person=\"" + G(4) + "\"");

            // Nobody matches no record, yet the run must still succeed, so unmatched names are
            // skipped.
            Run run = Run("DeletePeople", data, "Config.xml", "<root>\n<Person Name=\"Jane Smith\"/>\n<Person Name=\"Nobody\"/>\n</root>");

            Assert.Equal(0, run.ExitCode);
            Assert.Null(run.Record(G(1)));
            Assert.Null(run.Record(G(2)));
            Assert.Null(run.Record(G(3)));
            Assert.NotNull(run.Record(G(4)));
            Assert.NotNull(run.Record(G(5)));
            AssertRulesActive(run);
        }

        [Fact]
        public void DeleteAuditsDeletesTheSelectedAuditsAndTheirFindings()
        {
            string data = ActiveRules + Rec("Audit", G(1), "Name=\"Q1\"") + Rec("Audit", G(2), "Name=\"Q2\"") + Rec("Audit", G(3), "Name=\"Q3\"") +
                Rec("Finding", G(4), "ParentAudit=\"" + G(1) + "\"") + Rec("Finding", G(5), "ParentAudit=\"" + G(3) + "\"");
            // Comparisons are joined by their Operator attribute: Q1 Or Q2 selects two of the
            // three audits, so Q3 and its finding G(5) must survive.
            string config = "<root>\n<Criteria><Comparison Mid=\"Audit.Name\">Q1</Comparison><Comparison Mid=\"Audit.Name\" Operator=\"Or\">Q2</Comparison></Criteria>\n</root>";

            Run run = Run("DeleteAudits", data, "Config.xml", config);

            Assert.Equal(0, run.ExitCode);
            Assert.Null(run.Record(G(1)));
            Assert.Null(run.Record(G(2)));
            Assert.Null(run.Record(G(4)));
            Assert.NotNull(run.Record(G(3)));
            Assert.NotNull(run.Record(G(5)));
            AssertRulesActive(run);

            // An unknown property in the criteria fails the run before anything is deleted, so Q1
            // is still present.
            Run unknown = Run("DeleteAudits", data, "Config.xml", "<root>\n<Criteria><Comparison Mid=\"Audit.Nope\">Q1</Comparison></Criteria>\n</root>");
            Assert.Equal(1, unknown.ExitCode);
            Assert.NotNull(unknown.Record(G(1)));
            AssertRulesActive(unknown);
        }

        [Fact]
        public void DeleteEntityProcessesDeletesOnlyInactiveUnlinkedProcesses()
        {
            // G(1) is inactive and unreferenced, G(2) is referenced by an attachment, G(3) is in
            // an audit's Scope, and G(4) is active; only G(1) may be deleted.
            string data = Rec("EntityProcess", G(1), "Active=\"false\"") + Rec("EntityProcess", G(2), "Active=\"false\"") + Rec("EntityProcess", G(3), "Active=\"false\"") +
                Rec("EntityProcess", G(4), "Active=\"true\"") + Rec("Attachment", G(5), "EntityProcess=\"" + G(2) + "\"") + Rec("Audit", G(6), "Scope=\"" + G(3) + "\"");

            Run run = Run("DeleteEntityProcesses", data);

            Assert.Equal(0, run.ExitCode);
            Assert.Null(run.Record(G(1)));
            Assert.NotNull(run.Record(G(2)));
            Assert.NotNull(run.Record(G(3)));
            Assert.NotNull(run.Record(G(4)));
        }

        [Fact]
        public void AmericanizeTextReplacesTheConfiguredSpellings()
        {
            string data = Rec("Audit", G(1), "Title=\"The colour of organised work\"") + Rec("Audit", G(2), "Title=\"Plain words\"");
            // Property lists the attributes to rewrite, and each Entry pairs a spelling with its
            // replacement. The expected Title shows organised rewritten to organized, so an entry
            // also applies inside a longer word.
            string config = "<root>\n<Property mid=\"Audit.Title\"/>\n<Entry gb=\"_colour\" us=\"_color\"/>\n<Entry gb=\"_organise\" us=\"_organize\"/>\n</root>";

            Run run = Run("AmericanizeText", data, "Config.xml", config);

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("The color of organized work", run.Value(G(1), "Title"));
            Assert.Equal("Plain words", run.Value(G(2), "Title"));
            // The unchanged record's Guid must not appear in the output, so records with nothing
            // to replace are not reported.
            Assert.DoesNotContain(G(2), run.Output);
        }

        [Fact]
        public void SetDefaultMatrixConfigurationSwitchesMatrixesAndClearsAssessments()
        {
            // The data spans every record kind the switch touches. It includes a client, audits in
            // Draft, Open and Closed, and templates and entity records whose assessments,
            // completions and approvals are separate records. It also has objectives, risks and a
            // control under the Draft audit G(3) and the Closed audit G(5).
            string data = Rec("MatrixConfiguration", G(1), "Name=\"5x5\" Default=\"false\"") + Rec("Client", G(2), "") +
                Rec("Audit", G(3), "AuditState=\"" + Draft + "\"") + Rec("Audit", G(4), "AuditState=\"" + Open + "\"") + Rec("Audit", G(5), "AuditState=\"" + Closed + "\"") +
                Rec("RiskTemplateAssessment", G(10), "") + Rec("Completion", G(11), "") + Rec("Approval", G(12), "") +
                Rec("RiskTemplate", G(13), "CurrentAssessment=\"" + G(10) + "\" Completion=\"" + G(11) + "\" Approval=\"" + G(12) + "\"") +
                Rec("ControlTemplate", G(14), "Completion=\"" + G(15) + "\"") + Rec("Completion", G(15), "") +
                Rec("EntityRisk", G(16), "CurrentAssessment=\"" + G(17) + "\" CurrentExternalAssessment=\"" + G(18) + "\"") + Rec("EntityRiskAssessment", G(17), "") + Rec("EntityRiskAssessment", G(18), "") +
                Rec("EntityControl", G(19), "CurrentAssessment=\"" + G(20) + "\" Approval=\"" + G(21) + "\"") + Rec("EntityControlAssessment", G(20), "") + Rec("Approval", G(21), "") +
                Rec("Objective", G(30), "Audit=\"" + G(3) + "\"") + Rec("Objective", G(31), "Audit=\"" + G(5) + "\"") +
                Rec("Risk", G(32), "Objective=\"" + G(30) + "\" CurrentAssessment=\"" + G(34) + "\"") + Rec("Risk", G(33), "Objective=\"" + G(31) + "\" CurrentAssessment=\"" + G(35) + "\"") +
                Rec("RiskAssessment", G(34), "") + Rec("RiskAssessment", G(35), "") +
                Rec("Control", G(36), "ParentObjective=\"" + G(30) + "\" CurrentAssessment=\"" + G(37) + "\"") + Rec("ControlAssessment", G(37), "");

            Run run = Run("SetDefaultMatrixConfiguration", data, "Config.xml", "<root>\n<Name>5x5</Name>\n</root>");

            // With no Criteria, only Draft and Open audits get the configuration. The risk under
            // the Closed audit keeps G(35). The risk template's completion and approval are
            // deleted, while the control template's completion G(15) is kept.
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("True", run.Value(G(1), "Default"));
            Assert.Equal(G(1), run.Value(G(2), "Configuration"));
            Assert.Equal(G(1), run.Value(G(3), "Configuration"));
            Assert.Equal(G(1), run.Value(G(4), "Configuration"));
            Assert.Null(run.Value(G(5), "Configuration"));
            Assert.Null(run.Value(G(13), "CurrentAssessment"));
            Assert.Null(run.Record(G(11)));
            Assert.Null(run.Record(G(12)));
            Assert.NotNull(run.Record(G(15)));
            Assert.Null(run.Value(G(16), "CurrentAssessment"));
            Assert.Null(run.Value(G(16), "CurrentExternalAssessment"));
            Assert.Null(run.Record(G(21)));
            Assert.Null(run.Value(G(32), "CurrentAssessment"));
            Assert.Null(run.Value(G(36), "CurrentAssessment"));
            Assert.Equal(G(35), run.Value(G(33), "CurrentAssessment"));

            // Criteria on Audit.AuditState reverse the selection. Only the Closed audit gets the
            // configuration, and only the risk under its objective loses its assessment.
            Run closed = Run("SetDefaultMatrixConfiguration", data, "Config.xml",
                "<root>\n<Name>5x5</Name><Criteria><LinkedUid Mid=\"Audit.AuditState\" Guid=\"" + Closed + "\" /></Criteria>\n</root>");
            Assert.Equal(G(1), closed.Value(G(5), "Configuration"));
            Assert.Null(closed.Value(G(3), "Configuration"));
            Assert.Null(closed.Value(G(33), "CurrentAssessment"));
            Assert.Equal(G(34), closed.Value(G(32), "CurrentAssessment"));

            // Invalid criteria fail the run, and the seeded rules must still be active.
            Run unknown = Run("SetDefaultMatrixConfiguration", ActiveRules + data, "Config.xml", "<root>\n<Name>5x5</Name>\n<Criteria><Comparison Mid=\"Audit.Nope\">Q1</Comparison></Criteria>\n</root>");
            Assert.Equal(1, unknown.ExitCode);
            AssertRulesActive(unknown);
        }

        [Fact]
        public void SetDefaultMatrixConfigurationNeedsOneConfigurationOfThatName()
        {
            // Two configurations share one name, so the second run below cannot pick one.
            string data = Rec("MatrixConfiguration", G(1), "Name=\"5x5\"") + Rec("MatrixConfiguration", G(2), "Name=\"5x5\"");

            // An empty root gives no Name at all; both failures are reported through the output
            // text.
            Run noName = Run("SetDefaultMatrixConfiguration", data, "Config.xml", "<root />");
            Run twice = Run("SetDefaultMatrixConfiguration", data, "Config.xml", "<root>\n<Name>5x5</Name>\n</root>");

            Assert.Contains("failed: SetDefaultMatrixConfiguration could not do work because no name has been provided", noName.Output);
            Assert.Contains("failed: SetDefaultMatrixConfiguration could not uniquely identify matrix configuration 5x5", twice.Output);
        }

        [Fact]
        public void RefreshAuditMilestonesAddsTheMissingMilestonesOfOpenAudits()
        {
            // The milestones vary by Active, AuditTypes and Order. Any applies to every type.
            // Start applies only to type G(1) and maps to Audit.StartMilestone. Off is inactive,
            // and Other belongs to type G(2).
            string data = Rec("AuditType", G(1), "") + Rec("AuditType", G(2), "") + Rec("Person", G(3), "") +
                Rec("Milestone", G(4), "Name=\"Any\" Active=\"true\" Order=\"2\"") +
                Rec("Milestone", G(5), "Name=\"Start\" Active=\"true\" Order=\"1\" AuditTypes=\"" + G(1) + "\" Mapping=\"Audit.StartMilestone\"") +
                Rec("Milestone", G(6), "Name=\"Off\" Active=\"false\"") + Rec("Milestone", G(7), "Name=\"Other\" Active=\"true\" AuditTypes=\"" + G(2) + "\"") +
                Rec("Audit", G(10), "AuditState=\"" + Draft + "\" Type=\"" + G(1) + "\"") + Rec("Audit", G(11), "AuditState=\"" + Open + "\"") +
                Rec("Audit", G(12), "AuditState=\"" + Closed + "\"") + Rec("Audit", G(13), "AuditState=\"" + Draft + "\" OfflineCheckOut=\"" + G(3) + "\"");

            // Draft and Open audits get milestones; the Closed audit G(12) and the checked-out
            // Draft audit G(13) get none.
            Run run = Run("RefreshAuditMilestones", data);

            Assert.Equal(0, run.ExitCode);
            ILookup<string, XElement> byAudit = run.Data.Elements("AuditMilestone").ToLookup(m => (string)m.Attribute("Audit"));
            // Milestones are added by Order, so Start (1) comes before Any (2) for G(10), while
            // G(11), which has no type, gets only Any.
            Assert.Equal(new[] { G(5), G(4) }, byAudit[G(10)].Select(m => (string)m.Attribute("Milestone")));
            Assert.Equal(new[] { G(4) }, byAudit[G(11)].Select(m => (string)m.Attribute("Milestone")));
            Assert.Empty(byAudit[G(12)]);
            Assert.Empty(byAudit[G(13)]);
            // Start's Mapping makes the audit's StartMilestone point at the new AuditMilestone,
            // and new milestones have empty PlannedDate and Comments.
            XElement start = byAudit[G(10)].First();
            Assert.Equal((string)start.Attribute("Guid"), run.Value(G(10), "StartMilestone"));
            Assert.Equal("", (string)start.Attribute("PlannedDate"));
            Assert.Equal("", (string)start.Attribute("Comments"));

            // Repeating the run on the result must add nothing, leaving three AuditMilestone
            // records: two for G(10) and one for G(11).
            Run again = run.Again("RefreshAuditMilestones");
            Assert.Equal(3, again.Data.Elements("AuditMilestone").Count());
        }

        [Fact]
        public void RefreshLastCurrentAuditsPointsEntitiesAndProcessesAtTheirLatestAudit()
        {
            // Entity G(1) has processes G(2) and G(3). The audits start in 2024, 2025 and 2023,
            // and the 2023 audit scopes both processes, so it is the latest for neither.
            string data = Rec("Entity", G(1), "") + Rec("EntityProcess", G(2), "Entity=\"" + G(1) + "\"") + Rec("EntityProcess", G(3), "Entity=\"" + G(1) + "\"") +
                Rec("Entity", G(4), "") + Rec("EntityProcess", G(5), "Entity=\"" + G(4) + "\"") +
                Rec("Audit", G(6), "StartDate=\"2024-01-01T00:00:00\" Scope=\"" + G(2) + "\"") + Rec("Audit", G(7), "StartDate=\"2025-01-01T00:00:00\" Scope=\"" + G(3) + "\"") +
                Rec("Audit", G(8), "StartDate=\"2023-01-01T00:00:00\" Scope=\"" + G(2) + " " + G(3) + "\"");

            Run run = Run("RefreshLastCurrentAudits", data);

            Assert.Equal(0, run.ExitCode);
            // Each process takes the latest-starting audit that scopes it: G(2) gets G(6) and G(3)
            // gets G(7). The entity takes the latest across its processes. Entity G(4), whose
            // process no audit scopes, stays unset.
            Assert.Equal(G(7), run.Value(G(1), "LastCurrentAudit"));
            Assert.Equal(G(6), run.Value(G(2), "LastCurrentAudit"));
            Assert.Equal(G(7), run.Value(G(3), "LastCurrentAudit"));
            Assert.Null(run.Value(G(4), "LastCurrentAudit"));
            Assert.Null(run.Value(G(5), "LastCurrentAudit"));
        }

        [Fact]
        public void MapMilestonesMapsALinkToAMilestone()
        {
            string updateLog = R("Behavior_UpdateLog");
            // The Audit.Properties definition holds escaped PropertyGrid markup so that, after the
            // run, the test can parse it and see where the new cells were placed.
            string data = ActiveRules + Rec("BehaviorType", updateLog, "") +
                Rec("Milestone", G(2), "Name=\"Start\"") + Rec("Milestone", G(3), "Name=\"End\"") +
                Rec("Audit", G(4), "") + Rec("Audit", G(5), "") + Rec("AuditMilestone", G(6), "Audit=\"" + G(4) + "\" Milestone=\"" + G(2) + "\"") +
                Rec("AuditMilestone", G(7), "Audit=\"" + G(5) + "\" Milestone=\"" + G(3) + "\"") +
                Rec("UIDefinition", G(8), "Name=\"Audit.Properties\" Type=\"Standard\" Xml=\"&lt;PropertyGrid&gt;&lt;Section Name='Definition'&gt;&lt;Cell Element='Audit.Name' /&gt;&lt;Cell Element='Audit.Title' /&gt;&lt;/Section&gt;&lt;/PropertyGrid&gt;\"") +
                Rec("UIDefinition", G(9), "Name=\"DataGridCellDefaults.Audit\" Type=\"Standard\" Xml=\"&lt;DataGridCellDefaults /&gt;\"");
            // Each child of Milestones is named after the link to create. Its parameters give the
            // milestone name and place the new cells after Audit.Name.
            string config = "<Milestones>\n<Audit.StartMilestone>\n<Parameter Name=\"Milestone\">Start</Parameter>\n<Parameter Name=\"Location\">After</Parameter>\n" +
                "<Parameter Name=\"RelativeTo\">Audit.Name</Parameter>\n</Audit.StartMilestone>\n</Milestones>";

            Run run = Run("MapMilestones", data, "Config.xml", config);

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Audit.StartMilestone", run.Value(G(2), "Mapping"));
            XElement behavior = run.Data.Elements("Behavior").Single();
            Assert.Equal(updateLog, (string)behavior.Attribute("Type"));
            Assert.Equal("AuditMilestone", (string)behavior.Attribute("EntityType"));
            // The UpdateLog behavior gets a path built from the link name and a list of the two
            // date elements, in that order.
            Assert.Equal(new[] { "path=AuditMilestone.StartMilestoneAudit", "elements=AuditMilestone.PlannedDate, AuditMilestone.ActualDate" },
                run.Data.Elements("BehaviorParameter").Select(p => p.Attribute("Name").Value + "=" + p.Attribute("Value").Value));
            // The two milestone dates, reached through the link, land between Audit.Name and
            // Audit.Title, which matches Location After and RelativeTo Audit.Name.
            Assert.Equal(new[] { "Audit.Name", "Audit.StartMilestone\\AuditMilestone.ActualDate", "Audit.StartMilestone\\AuditMilestone.PlannedDate", "Audit.Title" },
                XElement.Parse(run.Value(G(8), "Xml")).Descendants("Cell").Select(c => (string)c.Attribute("Element")));
            Assert.Contains("LinkedPath Element=\"Audit.StartMilestone\"", run.Value(G(9), "Xml"));
            // Only the audit whose AuditMilestone uses Start gets its StartMilestone link; G(5),
            // whose milestone is End, stays unset.
            Assert.Equal(G(6), run.Value(G(4), "StartMilestone"));
            Assert.Null(run.Value(G(5), "StartMilestone"));
            AssertRulesActive(run);

            // Naming a milestone that does not exist must be reported in the output, and the rules
            // must still be active.
            Run unknown = Run("MapMilestones", data, "Config.xml", config.Replace(">Start<", ">Middle<"));
            Assert.Contains("MapMilestone procedure could not execute query to fetch milestone Middle", unknown.Output);
            AssertRulesActive(unknown);
        }
    }
}
