// Stand-in for the Lorlenia Tng host: queries and their results, run against the stand-in's store.
// It is not the real platform's query engine.
using System;
using System.Collections.Generic;
using System.Linq;
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Messaging
{
    public enum QueryType
    {
        Select,
        Count
    }

    public class QueryProperty
    {
        public QueryProperty(string mid)
            : this(mid, mid)
        {
        }

        internal QueryProperty(string mid, string alias)
        {
            this.Mid = mid;
            this.Alias = alias;
        }

        public string Mid { get; private set; }

        public string Alias { get; private set; }

        public int SortOrder { get; set; }
    }

    /// <summary>
    /// The records reached through a link path, one result row each, under an alias.
    /// </summary>
    public class QueryPropertyGroup
    {
        public QueryPropertyGroup(string linkPath, string alias, bool optional)
        {
            this.LinkPath = linkPath;
            this.Alias = alias;
            this.Optional = optional;
        }

        public string LinkPath { get; private set; }

        public string Alias { get; private set; }

        public bool Optional { get; private set; }

        public static QueryPropertyGroup BuildFromPath(string path, string alias, bool optional)
        {
            return new QueryPropertyGroup(path, alias, optional);
        }
    }

    public class QueryPropertyCollection
    {
        internal readonly List<QueryProperty> Properties = new List<QueryProperty>();
        internal readonly List<QueryPropertyGroup> Groups = new List<QueryPropertyGroup>();

        public void Add(QueryPropertyGroup group)
        {
            this.Groups.Add(group);
        }

        public void Add(QueryProperty property)
        {
            this.Properties.Add(property);
        }

        public void Add(string mid, string alias)
        {
            this.Properties.Add(new QueryProperty(mid, alias));
        }
    }

    public class Query
    {
        public Query(string mid)
            : this(mid, QueryType.Select)
        {
        }

        public Query(string mid, QueryType type)
        {
            this.Mid = mid;
            this.Type = type;
            this.Criteria = new CriteriaGroup();
            this.Properties = new QueryPropertyCollection();
        }

        public string Mid { get; private set; }

        public QueryType Type { get; private set; }

        public CriteriaGroup Criteria { get; private set; }

        public QueryPropertyCollection Properties { get; private set; }

        public int Page { get; set; }

        public int PageSize { get; set; }
    }

    public class ResultRow
    {
        internal ResultRow(UniqueKey uid)
        {
            this.Uid = uid;
            this.Uids = new Dictionary<string, UniqueKey>();
            this.Cells = new Dictionary<string, IValue>();
        }

        public UniqueKey Uid { get; private set; }

        /// <summary>
        /// The uid of each requested group's record; null where an optional group's link is empty.
        /// </summary>
        public Dictionary<string, UniqueKey> Uids { get; private set; }

        public IValue this[string alias]
        {
            get { return this.Cells[alias]; }
        }

        public int Total { get; internal set; }

        internal Dictionary<string, IValue> Cells { get; private set; }
    }

    public class QueryResult : List<ResultRow>
    {
        internal QueryResult(string queryId)
        {
            this.QueryId = queryId;
            this.IsOk = true;
            this.Errors = new ErrorList();
            this.Groups = new List<string>();
        }

        public string QueryId { get; private set; }

        public bool IsOk { get; internal set; }

        public ErrorList Errors { get; private set; }

        public List<string> Groups { get; private set; }

        public IList<UniqueKey> GetUids()
        {
            return this.Select(row => row.Uid).ToList();
        }

        /// <summary>
        /// Runs a query on the committed data; a failure makes the result not OK rather than throw.
        /// </summary>
        internal static QueryResult Execute(EntityStore store, Query query)
        {
            QueryResult result = new QueryResult(query.Mid);
            try
            {
                EntityType entity = TypeStore.GetEntityType(query.Mid);
                List<KeyValuePair<Record, ResultRow>> rows = store.Records(entity.Mid)
                    .Where(record => query.Criteria.Holds(record, store))
                    .Select(record => new KeyValuePair<Record, ResultRow>(record, new ResultRow(record.Key)))
                    .ToList();

                foreach (QueryPropertyGroup group in query.Properties.Groups)
                {
                    result.Groups.Add(group.Alias);
                    rows = rows.SelectMany(row => Expand(store, row, group)).ToList();
                }

                foreach (QueryProperty property in query.Properties.Properties)
                {
                    PropertyType type = TypeStore.GetPropertyType(property.Mid);
                    foreach (KeyValuePair<Record, ResultRow> row in rows)
                    {
                        row.Value.Cells[property.Alias] = new TypedValue(type.DataType, row.Key.Get(type));
                    }
                }

                foreach (QueryProperty property in query.Properties.Properties.Where(p => p.SortOrder > 0).OrderByDescending(p => p.SortOrder))
                {
                    PropertyType type = TypeStore.GetPropertyType(property.Mid);
                    rows = rows.OrderBy(row => row.Key.Get(type), Comparer<object>.Default).ToList();
                }

                IEnumerable<ResultRow> selected = rows.Select(row => row.Value);
                if (query.PageSize > 0)
                {
                    selected = selected.Skip((Math.Max(query.Page, 1) - 1) * query.PageSize).Take(query.PageSize);
                }

                if (query.Type == QueryType.Count)
                {
                    result.Add(new ResultRow(null) { Total = selected.Count() });
                }
                else
                {
                    result.AddRange(selected);
                }
            }
            catch (Exception exception)
            {
                result.Clear();
                result.IsOk = false;
                result.Errors.AddRange(ErrorList.From(exception));
            }
            return result;
        }

        private static IEnumerable<KeyValuePair<Record, ResultRow>> Expand(EntityStore store, KeyValuePair<Record, ResultRow> row, QueryPropertyGroup group)
        {
            List<UniqueKey> targets = store.FollowKeys(row.Key, group.LinkPath).ToList();
            if (targets.Count == 0 && group.Optional)
            {
                targets.Add(null);
            }
            foreach (UniqueKey target in targets)
            {
                ResultRow copy = new ResultRow(row.Value.Uid);
                foreach (var pair in row.Value.Uids)
                {
                    copy.Uids.Add(pair.Key, pair.Value);
                }
                copy.Uids.Add(group.Alias, target);
                yield return new KeyValuePair<Record, ResultRow>(row.Key, copy);
            }
        }
    }
}
