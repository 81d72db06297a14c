namespace Torlalor.UpdateManager.Utilities
{
    /// <summary>
    /// This is a wrapper logger class that makes it easy to
    /// change the logging implementation that is being use by
    /// the framework.
    /// </summary>
#pragma warning disable CS0618 // Type or member is obsolete
    public class Logger : ILogger
#pragma warning restore CS0618 // Type or member is obsolete
    {
        /// <summary>
        /// Provides a default singleton instance of the logger object.
        /// </summary>
#pragma warning disable CS0618 // Type or member is obsolete
        public static ILogger DefaultInstance { get; } = new Logger();
#pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Used so two threads don't try to access the log file at the same
        /// exact moment.
        /// </summary>
        private object mutex = new object();

        /// <summary>
        /// True while the logger is open.
        /// </summary>
        private bool loggerOpen;

        /// <summary>
        /// Tells how many times OpenLogger has been called.
        /// </summary>
        private uint openLoggers;

        /// <summary>
        /// Internal static reference to the default FileStream object.
        /// The ref to this stream  is used to re-cycle the filestream object.
        /// </summary>
        private System.IO.FileStream defaultFileStream = null;

        /// <summary>
        /// Returns the full path of the logfile name return by this.LogFilename.
        /// </summary>
        private string logFilenameWithPath = string.Empty;

        /// <summary>
        /// Returns the name of the log file that will be used to store
        /// logged diagnostic/informational logging.
        /// </summary>
        public string LogFilename { get; private set; } = string.Empty;

        /// <summary>
        /// As a general rule, the log file is only flushed when it is closed
        /// in an effort to limit disk I/O and improve performance. To override
        /// this behavior set this property to true.
        /// </summary>
        public bool FlushEveryEntry { get; set; } = false;        

        /// <summary>
        /// A malformed file makes Deserialize throw. OpenLogger does not catch this, so the open
        /// fails before the open count is incremented.
        /// </summary>
        private TSettings LoadAppSettings<TSettings>(string configFilePath)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(TSettings));
            using (System.IO.FileStream fs = new System.IO.FileStream(configFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                return (TSettings)serializer.Deserialize(fs);
            }
        }

        /// <summary>
        /// Internal referenec to the applications logger Settings
        /// </summary>
        private LoggerSettings loggerSettings;

        private void LoadLoggerSettings()
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(UpdateManagerConstants.SettingsFilePath);
            if (fi.Exists)
            {
                loggerSettings = this.LoadAppSettings<LoggerSettings>(UpdateManagerConstants.SettingsFilePath);
            }
            else
            {
                // Defaults used when there is no settings file: append to a plain-named file, with
                // no console or debugger output.
                loggerSettings.Append = true;
                loggerSettings.LogToConsole = false;
                loggerSettings.LogToDebugger = false;
                loggerSettings.LogToFile = true;
                loggerSettings.TimeStampedFileName = false;
            }
        }

        /// <summary>
        /// Opens the logger object using the default log name, <c>UpdateFramework</c>.
        /// The opening of the logger is required before any attempt to log data using one of the various <c>Log(...)</c>
        /// method offerings defined in the logger object.
        /// </summary>
        public void OpenLogger()
        {
            // The log file name is "UpdateFramework" followed by LogExtensionOne.
            this.OpenLogger("UpdateFramework");
        }

        /// <summary>
        /// This method will automatically roll the log file if the file size is grader
        /// then 10 Mb, keeps the last 3 backup files
        /// </summary>
        private void RollLogFileBySize(string filename)
        {
            try
            {
                System.IO.FileInfo aFile = new System.IO.FileInfo(filename);
                // The limit is 10 * 1024 * 1024 = 10,485,760 bytes, and only a strictly larger
                // file is rolled.
                if (aFile.Exists == true && aFile.Length > (10 * 1024 * 1024))
                {
                    int fileNum = 1;
                    // Finds the first free backup number. For example, if .old1 and .old2 exist,
                    // fileNum ends at 3.
                    while (true)
                    {
                        string backupFile = filename + ".old" + fileNum;
                        System.IO.FileInfo bFile = new System.IO.FileInfo(backupFile);
                        if (bFile.Exists == false)
                        {
                            break;
                        }
                        fileNum++;
                    }
                    // Backup numbers 1 to 3 are filled in order. Once all three exist, the oldest
                    // one is overwritten instead.
                    if (fileNum <= 3)
                    {
                        System.IO.FileInfo actFile = new System.IO.FileInfo(filename);
                        string newFile = filename + ".old" + fileNum;
                        System.IO.FileInfo nFile = new System.IO.FileInfo(newFile);

                        if (nFile.Exists == true)
                        {
                            nFile.Delete();
                        }
                        if (actFile.Exists == true)
                        {
                            System.IO.File.Move(filename, newFile);
                            actFile.Delete();
                        }
                    }
                    else
                    {
                        System.IO.FileInfo actFile = new System.IO.FileInfo(filename);
                        // Reached only when .old1 to .old3 all exist.
                        string oldest = GetOldestLogFileName(filename);
                        System.IO.FileInfo tempFile = new System.IO.FileInfo(oldest);
                        if (tempFile.Exists == true)
                        {
                            tempFile.Delete();
                        }
                        if (actFile.Exists == true)
                        {
                            System.IO.File.Move(filename, oldest);
                            actFile.Delete();
                        }
                    }
                }
            }
            catch
            {
                //do nothing we can't log about logging anyway
            }
        }

        /// <summary>
        /// Deletes every file in the settings folder that matches a pattern but does not end in one
        /// of the four extensions. Matching log files are deleted only above 100 * 1024 * 1024 =
        /// 104,857,600 bytes. A file matched by two patterns appears twice, and deleting it a
        /// second time does not throw.
        /// </summary>
        private void DeleteOldLogFiles()
        {
            string[] extNames = { UpdateManagerConstants.LogPatternOne, UpdateManagerConstants.LogPatternTwo, UpdateManagerConstants.LogPatternThree, UpdateManagerConstants.LogPatternFour };
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(UpdateManagerConstants.SettingsFolder);
            System.Collections.Generic.List<System.IO.FileInfo> fi = new System.Collections.Generic.List<System.IO.FileInfo>();

            foreach (string extName in extNames)
            {
                fi.AddRange(di.GetFiles(extName));
            }

            var filesArray = fi.ToArray();
            foreach (System.IO.FileInfo fileInfo in filesArray)
            {
                if (!fileInfo.Name.EndsWith(UpdateManagerConstants.LogExtensionOne)
                    && !fileInfo.Name.EndsWith(UpdateManagerConstants.LogExtensionTwo)
                    && !fileInfo.Name.EndsWith(UpdateManagerConstants.LogExtensionThree)
                    && !fileInfo.Name.EndsWith(UpdateManagerConstants.LogExtensionFour))
                {
                    fileInfo.Delete();
                }
                else if (fileInfo.Length > (100 * 1024 * 1024))
                {
                    fileInfo.Delete();
                }
            }
        }

        /// <summary>
        /// Returns the backup among .old1 to .old3 with the earliest LastWriteTime.
        /// </summary>
        private string  GetOldestLogFileName(string filename)
        {
            System.IO.FileInfo afile = null;
            if(string.IsNullOrEmpty(filename) == true)
            {
                return afile.FullName;
            }

            for (int fileNum = 1; fileNum <= 3; fileNum++)
            {
                string backupFile = filename + ".old" + fileNum;
                System.IO.FileInfo bFile = new System.IO.FileInfo(backupFile);
                if (bFile.Exists == true && fileNum == 1)
                {
                    afile = bFile;
                }
                if (fileNum > 1 && bFile.Exists == true)
                {
                    if(afile.LastWriteTime > bFile.LastWriteTime)
                    {
                        afile = bFile;
                    }
                }
            }
            return afile.FullName;
        }

        /// <summary>
        /// Opens the logger object using the specified logName parameter. 
        /// The log file is placed in the settings folder.
        /// <br/><br/>
        /// The opening of the logger is required before any attempt to log data using one of the various <c>Log(...)</c>
        /// method offerings defined in the logger object. The <c>LoggerSettings</c> decide whether the log is
        /// appended, whether the file name is time stamped, and to which logging targets
        /// (i.e. console, debugger, file) the log information should be written.
        /// The log file is opened with shared <b>read</b> access.
        /// </summary>
        /// <param name="logName">
        /// The name of the log. By convention, each library using this method should use the name of
        /// the library. 
        /// </param>
        public void OpenLogger(string logName)
        {
            lock (this.mutex)
            {
                // Only the first open, when the count is zero, sets up output. Later calls only
                // raise the count, and their logName is ignored.
                if (this.openLoggers == 0)
                {
                    this.LoadLoggerSettings();
                    // Generate the appropriate name of the log file.                    
                    if (loggerSettings.TimeStampedFileName == false)
                    {
                        LogFilename = logName + UpdateManagerConstants.LogExtensionOne;
                    }
                    else
                    {
                        // Produces one file name per day, e.g. logName + "." + "yyyy_MM_dd" +
                        // LogExtensionOne.
                        LogFilename = logName + "." + System.DateTime.Now.ToString("yyyy_MM_dd", System.Globalization.CultureInfo.InvariantCulture) + UpdateManagerConstants.LogExtensionOne;
                    }

                    // Trace listeners are process-wide, so this also removes listeners added
                    // elsewhere and the default debugger listener. Debugger output then returns
                    // only when LogToDebugger is set.
                    System.Diagnostics.Trace.Listeners.Clear();
                    if (loggerSettings.LogToFile)
                    {
                        try
                        {
                            string logFilenameWithPath = System.IO.Path.Combine(UpdateManagerConstants.SettingsFolder, LogFilename);
                            // Kept so ImplementLog can roll the same file later.
                            this.logFilenameWithPath = logFilenameWithPath;
                            System.IO.FileInfo logfile = new System.IO.FileInfo(logFilenameWithPath);
                            // Make sure directory exists
                            if (!System.IO.Directory.Exists(logfile.DirectoryName))
                            {
                                System.IO.Directory.CreateDirectory(logfile.DirectoryName);
                            }

                            //Clean out the logs
                            this.DeleteOldLogFiles();

                            // When not appending, the file is recreated with a full-control rule
                            // for the authenticated users group. FileMode.Create below then
                            // truncates that recreated file.
                            if (logfile.Exists == true && loggerSettings.Append == false)
                            {
                                // Recreate the log file.
                                logfile.Delete();
                                System.Security.Principal.SecurityIdentifier SID = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
                                System.Security.Principal.NTAccount account = SID.Translate(typeof(System.Security.Principal.NTAccount)) as System.Security.Principal.NTAccount;
                                System.Security.AccessControl.FileSecurity security = new System.Security.AccessControl.FileSecurity();
                                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(account.Value, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                                System.IO.File.Create(logFilenameWithPath, 1, System.IO.FileOptions.None, security).Close();
                            }
                            else
                            {
                                //roll the log file if it's too big
                                this.RollLogFileBySize(logFilenameWithPath);
                            }

                            // FileShare.Read lets other readers in while this writes. If another
                            // writer holds the file, the IOException is caught below, and the
                            // logger still opens, without a file listener.
                            System.IO.FileStream logFile = new System.IO.FileStream(logFilenameWithPath, (loggerSettings.Append ? System.IO.FileMode.Append : System.IO.FileMode.Create), System.IO.FileAccess.Write, System.IO.FileShare.Read);
                            // The listener is named LogFilename because ImplementLog removes it by
                            // that name when rolling.
                            System.Diagnostics.TextWriterTraceListener traceLogFile = new System.Diagnostics.TextWriterTraceListener(logFile, LogFilename);
                            defaultFileStream = logFile;
                            System.Diagnostics.Trace.Listeners.Add(traceLogFile);
                        }
                        catch (System.IO.IOException)
                        {
                            // eat this.
                        }
                    }

                    if (loggerSettings.LogToDebugger)
                    {
                        System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.DefaultTraceListener());
                    }

                    if (loggerSettings.LogToConsole)
                    {
                        System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
                    }

                    // Header lines go through the same Cryption.Crypt and seed as every entry, so
                    // reading the file back needs that seed.
                    System.Diagnostics.Trace.WriteLine(Cryption.Crypt(@"*",UpdateManagerConstants.SeedValue));
                    System.Diagnostics.Trace.WriteLine(Cryption.Crypt(@"* SOFTWARE UPDATE MANAGER - DEBUG LOG",UpdateManagerConstants.SeedValue));
                    System.Diagnostics.Trace.WriteLine(Cryption.Crypt(@"* Log Date: " + System.DateTime.Now,UpdateManagerConstants.SeedValue));
                    System.Diagnostics.Trace.WriteLine(Cryption.Crypt(@"*",UpdateManagerConstants.SeedValue));

                    // Set even when the file could not be opened, so TryLog can still return true.
                    loggerOpen = true;
                }
                openLoggers++;
            }
        }

        /// <summary>
        /// Required to close the log file that was opened with the OpenLogger() method.
        /// If to many calls are made to the CloseLogger method then no harm done.
        /// </summary>
        /// <remarks>
        /// In most situations, the application logger should be closed when the
        /// main application container object is being closed.
        /// </remarks>
        public void CloseLogger()
        {
            lock (this.mutex)
            {
                // Extra calls leave the count at zero instead of wrapping the unsigned value.
                if (openLoggers > 0)
                {
                    openLoggers--;
                }
                        
                // Also completely anihilate the trace logging facility.
                if (0 >= openLoggers)
                {
                    loggerOpen = false;
                    // Closes every Trace listener, including ones this class did not add. While
                    // the count stays at zero, each further call closes them again.
                    System.Diagnostics.Trace.Close();
                }
            }
        }

        /// <summary>
        /// Logs the specified message to the singleton logger object. This message
        /// will not be logged to the log file unless the <c>settings.LogToFile</c>
        /// value is set to <c>true</c>.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="message">A message to output into the log file.</param>
        private void ImplementLog(object sender, string message)
        {
            lock (this.mutex)
            {
                // Entry format: "yyyy-MM-dd HH:mm:ss.fff::TypeName::message", using the short type
                // name without its namespace.
                string date = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                string name = sender == null ? "No Sender Specified" : sender.GetType().Name;
                string output = date + "::" + name + "::" + message;
                // The message is encrypted before output.
                System.Diagnostics.Trace.WriteLine(Cryption.Crypt(output,UpdateManagerConstants.SeedValue));

                // Size is checked here only when FlushEveryEntry is set. Otherwise the file is
                // rolled only at open.
                if (this.FlushEveryEntry)
                {
                    System.Diagnostics.Trace.Flush();
                    //roll the log file if it's too big
                    if (this.defaultFileStream != null && this.defaultFileStream.Length > (10 * 1024 * 1024))
                    {
                       
                        // The listener is removed before its stream is closed so that no entry
                        // reaches a closed stream.
                        System.Diagnostics.Trace.Listeners.Remove(LogFilename);
                        this.defaultFileStream.Close();
                        if (!string.IsNullOrEmpty(this.logFilenameWithPath))
                        {
                            this.RollLogFileBySize(this.logFilenameWithPath);
                        }

                        // With Append false, FileMode.Create starts the new file empty. The old
                        // contents were already moved to a backup.
                        System.IO.FileStream logFile = new System.IO.FileStream(this.logFilenameWithPath, (loggerSettings.Append ? System.IO.FileMode.Append : System.IO.FileMode.Create), System.IO.FileAccess.Write, System.IO.FileShare.Read);
                        System.Diagnostics.TextWriterTraceListener traceLogFile = new System.Diagnostics.TextWriterTraceListener(logFile, LogFilename);
                        this.defaultFileStream = logFile;
                        System.Diagnostics.Trace.Listeners.Add(traceLogFile);
                    }
                }
            }
        }

        /// <summary>
        /// Logs a message to the log file but fails
        /// silently if this can not occur. If a logger log file is not open for
        /// writing, the write attempt will fail.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="message">A message to output into the log file.</param>
        /// <returns>This method will return <c>true</c> if able to write to log file and <c>false</c> if unable to write to the log file for any reason.</returns>
        private bool ImplementTryLog(object sender, string message)
        {
            // ImplementLog takes the same lock again. Monitor locks are re-entrant, so this does
            // not deadlock.
            lock (this.mutex)
            {

                bool returnValue;
                if (this.loggerOpen == true)
                {
                    try
                    {
                        //Encrypt/Decrypt added to message prior to output                      
                        this.ImplementLog(sender, message);
                        returnValue = true;
                    }
                    catch
                    {
                        returnValue = false;
                    }
                }
                else
                {
                    returnValue = false;
                }
                return returnValue;
            }
        }

        #region ILogger Members

        /// <summary>
        /// Logs the specified message to the singleton logger object. This message
        /// will not be logged to the log file unless the <c>settings.LogToFile</c>
        /// value is set to <c>true</c>.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="message">A message to output into the log file.</param>
        public void Log(object sender, string message)
        {
            this.ImplementLog(sender, message);
        }

        /// <summary>
        /// Logs the specified message to the log file. This message
        /// will not be logged to the log file unless the <c>settings.LogToFile</c>
        /// value is set to <c>true</c>.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="format">A standard string.Format output type message.</param>
        /// <param name="arguments">An array of objects that can be applied to the <c>format</c>
        /// specified overload message.</param>
        public void Log(object sender, string format, params object[] arguments)
        {
            // The format is applied before logging, so a bad format or a null format throws here.
            this.ImplementLog(sender, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, arguments));
        }

        /// <summary>
        /// Logs the specified message to the log file. This message
        /// will not be logged to the log file unless the <c>settings.LogToFile</c>
        /// value is set to <c>true</c>.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="exception">An exception object to log.</param>
        public void Log(object sender, System.Exception exception)
        {
            // Includes the stack trace. A null exception throws.
            this.ImplementLog(sender, exception.ToString());
        }

        /// <summary>
        /// Logs a message to the log file but fails
        /// silently if this can not occur. If a logger log file is not open for
        /// writing, the write attempt will simply fail without an exception.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="message">A message to output into the log file.</param>
        /// <returns>This method will return <c>true</c> if able to write to log
        /// file and <c>false</c> if unable to write to the log file for any reason.</returns>
        public bool TryLog(object sender, string message)
        {
            return this.ImplementTryLog(sender, message);
        }

        /// <summary>
        /// Logs a message to the log file but fails
        /// silently if this can not occur. If a logger log file is not open for
        /// writing, the write attempt will simply fail without an exception.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="format">A standard string.Format output type message.</param>
        /// <param name="arguments">An array of objects that can be applied to the <c>format</c>
        /// specified overload message.</param>
        /// <returns>This method will return <c>true</c> if able to write to log
        /// file and <c>false</c> if unable to write to the log file for any reason.</returns>
        public bool TryLog(object sender, string format, params object[] arguments)
        {
            // string.Format runs outside the try in ImplementTryLog, so format errors still throw
            // from TryLog.
            return this.ImplementTryLog(sender, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, arguments));
        }

        /// <summary>
        /// Logs a message to the log file but fails
        /// silently if this can not occur. If a logger log file is not open for
        /// writing, the write attempt will simply fail without an exception.
        /// </summary>
        /// <param name="sender">The instance of the object wishing to send the message.</param>
        /// <param name="exception">An exception object to log.</param>
        /// <returns>This method will return <c>true</c> if able to write to log
        /// file and <c>false</c> if unable to write to the log file for any reason.</returns>
        public bool TryLog(object sender, System.Exception exception)
        {
            // exception.ToString() is called before the try, so a null exception throws despite
            // the TryLog contract.
            return this.ImplementTryLog(sender, exception.ToString());
        }

        #endregion //ILogger Members
    }
}
