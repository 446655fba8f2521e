// Stand-in for the Lorlenia Tng host: keys, change cues, errors and well-known records. It is not
// the real platform; it holds only what the customizations in src/ use.
using System;
using System.Collections.Generic;

namespace Lorlenia.Tng.Messaging
{
    public enum UidChangeCue
    {
        None,
        Create,
        Update,
        Merge,
        NoAssign,
        Delete,
        Remove
    }

    /// <summary>
    /// The key of an entity: its guid and entity mid. Two keys are equal when both match; the
    /// change cue tells a save what to do with the entity.
    /// </summary>
    public class UniqueKey
    {
        public UniqueKey(Guid guid, string mid)
        {
            this.Guid = guid;
            this.Mid = mid;
        }

        public UniqueKey(string guid, string mid)
            : this(new Guid(guid), mid)
        {
        }

        public Guid Guid { get; private set; }

        public string Mid { get; private set; }

        public UidChangeCue ChangeCue { get; set; }

        public override bool Equals(object obj)
        {
            UniqueKey other = obj as UniqueKey;
            return other != null && other.Guid == this.Guid && other.Mid == this.Mid;
        }

        public override int GetHashCode()
        {
            return this.Guid.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", this.Mid, this.Guid);
        }
    }

    [Serializable]
    public class Error
    {
        public Error(string name, string message)
        {
            this.Name = name;
            this.Message = message;
        }

        public string Name { get; private set; }

        public string Message { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", this.Name, this.Message);
        }
    }

    [Serializable]
    public class ErrorList : List<Error>
    {
        internal static ErrorList From(Exception exception)
        {
            while (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            ErrorList errors = new ErrorList { new Error(exception.GetType().Name, exception.Message) };
            TngException tng = exception as TngException;
            if (tng != null)
            {
                errors.AddRange(tng.Errors);
            }
            return errors;
        }
    }

    public class TngException : Exception
    {
        public TngException(string message)
            : this(message, new ErrorList())
        {
        }

        public TngException(string message, ErrorList errors)
            : base(message)
        {
            this.Errors = errors ?? new ErrorList();
        }

        public ErrorList Errors { get; private set; }
    }

    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Lorlenia.Tng.Core
{
    using Lorlenia.Tng.Messaging;

    /// <summary>
    /// Well-known audit states; data files use these guids for their AuditState records.
    /// </summary>
    public static class AuditState
    {
        public static UniqueKey Draft { get { return new UniqueKey("3f6c2a10-7d4e-4b8a-9a51-0c2d6e1f7a01", "AuditState"); } }

        public static UniqueKey Open { get { return new UniqueKey("3f6c2a10-7d4e-4b8a-9a51-0c2d6e1f7a02", "AuditState"); } }
    }

    /// <summary>
    /// Well-known person types; data files use these guids for their PersonType records.
    /// </summary>
    public static class PersonType
    {
        public static UniqueKey Staff { get { return new UniqueKey("3f6c2a10-7d4e-4b8a-9a51-0c2d6e1f7b01", "PersonType"); } }
    }

    /// <summary>
    /// Well-known template states; data files use these guids for their ActiveState records.
    /// </summary>
    public static class ActiveState
    {
        public static UniqueKey Live { get { return new UniqueKey("3f6c2a10-7d4e-4b8a-9a51-0c2d6e1f7c01", "ActiveState"); } }
    }

    /// <summary>
    /// A date without a time; Empty is a set value that holds no date.
    /// </summary>
    public class CalendarDate
    {
        public static readonly CalendarDate Empty = new CalendarDate(null);

        internal CalendarDate(DateTime? date)
        {
            this.Date = date;
        }

        public DateTime? Date { get; private set; }

        internal static CalendarDate Parse(string text)
        {
            return string.IsNullOrEmpty(text) ? Empty : new CalendarDate(DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture).Date);
        }

        public override bool Equals(object obj)
        {
            CalendarDate other = obj as CalendarDate;
            return other != null && other.Date == this.Date;
        }

        public override int GetHashCode()
        {
            return this.Date.GetHashCode();
        }

        public override string ToString()
        {
            return this.Date.HasValue ? this.Date.Value.ToString("yyyy-MM-dd") : string.Empty;
        }
    }

    public static class Guard
    {
        public static void ArgumentNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
