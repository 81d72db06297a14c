using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.Localization;
using System.Windows.Forms;
using Torlalor.UpdateManager.Utilities;
using System.Security;
using System.Management;
using System.Diagnostics;
using System.Threading;
using System.Globalization;

namespace Torlalor.UpdateManager
{
    /// <summary>
    /// Keeps the installation history CSV in Windows-1252. The header is the first line and the
    /// newest row sits directly below it.
    /// </summary>
    public class CsvWriter
    {
        /// <summary>
        /// Holds the fields of a single row and its joined value
        /// </summary>
        class csvRow : List<string>
        {
            public string Value { get; set; }
        }

        /// <summary>
        /// Class to handle Addition of each row
        /// </summary>
        class updateRow
        {
            /// <summary>
            /// Build the value by joining each fields and append it to Installation History. If theres any Comma in the value, ClosedXML considers 
            /// them as seperate columns hence pass them in dobule quote.
            /// </summary>
            public void UpdateRowBuilder(csvRow values)
            {
                if (values == null)
                {
                    return;
                }
                StringBuilder sb = new StringBuilder();
                bool first = true;
                foreach (string field in values)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    // A field containing a quote or comma is wrapped in quotes, with inner quotes
                    // doubled: a"b,c becomes "a""b,c". A null field throws here, outside the try
                    // below, so the exception reaches the caller.
                    if (field.IndexOfAny(new char[] { '"', ',' }) != -1)
                    {
                        sb.AppendFormat("\"{0}\"", field.Replace("\"", "\"\""));
                    }
                    else
                    {
                        sb.Append(field);
                    }
                    first = false;
                }

                values.Value = sb.ToString();

                try
                {
                    string fullPath = Path.Combine(UpdateManagerConstants.SettingsFolder, UpdateManagerConstants.InstallationHistoryFile);

                    if (String.IsNullOrEmpty(fullPath)) return;

                    if (!File.Exists(fullPath))
                    {
                        // when the file doesn't exist create a new file and write the data.
                        // Write the text as per Windows-1252 Encoding standard.
                        using (StreamWriter writer = new StreamWriter(fullPath, true, System.Text.Encoding.GetEncoding(1252)))
                        {
                            writer.WriteLine(values.Value);
                        }
                    }
                    else
                    {
                        // Get the contents for the file.
                        // Read the text as per Windows-1252 Encoding standard.
                        List<string> fileLines = File.ReadAllLines(fullPath, System.Text.Encoding.GetEncoding(1252)).ToList();

                        // Newest rows go in at index 1, so removing from the end drops the oldest.
                        // With 5200 lines, 200 are removed, and the insert then brings the file to
                        // 5001 lines. Later writes keep it at 5001 lines, header included.
                        if (fileLines.Count >= 5000) // if the number of lines is >= 5000 remove the oldest records.
                        {
                            // setting a max limit of 5000.
                            int lines = fileLines.Count - 5000;
                            for (int count = 0; count < lines; count++)
                            {
                                //remove lines from the bottom, after adding the current data at top.
                                fileLines.RemoveAt(fileLines.Count - 1);
                            }
                        }

                        // 1 -> for inserting after the header. 
                        fileLines.Insert(1, values.Value);

                        // write things to the file.
                        // Write the text as per Windows-1252 Encoding standard.
                        File.WriteAllLines(fullPath, fileLines, System.Text.Encoding.GetEncoding(1252));
                    }
                }
                catch (IOException ex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.AccessForHistoryFileFailed));
                    Logger.DefaultInstance.TryLog(this, ex);
                }

