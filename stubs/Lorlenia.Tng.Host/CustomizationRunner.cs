// Stand-in for the Lorlenia Tng host's customization runner: it loads a data file, runs one
// customization from the customizations assembly with its folder, writes the data back and prints
// what changed. It is not the real host.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Host
{
    public static class CustomizationRunner
    {
        /// <summary>
        /// Runs the customization and returns the exit code: 0, or 1 when it failed. What earlier
        /// calls committed is written back either way.
        /// </summary>
        public static int Run(string dataFile, string customization, string folder, TextWriter output)
        {
            EntityStore store;
            try
            {
                store = EntityStore.Load(dataFile);
            }
            catch (Exception exception)
            {
                output.WriteLine("failed: " + exception.Message);
                return 1;
            }
            EntityStore.Current = store;
            var before = store.Snapshot();

            Assembly customizations = Assembly.Load("Lorlenia.Tng.Customizations");
            Exception failure = null;
            try
            {
                Type type = customizations.GetTypes().FirstOrDefault(t => t.Name == customization && typeof(Customization).IsAssignableFrom(t));
                if (type == null)
                {
                    throw new TngException(string.Format("There is no customization {0}", customization));
                }
                ((Customization)Activator.CreateInstance(type)).Execute(new EntityService(store, customizations), Path.GetFullPath(folder));
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            store.Save(dataFile);
            foreach (string line in store.Changes(before))
            {
                output.WriteLine(line);
            }
            if (failure == null)
            {
                return 0;
            }

            output.WriteLine("failed: " + failure.Message);
            foreach (Error error in failure is TngException ? ((TngException)failure).Errors : new ErrorList())
            {
                output.WriteLine("  " + error);
            }
            return 1;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Lorlenia.Tng.Host <data.xml> <Customization> [<folder>]");
                return 2;
            }
            return CustomizationRunner.Run(args[0], args[1], args.Length > 2 ? args[2] : Directory.GetCurrentDirectory(), Console.Out);
        }
    }
}
