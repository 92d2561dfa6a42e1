/*
 * Initializes the journal with size-limited files (interval 3, size 1000000, cycles 6), writes one
 * entry of each kind, including a caught exception, forces a merge, closes it and prints the log.
 */
using System;
using System.IO;
using JournalEnums_NS;
using JournalInterface_NS;

Journal.Initialize("logs/example.log", FileType.MaxSizeFiles, 3, 1000000, 6);

Journal.Audit("Example started");
Journal.Warning("Disk is 90% full");
Journal.Error("Could not reach the printer", Priority.ERROR_THREEHOURS);
try
{
    throw new InvalidOperationException("Order 17 has no lines");
}
catch (Exception ex)
{
    Journal.Error(ex);
}
Journal.Input("order 17");
Journal.Output("order 17 refused");

Journal.CommitChanges();
Journal.Close();

Console.Write(File.ReadAllText("logs/example.log"));
