// Stand-in for the Lorlenia Tng host: the entity service's request and response messages and the
// detached entity state that saves carry. It is not the real platform's messaging.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorlenia.Tng.Messaging
{
    public class RequestMessage<T>
    {
        public RequestMessage(IEnumerable<T> items)
        {
            this.Items = items.ToList();
        }

        public List<T> Items { get; private set; }
    }

    public class ResponseMessage<T>
    {
        internal ResponseMessage(IEnumerable<T> payload)
        {
            this.Payload = payload.ToList();
        }

        public List<T> Payload { get; private set; }
    }

    public class ProcedureCall
    {
        public ProcedureCall(string name)
        {
            this.Name = name;
            this.Parameters = new Dictionary<string, object>();
        }

        public string Name { get; private set; }

        public IDictionary<string, object> Parameters { get; private set; }
    }

    public class GetCall
    {
        public GetCall(UniqueKey uid)
        {
            this.Uid = uid;
        }

        public UniqueKey Uid { get; private set; }
    }

    [Serializable]
    public class FaultList : List<string>
    {
    }

    public abstract class ServiceResult
    {
        protected ServiceResult()
        {
            this.Errors = new ErrorList();
            this.Faults = new FaultList();
        }

        public bool IsOk { get { return this.Errors.Count == 0; } }

        public ErrorList Errors { get; private set; }

        public bool HasFaults { get { return this.Faults.Count > 0; } }

        public FaultList Faults { get; private set; }
    }

    public class ProcedureResult : ServiceResult
    {
        internal ProcedureResult(IDictionary<string, object> parameters)
        {
            this.Parameters = parameters;
        }

        /// <summary>
        /// Exactly what the procedure's GetOutputParameters added.
        /// </summary>
        public IDictionary<string, object> Parameters { get; private set; }
    }

    public class GetResult : ServiceResult
    {
        internal GetResult()
        {
            this.Entities = new List<EntityState>();
        }

        public List<EntityState> Entities { get; private set; }
    }

    public interface IEntityService
    {
        ResponseMessage<ProcedureResult> ExecuteProcedures(RequestMessage<ProcedureCall> request);

        ResponseMessage<QueryResult> ExecuteQueries(RequestMessage<Query> request);

        ResponseMessage<GetResult> ExecuteGets(RequestMessage<GetCall> request);

        ResponseMessage<EntityState> SaveEntities(RequestMessage<EntityState> request);
    }

    /// <summary>
    /// A detached entity: the properties and link values it carries, and in its key's change cue
    /// what a save does with them.
    /// </summary>
    public class EntityState : ServiceResult
    {
        public EntityState(UniqueKey uid)
        {
            this.Uid = new UniqueKey(uid.Guid, uid.Mid);
            this.Properties = new StateCollection<StateProperty>(uid.Mid, () => new StateProperty());
            this.Links = new StateCollection<StateLink>(uid.Mid, () => new StateLink());
        }

        public UniqueKey Uid { get; private set; }

        public string Mid { get { return this.Uid.Mid; } }

        public StateCollection<StateProperty> Properties { get; private set; }

        public StateCollection<StateLink> Links { get; private set; }
    }

    public class StateCollection<T>
    {
        private readonly string mid;
        private readonly Func<T> create;
        internal readonly Dictionary<string, T> Items = new Dictionary<string, T>();

        internal StateCollection(string mid, Func<T> create)
        {
            this.mid = mid;
            this.create = create;
        }

        public T this[string mid]
        {
            get
            {
                string key = this.Normalize(mid);
                T item;
                if (!this.Items.TryGetValue(key, out item))
                {
                    item = this.create();
                    this.Items.Add(key, item);
                }
                return item;
            }
        }

        public bool Contains(string mid)
        {
            return this.Items.ContainsKey(this.Normalize(mid));
        }

        private string Normalize(string name)
        {
            return TypeStore.ResolveElement(this.mid, name).Mid;
        }
    }

    public class StateProperty
    {
        public IValue Value { get; } = new TypedValue("object", null);
    }

    public class StateLink
    {
        public Dictionary<UniqueKey, UidChangeCue> Values { get; } = new Dictionary<UniqueKey, UidChangeCue>();
    }
}
