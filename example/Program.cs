/*
 * Checks one folder, given as the only argument, for updates of all product types, then prints
 * each update, each product whose check failed, and the update count. Exit code 2 means a wrong
 * argument count, 1 a caught ErrorException, and 0 success.
 */
using System;
using System.Collections.Generic;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.Example
{
    /// <summary>
    /// Checks the folder given on the command line for updates and prints them.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: CheckFolder.exe <folder>");
                // Returning here, before the logger is opened, keeps the finally block from
                // closing a logger that was never opened.
                return 2;
            }

            Logger.DefaultInstance.OpenLogger("CheckFolder");
            try
            {
                List<string> failedProducts;
                List<Update> updates = UpdateProvider.GetAvailableUpdates(new UpdateRequest(ProductTypes.All, args[0], false, false), out failedProducts);
                foreach (Update update in updates)
                {
                    Console.WriteLine("{0} ({1}) for {2}", update.Name, update.UpdateId, update.ProductId);
                }
                foreach (string product in failedProducts)
                {
                    Console.WriteLine("Failed: {0}", product);
                }
                Console.WriteLine("{0} update(s) found.", updates.Count);
                return 0;
            }
            catch (ErrorException e)
            {
                // Only ErrorException is caught and printed with the description LocaleManager
                // gives for its number; any other exception propagates once the finally block has
                // closed the logger.
                Console.WriteLine("Error {0}: {1}", e.ErrorNumber, LocaleManager.GetErrorDescription(e.ErrorNumber));
                return 1;
            }
            finally
            {
                Logger.DefaultInstance.CloseLogger();
            }
        }
    }
}
