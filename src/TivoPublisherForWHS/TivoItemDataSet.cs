/*
 * Builds an in-memory typed table of listing rows. The DataSet constructor creates one
 * TivoItemDataTable and registers it. The table defines all its columns once in its own
 * constructor, and the row class wraps each column in a typed property. Rows must come from
 * NewTivoItemDataTableRow, which relies on the GetRowType and NewRowFromBuilder overrides to make
 * DataTable produce the typed row class; AddTivoItemDataTableRow then appends the row. Properties
 * read and write their column by name, so a column renamed in the table constructor must be
 * renamed in its property too.
 */
using System;
using System.Data;

namespace TivoPublisherForWHS
{
    /// <summary>
    /// Typed DataSet holding one listing of folders, files and playlist entries. Every column but
    /// Description starts with a default value, so a row only has to set what it knows; a row
    /// whose Description was never set answers IsDescriptionNull() true.
    /// </summary>
    public class TivoItemDataSet : DataSet
    {
        /// <summary>
        /// The single table, kept here so TivoItemDataTable returns it without looking it up in
        /// Tables by name.
        /// </summary>
        private TivoItemDataTableDataTable _tivoItemDataTable;

        public TivoItemDataSet()
        {
            _tivoItemDataTable = new TivoItemDataTableDataTable();
            // Adding the table to Tables ties it to this DataSet; a DataTable can belong to only
            // one DataSet, so this instance cannot also be added to another.
            Tables.Add(_tivoItemDataTable);
        }

        public TivoItemDataTableDataTable TivoItemDataTable
        {
            get { return _tivoItemDataTable; }
        }

        /// <summary>
        /// The table of listing rows.
        /// </summary>
        public class TivoItemDataTableDataTable : DataTable
        {
            /// <summary>
            /// Columns are added in this fixed order, so their indexes follow the list: FilePath is
            /// 0, Description is 17 and HighDefinition is 25, giving 26 columns.
            /// </summary>
            public TivoItemDataTableDataTable()
                : base("TivoItemDataTable")
            {
                AddColumn("FilePath", typeof(string), string.Empty);
                AddColumn("isFolder", typeof(bool), false);
                AddColumn("Title", typeof(string), string.Empty);
                AddColumn("SourceLocation", typeof(string), string.Empty);
                // DateTime.MinValue stands for a date never set; it is a real value, not DBNull,
                // so the DateTime getters do not fail on a fresh row.
                AddColumn("CreationDateTime", typeof(DateTime), DateTime.MinValue);
                AddColumn("LastAccessDate", typeof(DateTime), DateTime.MinValue);
                AddColumn("LastDateChange", typeof(DateTime), DateTime.MinValue);
                // The 0L literal gives the default the column's own type, long, as 0 does for the
                // int columns.
                AddColumn("SourceSize", typeof(long), 0L);
                AddColumn("SortIndex", typeof(int), 0);
                AddColumn("ContentType", typeof(string), string.Empty);
                AddColumn("SourceFormat", typeof(string), string.Empty);
                AddColumn("LinkUrl", typeof(string), string.Empty);
                AddColumn("ItemCount", typeof(int), 0);
                AddColumn("Container", typeof(string), string.Empty);
                AddColumn("UniqueID", typeof(string), string.Empty);
                AddColumn("Randomizer", typeof(int), 0);
                AddColumn("Folder", typeof(string), string.Empty);
                // Description is the one column whose default is DBNull.Value, which is what makes
                // IsDescriptionNull answer true on a new row.
                AddColumn("Description", typeof(string), DBNull.Value);
                AddColumn("EpisodeTitle", typeof(string), string.Empty);
                AddColumn("Duration", typeof(long), 0L);
                AddColumn("EpisodeNumber", typeof(int), 0);
                AddColumn("Channel", typeof(int), 0);
                AddColumn("Station", typeof(string), string.Empty);
                AddColumn("ProgramId", typeof(string), string.Empty);
                AddColumn("SeriesId", typeof(string), string.Empty);
                AddColumn("HighDefinition", typeof(bool), false);
            }

            /// <summary>
            /// Creates one column of the given type with its default and appends it; a second
            /// column of the same name would make Columns.Add throw DuplicateNameException.
            /// </summary>
            private void AddColumn(string name, Type type, object defaultValue)
            {
                DataColumn column = new DataColumn(name, type);
                column.DefaultValue = defaultValue;
                Columns.Add(column);
            }

            /// <summary>
            /// The cast holds because DataTable builds rows through NewRowFromBuilder below, which
            /// returns this typed row. The row starts detached, holding every column's default,
            /// until AddTivoItemDataTableRow adds it.
            /// </summary>
            public TivoItemDataTableRow NewTivoItemDataTableRow()
            {
                return (TivoItemDataTableRow)NewRow();
            }

