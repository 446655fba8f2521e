/*
 * Creates or updates, in one procedure run, a behavior on an entity type and a scheduled
 * HandleQueue robot job whose parameters hold mail settings. Invoke reads every input parameter
 * and derives one queue name from the Queue parameter. It then looks up each record: GetBehavior
 * by the given Guid, and GetJob by a query on the job's Job and Queue parameters. A missing record
 * goes to AddBehavior or AddJob, and an existing one to UpdateBehavior or UpdateJob. The queue
 * name is written into both records, which is what ties the behavior to the job. All changes go
 * through the shared Map.
 */
#region Using Directives

using Lorlenia.Tng.Agent;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

using System;
using System.Collections.Generic;
using System.IO;

#endregion Using Directives

namespace Lorlenia.Tng.Customizations
{
    public class AddEmailNotification : Procedure
    {
        #region Implementation

        protected override void Invoke()
        {
            // Active defaults to true when the caller leaves it out, and the one value is applied
            // to both the behavior and the job.
            bool active = true;

            if (InputParameters.ContainsKey("Active"))
            {
                // The value is read straight from the input dictionary and cast. A value that is
                // not a boxed bool, including null, throws here instead of falling back to the
                // default.
                active = (bool)((IDictionary<string, object>)InputParameters)["Active"];
            }

            // Example: Queue "Orders" gives "SendNotificationEmails.Orders". The same string
            // becomes the behavior's queue parameter and the job's Queue parameter, so GetJob
            // finds the job again on later runs.
            string queue = string.Format("SendNotificationEmails.{0}",
                GetParameter<string>("Queue"));

            // Behavior Section

            Guid behaviorGuid   = new Guid(GetParameter<string>("Guid"));
            string entity       = GetParameter<string>("Entity");
            string trigger      = GetParameter<string>("Trigger");
            string parent       = GetParameter<string>("Parent");
            CriteriaGroup filter = GetParameter<CriteriaGroup>("Criteria");
            bool any            = GetParameter<bool>("Any");
            // VType gives the type of the behavior's value parameter and defaults to "string".
            // Only AddBehavior uses it; an update passes the value without a type.
            string vtype        = GetParameter<string>("VType", "string");
            object value        = GetParameter<object>("Value");

            // RobotJob Section

            string description  = GetParameter<string>("Description");
            string from         = GetParameter<string>("From");
            string fromAddress  = GetParameter<string>("FromAddress");
            string fromDisplay  = GetParameter<string>("FromDisplay");
            string subject      = GetParameter<string>("Subject");
            string body         = GetParameter<string>("Body");
            string toPath       = GetParameter<string>("ToPath");
            // The To, Cc and Bcc recipients each come as a path, an optional CriteriaGroup and an
            // address. All three are stored as job parameters, and only the criteria are
            // serialized.
            CriteriaGroup toCriteria = GetParameter<CriteriaGroup>("ToCriteria");
            string toAddress    = GetParameter<string>("ToAddress");
            string ccPath       = GetParameter<string>("CcPath");
            CriteriaGroup ccCriteria = GetParameter<CriteriaGroup>("CcCriteria");
            string ccAddress    = GetParameter<string>("CcAddress");
            string bccPath       = GetParameter<string>("BccPath");
            CriteriaGroup bccCriteria = GetParameter<CriteriaGroup>("BccCriteria");
            string bccAddress    = GetParameter<string>("BccAddress");
            // Template is a file path. Only AddJob reads it, so on an update a different template
            // is not uploaded.
            string template     = GetParameter<string>("Template");

            EntityModel behavior = GetBehavior(behaviorGuid);

            if (object.Equals(behavior, null))
            {
                AddBehavior(behaviorGuid, entity, trigger, parent, filter, any, vtype, value, queue, active);
            }
            else
            {
                UpdateBehavior(behavior, entity, trigger, parent, filter, any, vtype, value, queue, active);
            }

            EntityModel robotJob = GetJob(queue);

            if (object.Equals(robotJob, null))
            {
                AddJob(queue, description, from, fromAddress, fromDisplay, subject, body, 
                    toPath, toCriteria, toAddress, ccPath, ccCriteria, ccAddress,
                    bccPath, bccCriteria, bccAddress, template, active);
            }
            else
            {
                UpdateJob(robotJob, description, from, fromAddress, fromDisplay, subject, body, 
                    toPath, toCriteria, toAddress, ccPath, ccCriteria, ccAddress,
                    bccPath, bccCriteria, bccAddress, template, active);
            }
        }

