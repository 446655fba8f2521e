/*
 * When the Retain.Enabled setting is true, queues an UpdateRetain notification for every client,
 * every audit and every staff person inside one notification transaction. Each notification
 * carries the entity's retain ID when it is nonzero, plus the list of source links configured for
 * that entity's type. The transaction is ended with true once all the work is done; if any step
 * throws, it is ended with false and the exception is rethrown.
 */
using System;
using System.Xml.Serialization;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using Lorlenia.Tng.Customizations.Properties;

namespace Lorlenia.Tng.Customizations
{   
    /// <summary>
    /// Called by the notification service when setting the retain ID
    /// </summary>
    public class UpdateRetain : Lorlenia.Tng.Core.Customization
    {
        protected override void DoWork()
        {
            Guid transaction = System.Guid.NewGuid();
            TngNotify.BeginTransaction(transaction);
            try 
            {
                // The setting value goes through Convert.ToBoolean; a value it cannot convert
                // throws, and the catch then ends the transaction with false.
                bool retainEnabled = Convert.ToBoolean(SystemSettingStore.GetValue("Retain.Enabled").Value);
                if (retainEnabled) 
                {
                    Update("Client", null, transaction);

                    Update("Audit", null, transaction);

                    ICriterion staffCriterion = new LinkedUidCriterion(PersonType.Staff, "Person.Type");
                    Update("Person", staffCriterion, transaction);
                }
                // Also reached when retain is disabled, so the empty transaction is still closed.
                TngNotify.EndTransaction(transaction, true);
            }
            catch
            {
                // closes transaction so that all notification and message objects are cleared down
                TngNotify.EndTransaction(transaction, false);
                throw;
            }
        }

        private void Update(string mid, ICriterion criteria, Guid transaction)
        {
            Query query = new Query(mid);
            if(!object.Equals(criteria, null))
            {
                query.Criteria.Merge(criteria);               
            }
            // Adds the RetainID property to the query under the alias "retainID", which is read
            // back for each row below.
            query.Properties.Add(TypeStore.Join(mid, "RetainID"), "retainID");

            QueryResult results = EntityServiceHelper.ExecuteQuery(this.EntityService, query);
            
            if (results.IsOk)
            {
                // Reads the setting named after the type, e.g. Retain.Audit.Source for audits, and
                // splits it into link names.
                string[] Links = TypeStore.SplitMids(SystemSettingStore.GetValue(string.Format("Retain.{0}.Source", mid)).Value);
                string elements = string.Empty;

                // Get the links as a string to pass through notification
                // Used to limit the messages sent and only send required messages
                foreach(string Link in Links)
                {
                    // RetainID is left out because it is sent separately; e.g. names A, RetainID,
                    // B give the string "A, B".
                    if(Link != "RetainID")
                    {
                        if (elements != string.Empty)
                        {
                            elements += ", ";
                        }
                        elements += Link;
                    }
                }

                foreach (ResultRow result in results)              
                {
                    UniqueKey uid = result.Uid;
                    // A retain ID of 0 is not sent, because Notify adds RetainID only when it is
                    // nonzero.
                    int retainID = result["retainID"].Get<int>();
                    Notify(uid, retainID, elements, transaction);
                }
            }
            else
            {
                throw new TngException(string.Format("UpdateRetain could not execute query to fetch {0}s", mid), results.Errors);
            }
        }
    
        private void Notify(UniqueKey uid, int retainID, string elements, System.Guid transaction)
        {
            SerializableDictionary<string, string> additionalValues = new SerializableDictionary<string, string>();
            if (retainID != 0)
            {
                additionalValues.Add("RetainID", retainID.ToString());
            }
            // When called from Update, elements is never null, so even an empty string (no source
            // links other than RetainID) is added.
            if (elements != null)
            {
                additionalValues.Add("Elements", elements);
            }
                       
            TngNotify.AddToNotification("UpdateRetain", uid, transaction, additionalValues);
        }
    }
}
