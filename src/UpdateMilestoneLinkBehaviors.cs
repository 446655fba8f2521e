/*
 * Points the "link" parameter of two fixed behaviors, one for WorkPlan and one for Step, at the
 * link named by the SignOff input parameter.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using Lorlenia.Tng.Customizations.Properties;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Procedure to update the ProcessMilestone link on the WorkPlan and Step
    /// </summary>
    public class UpdateMilestoneLinkBehaviors : Lorlenia.Tng.Core.Procedure
    {
        protected override void Invoke()
        {
            string signOff = GetParameter<string>("SignOff");
            // The same SignOff value is joined to each type, so each behavior names the link of
            // that name on its own type.
            BusinessRulesHelper.UpdateParameter(base.Map, "Behavior", new Guid(Resources.Behavior_UpdateMilestone_WorkPlan), "link", TypeStore.Join("WorkPlan", signOff));
            BusinessRulesHelper.UpdateParameter(base.Map, "Behavior", new Guid(Resources.Behavior_UpdateMilestone_Step), "link", TypeStore.Join("Step", signOff));
        }

        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
            
        }
    }
}
