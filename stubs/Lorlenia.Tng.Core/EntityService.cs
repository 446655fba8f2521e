// Stand-in for the Lorlenia Tng host: the entity service, the entity map (a procedure's unit of
// work) and the entity models it hands out. It is not the real platform and runs no business rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Core
{
    public interface IEntityMap
    {
        UniqueKey UserUid { get; }

        EntityModel CreateEntity(Guid guid, string mid);

        EntityModel GetEntity(UniqueKey uid);

        void GetEntities(IEnumerable<UniqueKey> uids);

        void DeleteEntity(UniqueKey uid);

        void ReleaseEntity(UniqueKey uid);

        QueryResult ExecuteQuery(Query query);
    }

    /// <summary>
    /// Tracks the entities a procedure reads, creates, changes and deletes; Commit saves them all
    /// or, when any of them cannot be saved, none.
    /// </summary>
    public class EntityMap : IEntityMap
    {
        private readonly EntityStore store;
        private readonly List<EntityModel> models = new List<EntityModel>();

        internal EntityMap(EntityStore store)
        {
            this.store = store;
        }

        public UniqueKey UserUid { get { return this.store.User; } }

        internal EntityStore Store { get { return this.store; } }

        public EntityModel CreateEntity(Guid guid, string mid)
        {
            TypeStore.GetEntityType(mid);
            EntityModel model = new EntityModel(this, new UniqueKey(guid, mid), null);
            model.Uid.ChangeCue = UidChangeCue.Create;
            this.models.Add(model);
            return model;
        }

        /// <summary>
        /// A missing entity gives a model that is not OK, with one InvalidRead error.
        /// </summary>
        public EntityModel GetEntity(UniqueKey uid)
        {
            if (uid == null)
            {
                throw new TngException("An entity was asked for without a key");
            }

            EntityModel model = this.models.FirstOrDefault(m => m.Uid.Equals(uid));
            if (model == null)
            {
                Record record = this.store.Find(uid);
                model = new EntityModel(this, uid, record);
                if (record == null)
                {
                    model.Errors.Add(new Error("InvalidRead", string.Format("{0} could not be read", uid)));
                }
                this.models.Add(model);
            }
            return model;
        }

        public void GetEntities(IEnumerable<UniqueKey> uids)
        {
            foreach (UniqueKey uid in uids)
            {
                this.GetEntity(uid);
            }
        }

        public void DeleteEntity(UniqueKey uid)
        {
            this.GetEntity(uid).Uid.ChangeCue = UidChangeCue.Delete;
        }

        public void ReleaseEntity(UniqueKey uid)
        {
            this.models.RemoveAll(m => m.Uid.Equals(uid));
        }

        public QueryResult ExecuteQuery(Query query)
        {
            return QueryResult.Execute(this.store, query);
        }

        internal ErrorList Commit()
        {
            ErrorList errors = new ErrorList();
            foreach (EntityModel model in this.models.Where(m => m.IsDirty))
            {
                if (!model.IsOk)
                {
                    errors.AddRange(model.Errors);
                }
                else if (model.Created && this.store.Contains(model.Uid.Guid))
                {
                    errors.Add(new Error("Duplicate", string.Format("{0} already exists", model.Uid)));
                }
            }
            if (errors.Count > 0)
            {
                return errors;
            }

            List<EntityModel> saved = this.models.Where(m => m.IsDirty && m.Uid.ChangeCue != UidChangeCue.Delete).ToList();
            foreach (EntityModel model in saved.Where(m => m.Created))
            {
                this.store.Add(new Record(model.Uid));
            }
            foreach (EntityModel model in saved)
            {
                model.Apply(this.store.Find(model.Uid));
            }
            foreach (EntityModel model in this.models.Where(m => m.Uid.ChangeCue == UidChangeCue.Delete && !m.Created))
            {
                this.store.Remove(this.store.Find(model.Uid));
            }
            return errors;
        }
    }

    public class EntityModel
    {
        private readonly Dictionary<string, object> original = new Dictionary<string, object>();
        private readonly Dictionary<string, object> current = new Dictionary<string, object>();
        private readonly List<IEntityType> written = new List<IEntityType>();
        private readonly Record record;

        internal EntityModel(EntityMap map, UniqueKey uid, Record record)
        {
            this.Map = map;
            this.record = record;
            this.Uid = new UniqueKey(uid.Guid, uid.Mid);
            this.Errors = new ErrorList();
            this.Properties = new ModelIndexer<ElementModel>(name => new ElementModel(this, this.Resolve<PropertyType>(name)));
            this.Links = new ModelIndexer<LinkModel>(name => new LinkModel(this, this.Resolve<LinkType>(name)));
        }

        public UniqueKey Uid { get; private set; }

        public IEntityMap Map { get; private set; }

        public string Mid { get { return this.Uid.Mid; } }

        public bool IsOk { get { return this.Errors.Count == 0; } }

        public ErrorList Errors { get; private set; }

        public ModelIndexer<ElementModel> Properties { get; private set; }

        public ModelIndexer<LinkModel> Links { get; private set; }

        public ElementModel this[string mid]
        {
            get { return new ElementModel(this, this.Resolve<IEntityType>(mid)); }
        }

        internal bool Created
        {
            get { return this.record == null && this.IsOk; }
        }

        internal bool IsDirty
        {
            get { return this.written.Count > 0 || this.Created || this.Uid.ChangeCue == UidChangeCue.Delete; }
        }

        private T Resolve<T>(string name) where T : class, IEntityType
        {
            T element = TypeStore.ResolveElement(this.Mid, name) as T;
            if (element == null)
            {
                throw new TngException(string.Format("{0} is not a {1} of {2}", name, typeof(T).Name, this.Mid));
            }
            return element;
        }

        /// <summary>
        /// A property's value, or the list of a link's keys.
        /// </summary>
        internal object Read(IEntityType element)
        {
            object value;
            if (!this.current.TryGetValue(element.Name, out value))
            {
                LinkType link = element as LinkType;
                if (link != null)
                {
                    value = this.record == null ? new List<UniqueKey>() : ((EntityMap)this.Map).Store.LinkValues(this.record, link.Mid).ToList();
                    this.current[element.Name] = new List<UniqueKey>((List<UniqueKey>)value);
                }
                else
                {
                    value = this.record == null ? null : this.record.Get((PropertyType)element);
                    this.current[element.Name] = value;
                }
                this.original[element.Name] = value;
                value = this.current[element.Name];
            }
            return value;
        }

        internal void Write(IEntityType element, object value)
        {
            this.Read(element);
            this.current[element.Name] = value;
            if (!this.written.Contains(element))
            {
                this.written.Add(element);
            }
        }

        internal bool HasChanged(IEntityType element)
        {
            object now = this.Read(element);
            object before = this.original[element.Name];
            List<UniqueKey> keys = now as List<UniqueKey>;
            return keys != null ? !keys.SequenceEqual((List<UniqueKey>)before) : !object.Equals(now, before);
        }

        internal void EditLink(LinkType link, UniqueKey key, UidChangeCue cue)
        {
            List<UniqueKey> keys = new List<UniqueKey>((List<UniqueKey>)this.Read(link));
            keys.Remove(key);
            if (cue == UidChangeCue.Create)
            {
                if (!link.IsOneToMany)
                {
                    keys.Clear();
                }
                keys.Add(key);
            }
            this.Write(link, keys);
        }

        /// <summary>
        /// Saves the written elements into the record; a link that the other side stores is saved
        /// there.
        /// </summary>
        internal void Apply(Record target)
        {
            EntityStore store = ((EntityMap)this.Map).Store;
            foreach (IEntityType element in this.written)
            {
                LinkType link = element as LinkType;
                if (link == null)
                {
                    target.Properties[element.Name] = this.current[element.Name];
                    continue;
                }

                List<UniqueKey> keys = (List<UniqueKey>)this.current[element.Name];
                if (link.IsStored)
                {
                    target.Links[link.Name] = new List<UniqueKey>(keys);
                    continue;
                }

                List<UniqueKey> old = store.LinkValues(target, link.Mid).ToList();
                foreach (Record other in old.Except(keys).Select(store.Find).Where(r => r != null))
                {
                    other.Stored(link.Inverse).Remove(target.Key);
                }
                foreach (Record other in keys.Except(old).Select(store.Find).Where(r => r != null))
                {
                    if (!link.Inverse.IsOneToMany)
                    {
                        other.Stored(link.Inverse).Clear();
                    }
                    other.Stored(link.Inverse).Add(target.Key);
                }
            }
        }
    }

    public class ModelIndexer<T>
    {
        private readonly Func<string, T> get;

        internal ModelIndexer(Func<string, T> get)
        {
            this.get = get;
        }

        public T this[string mid]
        {
            get { return this.get(mid); }
        }
    }

    /// <summary>
    /// A property, or a link through EntityModel's own indexer, of one entity model.
    /// </summary>
    public class ElementModel
    {
        private readonly EntityModel model;
        private readonly IEntityType element;

        internal ElementModel(EntityModel model, IEntityType element)
        {
            this.model = model;
            this.element = element;
        }

        public object Value
        {
            get
            {
                object value = this.model.Read(this.element);
                List<UniqueKey> keys = value as List<UniqueKey>;
                return keys != null ? keys.FirstOrDefault() : value;
            }
            set
            {
                PropertyType property = this.element as PropertyType;
                if (property != null)
                {
                    this.model.Write(property, DataValues.Convert(value, property.DataType));
                }
                else
                {
                    this.model.Write(this.element, value == null ? new List<UniqueKey>() : new List<UniqueKey> { (UniqueKey)value });
                }
            }
        }

        public bool HasChanged
        {
            get { return this.model.HasChanged(this.element); }
        }
    }

    public class LinkModel
    {
        private readonly ElementModel element;

        internal LinkModel(EntityModel model, LinkType link)
        {
            this.element = new ElementModel(model, link);
        }

        public UniqueKey Value
        {
            get { return (UniqueKey)this.element.Value; }
            set { this.element.Value = value; }
        }

        public bool IsEmpty
        {
            get { return this.Value == null; }
        }
    }

    /// <summary>
    /// The host's entity service over one store: procedures are run by name from the customizations
    /// assembly, each with its own map that is committed when the procedure succeeds.
    /// </summary>
    public class EntityService : IEntityService
    {
        private readonly EntityStore store;
        private readonly Assembly procedures;

        public EntityService(EntityStore store, Assembly procedures)
        {
            this.store = store;
            this.procedures = procedures;
        }

        public ResponseMessage<ProcedureResult> ExecuteProcedures(RequestMessage<ProcedureCall> request)
        {
            return new ResponseMessage<ProcedureResult>(request.Items.Select(this.Execute));
        }

        private ProcedureResult Execute(ProcedureCall call)
        {
            try
            {
                string className = ProcedureStore.GetClassName(call.Name);
                Type type = this.procedures.GetTypes().FirstOrDefault(t => t.Name == className && typeof(Procedure).IsAssignableFrom(t) && !t.IsAbstract);
                if (type == null)
                {
                    throw new TngException(string.Format("No procedure class {0} for procedure {1}", className, call.Name));
                }

                EntityMap map = new EntityMap(this.store);
                ProcedureResult result = new ProcedureResult(((Procedure)Activator.CreateInstance(type)).Execute(map, call.Parameters));
                result.Errors.AddRange(map.Commit());
                return result;
            }
            catch (Exception exception)
            {
                ProcedureResult result = new ProcedureResult(new Dictionary<string, object>());
                result.Errors.AddRange(ErrorList.From(exception));
                return result;
            }
        }

        public ResponseMessage<QueryResult> ExecuteQueries(RequestMessage<Query> request)
        {
            return new ResponseMessage<QueryResult>(request.Items.Select(query => QueryResult.Execute(this.store, query)));
        }

        public ResponseMessage<GetResult> ExecuteGets(RequestMessage<GetCall> request)
        {
            return new ResponseMessage<GetResult>(request.Items.Select(call =>
            {
                GetResult result = new GetResult();
                Record record = this.store.Find(call.Uid);
                if (record == null)
                {
                    result.Errors.Add(new Error("InvalidRead", string.Format("{0} could not be read", call.Uid)));
                    return result;
                }

                EntityState state = new EntityState(record.Key);
                foreach (PropertyType property in record.Type.Properties)
                {
                    state.Properties[property.Mid].Value.Set(record.Get(property));
                }
                result.Entities.Add(state);
                return result;
            }));
        }

        /// <summary>
        /// Update, Merge and NoAssign update an existing entity, Remove and Delete delete it and
        /// Create creates it; a link value's Create and Delete add and remove it.
        /// </summary>
        public ResponseMessage<EntityState> SaveEntities(RequestMessage<EntityState> request)
        {
            return new ResponseMessage<EntityState>(request.Items.Select(state =>
            {
                EntityState result = new EntityState(state.Uid);
                try
                {
                    EntityMap map = new EntityMap(this.store);
                    UidChangeCue cue = state.Uid.ChangeCue;
                    if (cue == UidChangeCue.None)
                    {
                        throw new TngException(string.Format("{0} carries no change cue", state.Uid));
                    }
                    EntityModel model = cue == UidChangeCue.Create ? map.CreateEntity(state.Uid.Guid, state.Uid.Mid) : map.GetEntity(state.Uid);
                    if (cue == UidChangeCue.Remove || cue == UidChangeCue.Delete)
                    {
                        map.DeleteEntity(state.Uid);
                    }
                    foreach (var property in state.Properties.Items)
                    {
                        model.Properties[property.Key].Value = property.Value.Value.Get();
                    }
                    foreach (var link in state.Links.Items)
                    {
                        foreach (var value in link.Value.Values)
                        {
                            model.EditLink(TypeStore.GetLinkType(link.Key), value.Key, value.Value);
                        }
                    }
                    result.Errors.AddRange(map.Commit());
                }
                catch (Exception exception)
                {
                    result.Errors.AddRange(ErrorList.From(exception));
                }
                return result;
            }));
        }
    }
}
