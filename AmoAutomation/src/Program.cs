using Microsoft.AnalysisServices;

namespace AmoAutomation
{
    class Program
    {
        static void MainSequential(string[] args)
        {
            // Connect to the data server (AS2012 Tabular instance)
            Server svr = new Server();
            svr.Connect("localhost\\TABULAR");

            // Start a transaction
            svr.BeginTransaction();

            // Load data into the Product and Internet Sales tables, then recalculate the database
            Database db = svr.Databases["AdventureWorks Tabular Model SQL 2012"];
            // GetByName throws if the table name is absent.
            Dimension dimProduct = db.Dimensions.GetByName("Product");
            Dimension dimInternetSales = db.Dimensions.GetByName("Internet Sales");

            // ProcessData loads rows only, leaving calculated structures stale, so the database
            // recalc below must follow both loads.
            dimProduct.Process(ProcessType.ProcessData);
            dimInternetSales.Process(ProcessType.ProcessData);
            db.Process(ProcessType.ProcessRecalc);

            // Commit
            svr.CommitTransaction();

            // Disconnect server connection
            svr.Disconnect();
        }

        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "sequential")
            {
                MainSequential(args);
                return;
            }

            // Connect to the data server (AS2012 Tabular instance)
            Server svr = new Server();
            svr.Connect("localhost\\TABULAR");
            
            // Ask server to capture all message sent:
            svr.CaptureXml = true;

            Database db = svr.Databases["AdventureWorks Tabular Model SQL 2012"];
            Dimension dimProduct = db.Dimensions.GetByName("Product");
            Dimension dimInternetSales = db.Dimensions.GetByName("Internet Sales");

            // While CaptureXml is true, these Process calls are only recorded as commands, not
            // sent, so nothing changes on the server until ExecuteCaptureLog runs.
            dimProduct.Process(ProcessType.ProcessData);
            dimInternetSales.Process(ProcessType.ProcessData);
            db.Process(ProcessType.ProcessRecalc);

            svr.CaptureXml = false;
            // The first true runs the captured commands as one transaction, the second runs them
            // in parallel; the recalc still waits for both data loads.
            svr.ExecuteCaptureLog(true, true);

            svr.Disconnect();
        }
    }
}
