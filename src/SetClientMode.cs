/*
 * Switches the application between client modes read from Config.xml in the customization's
 * directory. DoWork reads Mode and an optional Guid, then saves the Client.Mode, Client.Guid and
 * Client.ShowStaff system settings. In Multi mode it also removes staff org unit links. Last it
 * runs the mode-dependent UI definition, workflow and view updates, in that order. Only "Single"
 * and "Multi" are tested: any other value gets Single's ShowStaff, workflow and view handling, but
 * no org unit cells and the multi-client staff document mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Customizations.Properties;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class SetClientMode : Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";
        /// <summary>
        /// Set by ReadXml from the Mode element, and null when the file has none.
        /// </summary>
        private string Mode;
        /// <summary>
        /// Null until ReadXml finds a Guid element or DoWork looks up a client for Single mode. If
        /// it is still null, Client.Guid is saved as an empty string.
        /// </summary>
        private Guid? Guid;

        protected override void DoWork()
        {
            this.ReadXml(Path.Combine(this.DirectoryName, SetClientMode.CONFIG_FILE_NAME));

            // Single mode needs a client guid. Without one in the file, the first client returned
            // by a one-row query is used.
            if (this.Mode == "Single" && !this.Guid.HasValue)
            {
                this.Guid = this.GetClientGuid();
            }

            this.UpdateSystemSetting("Client.Mode", this.Mode);

            if (this.Guid.HasValue)
            {
                this.UpdateSystemSetting("Client.Guid", this.Guid);
            }
            else
            {
                this.UpdateSystemSetting("Client.Guid", string.Empty);
            }

            if (this.Mode == "Multi")
            {
                this.UpdateSystemSetting("Client.ShowStaff", false);
            }
            else
            {
                this.UpdateSystemSetting("Client.ShowStaff", true);
            }

            // In Multi mode, each staff person returned by GetStaff has its Person.OrgUnit link
            // value marked for deletion. It is then saved with a Merge cue that carries only that
            // change.
            if (this.Mode == "Multi")
            {
                var staff = this.GetStaff();
                staff.ForEach(x =>
                {
                    var state = new EntityState(x.Uid);
                    state.Links["Person.OrgUnit"].Values[x.Uids["orgUnit"]] = UidChangeCue.Delete;
                    state.Uid.ChangeCue = UidChangeCue.Merge;
                    state = EntityServiceHelper.SaveEntity(this.EntityService, state);
                });
            }

            this.UpdateUIDefinitions();

            this.UpdateWorkflows();

            this.UpdateViews();
        }

        /// <summary>
        /// Assigns Mode and Guid from elements other than root and ignores other names. A later
        /// element of the same name overwrites an earlier one, and a malformed Guid value makes the
        /// Guid constructor throw a FormatException.
        /// </summary>
        private void ReadXml(string configXml)
        {
            using (var reader = XmlReader.Create(configXml))
            {
                while (reader.Read())
                {
                    // Only detect start elements.
                    if (reader.IsStartElement())
                    {
                        // Get element name and switch on it.
                        if (reader.Name != "root")
                        {
                            var name = reader.Name;
                            // ReadString leaves the reader on the element's end tag, so the loop's
                            // next Read reaches the element after it, even with no whitespace
                            // between them.
                            var value = reader.ReadString();

                            switch (name)
                            {
                                case "Mode":
                                    this.Mode = value;
                                    break;
                                case "Guid":
                                    this.Guid = new Guid(value);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes value.ToString() into the SystemSetting.Value property of the setting that
        /// SystemSettingStore finds by name, then saves it with a Merge cue. For example, a Guid?
        /// holding a value is saved as its guid text, and false is saved as "False".
        /// </summary>
        private void UpdateSystemSetting(string setting, object value)
        {
            var state = new EntityState(SystemSettingStore.GetUid(setting));
            state.Properties["SystemSetting.Value"].Value.Set(value.ToString());
            state.Uid.ChangeCue = UidChangeCue.Merge;
            state = EntityServiceHelper.SaveEntity(this.EntityService, state);

            if (!state.IsOk)
            {
                var message = string.Format("SetClientMode could not save setting state {0}", setting);
                throw new TngException(message, state.Errors);
            }
        }

        /// <summary>
        /// Queries Client with page 1 and page size 1, so at most one row comes back, and returns
        /// that row's guid. If no clients exist it throws a TngException.
        /// </summary>
        private Guid GetClientGuid()
        {
            var query = new Query("Client");
            query.Page = 1;
            query.PageSize = 1;
            var result = EntityServiceHelper.ExecuteQuery(EntityService, query);

            if (result.IsOk)
            {
                if (result.Count == 0)
                {
                    throw new TngException("SetClientMode cannot be run because no clients exist");
                }

                return result[0].Uid.Guid;
            }

            throw new TngException("SetClientMode could not execute query to fetch client", result.Errors);
        }

        /// <summary>
        /// Returns staff persons selected by the Person.Type criterion and the flagged orphan
        /// criterion on Person.OrgUnit. Each row exposes its org unit under the "orgUnit" alias
        /// that DoWork reads.
        /// </summary>
        private QueryResult GetStaff()
        {
            var query = new Query("Person");
            query.Properties.Add(new QueryPropertyGroup("Person.OrgUnit", "orgUnit", true));
            query.Criteria.Add(new LinkedUidCriterion(PersonType.Staff, "Person.Type"));
            query.Criteria.Add(new OrphanCriterion("Person.OrgUnit", LogicalOperator.And, true));
            var result = EntityServiceHelper.ExecuteQuery(this.EntityService, query);

            if (result.IsOk)
            {
                return result;
            }

            throw new TngException("SetClientMode could not execute query to fetch staff", result.Errors);
        }

        private void UpdateUIDefinitions()
        {
            // Restriction business rules are disabled around the procedure, and the returned
            // result is needed to enable them again, also when the procedure throws.
            var result = EntityServiceHelper.DisableBusinessRules(this.EntityService, "Restriction");

            try
            {
                IDictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["mode"] = this.Mode;
                EntityServiceHelper.ExecuteProcedure(this.EntityService, "UpdateClientModeUIDefinitions", parameters);
            }
            finally
            {
                EntityServiceHelper.EnableBusinessRules(this.EntityService, result);
            }
        }

        /// <summary>
        /// Runs UpdateClientModeViews with the mode while restriction rules are disabled. As in
        /// UpdateUIDefinitions, the rules are enabled again in the finally block.
        /// </summary>
        private void UpdateViews()
        {
            var result = EntityServiceHelper.DisableBusinessRules(this.EntityService, "Restriction");

            try
            {
                IDictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["mode"] = this.Mode;
                EntityServiceHelper.ExecuteProcedure(this.EntityService, "UpdateClientModeViews", parameters);
            }
            finally
            {
                EntityServiceHelper.EnableBusinessRules(this.EntityService, result);
            }
        }

        /// <summary>
        /// Only the staff client assignment workflow is toggled: it is active in Multi mode and
        /// inactive for any other mode.
        /// </summary>
        private void UpdateWorkflows()
        {
            this.UpdateWorkflow(Resources.Workflow_ManageClientAssignmentsStaff, this.Mode == "Multi");
        }

        /// <summary>
        /// Saves only the Workflow.Active flag of the workflow identified by the given guid text,
        /// using a Merge cue.
        /// </summary>
        private void UpdateWorkflow(string guid, bool active)
        {
            var state = new EntityState(new UniqueKey(guid, "Workflow"));
            state.Properties["Workflow.Active"].Value.Set(active);
            state.Uid.ChangeCue = UidChangeCue.Merge;
            state = EntityServiceHelper.SaveEntity(this.EntityService, state);
        }
    }
}
