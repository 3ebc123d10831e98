/*
 * Defines in-memory tables for a period's flow rows, sale-return links and FIFO cost slices, and
 * adapters that fill the first two from SQL Server. The generic Table base builds each table from
 * alternating column names and types, and makes Fill create rows of the typed row class. An
 * adapter runs its fixed select, with the period and matter as parameters, on its public
 * Connection. The caller must give that connection a connection string first.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DatabaseSynchronizer
{
    /// <summary>
    /// The typed dataset of a period's flow, in the compact form of what a dataset designer makes.
    /// </summary>
    public partial class dsMatterFlow : DataSet
    {
        public class Table<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// The columns argument alternates name and type, and columns are added in that order,
            /// which Rows.Add values must follow. An odd count throws IndexOutOfRangeException, and
            /// a value in the wrong place throws InvalidCastException.
            /// </summary>
            protected Table(string name, params object[] columns)
            {
                TableName = name;
                for (int i = 0; i < columns.Length; i += 2)
                {
                    Columns.Add((string)columns[i], (Type)columns[i + 1]);
                }
            }

            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            /// <summary>
            /// Creates each row through the row class's public constructor that takes a
            /// DataRowBuilder, so every TRow needs one.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return (DataRow)Activator.CreateInstance(typeof(TRow), builder);
            }
        }

        public class tMatterFlowDataTable : Table<tMatterFlowRow>
        {
            public tMatterFlowDataTable() : base("tMatterFlow", "x_", typeof(long), "xType", typeof(int), "xMatter_", typeof(int), "xAmount", typeof(float),
                "xPrice", typeof(long), "xAveragePrice", typeof(long), "xRem", typeof(float), "xRemUsed", typeof(float)) { }
        }

        public class tMatterFlowRow : DataRow
        {
            public tMatterFlowRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Getters cast the stored value directly, so a DBNull column throws
            /// InvalidCastException.
            /// </summary>
            public long x_ { get { return (long)this["x_"]; } }
            public int xType { get { return (int)this["xType"]; } }
            public int xMatter_ { get { return (int)this["xMatter_"]; } }
            public float xAmount { get { return (float)this["xAmount"]; } }
            public long xPrice { get { return (long)this["xPrice"]; } set { this["xPrice"] = value; } }
            public long xAveragePrice { get { return (long)this["xAveragePrice"]; } }
            /// <summary>
            /// Only xPrice, xRem and xRemUsed can be written through these properties.
            /// </summary>
            public float xRem { get { return (float)this["xRem"]; } set { this["xRem"] = value; } }
            public float xRemUsed { get { return (float)this["xRemUsed"]; } set { this["xRemUsed"] = value; } }
        }

        public class tRetSellDataTable : Table<tRetSellRow>
        {
            public tRetSellDataTable() : base("tRetSell", "xMatter_", typeof(int), "xSellMatterFlow_", typeof(long), "xRetSellMatterFlow_", typeof(long)) { }
        }

        public class tRetSellRow : DataRow
        {
            public tRetSellRow(DataRowBuilder builder) : base(builder) { }
            public int xMatter_ { get { return (int)this["xMatter_"]; } }
            public long xSellMatterFlow_ { get { return (long)this["xSellMatterFlow_"]; } }
            public long xRetSellMatterFlow_ { get { return (long)this["xRetSellMatterFlow_"]; } }
        }

        public class tMatterFlowFifoDataTable : Table<tMatterFlowFifoRow>
        {
            public tMatterFlowFifoDataTable() : base("tMatterFlowFifo", "xMatterFlow_", typeof(long), "xRow", typeof(int), "xFifoAmount", typeof(float), "xFifoPrice", typeof(long))
            {
                // With the key (xMatterFlow_, xRow), adding a second slice with the same flow row
                // and slice number throws ConstraintException.
                PrimaryKey = new[] { Columns[0], Columns[1] };
            }

            public void AddtMatterFlowFifoRow(long xMatterFlow_, int xRow, float xFifoAmount, long xFifoPrice)
            {
                // Values go in column order, e.g. (1003, 2, 5, 120) is slice 2 of flow row 1003:
                // amount 5 at price 120.
                Rows.Add(xMatterFlow_, xRow, xFifoAmount, xFifoPrice);
            }
        }

        public class tMatterFlowFifoRow : DataRow
        {
            public tMatterFlowFifoRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}

namespace DatabaseSynchronizer.dsMatterFlowTableAdapters
{
    public class TableAdapter
    {
        /// <summary>
        /// Starts without a connection string, so Fill fails until one is set. SqlDataAdapter.Fill
        /// opens a closed connection and closes it again afterwards.
        /// </summary>
        public SqlConnection Connection = new SqlConnection();

        private string select;

        protected TableAdapter(string select)
        {
            this.select = select;
        }

        /// <summary>
        /// -2 for xMatter_ means every matter.
        /// </summary>
        public int Fill(DataTable dataTable, int xPeriod_, int xMatter_)
        {
            var cmd = new SqlCommand(select, Connection);
            cmd.Parameters.AddWithValue("@xPeriod_", xPeriod_);
            cmd.Parameters.AddWithValue("@xMatter_", xMatter_);
            // Returns the number of rows added. On a table without a primary key, filling twice
            // appends the rows again.
            return new SqlDataAdapter(cmd).Fill(dataTable);
        }
    }

    public class tMatterFlowTableAdapter : TableAdapter
    {
        /// <summary>
        /// Rows come ordered by x_, with xRem starting as a copy of xAmount and xRemUsed as 0.
        /// </summary>
        public tMatterFlowTableAdapter() : base(@"select x_, xType, xMatter_, xAmount, xPrice, xAveragePrice, xAmount as xRem, 0 as xRemUsed from tMatterFlow
            where xPeriod_ = @xPeriod_ and (@xMatter_ = -2 or xMatter_ = @xMatter_) order by x_") { }
    }

    public class tRetSellTableAdapter : TableAdapter
    {
        /// <summary>
        /// Period and matter come from the flow row in xRetSellMatterFlow_, not from the row in
        /// xSellMatterFlow_.
        /// </summary>
        public tRetSellTableAdapter() : base(@"select mf.xMatter_, rs.xSellMatterFlow_, rs.xRetSellMatterFlow_ from tRetSell rs
            inner join tMatterFlow mf on mf.x_ = rs.xRetSellMatterFlow_ where mf.xPeriod_ = @xPeriod_ and (@xMatter_ = -2 or mf.xMatter_ = @xMatter_)") { }
    }
}
