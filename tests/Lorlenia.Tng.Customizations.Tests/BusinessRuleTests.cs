/*
 * Exercises the rule-related customizations end to end. Each test builds an XML fragment of
 * records and, where needed, a Config.xml body, then calls Run with the customization's name. It
 * then checks the result's exit code, attribute values, parameters or output text. Records are
 * identified through G, so a test can refer back to the same record by its number. Most tests
 * follow the successful run with a second run whose invalid or duplicated configuration must fail
 * with exit code 1. Boolean attributes are seeded in lowercase and expected back as "True" or
 * "False".
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Lorlenia.Tng.Customizations.Tests.TestHost;

namespace Lorlenia.Tng.Customizations.Tests
{
    public class BusinessRuleTests
    {
        /// <summary>
        /// Builds a GUID-shaped string whose last group is n padded to twelve decimal digits, so
        /// G(3) gives aa000000-0000-4000-8000-000000000003.
        /// </summary>
        private static string G(int n)
        {
            return string.Format("aa000000-0000-4000-8000-{0:D12}", n);
        }

        /// <summary>
        /// Writes one parameter element for a rule kind. The rule argument names both the element
        /// (BehaviorParameter for "Behavior") and the attribute that points back to the owning
        /// rule. The parameter's own Guid is G(guid), which lets a test read its Value later
        /// through run.Value(G(n), "Value").
        /// </summary>
        private static string Parameter(string rule, string ruleGuid, int guid, string name, string value)
        {
            return string.Format("<{0}Parameter Guid=\"{1}\" Name=\"{2}\" Type=\"string\" Value=\"{3}\" {0}=\"{4}\" />", rule, G(guid), name, value, ruleGuid);
        }

        [Fact]
        public void EnableRulesSetsEachRulesActiveFlag()
        {
            // Three rules, of which only G(1) and G(2) are named in the config; G(3) is left out
            // to show that a rule not named keeps its current Active value.
            string data = "<Behavior Guid=\"" + G(1) + "\" Active=\"true\" /><Validation Guid=\"" + G(2) + "\" Active=\"false\" /><Behavior Guid=\"" + G(3) + "\" Active=\"true\" />";
            // Each Rule gives its kind through type and the Active value to write, here the
            // opposite of the stored one so that the change is visible.
            string config = "<root>\n<Rule type=\"Behavior\" guid=\"" + G(1) + "\" active=\"false\"/>\n<Rule type=\"Validation\" guid=\"" + G(2) + "\" active=\"true\"/>\n</root>";

            Run run = Run("EnableRules", data, "Config.xml", config);

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("False", run.Value(G(1), "Active"));
            Assert.Equal("True", run.Value(G(2), "Active"));
            Assert.Equal("True", run.Value(G(3), "Active"));

            // A guid that cannot be parsed must stop the run with exit code 1 and report the
            // FormatException under the EnableRule failure message.
            Run bad = Run("EnableRules", data, "Config.xml", "<root><Rule type=\"Behavior\" guid=\"not-a-guid\" active=\"true\"/></root>");
            Assert.Equal(1, bad.ExitCode);
            Assert.Contains("failed: Procedure EnableRule failed", bad.Output);
            Assert.Contains("FormatException", bad.Output);
        }

        [Fact]
        public void EnableCostingAddsTheCostingBehaviorsAndValidations()
        {
            // Only the two type records are seeded; the run must create the behaviors and
            // validations that use them and leave a single BehaviorType with the allowance Guid.
            string allowance = R("Behavior_SetRiskAssessmentAllowance");
            string data = "<ValidationType Guid=\"" + R("Validation_CheckNumberIsPercentage") + "\" Class=\"CheckNumberIsPercentage\" />" +
                "<BehaviorType Guid=\"" + allowance + "\" Class=\"SetRiskAssessmentAllowance\" />";

            Run run = Run("EnableCosting", data);

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("SetRiskAssessmentLikelihood", run.Value(R("Behavior_SetRiskAssessmentLikelihood"), "Class"));
            Assert.Single(run.Data.Elements("BehaviorType"), t => (string)t.Attribute("Guid") == allowance);
            // These counts cover every Behavior (12) and, below, every Validation (6) the
            // customization adds, so adding or removing one there means updating these numbers.
            Assert.Equal(12, run.Data.Elements("Behavior").Count());

            string residual = R("Behavior_SetRiskAssessmentAllowance_EntityRiskResidual");
            Assert.Equal("TriggerSet", run.Value(residual, "Trigger"));
            Assert.Equal("True", run.Value(residual, "Global"));
            Assert.Equal(allowance, run.Value(residual, "Type"));
            Assert.Equal("EntityRiskAssessment", run.Value(residual, "EntityType"));
            // Multi-valued parameters are stored as one string separated by comma and space, which
            // is why triggers is compared as a whole.
            Assert.Equal("EntityRiskAssessment.ResidualLikelihoodPercent, EntityRiskAssessment.ResidualCost", run.Parameter("Behavior", residual, "triggers"));
            Assert.Equal("EntityRiskAssessment.ResidualAllowance", run.Parameter("Behavior", residual, "allowance"));
            Assert.Equal("RiskAssessment.InherentLikelihood", run.Parameter("Behavior", R("Behavior_SetRiskAssessmentLikelihood_RiskInherent"), "likelihood"));

            string validation = R("Validation_CheckNumberIsPercentage_RiskTemplateAssessmentResidualLikelihood");
            Assert.Equal(6, run.Data.Elements("Validation").Count());
            Assert.Equal("PropertySet", run.Value(validation, "Trigger"));
            Assert.Equal("RiskTemplateAssessment.ResidualLikelihoodPercent", run.Value(validation, "PropertyType"));
        }

        [Fact]
        public void SetLinksDefaultsAddsALinkInitializeBehaviorPerLink()
        {
            string type = R("Behavior_SetLinkToDefault");
            string data = "<BehaviorType Guid=\"" + type + "\" Class=\"SetLinkToDefault\" />";

            // A single Link entry must yield exactly one LinkInitialize behavior, whose LinkType
            // is the link name and whose property parameter is the DefaultField.
            Run run = Run("SetLinksDefaults", data, "Config.xml", "<root><Link Name=\"Audit.Client\" DefaultField=\"Audit.Name\"/></root>");

            XElement behavior = run.Data.Elements("Behavior").Single();
            Assert.Equal("LinkInitialize", (string)behavior.Attribute("Trigger"));
            Assert.Equal("True", (string)behavior.Attribute("Global"));
            Assert.Equal(type, (string)behavior.Attribute("Type"));
            Assert.Equal("Audit.Client", (string)behavior.Attribute("LinkType"));
            Assert.Equal("Audit.Name", run.Parameter("Behavior", (string)behavior.Attribute("Guid"), "property"));

            // Naming the same link twice is an error: the run exits with 1 and no Behavior
            // remains, so the first entry's behavior is not kept either.
            Run twice = Run("SetLinksDefaults", data, "Config.xml", "<root><Link Name=\"Audit.Client\" DefaultField=\"Audit.Name\"/><Link Name=\"Audit.Client\" DefaultField=\"Audit.Code\"/></root>");
            Assert.Equal(1, twice.ExitCode);
            Assert.Empty(twice.Data.Elements("Behavior"));
        }

        [Fact]
        public void SetUpdateMilestoneLinkPointsBothBehaviorsAtTheLinkAndRestoresRestrictions()
        {
            string workPlan = R("Behavior_UpdateMilestone_WorkPlan");
            string step = R("Behavior_UpdateMilestone_Step");
            // Each UpdateMilestone behavior carries a link parameter with an old value. The two
            // restrictions start in different Active states so the test can check that each keeps
            // its own state.
            string data = "<Behavior Guid=\"" + workPlan + "\" Active=\"true\" />" + Parameter("Behavior", workPlan, 1, "link", "WorkPlan.Old") +
                "<Behavior Guid=\"" + step + "\" Active=\"true\" />" + Parameter("Behavior", step, 2, "link", "Step.Old") +
                "<Restriction Guid=\"" + G(3) + "\" Active=\"true\" /><Restriction Guid=\"" + G(4) + "\" Active=\"false\" />";

            // The expected values pair each behavior's entity with the SignOff text, turning
            // WorkPlan.Old into WorkPlan.Milestone and Step.Old into Step.Milestone.
            Run run = Run("SetUpdateMilestoneLink", data, "Config.xml", "<root>\n  <SignOff>Milestone</SignOff>\n</root>");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("WorkPlan.Milestone", run.Value(G(1), "Value"));
            Assert.Equal("Step.Milestone", run.Value(G(2), "Value"));
            Assert.Equal("True", run.Value(G(3), "Active"));
            Assert.Equal("False", run.Value(G(4), "Active"));

            // Two SignOff elements are rejected with exit code 1. The link keeps WorkPlan.Old, and
            // the restriction that started active is active again.
            Run twice = Run("SetUpdateMilestoneLink", data, "Config.xml", "<root><SignOff>Milestone</SignOff><SignOff>Other</SignOff></root>");
            Assert.Equal(1, twice.ExitCode);
            Assert.Equal("WorkPlan.Old", twice.Value(G(1), "Value"));
            Assert.Equal("True", twice.Value(G(3), "Active"));
        }

        /// <summary>
        /// Both customizations read the same Item layout and differ only in the setting prefix they
        /// write, so one theory covers both.
        /// </summary>
        [Theory]
        [InlineData("EnablePostAuditWorks", "PostAudit")]
        [InlineData("EnableDefinitionSignOffs", "DefinitionSignOff")]
        public void EnablesTheConfiguredEntitiesSettings(string customization, string prefix)
        {
            // Setting names are the prefix plus the entity. The Risk item has no setting
            // attribute, and its stored value Unset must survive, so an Item without a value
            // changes nothing.
            string data = Setting(G(1), prefix + ".Audit", "False") + Setting(G(2), prefix + ".Finding", "True") + Setting(G(3), prefix + ".Risk", "Unset");
            string config = "<root>\n<Item entity=\"Audit\" setting=\"True\"/>\n<Item entity=\"Finding\" setting=\"False\"/>\n<Item entity=\"Risk\"/>\n</root>";

            Run run = Run(customization, data, "Config.xml", config);

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("True", run.Setting(prefix + ".Audit"));
            Assert.Equal("False", run.Setting(prefix + ".Finding"));
            Assert.Equal("Unset", run.Setting(prefix + ".Risk"));
        }

        [Fact]
        public void EnableWorkflowsActivatesAndRenamesAWorkflow()
        {
            // The workflow points at its Alias record by Guid; the alias carries French texts so
            // the test can see what renaming does to translations.
            string data = "<Workflow Guid=\"" + G(1) + "\" Name=\"Audit approval\" Active=\"false\" Alias=\"" + G(2) + "\" />" +
                "<Alias Guid=\"" + G(2) + "\" Text=\"Approval\" Text_Default=\"Approval\" Text_fr=\"Approbation\" Text_Default_fr=\"Approbation\" />";

            // Giving an alias replaces Text and Text_Default and blanks TextPlural and the French
            // texts, as the empty-string assertions below require.
            Run run = Run("EnableWorkflows", data, "Config.xml", "<root><Workflow name=\"Audit approval\" active=\"true\" alias=\"Approve audit\"/></root>");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("True", run.Value(G(1), "Active"));
            Assert.Equal("Approve audit", run.Value(G(2), "Text"));
            Assert.Equal("Approve audit", run.Value(G(2), "Text_Default"));
            Assert.Equal("", run.Value(G(2), "TextPlural"));
            Assert.Equal("", run.Value(G(2), "Text_fr"));
            Assert.Equal("", run.Value(G(2), "Text_Default_fr"));

            // Without an alias attribute only Active changes, and the French text is kept.
            Run keep = Run("EnableWorkflows", data, "Config.xml", "<root><Workflow name=\"Audit approval\" active=\"true\"/></root>");
            Assert.Equal("True", keep.Value(G(1), "Active"));
            Assert.Equal("Approbation", keep.Value(G(2), "Text_fr"));

            // A workflow name with no match fails the run with exit code 1, and the message names
            // the missing workflow.
            Run unknown = Run("EnableWorkflows", data, "Config.xml", "<root><Workflow name=\"Nothing\" active=\"true\"/></root>");
            Assert.Equal(1, unknown.ExitCode);
            Assert.Contains("EnableWorkflow could not execute query to fetch uid for Nothing", unknown.Output);
        }

        [Fact]
        public void UnlockAdminGrantsBothAdministratorPermissions()
        {
            // The full data holds settings for both administrator permissions; second holds the
            // Admin.Permissions one so it can be left out below.
            string role = R("Role_ApplicationSystemAdministrator");
            string grant = R("PermissionValue_Set1_Grant");
            string data = "<Role Guid=\"" + role + "\" Name=\"Administrator\" /><PermissionValue Guid=\"" + grant + "\" Name=\"Grant\" />" +
                "<Permission Guid=\"" + G(1) + "\" Name=\"Admin.LaunchManagePermissions\" /><Permission Guid=\"" + G(2) + "\" Name=\"Admin.Permissions\" />" +
                "<PermissionSetting Guid=\"" + G(3) + "\" Role=\"" + role + "\" Permission=\"" + G(1) + "\" />";
            string second = "<PermissionSetting Guid=\"" + G(4) + "\" Role=\"" + role + "\" Permission=\"" + G(2) + "\" />";

            Run run = Run("UnlockAdmin", data + second);

            Assert.Equal(0, run.ExitCode);
            // Both settings must end up pointing at the Grant permission value.
            Assert.Equal(grant, run.Value(G(3), "Value"));
            Assert.Equal(grant, run.Value(G(4), "Value"));

            // Without the Admin.Permissions setting the run fails, and the message names the role
            // Guid and the permission it could not find.
            Run missing = Run("UnlockAdmin", data);
            Assert.Equal(1, missing.ExitCode);
            Assert.Contains("failed to execute query to fetch PermissionSetting for " + role + " and Admin.Permissions", missing.Output);
        }
    }
}
