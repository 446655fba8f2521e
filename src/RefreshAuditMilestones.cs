/*
 * Runs the AddAuditMilestones procedure, one service request at a time, for each audit matched by
 * the draft-or-open state criteria and the orphan criterion on Audit.OfflineCheckOut.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class RefreshAuditMilestones : Customization
    {
        protected override void DoWork()
        {
            var query = new Query("Audit");
            query.Criteria.Add(new LinkedUidCriterion(AuditState.Draft, "Audit.AuditState"));
            query.Criteria.Add(new LinkedUidCriterion(AuditState.Open, "Audit.AuditState"), LogicalOperator.Or);
            query.Criteria.Add(new OrphanCriterion("Audit.OfflineCheckOut"));
            var result = EntityServiceHelper.ExecuteQuery(EntityService, query);

            foreach (var row in result)
            {
                IDictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["uid"] = row.Uid;
                // A failing audit throws from the helper and ends the loop, so the audits after it
                // are not processed.
                EntityServiceHelper.ExecuteProcedure(EntityService, "AddAuditMilestones", parameters);
            }
        }
    }
}
