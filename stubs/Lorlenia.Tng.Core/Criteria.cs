// Stand-in for the Lorlenia Tng host: query criteria, evaluated against the stand-in's store, and
// their one XML form (see the README). It is not the real platform's query language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Messaging
{
    public enum LogicalOperator
    {
        And,
        Or
    }

    public interface ICriterion
    {
        LogicalOperator Operator { get; }
    }

    /// <summary>
    /// A criterion holds or not for one record; it is joined to what stands before it in its group
    /// by its own operator.
    /// </summary>
    public abstract class Criterion : ICriterion
    {
        protected Criterion(string mid, LogicalOperator op)
        {
            this.Mid = mid;
            this.Operator = op;
        }

        public string Mid { get; protected set; }

        public LogicalOperator Operator { get; internal set; }

        internal abstract bool Holds(Record record, EntityStore store);

        internal virtual XElement ToXml()
        {
            XElement element = new XElement(this.GetType().Name.Replace("Criterion", string.Empty), new XAttribute("Mid", this.Mid));
            if (this.Operator != LogicalOperator.And)
            {
                element.Add(new XAttribute("Operator", this.Operator));
            }
            return element;
        }

        internal static Criterion Parse(XElement element)
        {
            string mid = (string)element.Attribute("Mid");
            LogicalOperator op = (LogicalOperator)Enum.Parse(typeof(LogicalOperator), (string)element.Attribute("Operator") ?? "And", true);
            switch (element.Name.LocalName)
            {
                case "Criteria":
                    CriteriaGroup group = CriteriaGroup.FromXml(element);
                    group.Operator = op;
                    return group;
                case "Comparison":
                    return new ComparisonCriterion(mid, element.Value) { Operator = op };
                case "Like":
                    return new LikeCriterion(mid, element.Value) { Operator = op };
                case "LinkedUid":
                    string target = TypeStore.GetLinkType(mid).Target.Mid;
                    return new LinkedUidCriterion(new UniqueKey((string)element.Attribute("Guid"), target), mid, op);
                case "Orphan":
                    return new OrphanCriterion(mid, op, (bool?)element.Attribute("Negate") ?? false);
                default:
                    throw new TngException(string.Format("{0} is not a known criterion", element.Name));
            }
        }
    }

    /// <summary>
    /// Criteria folded left to right. With a link path (held as its Mid) the group holds when some
    /// record reached through the path meets its criteria.
    /// </summary>
    [XmlRoot("Criteria")]
    public class CriteriaGroup : Criterion, IXmlSerializable
    {
        private readonly List<Criterion> criteria = new List<Criterion>();

        public CriteriaGroup()
            : this(null)
        {
        }

        public CriteriaGroup(string linkPath)
            : base(linkPath, LogicalOperator.And)
        {
        }

        public void Add(ICriterion criterion)
        {
            this.criteria.Add((Criterion)criterion);
        }

        public void Add(ICriterion criterion, LogicalOperator op)
        {
            ((Criterion)criterion).Operator = op;
            this.Add(criterion);
        }

        public void Merge(ICriterion criterion)
        {
            CriteriaGroup group = criterion as CriteriaGroup;
            if (group != null && group.Mid == null)
            {
                this.criteria.AddRange(group.criteria);
            }
            else if (criterion != null)
            {
                this.Add(criterion);
            }
        }

        /// <summary>
        /// Criteria written for the entity at the end of the path, applied to the entity at its
        /// start.
        /// </summary>
        public static ICriterion BuildFromPath(string path, CriteriaGroup criteria)
        {
            CriteriaGroup group = new CriteriaGroup(path);
            group.Merge(criteria);
            return group;
        }

        internal static Criterion OnPath(string path, Func<string, Criterion> last)
        {
            int index = path.LastIndexOf('\\');
            if (index < 0)
            {
                return last(path);
            }
            CriteriaGroup group = new CriteriaGroup(path.Substring(0, index));
            group.Add(last(path.Substring(index + 1)));
            return group;
        }

        internal override bool Holds(Record record, EntityStore store)
        {
            return this.Mid == null
                ? this.HoldsAll(record, store)
                : store.Follow(record, this.Mid).Any(target => this.HoldsAll(target, store));
        }

        private bool HoldsAll(Record record, EntityStore store)
        {
            bool? result = null;
            foreach (Criterion criterion in this.criteria)
            {
                bool holds = criterion.Holds(record, store);
                result = result == null ? holds : criterion.Operator == LogicalOperator.Or ? result.Value || holds : result.Value && holds;
            }
            return result ?? true;
        }

        internal override XElement ToXml()
        {
            XElement element = new XElement("Criteria");
            if (this.Mid != null)
            {
                element.Add(new XAttribute("Path", this.Mid));
            }
            if (this.Operator != LogicalOperator.And)
            {
                element.Add(new XAttribute("Operator", this.Operator));
            }
            element.Add(this.criteria.Select(criterion => criterion.ToXml()));
            return element;
        }

        internal static CriteriaGroup FromXml(XElement element)
        {
            CriteriaGroup group = new CriteriaGroup((string)element.Attribute("Path"));
            group.Load(element);
            return group;
        }

        private void Load(XElement element)
        {
            this.criteria.AddRange(element.Elements().Select(Criterion.Parse));
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            XElement element = (XElement)XNode.ReadFrom(reader);
            CriteriaGroup read = FromXml(element);
            this.Mid = read.Mid;
            this.criteria.AddRange(read.criteria);
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            XElement element = this.ToXml();
            foreach (XAttribute attribute in element.Attributes())
            {
                writer.WriteAttributeString(attribute.Name.LocalName, attribute.Value);
            }
            foreach (XElement child in element.Elements())
            {
                child.WriteTo(writer);
            }
        }
    }

    public class ComparisonCriterion : Criterion
    {
        public ComparisonCriterion(string mid, object value)
            : base(mid, LogicalOperator.And)
        {
            IValue typed = value as IValue;
            this.Value = typed != null ? typed.Get() : value;
        }

        public object Value { get; private set; }

        public static ICriterion BuildFromPath(string path, string value)
        {
            return CriteriaGroup.OnPath(path, last => new ComparisonCriterion(last, value));
        }

        internal override bool Holds(Record record, EntityStore store)
        {
            PropertyType property = TypeStore.GetPropertyType(this.Mid);
            return object.Equals(record.Get(property), DataValues.Convert(this.Value, property.DataType));
        }

        internal override XElement ToXml()
        {
            XElement element = base.ToXml();
            element.Add(DataValues.Format(this.Value));
            return element;
        }
    }

    public class LikeCriterion : Criterion
    {
        public LikeCriterion(string mid, string pattern)
            : base(mid, LogicalOperator.And)
        {
            this.Pattern = pattern;
        }

        public string Pattern { get; private set; }

        internal override bool Holds(Record record, EntityStore store)
        {
            string text = DataValues.Format(record.Get(TypeStore.GetPropertyType(this.Mid)));
            string regex = "^" + Regex.Escape(this.Pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return text != null && Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        internal override XElement ToXml()
        {
            XElement element = base.ToXml();
            element.Add(this.Pattern);
            return element;
        }
    }

    public class LinkedUidCriterion : Criterion
    {
        public LinkedUidCriterion(UniqueKey uid, string linkMid)
            : this(uid, linkMid, LogicalOperator.And)
        {
        }

        public LinkedUidCriterion(UniqueKey uid, string linkMid, LogicalOperator op)
            : base(linkMid, op)
        {
            this.Uid = uid;
        }

        public UniqueKey Uid { get; private set; }

        public static ICriterion BuildFromPath(UniqueKey uid, string path)
        {
            return CriteriaGroup.OnPath(path, last => new LinkedUidCriterion(uid, last));
        }

        internal override bool Holds(Record record, EntityStore store)
        {
            return this.Uid != null && store.LinkValues(record, this.Mid).Any(key => key.Guid == this.Uid.Guid);
        }

        internal override XElement ToXml()
        {
            XElement element = base.ToXml();
            element.Add(new XAttribute("Guid", this.Uid == null ? string.Empty : this.Uid.Guid.ToString()));
            return element;
        }
    }

    public class OrphanCriterion : Criterion
    {
        public OrphanCriterion(string linkMid)
            : this(linkMid, LogicalOperator.And, false)
        {
        }

        public OrphanCriterion(string linkMid, LogicalOperator op, bool negate)
            : base(linkMid, op)
        {
            this.Negate = negate;
        }

        public bool Negate { get; private set; }

        internal override bool Holds(Record record, EntityStore store)
        {
            return store.LinkValues(record, this.Mid).Any() == this.Negate;
        }

        internal override XElement ToXml()
        {
            XElement element = base.ToXml();
            if (this.Negate)
            {
                element.Add(new XAttribute("Negate", true));
            }
            return element;
        }
    }
}
