/*
 * Parses an update-definitions XML string in two passes. FindHighestUMVersion scans every Update
 * element and records the highest version attribute. GetUpdateDefinitions then re-reads the text
 * and stops at the first Update element that IsThisVersionOfUM accepts: a "*" major, the highest
 * version found, or a match with the running assembly's version. Inside that element
 * HandleProductNodes sets PushFrequency and Message, and hands each Products element to
 * HandleProductsNodes, which turns each Product child into an UpdateXmlDefinition. Message,
 * PushFrequency and latestUpdateManagerVersion are static state shared across calls, so
 * FindHighestUMVersion must run before IsThisVersionOfUM; GetUpdateDefinitions does this itself.
 */
using System.Xml;
using System.IO;
using System.Collections.Generic;
using Torlalor.UpdateManager.Utilities;
using System;
using System.Reflection;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Globalization;

namespace Torlalor.UpdateManager.UpdateModel.Xml
{
    /// <summary>
    /// Parses the update definitions XML into a list of UpdateXmlDefinition
    /// </summary>
    internal static class UpdateDefinitionsXmlParser
    {
        /// <summary>
        /// Reset to empty at the start of each GetUpdateDefinitions call and filled from a Message
        /// element of the accepted Update element; it stays empty when none matches.
        /// </summary>
        internal static string Message { get; private set; } = string.Empty;
        /// <summary>
        /// Gets / Sets FreQuency with which to push Updates.
        /// </summary>
        public static TimeSpan PushFrequency { get; set; } = UpdateManagerConstants.UndefinedPushFrequency;

        #region Private Data Members
        /// <summary>
        /// Highest version attribute seen by the last FindHighestUMVersion call; IsThisVersionOfUM
        /// accepts an Update element whose version equals it.
        /// </summary>
        private static string latestUpdateManagerVersion = "";
        /// <summary>
        /// Upper bound for PushFrequency: a larger value in the XML is clamped to 30 days instead
        /// of being ignored.
        /// </summary>
        private static readonly TimeSpan MaxFrequency = TimeSpan.FromDays(30);
        #endregion