        /// <summary>
        /// Produces no output parameters.
        /// </summary>
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        private EntityModel GetBehavior(Guid guid)
        {
            // Existence is checked first, so an unknown Guid yields null and Invoke adds the
            // behavior instead of calling GetEntity on a missing key.
            return BusinessRulesHelper.Exists(Map, "Behavior", guid)
                ? Map.GetEntity(new UniqueKey(guid, "Behavior"))
                : null;
        }

        private void AddBehavior(Guid guid, string entity, string trigger, string parent,
            CriteriaGroup criteria, bool any, string vtype, object value, string queue, bool active)
        {
            // The behavior type is fetched by the Guid held in the project resources, under the
            // BehaviorType entity.
            EntityModel behaviorType = Map.GetEntity(new UniqueKey(Properties.Resources.Behavior_SendNotificationEmail, "BehaviorType"));
            EntityModel behavior = BusinessRulesHelper.AddBehavior(guid, behaviorType, trigger, true, TypeStore.GetEntityType(entity));

            behavior.Properties["Behavior.Active"].Value = active;
            // value is the only parameter whose type comes from the caller (VType); the other
            // parameters use fixed type names.
            BusinessRulesHelper.AddParameter(behavior, "parent", "string", parent);
            BusinessRulesHelper.AddParameter(behavior, "criteria", "criteria", criteria);
            BusinessRulesHelper.AddParameter(behavior, "any", "boolean", any);
            BusinessRulesHelper.AddParameter(behavior, "value", vtype, value);
            BusinessRulesHelper.AddParameter(behavior, "queue", "string", queue);
        }

        private void UpdateBehavior(EntityModel behavior, string entity, string trigger, string parent,
            CriteriaGroup criteria, bool any, string vtype, object value, string queue, bool active)
        {
            // The entity type is stored as a link to the type's Uid, so a different Entity
            // parameter moves the existing behavior to that type.
            behavior.Links["Behavior.EntityType"].Value = TypeStore.GetEntityType(entity).GetUid();
            behavior.Properties["Behavior.Trigger"].Value = trigger;
            behavior.Properties["Behavior.Active"].Value = active;
            // Parameters are updated through the Map by the behavior's Guid rather than through
            // the EntityModel, in the same order AddBehavior adds them.
            BusinessRulesHelper.UpdateParameter(Map, "Behavior", behavior.Uid.Guid, "parent", parent);
            BusinessRulesHelper.UpdateParameter(Map, "Behavior", behavior.Uid.Guid, "criteria", criteria);
            BusinessRulesHelper.UpdateParameter(Map, "Behavior", behavior.Uid.Guid, "any", any);
            BusinessRulesHelper.UpdateParameter(Map, "Behavior", behavior.Uid.Guid, "value", value);
            BusinessRulesHelper.UpdateParameter(Map, "Behavior", behavior.Uid.Guid, "queue", queue);
        }

        private EntityModel GetJob(string queue)
        {
            Query q = new Query("RobotJob");
            // Matches only HandleQueue jobs whose Job parameter is SendNotificationEmail and whose
            // Queue parameter equals the derived queue name. These are the same values AddJob
            // writes, with one criteria group per required parameter pair.
            q.Criteria.Add(new ComparisonCriterion("RobotJob.Class", "HandleQueue"));
            
            CriteriaGroup p1 = new CriteriaGroup("RobotJob.Parameters");
            p1.Add(new ComparisonCriterion("RobotJobParameter.Name", "Job"));
            p1.Add(new ComparisonCriterion("RobotJobParameter.Value", "SendNotificationEmail"));
            q.Criteria.Add(p1);

            CriteriaGroup p2 = new CriteriaGroup("RobotJob.Parameters");
            p2.Add(new ComparisonCriterion("RobotJobParameter.Name", "Queue"));
            p2.Add(new ComparisonCriterion("RobotJobParameter.Value", queue));
            q.Criteria.Add(p2);

            QueryResult result = Map.ExecuteQuery(q);

            if (result.IsOk)
            {
                // Zero matches give null, and so do two or more. In both cases Invoke then adds a
                // new job.
                return result.Count == 1
                    ? Map.GetEntity(result[0].Uid)
                    : null;
            }
            else
            {
                // A failed query aborts the procedure with the query errors attached, before any
                // job is added or changed. The behavior has already been added or updated by then.
                throw new TngException(string.Format(
                    "AddEmailNotification could not execute query to find Job for Queue {0}",
                    queue), result.Errors);
            }
        }

