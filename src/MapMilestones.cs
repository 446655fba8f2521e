using System.Collections.Generic;
using System.IO;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a customization that maps audit milestones to links.
    /// </summary>
	public class MapMilestones : Core.Customization
	{
        private const string CONFIG_FILE_NAME = "Config.xml";

        /// <summary>
        /// Performs the customization.
        /// </summary>
		protected override void DoWork()
		{
            CustomizationConfiguration config = CustomizationConfiguration.ReadXml(Path.Combine(this.DirectoryName, CONFIG_FILE_NAME));
            // Restriction rules stay off while all milestones are mapped; they are enabled again
            // also when a mapping fails.
            ProcedureResult result = EntityServiceHelper.DisableBusinessRules(this.EntityService, "Restriction");

            try
            {
                foreach (Dictionary<string, object> parameters in config)
                    EntityServiceHelper.ExecuteProcedure(this.EntityService, "MapMilestone", parameters);
            }
            finally
            {
                EntityServiceHelper.EnableBusinessRules(this.EntityService, result);
            }
		}
	}
}