        #region Internal Static Methods
        /// <summary>
        /// This method just finds the highested update manager MAJOR.MINOR.BUILD.
        /// </summary>
        /// <param name="xmlFileContents">string contents of the XML Definitions file</param>
        internal static void FindHighestUMVersion(string xmlFileContents)
        {
            // Cleared so a previous document's result does not carry over; the empty value also
            // makes the first Update element's version the starting candidate.
            latestUpdateManagerVersion = "";

            //setup the file for parsing
            using (StringReader stringReader = new StringReader(xmlFileContents))
            {
                using (XmlTextReader xmlTextReader = new XmlTextReader(stringReader))
                {
                    // With no resolver, external entities and DTDs referenced by the downloaded
                    // text are not fetched.
                    xmlTextReader.XmlResolver = null;
                    while (xmlTextReader.Read())
                    {
                        switch (xmlTextReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    if (xmlTextReader.Name == "Update")
                                    {
                                        string thisVersion = xmlTextReader.GetAttribute("version");
                                        string[] thisVersionSubStr = thisVersion.Split(".".ToCharArray());
                                        string[] latestVersionSubStr = latestUpdateManagerVersion.Split(".".ToCharArray());
                                        if (latestUpdateManagerVersion.Length == 0)
                                        {
                                            latestUpdateManagerVersion = thisVersion;
                                        }
                                        else
                                        {
                                            // Parts are compared left to right, only up to the
                                            // shorter length, and the first differing part
                                            // decides. If every shared part is equal the loop ends
                                            // and the stored version stays, so between "10.2" and
                                            // "10.2.1" the one seen first wins. Example: stored
                                            // "10.2.5", this "10.3.0": part 0 is equal, part 1 has
                                            // 3 > 2, so "10.3.0" is stored.
                                            for (int i = 0; i < thisVersionSubStr.Length && i < latestVersionSubStr.Length; i++)
                                            {
                                                if (latestVersionSubStr[i] == thisVersionSubStr[i])
                                                {
                                                    // go on to the next part
                                                    continue;
                                                }
                                                // it's equal to * so it is the latest
                                                else if (thisVersionSubStr[i] == "*")
                                                {
                                                    // A "*" in the incoming version at the first
                                                    // differing part ranks above any stored value there.
                                                    latestUpdateManagerVersion = thisVersion;
                                                    break;
                                                }
                                                // this version is higher so keep it
                                                else if (int.TryParse(thisVersionSubStr[i], out int thisPart) && int.TryParse(latestVersionSubStr[i], out int latestPart) ? thisPart > latestPart : string.Compare(thisVersionSubStr[i], latestVersionSubStr[i]) > 0)
                                                {
                                                    // When both parts parse as integers they compare
                                                    // numerically, so "10" beats "9"; otherwise a string
                                                    // comparison decides.
                                                    latestUpdateManagerVersion = thisVersion;
                                                    break;
                                                }
                                                // this version is lower so stop
                                                else
                                                {
                                                    // The incoming part is lower, so the stored version
                                                    // is kept and the remaining parts are not looked at.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the definitions of the first Update element accepted for the running version;
        /// later Update elements are never read, and the list is empty when none is accepted.
        /// </summary>
        internal static List<UpdateXmlDefinition> GetUpdateDefinitions(string xmlFileContents)
        {
            bool xmlWasForThisUM = false;
            Message = string.Empty;

            // Must come first, because the acceptance test reached through HandleUpdateManagerNode
            // compares against the highest version recorded here.
            FindHighestUMVersion(xmlFileContents);

            List<UpdateXmlDefinition> theDefinitions = new List<UpdateXmlDefinition>();

            //setup the file for parsing
            using (StringReader stringReader = new StringReader(xmlFileContents))
            {
                using (XmlTextReader xmlTextReader = new XmlTextReader(stringReader))
                {
                    xmlTextReader.XmlResolver = null;
                    while (xmlTextReader.Read())
                    {
                        switch (xmlTextReader.NodeType)
                        {
                            case (XmlNodeType.Element):
                                if (xmlTextReader.Name == "Update")
                                {
                                    // Each rejected Update element returns false, so scanning
                                    // continues to the next one.
                                    xmlWasForThisUM = HandleUpdateManagerNode(theDefinitions, xmlTextReader);
                                }
                                break;
                        }

                        // Why?  One XML file contains updates for multiple version of update manager
                        //       We are only interested in the definitions for the correct version
                        //       because one version of update manager is backwards compatible.
                        if (xmlWasForThisUM)
                        {
                            break;
                        }
                    }
                }
            }

            return theDefinitions;
        }

        /// <summary>
        /// Reads the version attribute of the Update element the reader is on. When it is accepted,
        /// logs that and parses the element's contents; returns whether it was accepted.
        /// </summary>
        private static bool HandleUpdateManagerNode(List<UpdateXmlDefinition> theDefinitions, XmlTextReader xmlTextReader)
        {
            bool xmlWasForThisUM = false;

            string version = xmlTextReader.GetAttribute("version");


            if (IsThisVersionOfUM(version) == true)
            {
                xmlWasForThisUM = true;
                Logger.DefaultInstance.TryLog(typeof(UpdateDefinitionsXmlParser), LogMessages.GetLogMessage(LogMessages.SupportedVersionFound));
                // ReadSubtree confines HandleProductNodes to this Update element. The subtree's
                // first Read lands on the Update element itself, which is how HandleProductNodes
                // sees a node named "Update" and reads its PushFrequency.
                HandleProductNodes(theDefinitions, xmlTextReader.ReadSubtree());
            }

            return xmlWasForThisUM;
        }

        private static void HandleProductNodes(List<UpdateXmlDefinition> theDefinitions, XmlReader theXmlReader)
        {
            //we should be at the products node now
            while (theXmlReader.Read())
            {
                switch (theXmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            //if at the push frequency node, set the value
                            if (theXmlReader.Name == "Update")
                            {
                                const string pushFrequencyAttribute = "PushFrequency";
                                // The value is a whole number of minutes. Example: "90" gives 90
                                // minutes; "50000" is about 34.7 days and is clamped to
                                // MaxFrequency; "0" or a negative value leaves PushFrequency
                                // unchanged.
                                string pushFrequencyText = theXmlReader.GetAttribute(pushFrequencyAttribute);
                                if (!(pushFrequencyText is null))//attribute exists
                                {
                                    try
                                    {
                                        TimeSpan val = TimeSpan.FromMinutes(Convert.ToInt32(pushFrequencyText, CultureInfo.InvariantCulture));
                                        if (val > MaxFrequency)
                                        {
                                            PushFrequency = MaxFrequency;
                                        }
                                        else if (val > TimeSpan.Zero)
                                        {
                                            PushFrequency = val;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Non-integer or overflowing text makes Convert throw; the
                                        // exception is logged, PushFrequency keeps its value and
                                        // parsing moves on to the next node.
                                        Logger.DefaultInstance.TryLog(null, ex);
                                        continue;
                                    }
                                }
                            }
                            //if at the products node, call the parser
                            else if (theXmlReader.Name == "Products")
                            {
                                // The type attribute serves both as the enum member name and as
                                // the ProductName copied into every definition.
                                string type = theXmlReader.GetAttribute("type");
                                string pid = theXmlReader.GetAttribute("id");

                                //Break down the enum strings
                                ProductTypes ptype;
                                // Only the two known product IDs have type parsed into
                                // ProductTypes, and Enum.Parse throws when type is null or not a
                                // member name. Any other id becomes GenericProduct whatever type
                                // says.
                                if ((pid == UpdateManagerConstants.INSITEProductID) || (pid == UpdateManagerConstants.UpdateManagerProductID))
                                {
                                    ptype = (ProductTypes)Enum.Parse(typeof(ProductTypes), type);
                                }
                                else
                                {
                                    ptype = ProductTypes.GenericProduct;
                                }

                                // A separate subtree reader per Products element keeps
                                // HandleProductsNodes from reading past that element's end.
                                theDefinitions.AddRange(HandleProductsNodes(ptype, type, pid, theXmlReader.ReadSubtree()));
                            }
                            //if at the message node, then set the message contents to display
                            else if (theXmlReader.Name == "Message")
                            {
                                // Case-insensitive language match. An "en" message is taken only
                                // while Message is still empty, and a message in the current
                                // culture's language always overwrites. Example with culture "de":
                                // "en" then "de" gives "de"; "de" then "en" also keeps "de",
                                // because Message is no longer empty.
                                if ((string.Compare("en", theXmlReader.GetAttribute("lang"), true) == 0) &&
                                    (Message.Length == 0))
                                {
                                    // ReadString returns the element's text and moves the reader
                                    // past it.
                                    Message = theXmlReader.ReadString();
                                }
                                else if (string.Compare(LocaleManager.CurrentCulture.TwoLetterISOLanguageName, theXmlReader.GetAttribute("lang"), true) == 0)
                                {
                                    Message = theXmlReader.ReadString();
                                }
                                continue;
                            }
                        }
                        break;
                }
            }
        }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Builds one UpdateXmlDefinition per Product element. Type, name and id come from the
        /// enclosing Products element; language, error flag and the text content used as Location
        /// come from the Product itself.
        /// </summary>
        private static List<UpdateXmlDefinition> HandleProductsNodes(ProductTypes type, string name, string pid, XmlReader theXmlReader)
        {
            List<UpdateXmlDefinition> defs = new List<UpdateXmlDefinition>();

            //we should be in the products nodes now
            while (theXmlReader.Read())
            {
                switch (theXmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (theXmlReader.Name == "Product")
                            {
                                string lang = theXmlReader.GetAttribute("lang");
                                string error = theXmlReader.GetAttribute("error");
                                string content = theXmlReader.ReadString();

                                // Declared without new, so every field must be assigned before the
                                // value is added to defs.
                                UpdateXmlDefinition updateXmlDefinition;
                                updateXmlDefinition.Products = type;
                                updateXmlDefinition.ProductName = name;
                                // Boolean.Parse accepts only "true" or "false", case-insensitive.
                                // A missing error attribute or any other text throws, and nothing
                                // in this parser catches it.
                                updateXmlDefinition.ShowError = Boolean.Parse(error);
                                updateXmlDefinition.Language = lang;
                                updateXmlDefinition.Location = content;
                                updateXmlDefinition.ProductID = pid;
                                defs.Add(updateXmlDefinition);

                                Logger.DefaultInstance.TryLog(typeof(UpdateDefinitionsXmlParser), LogMessages.GetLogMessage("Product definition parsed...Product Type:") + type + LogMessages.GetLogMessage(", Location: ") + content);

                            }
                            break;
                        }
                }
            }

            return defs;
        }

        private static bool IsThisVersionOfUM(string version)
        {
            bool result = true;

            // This is extra special.. to allow something like 10.*
            Version runningVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string[] stringValues = version.Split(".".ToCharArray());
            if ((stringValues[0] == "*") || (string.Compare(version, latestUpdateManagerVersion, true) == 0))
            {
                result = true;
            }
            else
            {
                // if the update manager version is the same
                if (runningVersion.Major.ToString(CultureInfo.InvariantCulture) == stringValues[0])
                {
                    // check for any minor version
                    if (stringValues.Length < 2 || stringValues[1] == "*")
                    {
                        result = true;
                    }
                    // else if the minor version is the same
                    else if (runningVersion.Minor.ToString(CultureInfo.InvariantCulture) == stringValues[1])
                    {
                        // check for any build
                        if (stringValues.Length < 3 || stringValues[2] == "*")
                        {
                            result = true;
                        }
                        // else if the build is the same
                        else if (runningVersion.Build.ToString(CultureInfo.InvariantCulture) == stringValues[2])
                        {
                            // if it has any revision
                            if (stringValues.Length < 4 || stringValues[3] == "*")
                            {
                                result = true;
                            }
                            // if the revision is the same
                            else if (runningVersion.Revision.ToString(CultureInfo.InvariantCulture) == stringValues[3])
                            {
                                result = true;
                            }
                            // not the same revision
                            else
                            {
                                result = false;
                            }
                        }
                        // not the same build
                        else
                        {
                            result = false;
                        }
                    }
                    // not the same minor version
                    else
                    {
                        result = false;
                    }
                }
                // not the same major version
                else
                {
                    result = false;
                }
            }
            return result;
        }
        #endregion
    }
}
