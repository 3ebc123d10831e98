/*
 * Exits with 1 before touching any data when the server does not answer for the database.
 * Otherwise it builds a SQL Server connection string from SetupLib's settings and recalculates the
 * period, and only then reads the results back, so the printout shows the fresh calculation.
 */
using System;
using System.Data;
using DatabaseSynchronizer;

// A caller's part: checks the machine and the server, rebuilds the period given on the command line and
// prints its FIFO slices and balances.
class Program
{
    static int Main(string[] args)
    {
        // Throws when no argument is given or when the argument is not an integer.
        int xPeriod_ = int.Parse(args[0]);
        Console.WriteLine("Architecture: " + SetupLib.DeterminateOperatingSystem());
        Console.WriteLine("Server is this machine: " + SetupLib.IsThisServer());
        if (!SetupLib.CheckServerDatabase(SetupLib.DatabaseName, SetupLib.Server))
        {
            Console.WriteLine("Server " + SetupLib.Server + " does not answer for " + SetupLib.DatabaseName);
            return 1;
        }
        string cnn = "Data Source=" + SetupLib.Server + ";Initial Catalog=" + SetupLib.DatabaseName + ";UID=" + SetupLib.Uid + ";pwd=" + SetupLib.Pwd;
        DataTier.CalcMatterFlow(xPeriod_, cnn);
        // One batch with two selects gives two tables, each printed as a line of column names and
        // then tab-separated rows.
        var tables = DataTier.GetTablesData("select f.* from tMatterFlowFifo f inner join tMatterFlow m on m.x_ = f.xMatterFlow_ where m.xPeriod_ = " + xPeriod_
            + " order by 1, 2 select xMatter_, xDepot_, xAmount from tInventory where xPeriod_ = " + xPeriod_ + " order by 1, 2", cnn);
        foreach (DataTable t in tables)
        {
            foreach (DataColumn c in t.Columns) Console.Write(c.ColumnName + "\t");
            Console.WriteLine();
            foreach (DataRow r in t.Rows) Console.WriteLine(string.Join("\t", r.ItemArray));
        }
        return 0;
    }
}
