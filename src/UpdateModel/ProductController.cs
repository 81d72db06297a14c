using System;
using System.Collections.Generic;
using System.Threading; // For the mutex that we use to check to see if the updater is running
using Torlalor.UpdateManager.Errors;
using System.Security.Permissions;

namespace Torlalor.UpdateManager.UpdateModel
{
	/// <summary>
	/// Allows program code to interact with a product by name.
	/// </summary>
	public static class ProductController
	{
		/// <summary>
		/// Check to see if a given product is actively running.
		/// </summary>
		/// <param name="productId">The name of the product.</param>
		/// <returns>True if there is an active instance of the program executing, false otherwise.</returns>
		public static bool CheckProductIsRunning(string productId)
		{
			Product product = GetProductWithId(productId);
			// An unknown id throws rather than returning false.
			return product.Running;
		}

		/// <summary>
		/// Locks a product for modifications.  This prevents any other program from manipulating
		/// the product until it's fully installed.
		/// </summary>
		/// <param name="productId">The name of the product.</param>
		/// <returns>True if the lock was acquired.  False otherwise. (For example, if there is 
		/// already another program locked.)</returns>
		public static bool LockProduct(string productId)
		{
			Product product = GetProductWithId(productId);
			return product.Lock();
		}
		#region accessing properties and functions of this object by other methods

		/// <summary>
		/// Unlocks a product after it has been locked for modification.
		/// </summary>
		/// <param name="productId">The name of the product</param>
		public static void UnlockProduct(string productId)
		{
			Product product = GetProductWithId(productId);
			product.Unlock();
		}

		public static string GetProductName(string productId)
		{
			return GetProductWithId(productId).DisplayName;
		}

		public static bool IsShowHistoryEnabled(string productId)
		{
			return GetProductWithId(productId).IsShowHistoryEnabled();
		}

		public static string GetInstalledProductVersion(string productId)
		{
			return GetProductWithId(productId).GetInstalledVersion();
		}
		#endregion

		/// <summary>
		/// Gets a product for the string id in our list of available products.
		/// </summary>
		/// <param name="productId">The name of the desired product.</param>
		/// <returns>The product object, maintained in the product list.</returns>
		static private Product GetProductWithId(string productId)
		{
			// Let's grab a copy of our product list.
			Dictionary<string, Product> productList = UpdateProvider.ProductList;
			// If the product doesn't exist, we'll throw an exception.
			Product result = null;
			// Null, empty or unknown ids all throw ArgumentException, so every public method in
			// this class fails the same way instead of returning null or false. IsNullOrEmpty is
			// checked first, so a null id never reaches ContainsKey, which would throw on null.
			if (!String.IsNullOrEmpty(productId) && productList.ContainsKey(productId))
			{
				result = productList[productId];
			}
			else
			{
				throw new ArgumentException("productId");
			}
			return result;
		}

	}
}
