/*
 * Keeps the program's current culture and looks up localized error text. The culture is read
 * lazily from Culture.xml in the program's base folder the first time it is needed, then cached in
 * a static field under a lock. Assigning a culture rewrites that file at once. The error lookups
 * create one ResourceManager on first use and query it with the current culture, using the numeric
 * error code as the key. Failures are logged and replaced with default or empty values rather than
 * thrown.
 */
using System;
using Localization = Torlalor.UpdateManager.Localization;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Resources;
using System.Reflection;


namespace Torlalor.UpdateManager.Utilities
{
    public static class LocaleManager
    {
        /// <summary>
        /// A single lock shared by the CurrentCulture getter and both error lookups.
        /// GetErrorDescription reads CurrentCulture while it already holds this lock; C# lock is
        /// reentrant, so the nested lock does not deadlock.
        /// </summary>
        private static object m_lockObject = new object();

        /// <summary>
        /// Null means not loaded yet; the getter fills it on the first read.
        /// </summary>
        private static CultureInfo currentCulture = null;

        /// <summary>
        /// Created once by CreateResourceManagerObject and then reused by every lookup.
        /// </summary>
        private static ResourceManager m_resourceManagerObject = null;

        public static CultureInfo CurrentCulture
        {
            get
            {
                lock (m_lockObject)
                {
                    if (currentCulture == null)
                    {                        
                        // Only the first read touches the file; later reads return the cached
                        // value.
                        currentCulture = GetPersistedCulture();
                    }
                    
                    return currentCulture;
                }
            }
            set
            {
                currentCulture = value;
                
                // Every assignment rewrites Culture.xml, even when the culture has not changed.
                SetPersistedCulture();    
            }
        }

        private static CultureInfo GetPersistedCulture()
        {
            // The en-US default stays in place if the file is missing or unreadable, has no
            // Culture element, or names an unknown culture. The exceptions for these cases are
            // caught below.
            CultureInfo info = new CultureInfo(UpdateManagerConstants.CultureENUS);
            XmlTextReader xmlReader = null;

            try
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Get Persisted Culture"));
                xmlReader = new XmlTextReader(UpdateManagerConstants.ApplicationBase + @"\Culture.xml");
                // With no resolver set, no DTD or external entity is fetched while the file is
                // read.
                xmlReader.XmlResolver = null;

                // The whole file is read, so if there are several Culture elements, the last one
                // wins.
                while (xmlReader.Read())
                {
                    if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == "Culture"))
                    {
                        // An unknown name makes the CultureInfo constructor throw. The catch then
                        // logs it, and info keeps its earlier value.
                        string strCulture = xmlReader.ReadString();

                        info = new CultureInfo(strCulture);
                    }
                }
                    
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Persisted Culture") +  info.DisplayName);
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(null, ex);
            }
            finally
            {
                if (xmlReader != null)
                {
                    // Closing in finally releases the file handle even when parsing fails.
                    xmlReader.Close();
                }
            }
        
            return info;
        }

        private static void SetPersistedCulture()
        {
            string filename = UpdateManagerConstants.ApplicationBase + @"\Culture.xml";

            FileInfo fInfo = new FileInfo(filename);
            // The file is kept read-only between writes, so that flag is cleared first, or
            // XmlTextWriter could not open the file.
            if ((fInfo != null) && (fInfo.Exists) && (fInfo.IsReadOnly))
            {   
                fInfo.IsReadOnly = false;
            }

            XmlTextWriter xmlWriter = null;

            try
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Set Persisted Culture"));
                // Creates or truncates the file, so the old contents are gone even if a later step
                // fails.
                xmlWriter = new XmlTextWriter(filename, System.Text.Encoding.Default);
            
                xmlWriter.WriteStartElement("Culture");
                // Only the language is stored. For example, en-US has parent "en", so "en" is
                // written. A neutral culture such as "en" has the invariant culture as parent,
                // whose name is empty, so its two-letter code "en" is written instead. Reading the
                // file back therefore gives a neutral culture.
                if (string.IsNullOrEmpty(currentCulture.Parent.Name))
                {
                    xmlWriter.WriteValue(currentCulture.TwoLetterISOLanguageName);
                }
                else
                {
                    xmlWriter.WriteValue(currentCulture.Parent.Name);
                }

                xmlWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(null, ex);
            }
            finally
            {
                if (xmlWriter != null)
                {
                    xmlWriter.Close();
                    if (fInfo == null)
                    {
                        fInfo = new FileInfo(filename);
                    }

                    if ((fInfo != null) && (fInfo.Exists) && (fInfo.IsReadOnly == false))
                    {
                        // Restores the read-only flag after a successful write.
                        fInfo.IsReadOnly = true;
                    }
                }
            }           
        }

        private static void CreateResourceManagerObject()
        {
            // The base name is the namespace plus "Strings", searched in this assembly and its
            // satellite assemblies for the current culture.
            m_resourceManagerObject = new ResourceManager("Torlalor.UpdateManager.Localization.Strings", Assembly.GetExecutingAssembly());
        }

        public static string GetErrorDescription(Enum errorEnumValue)
        {
            // Convert.ToInt32 yields the enum member's underlying value, so a member with value
            // 1200 looks up the key "1200".
            return GetErrorDescription(Convert.ToInt32(errorEnumValue, CultureInfo.InvariantCulture));
        }

        public static string GetErrorDescription(int errorCode)
        {
            string errorDescription;

            lock (m_lockObject)
            {
                try
                {
                    if (m_resourceManagerObject == null)
                    {
                        CreateResourceManagerObject();
                    }

                    // The key is the code written in invariant digits. ResourceManager.GetString
                    // returns null for a missing key rather than throwing, so the empty-string
                    // fallback below is reached only when an exception occurs.
                    errorDescription = m_resourceManagerObject.GetString(errorCode.ToString(CultureInfo.InvariantCulture), CurrentCulture);
                } 
                catch (Exception exception)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Error description not found for error code ") + errorCode.ToString(CultureInfo.InvariantCulture));
                    Logger.DefaultInstance.TryLog(null, exception);
                    errorDescription = string.Empty;
                }
            }

            return errorDescription;
        }

        public static string GetErrorDetails(Enum errorEnumValue)
        {
            return GetErrorDetails(Convert.ToInt32(errorEnumValue, CultureInfo.InvariantCulture));
        }

        public static string GetErrorDetails(int errorCode)
        {
            string errorDetails;

            lock (m_lockObject)
            {
                try
                {
                    if (m_resourceManagerObject == null)
                    {
                        CreateResourceManagerObject();
                    }

                    // The key is the code followed by " Details"; for example, 1200 looks up "1200
                    // Details".
                    errorDetails = m_resourceManagerObject.GetString(errorCode.ToString(CultureInfo.InvariantCulture) + " Details", CurrentCulture);
                }
                catch (Exception exception)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Error details not found for error code ") + errorCode.ToString(CultureInfo.InvariantCulture));
                    Logger.DefaultInstance.TryLog(null, exception);

                    try
                    {
                        errorDetails = Localization.Strings.ErrorDetailsNotFoundText;
                        // The not-found text is formatted with the code as {0}. If formatting
                        // fails, the inner catch returns an empty string.
                        errorDetails = string.Format(CultureInfo.InvariantCulture, errorDetails, errorCode);
                    }
                    catch
                    {
                        errorDetails = string.Empty;
                    }
                }
            }

            return errorDetails;
        }
    }
}
