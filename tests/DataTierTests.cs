/*
 * Runs DataTier against a live Accounting database on the local server. It covers batch and
 * multi-result queries, the server check, and FIFO costing and inventory balances for small
 * hand-made documents. Each costing test uses its own period numbers and checks figures worked out
 * by hand.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace DatabaseSynchronizer.Tests
{
    public class DataTierTests
    {
        const string Cnn = "Data Source=(LOCAL);Initial Catalog=Accounting;UID=sa;pwd=x";

        static string Rows(string sql)
        {
            // Flattens a table to "a,b;c,d": fields are joined by commas and rows by semicolons.
            return string.Join(";", DataTier.GetTableData(sql, Cnn).Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        }

        [Fact]
        public void GetTableDataRunsBatches()
        {
            var t = "tTest" + Environment.TickCount;
            // GO lines split the text into batches, and the dbo. prefix and N'' literals must be
            // accepted.
            DataTier.GetTableData("create table " + t + " (a int, b nvarchar(20))\r\nGO\r\ninsert into " + t + " values (1, N'x')\r\nGO\r\ninsert into dbo." + t + " values (2, 'y')\r\nGO", Cnn);
            Assert.Equal("1,x;2,y", Rows("select a, b from " + t + " order by a"));
            // str pads 7 to ten characters and ltrim strips the padding, which gives "7_x".
            Assert.Equal("7_x", Rows("declare @n int set @n = 7 select ltrim(str(@n)) + '_x' as v"));
            // Empty SQL gives null, and a failing query gives an empty table instead of an
            // exception.
            Assert.Null(DataTier.GetTableData("", Cnn));
            var bad = DataTier.GetTableData("select * from tNoSuchTable", Cnn);
            Assert.Equal(0, bad.Rows.Count + bad.Columns.Count);
        }

        [Fact]
        public void GetTablesDataReturnsEveryResultSet()
        {
            var tables = DataTier.GetTablesData("select 1 as a select 'x' as b, 2.5 as c", Cnn);
            Assert.Equal(2, tables.Count);
            Assert.Equal("x", tables[1].Rows[0]["b"]);
            Assert.Equal(2.5, tables[1].Rows[0]["c"]);
        }

        [Fact]
        public void CheckServerDatabaseAnswers()
        {
            SetupLib.Server = "(LOCAL)";
            Assert.True(SetupLib.CheckServerDatabase("Accounting", "(LOCAL)"));
            Assert.False(SetupLib.CheckServerDatabase("", "(LOCAL)"));
        }

        [Fact]
        public void CalcMatterFlowCostsAPeriodFifo()
        {
            DataTier.GetTableData(@"insert into tMaster values (101, 21, 1, 1), (102, 21, 1, 1), (103, 21, 2, 1), (104, 21, 4, 1), (105, 21, 2, 1)
                insert into tDetails values (1001, 101, 1, 10, 100), (1002, 102, 1, 10, 120), (1003, 103, 1, 15, 130), (1004, 104, 1, 3, 0), (1005, 105, 1, 6, 140)
                insert into tRetSell values (1004, 1003) insert into tMatterSerial values ('S1', 1), ('S2', 1)
                insert into tMatterSerialFlow values (1, 'S2', 1, 101, 1001)", Cnn);
            const string fifo = "select f.* from tMatterFlowFifo f inner join tMatterFlow m on m.x_ = f.xMatterFlow_ where m.xPeriod_ = 21 order by 1, 2";
            for (int run = 0; run < 2; run++)
            {
                DataTier.CalcMatterFlow(21, Cnn);
                // Sale 1003 takes 10 at 100 and 5 at 120. Row 1004, linked to 1003 in tRetSell,
                // costs its 3 at 100. Sale 1005 takes the 5 left at 120 before 1 at 100. The
                // balance is 10+10-15+3-6 = 2, and the second run must give the same rows.
                Assert.Equal("1003,1,10,100;1003,2,5,120;1004,1,3,100;1005,1,5,120;1005,2,1,100", Rows(fifo));
                Assert.Equal("1,1,2", Rows("select xMatter_, xDepot_, xAmount from tInventory where xPeriod_ = 21"));
            }
            // S1, which has no flow row, is gone after the calculation.
            Assert.Equal("S2", Rows("select xSerial from tMatterSerial where xMatter_ = 1"));
        }

        [Fact]
        public void CalcMatterFlowFifoCostsOneMatterAndItsShortfall()
        {
            DataTier.GetTableData(@"insert into tMaster values (201, 31, 1, 1), (202, 32, 1, 1), (203, 32, 2, 1)
                insert into tDetails values (2001, 201, 6, 10, 30), (2002, 201, 6, 30, 50), (2003, 202, 5, 4, 50), (2004, 203, 5, 6, 70), (2005, 203, 6, 3, 70)", Cnn);
            DataTier.CalcMatterFlow(32, Cnn);
            DataTier.GetTableData("delete from tMatterFlowFifo where xMatterFlow_ in (2004, 2005)", Cnn);
            const string fifo = "select * from tMatterFlowFifo where xMatterFlow_ in (2004, 2005) order by 1, 2";
            DataTier.CalcMatterFlowFifo(32, 5, Cnn);
            // Matter 5 sells 6 with only 4 received in period 32, and the 2 short are also costed
            // at 50. Only matter 5 is rebuilt.
            Assert.Equal("2004,1,4,50;2004,2,2,50", Rows(fifo));
            DataTier.CalcMatterFlowFifo(32, 6, Cnn);
            // Matter 6 has no receipt in period 32, and 45 is (10*30 + 30*50) / 40, its average
            // over period 31.
            Assert.Equal("2004,1,4,50;2004,2,2,50;2005,1,3,45", Rows(fifo));
        }

        [Fact]
        public void CalcMatterInventoryFollowsTheDocuments()
        {
            DataTier.GetTableData("insert into tMaster values (301, 41, 1, 2) insert into tDetails values (3001, 301, 7, 5, 10)", Cnn);
            const string balance = "select xMatter_, xDepot_, xAmount from tInventory where xPeriod_ = 41";
            DataTier.CalcMatterInventory(41, Cnn);
            Assert.Equal("7,2,5", Rows(balance));
            DataTier.GetTableData("update tDetails set xAmount = 8 where x_ = 3001", Cnn);
            DataTier.CalcMatterInventory(41, Cnn);
            // The balance is recomputed from the current documents, so raising the amount from 5
            // to 8 changes it.
            Assert.Equal("7,2,8", Rows(balance));
        }
    }
}
