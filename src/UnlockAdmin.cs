/*
 * Grants the application system administrator role two admin permissions by adding the grant value
 * to the matching PermissionSetting record for each.
 */
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using Lorlenia.Tng.Customizations.Properties;


namespace Lorlenia.Tng.Customizations
{   
    /// <summary>
    /// Customization to unlock link permissions in admin
    /// </summary>
    public class UnlockAdmin : Lorlenia.Tng.Core.Customization
    {
        protected override void DoWork()
        {
            Unlock("Admin.LaunchManagePermissions");
            Unlock("Admin.Permissions");
        }

        private void Unlock(string permission)
        {
            Query query = new Query("PermissionSetting");
            query.Criteria.Add(new LinkedUidCriterion(new UniqueKey(Resources.Role_ApplicationSystemAdministrator, "Role"), "PermissionSetting.Role"));
            // Together these criteria should select exactly one PermissionSetting: the one for
            // this role whose Permission link points at a permission with this name.
            query.Criteria.Add(ComparisonCriterion.BuildFromPath("PermissionSetting.Permission\\Permission.Name", permission));

            QueryResult results = EntityServiceHelper.ExecuteQuery(this.EntityService, query);

            // Zero or several matches throw just like a failed query, so if the second permission
            // fails the first one has already been saved.
            if (results.IsOk && results.Count == 1)
            {
                EntityState entityState = new EntityState(results[0].Uid);
                // Adds the grant value as a new link on PermissionSetting.Value, while the setting
                // record itself is only marked for update.
                entityState.Links["PermissionSetting.Value"].Values[new UniqueKey(Resources.PermissionValue_Set1_Grant, "PermissionValue")] = UidChangeCue.Create;
                entityState.Uid.ChangeCue = UidChangeCue.Update;
                EntityServiceHelper.SaveEntity(this.EntityService, entityState);
            }
            else
            {
                throw new TngException(string.Format("AddRoles procedure failed to execute query to fetch PermissionSetting for {0} and {1}",
                    Resources.Role_ApplicationSystemAdministrator, permission));
            }
        }
    }
}
