/*
 * Turns an update-catalog XML string into a list of Update objects, reading it forward-only with
 * XmlTextReader and with external resolution switched off. CheckFormat is a separate quick scan
 * that only confirms that a package element and an update element both appear. ParseXmlFile does
 * the real parse: it hands each update element's subtree to ReadPackage, which reads the product
 * attributes and passes each update item's subtree to ReadUpdateItem. ReadUpdateItem fills fields
 * element by element, may swap the Update for a FileUpdate or ExecutableUpdate, and delegates
 * files, prerequisites and push settings to their own readers. Each helper consumes a ReadSubtree
 * reader, so the parent reader resumes after that element; no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.IO;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.UpdateModel.Xml
{
    /// <summary>
    /// Utility class that helps deserialize the XML update files obtained from
    /// System.IO stream.
    /// </summary>
    sealed class StandardXmlParser : IXmlParser
    {

        /// <summary>
        /// Method to check if the string containing catalog xml is having the proper format.
        /// </summary>
        /// <param name="xmlFileContents">the contents read from a file saved as xml,
        /// representing an application status xml.</param>
        /// <returns><see langword="true"/> if the format is Application Status type xml;
        /// <see langword="false"/> if not.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckFormat(string xmlFileContents)
        {
            // The two flags are set independently, so the package and update elements may appear
            // in either order and at any depth.
            bool packageNodeFound = false;
            bool updateNodeFound = false;
            // Create an XmlTextReader using StringReader.
            using (StringReader stringReader = new StringReader(xmlFileContents))
            {
                using (XmlTextReader xmlReader = new XmlTextReader(stringReader))
                {
                    // With no resolver, DTDs or external entities referenced by the content are
                    // not fetched while reading.
                    xmlReader.XmlResolver = null;
                    while (xmlReader.Read())
                    {
                        // Pick the update element.
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            // The match is exact, case-sensitive equality on the element's
                            // qualified name, so a prefixed or differently cased element does not
                            // count.
                            if (UpdateManagerConstants.PackageNode == xmlReader.Name)
                            {
                                packageNodeFound = true;
                            }
                            else if (UpdateManagerConstants.UpdateNode == xmlReader.Name)
                            {
                                updateNodeFound = true;
                            }
                        }
                        // If everything is found, break out.
                        if (updateNodeFound && packageNodeFound)
                        {
                            // Stops reading as soon as both elements have been seen; content after
                            // that point is never parsed, so it cannot change the result.
                            break;
                        }
                    }
                    xmlReader.Close();
                    stringReader.Close();
                    // True only when both elements were found; a document with just one of them,
                    // or neither, gives false.
                    return updateNodeFound && packageNodeFound;
                }
            }
        }

        /// <summary>
        /// Reads the provided xml file contents and initializes all the POCO objects.
        /// </summary>
        /// <param name="xmlFileContents">the contents read from a file saved as xml,
        /// representing an application status xml.</param>
        /// <returns>The deserialized update entity.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Update> ParseXmlFile(string xmlFileContents)
        {
            // Collects updates from every update element in the document, in document order.
            List<Update> updates = new List<Update>();
            // Create an XmlTextReader using StringReader.
            using (StringReader stringReader = new StringReader(xmlFileContents))
            {
                using (XmlTextReader xmlReader = new XmlTextReader(stringReader))
                {
                    xmlReader.XmlResolver = null;
                    while (xmlReader.Read())
                    {
                        XmlNodeType nType = xmlReader.NodeType;

                        // Pick the update element.
                        if (nType == XmlNodeType.Element && UpdateManagerConstants.UpdateNode == xmlReader.Name)
                        {
                            // ReadSubtree limits ReadPackage to this element; once that subtree is
                            // read to its end, the outer reader sits on the element's end tag, so
                            // the next Read continues after it rather than revisiting its
                            // children.
                            updates.AddRange(ReadPackage(xmlReader.ReadSubtree()));
                        }
                    }
                    xmlReader.Close();
                    stringReader.Close();
                    return updates;
                }
            }
        }

        /// <summary>
        /// Deserialize the subtree in this method into an UpdatePackage instance.
        /// </summary>
        /// <param name="reader">A Xml reader object.</param>
        /// <returns>The desrialized version of the update package in the form of
        /// an UpdatePackage entity.</returns>
        private List<Update> ReadPackage(XmlReader reader)
        {
            List<Update> updates = new List<Update>();
            // Both values stay empty until the update element's attributes are read; GetAttribute
            // returns null for a missing attribute, so they can become null.
            string productType = string.Empty;
            string productCode = string.Empty;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        // The subtree's first node is the update element itself, so this case runs
                        // before any item and sets the product values shared by every item in the
                        // package.
                        case UpdateManagerConstants.UpdateNode:
                            productType = reader.GetAttribute(UpdateManagerConstants.TypeAttribute);
                            productCode = reader.GetAttribute(UpdateManagerConstants.ProductAttribute);
                            break;
                        case UpdateManagerConstants.UpdateItemNode:
                            // The id attribute must be read while the reader is still on the item
                            // element; ReadUpdateItem consumes the subtree and leaves the reader
                            // on the end tag.
                            string id = reader.GetAttribute(UpdateManagerConstants.UpdateIDAttribute);
                            Update update = ReadUpdateItem(reader.ReadSubtree());
                            update.UpdateId = id;
                            update.ProductId = productCode;
                            // Derived from the package-level code and type, so all items in one
                            // package get the same product type.
                            update.Product = GetProductType(productCode, productType);
                            //Assign product to child updates
                            if (update is ParentUpdate)
                            {
                                // Child updates of a parent update receive the same product type
                                // as their parent.
                                foreach (var childUpdate in ((ParentUpdate)update).ChildUpdates)
                                {
                                    childUpdate.Product = GetProductType(productCode, productType);
                                }
                            }
                            updates.Add(update);
                            break;
                    }
                }
            }
            return updates;
        }

        /// <summary>
        /// Initializes an instance of Update class from the reader
        /// containing the XML subtree for the update.
        /// </summary>
        /// <param name="reader">A Xml reader object.</param>
        /// <returns>The deserialized version of an update in the form of
        /// an Update instance.</returns>
        private Update ReadUpdateItem(XmlReader reader)
        {
            // Starts as a plain Update; later elements may replace this reference with a
            // FileUpdate or ExecutableUpdate built from it, and every element after that writes to
            // the new object.
            var update = new Update();
            while (reader.Read())
            {
                if (update == null)
                {
                    break;
                }
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case UpdateManagerConstants.CurrentProductVersionNode:
                            // ReadString returns the element's text content; an empty element
                            // yields an empty string.
                            update.CurrentProductVersion = reader.ReadString();
                            break;
                        case UpdateManagerConstants.TargetProductVersionNode:
                            update.TargetProductVersion = reader.ReadString();
                            break;
                        case UpdateManagerConstants.ProductSubVersionNode:
                            update.ProductSubVersion = reader.ReadString();
                            break;
                        case UpdateManagerConstants.NameNode:
                            update.Name = reader.ReadString();
                            break;
                        case UpdateManagerConstants.IsFreshInstallationSupportedNode:
                            // Exact, case-sensitive comparison with TrueValue; any other text,
                            // including another casing or an empty element, sets false.
                            if (reader.ReadString().Equals(UpdateManagerConstants.TrueValue))
                            {
                                update.IsFreshInstallationSupported = true;
                            }
                            else
                            {
                                update.IsFreshInstallationSupported = false;
                            }

                            break;
                        case UpdateManagerConstants.IsPrerequisiteNode:
                            if (reader.ReadString().Equals(UpdateManagerConstants.TrueValue))
                            {
                                update.IsPrerequisite = true;
                            }
                            else
                            {
                                update.IsPrerequisite = false;
                            }

                            break;
                        case UpdateManagerConstants.RestartRequiredNode:
                            if (reader.ReadString().Equals(UpdateManagerConstants.TrueValue))
                            {
                                update.RestartRequired = true;
                            }
                            else
                            {
                                update.RestartRequired = false;
                            }

                            break;
                        case UpdateManagerConstants.DescriptionNode:
                            update.Description = reader.ReadString();
                            break;
                        case UpdateManagerConstants.UpdateTypeNode:
                            // XmlConvert.ToInt32 throws FormatException on non-numeric text; the
                            // cast to UpdateType does not check that the number is a defined
                            // member.
                            update.Type = (UpdateType)XmlConvert.ToInt32(reader.ReadString());
                            if (update.Type == UpdateType.FileUpdateType || update.Type == UpdateType.INSITERulesType)
                            {
                                // Only the file and rules types are wrapped, and only at this
                                // point, so the order of elements in the XML decides which object
                                // receives later fields.
                                update = new FileUpdate(update);
                            }
                            break;
                        case UpdateManagerConstants.OSCompatibilityNode:
                            // The integer is cast to OSInformation and compared by numeric order
                            // in IsOSCompatible.
                            var targetOS = (OSInformation)XmlConvert.ToInt32(reader.ReadString());
                            update.IsOSCompatible = IsOSCompatible(targetOS);
                            break;
                        case UpdateManagerConstants.ExecutableUpdateNode:
                            // Wraps whatever object is current, including a FileUpdate created
                            // earlier; the element's text becomes the install arguments.
                            update = new ExecutableUpdate(update);
                            var exUpdate = update as ExecutableUpdate;
                            exUpdate.InstallArguments = reader.ReadString();
                            break;
                        case UpdateManagerConstants.FilesNode:
                            // The current update is passed so ReadFiles can set its PrimaryFile
                            // while it builds the file list.
                            update.Files = ReadFiles(reader.ReadSubtree(), update);
                            break;
                        case UpdateManagerConstants.RelativeFilePathNode:
                            update.RelativeFilePath = reader.ReadString();
                            break;
                        case UpdateManagerConstants.PrerequisitesNode:
                            // Passed by ref because ReadPrerequisites also stores the prerequisite
                            // versions on the update.
                            update.PrerequisitesId = ReadPrerequisites(reader.ReadSubtree(), ref update);
                            break;
                        case UpdateManagerConstants.PushInformationNode:
                            
                            bool pushOnly = false;
                            // Attributes are read while the reader is on the push element, before
                            // ReadSubtree moves it; Convert.ToBoolean accepts "true" or "false" in
                            // any casing and throws FormatException on other text.
                            string stringPushOnlyValue = reader.GetAttribute(UpdateManagerConstants.PushOnlyAttribute);
                            if (stringPushOnlyValue != null)
                            {
                                pushOnly = Convert.ToBoolean(stringPushOnlyValue);
                            }
                            else
                            {
                                pushOnly = false;
                            }

                            DateTime activeDate;
                            string stringActiveDate = reader.GetAttribute(UpdateManagerConstants.ActiveDate);
                            if (stringActiveDate != null)
                            {
                                // Parsed with the invariant culture; a missing attribute gives
                                // DateTime.MinValue, and unparseable text throws FormatException.
                                activeDate = DateTime.Parse(stringActiveDate, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                activeDate = DateTime.MinValue;
                            }
                            update.PushUpdate = true; 
                            // ReadPushInfo reads only child elements, so the two attribute values
                            // are applied to its result afterwards.
                            update.PushInformation = ReadPushInfo(reader.ReadSubtree());
                            update.PushInformation.PushOnly = pushOnly;
                            update.PushInformation.ActiveDate = activeDate;
                            break;                                              
                    }
                }
            }
            return update;
        }

        /// <summary>
        /// Checks if the OS is the list of OSes that are supported
        /// from the current OS.
        /// </summary>
        /// <param name="targetOS">List of supported OSes.</param>
        /// <returns>True if the current OS is in the OS list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsOSCompatible(OSInformation targetOS)
        {
            OperatingSystem OS = Environment.OSVersion;
            Version version = OS.Version;
            // Used as the result for non-NT platforms and for any version not matched below, such
            // as 5.0 or 5.x with another service pack.
            OSInformation currentOS = OSInformation.WindowsXpSP2;

            if (OS.Platform == PlatformID.Win32NT)
            {
                switch (version.Major)
                {
                    case 5:
                        if (version.Minor != 0)
                        {
                            // A substring check on the service-pack text, for example "Service
                            // Pack 2" contains "SP2"? No, so that text would keep the default;
                            // only strings containing "SP2" or "SP3" change it.
                            if (OS.ServicePack.Contains("SP2"))
                            {//Windows XP
                                currentOS = OSInformation.WindowsXpSP2;
                            }
                            else if (OS.ServicePack.Contains("SP3"))
                            {//Windows XP
                                currentOS = OSInformation.WindowsXpSP3;
                            }
                        }
                        break;

                    case 6:
                        if (version.Minor == 0)
                        {//Vista
                            currentOS = OSInformation.WindowsVista;
                        }
                        else if (version.Minor == 1)
                        {//Windows 7
                            currentOS = OSInformation.Windows7;
                        }
                        else if (version.Minor == 2)
                        {//Windows 8, build 9200
                            // Version 6.2 is split by build number: 6.2.9200 gives Windows8, while
                            // 6.2.9600 gives Windows8Dot1.
                            if (version.Build <= 9200)
                            {
                                currentOS = OSInformation.Windows8;
                            }
                            else if (version.Build > 9200)
                            {
                                currentOS = OSInformation.Windows8Dot1;
                            }
                        }
                        else if (version.Minor == 3)
                        {//Windows 8.1
                            currentOS = OSInformation.Windows8Dot1;
                        }
                        break;
                    // Only 10.0 is recognised for major version 10; other minors keep the default.
                    case 10:
                        if (version.Minor == 0)
                        {//Windows 10
                            currentOS = OSInformation.Windows10;
                        }
                        break;
                }
            }
            // Relies on the enum's numeric order: the update is compatible when the current OS
            // value is at least the target value, so a target numerically above the detected OS
            // gives false.
            if (currentOS < targetOS)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a file item and forms a list of FileInformation objects
        /// from the Xml subtree.
        /// </summary>
        /// <param name="reader">A Xml reader object.</param>
        /// <param name="update">The update object of which these files form a part of.</param>
        /// <returns>A List of FileInformation instances.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        List<FileInformation> ReadFiles(XmlReader reader, Update update)
        {
            // Files are added in document order, whatever their kind.
            var files = new List<FileInformation>();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case UpdateManagerConstants.FileItem:
                            var primaryFileInfo = ReadFile(reader.ReadSubtree());
                            // Every plain file item becomes the primary file; when there are
                            // several, the last one read wins.
                            update.PrimaryFile = primaryFileInfo;
                            files.Add(primaryFileInfo);
                            break;
                        case UpdateManagerConstants.ZipFileItem:
                            var fileInfo = ReadZipFiles(reader.ReadSubtree());
                            // A zip item becomes primary only when ReadZipFiles found a non-empty
                            // primary file name.
                            if (fileInfo.IsPrimary)
                            {
                                update.PrimaryFile = fileInfo;
                            }
                            files.Add(fileInfo);
                            break;
                        case UpdateManagerConstants.AdditionalFileItem:
                            var additionalFileInfo = ReadFile(reader.ReadSubtree());
                            // Additional files are listed but never become the primary file.
                            files.Add(additionalFileInfo);
                            break;
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Reads a Xml subtre of file item and forms a FileInformation instance.
        /// </summary>
        /// <param name="reader">A Xml reader object.</param>
        /// <returns>An instance of FileInformation class.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FileInformation ReadFile(XmlReader reader)
        {
            // Fields without a matching element keep their default values.
            var fileInfo = new FileInformation();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case UpdateManagerConstants.MD5HashNode:
                            fileInfo.MD5Hash = reader.ReadString();
                            break;
                        case UpdateManagerConstants.SHA1HashNode:
                            fileInfo.SHA1Hash = reader.ReadString();
                            break;
                        case UpdateManagerConstants.SHA2HashNode:
                            fileInfo.SHA2Hash = reader.ReadString();
                            break;
                        case UpdateManagerConstants.SizeNode:
                            // Convert.ToInt64 throws FormatException on empty or non-numeric text
                            // and OverflowException on values outside the long range.
                            fileInfo.Size = Convert.ToInt64(reader.ReadString());
                            break;
                        case UpdateManagerConstants.LocationNode:
                            fileInfo.Location = reader.ReadString();
                            break;
                    }
                }
            }
            return fileInfo;
        }

        /// <summary>
        /// Reads a Xml subtre of Zip file item and forms a ZipFileInformation instance.
        /// </summary>
        /// <param name="reader">A Xml reader object.</param>
        /// <returns>An instance of ZipFileInformation class.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ZipFileInformation ReadZipFiles(XmlReader reader)
        {
            var zipFileInformation = new ZipFileInformation();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case UpdateManagerConstants.ZipPrimaryFile:
                            // The name and password come from attributes on the primary-file
                            // element, not from its text.
                            string primaryFileName = reader.GetAttribute(UpdateManagerConstants.FileAttribute);
                            // A missing or empty file name leaves IsPrimary at its default, so
                            // ReadFiles will not treat the archive as primary.
                            if (!string.IsNullOrEmpty(primaryFileName))
                            {
                                zipFileInformation.IsPrimary = true;
                                zipFileInformation.ZipPrimaryFileName = primaryFileName;
                            }
                            string zipPassword = reader.GetAttribute(UpdateManagerConstants.Password);
                            // The password is stored only when the attribute is present and
                            // non-empty.
                            if (!string.IsNullOrEmpty(zipPassword))
                            {
                                zipFileInformation.ZipPassword = zipPassword;
                            }
                            break;
                        case UpdateManagerConstants.MD5HashNode:
                            zipFileInformation.MD5Hash = reader.ReadString();
                            break;

                        case UpdateManagerConstants.SHA1HashNode:
                            zipFileInformation.SHA1Hash = reader.ReadString();
                            break;

                        case UpdateManagerConstants.SHA2HashNode:
                            zipFileInformation.SHA2Hash = reader.ReadString();
                            break;

                        case UpdateManagerConstants.SizeNode:
                            // The same Int64 conversion rules as for plain files apply here.
                            zipFileInformation.Size = Convert.ToInt64(reader.ReadString());
                            break;

                        case UpdateManagerConstants.LocationNode:
                            zipFileInformation.Location = reader.ReadString();
                            break;
                    }
                }
            }
            return zipFileInformation;
        }

        /// <summary>
        /// Reads the prerequisite update ids and the versions from the update xml file.
        /// </summary>
        /// <param name="reader">An instance of XmlReader type containing the subtree
        /// for the node <C>Prerequisites</C>.</param>
        /// <param name="update">An instance of Update to which this prerequisites
        /// node belongs to.</param>
        /// <returns>List of prerequisite ids.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<string> ReadPrerequisites(XmlReader reader, ref Update update)
        {
            // The two lists are kept index-aligned: entry i of the version list belongs to id i.
            var prereqList = new List<string>();
            var prereqVersion = new List<string>();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case UpdateManagerConstants.UpdateIDNode:
                            // The name attribute must be read before ReadString, which moves the
                            // reader past the element; a missing attribute adds null, which keeps
                            // both lists aligned.
                            prereqVersion.Add(reader.GetAttribute(UpdateManagerConstants.NameAttribute));
                            prereqList.Add(reader.ReadString());
                            break;
                    }
                }
            }
            // Written through the ref parameter, so the caller's current update object receives
            // the version list.
            update.PrerequisitesVersion = prereqVersion;
            return prereqList;
        }

        /// <summary>
        /// Reads a Xml subtree of push info item and forms a PushInformation instance.
        /// </summary>
        /// <param name="reader">A Xml reader object.</param>
        /// <returns>An instance of PushInformation class.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PushInformation ReadPushInfo(XmlReader reader)
        {
            // Elements that are missing leave their defaults on the new instance.
            var pushInfo = new PushInformation();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case UpdateManagerConstants.PostponeLimit:
                            // Convert.ToInt32 throws FormatException on non-numeric text.
                            pushInfo.PostponeLimit = Convert.ToInt32(reader.ReadString());
                            break;
                        case UpdateManagerConstants.NotifyUser:
                            pushInfo.NotifyUser = Convert.ToBoolean(reader.ReadString());
                            break;
                        case UpdateManagerConstants.CompletelySilent:
                            pushInfo.CompletelySilent = Convert.ToBoolean(reader.ReadString());
                            break;
                        case UpdateManagerConstants.ForceAfterDate:
                            var dateString = reader.ReadString();
                            // ParseExact requires the text to match UpdateDateFormat exactly with
                            // the invariant culture, and throws FormatException otherwise.
                            pushInfo.ForceAfterDate = DateTime.ParseExact(dateString, UpdateManagerConstants.UpdateDateFormat, CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }
            return pushInfo;
        }

        /// <summary>
        /// Retrurn product class based on product code and package node.
        /// </summary>
        /// <param name="productCode">Torlalor internal product code.</param>
        /// <returns>ProductTypes</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProductTypes GetProductType(string productCode, string productType)
        {
            ProductTypes type;
            // Any code other than the two known product IDs, including an empty or null code, maps
            // to GenericProduct without looking at productType.
            if (UpdateManagerConstants.INSITEProductID != productCode &&
                UpdateManagerConstants.UpdateManagerProductID != productCode)
            {
                type = ProductTypes.GenericProduct;
            }
            else
            {
                // Enum.Parse is case-sensitive here and also accepts numeric text; it throws
                // ArgumentNullException when the type attribute was missing and ArgumentException
                // when the name is not a member.
                type = (ProductTypes)Enum.Parse(typeof(ProductTypes), productType);
            }
            return type;
        }
    }
}
