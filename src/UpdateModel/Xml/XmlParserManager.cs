/*
 * Chooses the parser for an update XML document. On type initialisation, every concrete IXmlParser
 * implementation in the executing assembly is instantiated, and ParseUpdates hands the text to the
 * first one whose CheckFormat accepts it. Every failure is logged and leaves ParseUpdates as an
 * ErrorException.
 */
using System;
using System.Collections.Generic;

using System.Reflection;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Torlalor.UpdateManager.Utilities;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.UpdateModel.Xml
{
    internal static class XmlParserManager
    {
        #region ' Fields '

        /// <summary>
        /// Filled once by the static constructor and only read afterwards. Its order follows
        /// Assembly.GetTypes, which decides the winner when more than one parser accepts a
        /// document.
        /// </summary>
        static List<IXmlParser> parsers;

        #endregion

        #region ' Constructors '

        [MethodImpl(MethodImplOptions.NoInlining)]
        static XmlParserManager()
        {
            parsers = new List<IXmlParser>();

            Type xmlParserType = typeof(IXmlParser);

            Assembly assem = Assembly.GetExecutingAssembly();
            Type[] types = assem.GetTypes();
            IXmlParser parser;

            foreach (Type type in types)
            {
                // Excluding interfaces skips IXmlParser itself. Each match needs a public
                // parameterless constructor, because CreateInstance with ignoreCase false calls
                // it.
                if (xmlParserType.IsAssignableFrom(type) && !type.IsInterface)
                {
                    parser = (IXmlParser)assem.CreateInstance(type.FullName, false);
                    parsers.Add(parser);
                }
            }
        }

        #endregion

        #region ' Public Methods '

        /// <summary>
        /// Checks formats in list order and parses with the first match only; an exception from any
        /// CheckFormat ends the search. The guard exceptions, the NotSupportedException for an
        /// unknown format, and parser exceptions are all wrapped into ErrorException with
        /// ErrorParsingUpdatesFromXml, keeping the original as inner exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Update> ParseUpdates(string xmlFileContents)
        {
            try
            {
                if (parsers.Count == 0)
                {
                    throw new InvalidOperationException("There are no available parsers in the XmlParserManager.");
                }

                if (xmlFileContents == null)
                {
                    throw new ArgumentNullException("xmlFilePath");
                }

                List<Update> updates = null;

                foreach (IXmlParser xmlParser in parsers)
                {
                    if (xmlParser.CheckFormat(xmlFileContents))
                    {
                        updates = xmlParser.ParseXmlFile(xmlFileContents);
                        break;
                    }
                }

                if (updates == null)
                {
                    throw new NotSupportedException("The Update Manager does not know the format of this file.");
                }

                return updates;
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Exception during XmlParserManager.ParseUpdates()."));
                Logger.DefaultInstance.TryLog(null, ex);
                throw new Errors.ErrorException(ModelErrors.ErrorParsingUpdatesFromXml, ex);
            }
        }

        #endregion

    }
}
