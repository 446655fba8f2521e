/*
 * Finds one workflow by name, sets its active flag and, when a non-empty alias is given, rewrites
 * the alias entity that the workflow links to. It reads the Name, Active and Alias inputs that the
 * EnableWorkflows customization fills from its configuration file.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a procedure that activates a workflow.
    /// </summary>
    public class EnableWorkflow : Procedure
    {
        /// <summary>
        /// Invokes the procedure.
        /// </summary>
        protected override void Invoke()
        {
            string name = (string)this.InputParameters["Name"];
            bool active = (bool)this.InputParameters["Active"];
            string alias = (string)this.InputParameters["Alias"];

            UniqueKey uid = this.GetUid(name);

            if (!Object.Equals(uid, null))
            {
                EntityModel workflow = this.Map.GetEntity(uid);
                workflow.Properties["Workflow.Active"].Value = active;

                // An empty or missing alias leaves the workflow's current alias text unchanged.
                if (!String.IsNullOrEmpty(alias))
                {
                    UniqueKey aliasUid = workflow.Links["Workflow.Alias"].Value;
                    // The plural is passed as an empty string, so the alias's plural text is
                    // cleared.
                    LanguageHelper.UpdateAlias(this.Map, aliasUid, alias, String.Empty);
                }
            }
        }

        /// <summary>
        /// Gets the output parameters from the procedure.
        /// </summary>
        /// <param name="parameters">The dictionary of output parameters.</param>
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        private UniqueKey GetUid(string name)
        {
            Query query = new Query("Workflow");
            query.Criteria.Add(new ComparisonCriterion("Workflow.Name", name));
            QueryResult result = this.Map.ExecuteQuery(query);

            // Zero or several matching workflows count as a failed query and raise the exception.
            if (result.IsOk && result.Count == 1)
                return result[0].Uid;
            else
                throw new TngException(String.Format("EnableWorkflow could not execute query to fetch uid for {0}", name), result.Errors);
        }
    }
}
