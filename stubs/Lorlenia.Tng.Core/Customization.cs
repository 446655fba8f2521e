// Stand-in for the Lorlenia Tng host: the base classes of customizations and procedures and the
// registry of procedure names. It is not the real platform.
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Core
{
    /// <summary>
    /// A job the host runs once, with the entity service and the folder it was installed in.
    /// </summary>
    public abstract class Customization
    {
        public string DirectoryName { get; internal set; }

        public IEntityService EntityService { get; internal set; }

        protected abstract void DoWork();

        internal void Execute(IEntityService service, string directoryName)
        {
            this.EntityService = service;
            this.DirectoryName = directoryName;
            this.DoWork();
        }
    }

    /// <summary>
    /// A step the entity service runs inside its own map; what GetOutputParameters adds is its
    /// result.
    /// </summary>
    public abstract class Procedure
    {
        public IDictionary<string, object> InputParameters { get; private set; }

        public IEntityMap Map { get; private set; }

        protected abstract void Invoke();

        protected abstract void GetOutputParameters(IDictionary<string, object> parameters);

        internal IDictionary<string, object> Execute(IEntityMap map, IDictionary<string, object> parameters)
        {
            this.Map = map;
            this.InputParameters = new Dictionary<string, object>(parameters);
            this.Invoke();
            Dictionary<string, object> output = new Dictionary<string, object>();
            this.GetOutputParameters(output);
            return output;
        }

        /// <summary>
        /// The parameter as T, or default(T) when it is absent; text is converted.
        /// </summary>
        protected T GetParameter<T>(string name)
        {
            return this.GetParameter(name, default(T));
        }

        protected T GetParameter<T>(string name, T defaultValue)
        {
            object value;
            if (!this.InputParameters.TryGetValue(name, out value) || value == null)
            {
                return defaultValue;
            }
            return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        protected T GetParameterEnum<T>(string name, T defaultValue) where T : struct
        {
            string value = this.GetParameter<string>(name);
            return string.IsNullOrEmpty(value) ? defaultValue : (T)Enum.Parse(typeof(T), value, true);
        }
    }

    /// <summary>
    /// The procedures the entity service can run: each name maps to a procedure class of the
    /// customizations assembly.
    /// </summary>
    public static class ProcedureStore
    {
        private static readonly Dictionary<string, string> Procedures = new Dictionary<string, string>();

        public static bool Contains(string name)
        {
            return Procedures.ContainsKey(name);
        }

        /// <summary>
        /// The stand-in runs every procedure from the customizations assembly, so only the class
        /// name is kept.
        /// </summary>
        public static void AddProcedure(string name, string className, string assemblyName, string description)
        {
            Procedures[name] = className;
        }

        internal static string GetClassName(string name)
        {
            string className;
            if (!Procedures.TryGetValue(name, out className))
            {
                throw new TngException(string.Format("Procedure {0} is not registered", name));
            }
            return className;
        }
    }
}
