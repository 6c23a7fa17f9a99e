/*
 * A DataSet built by hand in the shape of a typed one for the parameter file, with four tables:
 * Group, Param, DeviceInfo and ProductionInfo. Param rows are tied to their Group through a hidden
 * integer Group_Id and a nested relation, so ReadXml and WriteXml see each Param element inside
 * its Group element. Every other column is a string, and the row properties turn DBNull into null
 * on read and null into DBNull on write through Get and Set. Each table overrides GetRowType and
 * NewRowFromBuilder so that NewRow and child-row lookups give the typed row classes the casts here
 * rely on.
 */
using System;
using System.Data;
using DranoLix;

namespace ECL.Communication.ModbusCom
{
    /// <summary>
    /// The parameter file model: groups holding parameters (nested in the XML), the device info
    /// and the production info. String columns read null where they hold no value.
    /// </summary>
    public class ECL_configuration : DataSet
    {
        /// <summary>
        /// The relation's name, used both to create it and to look up a row's parent or children.
        /// </summary>
        const string GroupParamRelation = "Group_Param";

        public ECL_configuration()
        {
            DataSetName = "ECL_configuration";
            Group = new GroupDataTable();
            Param = new ParamDataTable();
            DeviceInfo = new DeviceInfoDataTable();
            ProductionInfo = new ProductionInfoDataTable();
            // Both tables must belong to this DataSet before the relation between them is added;
            // Relations.Add rejects tables of another set.
            Tables.Add(Group);
            Tables.Add(Param);
            Tables.Add(DeviceInfo);
            Tables.Add(ProductionInfo);
            DataRelation relation = new DataRelation(GroupParamRelation, Group.Columns["Group_Id"], Param.Columns["Group_Id"]);
            // Nested makes the XML hold each Param inside its Group element instead of beside it,
            // and lets ReadXml fill Group_Id from that nesting.
            relation.Nested = true;
            Relations.Add(relation);
        }

        /// <summary>
        /// Set only in the constructor, so each property keeps naming the same table that was added
        /// to Tables.
        /// </summary>
        public GroupDataTable Group { get; private set; }
        public ParamDataTable Param { get; private set; }
        public DeviceInfoDataTable DeviceInfo { get; private set; }
        public ProductionInfoDataTable ProductionInfo { get; private set; }

        static string Get(DataRow row, string column)
        {
            // The cast holds because every column read through here is a string column; Group_Id
            // is read by its own properties.
            return row.IsNull(column) ? null : (string)row[column];
        }

        static void Set(DataRow row, string column, string value)
        {
            // A null string is stored as DBNull, so Get reads it back as null and IsNull is true.
            row[column] = (object)value ?? DBNull.Value;
        }

        static void AddColumns(DataTable table, MappingType mapping, params string[] names)
        {
            foreach (string name in names)
            {
                // No expression; the mapping decides whether the column becomes an XML attribute,
                // a child element or the element's text.
                table.Columns.Add(new DataColumn(name, typeof(string), null, mapping));
            }
        }

        /// <summary>
        /// The hidden key that ties a Param to its Group in the nested XML.
        /// </summary>
        static DataColumn AddGroupId(DataTable table)
        {
            // Hidden keeps the key out of the XML; the nesting alone carries the link.
            DataColumn column = new DataColumn("Group_Id", typeof(int), null, MappingType.Hidden);
            table.Columns.Add(column);
            return column;
        }

        public class GroupDataTable : TypedTableBase<GroupRow>
        {
            public GroupDataTable()
            {
                TableName = "Group";
                AddColumns(this, MappingType.Attribute, "_GroupNo_", "Name");
                DataColumn id = AddGroupId(this);
                // New groups get keys 0, 1, 2 and so on from the default seed and step, and Unique
                // keeps two groups from sharing a key, as the relation's parent column needs.
                id.AutoIncrement = true;
                id.Unique = true;
            }

            public int Count { get { return Rows.Count; } }
            public GroupRow this[int index] { get { return (GroupRow)Rows[index]; } }

            public void RemoveGroupRow(GroupRow row)
            {
                Rows.Remove(row);
            }

            protected override Type GetRowType() { return typeof(GroupRow); }
            /// <summary>
            /// NewRow calls this, so NewRow on this table gives a GroupRow and the casts to
            /// GroupRow hold.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new GroupRow(builder); }
        }

        public class GroupRow : DataRow
        {
            internal GroupRow(DataRowBuilder builder) : base(builder) { }