        private void AddJob(string queue, string description, string from, string fromAddress, string fromDisplay,
            string subject, string body, string toPath, CriteriaGroup toCriteria, string toAddress,
            string ccPath, CriteriaGroup ccCriteria, string ccAddress,
            string bccPath, CriteriaGroup bccCriteria, string bccAddress,
            string template, bool active)
        {
            // The new job gets a fresh Guid, so later runs find it through GetJob's parameter
            // query and not by Guid.
            EntityModel robotJob = BusinessRulesHelper.AddRobotJob(Map, Guid.NewGuid(), queue, "Notification Email", "HandleQueue", true);
            robotJob.Properties["RobotJob.Description"].Value = description;
            robotJob.Properties["RobotJob.TriggerType"].Value = "Schedule";
            robotJob.Properties["RobotJob.ScheduleType"].Value = "Cron";
            // The schedule settings, start time (local time of creation) and MaxRetries are set
            // only here, and UpdateJob leaves them as they are.
            robotJob.Properties["RobotJob.CronValue"].Value = "0 0/1 * 1/1 * ? *";
            robotJob.Properties["RobotJob.StartTime"].Value = DateTime.Now;
            robotJob.Properties["RobotJob.MaxRetries"].Value = 1;
            robotJob.Properties["RobotJob.Active"].Value = active;

            // Job and Queue must keep the values GetJob queries for. Otherwise a rerun would not
            // find this job and would add another one.
            BusinessRulesHelper.AddParameter(robotJob, "Job", "string", "SendNotificationEmail");
            BusinessRulesHelper.AddParameter(robotJob, "Queue", "string", queue);
            // QueueClass, QueueConfigKey and QueueName are added with null values so that the
            // parameters exist on the job.
            BusinessRulesHelper.AddParameter(robotJob, "QueueClass", "string", null);
            BusinessRulesHelper.AddParameter(robotJob, "QueueConfigKey", "string", null);
            BusinessRulesHelper.AddParameter(robotJob, "QueueName", "string", null);
            BusinessRulesHelper.AddParameter(robotJob, "FromAddress", "string", fromAddress);
            BusinessRulesHelper.AddParameter(robotJob, "FromDisplay", "string", fromDisplay);
            BusinessRulesHelper.AddParameter(robotJob, "Subject", "string", subject);
            BusinessRulesHelper.AddParameter(robotJob, "Body", "string", body);
            BusinessRulesHelper.AddParameter(robotJob, "From", "string", from);
            BusinessRulesHelper.AddParameter(robotJob, "ToPath", "string", toPath);
            // Null criteria are stored as an empty string; any other CriteriaGroup is stored as
            // its XML form.
            BusinessRulesHelper.AddParameterSerialized(robotJob, "ToCriteria", object.Equals(toCriteria, null) ? string.Empty : TngSerializer.ToXml(toCriteria));
            BusinessRulesHelper.AddParameter(robotJob, "ToAddress", "string", toAddress);
            BusinessRulesHelper.AddParameter(robotJob, "CcPath", "string", ccPath);
            BusinessRulesHelper.AddParameterSerialized(robotJob, "CcCriteria", object.Equals(ccCriteria, null) ? string.Empty : TngSerializer.ToXml(ccCriteria));
            BusinessRulesHelper.AddParameter(robotJob, "CcAddress", "string", ccAddress);
            BusinessRulesHelper.AddParameter(robotJob, "BccPath", "string", bccPath);
            BusinessRulesHelper.AddParameterSerialized(robotJob, "BccCriteria", object.Equals(bccCriteria, null) ? string.Empty : TngSerializer.ToXml(bccCriteria));
            BusinessRulesHelper.AddParameter(robotJob, "BccAddress", "string", bccAddress);

            // With a template path, the file is uploaded, a template record is created and its uid
            // is stored. Without one, the Template parameter is still added, with a null uid.
            if (!string.IsNullOrEmpty(template))
            {
                UniqueKey templateUid = AddTemplate("ReportTemplate", new FileInfo(template));
                BusinessRulesHelper.AddParameter(robotJob, "Template", "uid", templateUid);
            }
            else
            {
                 BusinessRulesHelper.AddParameter(robotJob, "Template", "uid", null);               
            }
        }

