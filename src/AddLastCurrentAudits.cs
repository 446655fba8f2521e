/*
 * Applies the SetLastCurrentAudit behavior first to the entity named by the "uid" input, then to
 * each EntityProcess linked to it through EntityProcess.Entity.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class AddLastCurrentAudits : Procedure
    {
        protected override void Invoke()
        {
            var uid = (UniqueKey)InputParameters["uid"];
            SetLastCurrentAudit(uid);
            var entityProcessUids = QueryHelper.GetUids(Map, "EntityProcess", new LinkedUidCriterion(uid, "EntityProcess.Entity"));
            foreach (var entityProcessUid in entityProcessUids)
            {
                SetLastCurrentAudit(entityProcessUid);
            }
        }

        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        private void SetLastCurrentAudit(UniqueKey uid)
        {
            var model = Map.GetEntity(uid);
            var definition = PluginFactory.GetPlugin("Behaviors/SetLastCurrentAudit");
            var behavior = definition.BuildObject();
            // The behavior is built from its plugin definition, and its Update method is called by
            // reflection with the loaded model. Exceptions thrown inside Update therefore arrive
            // wrapped in a TargetInvocationException.
            behavior.GetType().GetMethod("Update").Invoke(behavior, new object[] { model });
        }
    }
}
