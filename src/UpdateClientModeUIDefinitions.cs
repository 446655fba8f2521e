/*
 * Adjusts property grid cells and the staff document mode to the client mode given in the "mode"
 * parameter. Every cell it may add is deleted first, so switching modes in either direction
 * removes the cells the new mode does not use.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Agent;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Customizations.Properties;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class UpdateClientModeUIDefinitions : Procedure
    {
        protected override void Invoke()
        {
            var mode = this.GetParameter<string>("mode");

            // The Client.Active cell is appended at the end of Client.Properties only in Multi
            // mode. It is built from the default cell resource with the property name.
            PropertyGridDefinition.DeleteCell(this.Map, "Client.Properties", null, "Client.Active", true);
            if (mode == "Multi")
            {
                PropertyGridDefinition.AddCell(this.Map, "Client.Properties", PropertyGridCellInsert.Last, string.Empty, string.Format(Resources.UIDefinition_PropertyGridCell_Element_Default_Definition, "Client.Active", string.Empty), true);
            }

            // The org unit cells of the person staff grid and the three assignment staff grids are
            // removed here. They are added back only in Single mode, each after the department
            // cell of its grid.
            PropertyGridDefinition.DeleteCell(this.Map, "Person.Staff.Properties", null, "Person.OrgUnit", true);
            PropertyGridDefinition.DeleteCell(this.Map, "ClientAssignment.Staff.Properties", null, "ClientAssignment.Person\\Person.OrgUnit", true);
            PropertyGridDefinition.DeleteCell(this.Map, "EntityAssignment.Staff.Properties", null, "EntityAssignment.Person\\Person.OrgUnit", true);
            PropertyGridDefinition.DeleteCell(this.Map, "AuditAssignment.Staff.Properties", null, "AuditAssignment.Person\\Person.OrgUnit", true);

            if (mode == "Single")
            {
                PropertyGridDefinition.AddCell(this.Map, "Person.Staff.Properties", PropertyGridCellInsert.After, "Person.Departments", Resources.UIDefinition_PropertyGrid_Person_OrgUnit_Definition, true);
                // The shared assignment resource is formatted with the assignment's prefix:
                // Client, Entity or Audit.
                PropertyGridDefinition.AddCell(this.Map, "ClientAssignment.Staff.Properties", PropertyGridCellInsert.After, "ClientAssignment.Person\\Person.DepartmentNames", string.Format(Resources.UIDefinition_PropertyGrid_Assignment_OrgUnit_Definition, "Client"), true);
                PropertyGridDefinition.AddCell(this.Map, "EntityAssignment.Staff.Properties", PropertyGridCellInsert.After, "EntityAssignment.Person\\Person.DepartmentNames", string.Format(Resources.UIDefinition_PropertyGrid_Assignment_OrgUnit_Definition, "Entity"), true);
                PropertyGridDefinition.AddCell(this.Map, "AuditAssignment.Staff.Properties", PropertyGridCellInsert.After, "AuditAssignment.Person\\Person.DepartmentNames", string.Format(Resources.UIDefinition_PropertyGrid_Assignment_OrgUnit_Definition, "Audit"), true);
            }

            // The Person mode of the admin staff document is replaced by the single-client
            // definition in Single mode and by the multi-client definition for any other mode.
            DataGridDocumentDefinition.DeleteMode(this.Map, "Admin.Staff.Document", "Person", true);

            if (mode == "Single")
            {
                DataGridDocumentDefinition.AddMode(this.Map, "Admin.Staff.Document", Resources.UIDefinition_Admin_Staff_Document_Mode_SingleClient, true);
            }
            else
            {
                DataGridDocumentDefinition.AddMode(this.Map, "Admin.Staff.Document", Resources.UIDefinition_Admin_Staff_Document_Mode_MultiClient, true);
            }
        }

        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }
    }
}