            public string _GroupNo_ { get { return Get(this, "_GroupNo_"); } set { Set(this, "_GroupNo_", value); } }
            public string Name { get { return Get(this, "Name"); } set { Set(this, "Name", value); } }
            /// <summary>
            /// On a group the key is always set, by AutoIncrement or by ReadXml.
            /// </summary>
            public int Group_Id { get { return (int)this["Group_Id"]; } set { this["Group_Id"] = value; } }

            public ParamRow[] GetParamRows()
            {
                // The child array is created with the Param table's row type, so the cast to
                // ParamRow[] holds; a group without parameters gives an empty array.
                return (ParamRow[])GetChildRows(GroupParamRelation);
            }
        }

        public class ParamDataTable : TypedTableBase<ParamRow>
        {
            public ParamDataTable()
            {
                TableName = "Param";
                AddColumns(this, MappingType.Attribute, "PNU", "Format", "Type", "Scale", "Unit", "Descrip", "Min", "Max", "Default",
                    "Writable", "Value", "Conversion_ID", "ProdWrite", "ProdFlexible");
                // SimpleContent puts the text inside the Param element; a table with such a column
                // allows no element columns, so the other Param columns are attributes.
                AddColumns(this, MappingType.SimpleContent, "Param_Text");
                // Not unique here: many parameters share their group's key.
                AddGroupId(this);
            }

            public int Count { get { return Rows.Count; } }
            public ParamRow this[int index] { get { return (ParamRow)Rows[index]; } }

            /// <summary>
            /// The arguments do not follow the column order: Param_Text comes before Conversion_ID,
            /// and the parent group before ProdWrite and ProdFlexible.
            /// </summary>
            public ParamRow AddParamRow(string PNU, string Format, string Type, string Scale, string Unit, string Descrip, string Min, string Max,
                string Default, string Writable, string Value, string Param_Text, string Conversion_ID, GroupRow parentGroupRowByGroup_Param,
                string ProdWrite, string ProdFlexible)
            {
                ParamRow row = (ParamRow)NewRow();
                row.PNU = PNU;
                // Format, Min, Max, Default and Conversion_ID have no typed properties and are set
                // through the indexer.
                row["Format"] = Format;
                row.Type = Type;
                row.Scale = Scale;
                row.Unit = Unit;
                row.Descrip = Descrip;
                row["Min"] = Min;
                row["Max"] = Max;
                row["Default"] = Default;
                row.Writable = Writable;
                row.Value = Value;
                row.Param_Text = Param_Text;
                row["Conversion_ID"] = Conversion_ID;
                row.ProdWrite = ProdWrite;
                row.ProdFlexible = ProdFlexible;
                // Without a parent group Group_Id stays DBNull; the row's GroupRow then gives
                // null, and reading its Group_Id property throws on the cast to int.
                if (parentGroupRowByGroup_Param != null)
                {
                    row.Group_Id = parentGroupRowByGroup_Param.Group_Id;
                }
                Rows.Add(row);
                return row;
            }

            public void RemoveParamRow(ParamRow row)
            {
                Rows.Remove(row);
            }

            /// <summary>
            /// GetChildRows builds its array from this type, which is what lets
            /// GroupRow.GetParamRows cast its result.
            /// </summary>
            protected override Type GetRowType() { return typeof(ParamRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ParamRow(builder); }
        }

        public class ParamRow : DataRow
        {
            internal ParamRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Each property reads and writes the column of its own name through Get and Set.
            /// </summary>
            public string PNU { get { return Get(this, "PNU"); } set { Set(this, "PNU", value); } }
            public string Type { get { return Get(this, "Type"); } set { Set(this, "Type", value); } }
            public string Scale { get { return Get(this, "Scale"); } set { Set(this, "Scale", value); } }
            public string Unit { get { return Get(this, "Unit"); } set { Set(this, "Unit", value); } }
            public string Descrip { get { return Get(this, "Descrip"); } set { Set(this, "Descrip", value); } }
            public string Writable { get { return Get(this, "Writable"); } set { Set(this, "Writable", value); } }
            public string Value { get { return Get(this, "Value"); } set { Set(this, "Value", value); } }
            public string ProdWrite { get { return Get(this, "ProdWrite"); } set { Set(this, "ProdWrite", value); } }
            public string ProdFlexible { get { return Get(this, "ProdFlexible"); } set { Set(this, "ProdFlexible", value); } }
            public string Param_Text { get { return Get(this, "Param_Text"); } set { Set(this, "Param_Text", value); } }
            public int Group_Id { get { return (int)this["Group_Id"]; } set { this["Group_Id"] = value; } }

