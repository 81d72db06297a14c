/*
 * Abstract base for an installable product. Subclasses report their type, display name, install
 * state, installed version and languages. They also decide which updates apply, build the update
 * list for a location, and provide Lock, Unlock and a Running check.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    using Torlalor.UpdateManager.Utilities;
    using System.Collections.Generic;

    public abstract class Product : DisposableObject
    {
        public abstract ProductTypes ProductType { get; }
        public abstract string DisplayName { get; set; }
        public abstract IEnumerable<Update> BuildUpdateList(IEnumerable<Update> updates, UpdateLocation updateLocation);
        public abstract bool UpdateApplies(Update update);
        public abstract bool Running { get; }
        public abstract bool Lock();
        public abstract void Unlock();
        public abstract bool IsShowHistoryEnabled();
        public abstract bool IsInstalled();
        public abstract ICollection<string> GetApplicableLanguages();
        public abstract string GetInstalledVersion();
    }
}
