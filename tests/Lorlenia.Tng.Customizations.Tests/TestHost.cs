using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using Lorlenia.Tng.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorlenia.Tng.Customizations.Tests
{
    /// <summary>
    /// What one run of the host's runner printed and left in its data file.
    /// </summary>
    internal sealed class Run
    {
        public int ExitCode { get; set; }

        public string Output { get; set; }

        public XElement Data { get; set; }

        public string Folder { get; set; }

        public XElement Record(string guid)
        {
            return this.Data.Elements().SingleOrDefault(e => (string)e.Attribute("Guid") == guid);
        }

        public string Value(string guid, string name)
        {
            XElement record = this.Record(guid);
            return (string)record.Attribute(name) ?? (string)record.Element(name);
        }

        /// <summary>
        /// The value of the parameter of that name of a rule or job (rule "Behavior" etc.).
        /// </summary>
        public string Parameter(string rule, string ruleGuid, string name)
        {
            XElement parameter = this.Data.Elements(rule + "Parameter").Single(p => (string)p.Attribute(rule) == ruleGuid && (string)p.Attribute("Name") == name);
            return this.Value((string)parameter.Attribute("Guid"), "Value");
        }

        public string Setting(string name)
        {
            return (string)this.Data.Elements("SystemSetting").Single(e => (string)e.Attribute("Name") == name).Attribute("Value");
        }

        /// <summary>
        /// Runs the same customization again on the data this run left.
        /// </summary>
        public Run Again(string customization, params string[] files)
        {
            return TestHost.RunIn(this.Folder, customization, string.Concat(this.Data.Elements()), files);
        }
    }

    internal static class TestHost
    {
        public const string User = "6f9b1c2e-0000-4000-8000-000000000001";

        /// <summary>
        /// The host caches the languages once per process, so every data file holds the same two.
        /// </summary>
        private const string Languages =
            "<Language Guid=\"9a000000-0000-4000-8000-000000000001\" Name=\"English\" Culture=\"en\" SystemLanguage=\"true\" />" +
            "<Language Guid=\"9a000000-0000-4000-8000-000000000002\" Name=\"French\" Culture=\"fr\" SystemLanguage=\"false\" />";

        private static readonly ResourceManager Resources = new ResourceManager("Lorlenia.Tng.Customizations.Properties.Resources", typeof(EnableRetain).Assembly);

        public static string R(string name)
        {
            return Resources.GetString(name);
        }

        /// <summary>
        /// The names of the resources that start with the prefix.
        /// </summary>
        public static IEnumerable<string> Names(string prefix)
        {
            return Resources.GetResourceSet(CultureInfo.InvariantCulture, true, true).Cast<DictionaryEntry>()
                .Select(entry => (string)entry.Key).Where(name => name.StartsWith(prefix)).OrderBy(name => name);
        }

        public static string Rec(string mid, string guid, string attributes)
        {
            return string.Format("<{0} Guid=\"{1}\" {2} />", mid, guid, attributes);
        }

        public static string UIDefinition(string guid, string name, string type, string xml)
        {
            return new XElement("UIDefinition", new XAttribute("Guid", guid), new XAttribute("Name", name), new XAttribute("Type", type),
                new XElement("Xml", xml), new XElement("Xml_Default", xml)).ToString();
        }

        public static string Setting(string guid, string name, string value)
        {
            return string.Format("<SystemSetting Guid=\"{0}\" Name=\"{1}\" Value=\"{2}\" />", guid, name, value);
        }

        /// <summary>
        /// Runs a customization the way the runner does, on the records given, with files (name,
        /// text, name, text ...) in its folder.
        /// </summary>
        public static Run Run(string customization, string records, params string[] files)
        {
            return RunIn(Directory.CreateTempSubdirectory("tng").FullName, customization, records, files);
        }

        public static Run RunIn(string folder, string customization, string records, params string[] files)
        {
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(folder, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }

            string dataFile = Path.Combine(folder, "data.xml");
            string languages = records.Contains("<Language ") ? string.Empty : Languages;
            File.WriteAllText(dataFile, "<Tng User=\"" + User + "\">" + languages + records + "</Tng>");
            StringWriter output = new StringWriter();
            int exitCode = CustomizationRunner.Run(dataFile, customization, folder, output);
            return new Run { ExitCode = exitCode, Output = output.ToString(), Data = XElement.Load(dataFile), Folder = folder };
        }
    }
}
