/*
 * Queries every Entity with no criteria and runs AddLastCurrentAudits for each one by uid as a
 * separate procedure call. An exception from any call ends the run for the rest.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class RefreshLastCurrentAudits : Customization
    {
        protected override void DoWork()
        {
            var query = new Query("Entity");
            var result = EntityServiceHelper.ExecuteQuery(EntityService, query);

            foreach (var entityRow in result)
            {
                IDictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["uid"] = entityRow.Uid;
                EntityServiceHelper.ExecuteProcedure(EntityService, "AddLastCurrentAudits", parameters);
            }
        }
    }
}
