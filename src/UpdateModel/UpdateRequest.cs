using Torlalor.UpdateManager.UpdateModel.Xml;
namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// Defines the request parameters passed to the search updates engine.
    /// </summary>
    public struct UpdateRequest
    {
        /// <summary>
        /// Selects the Products to search for.
        /// </summary>
        public ProductTypes ProductTypes;

        /// <summary>
        /// Sets the location of the update.
        /// </summary>
        public UpdateLocation UpdateLocation;

        /// <summary>
        /// Only set if UpdateLocation.Other
        /// </summary>
        public string UpdatesPath;

        /// <summary>
        /// Set to true if the updates are to be pushed.
        /// </summary>
        public bool PushUpdates;

        /// <summary>
        /// Set to true to use already retreived data.
        /// </summary>
        public bool UseCachedData;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateRequest"/> struct.
        /// </summary>
        /// <param name="productTypes">The selected product types.</param>
        /// <param name="updateLocation">The update location.</param>
        /// <param name="pushUpdates">if set to <c>true</c> [push updates].</param>
        /// <param name="useCachedData">if set to <c>true</c> [use cached data].</param>
        public UpdateRequest(ProductTypes productTypes, UpdateLocation updateLocation, bool pushUpdates,
            bool useCachedData)
        {
            // The location is stored as given and no path is set, so a request needing a path goes
            // through the other overload.
            ProductTypes = productTypes;
            UpdateLocation = updateLocation;
            // Assigned explicitly because a struct constructor must set every field; null means no
            // custom path goes with a fixed location.
            UpdatesPath = null;
            PushUpdates = pushUpdates;
            UseCachedData = useCachedData;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateRequest"/> struct.
        /// </summary>
        /// <param name="productTypes">The selected product types.</param>
        /// <param name="updatesPath">The path to the updates definition file.</param>
        /// <param name="pushUpdates">if set to <c>true</c> [push updates].</param>
        /// <param name="useCachedData">if set to <c>true</c> [use cached data].</param>
        public UpdateRequest(ProductTypes productTypes, string updatesPath, bool pushUpdates,
            bool useCachedData)
        {
            ProductTypes = productTypes;
            // Forced to Other so that a supplied path always comes with the only location under
            // which UpdatesPath is meant to be read.
            UpdateLocation = UpdateLocation.Other;
            UpdatesPath = updatesPath;
            PushUpdates = pushUpdates;
            UseCachedData = useCachedData;
        }
    }
}
