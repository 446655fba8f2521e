/*
 * Tests the customizations that send notifications, change system settings, or add logging and
 * e-mail records. Each test seeds records and system settings and runs the customization. It then
 * reads back the printed notification lines, the settings and the records. Several tests rerun
 * with a changed setting or config to check the disabled, repeated or failing case. Where Again is
 * used, the earlier run's records are expected to still be present.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lorlenia.Tng.Core;
using Xunit;
using static Lorlenia.Tng.Customizations.Tests.TestHost;

namespace Lorlenia.Tng.Customizations.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// Staff is read from PersonType so staff persons carry that type's identifier; Contact is
        /// a fixed value that G never produces.
        /// </summary>
        private static readonly string Staff = PersonType.Staff.Guid.ToString();
        private const string Contact = "cc000000-0000-4000-8000-0000000000cc";

        private static string G(int n)
        {
            return string.Format("cc000000-0000-4000-8000-{0:D12}", n);
        }

        [Fact]
        public void UpdateRetainNotifiesClientsAuditsAndStaff()
        {
            // Client G(1) and person G(4) have a RetainID and the others have none, which shows up
            // as a RetainID field only on their lines.
            string records = Rec("Client", G(1), "RetainID=\"5\"") + Rec("Client", G(2), "") + Rec("Audit", G(3), "") +
                Rec("Person", G(4), "Type=\"" + Staff + "\" RetainID=\"7\"") + Rec("Person", G(5), "Type=\"" + Contact + "\"") +
                Setting(G(11), "Retain.Client.Source", "Name, RetainID, Code") + Setting(G(12), "Retain.Audit.Source", "Name, Code");
            // The Person source setting is kept separate so the failing case below can leave it
            // out.
            string person = Setting(G(13), "Retain.Person.Source", "Name, RetainID");

            Run run = Run("UpdateRetain", records + person + Setting(G(10), "Retain.Enabled", "True"));

            Assert.Equal(0, run.ExitCode);
            // The expected Elements are the source settings without RetainID, so Name, RetainID,
            // Code becomes Name, Code. A single remaining name is printed unquoted. Only the staff
            // person G(4) is notified, not the contact G(5).
            Assert.Equal(new[]
            {
                "notified UpdateRetain Client " + G(1) + " RetainID=5 Elements=\"Name, Code\"",
                "notified UpdateRetain Client " + G(2) + " Elements=\"Name, Code\"",
                "notified UpdateRetain Audit " + G(3) + " Elements=\"Name, Code\"",
                "notified UpdateRetain Person " + G(4) + " RetainID=7 Elements=Name",
            }, run.Output.Trim().Split('\n').Select(line => line.Trim()));

            // With Retain.Enabled False nothing at all is printed.
            Assert.Equal("", Run("UpdateRetain", records + person + Setting(G(10), "Retain.Enabled", "False")).Output);
            // Without the Person source setting the run fails with exit code 1, and the message
            // names the missing setting.
            Run missing = Run("UpdateRetain", records + Setting(G(10), "Retain.Enabled", "True"));
            Assert.Equal(1, missing.ExitCode);
            Assert.Equal("failed: System setting Retain.Person.Source does not exist", missing.Output.Trim());
        }

        [Fact]
        public void UpdateRetainBookingsNotifiesActiveStaffAssignments()
        {
            // Only G(3) is both active and assigned to a staff person; G(4) is inactive and G(5)
            // belongs to a contact.
            string records = Rec("Person", G(1), "Type=\"" + Staff + "\"") + Rec("Person", G(2), "Type=\"" + Contact + "\"") +
                Rec("AuditAssignment", G(3), "Active=\"true\" Person=\"" + G(1) + "\"") + Rec("AuditAssignment", G(4), "Active=\"false\" Person=\"" + G(1) + "\"") +
                Rec("AuditAssignment", G(5), "Active=\"true\" Person=\"" + G(2) + "\"") + Setting(G(10), "Retain.Enabled", "True");

            Run run = Run("UpdateRetainBookings", records + Setting(G(11), "Retain.CreateBookings", "True"));
            Run off = Run("UpdateRetainBookings", records + Setting(G(11), "Retain.CreateBookings", "False"));

            Assert.Equal("notified UpdateRetain AuditAssignment " + G(3), run.Output.Trim());
            Assert.Equal("", off.Output);

            // The flag is parsed as a Boolean, so Yes fails with the standard parse message.
            Run unreadable = Run("UpdateRetainBookings", records + Setting(G(11), "Retain.CreateBookings", "Yes"));
            Assert.Equal(1, unreadable.ExitCode);
            Assert.Equal("failed: String 'Yes' was not recognized as a valid Boolean.", unreadable.Output.Trim());
        }

        [Fact]
        public void SetDefaultFontSetsTheFontAndRestylesRichText()
        {
            // Notes hold plain text, existing RTF with a font table, and an empty string, so the
            // test covers converting, rewriting and skipping. The Finding shows that other
            // entities' text is restyled too.
            string records = Setting(G(10), "Appearance.DefaultFont", "Tahoma") + Setting(G(11), "Appearance.DefaultFontSize", "8") +
                "<Restriction Guid=\"" + G(12) + "\" Active=\"true\" />" +
                Rec("Audit", G(1), "Notes=\"Hello\"") + Rec("Audit", G(2), "Notes=\"{\\rtf1\\ansi{\\fonttbl{\\f0\\fswiss Times New Roman;}}\\f0\\fs24 Hi}\"") +
                Rec("Audit", G(3), "Notes=\"\"") + Rec("Finding", G(4), "Description=\"Found\"");
            // string.Format fills {0} with the font size and {1} with the UpdateRichText flag.
            string config = "<root>\n<DefaultFont>Arial</DefaultFont>\n<DefaultFontSize>{0}</DefaultFontSize>\n<UpdateRichText>{1}</UpdateRichText>\n</root>";

            Run run = Run("SetDefaultFont", records, "Config.xml", string.Format(config, 11, "true"));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Arial", run.Setting("Appearance.DefaultFont"));
            Assert.Equal("11", run.Setting("Appearance.DefaultFontSize"));
            // Plain text is wrapped in a new RTF document. The size is written as \fs22 for 11
            // points, since RTF counts half-points. Existing RTF keeps its \fswiss family while
            // the font name and the \fs24 size are replaced.
            Assert.Equal("{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\f0\\fs22 Hello}", run.Value(G(1), "Notes"));
            Assert.Equal("{\\rtf1\\ansi{\\fonttbl{\\f0\\fswiss Arial;}}\\f0\\fs22 Hi}", run.Value(G(2), "Notes"));
            // An empty value stays empty rather than becoming an empty RTF document.
            Assert.Equal("", run.Value(G(3), "Notes"));
            Assert.Equal("{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\f0\\fs22 Found}", run.Value(G(4), "Description"));
            Assert.Equal("True", run.Value(G(12), "Active"));

            // Removing the newlines puts the config elements side by side, and the result must not
            // change.
            Run adjacent = Run("SetDefaultFont", records, "Config.xml", string.Format(config, 11, "true").Replace("\n", ""));
            Assert.Equal("11", adjacent.Setting("Appearance.DefaultFontSize"));
            Assert.Equal(run.Value(G(1), "Notes"), adjacent.Value(G(1), "Notes"));

            // With UpdateRichText false only the settings change, and notes stay plain text.
            Run settingsOnly = Run("SetDefaultFont", records, "Config.xml", string.Format(config, 11, "false"));
            Assert.Equal("11", settingsOnly.Setting("Appearance.DefaultFontSize"));
            Assert.Equal("Hello", settingsOnly.Value(G(1), "Notes"));

            // A size of 40000 fails the run, and the stored size keeps its old value of 8.
            Run tooLarge = Run("SetDefaultFont", records, "Config.xml", string.Format(config, 40000, "true"));
            Assert.Equal(1, tooLarge.ExitCode);
            Assert.Equal("8", tooLarge.Setting("Appearance.DefaultFontSize"));
        }

        [Fact]
        public void EnableLoggingSwitchesAuditLogsOnAndOff()
        {
            string logType = R("Behavior_SetLogEntity");
            // Range(100, 105) yields the 105 numbers 100 through 204; only G(100) already has a
            // log below.
            string audits = string.Concat(Enumerable.Range(100, 105).Select(n => Rec("Audit", G(n), "")));
            // The logging behaviors all start inactive. Two are seeded with a type and entity, and
            // the others only by a fixed Guid.
            string records = "<BehaviorType Guid=\"" + logType + "\" />" +
                Rec("Behavior", G(1), "Active=\"false\" Type=\"" + logType + "\" EntityType=\"Audit\"") +
                "<Behavior Guid=\"" + R("Behavior_UpdateLog_AuditMilestoneAuditStart") + "\" Active=\"false\" />" +
                "<Behavior Guid=\"" + R("Behavior_UpdateLog_AuditMilestoneAuditReport") + "\" Active=\"false\" />" +
                "<Behavior Guid=\"" + R("Behavior_UpdateLog_AuditMilestoneAuditEnd") + "\" Active=\"false\" />" +
                Rec("Behavior", G(4), "Active=\"false\" Type=\"" + logType + "\" EntityType=\"Attachment\"") +
                "<Behavior Guid=\"" + R("Behavior_UpdateLog_DocumentInfoAttachment") + "\" Active=\"false\" />" +
                Setting(G(2), "AuditTrail.EnableLogs", "False") + audits + Rec("Audit_Log", G(3), "Audit=\"" + G(100) + "\"") + Rec("Attachment", G(5), "") +
                Rec("Restriction", G(6), "Active=\"true\"");
            // {0} is the first Item's entity and {1} is the log flag for both items.
            string config = "<root><Item entity=\"{0}\" log=\"{1}\"/><Item entity=\"Attachment\" log=\"{1}\"/></root>";

            Run run = Run("EnableLogging", records, "Config.xml", string.Format(config, "Audit", "true"));

            Assert.Equal(0, run.ExitCode);
            Assert.All(run.Data.Elements("Behavior"), b => Assert.Equal("True", (string)b.Attribute("Active")));
            // Each audit ends with exactly one log, 105 distinct audits and 105 logs, so the
            // existing log of G(100) is not duplicated.
            Assert.Equal(105, run.Data.Elements("Audit_Log").Select(l => (string)l.Attribute("Audit")).Distinct().Count());
            Assert.Equal(105, run.Data.Elements("Audit_Log").Count());
            Assert.Equal(G(5), (string)run.Data.Elements("Attachment_Log").Single().Attribute("Attachment"));
            Assert.Equal("True", run.Setting("AuditTrail.EnableLogs"));

            // A second identical run prints nothing.
            Run again = run.Again("EnableLogging");
            Assert.Equal("", again.Output);

            // Switching off deactivates every behavior, deletes every log and sets the setting
            // back to False.
            Run off = again.Again("EnableLogging", "Config.xml", string.Format(config, "Audit", "false"));
            Assert.All(off.Data.Elements("Behavior"), b => Assert.Equal("False", (string)b.Attribute("Active")));
            Assert.Empty(off.Data.Elements("Audit_Log"));
            Assert.Empty(off.Data.Elements("Attachment_Log"));
            Assert.Equal("False", off.Setting("AuditTrail.EnableLogs"));

            // An unknown entity fails the run, and the restriction remains active.
            Run unknown = Run("EnableLogging", records, "Config.xml", string.Format(config, "Finding", "true"));
            Assert.Contains("failed: Procedure EnableLogs failed", unknown.Output);
            Assert.Equal("True", unknown.Value(G(6), "Active"));
            // A log flag that is not a Boolean fails with the standard parse message.
            Assert.Contains("failed: String 'maybe' was not recognized as a valid Boolean.", Run("EnableLogging", records, "Config.xml", string.Format(config, "Audit", "maybe")).Output);
        }

        [Fact]
        public void AddEmailNotificationsAddsTheBehaviorTheJobAndTheTemplate()
        {
            string type = R("Behavior_SendNotificationEmail");
            string guid = G(1);
            // The person whose Guid is User is the expected ModifiedBy of the new template info.
            string records = "<Setting Section=\"Lorlenia.Tng.Service.FileService\" Name=\"ChunkSize\">4</Setting>" +
                "<BehaviorType Guid=\"" + type + "\" /><Person Guid=\"" + User + "\" Name=\"Admin\" />";
            // Each child of Notifications describes one notification through named parameters. The
            // ToCriteria parameter is typed criteria, and its inner XML must reach the job
            // unchanged.
            string config = "<Notifications>\n<Audit>\n" +
                "<Parameter Name=\"Guid\">" + guid + "</Parameter>\n<Parameter Name=\"Entity\">Audit</Parameter>\n" +
                "<Parameter Name=\"Trigger\">EntitySave</Parameter>\n<Parameter Name=\"Queue\">AuditNotices</Parameter>\n" +
                "<Parameter Name=\"Subject\">Audit changed</Parameter>\n<Parameter Name=\"Body\">See the audit</Parameter>\n" +
                "<Parameter Name=\"ToPath\">Audit.Owner</Parameter>\n" +
                "<Parameter Name=\"ToCriteria\" Type=\"criteria\"><Criteria><Comparison Mid=\"Person.Name\">Jane</Comparison></Criteria></Parameter>\n" +
                "<Parameter Name=\"Template\">Notice.docx</Parameter>\n</Audit>\n</Notifications>";

            // The extra file name and content supply the template file that the Template parameter
            // names.
            Run run = Run("AddEmailNotifications", records, "Config.xml", config, "Notice.docx", "template bytes 0123456789");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(type, run.Value(guid, "Type"));
            Assert.Equal("Audit", run.Value(guid, "EntityType"));
            Assert.Equal("True", run.Value(guid, "Active"));
            // The queue name gets the SendNotificationEmails prefix and serves as both the
            // behavior's queue parameter and the job name; any is stored as a typed boolean Value
            // element.
            Assert.Equal("SendNotificationEmails.AuditNotices", run.Parameter("Behavior", guid, "queue"));
            Assert.Equal("<Value Type=\"boolean\">False</Value>", run.Parameter("Behavior", guid, "any"));

            XElement job = run.Data.Elements("RobotJob").Single();
            string jobGuid = (string)job.Attribute("Guid");
            Assert.Equal("SendNotificationEmails.AuditNotices", (string)job.Attribute("Name"));
            Assert.Equal("HandleQueue", (string)job.Attribute("Class"));
            Assert.Equal("Notification Email", (string)job.Attribute("Group"));
            Assert.Equal("SendNotificationEmail", run.Parameter("RobotJob", jobGuid, "Job"));
            Assert.Equal("<Criteria><Comparison Mid=\"Person.Name\">Jane</Comparison></Criteria>", run.Parameter("RobotJob", jobGuid, "ToCriteria"));

            XElement template = run.Data.Elements("ReportTemplate").Single();
            // The job's Template parameter contains the new ReportTemplate's Guid, and the
            // template's title is the file name without its extension.
            Assert.Contains((string)template.Attribute("Guid"), run.Parameter("RobotJob", jobGuid, "Template"));
            Assert.Equal("Notice", (string)template.Attribute("Title"));
            XElement info = run.Data.Elements("TemplateInfo").Single();
            Assert.Equal(User, (string)info.Attribute("ModifiedBy"));
            Assert.Equal("Notice.docx", (string)info.Attribute("FileName"));
            // The stored file is read back from the run folder's files directory under FileUri,
            // and its content must be unchanged.
            Assert.Equal("template bytes 0123456789", File.ReadAllText(Path.Combine(run.Folder, "files", (string)info.Attribute("FileUri"))));

            // Running again with a changed subject updates the existing records. There is still
            // one behavior and one job, and the new subject sits under the same job Guid.
            Run again = run.Again("AddEmailNotifications", "Config.xml", config.Replace("Audit changed", "Audit saved"));
            Assert.Single(again.Data.Elements("Behavior"));
            Assert.Single(again.Data.Elements("RobotJob"));
            Assert.Equal("Audit saved", again.Parameter("RobotJob", jobGuid, "Subject"));
        }
    }
}
