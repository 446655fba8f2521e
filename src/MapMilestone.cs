/*
 * Ties a link type to a milestone found by name and sets up the audit side around it. Invoke runs
 * three steps in order. First it points the milestone's mapping at the link and adds an edit
 * behavior on audit milestones that follows the inverse link. Then it adds planned and actual
 * cells for the link to the audit property grid and the data grid defaults. Last it sets the link
 * on every audit that already has a milestone of this kind.
 */
using System;
using System.Collections.Generic;

using Lorlenia.Tng.Agent;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a procedure that maps a link to a milestone.
    /// </summary>
    public class MapMilestone : Procedure
    {
        /// <summary>
        /// Invokes the procedure.
        /// </summary>
        protected override void Invoke()
        {
            string lname = this.GetParameter<string>("Name");
            LinkType link = TypeStore.GetLinkType(lname);
            LinkType inverse = link.Inverse;
            string mname = this.GetParameter<string>("Milestone");
            // Throws unless exactly one milestone has this name, so the later steps never run for
            // an unknown or ambiguous milestone.
            UniqueKey uid = this.GetMilestone(mname);
            this.UpdateBusinessRules(link, inverse, uid);
            this.UpdateUIDefinitions(lname);
            this.UpdateAudits(link, uid);
        }

        /// <summary>
        /// Gets the output parameters from the procedure.
        /// </summary>
        /// <param name="parameters">The dictionary of output parameters.</param>
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        private UniqueKey GetMilestone(string name)
        {
            Query query = new Query("Milestone");
            query.Criteria.Add(new ComparisonCriterion("Milestone.Name", name));
            QueryResult result = this.Map.ExecuteQuery(query);

            if (result.IsOk && result.Count == 1)
                return result[0].Uid;
            else
                throw new TngException(String.Format("MapMilestone procedure could not execute query to fetch milestone {0}", name), result.Errors);
        }

        private void UpdateBusinessRules(LinkType link, LinkType inverse, UniqueKey milestoneUid)
        {
            EntityModel milestone = this.Map.GetEntity(milestoneUid);
            milestone.Links["Milestone.Mapping"].Value = link.GetUid();

            EntityModel btype = this.Map.GetEntity(new UniqueKey(Properties.Resources.Behavior_UpdateLog, "BehaviorType"));
            // The new behavior is bound to AuditMilestone, with the inverse link's mid as its path
            // and the planned and actual dates as its elements.
            this.AddBehavior63(Guid.NewGuid(), btype, "AuditMilestone", inverse.Mid, "AuditMilestone.PlannedDate, AuditMilestone.ActualDate");
        }

        private EntityModel AddBehavior63(Guid guid, EntityModel type, string entity, string path, string elements)
        {
            EntityModel behavior = BusinessRulesHelper.AddBehavior(guid, type, "EntityEdit", true, TypeStore.GetEntityType(entity));
            BusinessRulesHelper.AddParameter(behavior, "path", "string", path);
            BusinessRulesHelper.AddParameter(behavior, "elements", "string", elements);
            return behavior;
        }

        private void UpdateUIDefinitions(string link)
        {
            // PropertyGridCellInsert.Bottom is passed as the fallback for Location; RelativeTo
            // names the cell the new cells are placed against.
            PropertyGridCellInsert location = this.GetParameterEnum<PropertyGridCellInsert>("Location", PropertyGridCellInsert.Bottom);
            string target = this.GetParameter<string>("RelativeTo");

            // The same resource template is filled twice, with the link name and then Planned or
            // Actual, giving one cell per date.
            PropertyGridDefinition.AddCell(this.Map, "Audit.Properties", location, target, String.Format(Properties.Resources.UIDefinition_PropertyGridCell_Element_Milestone_Definition, link, "Planned"), false);
            PropertyGridDefinition.AddCell(this.Map, "Audit.Properties", location, target, String.Format(Properties.Resources.UIDefinition_PropertyGridCell_Element_Milestone_Definition, link, "Actual"), false);
            DataGridCellDefaults.AddLinkedPath(this.Map, "DataGridCellDefaults.Audit", link, false);
        }

        private void UpdateAudits(LinkType link, UniqueKey milestoneUid)
        {
            Query query = new Query("AuditMilestone");
            // The audit linked to each AuditMilestone comes back under the key audit, which
            // row.Uids reads below.
            query.Properties.Add(new QueryPropertyGroup("AuditMilestone.Audit", "audit", true));
            query.Criteria.Add(new LinkedUidCriterion(milestoneUid, "AuditMilestone.Milestone"));
            QueryResult result = this.Map.ExecuteQuery(query);

            if (result.IsOk)
            {
                foreach (ResultRow row in result)
                {
                    EntityModel audit = this.Map.GetEntity(row.Uids["audit"]);
                    // The audit's link points at the AuditMilestone row itself, not at the
                    // milestone.
                    audit.Links[link.Mid].Value = row.Uid;
                }
            }
            else
                throw new TngException(String.Format("MapMilestone procedure could not execute query to fetch audit milestones for {0}", milestoneUid.ToString()), result.Errors);
        }
    }
}
