using System.IO;
using System.Collections.Generic;
using Lorlenia.Tng.Customizations.Properties;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using System.Xml;

namespace Lorlenia.Tng.Customizations
{   
    /// <summary>
    /// Adds a sign-off on workplan task behaviour
    /// </summary>
    public class SetUpdateMilestoneLink : Lorlenia.Tng.Core.Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";

        protected override void DoWork()
        {
            // Restriction rules are turned off while the behaviours are updated, and turned back
            // on also when reading the config or the procedure throws.
            ProcedureResult disabledGovernance = EntityServiceHelper.DisableBusinessRules(this.EntityService, "Restriction");

            try
            {
                IDictionary<string, object> parameters = GetParameters();
                // Uses the values read from the config as the parameters for
                // UpdateMilestoneLinkBehaviors.
                EntityServiceHelper.ExecuteProcedure(this.EntityService, "UpdateMilestoneLinkBehaviors", parameters);
            }
            finally
            {
                EntityServiceHelper.EnableBusinessRules(this.EntityService, disabledGovernance);
            }
        }

        private IDictionary<string, object> GetParameters()
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            using XmlReader reader = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));
            while (reader.Read())
            {
                if (reader.IsStartElement() && reader.Name != "root")
                {
                    string name = reader.Name;

                    // SignOff is the only element read. If it appears twice, Add throws.
                    switch (name)
                    {
                        // defect 201325493: this allows a new link with a different mid to apply the order milestone behaviour
                        case "SignOff":
                            // This value is a link name that is joined onto both WorkPlan and
                            // Step. For example, SignOff "Milestone" gives "WorkPlan.Milestone"
                            // and "Step.Milestone".
                            parameters.Add(name, reader.ReadString());
                            break;
                    }
                }
            }
            return parameters;
        }
    }
}
