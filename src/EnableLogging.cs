/*
 * Turns logging on or off per entity type, as listed in Config.xml, and creates or removes log
 * records to match. DoWork reads the map of entity to flag and disables the Restriction business
 * rules. For each entity it runs the EnableLogs procedure to toggle that entity's SetLogEntity
 * behavior. When that reports work to do, it queries the affected records and sends their uids in
 * batches of BATCH_SIZE to the ProcessLogs procedure, which either creates logs or deletes log
 * records. Last, it sets AuditTrail.EnableLogs from whether any SetLogEntity behavior is still
 * active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorlenia.Tng.Customizations.Properties;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a customization that activates logging for the business rules that are used by AuditTrail to support logging.
    /// </summary>
    public class EnableLogging : Core.Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";
        /// <summary>
        /// Number of uids sent in each ProcessLogs call.
        /// </summary>
        private const int BATCH_SIZE = 100;

        /// <summary>
        /// Maps an entity type name to its logging flag; Initialize fills it before DoWork reads
        /// it.
        /// </summary>
        private Dictionary<string, bool> Configuration { get; set; }

        /// <summary>
        /// Performs the customization.
        /// </summary>
        protected override void DoWork()
        {
            this.Initialize();

            // Restriction rules are switched off while logs are created or deleted and switched
            // back on from the returned result, also when the work throws.
            ProcedureResult result = EntityServiceHelper.DisableBusinessRules(this.EntityService, "Restriction");

            try
            {
                foreach (KeyValuePair<string, bool> pair in this.Configuration)
                    this.ProcessItem(pair.Key, pair.Value);

                int count = this.CountLoggedEntities();
                // The count covers every active SetLogEntity behavior, not just the configured
                // entities, so the setting stays true while any entity is still logged.
                this.UpdateSetting(count != 0);
            }
            finally
            {
                EntityServiceHelper.EnableBusinessRules(this.EntityService, result);
            }
        }

        private void Initialize()
        {
            string file = Path.Combine(this.DirectoryName, CONFIG_FILE_NAME);
            this.Configuration = EnableLoggingConfiguration.ReadXml(file);
        }

        private void ProcessItem(string entity, bool enabled)
        {
            // Records are touched only when EnableLogs returns doWork as true for this entity.
            if (this.Activate(entity, enabled))
                this.ProcessLogs(entity, enabled);
        }

        private bool Activate(string entity, bool enabled)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("entity", entity);
            parameters.Add("enabled", enabled);
            ProcedureResult result = EntityServiceHelper.ExecuteProcedure(this.EntityService, "EnableLogs", parameters);
            return (bool)result.Parameters["doWork"];
        }

        private void ProcessLogs(string entity, bool enabled)
        {
            Query query = this.BuildQuery(entity, enabled);
            QueryResult result = EntityServiceHelper.ExecuteQuery(this.EntityService, query);

            if (result.IsOk)
            {
                // The uids are copied into a list so that batches can be cut from its front.
                List<UniqueKey> uids = new List<UniqueKey>(result.GetUids());

                do
                {
                    List<UniqueKey> batch = new List<UniqueKey>();

                    // With 250 uids the batches are 100, 100 and 50, and exactly 100 uids make one
                    // batch. An empty result still sends one empty batch, because the loop test
                    // comes after the call.
                    if (uids.Count > BATCH_SIZE)
                    {
                        batch.AddRange(uids.GetRange(0, BATCH_SIZE));
                        uids.RemoveRange(0, BATCH_SIZE);
                    }
                    else
                    {
                        batch.AddRange(uids);
                        uids.Clear();
                    }

                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("batch", batch);
                    parameters.Add("enabled", enabled);
                    // Every batch carries the same enabled flag, which tells ProcessLogs whether
                    // to add logs or delete records.
                    EntityServiceHelper.ExecuteProcedure(this.EntityService, "ProcessLogs", parameters);
                } while (uids.Count != 0);
            }
            else
                throw new TngException(string.Format("EnableLogging failed to execute query to get fetch {0}s", entity), result.Errors);
        }

        private Query BuildQuery(string entity, bool enabled)
        {
            Query query = null;

            // Enabling selects records of the entity type that have no linked logs; disabling
            // selects every record of the log type, whose name is the entity name with _Log
            // appended.
            if (enabled)
            {
                query = new Query(entity);
                query.Criteria.Add(new OrphanCriterion(TypeStore.Join(entity, "Logs")));
            }
            else
                query = new Query(entity + "_Log");

            return query;
        }

        private int CountLoggedEntities()
        {
            Query query = new Query("Behavior", QueryType.Count);
            // Counts Behavior records that link to the SetLogEntity behavior type and are active;
            // the count query must return exactly one row holding the total.
            query.Criteria.Add(new LinkedUidCriterion(new UniqueKey(Properties.Resources.Behavior_SetLogEntity, "BehaviorType"), "Behavior.Type"));
            query.Criteria.Add(new ComparisonCriterion("Behavior.Active", true));
            QueryResult result = EntityServiceHelper.ExecuteQuery(this.EntityService, query);

            if (result.IsOk && result.Count == 1)
                return result[0].Total;
            else
                throw new TngException("EnableLogging could not execute query to count active instances of SetLogEntity", result.Errors);
        }

        private void UpdateSetting(bool value)
        {
            EntityState state = new EntityState(Core.SystemSettingStore.GetUid("AuditTrail.EnableLogs"));
            state.Properties["SystemSetting.Value"].Value.Set(value.ToString());
            state.Uid.ChangeCue = UidChangeCue.NoAssign;

            state = EntityServiceHelper.SaveEntity(this.EntityService, state);

            // A failed save throws, and DoWork's finally enables the business rules again before
            // the exception propagates.
            if (!state.IsOk)
                throw new TngException("EnableLogging could not save setting state", state.Errors);
        }
    }

    public class EnableLogs : Core.Procedure
    {
        /// <summary>
        /// Result of toggling the SetLogEntity rule, handed back to the caller as doWork.
        /// </summary>
        private bool DoWork;

        protected override void Invoke()
        {
            string entity = this.GetParameter<string>("entity");
            bool enabled = this.GetParameter<bool>("enabled");
            // Toggles the SetLogEntity behavior for this entity; the boolean result decides
            // whether the customization then processes records.
            this.DoWork = BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", Properties.Resources.Behavior_SetLogEntity, entity, enabled);

            // A few entity names also toggle matching UpdateLog behaviors to the same state, and
            // their results are ignored. Any other name toggles only the SetLogEntity rule.
            switch (entity)
            {
                case "Audit":
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_AuditMilestoneAuditStart), enabled);
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_AuditMilestoneAuditReport), enabled);
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_AuditMilestoneAuditEnd), enabled);
                    break;
                case "Attachment":
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_DocumentInfoAttachment), enabled);
                    break;
                case "AuditReport":
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_DocumentInfoAuditReport), enabled);
                    break;
                case "AttachmentTemplate":
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_TemplateInfoAttachmentTemplate), enabled);
                    break;
                case "AuditReportTemplate":
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_TemplateInfoAuditReportTemplate), enabled);
                    break;
                case "ReportTemplate":
                    BusinessRulesHelper.ActivateBusinessRule(this.Map, "Behavior", new Guid(Properties.Resources.Behavior_UpdateLog_TemplateInfoReportTemplate), enabled);
                    break;
            }
        }

        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
            parameters["doWork"] = this.DoWork;
        }
    }

    /// <summary>
    /// Dictionary subtype that ReadXml uses for the instance it builds; it adds no instance
    /// members.
    /// </summary>
    internal class EnableLoggingConfiguration : Dictionary<string, bool>
    {
        internal static Dictionary<string, bool> ReadXml(string configXml)
        {
            Dictionary<string, bool> entities = new EnableLoggingConfiguration();

            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(configXml))
            {
                while (reader.Read())
                {
                    // Every start element is examined, so the root and all nesting levels are
                    // treated alike. Elements without an entity attribute are skipped.
                    if (reader.IsStartElement())
                    {
                        string entity = reader.GetAttribute("entity");
                        // A missing log attribute reads as false, and text that is not a boolean
                        // literal throws a FormatException.
                        bool log = Convert.ToBoolean(reader.GetAttribute("log"));

                        if (!String.IsNullOrEmpty(entity))
                            entities.Add(entity, log);
                    }
                }
            }

            return entities;
        }
    }

    public class ProcessLogs : Core.Procedure
    {
        private delegate void ProcessEntity(UniqueKey uid);

        private int Count { get; set; }

        protected override void Invoke()
        {
            List<UniqueKey> batch = this.GetParameter<List<UniqueKey>>("batch");
            bool enabled = this.GetParameter<bool>("enabled");

            foreach (UniqueKey uid in batch)
            {
                // One flag applies to the whole call, so a batch is either entirely logged or
                // entirely deleted.
                if (enabled)
                    this.AddLog(uid);
                else
                    this.DeleteLog(uid);
            }
        }

        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        private void AddLog(UniqueKey uid)
        {
            Core.EntityModel entity = this.Map.GetEntity(uid);
            // A new SetLogEntity plugin is built for each record. Its Create method is looked up
            // by name and invoked by reflection with the entity model.
            object plugin = Core.PluginFactory.GetPlugin("Behaviors/SetLogEntity").BuildObject();
            plugin.GetType().GetMethod("Create").Invoke(plugin, new object[] { entity });
        }

        private void DeleteLog(UniqueKey uid)
        {
            // When disabling, the uids come from the log type's query, so these deletions remove
            // log records, not the logged entities.
            this.Map.DeleteEntity(uid);
        }
    }
}
