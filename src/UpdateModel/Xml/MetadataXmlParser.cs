/*
 * Recognises one XML layout of update metadata and reads it, turning each FileUpdate element into
 * a MetadataFileUpdate that holds a single FileInformation entry. CheckFormat tells whether a
 * document uses this layout. ParseXmlFile then streams through it with XmlTextReader and checks
 * numbers, dates and any hash strings before it builds an update. An element that fails a check is
 * dropped silently, and a fault at document level yields an empty list. IsHexString is the shared
 * helper behind the hash checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Torlalor.UpdateManager.Errors;

using System.IO;
using System.Xml;
using Torlalor.UpdateManager.Utilities;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.UpdateModel.Xml
{
    internal sealed class MetadataXmlParser : IXmlParser
    {
        #region ' IXmlParser Members '

        /// <summary>
        /// Returns true only when a FileInformation element carrying a ZippedFilesCount attribute
        /// comes before the first UpdateManagerUpdate element. If several FileInformation elements
        /// come first, the last one decides, so a later one without the attribute resets the flag.
        /// Reading stops at that first UpdateManagerUpdate, so the rest of the document is never
        /// examined. A document with no UpdateManagerUpdate returns false. On malformed XML,
        /// reader.Read throws, and this method does not catch it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckFormat(string xmlFileContents)
        {
            using (StringReader fileIn = new StringReader(xmlFileContents))
            using (XmlTextReader reader = new XmlTextReader(fileIn))
            {
                bool fileFound = false;
                bool updateManagerUpdateFound = false;

                while (reader.Read())
                {
                   if (reader.NodeType == XmlNodeType.Element)
                    {
                        if ("FileInformation" == reader.Name)
                        {
                            if (reader.GetAttribute("ZippedFilesCount") != null)
                            {
                                //This tells us this is XML is a file version from the newer FolderInfoCollector
                                fileFound = true;
                            }
                            else
                            {
                                fileFound = false;
                            }
                        }
                        else if ("UpdateManagerUpdate" == reader.Name)
                        {
                            //if FileInformation isn't true, then return false. If the next one returns true, then
                            //it was found and returns true, otherwise returns false as expected
                            if (fileFound == false)
                            {
                                // UpdateManagerUpdate came before any qualifying FileInformation,
                                // so the result is already false.
                                break;
                            }

                            //If FileInformation is true, then we fall through and make sure UpdateManagerUpdate is
                            //also true and return this evaluation when done.
                            updateManagerUpdateFound = true;
                            break;
                        }
                    }                    
                    if (fileFound == true && updateManagerUpdateFound == true)
                    {
                        break;
                    }
                }
                reader.Close();
                fileIn.Close();
                return fileFound && updateManagerUpdateFound;
            }
        }

        /// <summary>
        /// Collects one update per valid FileUpdate element, in document order, checking each in
        /// stages. The numeric attributes must parse, the type must lie between FISType and
        /// ManualType, and the size must be positive. Any hash present must have the right length
        /// and be hex. Last, the date parts must form a real date. An element that fails a stage is
        /// skipped and parsing goes on with the next node. If the reader itself throws, for example
        /// on malformed XML, the outer catch discards everything gathered so far and returns an
        /// empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Update> ParseXmlFile(string xmlFileContents)
        {
            try
            {
                List<Update> updates = new List<Update>();

                using (StringReader stringReader = new StringReader(xmlFileContents))
                using (XmlTextReader reader = new XmlTextReader(stringReader))
                {
                    while (reader.Read())
                    {
                       if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "FileUpdate")
                            {
                                try
                                {
                                    // Created up front so that setting it to null can mark the
                                    // element as rejected; the null check below decides whether it
                                    // is added.
                                    MetadataFileUpdate update = new MetadataFileUpdate();

                                    string updateType = reader.GetAttribute("UpdateType");
                                    string updateFileSize = reader.GetAttribute("Size");
                                    string updateFileMd5Hash = reader.GetAttribute("MD5Hash");
                                    string updateFileSha1Hash = reader.GetAttribute("SHA1Hash");
                                    string updateFileSha2Hash = reader.GetAttribute("SHA2Hash");
                                    string updateFileName = reader.GetAttribute("Name");
                                    string updateFileLocation = reader.GetAttribute("Location");
                                    string updateYear = reader.GetAttribute("Year");
                                    string updateMonth = reader.GetAttribute("Month");
                                    string updateDay = reader.GetAttribute("Day");

                                    //Testing the important attributes for their right values
                                    //UPDATETYPE = 1..3
                                    UpdateType uType = UpdateType.DummyType;
                                    // The -1 defaults only remain when parsing fails, and then
                                    // update is null, so they are never read.
                                    long uSize = -1;
                                    int uYear = -1;
                                    int uMonth = -1;
                                    int uDay = -1;

                                    try
                                    {
                                        // A missing attribute reaches int.Parse or long.Parse as
                                        // null and throws, so UpdateType, Size, Year, Month and
                                        // Day are all required. The enum cast accepts any integer,
                                        // which is why the range check follows.
                                        uType = (UpdateType)int.Parse(updateType);
                                        uSize = long.Parse(updateFileSize);
                                        uYear = int.Parse(updateYear);
                                        uMonth = int.Parse(updateMonth);
                                        uDay = int.Parse(updateDay);

                                        // For example UpdateType="0", a value above ManualType, or
                                        // Size="0" rejects the element.
                                        if (uType < UpdateType.FISType ||
                                             uType > UpdateType.ManualType)
                                        {
                                            update = null;
                                        }
                                        else if (uSize <= 0)
                                        {
                                            update = null;
                                        }
                                    }
                                    catch
                                    {
                                        update = null;
                                    }

                                    //Parsing was ok until here
                                    if (update != null)
                                    {
                                        //MD5 Hash must be a 32-character string containing the chars 0-9 or a-f
                                        if (updateFileMd5Hash != null)
                                        {
                                            // Hashes are optional, but one that is present must be
                                            // valid; continue jumps to the next reader.Read() so
                                            // the element is never added. 32 hex characters make
                                            // 16 bytes.
                                            if (updateFileMd5Hash.Length != 32 ||
                                                !IsHexString(updateFileMd5Hash))
                                            {
                                                update = null;
                                                continue;
                                            }
                                        }

                                        //SHA-1 Hash must be a 40-character string containing the chars 0-9 or a-f
                                        if (updateFileSha1Hash != null)
                                        {
                                            // 40 hex characters make 20 bytes.
                                            if (updateFileSha1Hash.Length != 40 ||
                                                !IsHexString(updateFileSha1Hash))
                                            {
                                                update = null;
                                                continue;
                                            }
                                        }

                                        //SHA-2 Hash must be a 128-character string containing the chars 0-9 or a-f
                                        if (updateFileSha2Hash != null)
                                        {
                                            // 128 hex characters make 64 bytes.
                                            if (updateFileSha2Hash.Length != 128 ||
                                                !IsHexString(updateFileSha2Hash))
                                            {
                                                update = null;
                                                continue;
                                            }
                                        }

                                        //Appending the FileInfo to the update instance
                                        FileInformation fileInfo = new FileInformation();
                                        fileInfo.Size = uSize;

                                        // Only one hash is stored, the strongest one present: SHA2
                                        // wins over SHA1, and SHA1 wins over MD5. For example,
                                        // when MD5Hash and SHA1Hash are both given, only SHA1Hash
                                        // is kept. When none is given, the file info carries no
                                        // hash.
                                        if (updateFileSha2Hash != null)
                                        {
                                            fileInfo.SHA2Hash = updateFileSha2Hash;
                                        }
                                        else if (updateFileSha1Hash != null)
                                        {
                                            fileInfo.SHA1Hash = updateFileSha1Hash;
                                        }
                                        else if (updateFileMd5Hash != null)
                                        {
                                            fileInfo.MD5Hash = updateFileMd5Hash;
                                        }

                                        // Name and Location are not validated and are null when
                                        // the attribute is absent.
                                        fileInfo.Location = updateFileLocation;

                                        // The same FileInformation object serves as the primary
                                        // file and as the only entry of Files.
                                        update.PrimaryFile = fileInfo;
                                        update.Files.Add(fileInfo);
                                        update.Name = updateFileName;
                                        update.Type = uType;

                                        // An impossible date, such as Month="13" or Day="31" in a
                                        // 30-day month, makes this constructor throw. The inner
                                        // try has already closed, so the element-level catch below
                                        // takes it and the element is skipped.
                                        update.CreatedDate = new DateTime(uYear, uMonth, uDay, 0, 0, 0);
                                        // Every update from this parser gets ProductTypes.INSITE
                                        // and the matching constant id, whatever the XML says.
                                        update.Product = ProductTypes.INSITE;
                                        update.ProductId = UpdateManagerConstants.INSITEProductID;

                                        updates.Add(update);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    reader.Close();
                    stringReader.Close();
                }
                return updates;
            }
            catch
            {
                return new List<Update>();
            }
        }

        #endregion

        #region ' Private Member Functions '

        /// <summary>
        /// Returns true when every character, after lowercasing, is a decimal digit or a letter
        /// from a to f, so upper-case input such as "ABC123" passes too. The loop stops at the
        /// first bad character. An empty string yields true, but callers check the length first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsHexString(string hash)
        {
            bool isHex = true;
            char[] charArray = hash.ToCharArray();
            char c;

            foreach (char oneChar in charArray)
            {
                c = Char.ToLower(oneChar);

                if (!Char.IsDigit(c))
                {
                    if (c < 'a' || c > 'f')
                    {
                        isHex = false;
                        break;
                    }
                }
            }
            return isHex;
        }

        #endregion
    }
}
