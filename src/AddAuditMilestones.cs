/*
 * Makes sure an audit has one AuditMilestone record for each milestone that applies to it. Invoke
 * loads the audit named by the "uid" input from the procedure's Map. It then runs GetMilestones
 * for the active milestones that match the audit's type, and GetAuditMilestones for the records
 * already linked to the audit. It creates records only for milestones that have no match. Both
 * queries throw a TngException when they fail, so nothing is created unless both succeed.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class AddAuditMilestones : Procedure
    {
        protected override void Invoke()
        {
            var uid = (UniqueKey)InputParameters["uid"];
            var audit = Map.GetEntity(uid);

            // get milestones
            var milestones = GetMilestones(audit);

            // get existing audit milestones
            var auditMilestones = GetAuditMilestones(audit);

            // initialize all missing audit milestones
            foreach (var milestone in milestones)
            {
                // Each milestone is checked against every existing record through the milestone
                // uid that the query returns under the "milestone" alias. For example, with
                // milestones A, B and C and one existing record for A, only B and C get new
                // records.
                var exists = false;

                foreach (var auditMilestone in auditMilestones)
                {
                    if (Equals(milestone.Uid, auditMilestone.Uids["milestone"]))
                    {
                        exists = true;
                    }
                }

                if (!exists)
                {
                    var auditMilestone = Map.CreateEntity(Guid.NewGuid(), "AuditMilestone");
                    auditMilestone.Links["AuditMilestone.Audit"].Value = audit.Uid;
                    auditMilestone.Links["AuditMilestone.Milestone"].Value = milestone.Uid;

                    // A milestone with a mapping names a link on the audit, through the Mid of the
                    // mapped type. That link is pointed at the new record, so the audit refers to
                    // it directly.
                    if (!Equals(milestone.Uids["mapping"], null))
                    {
                        var linkName = TypeStore.GetType(milestone.Uids["mapping"]).Mid;
                        audit.Links[linkName].Value = auditMilestone.Uid;
                    }

                    // New records start with CalendarDate.Empty for both dates and an empty string
                    // for comments, not with unset values.
                    auditMilestone.Properties["AuditMilestone.PlannedDate"].Value = CalendarDate.Empty;
                    auditMilestone.Properties["AuditMilestone.ActualDate"].Value = CalendarDate.Empty;
                    auditMilestone.Properties["AuditMilestone.Comments"].Value = string.Empty;
                }
            }
        }

        /// <summary>
        /// The procedure produces no output parameters.
        /// </summary>
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        /// <summary>
        /// Returns the audit's existing AuditMilestone rows. Each row carries its linked milestone
        /// under the "milestone" alias that Invoke compares against.
        /// </summary>
        private QueryResult GetAuditMilestones(EntityModel audit)
        {
            var query = new Query("AuditMilestone");
            query.Properties.Add(new QueryPropertyGroup("AuditMilestone.Milestone", "milestone", true));
            query.Criteria.Add(new LinkedUidCriterion(audit.Uid, "AuditMilestone.Audit"));

            var result = audit.Map.ExecuteQuery(query);
            if (result.IsOk)
            {
                return result;
            }

            const string message = "AddAuditMilestones procedure could not execute query to get audit milestones for {0}";
            throw new TngException(string.Format(message, audit.Uid), result.Errors);
        }

        private QueryResult GetMilestones(EntityModel audit)
        {
            var query = new Query("Milestone");
            query.Properties.Add(new QueryPropertyGroup("Milestone.Mapping", "mapping", true));
            // Sort order 1 on Milestone.Order returns milestones in their configured order, so new
            // records are created in that order.
            query.Properties.Add(new QueryProperty("Milestone.Order") { SortOrder = 1 });
            query.Criteria.Add(new ComparisonCriterion("Milestone.Active", true));

            // add audit type criteria
            ICriterion criterion = new OrphanCriterion("Milestone.AuditTypes");

            // Without an audit type, only the orphan criterion on Milestone.AuditTypes applies.
            // With a type, that criterion is grouped with an Or criterion for milestones linked to
            // the type, so both sets are returned.
            if (!audit.Links["Audit.Type"].IsEmpty)
            {
                var group = new CriteriaGroup();
                group.Add(criterion);
                group.Add(new LinkedUidCriterion(audit.Links["Audit.Type"].Value, "Milestone.AuditTypes", LogicalOperator.Or));
                criterion = group;
            }

            query.Criteria.Add(criterion);

            var result = audit.Map.ExecuteQuery(query);
            if (result.IsOk)
            {
                return result;
            }

            const string message = "AddAuditMilestones procedure could not execute query to get milestones for {0}";
            throw new TngException(string.Format(message, audit.Uid), result.Errors);
        }
    }
}
