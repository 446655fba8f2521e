// Stand-in for the Lorlenia Tng host: the host's stores, plugins, notifications and services, all
// over the current entity store. It is not the real platform: it sends no notification and renders
// nothing; notifications and log lines are kept for the runner to print.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Core
{
    public class SettingValue
    {
        internal SettingValue(string value)
        {
            this.Value = value;
        }

        public string Value { get; private set; }
    }

    public static class SystemSettingStore
    {
        public static bool Exists(string name)
        {
            return Find(name) != null;
        }

        public static UniqueKey GetUid(string name)
        {
            return Get(name).Key;
        }

        public static SettingValue GetValue(string name)
        {
            return new SettingValue((string)Get(name).Get(TypeStore.GetPropertyType("SystemSetting.Value")));
        }

        private static Record Find(string name)
        {
            PropertyType property = TypeStore.GetPropertyType("SystemSetting.Name");
            return EntityStore.Current.Records("SystemSetting").FirstOrDefault(record => name.Equals(record.Get(property)));
        }

        private static Record Get(string name)
        {
            Record record = Find(name);
            if (record == null)
            {
                throw new TngException(string.Format("System setting {0} does not exist", name));
            }
            return record;
        }
    }

    public static class UIDefinitionStore
    {
        public static bool Contains(string definitionName)
        {
            return Find(definitionName) != null;
        }

        /// <summary>
        /// The key of the definition with that name, or null when there is none.
        /// </summary>
        public static UniqueKey GetUid(string definitionName)
        {
            Record record = Find(definitionName);
            return record == null ? null : record.Key;
        }

        public static string GetType(string definitionName)
        {
            Record record = Find(definitionName);
            return record == null ? null : (string)record.Get(TypeStore.GetPropertyType("UIDefinition.Type"));
        }

        private static Record Find(string definitionName)
        {
            PropertyType property = TypeStore.GetPropertyType("UIDefinition.Name");
            return EntityStore.Current.Records("UIDefinition").FirstOrDefault(record => definitionName.Equals(record.Get(property)));
        }
    }

    public static class SegmentationStore
    {
        /// <summary>
        /// Every record of a segmentation list, with each of its properties as a column.
        /// </summary>
        public static QueryResult GetSegmentations(string mid)
        {
            QueryResult result = QueryResult.Execute(EntityStore.Current, new Query(mid));
            foreach (ResultRow row in result)
            {
                Record record = EntityStore.Current.Find(row.Uid);
                foreach (PropertyType property in record.Type.Properties)
                {
                    row.Cells[property.Name] = new TypedValue(property.DataType, record.Get(property));
                }
            }
            return result;
        }
    }

    public static class QueryHelper
    {
        public static UniqueKey[] GetUids(IEntityMap map, string mid)
        {
            return GetUids(map, mid, null);
        }

        public static UniqueKey[] GetUids(IEntityMap map, string mid, ICriterion criterion)
        {
            Query query = new Query(mid);
            query.Criteria.Merge(criterion);
            QueryResult result = map.ExecuteQuery(query);
            if (!result.IsOk)
            {
                throw new TngException(string.Format("Query {0} failed", mid), result.Errors);
            }
            return result.GetUids().ToArray();
        }
    }

    public class Plugin
    {
        private readonly Type type;

        internal Plugin(Type type)
        {
            this.type = type;
        }

        public object BuildObject()
        {
            return Activator.CreateInstance(this.type);
        }
    }

    /// <summary>
    /// Behavior plugins: "Behaviors/X" is the class Lorlenia.Tng.Agent.Behaviors.X.
    /// </summary>
    public static class PluginFactory
    {
        public static Plugin GetPlugin(string path)
        {
            Type type = path.StartsWith("Behaviors/")
                ? Type.GetType(string.Format("Lorlenia.Tng.Agent.Behaviors.{0}, Lorlenia.Tng.Agent", path.Substring("Behaviors/".Length)))
                : null;
            if (type == null)
            {
                throw new TngException(string.Format("No plugin {0}", path));
            }
            return new Plugin(type);
        }
    }

    /// <summary>
    /// Notifications queued in a transaction; a committed transaction hands them to the store's
    /// outbox and a rolled back one drops them.
    /// </summary>
    public static class TngNotify
    {
        private static readonly Dictionary<Guid, List<string>> Transactions = new Dictionary<Guid, List<string>>();

        public static void BeginTransaction(Guid transaction)
        {
            Transactions.Add(transaction, new List<string>());
        }

        public static void AddToNotification(string name, UniqueKey uid, Guid transaction, SerializableDictionary<string, string> additionalValues)
        {
            Transactions[transaction].Add(string.Join(" ", new[] { "notified", name, uid.ToString() }
                .Concat(additionalValues.Select(pair => pair.Key + "=" + EntityStore.Quote(pair.Value)))));
        }

        public static void EndTransaction(Guid transaction, bool commit)
        {
            if (commit)
            {
                EntityStore.Current.Notifications.AddRange(Transactions[transaction]);
            }
            Transactions.Remove(transaction);
        }
    }

    public static class RTFHelper
    {
        /// <summary>
        /// Sets every font of the font table to the font and every font size to the size; plain
        /// text is wrapped in a minimal RTF document first.
        /// </summary>
        public static string ConvertToRTF_UpdateFont(string text, string font, short fontSize)
        {
            if (!text.StartsWith(@"{\rtf"))
            {
                string escaped = text.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}").Replace("\n", @"\par ");
                text = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\fs20 " + escaped + "}";
            }
            text = Regex.Replace(text, @"(\{\\f\d+(\\[a-z]+\d*)*) [^;}]*;", m => m.Groups[1].Value + " " + font + ";");
            return Regex.Replace(text, @"\\fs\d+", @"\fs" + (fontSize * 2));
        }
    }

    public static class SystemConfiguration
    {
        public static string GetSetting(string section, string key)
        {
            return EntityStore.Current.GetSetting(section, key);
        }
    }

    /// <summary>
    /// Services from plugin assemblies; the stand-in knows the file service's.
    /// </summary>
    public static class ServiceProvider
    {
        private static readonly Dictionary<string, Type> Plugins = new Dictionary<string, Type>();

        public static void InsertPluginsFromAssembly(string assemblyFile)
        {
            if (assemblyFile == "Lorlenia.Tng.Service.FileService.dll")
            {
                Plugins["Tng/Service/FileService"] = typeof(FileService);
            }
        }

        public static T GetService<T>(string assemblyFile, string pluginPath, string configSection, string configSetting)
        {
            Type type;
            if (!Plugins.TryGetValue(pluginPath, out type))
            {
                throw new TngException(string.Format("No service {0} in {1}", pluginPath, assemblyFile));
            }
            return (T)Activator.CreateInstance(type);
        }
    }

    public class FileChunk
    {
        public const long DefaultChunkSize = 65536;

        private byte[] data = new byte[0];

        public FileChunk(string fileUri, string extension, long fileSize)
        {
            this.FileUri = fileUri;
            this.Extension = extension;
            this.FileSize = fileSize;
        }

        public string FileUri { get; set; }

        public string Extension { get; private set; }

        public long FileSize { get; private set; }

        public long Offset { get; set; }

        public byte[] Data { get { return this.data; } }

        public int Size
        {
            get { return this.data.Length; }
            set { Array.Resize(ref this.data, value); }
        }
    }

    public interface IFileService
    {
        string Upload(FileChunk chunk);

        FileChunk Download(string fileUri, long offset);

        void Delete(string fileUri);
    }

    /// <summary>
    /// Keeps files in the folder the Lorlenia.Tng.Service.FileService/Folder setting names, by
    /// default a "files" folder beside the data file.
    /// </summary>
    internal class FileService : IFileService
    {
        private const string Section = "Lorlenia.Tng.Service.FileService";

        private static string Folder
        {
            get
            {
                string folder = SystemConfiguration.GetSetting(Section, "Folder")
                    ?? Path.Combine(Path.GetDirectoryName(EntityStore.Current.FilePath), "files");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public string Upload(FileChunk chunk)
        {
            string fileUri = string.IsNullOrEmpty(chunk.FileUri) ? Guid.NewGuid() + chunk.Extension : chunk.FileUri;
            using (FileStream stream = new FileStream(Path.Combine(Folder, fileUri), FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Position = chunk.Offset;
                stream.Write(chunk.Data, 0, chunk.Size);
            }
            return fileUri;
        }

        public FileChunk Download(string fileUri, long offset)
        {
            string path = Path.Combine(Folder, fileUri);
            long chunkSize;
            if (!long.TryParse(SystemConfiguration.GetSetting(Section, "ChunkSize"), out chunkSize))
            {
                chunkSize = FileChunk.DefaultChunkSize;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                FileChunk chunk = new FileChunk(fileUri, Path.GetExtension(path), stream.Length);
                chunk.Size = (int)Math.Min(chunkSize, stream.Length - offset);
                stream.Position = offset;
                chunk.Offset = offset + stream.Read(chunk.Data, 0, chunk.Size);
                return chunk;
            }
        }

        public void Delete(string fileUri)
        {
            File.Delete(Path.Combine(Folder, fileUri));
        }
    }
}
