/*
 * Runs the AddEmailNotification procedure once for each entry of the Config.xml beside this
 * customization, in file order. Before each call, a non-empty Template value is resolved against
 * the same directory; Path.Combine leaves an absolute path unchanged.
 */
#region Using Directives

using Lorlenia.Tng.Core;

using System.Collections.Generic;
using System.IO;

#endregion Using Directives

namespace Lorlenia.Tng.Customizations
{
    public class AddEmailNotifications : Customization
    {
        #region Constants

        private const string CONFIG_FILE_NAME = "Config.xml";

        #endregion Constants

        #region Implementation

        protected override void DoWork()
        {
            foreach (Dictionary<string, object> parameters in CustomizationConfiguration.ReadXml(Path.Combine(DirectoryName, CONFIG_FILE_NAME)))
            {
                // A Template value that is not a string throws on this cast.
                if (parameters.ContainsKey("Template") && !string.IsNullOrEmpty((string)parameters["Template"]))
                {
                    parameters["Template"] = Path.Combine(DirectoryName, (string)parameters["Template"]);
                }

                EntityServiceHelper.ExecuteProcedure(EntityService, "AddEmailNotification", parameters);
            }
        }

        #endregion Implementation
    }
}
