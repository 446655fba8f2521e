/*
 * Reads element settings from Config.xml in the customization's directory and runs the
 * "ConfigureElement" procedure once for each entry. When a result returns a Segmentation, that
 * segmentation is recorded and "ConfigureElementLanguage" runs with the result's parameters. After
 * the loop, every recorded segmentation is passed in a single "RefreshSegmentations" call.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using Lorlenia.Tng.Agent.Behaviors;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

#endregion

namespace Lorlenia.Tng.Customizations {
    public class ConfigureElements : Customization {
        const String CONFIG_FILE_NAME = "Config.xml";

        protected override void DoWork() {
            List<String> segmentations = new List<String>();

            foreach (Dictionary<String, Object> element in 
                // Read configuration
                CustomizationConfiguration.ReadXml(Path.Combine(DirectoryName, CONFIG_FILE_NAME))) {

                // ConfigureElement
                 ProcedureResult result = EntityServiceHelper.ExecuteProcedure(
                    EntityService, "ConfigureElement", element);

                 if (result.Parameters.ContainsKey("Segmentation")) {
                     segmentations.Add((String)result.Parameters["Segmentation"]);

                     // ConfigureElementLanguage
                     EntityServiceHelper.ExecuteProcedure(EntityService,
                         "ConfigureElementLanguage", result.Parameters);
                 }
            }

            // Runs even when no entry produced a segmentation, in which case it passes an empty
            // list.
            RefreshSegmentations(segmentations);
        }

         void RefreshSegmentations(List<String> segmentations) {
             Dictionary<String, Object> parameters = new Dictionary<String, Object>();
             parameters.Add("segmentations", segmentations);
             EntityServiceHelper.ExecuteProcedure(EntityService, "RefreshSegmentations", parameters);
         }
    }
}
