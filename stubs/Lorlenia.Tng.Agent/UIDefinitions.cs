// Stand-in for the Lorlenia Tng agent: editors of the XML of UIDefinition records. It is not the
// real agent and renders nothing. An item of a definition is a child element that names its element
// in an Element attribute (a mode in a Name attribute); it is found by that mid or by the mid's last
// part. Edits go to Xml, and to Xml_Default as well when updateDefaultXml is true.
using System;
using System.Linq;
using System.Xml.Linq;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Agent
{
    public enum PropertyGridCellInsert
    {
        After,
        Before,
        Bottom,
        Last,
        Replace
    }

    public enum HideFrom
    {
        None,
        Desktop,
        Web
    }

    internal static class Definition
    {
        private static EntityModel Get(IEntityMap map, string definitionName)
        {
            UniqueKey uid = UIDefinitionStore.GetUid(definitionName);
            if (uid == null)
            {
                throw new TngException(string.Format("UI definition {0} does not exist", definitionName));
            }
            return map.GetEntity(uid);
        }

        internal static void Edit(IEntityMap map, string definitionName, bool updateDefaultXml, Action<XElement> edit)
        {
            EntityModel model = Get(map, definitionName);
            foreach (string mid in updateDefaultXml ? new[] { "UIDefinition.Xml", "UIDefinition.Xml_Default" } : new[] { "UIDefinition.Xml" })
            {
                string xml = (string)model.Properties[mid].Value;
                if (!string.IsNullOrEmpty(xml))
                {
                    XElement root = XElement.Parse(xml);
                    edit(root);
                    model.Properties[mid].Value = root.ToString(SaveOptions.DisableFormatting);
                }
            }
        }

        internal static XElement Find(XElement root, string name, string itemName = null)
        {
            return root.Descendants().FirstOrDefault(item => (itemName == null || item.Name == itemName) && Matches(item, name));
        }

        private static bool Matches(XElement item, string name)
        {
            string key = Key(item);
            return key != null && name != null && (key == name || key.Substring(key.LastIndexOf('.') + 1) == name);
        }

        private static string Key(XElement item)
        {
            return (string)item.Attribute("Element") ?? (string)item.Attribute("Name");
        }

        internal static bool Exists(IEntityMap map, string definitionName, string name, bool inDefaultXml)
        {
            string xml = (string)Get(map, definitionName).Properties[inDefaultXml ? "UIDefinition.Xml_Default" : "UIDefinition.Xml"].Value;
            return !string.IsNullOrEmpty(xml) && Find(XElement.Parse(xml), name) != null;
        }

        internal static void Delete(IEntityMap map, string definitionName, string name, bool updateDefaultXml, string itemName = null)
        {
            Edit(map, definitionName, updateDefaultXml, root =>
            {
                XElement item = Find(root, name, itemName);
                if (item != null)
                {
                    item.Remove();
                }
            });
        }

        /// <summary>
        /// Appends an item unless the definition holds one for the same element already.
        /// </summary>
        internal static void Add(IEntityMap map, string definitionName, string xml, bool updateDefaultXml)
        {
            Edit(map, definitionName, updateDefaultXml, root =>
            {
                XElement item = XElement.Parse(xml);
                if (Find(root, Key(item)) == null)
                {
                    root.Add(item);
                }
            });
        }

        internal static void SetHideFrom(IEntityMap map, string definitionName, string name, HideFrom hideFrom, bool updateDefaultXml)
        {
            Edit(map, definitionName, updateDefaultXml, root =>
            {
                XElement item = Find(root, name);
                if (item != null)
                {
                    item.Elements("HideFrom").Remove();
                    if (hideFrom != HideFrom.None)
                    {
                        item.Add(new XElement("HideFrom", hideFrom));
                    }
                }
            });
        }
    }

    /// <summary>
    /// A property grid: sections (Section elements with a Name and a Title) holding cells.
    /// </summary>
    public class PropertyGridDefinition
    {
        public static void AddSection(IEntityMap map, string definitionName, string sectionName, string title, PropertyGridCellInsert insert, string relativeTo, bool updateDefaultXml)
        {
            Definition.Edit(map, definitionName, updateDefaultXml, root =>
            {
                if (FindSection(root, sectionName) != null)
                {
                    return;
                }
                XElement section = new XElement("Section", new XAttribute("Name", sectionName), new XAttribute("Title", title ?? sectionName));
                XElement anchor = FindSection(root, relativeTo);
                if (anchor != null && insert == PropertyGridCellInsert.Before)
                {
                    anchor.AddBeforeSelf(section);
                }
                else if (anchor != null && (insert == PropertyGridCellInsert.After || insert == PropertyGridCellInsert.Replace))
                {
                    anchor.AddAfterSelf(section);
                }
                else
                {
                    root.Add(section);
                }
            });
        }

        /// <summary>
        /// Places a cell relative to the cell or section named relativeTo; Replace places it after
        /// that cell, to take its place once the cell is deleted.
        /// </summary>
        public static void AddCell(IEntityMap map, string definitionName, PropertyGridCellInsert insert, string relativeTo, string cellXml, bool updateDefaultXml)
        {
            Definition.Edit(map, definitionName, updateDefaultXml, root =>
            {
                XElement cell = XElement.Parse(cellXml);
                if (insert == PropertyGridCellInsert.Replace || Definition.Find(root, (string)cell.Attribute("Element")) == null)
                {
                    Place(root, cell, insert, relativeTo);
                }
            });
        }

        public static void DeleteCell(IEntityMap map, string definitionName, string sectionName, string cellName, bool updateDefaultXml)
        {
            Definition.Edit(map, definitionName, updateDefaultXml, root =>
            {
                XElement cell = Definition.Find(FindSection(root, sectionName) ?? root, cellName);
                if (cell != null)
                {
                    cell.Remove();
                }
            });
        }

        public static bool CellExists(IEntityMap map, string definitionName, string sectionName, string cellName, bool inDefaultXml)
        {
            return Definition.Exists(map, definitionName, cellName, inDefaultXml);
        }

        public static void MoveCell(IEntityMap map, string definitionName, string cellName, string sectionName, PropertyGridCellInsert insert, string relativeTo, bool updateDefaultXml)
        {
            Definition.Edit(map, definitionName, updateDefaultXml, root =>
            {
                XElement cell = Definition.Find(FindSection(root, sectionName) ?? root, cellName);
                if (cell != null && !string.IsNullOrEmpty(relativeTo))
                {
                    cell.Remove();
                    Place(root, cell, insert, relativeTo);
                }
            });
        }

        public static void SetHideFrom(IEntityMap map, string definitionName, string cellName, HideFrom hideFrom, bool updateDefaultXml)
        {
            Definition.SetHideFrom(map, definitionName, cellName, hideFrom, updateDefaultXml);
        }

        private static XElement FindSection(XElement root, string name)
        {
            return name == null ? null : root.Descendants("Section").FirstOrDefault(s => (string)s.Attribute("Name") == name);
        }

        private static void Place(XElement root, XElement cell, PropertyGridCellInsert insert, string relativeTo)
        {
            XElement section = FindSection(root, relativeTo);
            XElement anchor = section == null ? Definition.Find(root, relativeTo) : null;
            XElement last = root.Descendants("Section").LastOrDefault() ?? root;

            if (anchor != null && insert == PropertyGridCellInsert.Before)
            {
                anchor.AddBeforeSelf(cell);
            }
            else if (anchor != null && (insert == PropertyGridCellInsert.After || insert == PropertyGridCellInsert.Replace))
            {
                anchor.AddAfterSelf(cell);
            }
            else if (insert == PropertyGridCellInsert.Last)
            {
                last.Add(cell);
            }
            else
            {
                (section ?? (anchor == null ? null : anchor.Parent) ?? last).Add(cell);
            }
        }
    }

    public class DataGridCellDefaults
    {
        public static bool CellExists(IEntityMap map, string definitionName, string cellName, bool inDefaultXml)
        {
            return Definition.Exists(map, definitionName, cellName, inDefaultXml);
        }

        public static void DeleteCell(IEntityMap map, string definitionName, string cellName, bool updateDefaultXml)
        {
            Definition.Delete(map, definitionName, cellName, updateDefaultXml);
        }

        public static void SetHideFrom(IEntityMap map, string definitionName, string cellName, HideFrom hideFrom, bool updateDefaultXml)
        {
            Definition.SetHideFrom(map, definitionName, cellName, hideFrom, updateDefaultXml);
        }

        public static void AddCell(IEntityMap map, string definitionName, string cellXml, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, cellXml, updateDefaultXml);
        }

        public static void AddLinkedPath(IEntityMap map, string definitionName, string linkedPath, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, new XElement("LinkedPath", new XAttribute("Element", linkedPath)).ToString(), updateDefaultXml);
        }
    }

    public class ColumnDefaultsDefinition
    {
        public static bool ColumnExists(IEntityMap map, string definitionName, string column, bool inDefaultXml)
        {
            return Definition.Exists(map, definitionName, column, inDefaultXml);
        }

        public static void DeleteColumn(IEntityMap map, string definitionName, string column, bool updateDefaultXml)
        {
            Definition.Delete(map, definitionName, column, updateDefaultXml);
        }

        public static void SetHideFrom(IEntityMap map, string definitionName, string column, HideFrom hideFrom, bool updateDefaultXml)
        {
            Definition.SetHideFrom(map, definitionName, column, hideFrom, updateDefaultXml);
        }

        public static void AddColumn(IEntityMap map, string definitionName, string columnXml, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, columnXml, updateDefaultXml);
        }
    }

    public class FilterDefaultsDefinition
    {
        public static bool FilterExists(IEntityMap map, string definitionName, string element, bool inDefaultXml)
        {
            return Definition.Exists(map, definitionName, element, inDefaultXml);
        }

        public static void DeleteFilter(IEntityMap map, string definitionName, string element, bool updateDefaultXml)
        {
            Definition.Delete(map, definitionName, element, updateDefaultXml);
        }

        public static void SetHideFrom(IEntityMap map, string definitionName, string element, HideFrom hideFrom, bool updateDefaultXml)
        {
            Definition.SetHideFrom(map, definitionName, element, hideFrom, updateDefaultXml);
        }

        public static void AddFilter(IEntityMap map, string definitionName, string filterXml, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, filterXml, updateDefaultXml);
        }
    }

    /// <summary>
    /// Segmentation and Aggregation items of a chart definition.
    /// </summary>
    public class ChartSegmentations
    {
        public static bool Exists(IEntityMap map, string definitionName, string element, bool inDefaultXml)
        {
            return Definition.Exists(map, definitionName, element, inDefaultXml);
        }

        public static void DeleteSegmentation(IEntityMap map, string definitionName, string element, bool updateDefaultXml)
        {
            Definition.Delete(map, definitionName, element, updateDefaultXml, "Segmentation");
        }

        public static void DeleteAggregation(IEntityMap map, string definitionName, string element, bool updateDefaultXml)
        {
            Definition.Delete(map, definitionName, element, updateDefaultXml, "Aggregation");
        }

        public static void SetHideFrom(IEntityMap map, string definitionName, string element, HideFrom hideFrom, bool updateDefaultXml)
        {
            Definition.SetHideFrom(map, definitionName, element, hideFrom, updateDefaultXml);
        }

        public static void AddSegmentation(IEntityMap map, string definitionName, string segmentationXml, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, segmentationXml, updateDefaultXml);
        }

        public static void AddAggregation(IEntityMap map, string definitionName, string aggregationXml, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, aggregationXml, updateDefaultXml);
        }
    }

    public class HierarchyMatrixSegmentationsDefinition
    {
        public static bool Exists(IEntityMap map, string definitionName, string element, bool inDefaultXml)
        {
            return Definition.Exists(map, definitionName, element, inDefaultXml);
        }

        public static void DeleteSegmentation(IEntityMap map, string definitionName, string element, bool updateDefaultXml)
        {
            Definition.Delete(map, definitionName, element, updateDefaultXml);
        }

        public static void SetHideFrom(IEntityMap map, string definitionName, string element, HideFrom hideFrom, bool updateDefaultXml)
        {
            Definition.SetHideFrom(map, definitionName, element, hideFrom, updateDefaultXml);
        }

        public static void AddSegmentation(IEntityMap map, string definitionName, string segmentationXml, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, segmentationXml, updateDefaultXml);
        }
    }

    /// <summary>
    /// The modes of a data-grid document, each a Mode element with a Name.
    /// </summary>
    public class DataGridDocumentDefinition
    {
        public static void DeleteMode(IEntityMap map, string definitionName, string modeName, bool updateDefaultXml)
        {
            Definition.Delete(map, definitionName, modeName, updateDefaultXml);
        }

        public static void AddMode(IEntityMap map, string definitionName, string modeXml, bool updateDefaultXml)
        {
            Definition.Add(map, definitionName, modeXml, updateDefaultXml);
        }
    }
}
