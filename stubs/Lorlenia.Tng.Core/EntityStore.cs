// Stand-in for the Lorlenia Tng host: the in-memory entity store behind one data file (see the
// README for its form), with what a run changed. It is not the real platform's database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Core
{
    /// <summary>
    /// One stored entity: its property values and the values of the links it declares, by short
    /// name.
    /// </summary>
    public class Record
    {
        internal Record(UniqueKey key)
        {
            this.Key = new UniqueKey(key.Guid, key.Mid);
            this.Type = TypeStore.GetEntityType(key.Mid);
            this.Properties = new Dictionary<string, object>();
            this.Links = new Dictionary<string, List<UniqueKey>>();
        }

        public UniqueKey Key { get; private set; }

        public EntityType Type { get; private set; }

        public Dictionary<string, object> Properties { get; private set; }

        public Dictionary<string, List<UniqueKey>> Links { get; private set; }

        public object Get(PropertyType property)
        {
            object value;
            return this.Properties.TryGetValue(property.Name, out value) ? value : null;
        }

        internal List<UniqueKey> Stored(LinkType link)
        {
            List<UniqueKey> values;
            if (!this.Links.TryGetValue(link.Name, out values))
            {
                values = new List<UniqueKey>();
                this.Links.Add(link.Name, values);
            }
            return values;
        }

        internal Record Clone()
        {
            Record clone = new Record(this.Key);
            foreach (var pair in this.Properties)
            {
                clone.Properties.Add(pair.Key, pair.Value);
            }
            foreach (var pair in this.Links)
            {
                clone.Links.Add(pair.Key, new List<UniqueKey>(pair.Value));
            }
            return clone;
        }

        /// <summary>
        /// Each property and stored link with a value, as written in a data file.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, string>> Describe()
        {
            foreach (PropertyType property in this.Type.Properties)
            {
                string text = DataValues.Format(this.Get(property));
                if (text != null)
                {
                    yield return new KeyValuePair<string, string>(property.Name, text);
                }
            }
            foreach (LinkType link in this.Type.LinkList.Where(l => l.IsStored))
            {
                List<UniqueKey> values;
                if (this.Links.TryGetValue(link.Name, out values) && values.Count > 0)
                {
                    yield return new KeyValuePair<string, string>(link.Name, string.Join(" ", values.Select(EntityStore.FormatKey)));
                }
            }
        }
    }

    /// <summary>
    /// The host's data: records in file order, configuration settings, the current user, and the
    /// notifications and log lines of a run. The host's stores read the current one.
    /// </summary>
    public class EntityStore
    {
        private readonly List<Record> records = new List<Record>();
        private readonly Dictionary<Guid, Record> byGuid = new Dictionary<Guid, Record>();
        private readonly List<XElement> settings = new List<XElement>();

        public static EntityStore Current { get; set; }

        public string FilePath { get; private set; }

        public UniqueKey User { get; private set; }

        public List<string> Notifications { get; } = new List<string>();

        public List<string> Log { get; } = new List<string>();

        public static EntityStore Load(string path)
        {
            EntityStore store = new EntityStore { FilePath = Path.GetFullPath(path) };
            XElement root = XElement.Load(path);
            store.User = root.Attribute("User") == null ? null : new UniqueKey((string)root.Attribute("User"), "Person");

            foreach (XElement element in root.Elements())
            {
                if (element.Name.LocalName == "Setting")
                {
                    store.settings.Add(element);
                    continue;
                }

                Record record = new Record(new UniqueKey((string)element.Attribute("Guid"), element.Name.LocalName));
                IEnumerable<KeyValuePair<string, string>> values = element.Attributes().Where(a => a.Name != "Guid")
                    .Select(a => new KeyValuePair<string, string>(a.Name.LocalName, a.Value))
                    .Concat(element.Elements().Select(e => new KeyValuePair<string, string>(e.Name.LocalName, e.Value)));
                foreach (var pair in values)
                {
                    IEntityType type = TypeStore.ResolveElement(record.Type.Mid, pair.Key);
                    PropertyType property = type as PropertyType;
                    if (property != null)
                    {
                        record.Properties[property.Name] = DataValues.Parse(pair.Value, property.DataType);
                    }
                    else
                    {
                        LinkType link = (LinkType)type;
                        record.Stored(link).AddRange(pair.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(text => ParseKey(text, link.Target)));
                    }
                }
                store.Add(record);
            }
            return store;
        }

        public void Save(string path)
        {
            XElement root = new XElement("Tng");
            if (this.User != null)
            {
                root.Add(new XAttribute("User", this.User.Guid));
            }
            root.Add(this.settings);
            foreach (Record record in this.records)
            {
                XElement element = new XElement(record.Type.Mid, new XAttribute("Guid", record.Key.Guid));
                foreach (var pair in record.Describe())
                {
                    if (pair.Value.IndexOfAny(new[] { '<', '\n' }) >= 0)
                    {
                        element.Add(new XElement(pair.Key, pair.Value));
                    }
                    else
                    {
                        element.Add(new XAttribute(pair.Key, pair.Value));
                    }
                }
                root.Add(element);
            }
            root.Save(path);
        }

        /// <summary>
        /// A link to a metadata type holds the type's mid; any other link holds the target's guid.
        /// </summary>
        internal static string FormatKey(UniqueKey key)
        {
            return key.Mid == "EntityType" || key.Mid == "PropertyType" || key.Mid == "LinkType"
                ? TypeStore.GetType(key).Mid
                : key.Guid.ToString();
        }

        private static UniqueKey ParseKey(string text, EntityType target)
        {
            Guid guid;
            return Guid.TryParse(text, out guid) ? new UniqueKey(guid, target.Mid) : TypeStore.GetType(text).GetUid();
        }

        public string GetSetting(string section, string name)
        {
            XElement setting = this.settings.LastOrDefault(s => (string)s.Attribute("Section") == section && (string)s.Attribute("Name") == name);
            return setting == null ? null : setting.Value;
        }

        public Record Find(UniqueKey key)
        {
            Record record;
            return key != null && this.byGuid.TryGetValue(key.Guid, out record) && record.Key.Mid == key.Mid ? record : null;
        }

        public IEnumerable<Record> Records(string mid)
        {
            return this.records.Where(record => record.Key.Mid == mid);
        }

        internal bool Contains(Guid guid)
        {
            return this.byGuid.ContainsKey(guid);
        }

        internal void Add(Record record)
        {
            if (this.Contains(record.Key.Guid))
            {
                throw new TngException(string.Format("{0} already exists", record.Key));
            }
            this.records.Add(record);
            this.byGuid.Add(record.Key.Guid, record);
        }

        /// <summary>
        /// Removes a record and every link value that points at it.
        /// </summary>
        internal void Remove(Record record)
        {
            this.records.Remove(record);
            this.byGuid.Remove(record.Key.Guid);
            foreach (Record other in this.records)
            {
                foreach (List<UniqueKey> values in other.Links.Values)
                {
                    values.RemoveAll(key => key.Guid == record.Key.Guid);
                }
            }
        }

        /// <summary>
        /// The keys a link of the record holds, whichever side stores it.
        /// </summary>
        public IEnumerable<UniqueKey> LinkValues(Record record, string linkMid)
        {
            LinkType link = (LinkType)TypeStore.ResolveElement(record.Type.Mid, linkMid);
            if (link.IsStored)
            {
                List<UniqueKey> values;
                return record.Links.TryGetValue(link.Name, out values) ? values.ToList() : new List<UniqueKey>();
            }
            return this.Records(link.Target.Mid).Where(other => other.Links.ContainsKey(link.Inverse.Name)
                && other.Links[link.Inverse.Name].Contains(record.Key)).Select(other => other.Key).ToList();
        }

        /// <summary>
        /// The keys at the end of a path of links separated by backslashes.
        /// </summary>
        public IEnumerable<UniqueKey> FollowKeys(Record record, string path)
        {
            string[] steps = path.Split('\\');
            IEnumerable<Record> current = new[] { record };
            for (int i = 0; i < steps.Length - 1; i++)
            {
                string step = steps[i];
                current = current.SelectMany(r => this.LinkValues(r, step)).Select(this.Find).Where(r => r != null).ToList();
            }
            return current.SelectMany(r => this.LinkValues(r, steps[steps.Length - 1])).Distinct().ToList();
        }

        public IEnumerable<Record> Follow(Record record, string path)
        {
            return this.FollowKeys(record, path).Select(this.Find).Where(r => r != null).ToList();
        }

        internal Dictionary<Guid, Record> Snapshot()
        {
            return this.records.ToDictionary(record => record.Key.Guid, record => record.Clone());
        }

        /// <summary>
        /// One line per change since the snapshot: created, updated and deleted records, then the
        /// committed notifications and the log.
        /// </summary>
        public IEnumerable<string> Changes(Dictionary<Guid, Record> before)
        {
            foreach (Record record in this.records.Where(r => !before.ContainsKey(r.Key.Guid)))
            {
                yield return string.Format("created {0} {1}", record.Key, string.Join(" ", record.Describe().Select(p => p.Key + "=" + Quote(p.Value))));
            }
            foreach (Record record in this.records.Where(r => before.ContainsKey(r.Key.Guid)))
            {
                Dictionary<string, string> old = before[record.Key.Guid].Describe().ToDictionary(p => p.Key, p => p.Value);
                Dictionary<string, string> now = record.Describe().ToDictionary(p => p.Key, p => p.Value);
                List<string> changes = old.Keys.Union(now.Keys)
                    .Where(name => !old.ContainsKey(name) || !now.ContainsKey(name) || old[name] != now[name])
                    .Select(name => string.Format("{0}: {1} -> {2}", name, Quote(old.ContainsKey(name) ? old[name] : null), Quote(now.ContainsKey(name) ? now[name] : null)))
                    .ToList();
                if (changes.Count > 0)
                {
                    yield return string.Format("updated {0} {1}", record.Key, string.Join(" ", changes));
                }
            }
            foreach (Record record in before.Values.Where(r => !this.byGuid.ContainsKey(r.Key.Guid)))
            {
                yield return string.Format("deleted {0}", record.Key);
            }
            foreach (string line in this.Notifications)
            {
                yield return line;
            }
            foreach (string line in this.Log)
            {
                yield return "log: " + line;
            }
        }

        internal static string Quote(string text)
        {
            if (text != null && text.Length > 60)
            {
                text = text.Substring(0, 57) + "...";
            }
            text = text == null ? null : text.Replace("\n", "\\n");
            return text == null ? "(none)" : text.Length == 0 || text.Any(char.IsWhiteSpace) ? "\"" + text + "\"" : text;
        }
    }
}
