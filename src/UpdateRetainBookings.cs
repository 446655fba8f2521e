/*
 * When both the Retain.Enabled and Retain.CreateBookings settings are true, queues an UpdateRetain
 * notification for each active audit assignment whose person is staff. All notifications go into
 * one transaction. The transaction is ended with true after the loop, or with false and the
 * exception rethrown on any failure, including a failed query.
 */
using System;
using System.Xml.Serialization;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using Lorlenia.Tng.Customizations.Properties;

namespace Lorlenia.Tng.Customizations
{   
    /// <summary>
    /// Update status of audit assignments bookings to open
    /// </summary>
    public class UpdateRetainBookings : Lorlenia.Tng.Core.Customization
    {
        protected override void DoWork()
        {
            Guid transaction = System.Guid.NewGuid();
            TngNotify.BeginTransaction(transaction);
            try 
            {
                // The && short-circuits, so Retain.CreateBookings is read only when Retain.Enabled
                // converts to true; a value Convert.ToBoolean cannot convert throws into the
                // catch.
                bool retainBookings = Convert.ToBoolean(SystemSettingStore.GetValue("Retain.Enabled").Value) && Convert.ToBoolean(SystemSettingStore.GetValue("Retain.CreateBookings").Value);
                if (retainBookings) 
                {
                    Query query = new Query("AuditAssignment");
                    query.Criteria.Add(new ComparisonCriterion("AuditAssignment.Active", true));
                    // The staff filter follows the assignment's Person link to the person's Type,
                    // using the same PersonType.Staff that UpdateRetain uses for people.
                    query.Criteria.Add(LinkedUidCriterion.BuildFromPath(PersonType.Staff, "AuditAssignment.Person\\Person.Type"));

                    QueryResult results = EntityServiceHelper.ExecuteQuery(this.EntityService, query);
        
                    if (results.IsOk) 
                    {
                        foreach (ResultRow result in results)
                        {
                            UniqueKey uid = result.Uid;
                            // Passing 0 and null leaves the additional values dictionary empty, so
                            // only the assignment's uid is given under the UpdateRetain
                            // notification name.
                            Notify(uid, 0, null, transaction);
                        }
                    } 
                    else 
                    {
                        throw new TngException(string.Format("UpdateRetainBookings could not execute query to fetch audit assignments"), results.Errors);
                    }
                } 
                // The transaction is committed only if no error happened. On an exception the
                // notifications are dropped and the error is passed on.
                TngNotify.EndTransaction(transaction, true);
            }
            catch
            {
                // closes transaction so that all notification and message objects are cleared down
                TngNotify.EndTransaction(transaction, false);
                throw;
            }
        }



        /// <summary>
        /// Builds the additional values for one notification, leaving out RetainID when it is 0 and
        /// Elements when it is null.
        /// </summary>
        private void Notify(UniqueKey uid, int retainID, string elements, System.Guid transaction)
        {
            SerializableDictionary<string, string> additionalValues = new SerializableDictionary<string, string>();
            if (retainID != 0)
            {
                additionalValues.Add("RetainID", retainID.ToString());
            }
            if (elements != null)
            {
                additionalValues.Add("Elements", elements);
            }

            TngNotify.AddToNotification("UpdateRetain", uid, transaction, additionalValues);
        }
    }
}