        private void UpdateJob(EntityModel robotJob, string description, string from, string fromAddress, string fromDisplay,
            string subject, string body, string toPath, CriteriaGroup toCriteria, string toAddress,
            string ccPath, CriteriaGroup ccCriteria, string ccAddress,
            string bccPath, CriteriaGroup bccCriteria, string bccAddress,
            string template, bool active)
        {
            // Only the description, the active state and the mail parameters are refreshed. The
            // schedule, retries, Job, Queue, the empty queue parameters and Template keep their
            // values.
            robotJob.Properties["RobotJob.Description"].Value = description;
            robotJob.Properties["RobotJob.Active"].Value = active;

            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "FromAddress", fromAddress);
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "FromDisplay", fromDisplay);
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "Subject", subject);
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "Body", body);
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "From", from);
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "ToPath", toPath);
            // Criteria are serialized the same way as in AddJob, with an empty string for null.
            BusinessRulesHelper.UpdateParameterSerialized(Map, "RobotJob", robotJob.Uid.Guid, "ToCriteria", object.Equals(toCriteria, null) ? string.Empty : TngSerializer.ToXml(toCriteria));
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "ToAddress", toAddress);
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "CcPath", ccPath);
            BusinessRulesHelper.UpdateParameterSerialized(Map, "RobotJob", robotJob.Uid.Guid, "CcCriteria", object.Equals(ccCriteria, null) ? string.Empty : TngSerializer.ToXml(ccCriteria));
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "CcAddress", ccAddress);
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "BccPath", bccPath);
            BusinessRulesHelper.UpdateParameterSerialized(Map, "RobotJob", robotJob.Uid.Guid, "BccCriteria", object.Equals(bccCriteria, null) ? string.Empty : TngSerializer.ToXml(bccCriteria));
            BusinessRulesHelper.UpdateParameter(Map, "RobotJob", robotJob.Uid.Guid, "BccAddress", bccAddress);
        }

        private UniqueKey AddTemplate(string mid, FileInfo file)
        {
            // The file is uploaded first, and the id returned is stored below as the TemplateInfo
            // FileUri.
            string id = FileServiceHelper.UploadFile(file.FullName);

            EntityModel template = Map.CreateEntity(Guid.NewGuid(), mid);
            // The title is the file name without its extension; for example, Welcome.html gives
            // "Welcome".
            template.Properties["Title"].Value = Path.GetFileNameWithoutExtension(file.FullName);
            template.Links["ActiveState"].Value = ActiveState.Live;

            EntityModel fileInfo = Map.CreateEntity(Guid.NewGuid(), "TemplateInfo");
            // The TemplateInfo record points back to the template through the link named by
            // joining TemplateInfo with mid.
            fileInfo.Links[TypeStore.Join("TemplateInfo", mid)].Value = template.Uid;
            fileInfo.Properties["TemplateInfo.FileUri"].Value = id;
            fileInfo.Properties["TemplateInfo.FileName"].Value = file.Name;
            // File metadata comes from FileInfo: Length is in bytes, Extension keeps its dot
            // (".html"), and the last write time is in UTC. The current Map user is recorded as
            // the modifier.
            fileInfo.Properties["TemplateInfo.FileSize"].Value = file.Length;
            fileInfo.Properties["TemplateInfo.FileType"].Value = file.Extension;
            fileInfo.Properties["TemplateInfo.ModifiedTime"].Value = file.LastWriteTimeUtc;
            fileInfo.Links["TemplateInfo.ModifiedBy"].Value = Map.UserUid;

            return template.Uid;
        }

        #endregion Implementation
    }
}