                // Check the catastrophic error in case of any other overrated exceptions.
                catch (Exception exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.InstallationHistoryFileFailure));
                    Logger.DefaultInstance.TryLog(this, exception);
                }
            }
        }

        /// <summary>
        /// Write the header row for Writer
        /// </summary>
        public void WriteHeaderRow()
        {
            updateRow update = new updateRow();
            if (update != null)
            {
                csvRow headers = new csvRow();
                if (headers != null)
                {
                    // The row that WriteInstallationHistory builds must keep this column order and
                    // count of eight: date, product, version, result, action, location, OS,
                    // locale.
                    headers.Add("Date");
                    headers.Add(Strings.ProductName);
                    headers.Add(Strings.Level);
                    headers.Add(Strings.Action);
                    headers.Add(Strings.ActionType);
                    headers.Add(Strings.Evidence);
                    headers.Add("OS");
                    headers.Add("Locale");
                    update.UpdateRowBuilder(headers);
                }
            }
        }

        /// <summary>
        /// Update the header, change DateTime to Date in the existing csv file, and add new columns for backward compatibility.
        /// </summary>
        public void WriteSpecialHeaderRow()
        {
            updateRow update = new updateRow();
            if (update != null)
            {
                try
                {
                    string fullPath = Path.Combine(UpdateManagerConstants.SettingsFolder, UpdateManagerConstants.InstallationHistoryFile);
                    if (String.IsNullOrEmpty(fullPath)) return;

                    if (File.Exists(fullPath))
                    {
                        // Read the text as per Windows-1252 Encoding standard.
                        List<string> fileLines = File.ReadAllLines(fullPath, System.Text.Encoding.GetEncoding(1252)).ToList();
                        // This upgrades older headers. All three checks are substring matches on
                        // the whole header line, so any column text containing "OS" counts as
                        // present. An empty file throws on fileLines[0], and the general catch
                        // logs it.
                        if (fileLines[0].Contains("DateTime"))
                        {
                            fileLines[0] = fileLines[0].Replace("DateTime", "Date");
                        }

                        if (!fileLines[0].Contains("OS"))
                        {
                            fileLines[0] = fileLines[0] + ",OS";
                        }

                        if (!fileLines[0].Contains("Locale"))
                        {
                            fileLines[0] = fileLines[0] + ",Locale";
                        }

                        // Write the text as per Windows-1252 Encoding standard.
                        File.WriteAllLines(fullPath, fileLines, System.Text.Encoding.GetEncoding(1252));
                    }
                }
                catch (IOException ex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.AccessForHistoryFileFailed));
                    Logger.DefaultInstance.TryLog(this, ex);
                }

                // Check the catastrophic error in case of any other overrated exceptions.
                catch (Exception exception)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.InstallationHistoryFileFailure));
                    Logger.DefaultInstance.TryLog(this, exception);
                }
            }
        }

        /// <summary>
        /// Write the update result to csv
        /// </summary>
        /// <param name="update">Update Model instance</param>
        /// <param name="productName">Name of the product</param>
        public void WriteInstallationHistory(Update update, string productName, bool autoInstall, bool pushInstall = false)
        {
            try
            {
                if (update == null || String.IsNullOrEmpty(productName))
                {
                    return;
                }

                string fullPath = Path.Combine(UpdateManagerConstants.SettingsFolder, UpdateManagerConstants.InstallationHistoryFile);


                // This blocks with a modal dialog on each pass until the file can be opened for
                // append. Permission failures make IsFileInUse return false, so the loop also ends
                // then.
                while (IsFileInUse(fullPath))
                {
                    using (FileInUseDialog dialog = new FileInUseDialog())
                    {
                        dialog.lblFileInUse.Text = Strings.InstallationHistoryFileIsInUse;
                        dialog.ShowDialog();
                    }
                }

                if (String.IsNullOrEmpty(fullPath)) return;

                // The header must exist before a data row is written, because rows are inserted at
                // index 1 below it.
                if (!System.IO.File.Exists(fullPath))
                {
                    // Create the CSV Header
                    WriteHeaderRow();
                }
                else
                {
                    // Add the Backward Compatibility info 
                    List<string> fileLines = File.ReadAllLines(fullPath, System.Text.Encoding.GetEncoding(1252)).ToList();

                    // Same header upgrade as WriteSpecialHeaderRow, but without the DateTime
                    // rename. An empty file throws here, and the outer catch logs it without
                    // writing a row.
                    if (!fileLines[0].Contains("OS"))
                    {
                        fileLines[0] = fileLines[0] + ",OS";
                    }

                    if (!fileLines[0].Contains("Locale"))
                    {
                        fileLines[0] = fileLines[0] + ",Locale";
                    }

                    File.WriteAllLines(fullPath, fileLines, System.Text.Encoding.GetEncoding(1252));
                }

                // create a dynamic list to write it to csv
                updateRow rowWriter = new updateRow();

                if (rowWriter != null)
                {
                    // Rules updates are not recorded
                    if (update.Type == UpdateType.INSITERulesType)
                    {
                        return;
                    }

                    // Append Update name for FIS
                    if (update.Type == UpdateType.FISType || update.Type == UpdateType.HelpType || update.Type == UpdateType.ManualType || update.Type == UpdateType.FileUpdateType)
                    {
                        if (!string.IsNullOrEmpty(update.Name))
                        {
                            productName = productName + " - " + update.Name;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(update.Name))
                        {
                            productName = update.Name;
                        }
                    }

                    // A fixed pattern with an en-US culture keeps the Date column the same
                    // whatever the user's locale is.
                    string formatString = "dd/MM/yyyy HH:mm:ss";
                    string formattedDate = DateTime.Now.ToString(formatString, CultureInfo.CreateSpecificCulture("en-US"));

                    string action = "Update";

                    // autoInstall takes precedence. "Pushed Update" needs both update.PushUpdate
                    // and pushInstall, otherwise the action stays "Update".
                    if (autoInstall)
                    {
                        action = "Silent Update";
                    }
                    else if (update.PushUpdate)
                    {
                        if (pushInstall)
                            action = "Pushed Update";
                    }

                    string result = update.UpdateResult.ToString();
                    // Any result other than Success is recorded as "Failure".
                    if (update.UpdateResult != UpdateResult.Success)
                    {
                        result = "Failure";
                    }

                    // CD and Other get display names. Other locations use the enum name.
                    string location = update.UpdateLocation.ToString();
                    if (update.UpdateLocation == UpdateLocation.CD)
                    {
                        location = "Manual File";
                    }
                    else if (update.UpdateLocation == UpdateLocation.Other)
                    {
                        location = "Alternate Location";
                    }

                    csvRow row = new csvRow();
                    if (row != null)
                    {
                        // adding values
                        row.Add(formattedDate);
                        row.Add(productName);

                        // only for update manager, version to be installed & current version are same. for other products they are different.
                        if (update.Product == ProductTypes.UpdateManager)
                        {

                            row.Add(update.CurrentProductVersion);
                        }
                        else
                        {
                            row.Add(update.VersionToBeInstalled);
                        }
                        row.Add(result);
                        row.Add(action);
                        row.Add(location);
                        row.Add(OperatingSystem());
                        row.Add(Locale());
                        rowWriter.UpdateRowBuilder(row);
                    }
                }
            }
            catch (Exception ex) // in case of not able to capture this make it non-catastrophic error
            {
                // Every exception is logged only, including ones from the file-in-use dialog and
                // the header steps.
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.CouldNotUpdateInstallationHistory) + ex.Message); // no need to show warning dialog
            }
        }

        /// <summary>
        /// Determines whether the specified file is in use.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        ///   <c>true</c> if the specified file name is in use; otherwise, <c>false</c>.
        /// </returns>
        public bool IsFileInUse(string fileName)
        {
            // Only an IOException counts as in use. A missing file, or a permission or security
            // error, returns false after logging.
            bool _fileInUse = false;

            if (File.Exists(fileName))
            {
                StreamWriter SW = null;

                try
                {
                    SW = new StreamWriter(fileName, true);
                }
                catch (IOException)
                {
                    _fileInUse = true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.FilePermissionFailure));
                    Logger.DefaultInstance.TryLog(this, ex);
                }
                catch (SecurityException ex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.FileIOPermissionFailure));
                    Logger.DefaultInstance.TryLog(this, ex);
                }
                catch (Exception ex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIndex.FileAccessFailure));
                    Logger.DefaultInstance.TryLog(this, ex);
                }
                finally
                {
                    if (SW != null)
                        SW.Close();
                }

            }

            return _fileInUse;
        }

        /// <summary>
        /// Gets the English name of the current region
        /// </summary>
        /// <returns>Returns the region name, or empty if it cannot be determined</returns>
        private string Locale()
        {
            string locale = string.Empty;
            try
            {
                var ci = Thread.CurrentThread.CurrentCulture;
                // If no region can be built from the culture name, the ArgumentException is
                // swallowed and the Locale column stays empty.
                RegionInfo region = new RegionInfo(ci.Name);

                locale = region.EnglishName;
            }
            catch (ArgumentException)
            {
            }

            return locale;
        }

        /// <summary>
        /// Returns the Operating System - 32 bit or 64 bit
        /// </summary>
        /// <returns>32 or 64</returns>
        private string OperatingSystem()
        {
            string operatingSystem = string.Empty;

            try
            {


                // This queries WMI on the local machine. If several results come back, the last
                // one wins.
                ManagementScope scope = new ManagementScope(string.Format(CultureInfo.InvariantCulture, @"\\{0}\root\cimv2", 
                    "LocalHost"), null);

                if (scope != null)
                {
                    scope.Connect();
                    ObjectQuery os = new ObjectQuery("SELECT OSArchitecture FROM Win32_OperatingSystem");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, os))
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        foreach (ManagementObject mob in results)
                        {
                            using (mob)
                            {
                                if (mob != null)
                                    operatingSystem = mob["OSArchitecture"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This only fires in debug builds. A release build returns an empty OS column.
                Debug.Assert(false);
            }

            return operatingSystem;
        }
    }
}
