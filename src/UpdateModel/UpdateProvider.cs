namespace Torlalor.UpdateManager.UpdateModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    using Torlalor.UpdateManager.Errors;
    using Torlalor.UpdateManager.UpdateLib.UpdateModel;
    using Torlalor.UpdateManager.UpdateModel.Xml;
    using Torlalor.UpdateManager.Utilities;

    /// <summary>
    /// Base class for update provider implementations.
    /// </summary>
    public abstract class UpdateProvider
    {
        #region Private Fields

        //475957 - Product codes list
        private static Dictionary<string, Product> productsById = new Dictionary<string, Product>();

        /// <summary>
        /// Guards productsById. ProductList returns the dictionary itself, so callers that
        /// enumerate or change it do so outside this lock.
        /// </summary>
        private static object listObject = new object();

        #endregion

        /// <summary>
        /// The name of the definitions xml file.
        /// </summary>
        public static readonly string DefinitionsFileName = "UpdateDefinitions.xml";

        /// <summary>
        /// The full path to the definition file on the mpc provider.
        /// </summary>
        private static readonly string DefaultUpdateDefinitionsUrl =
            UpdateManagerConstants.UpdateManagerUrl + DefinitionsFileName;

        /// <summary>
        /// The name of the product in regards to the mpc provider.
        /// </summary>
        public static readonly string ProductName = "Update Manager";

        // request for which updates are provided
        protected UpdateRequest _request;

        // how often should the interval timer check for new updates
        private static TimeSpan _pushFrequency;

        /// <summary>
        /// This method is used to retrieve the definitions from
        /// the update source provider.
        /// </summary>
        internal abstract List<UpdateXmlDefinition> GetDefinitions();

        /// <summary>
        /// This method gets the details of a specific product.
        /// </summary>
        /// <param name="url">contains the xml file location</param>
        /// <param name="productName">the requested product</param>
        /// <returns>the product xml definition</returns>
        internal abstract List<ProductXmlDefinition> GetDefinitions(string url, string productName);

        /// <summary>
        /// Get the contents of the product's xml file.
        /// </summary>
        /// <param name="xmlDefinition">the product's xml definition</param>
        /// <returns>a string containing the xml</returns>
        internal abstract string GetXmlFileContents(ProductXmlDefinition xmlDefinition);

        /// <summary>
        /// This needs to be called to let the update binary strategy populate 
        /// specific update details that aren't in the update.xml files.
        /// </summary>
        /// <param name="update">the update to process</param>
        /// <param name="xmlDefinition">the update's xml definition file</param>
        internal abstract void ProcessUpdate(Update update, UpdateXmlDefinition xmlDefinition);

        internal abstract bool GetDefinitonCodeInfo(string url, string productName, string defCode, out string expiryDate, out string status);
       
        internal abstract List<DefCodeInfo> GetDefinitionCodesInfo(string url, string productName, List<DefCodeInfo> defCodeInfo);
       
        /// <summary>
        /// Gets the update manager message.
        /// </summary>
        /// <value>The message.</value>
        public static string Message
        {
            get
            {
                return UpdateDefinitionsXmlParser.Message;
            }
        }

        /// <summary>
        /// Gets or sets the push frequency.
        /// </summary>
        /// <value>The push frequency.</value>
        public static TimeSpan PushFrequency
        {
            get
            {
                return _pushFrequency;
            }
            
            // Apart from derived providers, only push requests in GetAvailableUpdates write this
            // value.
            protected set
            {
                _pushFrequency = value;
            }
        }

        // 475957 - Built for changing the list instead for direct usage.

        /// <summary>
        /// Gets or sets the product list.
        /// </summary>
        /// <value>
        /// The product list.
        /// </value>
        public static Dictionary<string, Product> ProductList
        {
            get
            {
                lock (listObject)
                {
                    return productsById;
                }
            }

            set
            {
                lock (listObject)
                {
                    productsById = value;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateProvider"/> class.
        /// </summary>
        /// <param name="request">the update request for which the provider will be providing updates</param>
        protected UpdateProvider(UpdateRequest request)
        {
            _request = request;
        }

        /// <summary>
        /// Gets the available updates for the request.
        /// </summary>
        /// <param name="request">the request used for handling updates</param>
        /// <param name="failedProducts">This is an out param listing the products that failed to populate</param>
        /// <returns>a list of updates available for the request</returns>
        public static List<Update> GetAvailableUpdates(UpdateRequest request, out List<string> failedProducts)
        {
            // Errors are contained at three levels. A per-product catch surrounds parsing, a
            // per-definition catch surrounds each definition entry, and this outer catch wraps
            // anything that is not an ErrorException in RetrieveAvailableUpdatesError.
            try
            {
                UpdateProvider provider = CreateProvider(request);
                List<Update> updates = new List<Update>();
                failedProducts = new List<string>();

                List<UpdateXmlDefinition> updateDefinitionList = provider.GetDefinitions();
                foreach (UpdateXmlDefinition update in updateDefinitionList)
                {
                    try
                    {
                        string xmlLocation = update.Location;
                        List<ProductXmlDefinition> productDefinitionList = provider.GetDefinitions(xmlLocation, update.ProductName);
                        foreach (ProductXmlDefinition xmlDefinition in productDefinitionList)
                        {
                            List<Product> productList = CreateProduct(xmlDefinition);
                            foreach (Product currentProduct in productList)
                            {
                                // For an INSITE product that is not installed, matching rules
                                // files in the FIRST folder are deleted before its updates are
                                // read. Only names that contain the generic rules name and differ
                                // from INSITE_RulesFile_9 are removed, and read-only is cleared
                                // first so File.Delete does not refuse them.
                                if ((false == currentProduct.IsInstalled()) &&
                                    (ProductTypes.INSITE == currentProduct.ProductType &&
                                    Directory.Exists(UpdateManagerConstants.FIRSTFolder)))
                                {
                                    string[] firstFiles = Directory.GetFiles(UpdateManagerConstants.FIRSTFolder);
                                    
                                    // 242042 - Delete the existing dec files from first check folder.
                                    foreach (string file in firstFiles)
                                    {
                                        string fileNameWithoutExtn = Path.GetFileNameWithoutExtension(file);
                                        if ((fileNameWithoutExtn.Contains(UpdateManagerConstants.INSITE_RulesFileGenericName)) &&
                                                 (fileNameWithoutExtn != UpdateManagerConstants.INSITE_RulesFile_9))
                                        {
                                            FileInfo fileInfo = new FileInfo(file);
                                            fileInfo.IsReadOnly = false;
                                            File.Delete(file);
                                            Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Deleted file: ") + file);
                                        }
                                    }
                                }

                                // Recreated for each product, so one product's updates do not
                                // reach another product's BuildUpdateList.
                                List<Update> finalUpdates = new List<Update>();

                                // Requires equality with the definition's Products, not just the
                                // shared flag that CreateProduct tests. A definition naming
                                // several product types therefore yields no updates here.
                                if (xmlDefinition.Products == currentProduct.ProductType)
                                {
                                    ICollection<string> languages = currentProduct.GetApplicableLanguages();
                                    // The update's language is lower-cased before the lookup. "en"
                                    // is accepted for every product, but only when written in
                                    // lower case.
                                    if (languages.Contains(update.Language.ToLower()) || update.Language == "en")
                                    {
                                        try
                                        {
                                            string xml = provider.GetXmlFileContents(xmlDefinition);
                                            List<Update> updateList = XmlParserManager.ParseUpdates(xml);
                                            // The product is registered only after the XML parses,
                                            // and the first product seen for an id is kept.
                                            // UpdateApplies and the executable step below look
                                            // products up here.
                                            AddproductList(xmlDefinition.ProductID, currentProduct);
                                            // Filtering runs before file locations are marked, so
                                            // only the updates that are kept reach ProcessUpdate.
                                            List<Update> filteredUpdateList = FilterUpdates(updateList, request.PushUpdates, currentProduct.ProductType, currentProduct.IsInstalled());
                                            MarkFileLocations(request.UpdateLocation, provider, filteredUpdateList, update);
                                            finalUpdates.AddRange(filteredUpdateList);
                                        }
                                        catch (ErrorException e)
                                        {
                                            // These three codes skip just this product. It is
                                            // added to failedProducts only when both the
                                            // definition entry and the product definition have
                                            // ShowError set; otherwise it is only logged. Other
                                            // codes abort the whole retrieval.
                                            if ((ModelErrors.GenericProductXmlNotFound == (ModelErrors)e.ErrorNumber) ||
                                                (ModelErrors.UpdateBinaryCommandException == (ModelErrors)e.ErrorNumber) ||
                                                (ModelErrors.ModelProductsFilterException == (ModelErrors)e.ErrorNumber))
                                            {
                                                if ((update.ShowError) && (xmlDefinition.ShowError))
                                                {
                                                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("exception thrown while getting updates for: ") + LogMessages.GetLogMessage("exception thrown while processing updates. Continuing processing..."));
                                                    Logger.DefaultInstance.TryLog(null, e.ToString());

                                                    if (!failedProducts.Contains(currentProduct.DisplayName))
                                                    {
                                                        failedProducts.Add(currentProduct.DisplayName);
                                                    }
                                                }
                                                else
                                                {
                                                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("exception thrown while getting updates for: ") + LogMessages.GetLogMessage(". Reference Update location : ") + update.Location + LogMessages.GetLogMessage(". Continuing processing..."));
                                                    Logger.DefaultInstance.TryLog(null, e);
                                                }
                                            }
                                            else
                                            {
                                                throw;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // With both ShowError flags set, this exception
                                            // escapes, and the outer catch wraps it in
                                            // RetrieveAvailableUpdatesError. Otherwise the product
                                            // is skipped after logging.
                                            if ((update.ShowError) && (xmlDefinition.ShowError))
                                            {
                                                throw;
                                            }
                                            else
                                            {
                                                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(". Reference Update location : ") + update.Location + LogMessages.GetLogMessage(". Continuing processing..."));
                                                Logger.DefaultInstance.TryLog(null, e);
                                            }
                                        }

                                        try
                                        {
                                            // finalUpdates is never null here; an empty list skips
                                            // BuildUpdateList.
                                            if ((finalUpdates != null) && (0 < finalUpdates.Count))
                                            {
                                                updates.AddRange(currentProduct.BuildUpdateList(finalUpdates, request.UpdateLocation));
                                            }
                                        }
                                        catch (ErrorException)
                                        {
                                            throw;
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Error while parsing updates for: ") + currentProduct.DisplayName);
                                            Logger.DefaultInstance.TryLog(null, e.ToString());
                                            // No inner catch absorbs ErrorParsingUpdatesFromXml,
                                            // so a failure while building the list ends the whole
                                            // retrieval.
                                            throw new ErrorException(ModelErrors.ErrorParsingUpdatesFromXml, e);
                                        }
                                    }
                                }
                            }

                            if (request.PushUpdates)
                            {
                                // Refreshed after every product definition, so the value from the
                                // last definition processed is the one kept.
                                _pushFrequency = UpdateDefinitionsXmlParser.PushFrequency;
                            }
                        }
                    }
                    catch (ErrorException e)
                    {
                        // Only these two codes let the loop continue with the next definition
                        // entry. The product name is reported when the thrower stored it in e.Data
                        // under ProductNameKey.
                        if ((ModelErrors.GenericProductXmlNotFound == (ModelErrors)e.ErrorNumber) ||
                            (ModelErrors.UpdateBinaryCommandException == (ModelErrors)e.ErrorNumber))
                        {
                            Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("exception thrown while processing updates. Continuing processing..."));
                            Logger.DefaultInstance.TryLog(null, e.ToString());
                            if ((null != e.Data) && (0 < e.Data.Count) && (e.Data.Contains(UpdateManagerConstants.ProductNameKey)))
                            {
                                failedProducts.Add(e.Data[UpdateManagerConstants.ProductNameKey].ToString());
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // Prerequisites are linked across all products before executable names are
                // recorded. Updates marked IsPrerequisite leave the top-level list at this step.
                updates = ProcessPrerequisiteUpdates(new List<Update>(updates));

                if (updates.Count > 0)
                {
                    // add into product executable list
                    // if product type is insite, set executable name in productexecutable list for that product id
                    ProductExecutableList productExecutableList = new ProductExecutableList();

                    foreach (Update update in updates)
                    {
                        ProductTypes productType = update.Product;
                        string executableName = null;
                        bool checkExecutableName = true;
                        if (ProductTypes.INSITE == productType)
                        {
                            if (checkExecutableName)
                            {
                                using (INSITEProduct insiteProduct = new INSITEProduct())
                                {
                                    // INSITE updates take their executable name from the static
                                    // INSITEDllName.
                                    executableName = INSITEProduct.INSITEDllName;
                                    checkExecutableName = false;
                                }
                            }
                        }

                        if (ProductTypes.GenericProduct == productType)
                        {
                            // Relies on AddproductList having registered this ProductId during the
                            // loop above. The registered product must be a GenericProduct, or the
                            // cast throws.
                            Product productInstance = GetProduct(update.ProductId);

                            GenericProduct genericProd = new GenericProduct();

                            genericProd = (GenericProduct)productInstance;

                            executableName = genericProd.getExecutableName();
                        }

                        // Updates without an executable name, such as the update manager's own,
                        // are not recorded.
                        if (executableName != null)
                        {
                            ProductExecutableName productExecutableName = new ProductExecutableName();
                            productExecutableName.ProductId = update.ProductId;
                            productExecutableName.ExecutableName = executableName;
                            productExecutableList.SetProductExecutableName(productExecutableName);
                        }
                    }
                }

                return updates;
            }
            catch (ErrorException)
            {
                // ErrorExceptions leave with their code unchanged.
                throw;
            }
            catch (Exception e)
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Production level error while retrieving available updates"));
                Logger.DefaultInstance.TryLog(null, e);
                throw new ErrorException(ModelErrors.RetrieveAvailableUpdatesError, e);
            }
        }

        /// <summary>
        /// Gets the definition codes info.
        /// </summary>
        /// <param name="defCode">The definition code.</param>
        /// <param name="productNameOutParam">The product name out parameter.</param>
        /// <param name="expiryDate">The expiry date.</param>
        /// <param name="status">The status.</param>
        /// <returns></returns>
        public static bool GetDefinitionCode(string defCode, out string productNameOutParam, out string expiryDate, out string status)
        {
            bool success = false;
            // The out values are preset so they hold a value on every path, including when an
            // error is absorbed.
            productNameOutParam = string.Empty; 
            expiryDate = string.Empty;
            status = string.Empty;
            // Always queried through the Internet provider with ProductTypes.All, whatever
            // location update requests use.
            try
            {
                // same as get updates
                UpdateProvider provider = CreateProvider(new UpdateRequest(ProductTypes.All, UpdateLocation.Internet, false, false));
                // get the xml definition from the provider; this will be the
                // file that contains the links the repositories for the differnt
                // possible products: INSITE, Torlalor, UM things like that
                List<UpdateXmlDefinition> updateDefinitionList = provider.GetDefinitions();
                // go through the different UpdateXmlDefinitions; we need this the 
                // Product Name, which is used to get the right representation of
                // the product
                foreach (UpdateXmlDefinition update in updateDefinitionList)
                {
                    string xmlLocation = update.Location;

                    // The first product that knows defCode wins. When none does, expiryDate and
                    // status hold whatever the last call wrote.
                    if (provider.GetDefinitonCodeInfo(xmlLocation, update.ProductName, defCode, out expiryDate, out status))
                    {
                        productNameOutParam = update.ProductName;
                        success = true;
                        break;
                    }
                }
            }
            catch (ErrorException e)
            {
                // Every ErrorException is absorbed here, and the method returns false; only the
                // two listed codes are logged. Other exception types propagate.
                if ((ModelErrors.GenericProductXmlNotFound == (ModelErrors)e.ErrorNumber) ||
                    (ModelErrors.UpdateBinaryCommandException == (ModelErrors)e.ErrorNumber))
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("exception thrown while processing updates. Continuing processing..."));
                    Logger.DefaultInstance.TryLog(null, e.ToString());
                }
            }
            return success;
        }

        /// <summary>
        /// Gets the definition codes list.
        /// </summary>
        /// <param name="defCodeInfoList">The definition code information list.</param>
        /// <returns></returns>
        public static List<DefCodeInfo> GetDefinitionCodesList(List<DefCodeInfo> defCodeInfoList)
        {
            // Each product's result is fed into the next product's call, so the list accumulates
            // across products. A null input skips the queries and returns null.
            try
            {

                UpdateProvider provider = CreateProvider(new UpdateRequest(ProductTypes.All, UpdateLocation.Internet, false, false));
                // get the xml definition from the provider; this will be the
                // file that contains the links the repositories for the differnt
                // possible products: INSITE, Torlalor, UM things like that
                List<UpdateXmlDefinition> updateDefinitionList = provider.GetDefinitions();

                List<DefCodeInfo> defCodeInfoListResult = new List<DefCodeInfo>();
                
                // go through the different UpdateXmlDefinitions; we need this the 
                // Product Name, which is used to get the right representation of
                // the product
                if (null != defCodeInfoList)
                {
                    foreach (UpdateXmlDefinition update in updateDefinitionList)
                    {
                        string xmlLocation = update.Location;
                        defCodeInfoListResult = provider.GetDefinitionCodesInfo(xmlLocation, update.ProductName, defCodeInfoList);
                        defCodeInfoList = defCodeInfoListResult;
                    }
                }
            }
            catch (ErrorException e)
            {
                // After an ErrorException, the list from the last completed product is returned.
                if ((ModelErrors.GenericProductXmlNotFound == (ModelErrors)e.ErrorNumber) ||
                    (ModelErrors.UpdateBinaryCommandException == (ModelErrors)e.ErrorNumber))
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("exception thrown while processing updates. Continuing processing..."));
                    Logger.DefaultInstance.TryLog(null, e.ToString());
                }
            }
            return defCodeInfoList;
        }

        /// <summary>
        /// Determine if the update applies given the current state of the system..
        /// </summary>
        public static bool UpdateApplies(Update update)
        {
            // The product must have been registered by an earlier GetAvailableUpdates; otherwise
            // this throws ArgumentException.
            Product product = GetProduct(update.ProductId);
            if (null == product)
            {
                throw new ArgumentException("Invalid or unsupported update ProductId value");
            }

            return product.UpdateApplies(update);
        }

        /// <summary>
        /// Gets the update definitions URL.
        /// </summary>
        /// <returns>the URL pointing to the update definitions</returns>
        public static string GetUpdateDefinitionsUrl()
        {
            string updateDefinitionsUrl = DefaultUpdateDefinitionsUrl;
            // determine where the update definitions file is pointing to
            string path = Path.Combine(UpdateManagerConstants.SettingsFolder, "key");
            // A "key" file in the settings folder overrides the default location. Its entire
            // content, including any trailing newline, goes through Cryption.Crypt with SeedValue.
            if (true == File.Exists(path))
            {
                using (StreamReader reader = File.OpenText(path))
                {
                    string url = reader.ReadToEnd();
                    updateDefinitionsUrl = Cryption.Crypt(url, UpdateManagerConstants.SeedValue);

                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Found update definitions file in ") + path + LogMessages.GetLogMessage(", pointing to ") + updateDefinitionsUrl);
                }
            }
            return updateDefinitionsUrl;
        }

        #region Helper methods

        /// <summary>
        /// Create the update provider.
        /// </summary>
        /// <param name="request">the request for which the provider attempts to provide updates</param>
        private static UpdateProvider CreateProvider(UpdateRequest request)
        {
            UpdateProvider instance = null;

            // create the update provider
            switch (request.UpdateLocation)
            {
                case UpdateLocation.Internet:
                {
                    instance = new InternetUpdateProvider(request);
                    break;
                }

                case UpdateLocation.CD:
                {
                    instance = new CdUpdateProvider(request);
                    break;
                }

                case UpdateLocation.Other:
                {
                    // A path starting with "\\" is treated as a network share without touching the
                    // disk. Otherwise the drive type of the path's root decides. UpdatesPath must
                    // be non-null for Other.
                    if (request.UpdatesPath.StartsWith(@"\\", StringComparison.CurrentCulture))
                    {
                        instance = new NetworkUpdateProvider(request);
                    }
                    else
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(request.UpdatesPath);
                        DriveInfo driveInfo = new DriveInfo(dirInfo.Root.FullName);
                        if (DriveType.Network == driveInfo.DriveType)
                        {
                            instance = new NetworkUpdateProvider(request);
                        }
                        else
                        {
                            instance = new LocalMachineUpdateProvider(request);
                        }
                    }

                    break;
                }

                default:
                {
                    throw new ArgumentException("Invalid or unsupported provider type value.");
                }
            }

            return instance;
        }

        /// <summary>
        /// Creates the product based on provided xml definition.
        /// </summary>
        /// <param name="xmlDefinition">the xml definition the product will be based on</param>
        private static List<Product> CreateProduct(ProductXmlDefinition xmlDefinition)
        {
            // Each definition yields one product. The UpdateManager flag is tested before INSITE,
            // so a definition naming both yields only an UpdateManagerProduct. Everything else
            // becomes a GenericProduct.
            List<Product> products = new List<Product>();

            // determine which type of product to return
            if ((ProductTypes.UpdateManager & xmlDefinition.Products) != 0)
            {
                products.Add(new UpdateManagerProduct(xmlDefinition.ShowHistory));
            }
            else if ((ProductTypes.INSITE & xmlDefinition.Products) != 0)
            {
                products.Add(new INSITEProduct(xmlDefinition.ShowHistory));
            }
            else
            {
                products.Add(new GenericProduct(xmlDefinition));
            }

            return products;
        }

        /// <summary>
        /// Add or update the Product list.
        /// </summary>
        /// <param name="productId">the requested product id</param>
        /// <param name="currentProduct">the requested product</param>
        private static void AddproductList(string productId, Product currentProduct)
        {
            lock (listObject)
            {
                // Null or empty ids are not stored, and an existing id keeps its first product.
                if ((false == string.IsNullOrEmpty(productId)) &&
                    (false == productsById.ContainsKey(productId)))
                {
                    productsById.Add(productId, currentProduct);
                }
            }
        }

        /// <summary>
        /// Gets the product based on provided productId.
        /// </summary>
        /// <param name="productId">the requested product id</param>
        /// <returns>the Product</returns>
        private static Product GetProduct(string productId)
        {
            Product tempProduct = null;

            lock (listObject)
            {
                if ((false == string.IsNullOrEmpty(productId)) &&
                    (productsById.ContainsKey(productId)))
                {
                    tempProduct = productsById[productId];
                }
            }

            return tempProduct;
        }

        /// <summary>
        /// Filters the updates.
        /// </summary>
        /// <param name="updates">The updates.</param>
        /// <param name="pushUpdates">if set to <c>true</c> [push updates].</param>
        /// <param name="productType">Type of the product.</param>
        /// <returns>filtered list of updates</returns>
        private static List<Update> FilterUpdates(List<Update> updates, bool pushUpdates, ProductTypes productType, bool isInstalled)
        {
            // Works in two passes. The first keeps updates of productType whose
            // IsFreshInstallationSupported is the opposite of isInstalled: an installed product
            // gets only non-fresh updates, and an absent product gets only fresh ones.
            List<Update> filteredUpdates = new List<Update>();
            List<Update> productUpdates = new List<Update>();
            foreach (Update currentUpdate in updates)
            {
                //Skip the loop if Installed product and update version are in not same OS version(x86/x64)
                if ((currentUpdate.Product == productType) && (currentUpdate.IsFreshInstallationSupported != isInstalled))
                {
                    // Now check for new x64 insite MSPs
                    if (currentUpdate.IsFreshInstallationSupported)
                    {
                        using (Product productInstance = new INSITEProduct())
                        {
                            // && binds tighter than ||. The first two ids pass on their own, while
                            // the last two also need INSITEProduct.IsInstalled().
                            if (currentUpdate.ProductId == "{1DD7C353-3BF3-44DC-B207-1BBE7EB74E58}"
                                || currentUpdate.ProductId == "{DA94DD63-6858-4445-89ED-C52F4AF8C041}"
                                || (currentUpdate.ProductId == "{f66ce192-2e0b-436f-6d90-0cdbb0f0d363}"
                                || currentUpdate.ProductId == "{a7960dad-aea2-4dbe-855d-b23250d265ba}")
                                && productInstance.IsInstalled())
                            {
                                productUpdates.Add(currentUpdate);
                            }
                        }
                    }
                    else
                    {
                        productUpdates.Add(currentUpdate);
                    }
                }
            }

            foreach (Update currentUpdate in productUpdates)
            {
                // Push requests keep only push updates whose active date is today or earlier, so
                // PushInformation must be non-null whenever PushUpdate is set. Example: an update
                // active from yesterday is kept, and one active from tomorrow is dropped.
                if (true == pushUpdates)
                {
                    // filter out push updates whose active dates don't 
                    // equal the current date
                    if ((true == currentUpdate.PushUpdate) &&
                        (true == (currentUpdate.PushInformation.ActiveDate.Date <= DateTime.Now.Date)))
                    {
                        filteredUpdates.Add(currentUpdate);
                    }
                }
                else
                {
                    // only show non push updates, unless push only is set
                    // to true
                    if ((false == currentUpdate.PushUpdate) ||
                        (false == currentUpdate.PushInformation.PushOnly))
                    {
                        // Non-push requests keep ordinary updates and push updates that are not
                        // PushOnly.
                        filteredUpdates.Add(currentUpdate);
                    }
                }
            }
            return filteredUpdates;
        }

        /// <summary>
        /// Processes the prerequisite updates.
        /// </summary>
        /// <param name="updatesToProcess">The updates to process.</param>
        /// <returns>List of prerequisite filtered updates</returns>
        public static List<Update> ProcessPrerequisiteUpdates(List<Update> updatesToProcess)
        {
            // The input list is used in place. Its updates gain Prerequisites and UpdateVersion
            // values, and links are appended rather than replaced. A null input returns null.
            List<Update> updateList = new List<Update>();
            if (null != updatesToProcess)
            {
                updateList = updatesToProcess;
                foreach (Update updateItem in updateList)
                {
                    List<string> updatePrerequisitesId = updateItem.PrerequisitesId;
                    List<string> updatePrerequisitesVersion = updateItem.PrerequisitesVersion;

                    for (int index = 0; index < updatePrerequisitesId.Count; index++)
                    {
                        string preReqUpdateId = updatePrerequisitesId[index];
                        // PrerequisitesVersion is read at the same index, so it must be at least
                        // as long as PrerequisitesId.
                        string preReqUpdateVersion = updatePrerequisitesVersion[index];

                        foreach (Update preReqUpdateItem in updateList)
                        {
                            if (updateItem == preReqUpdateItem)
                            {
                                continue;
                            }

                            // Every update with a matching UpdateId is linked. The version is
                            // stored on the prerequisite object itself, and a null version becomes
                            // "1.0".
                            if (preReqUpdateItem.UpdateId == preReqUpdateId)
                            {
                                if (null == updateItem.Prerequisites)
                                {
                                    updateItem.Prerequisites = new List<Update>();
                                }

                                if (null != preReqUpdateVersion)
                                {
                                    preReqUpdateItem.UpdateVersion = preReqUpdateVersion;
                                }
                                else
                                {
                                    preReqUpdateItem.UpdateVersion = "1.0"; // This has to be updated when PreReq dependent update file is updated.
                                }

                                updateItem.Prerequisites.Add(preReqUpdateItem);
                            }
                        }
                    }
                }

                // Now that we've setup the  pre-requisite updates, remove them from the higher level updates.
                List<Update> filteredUpdateList = new List<Update>(updateList);
                // Prerequisites leave the top level but stay reachable through their dependents.
                // Remove uses Update.Equals and drops the first equal entry.
                foreach (Update updateItem in updateList)
                {
                    if (true == updateItem.IsPrerequisite)
                    {
                        filteredUpdateList.Remove(updateItem);
                        if (0 == filteredUpdateList.Count)
                        {
                            break;
                        }
                    }
                }

                return filteredUpdateList;
            }

            return null;
        }

        /// <summary>
        /// Marks the file locations and not the actual Update locations.
        /// </summary>
        /// <param name="currenlyRunningFrom">From where currently (empty check would run from this drive)</param>
        /// <param name="provider">current provider</param>
        /// <param name="update">The update.</param>
        /// <param name="xmlDefinition">The XML definition.</param>
        private static void MarkFileLocations(UpdateLocation currenlyRunningFrom, UpdateProvider provider, List<Update> update, UpdateXmlDefinition xmlDefinition)
        {
            // Prerequisites are marked only one level deep here, while ParentUpdate children
            // recurse through this method. Prerequisites must be non-null.
            foreach (Update currentUpdate in update)
            {
                MarkFileLocation(provider, currentUpdate, xmlDefinition);

                // After UM 5.0 fully implemented, this property will not be needed as 
                // every update object will have its own UpdateLocation value.
                currentUpdate.UpdateLocation = currenlyRunningFrom;
                if (currentUpdate.Prerequisites.Count != 0)
                {
                    foreach (Update currentPrereqUpdate in currentUpdate.Prerequisites)
                    {
                        MarkFileLocation(provider, currentPrereqUpdate, xmlDefinition);

                        // After UM 5.0 fully implemented, this property will not be needed as 
                        // every update object will have its own UpdateLocation value.
                        currentPrereqUpdate.UpdateLocation = currenlyRunningFrom;
                    }
                }

                ParentUpdate parentUpdate = currentUpdate as ParentUpdate;

                if (null != parentUpdate)
                {
                    MarkFileLocations(currenlyRunningFrom, provider, parentUpdate.ChildUpdates, xmlDefinition);
                }
            }
        }

        /// <summary>
        /// Marks the file location.
        /// </summary>
        /// <param name="provider">UpdateProvider</param>
        /// <param name="update">The update.</param>
        /// <param name="xmlDefinition">XMLDefinition</param>
        private static void MarkFileLocation(UpdateProvider provider, Update update, UpdateXmlDefinition xmlDefinition)
        {
            // FileName is derived from Location: the text after the last '/' or '\', with each
            // pair of spaces, every double quote and one trailing space removed. Example: "dir/My
            // File.msi " gives "MyFile.msi", and "a   b" gives "a b". A Location without a
            // separator is kept whole.
            foreach (FileInformation fileInfo in update.Files)
            {
                // fix bad paths
                string tempPath = fileInfo.Location.Remove(0, fileInfo.Location.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                tempPath = Regex.Replace(tempPath, @"[ ]{2}|("")|([ ]$)", string.Empty);
                fileInfo.FileName = tempPath;
            }

            provider.ProcessUpdate(update, xmlDefinition);
        }

        /// <summary>
        /// Collects the OS compatible updates.
        /// </summary>
        /// <param name="listUpdates">The list updates.</param>
        /// <returns>the OS compatible updates</returns>
        public static List<Update> collectOSCompatibleUpdates(List<Update> listUpdates)
        {
            // An update is kept only if it and each of its direct prerequisites are OS-compatible;
            // deeper prerequisites are not checked. A null list gives an empty result.
            List<Update> listOSUpdates = new List<Update>();
            if (listUpdates != null)
            {
                foreach (Update currentUpdate in listUpdates)
                {
                    if (currentUpdate.IsOSCompatible)
                    {
                        bool isAdded = true;

                        if (currentUpdate.Prerequisites != null)
                        {
                            foreach (Update prequpdate in currentUpdate.Prerequisites)
                            {
                                if (!prequpdate.IsOSCompatible)
                                {
                                    Logger.DefaultInstance.TryLog(null, prequpdate.Name + LogMessages.GetLogMessage(" update is not compatible with current operating system"));
                                    Logger.DefaultInstance.TryLog(null, currentUpdate.Name + LogMessages.GetLogMessage(" update is not compatible with current operating system"));
                                    isAdded = false;
                                    break;
                                }
                                else
                                {
                                    Logger.DefaultInstance.TryLog(null, prequpdate.Name + LogMessages.GetLogMessage(" update is compatible with current operating system"));
                                    continue;
                                }
                            }
                        }

                        if (isAdded)
                        {
                            Logger.DefaultInstance.TryLog(null, currentUpdate.Name + LogMessages.GetLogMessage(" update is compatible with current operating system"));
                            listOSUpdates.Add(currentUpdate);
                        }
                    }
                    else
                    {
                        Logger.DefaultInstance.TryLog(null, currentUpdate.Name + LogMessages.GetLogMessage(" update is not compatible with current operating system"));
                    }
                }
            }

            return listOSUpdates;
        }

        /// <summary>
        /// Add prerequisites to parent update object.
        /// </summary>
        /// <param name="selectedUpdates">selected updates.</param>
        /// <returns>list of all updates with pre-requisites included</returns>
        public static List<Update> AddPrerequisites(List<Update> selectedUpdates)
        {
            // Prerequisites come before their dependents, and each update appears once as judged
            // by Update.Equals. If any collected update needs a restart, only the first such
            // update is returned. Example: A with prerequisite P, followed by B, gives P, A, B; if
            // P requires a restart, the result is just P.
            List<Update> allUpdates = new List<Update>();
            if (selectedUpdates != null)
            {
                foreach (Update currentUpdate in selectedUpdates)
                {
                    AddPrerequisitesRecursively(currentUpdate, ref allUpdates);
                }

                foreach (Update allUpdatesUpdate in allUpdates)
                {
                    if (allUpdatesUpdate.RestartRequired)
                    {
                        allUpdates.Clear();
                        allUpdates.Add(allUpdatesUpdate);
                        break;
                    }
                }
            }

            return allUpdates;
        }

        /// <summary>
        /// Add pre-requisites list to last parent update object.
        /// </summary>
        /// <param name="prerequisiteUpdate">prerequisite update.</param>
        /// <param name="allUpdates">all updates.</param>
        public static void AddPrerequisitesRecursively(Update prerequisiteUpdate, ref List<Update> allUpdates)
        {
            // Leaf prerequisites are added directly; others are added after their own
            // prerequisites through recursion. Prerequisite links must not form a cycle, since
            // nothing tracks visited updates, and Prerequisites must be non-null on every update
            // reached.
            if (prerequisiteUpdate != null)
            {
                foreach (Update childPrerequisiteUpdate in prerequisiteUpdate.Prerequisites)
                {
                    if (childPrerequisiteUpdate.Prerequisites.Count > 0)
                    {
                        AddPrerequisitesRecursively(childPrerequisiteUpdate, ref allUpdates);
                    }
                    else if (!allUpdates.Contains(childPrerequisiteUpdate))
                    {
                        allUpdates.Add(childPrerequisiteUpdate);
                    }
                }

                if (!allUpdates.Contains(prerequisiteUpdate))
                {
                    allUpdates.Add(prerequisiteUpdate);
                }
            }
        }
        #endregion
    }
}
