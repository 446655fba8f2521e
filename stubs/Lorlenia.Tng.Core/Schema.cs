// Stand-in for the Lorlenia Tng host: the type store over the stand-in's schema (Schema.xml). It is
// not the real platform's metadata; it covers the types that the customizations in src/ touch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Lorlenia.Tng.Messaging
{
    public enum EntityCachedType
    {
        None,
        Cached
    }

    public interface IEntityType
    {
        string Mid { get; }

        string Name { get; }

        EntityType Entity { get; }

        UniqueKey GetUid();
    }

    public class EntityType : IEntityType
    {
        internal readonly List<PropertyType> PropertyList = new List<PropertyType>();
        internal readonly List<LinkType> LinkList = new List<LinkType>();

        internal EntityType(string mid, bool cached)
        {
            this.Mid = mid;
            this.CachedType = cached ? EntityCachedType.Cached : EntityCachedType.None;
        }

        public string Mid { get; private set; }

        public string Name { get { return this.Mid; } }

        public EntityType Entity { get { return this; } }

        public EntityCachedType CachedType { get; private set; }

        public bool IsCached { get { return this.CachedType != EntityCachedType.None; } }

        public IEnumerable<PropertyType> Properties { get { return this.PropertyList; } }

        public UniqueKey GetUid()
        {
            return TypeStore.MetaKey(this.Mid, "EntityType");
        }
    }

    public class PropertyType : IEntityType
    {
        internal PropertyType(EntityType entity, string name, string dataType, int length, bool readOnly)
        {
            this.Entity = entity;
            this.Name = name;
            this.DataType = dataType;
            this.Length = length;
            this.IsReadOnly = readOnly;
        }

        public string Mid { get { return TypeStore.Join(this.Entity.Mid, this.Name); } }

        public string Name { get; private set; }

        public EntityType Entity { get; private set; }

        public string DataType { get; private set; }

        public int Length { get; private set; }

        public bool IsReadOnly { get; private set; }

        public UniqueKey GetUid()
        {
            return TypeStore.MetaKey(this.Mid, "PropertyType");
        }
    }

    /// <summary>
    /// A link; its values are stored on the side that declares it (IsStored) and read from both.
    /// </summary>
    public class LinkType : IEntityType
    {
        internal LinkType(EntityType entity, string name, EntityType target, bool oneToMany, bool stored)
        {
            this.Entity = entity;
            this.Name = name;
            this.Target = target;
            this.IsOneToMany = oneToMany;
            this.IsStored = stored;
        }

        public string Mid { get { return TypeStore.Join(this.Entity.Mid, this.Name); } }

        public string Name { get; private set; }

        public EntityType Entity { get; private set; }

        public EntityType Target { get; private set; }

        public LinkType Inverse { get; internal set; }

        public bool IsOneToMany { get; private set; }

        internal bool IsStored { get; private set; }

        public UniqueKey GetUid()
        {
            return TypeStore.MetaKey(this.Mid, "LinkType");
        }
    }

    public static class TypeStore
    {
        private static readonly Dictionary<string, IEntityType> Types = new Dictionary<string, IEntityType>();
        private static readonly Dictionary<Guid, IEntityType> TypesByGuid = new Dictionary<Guid, IEntityType>();

        static TypeStore()
        {
            XElement schema;
            using (var stream = typeof(TypeStore).Assembly.GetManifestResourceStream("Lorlenia.Tng.Core.Schema.xml"))
            {
                schema = XElement.Load(stream);
            }

            foreach (XElement e in schema.Elements("Entity"))
            {
                Add(new EntityType((string)e.Attribute("Mid"), (bool?)e.Attribute("Cached") ?? false));
            }

            foreach (XElement e in schema.Elements("Entity"))
            {
                EntityType entity = GetEntityType((string)e.Attribute("Mid"));
                foreach (XElement p in e.Elements("Property"))
                {
                    var property = new PropertyType(entity, (string)p.Attribute("Name"), (string)p.Attribute("DataType") ?? "String",
                        (int?)p.Attribute("Length") ?? 0, (bool?)p.Attribute("ReadOnly") ?? false);
                    entity.PropertyList.Add(property);
                    Add(property);
                }
                foreach (XElement l in e.Elements("Link"))
                {
                    EntityType target = GetEntityType((string)l.Attribute("Target"));
                    var link = new LinkType(entity, (string)l.Attribute("Name"), target, (bool?)l.Attribute("Multi") ?? false, true);
                    var inverse = new LinkType(target, (string)l.Attribute("Inverse") ?? entity.Mid + link.Name, entity, (bool?)l.Attribute("InverseMulti") ?? true, false);
                    link.Inverse = inverse;
                    inverse.Inverse = link;
                    entity.LinkList.Add(link);
                    target.LinkList.Add(inverse);
                    Add(link);
                    Add(inverse);
                }
            }
        }

        private static void Add(IEntityType type)
        {
            Types.Add(type.Mid, type);
            TypesByGuid.Add(type.GetUid().Guid, type);
        }

        /// <summary>
        /// A metadata type's key has a guid derived from its mid, so that GetType(UniqueKey) inverts
        /// GetUid.
        /// </summary>
        internal static UniqueKey MetaKey(string mid, string metaType)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new UniqueKey(new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(mid))), metaType);
            }
        }

        public static string Join(string mid, string name)
        {
            return mid + "." + name;
        }

        public static bool IsMid(string name)
        {
            return Types.ContainsKey(name);
        }

        public static bool IsEntity(string mid)
        {
            return Types.ContainsKey(mid) && Types[mid] is EntityType;
        }

        public static bool IsProperty(string mid)
        {
            return Types.ContainsKey(mid) && Types[mid] is PropertyType;
        }

        public static bool IsProperty(string entityMid, string name)
        {
            return IsProperty(Join(entityMid, name));
        }

        public static bool IsLink(string mid)
        {
            return Types.ContainsKey(mid) && Types[mid] is LinkType;
        }

        public static bool IsLink(string entityMid, string name)
        {
            return IsLink(Join(entityMid, name));
        }

        public static IEntityType GetType(string mid)
        {
            IEntityType type;
            if (mid == null || !Types.TryGetValue(mid, out type))
            {
                throw new TngException(string.Format("{0} is not a known type", mid));
            }
            return type;
        }

        public static IEntityType GetType(UniqueKey typeUid)
        {
            IEntityType type;
            if (typeUid == null || !TypesByGuid.TryGetValue(typeUid.Guid, out type))
            {
                throw new TngException(string.Format("{0} is not a known type", typeUid));
            }
            return type;
        }

        public static EntityType GetEntityType(string mid)
        {
            return As<EntityType>(mid, "an entity");
        }

        public static PropertyType GetPropertyType(string mid)
        {
            return As<PropertyType>(mid, "a property");
        }

        public static LinkType GetLinkType(string mid)
        {
            return As<LinkType>(mid, "a link");
        }

        private static T As<T>(string mid, string kind) where T : class, IEntityType
        {
            T type = GetType(mid) as T;
            if (type == null)
            {
                throw new TngException(string.Format("{0} is not {1}", mid, kind));
            }
            return type;
        }

        public static IEnumerable<EntityType> GetEntityTypes()
        {
            return Types.Values.OfType<EntityType>().ToList();
        }

        /// <summary>
        /// The first step of a path whose steps are separated by a backslash; empty for no path.
        /// </summary>
        public static string GetFirstStep(string path)
        {
            return string.IsNullOrEmpty(path) ? string.Empty : path.Split('\\')[0];
        }

        public static string[] SplitMids(string list)
        {
            return string.IsNullOrEmpty(list)
                ? new string[0]
                : list.Split(',').Select(mid => mid.Trim()).Where(mid => mid.Length > 0).ToArray();
        }

        public static string JoinMids(params string[] mids)
        {
            return string.Join(", ", mids.Where(mid => !string.IsNullOrEmpty(mid)));
        }

        public static string AppendToValue(string list, string mid)
        {
            List<string> mids = SplitMids(list).ToList();
            if (!mids.Contains(mid))
            {
                mids.Add(mid);
            }
            return JoinMids(mids.ToArray());
        }

        public static string SubtractFromValue(string list, string mid)
        {
            return JoinMids(SplitMids(list).Where(m => m != mid).ToArray());
        }

        /// <summary>
        /// Resolves an element name given to an entity's model: a full mid, or a short name relative
        /// to the entity.
        /// </summary>
        internal static IEntityType ResolveElement(string entityMid, string name)
        {
            IEntityType type;
            if (name != null && (Types.TryGetValue(Join(entityMid, name), out type) || Types.TryGetValue(name, out type))
                && !(type is EntityType) && type.Entity.Mid == entityMid)
            {
                return type;
            }
            throw new TngException(string.Format("{0} is not an element of {1}", name, entityMid));
        }
    }
}