            /// <summary>
            /// Gives null when no group matches the row's Group_Id; setting it writes the new
            /// parent's Group_Id into this row.
            /// </summary>
            public GroupRow GroupRow
            {
                get { return (GroupRow)GetParentRow(GroupParamRelation); }
                set { SetParentRow(value, Table.ParentRelations[GroupParamRelation]); }
            }

            /// <summary>
            /// The device datapoint made for this row by LoadFromModel.
            /// </summary>
            public Datapoint datapoint { get; set; }

            /// <summary>
            /// Only the exact text "TRUE" counts; "True" or a null Writable gives false.
            /// </summary>
            public bool IsWritable { get { return Writable == "TRUE"; } }

            /// <summary>
            /// The row of the same PNU in a file loaded for comparison.
            /// </summary>
            public ParamRow Comparative { get; set; }
        }

        public class DeviceInfoDataTable : TypedTableBase<DeviceInfoRow>
        {
            public DeviceInfoDataTable()
            {
                TableName = "DeviceInfo";
                AddColumns(this, MappingType.Element, "Customer", "Description", "DeviceInfo", "AppInfo", "ImperfectModelMatch", "UnknownModelMatch");
            }

            /// <summary>
            /// This table has no Count property; callers use Rows.Count.
            /// </summary>
            public DeviceInfoRow this[int index] { get { return (DeviceInfoRow)Rows[index]; } }

            public DeviceInfoRow AddDeviceInfoRow(string Customer, string Description, string DeviceInfo, string AppInfo, string ImperfectModelMatch, string UnknownModelMatch)
            {
                DeviceInfoRow row = (DeviceInfoRow)NewRow();
                // The array follows the column order set in the constructor, so the arguments must
                // keep that order.
                row.ItemArray = new object[] { Customer, Description, DeviceInfo, AppInfo, ImperfectModelMatch, UnknownModelMatch };
                Rows.Add(row);
                return row;
            }

            protected override Type GetRowType() { return typeof(DeviceInfoRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new DeviceInfoRow(builder); }
        }

        public class DeviceInfoRow : DataRow
        {
            internal DeviceInfoRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Customer has no property here and is reached only through the indexer.
            /// </summary>
            public string Description { get { return Get(this, "Description"); } set { Set(this, "Description", value); } }
            public string DeviceInfo { get { return Get(this, "DeviceInfo"); } set { Set(this, "DeviceInfo", value); } }
            public string AppInfo { get { return Get(this, "AppInfo"); } set { Set(this, "AppInfo", value); } }
            public string ImperfectModelMatch { get { return Get(this, "ImperfectModelMatch"); } set { Set(this, "ImperfectModelMatch", value); } }
            public string UnknownModelMatch { get { return Get(this, "UnknownModelMatch"); } set { Set(this, "UnknownModelMatch", value); } }
        }

        public class ProductionInfoDataTable : TypedTableBase<ProductionInfoRow>
        {
            public ProductionInfoDataTable()
            {
                TableName = "ProductionInfo";
                AddColumns(this, MappingType.Element, "Name", "Application", "Language", "Description", "IconUrl");
            }

            public ProductionInfoRow this[int index] { get { return (ProductionInfoRow)Rows[index]; } }

            /// <summary>
            /// Takes one value per column, in column order; values past the last column are not kept.
            /// </summary>
            public ProductionInfoRow AddProductionInfoRow(params string[] values)
            {
                ProductionInfoRow row = (ProductionInfoRow)NewRow();
                // Example: ("Pump", "Heating") fills Name and Application and leaves Language,
                // Description and IconUrl null; seven values fill all five columns and drop the
                // last two.
                for (int i = 0; i < Columns.Count && i < values.Length; i++)
                {
                    // Index i meets the columns in the order the constructor added them: Name,
                    // Application, Language, Description, IconUrl.
                    row[i] = values[i];
                }
                Rows.Add(row);
                return row;
            }

            protected override Type GetRowType() { return typeof(ProductionInfoRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ProductionInfoRow(builder); }
        }

        public class ProductionInfoRow : DataRow
        {
            internal ProductionInfoRow(DataRowBuilder builder) : base(builder) { }

            public string Name { get { return Get(this, "Name"); } set { Set(this, "Name", value); } }
            public string Application { get { return Get(this, "Application"); } set { Set(this, "Application", value); } }
            public string Language { get { return Get(this, "Language"); } set { Set(this, "Language", value); } }
            public string Description { get { return Get(this, "Description"); } set { Set(this, "Description", value); } }
            public string IconUrl { get { return Get(this, "IconUrl"); } set { Set(this, "IconUrl", value); } }
        }
    }
}
