/*
 * Wraps single calls to an IEntityService. Each helper puts one procedure call, query, get or save
 * into a request message, takes the first payload result, and turns a failed result into a
 * TngException carrying the service errors. Procedure calls and saves also throw when the result
 * is OK but reports faults, with the faults stored in the exception's Data under "faults".
 * DisableBusinessRules and EnableBusinessRules work as a pair: the result of the first supplies
 * the parameters for the second.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using Resources = Lorlenia.Tng.Customizations.Properties.Resources;

namespace Lorlenia.Tng.Customizations
{
    internal static class EntityServiceHelper
    {
        internal static ProcedureResult ExecuteProcedure(IEntityService service, string name,
            IDictionary<string, object> parameters)
        {
            // A procedure name missing from ProcedureStore is registered before the call is built,
            // with the name passed as both of its first two arguments.
            if (!ProcedureStore.Contains(name))
            {
                ProcedureStore.AddProcedure(name, name, null, null);
            }

            var call = new ProcedureCall(name);

            // Null parameters produce a call with no parameters rather than an error.
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    call.Parameters.Add(kvp.Key, kvp.Value);
                }
            }

            var request = new RequestMessage<ProcedureCall>(new List<ProcedureCall> { call });
            var result = service.ExecuteProcedures(request).Payload[0];

            if (!result.IsOk)
            {
                throw new TngException(string.Format(Resources.MsgExExecuteProcedureError, call.Name), result.Errors);
            }

            // Errors are checked before faults, so a result with both throws the error exception,
            // and the faults are not attached.
            if (result.HasFaults)
            {
                var exception = new TngException(string.Format(Resources.MsgExExecuteProcedureFault, call.Name));
                exception.Data.Add("faults", result.Faults);
                throw exception;
            }

            return result;
        }

        internal static QueryResult ExecuteQuery(IEntityService service, Query query)
        {
            var request = new RequestMessage<Query>(new List<Query> { query });
            var result = service.ExecuteQueries(request).Payload[0];

            if (!result.IsOk)
            {
                throw new TngException(string.Format(Resources.MsgExExecuteQueryError, result.QueryId), result.Errors);
            }

            return result;
        }

        internal static EntityState GetEntity(IEntityService service, UniqueKey uid)
        {
            var call = new GetCall(uid);
            var request = new RequestMessage<GetCall>(new List<GetCall> { call });
            var result = service.ExecuteGets(request).Payload[0];

            if (!result.IsOk)
            {
                throw new TngException(string.Format(Resources.MsgExExecuteGetError, uid), result.Errors);
            }

            // Only one uid is requested, so the first entity of the result is the one asked for.
            return result.Entities[0];
        }

        internal static EntityState SaveEntity(IEntityService service, EntityState state)
        {
            var request = new RequestMessage<EntityState>(new List<EntityState> { state });
            var result = service.SaveEntities(request).Payload[0];

            if (!result.IsOk)
            {
                throw new TngException(string.Format(Resources.MsgExSaveEntityError, state.Uid), result.Errors);
            }

            if (result.HasFaults)
            {
                var exception = new TngException(string.Format(Resources.MsgExSaveEntityFault, state.Uid));
                exception.Data.Add("faults", result.Faults);
                throw exception;
            }

            return result;
        }

        internal static ProcedureResult DisableBusinessRules(IEntityService service, string type)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("type", type);
            return ExecuteProcedure(service, "DisableBusinessRules", parameters);
        }

        /// <summary>
        /// Passes the parameters returned by DisableBusinessRules back unchanged. The caller must
        /// therefore keep that result until the rules are enabled again.
        /// </summary>
        internal static void EnableBusinessRules(IEntityService service, ProcedureResult result)
        {
            ExecuteProcedure(service, "EnableBusinessRules", result.Parameters);
        }

    }
}