            public void AddTivoItemDataTableRow(TivoItemDataTableRow row)
            {
                // Rows.Add throws ArgumentException if the row already belongs to a table, this
                // one included, so each row can be added only once.
                Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                // Tells DataTable which class its rows are, matching what NewRowFromBuilder
                // creates.
                return typeof(TivoItemDataTableRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                // Each row this table creates, from NewRow or while loading data, is made here and
                // so is a TivoItemDataTableRow.
                return new TivoItemDataTableRow(builder);
            }
        }

        /// <summary>
        /// One folder, file or playlist entry of a listing.
        /// </summary>
        public class TivoItemDataTableRow : DataRow
        {
            /// <summary>
            /// Internal, so code in other assemblies cannot construct a row directly and must go
            /// through the table.
            /// </summary>
            internal TivoItemDataTableRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            /// <summary>
            /// Each property reads and writes its column by name and casts to the column's type.
            /// The casts hold while the column keeps its default or a value of that type, and a
            /// setter given a value the column cannot convert throws.
            /// </summary>
            public string FilePath
            {
                get { return (string)this["FilePath"]; }
                set { this["FilePath"] = value; }
            }
            public bool isFolder
            {
                get { return (bool)this["isFolder"]; }
                set { this["isFolder"] = value; }
            }
            public string Title
            {
                get { return (string)this["Title"]; }
                set { this["Title"] = value; }
            }
            public string SourceLocation
            {
                get { return (string)this["SourceLocation"]; }
                set { this["SourceLocation"] = value; }
            }
            /// <summary>
            /// Returns DateTime.MinValue until set, so comparing with that value tells whether the
            /// date is known.
            /// </summary>
            public DateTime CreationDateTime
            {
                get { return (DateTime)this["CreationDateTime"]; }
                set { this["CreationDateTime"] = value; }
            }
            public DateTime LastAccessDate
            {
                get { return (DateTime)this["LastAccessDate"]; }
                set { this["LastAccessDate"] = value; }
            }
            public DateTime LastDateChange
            {
                get { return (DateTime)this["LastDateChange"]; }
                set { this["LastDateChange"] = value; }
            }
            public long SourceSize
            {
                get { return (long)this["SourceSize"]; }
                set { this["SourceSize"] = value; }
            }
            public int SortIndex
            {
                get { return (int)this["SortIndex"]; }
                set { this["SortIndex"] = value; }
            }
            public string ContentType
            {
                get { return (string)this["ContentType"]; }
                set { this["ContentType"] = value; }
            }
            public string SourceFormat
            {
                get { return (string)this["SourceFormat"]; }
                set { this["SourceFormat"] = value; }
            }
            public string LinkUrl
            {
                get { return (string)this["LinkUrl"]; }
                set { this["LinkUrl"] = value; }
            }
            public int ItemCount
            {
                get { return (int)this["ItemCount"]; }
                set { this["ItemCount"] = value; }
            }
            public string Container
            {
                get { return (string)this["Container"]; }
                set { this["Container"] = value; }
            }
            public string UniqueID
            {
                get { return (string)this["UniqueID"]; }
                set { this["UniqueID"] = value; }
            }
            public int Randomizer
            {
                get { return (int)this["Randomizer"]; }
                set { this["Randomizer"] = value; }
            }
            public string Folder
            {
                get { return (string)this["Folder"]; }
                set { this["Folder"] = value; }
            }
            /// <summary>
            /// The getter throws InvalidCastException while the column holds DBNull, as it does on
            /// every new row, because DBNull cannot be cast to string; check IsDescriptionNull
            /// before reading.
            /// </summary>
            public string Description
            {
                get { return (string)this["Description"]; }
                set { this["Description"] = value; }
            }
            public string EpisodeTitle
            {
                get { return (string)this["EpisodeTitle"]; }
                set { this["EpisodeTitle"] = value; }
            }
            public long Duration
            {
                get { return (long)this["Duration"]; }
                set { this["Duration"] = value; }
            }
            public int EpisodeNumber
            {
                get { return (int)this["EpisodeNumber"]; }
                set { this["EpisodeNumber"] = value; }
            }
            public int Channel
            {
                get { return (int)this["Channel"]; }
                set { this["Channel"] = value; }
            }
            public string Station
            {
                get { return (string)this["Station"]; }
                set { this["Station"] = value; }
            }
            public string ProgramId
            {
                get { return (string)this["ProgramId"]; }
                set { this["ProgramId"] = value; }
            }
            public string SeriesId
            {
                get { return (string)this["SeriesId"]; }
                set { this["SeriesId"] = value; }
            }
            public bool HighDefinition
            {
                get { return (bool)this["HighDefinition"]; }
                set { this["HighDefinition"] = value; }
            }

            public bool IsDescriptionNull()
            {
                // IsNull tests the stored value, so it answers true for a new row and false once
                // Description holds any string, even an empty one.
                return IsNull("Description");
            }
        }
    }
}
