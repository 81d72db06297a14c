using System;
using System.IO;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Utilities;
using System.Globalization;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class InstallScriptUpdate : ExecutableUpdate
    {
        /// <summary>
        /// Path of the log the install script writes; empty means no log is read. OnInstalling and
        /// OnInstalled read its Length, so it starts as an empty string rather than null.
        /// </summary>
        private string _setupLogFilename;

        public InstallScriptUpdate()
        {
            Initialize();
        }

        public InstallScriptUpdate(Update template)
            : base(template)
        {
            Initialize();
        }

        public InstallScriptUpdate(ExecutableUpdate template)
            : base(template)
        {
            Initialize();
        }

        /// <summary>
        /// Copies the log path along with the base state, which is why this overload does not call
        /// Initialize.
        /// </summary>
        public InstallScriptUpdate(InstallScriptUpdate template)
            : base(template)
        {
            _setupLogFilename = template.SetupLogFilename;
        }

        private void Initialize()
        {
            _setupLogFilename = String.Empty;
        }

        /// <summary>
        /// Runs the base handler first, then makes sure the log file's folder exists so the script
        /// can write its log there. Only the folder is created, not the file.
        /// </summary>
        public override void OnInstalling()
        {
            // Fire the base event
            base.OnInstalling();

            // If we've given a log file path, make sure it exists before we
            // install so the setup knows where to put the thing.
            if(_setupLogFilename.Length != 0)
            {
                // Find the directory
                FileInfo setupLogFile = new FileInfo(_setupLogFilename);
                DirectoryInfo setupLogDir = setupLogFile.Directory;
                
                // Create the directory if it doesn't exist
                if (!setupLogDir.Exists)
                {
                    setupLogDir.Create();
                }
            }
        }

        /// <summary>
        /// The script's own result code replaces UpdateResult only when execution completed and a
        /// log path is set. This happens before subscribers of the base event run. If parsing
        /// fails, the wrapped error is thrown and base.OnInstalled is not reached.
        /// </summary>
        public override void OnInstalled()
        {
            // If we've finished out the process and given a log file path, attempt to parse out the
            // error code.
            if (UpdateResult.ExecutionCompleted == this.UpdateResult && _setupLogFilename.Length != 0)
            {
                int setupResult = -1;
                StreamReader logReader = null;
                try
                {
                    // Open up the log file
                    logReader = new StreamReader(_setupLogFilename);
                    
                    /* In the simplest case, search for the result value */
                    string setupLine = String.Empty;
                    string logLine;
                    // Only the first line containing the result marker is used; later matches are
                    // ignored.
                    while (logReader.Peek() >= 0)
                    {
                        logLine = logReader.ReadLine();
                        if (logLine.Contains(Constants.ScriptResultCode))
                        {
                            setupLine = logLine;
                            break;
                        }
                    }
                    logReader.Close();

                    // If we've got a line, pull the result value out of it
                    int searchResult = setupLine.IndexOf(Constants.ScriptResultCode);
                    if (-1 != searchResult)
                    {
                        // Everything after the marker, once trimmed, must be a whole integer: the
                        // marker followed by " 3 " gives 3. Any other trailing text makes Parse
                        // throw, which lands in the catch below.
                        setupResult = Int32.Parse(setupLine.Substring(searchResult + Constants.ScriptResultCode.Length).Trim(), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // A log without the marker yields -1, which is cast to UpdateResult like
                        // any other code.
                        setupResult = -1;
                    }

                    // Update our error code
                    UpdateResult = (UpdateResult)setupResult;

                    // Clean up the log file
                    File.Delete(_setupLogFilename);
                }
                catch (Exception e)
                {
                    // Log the fact we failed to parse the log file
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogIds.UpdateRunner_LogParsingFailed));
                    // The log file stays on disk on this path, because the delete above is skipped
                    // once an exception is thrown.
                    throw new ErrorException(Errors.ModelErrors.ParsingSetupLogFileFailed, e);
                }
                finally
                {
                    // Covers exits through an exception, when the Close above was not reached.
                    if (logReader != null)
                    {
                        logReader.Close();
                        logReader = null;
                    }
                }
            }

            // Post this event
            base.OnInstalled();
        }

        public string SetupLogFilename
        {
            get { return _setupLogFilename; }
            set { _setupLogFilename = value; }
        }

        /// <summary>
        /// Equal only when the base fields match and the log paths match exactly, as an ordinal,
        /// case-sensitive string comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            // First, quick reference check
            if (obj == this)
            {
                return true;
            }
            // Wrong type?
            else if (false == (obj is InstallScriptUpdate))
            {
                return false;
            }
            else
            {
                InstallScriptUpdate cast = obj as InstallScriptUpdate;
                if (base.Equals(obj) && cast.SetupLogFilename == this.SetupLogFilename)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The hash comes from the base only. Objects that differ only by log path share a hash,
        /// which Equals allows.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
