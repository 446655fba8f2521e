// Stand-in for the Lorlenia Tng agent: the three behavior plugins that customizations build through
// PluginFactory. It is not the real agent; each does the one piece of work its callers rely on.
using System;
using System.Linq;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Agent.Behaviors
{
    /// <summary>
    /// Points an Entity's or EntityProcess's LastCurrentAudit at the audit with the latest start
    /// date whose scope holds it (for an Entity, holds one of its processes).
    /// </summary>
    public class SetLastCurrentAudit
    {
        public void Update(EntityModel model)
        {
            Query query = new Query("Audit");
            ICriterion scope = new LinkedUidCriterion(model.Uid, "Audit.Scope");
            if (model.Mid == "Entity")
            {
                CriteriaGroup processes = new CriteriaGroup("Audit.Scope");
                processes.Add(new LinkedUidCriterion(model.Uid, "EntityProcess.Entity"));
                scope = processes;
            }
            query.Criteria.Add(scope);
            query.Properties.Add(new QueryProperty("Audit.StartDate") { SortOrder = 1 });

            QueryResult result = model.Map.ExecuteQuery(query);
            if (!result.IsOk)
            {
                throw new TngException(string.Format("SetLastCurrentAudit could not fetch the audits of {0}", model.Uid), result.Errors);
            }
            model.Links["LastCurrentAudit"].Value = result.Count == 0 ? null : result.Last().Uid;
        }
    }

    /// <summary>
    /// Refreshes the permission settings of one segmentation list; the stand-in reports it in the
    /// run's log.
    /// </summary>
    public class ApplyPermissionSetting
    {
        public void RefreshSegmentation(IEntityMap map, string mid)
        {
            QueryResult result = map.ExecuteQuery(new Query(mid, QueryType.Count));
            if (!result.IsOk)
            {
                throw new TngException(string.Format("ApplyPermissionSetting could not count {0}", mid), result.Errors);
            }
            EntityStore.Current.Log.Add(string.Format("permission settings refreshed for {0} ({1} records)", mid, result[0].Total));
        }
    }

    /// <summary>
    /// Creates the log record of an entity: a &lt;Mid&gt;_Log linked to it.
    /// </summary>
    public class SetLogEntity
    {
        public void Create(EntityModel entity)
        {
            EntityModel log = entity.Map.CreateEntity(Guid.NewGuid(), entity.Mid + "_Log");
            log.Links[TypeStore.Join(entity.Mid + "_Log", entity.Mid)].Value = entity.Uid;
        }
    }
}
