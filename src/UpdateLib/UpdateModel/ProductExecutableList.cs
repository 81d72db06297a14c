/*
 * Holds pairs of product id and executable name in one list shared by the whole process.
 * ProductExecutableName carries the two strings. ProductExecutableList appends entries to a static
 * list, which its static constructor creates once, and hands that same list back to callers.
 */
namespace Torlalor.UpdateManager.UpdateLib.UpdateModel
{
    using Torlalor.UpdateManager.UpdateLib.UpdateModel.Interfaces.ExecutableNameList;
    using System.Collections.Generic;

    public class ProductExecutableList
    {
        /// <summary>
        /// Static, so every ProductExecutableList instance adds to and reads from the same list,
        /// and duplicate entries are kept.
        /// </summary>
        private static IList<ProductExecutableName> productExecutableNames;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetProductExecutableName(ProductExecutableName ProductExecutableName)
        {
            productExecutableNames.Add(ProductExecutableName);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IList<ProductExecutableName> GetProductExecutableName()
        {
            // Returns the live list rather than a copy, so any change a caller makes is seen
            // through every instance.
            return productExecutableNames;
        }

        static ProductExecutableList()
        {
            productExecutableNames = new List<ProductExecutableName>();
        }
    }

    /// <summary>
    /// A plain holder of two strings; both stay null until they are set.
    /// </summary>
    public class ProductExecutableName : IExecutableList
    {
        private string productId;
        private string executableName;

        public string ProductId
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return productId; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { productId = value; }
        }

        public string ExecutableName
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return executableName; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { executableName = value; }
        }
    }
}
