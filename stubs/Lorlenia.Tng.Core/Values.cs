// Stand-in for the Lorlenia Tng host: typed values, their XML form and the conversions between the
// schema's data types. It is not the real platform; it holds only what the customizations use.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Messaging
{
    public interface IValue
    {
        object Get();

        T Get<T>();

        void Set(object value);

        bool IsNullOrEmpty { get; }

        void ReadXml(XmlReader reader);
    }

    /// <summary>
    /// A value of one of the ValueFactory types. Its XML form is an element whose text is the value,
    /// a criteria value holds a Criteria element and a uid value names its entity in a Mid attribute.
    /// </summary>
    public class TypedValue : IValue
    {
        private object value;

        internal TypedValue(string typeName, object value)
        {
            this.TypeName = typeName;
            this.Set(value);
        }

        public string TypeName { get; private set; }

        public object Get()
        {
            return this.value;
        }

        public T Get<T>()
        {
            if (this.value == null)
            {
                return default(T);
            }
            if (this.value is T)
            {
                return (T)this.value;
            }
            return (T)System.Convert.ChangeType(DataValues.Format(this.value), typeof(T), CultureInfo.InvariantCulture);
        }

        public void Set(object value)
        {
            IValue other = value as IValue;
            this.value = DataValues.Convert(other != null ? other.Get() : value, this.TypeName);
        }

        public bool IsNullOrEmpty
        {
            get { return this.value == null || "".Equals(this.value); }
        }

        public void ReadXml(XmlReader reader)
        {
            XElement element = (XElement)XNode.ReadFrom(reader);
            switch (this.TypeName.ToLowerInvariant())
            {
                case "criteria":
                    XElement criteria = element.Element("Criteria");
                    this.value = criteria == null ? null : CriteriaGroup.FromXml(criteria);
                    break;
                case "uid":
                    this.value = element.Value.Length == 0 ? null : new UniqueKey(element.Value, (string)element.Attribute("Mid"));
                    break;
                default:
                    this.value = DataValues.Parse(element.Value, this.TypeName);
                    break;
            }
        }

        internal XElement ToXml()
        {
            XElement element = new XElement("Value", new XAttribute("Type", this.TypeName));
            CriteriaGroup criteria = this.value as CriteriaGroup;
            UniqueKey uid = this.value as UniqueKey;
            if (criteria != null)
            {
                element.Add(criteria.ToXml());
            }
            else if (uid != null)
            {
                element.Add(new XAttribute("Mid", uid.Mid), uid.Guid.ToString());
            }
            else if (this.value != null)
            {
                element.Add(DataValues.Format(this.value));
            }
            return element;
        }
    }

    public static class ValueFactory
    {
        private static readonly string[] TypeNames = { "string", "boolean", "int16", "int32", "int64", "decimal", "datetime", "uid", "criteria" };

        public static IValue NewValue(string typeName)
        {
            return NewValue(typeName, null);
        }

        public static IValue NewValue(string typeName, object value)
        {
            if (typeName == null || !TypeNames.Contains(typeName.ToLowerInvariant()))
            {
                throw new TngException(string.Format("{0} is not a known value type", typeName));
            }
            return new TypedValue(typeName.ToLowerInvariant(), value);
        }

        public static void SerializeValue(XmlWriter writer, IValue value)
        {
            ((TypedValue)value).ToXml().WriteTo(writer);
        }
    }

    public static class TngSerializer
    {
        /// <summary>
        /// The value's XML, in an element named by its XmlRoot attribute.
        /// </summary>
        public static string ToXml(object value)
        {
            XmlRootAttribute root = (XmlRootAttribute)Attribute.GetCustomAttribute(value.GetType(), typeof(XmlRootAttribute));
            StringBuilder builder = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(root != null ? root.ElementName : value.GetType().Name);
                ((IXmlSerializable)value).WriteXml(writer);
                writer.WriteEndElement();
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Converts values to the CLR type that stores a schema data type, and to and from text.
    /// </summary>
    internal static class DataValues
    {
        internal static object Convert(object value, string dataType)
        {
            if (value == null)
            {
                return null;
            }

            string text = value as string;
            IFormatProvider invariant = CultureInfo.InvariantCulture;
            switch (dataType.ToLowerInvariant())
            {
                case "string":
                case "richtext":
                    return text ?? Format(value);
                case "boolean":
                    return text != null ? bool.Parse(text.Trim()) : System.Convert.ToBoolean(value, invariant);
                case "int16":
                    return System.Convert.ToInt16(value, invariant);
                case "int32":
                    return System.Convert.ToInt32(value, invariant);
                case "int64":
                    return System.Convert.ToInt64(value, invariant);
                case "decimal":
                    return System.Convert.ToDecimal(value, invariant);
                case "datetime":
                    return text != null ? DateTime.Parse(text, invariant, DateTimeStyles.RoundtripKind) : System.Convert.ToDateTime(value, invariant);
                case "calendardate":
                    return text != null ? CalendarDate.Parse(text) : (CalendarDate)value;
                case "uid":
                    return (UniqueKey)value;
                case "object":
                    return value;
                case "criteria":
                    return (CriteriaGroup)value;
                default:
                    throw new TngException(string.Format("{0} is not a known data type", dataType));
            }
        }

        /// <summary>
        /// Text read from a file; empty text is no value, except for strings and calendar dates.
        /// </summary>
        internal static object Parse(string text, string dataType)
        {
            string type = dataType.ToLowerInvariant();
            if (text == null || (text.Length == 0 && type != "string" && type != "richtext" && type != "calendardate"))
            {
                return null;
            }
            return Convert(text, dataType);
        }

        internal static string Format(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }
    }
}
