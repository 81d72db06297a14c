/*
 * Recognizes and reads marketing-name XML. CheckFormat accepts content where a configMD element
 * comes before the first row and no attribute element appears before that row. ParseXmlFile turns
 * each row into an Update whose Name is the lowercased seid attribute and whose Description is the
 * row's text, tagged with the marketing-names type and the INSITE product. Both read from an
 * in-memory string with no resolver. ParseXmlFile never throws, returning an empty list if the
 * document cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.UpdateModel.Xml
{
    internal sealed class MarketingNamesXmlParser : IXmlParser
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckFormat(String xmlFileContents)
        {
            using (StringReader sr = new StringReader(xmlFileContents))
            {
                using (XmlTextReader reader = new XmlTextReader(sr))
                {
                    // With a null resolver, external entities and DTDs are not fetched.
                    reader.XmlResolver = null;
                    bool inConfigMD = false;
                    bool inRow = false;
                    bool HaveInvalidData = false;

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (@"attribute" == reader.Name)
                            {
                                // attribute element found - its an invalid file
                                HaveInvalidData = true;
                                // Any attribute element met before the first row rejects the file.
                                break;
                            }
                            else if (@"configMD" == reader.Name)
                            {
                                inConfigMD = true;
                            }
                            else if (@"row" == reader.Name)
                            {
                                // A row seen before configMD ends the scan with inConfigMD false,
                                // so the file is rejected.
                                if (!inConfigMD)
                                    break;

                                inRow = true;
                                // The first row after configMD settles the result, so elements
                                // after it are never examined.
                                break;
                            }
                        }
                        if (inConfigMD)
                        {
                            if (inRow)
                            {
                                //if we found row we don't need to check the rest -
                                //break out to avoid unnecessary looping
                                break;
                            }
                        }
                    }
                    reader.Close();
                    sr.Close();
                    // Example: <configMD><row/></configMD> gives true,
                    // <configMD><attribute/><row/></configMD> gives false, and content with no row
                    // gives false.
                    return inRow && inConfigMD && !HaveInvalidData;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Update> ParseXmlFile(String xmlFileContents)
        {
            try
            {
                List<Update> returnValue = new List<Update>();

                using (StringReader sr = new StringReader(xmlFileContents))
                {
                    using (XmlTextReader reader = new XmlTextReader(sr))
                    {
                        reader.XmlResolver = null;
                        while (reader.Read())
                        {
                            // Look for row
                            if (XmlNodeType.Element == reader.NodeType && "row" == reader.Name)
                            {
                                try
                                {
                                    // When seid is missing, GetAttribute returns null and ToLower
                                    // throws; the inner catch then skips just that row.
                                    String name = reader.GetAttribute("seid").ToLower();
                                    // ReadString returns the row's text content and advances the
                                    // reader past it.
                                    String description = reader.ReadString();

                                    Update marketingNameUpdate = new Update();
                                    marketingNameUpdate.Name = name;
                                    marketingNameUpdate.Description = description;
                                    marketingNameUpdate.Type = UpdateType.MarketingNamesType;
                                    marketingNameUpdate.Product = ProductTypes.INSITE;
                                    marketingNameUpdate.ProductId = UpdateManagerConstants.INSITEProductID;
                                    returnValue.Add(marketingNameUpdate);
                                }
                                catch {}
                            }
                        }
                        reader.Close();
                    }
                    sr.Close();
                }
                return returnValue;
            }
            catch
            {
                // A malformed document discards rows already parsed and yields an empty list.
                return new List<Update>();
            }
        }
    }
}
