/*
 * Moves UIView records between matching Universe and Client documents according to the "mode"
 * parameter. Multi moves views from each of eighteen Universe documents to the Client document
 * with the same suffix, and any other mode moves them back. MoveViews relinks each view's
 * UIView.Document to the target through the procedure's Map. Only views linked to the source
 * document are queried, so running the same mode twice finds nothing left to move.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class UpdateClientModeViews : Procedure
    {
        protected override void Invoke()
        {
            var mode = this.GetParameter<string>("mode");

            // The two lists hold the same eighteen pairs with source and target swapped. The modes
            // stay reversible only while each pair in one list has its mirror in the other.
            if (mode == "Multi")
            {
                this.MoveViews("Universe.OrgUnit.Document", "Client.OrgUnit.Document");
                this.MoveViews("Universe.Universe.Document", "Client.Universe.Document");
                this.MoveViews("Universe.PlanningPeriod.Document", "Client.PlanningPeriod.Document");
                this.MoveViews("Universe.PlanningRisk.Document", "Client.PlanningRisk.Document");
                this.MoveViews("Universe.Audit.Document", "Client.Audit.Document");
                this.MoveViews("Universe.Incident.Document", "Client.Incident.Document");
                this.MoveViews("Universe.Contact.Document", "Client.Contact.Document");
                this.MoveViews("Universe.RiskExposure.Document", "Client.RiskExposure.Document");
                this.MoveViews("Universe.ControlCoverage.Document", "Client.ControlCoverage.Document");
                this.MoveViews("Universe.RiskHeatMap.Document", "Client.RiskHeatMap.Document");
                this.MoveViews("Universe.ControlHeatMap.Document", "Client.ControlHeatMap.Document");
                this.MoveViews("Universe.IncidentTracker.Document", "Client.IncidentTracker.Document");
                this.MoveViews("Universe.ActionTracker.Document", "Client.ActionTracker.Document");
                this.MoveViews("Universe.Analysis.Document", "Client.Analysis.Document");
                this.MoveViews("Universe.Attachment.Document", "Client.Attachment.Document");
                this.MoveViews("Universe.KeyIssue.Document", "Client.KeyIssue.Document");
                this.MoveViews("Universe.AuditCoverage.Document", "Client.AuditCoverage.Document");
                this.MoveViews("Universe.Action.Document", "Client.Action.Document");
            }
            else
            {
                this.MoveViews("Client.OrgUnit.Document", "Universe.OrgUnit.Document");
                this.MoveViews("Client.Universe.Document", "Universe.Universe.Document");
                this.MoveViews("Client.PlanningPeriod.Document", "Universe.PlanningPeriod.Document");
                this.MoveViews("Client.PlanningRisk.Document", "Universe.PlanningRisk.Document");
                this.MoveViews("Client.Audit.Document", "Universe.Audit.Document");
                this.MoveViews("Client.Incident.Document", "Universe.Incident.Document");
                this.MoveViews("Client.Contact.Document", "Universe.Contact.Document");
                this.MoveViews("Client.RiskExposure.Document", "Universe.RiskExposure.Document");
                this.MoveViews("Client.ControlCoverage.Document", "Universe.ControlCoverage.Document");
                this.MoveViews("Client.RiskHeatMap.Document", "Universe.RiskHeatMap.Document");
                this.MoveViews("Client.ControlHeatMap.Document", "Universe.ControlHeatMap.Document");
                this.MoveViews("Client.IncidentTracker.Document", "Universe.IncidentTracker.Document");
                this.MoveViews("Client.ActionTracker.Document", "Universe.ActionTracker.Document");
                this.MoveViews("Client.Analysis.Document", "Universe.Analysis.Document");
                this.MoveViews("Client.Attachment.Document", "Universe.Attachment.Document");
                this.MoveViews("Client.KeyIssue.Document", "Universe.KeyIssue.Document");
                this.MoveViews("Client.AuditCoverage.Document", "Universe.AuditCoverage.Document");
                this.MoveViews("Client.Action.Document", "Universe.Action.Document");
            }
        }

        /// <summary>
        /// Resolves both document names to uids through UIDefinitionStore and queries every UIView
        /// whose UIView.Document link is the source. Each row is then loaded from the Map and its
        /// link set to the target. For example, with three views on Universe.Audit.Document, those
        /// three are relinked to Client.Audit.Document and other documents' views are untouched. A
        /// source with no views changes nothing.
        /// </summary>
        private void MoveViews(string fromDocument, string toDocument)
        {
            var from = UIDefinitionStore.GetUid(fromDocument);
            var to = UIDefinitionStore.GetUid(toDocument);
            
            var query = new Query("UIView");
            query.Criteria.Add(new LinkedUidCriterion(from, "UIView.Document"));

            // The query rows only supply uids. The change is made on entity models loaded from the
            // same Map, not on the rows themselves.
            var result = this.Map.ExecuteQuery(query);
            foreach (var row in result)
            {
                var model = this.Map.GetEntity(row.Uid);
                model["UIView.Document"].Value = to;
            }
        }

        /// <summary>
        /// The procedure returns no output parameters.
        /// </summary>
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }
    }
}
