using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// This customization will read all the xml files from the UIDefinitions folder of the customization directory
    /// and pass them to the UpdateUIDefinition procedure for processing
    /// </summary>
    public class UpdateUIDefinitions : Core.Customization
    {
        private const string UI_DEFINITIONS_DIRECTORY = "UIDefinitions";
        protected override void DoWork()
        {
            DirectoryInfo di = new DirectoryInfo(Path.Combine(DirectoryName, UI_DEFINITIONS_DIRECTORY));
            // Throws DirectoryNotFoundException when the folder is missing; subfolders are not
            // searched, and file order is not guaranteed.
            var files = di.GetFiles("*.xml", SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                // A fresh dictionary per file keeps the "File" key unique for each call.
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("File", file);
                // Nothing is caught here, so a failing call stops the remaining files.
                EntityServiceHelper.ExecuteProcedure(EntityService, "UpdateUIDefinition", parameters);
            }
        }

    }
}
