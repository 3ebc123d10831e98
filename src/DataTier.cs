/*
 * Reads and rebuilds per-period material flow data in SQL Server. GetTableData and GetTablesData
 * run ad hoc batches and return whatever could be filled, swallowing errors. CalcMatterFlow clears
 * a period's flow, inventory and serial rows, reruns the stored calculation, then calls
 * CalcMatterFlowFifo and CalcMatterInventory in that order, so FIFO slices are built from freshly
 * computed flow before balances are recalculated. CalcMatterFlowFifo loads flow and return-of-sale
 * rows through typed adapters, matches each output row against same-matter input rows in load
 * order, and bulk-copies the resulting price slices into tMatterFlowFifo.
 */
using DatabaseSynchronizer.Class;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DatabaseSynchronizer
{
    public class DataTier
    {
        public static DataTable ShortcutTable;

        /// <summary>
        /// Strips each CRLF followed by GO so a script saved with batch separators runs as one
        /// batch; a command that becomes empty returns null, and any fill error is swallowed,
        /// returning an empty or partly filled table.
        /// </summary>
        public static DataTable GetTableData(string Command, string Connection)
        {
            Command = Command.Replace("\r\nGO", "");
            if (Command == "")
            {
                return null;
            }

            var da = new SqlDataAdapter(Command, Connection);
            var dt = new DataTable();

            // The timeout is in seconds, so 5000 allows roughly 83 minutes for long scripts.
            da.SelectCommand.CommandTimeout = 5000;

            try
            {
                da.Fill(dt);
            }
            catch
            {
            }

            return dt;
        }

        /// <summary>
        /// Like GetTableData but fills a DataSet, so a batch with several SELECTs yields one table
        /// per result set; only a GO preceded by CRLF and twelve spaces is removed here.
        /// </summary>
        public static DataTableCollection GetTablesData(string Command, string Connection)
        {
            Command = Command.Replace("\r\n            GO", "");

            if (Command == "")
            {
                return null;
            }

            var da = new SqlDataAdapter(Command, Connection);
            var ds = new DataSet();

            da.SelectCommand.CommandTimeout = 5000;

            try
            {
                da.Fill(ds);
            }
            catch
            {
            }

            return ds.Tables;
        }

        public static void CalcMatterFlow(int xPeriod_, string Connection)
        {

            // The period is concatenated into the script as an int. The script deletes the
            // period's flow and inventory rows, serial rows whose combined serial and matter key
            // is absent from tMatterSerialFlow, and serial flow rows linked to this period's flow,
            // then lets the stored procedure recompute the period.
            string Command = @"
                declare @xPeriod_ int
                set @xPeriod_ = " + xPeriod_ + @" 
                delete from tMatterFlow where xPeriod_ = @xPeriod_
                delete from tInventory where xPeriod_ = @xPeriod_
                
                
	            delete from tMatterSerial 
						where xSerial+'_'+ltrim(str(xMatter_)) not in (select xSerial+'_'+ltrim(str(xMatter_)) from tMatterSerialFlow)				

                delete from tMatterSerialFlow where x_ in (select sf.x_ from tMatterSerialFlow sf inner join tMatterFlow mf on mf.xMaster_ = sf.xMaster_ and mf.xDetails_ = sf.xDetails_ where xPeriod_ = @xPeriod_)
	
                exec dbo.spCalcMatterFlow @xPeriod_ = @xPeriod_, @xMatter_ = -2, @xDepot_ = -2, @xMaster_ = -2, @xKind = -2, @xCalcKind = 1, @xCalcFifo = 0, @xCalcInventory = 0";

            // Unlike GetTableData, a failure of this batch throws, so nothing is computed from a
            // partly rebuilt period.
            var da = new SqlDataAdapter(Command, Connection);
            da.SelectCommand.CommandTimeout = 5000;
            da.Fill(new DataTable());

            // Passes -2 as the matter filter, the same value the script above hands to the stored
            // procedure.
            CalcMatterFlowFifo(xPeriod_, -2, Connection);

            CalcMatterInventory(xPeriod_, Connection);
        }

        public static void CalcMatterInventory(int xPeriod_, string Connection)
        {

            string Command = @"
                declare @xPeriod_ int
                set @xPeriod_ = " + xPeriod_ + @" 
                
                exec dbo.spCalcMatterInventory @xPeriod_ = @xPeriod_, @xMatter_ = -2, @xDepot_ = -2, @xCalcKind  =  1 ";

            // As above, a failure throws instead of leaving stale balances.
            var da = new SqlDataAdapter(Command, Connection);
            da.SelectCommand.CommandTimeout = 5000;
            da.Fill(new DataTable());
        }

        /// <summary>
        /// One priced slice of a flow row: the flow row id, its 1-based slice number, the quantity
        /// and the unit price.
        /// </summary>
        private class matterFlowFifoItem
        {
            public long xMatterFlow_;
            public int xRow;
            public float xFifoAmount;
            public long xFifoPrice;
            public int xMatter_;

            public matterFlowFifoItem(long mf_, int row, float amount, long price, int matter)
            {
                xMatterFlow_ = mf_;
                xRow = row;
                xFifoAmount = amount;
                xFifoPrice = price;
                xMatter_ = matter;
            }
        }

        /// <summary>
        /// Input rows (types 1, 4, 7, 9) keep their unconsumed quantity in xRem and output rows
        /// (types 2, 3, 8) track consumed quantity in xRemUsed; both are changed only in these
        /// local in-memory rows.
        /// </summary>
        public static void CalcMatterFlowFifo(int xPeriod_, int xMatter_, string Connection)
        {
            var tbl = new dsMatterFlowTableAdapters.tMatterFlowTableAdapter();
            tbl.Connection.ConnectionString = Connection;

            var data = new dsMatterFlow.tMatterFlowDataTable();
            tbl.Fill(data, xPeriod_, xMatter_);

            var dataMatterFlow = data.ToList();

            var dataMatterFlowInput = dataMatterFlow.Where(x => "1,4,7,9".Contains(x.xType.ToString())).ToList();

            var dataMatterFlowOutput = dataMatterFlow.Where(x => "2,3,8".Contains(x.xType.ToString())).ToList();

            var tblRetSell = new dsMatterFlowTableAdapters.tRetSellTableAdapter();
            tblRetSell.Connection.ConnectionString = Connection;

            var dataRetSell = new dsMatterFlow.tRetSellDataTable();
            tblRetSell.Fill(dataRetSell, xPeriod_, xMatter_);

            var dataRetSellList = dataRetSell.ToList();



            // Only matters with at least one output get slices; inputs of other matters are never
            // read.
            var DistinctMatter = dataMatterFlowOutput.Select(dr => dr.xMatter_).Distinct();


            var fifoTable = new dsMatterFlow.tMatterFlowFifoDataTable();

            var fifoList = new List<matterFlowFifoItem>();

            foreach (var m in DistinctMatter)
            {

                var dataMfDestInput = dataMatterFlowInput.Where(x => x.xMatter_ == m).ToList();

                var dataMfDest = dataMatterFlowOutput.Where(x => x.xMatter_ == m).ToList();

                var dataRetSellDest = dataRetSellList.Where(x => x.xMatter_ == m).ToList();


                // Outputs are served in load order, and quantity one output consumes is gone for
                // the next output of the same matter. Example: an output of 10 against inputs with
                // xRem 4 at price 100 and 8 at price 120 gives slice 1 of 4 at 100, slice 2 of 6
                // at 120, and leaves 2 on the second input.
                foreach (var dr in dataMfDest)
                {
                    long fifoPrice = 0;

                    int drRow = 1;

                    while (dr.xRemUsed != dr.xAmount && dataMfDestInput.Any(x => x.xRem > 0))
                    {
                        var destInput = dataMfDestInput.First(x => x.xRem > 0);

                        fifoPrice = destInput.xPrice;

                        var xRem = destInput.xRem;

                        // Takes the smaller of the input's remainder and the output's still
                        // unconsumed quantity.
                        var fifoAmount = xRem > (dr.xAmount - dr.xRemUsed) ? (dr.xAmount - dr.xRemUsed) : xRem;

                        dr.xRemUsed = dr.xRemUsed + fifoAmount;

                        destInput.xRem = xRem - fifoAmount;

                        fifoList.Add(new matterFlowFifoItem(dr.x_, drRow, fifoAmount, fifoPrice, m));

                        // A return of this sale is priced at the cost of its first slice and is
                        // recorded once, as its own slice.
                        if (drRow == 1 && dataRetSellDest.Any(x => x.xSellMatterFlow_ == dr.x_))
                        {
                            var xRetSellMatterFlow_ = dataRetSellDest.First(y => y.xSellMatterFlow_ == dr.x_).xRetSellMatterFlow_;

                            // First throws if the return's flow row is not among this matter's
                            // inputs. Because its price is set here, later outputs that draw on
                            // the returned quantity take this cost.
                            var mfRet = dataMfDestInput.First(x => x.x_ == xRetSellMatterFlow_);

                            mfRet.xPrice = fifoPrice;

                            fifoList.Add(new matterFlowFifoItem(xRetSellMatterFlow_, 1, mfRet.xAmount, mfRet.xPrice, m));

                        }

                        drRow++;
                    }

                    // When inputs run out, the rest becomes one final slice, priced at the last
                    // consumed price if the matter has any inputs, otherwise at the row's average
                    // price.
                    if (dr.xAmount - dr.xRemUsed > 0)
                    {
                        if (dataMfDestInput.Count > 0)
                            fifoList.Add(new matterFlowFifoItem(dr.x_, drRow, dr.xAmount - dr.xRemUsed, fifoPrice, m));
                        else
                            fifoList.Add(new matterFlowFifoItem(dr.x_, drRow, dr.xAmount - dr.xRemUsed, dr.xAveragePrice, m));
                    }

                }
            }


            // A slice whose addition to the typed table throws is skipped, so the remaining slices
            // are still written.
            foreach (var f in fifoList.Distinct())
            {
                try
                {
                    fifoTable.AddtMatterFlowFifoRow(f.xMatterFlow_, f.xRow, f.xFifoAmount, f.xFifoPrice);
                }
                catch
                {

                }
            }



            using (var srcConnection = new SqlConnection(Connection))
            {
                srcConnection.Open();
                using (var bulkCopy = new SqlBulkCopy(srcConnection))
                {
                    bulkCopy.DestinationTableName = "dbo.tMatterFlowFifo";
                    try
                    {
                        // A failed write is reported to the user through an alert instead of being
                        // thrown to the caller.
                        bulkCopy.WriteToServer(fifoTable);
                    }
                    catch (System.Exception)
                    {
                        Msg.Alert("اشكال در انتقال اطلاعات به سرور.");
                    }
                }
            }

        }


    }
}
