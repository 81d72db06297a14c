/*
 * Builds the list of product update definitions from a product definitions XML string, letting
 * through only the ProductDefinitions blocks whose definition code passes the configured checks.
 * GetProductDefinitions first reads the configured code and check flag from a settings file, then
 * streams the XML and hands each ProductDefinitions element to IterateProductDefinitionsElement,
 * which decides whether that block is accepted. Accepted blocks flow down through
 * IterateProductsElement and IterateUpdateElement, which yield one ProductXmlDefinition per Update
 * element, with registration details filled in by the Read helpers. GetDefinitonCodeInfo
 * separately reports whether a given code appears in the XML and whether it has expired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel.Xml
{
    /// <summary>
    /// Product Definitions XML Parser class
    /// </summary>
    static class ProductDefinitionsXMLParser
    {
        #region Static method

        /// <summary>
        /// Gets the product definition.
        /// </summary>
        /// <param name="xmlFileContents">The XML file contents.</param>
        /// <returns>ProductXmlDefinition</returns>
        static internal List<ProductXmlDefinition> GetProductDefinitions(string xmlFileContents)
        {
            List<ProductXmlDefinition> productDefinitionsXml = new List<ProductXmlDefinition>();
            // Defaults used when the settings file is absent: with no configured code,
            // IsContainsDefCode returns false for every block, so blocks that carry a definition
            // code attribute are rejected and only uncoded blocks load.
            string definitionCode = string.Empty;
            bool needToCheckDefinitionCode = false;
            Logger.DefaultInstance.TryLog(typeof(ProductDefinitionsXMLParser), LogMessages.GetLogMessage(LogMessageIdAlpha.ProductDefinitions));


            // The settings file is looked up in the settings folder; if it does not exist, the
            // defaults above stand.
            String _SourceConfigFile = Path.Combine(UpdateManagerConstants.SettingsFolder, UpdateManagerConstants.DefCodeFile);

            if (File.Exists(_SourceConfigFile))
            {
                XmlReader configFile = XmlReader.Create(_SourceConfigFile);
                // Elements are matched by name anywhere in the settings file; a later
                // ProductDefinitionCode overwrites an earlier one, while NeedCheckDefinitionCode
                // can only turn the flag on, so one true value anywhere keeps it on.
                while (configFile.Read())
                {
                    XmlNodeType nType = configFile.NodeType;
                    if (nType == XmlNodeType.Element)
                    {
                        if (configFile.Name == UpdateManagerConstants.ProductDefinitionCode)
                        {
                            definitionCode = configFile.ReadString();

                        }
                        else if (configFile.Name == UpdateManagerConstants.NeedCheckDefinitionCode)
                        {
                            // Convert.ToBoolean accepts True or False in any letter case; any
                            // other text throws FormatException, which is not caught in this
                            // method.
                            if (Convert.ToBoolean(configFile.ReadString(), CultureInfo.InvariantCulture))
                            {
                                needToCheckDefinitionCode = true;

                            }
                        }
                    }
                }
                configFile.Close();
            }


            using (StringReader stringReaderObj = new StringReader(xmlFileContents))
            {
                XmlTextReader xmlReaderObj = new XmlTextReader(stringReaderObj);
                // Clearing the resolver stops the reader from fetching external DTDs or entities
                // that the XML text refers to.
                xmlReaderObj.XmlResolver = null;
                while (xmlReaderObj.Read())
                {
                    XmlNodeType nType = xmlReaderObj.NodeType;
                    if (nType == XmlNodeType.Element)
                    {
                        // Every ProductDefinitions element anywhere in the document is handled in
                        // turn; accepted blocks add their definitions straight into
                        // productDefinitionsXml.
                        if (xmlReaderObj.Name == UpdateManagerConstants.ProductDefinitionsElement)
                        {
                            IterateProductDefinitionsElement(productDefinitionsXml, needToCheckDefinitionCode, definitionCode, xmlReaderObj);
                        }
                    }
                }
            }
            return productDefinitionsXml;
        }

        /// <summary>
        /// Returns true if any ProductDefinitions element's decoded code equals defCode, and
        /// reports that element's raw expiry text and an expired or active status; when several
        /// elements match, the last one sets the outputs.
        /// </summary>
        static internal bool GetDefinitonCodeInfo(string xmlFileContents, string defCode, out string outExpiryDate, out string status)
        {
            bool defCodeExists = false;
            outExpiryDate = string.Empty;
            status = string.Empty;

            using (StringReader stringReaderObj = new StringReader(xmlFileContents))
            {
                XmlTextReader xmlReaderObj = new XmlTextReader(stringReaderObj);
                xmlReaderObj.XmlResolver = null;

                while (xmlReaderObj.Read())
                {
                    XmlNodeType nType = xmlReaderObj.NodeType;
                    if (nType == XmlNodeType.Element)
                    {
                        if (xmlReaderObj.Name == UpdateManagerConstants.ProductDefinitionsElement)
                        {
                            // Elements without attributes are skipped here, whereas
                            // IterateProductDefinitionsElement accepts them outright.
                            if (xmlReaderObj.HasAttributes)
                            {
                                string defCodeStringInFile = string.Empty;
                                string defCodeValue = xmlReaderObj.GetAttribute(UpdateManagerConstants.DefinitionCodeAttribute);
                                if (!string.IsNullOrEmpty(defCodeValue))
                                {
                                    // The attribute is decoded with Cryption.Crypt and the
                                    // argument 15, the same call IterateProductDefinitionsElement
                                    // uses; a missing or empty attribute leaves an empty string,
                                    // which matches only when defCode is itself empty.
                                    defCodeStringInFile = Cryption.Crypt(defCodeValue, 15);
                                }


                                // A single exact, case-sensitive comparison: unlike
                                // IsContainsDefCode, defCode is not split on commas.
                                if (defCodeStringInFile == defCode)
                                {
                                    defCodeExists = true;

                                    string ExpiryDate = xmlReaderObj.GetAttribute(UpdateManagerConstants.DefinitionCodeExpiryDateAttribute);
                                    DateTime expiryDateOut = DateTime.MaxValue;

                                    // An empty or missing expiry attribute means the code never
                                    // expires; otherwise the text is parsed with the invariant
                                    // culture, and a malformed date throws FormatException.
                                    if (!string.IsNullOrEmpty(ExpiryDate))
                                    {
                                        outExpiryDate = ExpiryDate;
                                        expiryDateOut = DateTime.Parse(ExpiryDate, CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        expiryDateOut = DateTime.MaxValue;
                                    }


                                    // Today is midnight of the current date, so a code whose
                                    // expiry is a date with no time part stays active through that
                                    // day and counts as expired from the next day on.
                                    if (DateTime.Today > expiryDateOut)
                                    {
                                        status = UpdateManagerConstants.DefCodeStatusAsExpired;
                                        Logger.DefaultInstance.TryLog(typeof(ProductDefinitionsXMLParser), LogMessages.GetLogMessage(LogMessageIdAlpha.DefinitionCodeUsageExpired) + defCode + LogMessages.GetLogMessage(LogMessageIdAlpha.PleaseDownloadManually));

                                    }
                                    else
                                    {
                                        status = UpdateManagerConstants.DefCodeStatusAsActive;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return defCodeExists;
        }

        #endregion



        #region Private Methods

        /// <summary>
        /// Check for valid definitions based on specified definition code
        /// </summary>
        /// <param name="productDefinitionsXml"></param>
        /// <param name="needToCheckDefinitionCode"></param>
        /// <param name="definitionCode"></param>
        /// <param name="xmlReaderObj"></param>
        /// <returns></returns>
        private static bool IterateProductDefinitionsElement(List<ProductXmlDefinition> productDefinitionsXml, bool needToCheckDefinitionCode, string definitionCode, XmlTextReader xmlReaderObj)
        {
            // Acceptance rules: an element with no attributes, or whose definition code attribute
            // is missing or empty, is accepted. A coded element is accepted only when its decoded
            // code is in the configured list, the check flag is on, and its expiry has not passed.
            // Only accepted elements have their products read.
            bool isDefCodeValid = false;
            string defCodeStringInFile = string.Empty;

            if (xmlReaderObj.HasAttributes)
            {
                defCodeStringInFile = xmlReaderObj.GetAttribute(UpdateManagerConstants.DefinitionCodeAttribute);
            }
            else
            {
                isDefCodeValid = true;
            }



            if (!string.IsNullOrEmpty(defCodeStringInFile))
            {
                // Decoded the same way as in GetDefinitonCodeInfo, so both methods compare against
                // the same plain code.
                string defCodeFromUpdateFile = Cryption.Crypt(defCodeStringInFile, 15);

                if (IsContainsDefCode(defCodeFromUpdateFile, definitionCode))
                {
                    if (needToCheckDefinitionCode)
                    {
                        string expiryDate = xmlReaderObj.GetAttribute(UpdateManagerConstants.DefinitionCodeExpiryDateAttribute);

                        DateTime expiryDateOut = DateTime.MaxValue;

                        // Here only an absent attribute (null) means no expiry; any present value,
                        // even an empty one, goes to DateTime.Parse.
                        if (expiryDate != null)
                        {
                            expiryDateOut = DateTime.Parse(expiryDate, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            expiryDateOut = DateTime.MaxValue;
                        }


                        // As in GetDefinitonCodeInfo, the block is still accepted on the expiry
                        // date itself and rejected from the following day.
                        if (DateTime.Today > expiryDateOut)
                        {
                            Logger.DefaultInstance.TryLog(typeof(ProductDefinitionsXMLParser), LogMessages.GetLogMessage(LogMessageIdAlpha.DefinitionCodeUsageExpired) + definitionCode + LogMessages.GetLogMessage(LogMessageIdAlpha.PleaseDownloadManually));
                            isDefCodeValid = false;
                        }
                        else
                        {
                            isDefCodeValid = true;
                        }
                    }
                    else
                    {
                        // With the check flag off, even a matching coded block is rejected, so
                        // coded blocks load only when the settings file turns checking on.
                        isDefCodeValid = false;
                    }

                }
                else
                {
                    isDefCodeValid = false;
                }
            }
            else
            {
                isDefCodeValid = true;
            }


            if (isDefCodeValid)
            {
                Logger.DefaultInstance.TryLog(typeof(UpdateDefinitionsXmlParser), LogMessages.GetLogMessage(LogMessageIdAlpha.UpdateDefinitions));

                // ReadSubtree limits IterateProductsElement to this element and its descendants,
                // so products from other ProductDefinitions blocks are not mixed in.
                IterateProductsElement(productDefinitionsXml, xmlReaderObj.ReadSubtree());
            }

            return isDefCodeValid;
        }

        /// <summary>
        /// Check whether def codes is contain the given product for update
        /// </summary>
        /// <param name="defCodeFromUpdateFile"></param>
        /// <param name="definitionCode"></param>
        /// <returns></returns>
        private static bool IsContainsDefCode(string defCodeFromUpdateFile, string definitionCode)
        {
            bool definitionCodeFound = false;

            // If either string is null or empty, the result is false. It is the configured
            // definitionCode that is split on commas, and the decoded file code must equal one
            // entry exactly: with configured A1,B2, a file code of B2 matches, but configured A1,
            // B2 would not match it, because entries are not trimmed.
            if (!string.IsNullOrEmpty(definitionCode) && !string.IsNullOrEmpty(defCodeFromUpdateFile))
            {
                string[] defCodeFromUpdateFileArray = definitionCode.Split(',');
                foreach (var definationCodes in defCodeFromUpdateFileArray)
                {
                    if (defCodeFromUpdateFile == definationCodes)
                    {
                        definitionCodeFound = true;
                        break;
                    }
                }
            }

            return definitionCodeFound;
        }

        /// <summary>
        /// Add product update information from Product definition xml file to product definition information List<ProductDefinitionInformation> productXmlDefinition
        /// </summary>
        /// <param name="productXmlDefinition"></param>
        /// <param name="xmlReaderObj"></param>
        private static void IterateProductsElement(List<ProductXmlDefinition> productDefinitions, XmlReader xmlReaderSubtree)
        {
            // Each Product element in the accepted block contributes one batch of definitions,
            // appended in document order.
            while (xmlReaderSubtree.Read())
            {
                XmlNodeType nType = xmlReaderSubtree.NodeType;
                if (nType == XmlNodeType.Element)
                {
                    if (xmlReaderSubtree.Name == UpdateManagerConstants.ProductElement)
                    {

                        #region Product Information

                        String productName = xmlReaderSubtree.GetAttribute(UpdateManagerConstants.ProductAttribute); // Product for PRE 
                        String productID = xmlReaderSubtree.GetAttribute(UpdateManagerConstants.ProductIDAttribute);

                        ProductTypes productTypes;
                        // Product IDs other than the INSITE and UpdateManager IDs become
                        // GenericProduct. For those two IDs, the Product attribute text must name
                        // a ProductTypes member, or Enum.Parse throws ArgumentException
                        // (ArgumentNullException if the attribute is absent).
                        if ((UpdateManagerConstants.INSITEProductID != productID) && (UpdateManagerConstants.UpdateManagerProductID != productID))
                        {
                            productTypes = ProductTypes.GenericProduct;
                        }
                        else
                        {
                            productTypes = (ProductTypes)Enum.Parse(typeof(ProductTypes), productName);
                        }

                        // ReadSubtree keeps IterateUpdateElement to this Product element's
                        // children, so each product's settings stay separate.
                        productDefinitions.AddRange(IterateUpdateElement(productName, productID, productTypes, xmlReaderSubtree.ReadSubtree()));
                        #endregion

                    }
                }
            }
        }



        /// <summary>
        /// Add product update information from Product definition xml file to product definition information List<ProductDefinitionInformation> productXmlDefinition
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="productID"></param>
        /// <param name="productTypes"></param>
        /// <param name="xmlReaderSubtree"></param>
        /// <returns></returns>
        private static List<ProductXmlDefinition> IterateUpdateElement(string productName, string productID, ProductTypes productTypes, XmlReader xmlReaderSubtree)
        {
            // Per-product state: updateElements gets one definition per Update element, while
            // installedVersionInformation and productHistoryMap gather settings that are applied
            // to all those definitions once the whole subtree has been read.
            List<ProductXmlDefinition> productDefinitions = new List<ProductXmlDefinition>();
            List<ProductXmlDefinition> updateElements = new List<ProductXmlDefinition>();
            InstalledVersionsInFormation installedVersionInformation = new InstalledVersionsInFormation();
            Dictionary<string, bool> productHistoryMap = new Dictionary<string, bool>();

            while (xmlReaderSubtree.Read())
            {
                if (xmlReaderSubtree.NodeType == XmlNodeType.Element)
                {
                    #region Update Element

                    if (xmlReaderSubtree.Name == UpdateManagerConstants.UpdateElement)
                    {
                        #region Product Update

                        string updateLanguage = xmlReaderSubtree.GetAttribute(UpdateManagerConstants.Language);
                        string showError = xmlReaderSubtree.GetAttribute(UpdateManagerConstants.ShowError);
                        // The Update element's text is taken as the location of that update's XML.
                        string xmlLocation = xmlReaderSubtree.ReadString();

                        ProductXmlDefinition productXmlDefinition = new ProductXmlDefinition();

                        productXmlDefinition.Products = productTypes;
                        productXmlDefinition.ProductName = productName;
                        productXmlDefinition.ProductID = productID;
                        // Boolean.Parse needs the ShowError attribute to read True or False in any
                        // letter case; if the attribute is absent it throws ArgumentNullException.
                        productXmlDefinition.ShowError = Boolean.Parse(showError);
                        productXmlDefinition.Language = updateLanguage;
                        productXmlDefinition.Location = xmlLocation;
                        productXmlDefinition.InstalledVerInformation = installedVersionInformation;
                        updateElements.Add(productXmlDefinition);
                        #endregion

                    }
                    else if (xmlReaderSubtree.Name == UpdateManagerConstants.ShowHistoryInService)
                    {
                        // ShowHistoryInService attaches to the most recently read Update element;
                        // if it comes before any Update element, the index is -1 and the list
                        // throws ArgumentOutOfRangeException.
                        ProductXmlDefinition lastUpdateElement = updateElements[updateElements.Count - 1];

                        bool productHistory = false;

                        string showProductionHistory = xmlReaderSubtree.ReadString();
                        if (string.IsNullOrEmpty(showProductionHistory))
                        {
                            // An empty element turns history off; non-empty text must parse as a
                            // Boolean.
                            productHistory = false;
                        }
                        else
                        {
                            productHistory = Boolean.Parse(showProductionHistory);
                        }

                        // The key is the product ID, which every Update element in this product
                        // shares, so the flag ends up applying to all of them; a second
                        // ShowHistoryInService in the same product makes Dictionary.Add throw
                        // ArgumentException.
                        productHistoryMap.Add(lastUpdateElement.ProductID, productHistory);

                    }                
                    else if (xmlReaderSubtree.Name == UpdateManagerConstants.ProductRegistrationInformation)
                    {
                        // The registration details come from this element's subtree; a later
                        // ProductRegistrationInformation element in the same product replaces the
                        // earlier result.
                        installedVersionInformation.productRegInfo = ReadProductRegistrationInformation(xmlReaderSubtree.ReadSubtree());
                    }
                    else if (xmlReaderSubtree.Name == UpdateManagerConstants.ProgramRunningIndentifiers)
                    {
                        #region Program Running Identifier Process Names
                        string runningIndentifiers = xmlReaderSubtree.ReadString();
                        // Names are split on commas and kept untrimmed, so a.exe,b.exe gives two
                        // entries; an empty element leaves any earlier list unchanged rather than
                        // clearing it.
                        string[] ProgramRunningIndentifierSplit = runningIndentifiers.Split(',');
                        // Process List Insite or keyword
                        if (!string.IsNullOrEmpty(runningIndentifiers))
                        {
                            installedVersionInformation.ProgramRunningIdentifier = new List<string>();
                            foreach (string processName in ProgramRunningIndentifierSplit)
                            {
                                installedVersionInformation.ProgramRunningIdentifier.Add(processName);
                            }
                        }
                        #endregion

                    }
                    #endregion
                }
            }

            #region Product History Element

            // Assigning installedVersionInformation again here means each definition carries the
            // registration and process details read anywhere in the product, including those that
            // appear after its Update element.
            foreach (var updateElement in updateElements)
            {
                ProductXmlDefinition productXmlDef = updateElement;
                productXmlDef.InstalledVerInformation = installedVersionInformation;

                // Each map entry is compared; on a matching product ID the flag is copied, and
                // otherwise ShowHistory keeps whatever value the definition already had.
                foreach(var productHist in productHistoryMap)
                {
                    if(productHist.Key.Equals(productXmlDef.ProductID))
                    {
                        productXmlDef.ShowHistory = productHist.Value;
                    }
                }

                productDefinitions.Add(productXmlDef);                
            }
            #endregion

            return productDefinitions;
        }

        /// <summary>
        /// Read Product Registration Information
        /// </summary>
        /// <param name="xmlReaderSubtree"></param>
        /// <returns></returns>
        private static ProductRegInformation ReadProductRegistrationInformation(XmlReader xmlReaderSubtree)
        {
            ProductRegInformation productRegistriesInfo = new ProductRegInformation();

            #region ProductRegistration Information

            while (xmlReaderSubtree.Read())
            {
                if (xmlReaderSubtree.NodeType == XmlNodeType.Element)
                {

                    // Recognized child elements fill the matching field; unrecognized elements are
                    // ignored, and a repeated element overwrites the earlier value.
                    switch (xmlReaderSubtree.Name)
                    {
                        case UpdateManagerConstants.ProductRegistryPath:
                            productRegistriesInfo.productRegistryPath = ReadProductRegistryPath(xmlReaderSubtree.ReadSubtree());
                            break;
                        case UpdateManagerConstants.ProductPathKeyName:
                            productRegistriesInfo.ProductPathKeyName = xmlReaderSubtree.ReadString();
                            break;
                        case UpdateManagerConstants.RegistryExtensions:
                            productRegistriesInfo.RegistryExtension = ReadRegistryExtensions(xmlReaderSubtree.ReadSubtree());
                            break;
                        case UpdateManagerConstants.ExecutableName:
                            productRegistriesInfo.ExecutableName = xmlReaderSubtree.ReadString();
                            break;
                        case UpdateManagerConstants.ProductVersionDetection:
                            // The text must be an integer for XmlConvert.ToInt32, which otherwise
                            // throws FormatException; the number is cast without any check that it
                            // names a defined member, so 2 becomes (CheckType)2.
                            productRegistriesInfo.ProductVersionDetection = (CheckType)XmlConvert.ToInt32(xmlReaderSubtree.ReadString());
                            break;
                        case UpdateManagerConstants.EnvironmentVariable:
                            // Parsed and cast the same way as ProductVersionDetection, giving a
                            // SpecialFolders value.
                            productRegistriesInfo.EnvironmentVariable = (SpecialFolders)XmlConvert.ToInt32(xmlReaderSubtree.ReadString());
                            break;
                        case UpdateManagerConstants.RelativeFilePath:
                            productRegistriesInfo.RelativeFilePath = xmlReaderSubtree.ReadString();
                            break;
                    }
                }
            }

            #endregion


            return productRegistriesInfo;
        }

        /// <summary>
        /// Read Product Registry path
        /// </summary>
        /// <param name="xmlReaderSubtree"></param>
        /// <returns></returns>
        private static List<String> ReadProductRegistryPath(XmlReader xmlReaderSubtree)
        {
            // Collects the text of every ProductRegistryKeyPath element in document order; other
            // elements are skipped, and a subtree with none yields an empty list.
            List<String> productRegistryPaths = new List<String>();

            while (xmlReaderSubtree.Read())
            {
                if (xmlReaderSubtree.NodeType == XmlNodeType.Element)
                {

                    if (xmlReaderSubtree.Name == UpdateManagerConstants.ProductRegistryKeyPath)
                    {
                        productRegistryPaths.Add(xmlReaderSubtree.ReadString());
                    }
                }
            }

            return productRegistryPaths;
        }

        /// <summary>
        /// Read Registry Extensions
        /// </summary>
        /// <param name="xmlReaderSubtree"></param>
        /// <returns></returns>
        private static List<String> ReadRegistryExtensions(XmlReader xmlReaderSubtree)
        {
            // Works like ReadProductRegistryPath, but keeps the text of ExtensionKeyName elements;
            // an empty list means no extensions were listed.
            List<String> registryExtensions = new List<String>();

            while (xmlReaderSubtree.Read())
            {
                if (xmlReaderSubtree.NodeType == XmlNodeType.Element)
                {
                    if (xmlReaderSubtree.Name == UpdateManagerConstants.ExtensionKeyName)
                    {
                        registryExtensions.Add(xmlReaderSubtree.ReadString());
                    }
                }
            }
            return registryExtensions;
        }

        #endregion
    }
}
