using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Customization to configure risk matrix and control matrix with allowed settings
    /// </summary>
    public class SetDefaultMatrixConfiguration : Lorlenia.Tng.Core.Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";
        private const string NAME_TAG = "Name";
        private const string CRITERIA_TAG = "Criteria";

        private string Name;
        private CriteriaGroup Criteria;

        protected override void DoWork()
        {
            Criteria = new CriteriaGroup();
            // The default filter takes audits in the Draft or Open state. A Criteria element in
            // the config file replaces it completely.
            Criteria.Add(new LinkedUidCriterion(AuditState.Draft, "Audit.AuditState"));
            Criteria.Add(new LinkedUidCriterion(AuditState.Open, "Audit.AuditState"), LogicalOperator.Or);

            // Read CONFIG; this includes name of the matrix configurationand optional criteria to clear assessments
            ReadXml(Path.Combine(DirectoryName, CONFIG_FILE_NAME));

            // Get UID of new matrix configuration and use this as the matrix configuration for all matrix objects
            UniqueKey uid = GetUid();

            // Disable governance
            ProcedureResult governance = EntityServiceHelper.DisableBusinessRules(this.EntityService, "Restriction");

            try
            {
                // Update settings for existing matrix configuration files
                UpdateDefault(uid);
                // Clients always get the new configuration. Audits only get it when they match
                // Criteria.
                UpdateMatrix("Client", null, uid);
                // Template and entity-level risks and controls are cleared without any filter, because
                // their assessments would no longer fit the new matrix.
                ClearAssessments("RiskTemplate", null);
                ClearAssessments("ControlTemplate", null);
                ClearAssessments("EntityRisk", null); // RF202360139
                ClearAssessments("EntityControl", null); // RF202360139
                // Audits are updated before their risks and controls are cleared. Both steps use the
                // same Criteria, so only the objectives of the audits that were switched lose their
                // assessments.
                UpdateMatrix("Audit", Criteria, uid);
                // The path links each risk through its objective to an audit, so Criteria is applied
                // to the audit and not to the risk.
                ClearAssessments("Risk", CriteriaGroup.BuildFromPath("Risk.Objective\\Objective.Audit", Criteria));
                ClearAssessments("Control", CriteriaGroup.BuildFromPath("Control.ParentObjective\\Objective.Audit", Criteria));
            }
            finally
            {
                // Enable governance, also when an update fails
                EntityServiceHelper.EnableBusinessRules(this.EntityService, governance);            
            }
        }

        /// <summary>
        /// Read in configuration xml for criteria to use when determining which audits to clear assessments for
        /// </summary>
        /// <param name="configXml">the configuration xml file</param>
        private void ReadXml(string configXml)
        {
            using XmlReader xmlReader = XmlReader.Create(configXml);
            while (xmlReader.Read())
            {
                if (xmlReader.IsStartElement())
                {
                    // Any element other than Name or Criteria is skipped. If a tag appears more
                    // than once, the last one wins.
                    switch (xmlReader.Name)
                    {
                        case NAME_TAG:
                            // Extract the name of the matrix configuration; ReadString stops on the
                            // end tag, so the loop's next Read reaches an element right after it
                            Name = xmlReader.ReadString();
                            break;
                        case CRITERIA_TAG:
                            // Extract the criteria used to select audits
                            XmlReader subTree = xmlReader.ReadSubtree();
                            // Moves the subtree reader onto the Criteria element itself so the
                            // serializer starts at its root.
                            subTree.Read();
                            Criteria = new CriteriaGroup();
                            ((IXmlSerializable)Criteria).ReadXml(subTree);
                            break;
                    }
                }
            }

            // Name has no default. Without it the configuration lookup below cannot work, so the
            // run stops here before any data is changed.
            if (object.Equals(Name, null))
            {
                throw new TngException("SetDefaultMatrixConfiguration could not do work because no name has been provided");
            }
        }

        /// <summary>
        /// Get UID for new matrix congfiguration file
        /// </summary>
        /// <returns>uid of new matrix configuration file with the matrix configuration</returns>
        private UniqueKey GetUid()
        {
            Query query = new Query("MatrixConfiguration");
            query.Criteria.Add(new ComparisonCriterion("MatrixConfiguration.Name", Name));

            QueryResult results = EntityServiceHelper.ExecuteQuery(this.EntityService, query);
            if (results.IsOk)
            {
                // Both zero matches and duplicate matches throw. Only an exact name match that is
                // unique continues.
                if (results.Count == 1)
                {
                    return results[0].Uid;
                }
                else
                {
                    throw new TngException(string.Format("SetDefaultMatrixConfiguration could not uniquely identify matrix configuration {0}", Name));
                }
            }
            else
            {
                throw new TngException(string.Format("SetDefaultMatrixConfiguration could not execute query to fetch matrix configuration {0}", Name), results.Errors);
            }
        }

        /// <summary>
        /// Set the new matrix configuration to by the default
        /// </summary>
        /// <param name="uid">uid of the new matrix configuration file</param>
        private void UpdateDefault(UniqueKey uid)
        {
            EntityState entityState = new EntityState(uid);
            entityState.Properties["MatrixConfiguration.Default"].Value.Set(true);
            // Only the Default flag is set on this state, so the save changes just that property.
            entityState.Uid.ChangeCue = UidChangeCue.Update;
            entityState = EntityServiceHelper.SaveEntity(this.EntityService, entityState);
        }

        /// <summary>
        /// Update matrix files to use the new matrix configuration
        /// </summary>
        /// <param name="mid">type of matrix entity to update</param>
        /// <param name="criteria">criteria to apply to matrix config</param>
        /// <param name="uid">uid of the new matrix configuration file</param>
        private void UpdateMatrix(string mid, ICriterion criteria, UniqueKey uid)
        {
            QueryResult results = GetEntities(mid, criteria);

            foreach (ResultRow result in results)
            {
                EntityState entityState = new EntityState(result.Uid);
                // Adds the configuration as a link on the <mid>.Configuration link, for example
                // Client.Configuration.
                entityState.Links[TypeStore.Join(mid, "Configuration")].Values[uid] = UidChangeCue.Create;
                entityState.Uid.ChangeCue = UidChangeCue.Update;
                entityState = EntityServiceHelper.SaveEntity(this.EntityService, entityState);
            }
        }

        /// <summary>
        /// Clear assessments from the specified matrix files
        /// </summary>
        /// <param name="mid">type of matrix entity to clear assessments for</param>
        /// <param name="criteria">criteria to apply to matrix config</param>
        private void ClearAssessments(string mid, ICriterion criteria)
        {
            QueryResult results = GetEntities(mid, criteria);

            foreach (ResultRow result in results)
            {
                EntityState entityState = new EntityState(result.Uid);
                // A group only exists when GetEntities asked for it, because the type has that
                // link. A row can still hold null when the link is empty.
                if (results.Groups.Contains("current") && !object.Equals(result.Uids["current"], null))
                {
                    entityState.Links[TypeStore.Join(mid, "CurrentAssessment")].Values[result.Uids["current"]] = UidChangeCue.Delete;
                    entityState.Uid.ChangeCue = UidChangeCue.Update;
                }
                if (results.Groups.Contains("external") && !object.Equals(result.Uids["external"], null))
                {
                    entityState.Links[TypeStore.Join(mid, "CurrentExternalAssessment")].Values[result.Uids["external"]] = UidChangeCue.Delete;
                    entityState.Uid.ChangeCue = UidChangeCue.Update;
                }

                // check if any changes have been made to the entity, i.e. has an assessment been deleted
                if (object.Equals(entityState.Uid.ChangeCue, UidChangeCue.Update))
                {
                    if (results.Groups.Contains("approval") && !object.Equals(result.Uids["approval"], null))
                    {
                        EntityState approval = new EntityState(result.Uids["approval"]);
                        approval.Uid.ChangeCue = UidChangeCue.Delete;
                        EntityServiceHelper.SaveEntity(this.EntityService, approval);
                    }
                    if (results.Groups.Contains("completion") && !object.Equals(result.Uids["completion"], null))
                    {
                        EntityState completion = new EntityState(result.Uids["completion"]);
                        completion.Uid.ChangeCue = UidChangeCue.Delete;
                        EntityServiceHelper.SaveEntity(this.EntityService, completion);
                    }
                    // The owning entity is saved after the approval and completion records are
                    // deleted.
                    entityState = EntityServiceHelper.SaveEntity(this.EntityService, entityState);
                }
            }
        }

        /// <summary>
        /// Get matrix files from the database
        /// </summary>
        /// <param name="mid">type of matrix entity to get</param>
        /// <param name="criteria">criteria to apply to matrix config</param>
        /// <returns>query results with the matrix entities that meet the input criteria</returns>
        private QueryResult GetEntities(string mid, ICriterion criteria)
        {
            Query query = new Query(mid);
            
            // Only applicable to objectives and entities (client, audit, objective) so these will be revealed
            if(TypeStore.IsLink(mid, "CurrentAssessment"))
            {
                // The last argument is true, which marks each group as optional, so rows with an
                // empty link are still returned.
                query.Properties.Add(new QueryPropertyGroup(TypeStore.Join(mid, "CurrentAssessment"), "current", true));
            }

            if(TypeStore.IsLink(mid, "CurrentExternalAssessment"))
            {
                query.Properties.Add(new QueryPropertyGroup(TypeStore.Join(mid, "CurrentExternalAssessment"), "external", true));
            }

            if(TypeStore.IsLink(mid, "Completion"))
            {
                query.Properties.Add(new QueryPropertyGroup(TypeStore.Join(mid, "Completion"), "completion", true));
            }

            if(TypeStore.IsLink(mid, "Approval"))
            {
                query.Properties.Add(new QueryPropertyGroup(TypeStore.Join(mid, "Approval"), "approval", true));
            }
            
            // A null criteria value returns every entity of the type.
            if (!object.Equals(criteria, null))
            {
                query.Criteria.Merge(criteria);
            }         

            QueryResult results = EntityServiceHelper.ExecuteQuery(this.EntityService, query);
            if (results.IsOk)
            {
                return results;
            }
            else
            {
                throw new TngException(string.Format("SetDefaultMatrixConfiguration could not execute query to fetch {0}s", mid), results.Errors);
            }
        }
    }
}
