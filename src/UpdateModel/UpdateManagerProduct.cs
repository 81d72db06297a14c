using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.Localization;

namespace Torlalor.UpdateManager.UpdateModel
{
	/// <summary>
	/// Product entry for the update manager itself. Lock and Running are built on a named system
	/// mutex that is visible across processes.
	/// </summary>
	sealed class UpdateManagerProduct : Product
	{
		/// <summary>
		/// These fields are static, and the instance constructor resets them. Creating an instance
		/// while a lock is held discards the handle and the count, and ShowHistory follows the most
		/// recently created instance.
		/// </summary>
		static Mutex mProcessLock;
		static int mLockCount;
		static object mSynchObject = new object();
		static bool mShowHistory;
		
		static UpdateManagerProduct()
		{
			mProcessLock = null;
			mLockCount = 0;
			mShowHistory = false;
		}
		
		public UpdateManagerProduct(bool ShowHistory)
		{
			mProcessLock = null;
			mLockCount = 0;
			mSynchObject = new object();
			mShowHistory = ShowHistory;
		}

		public override ProductTypes ProductType
		{
			get
			{
				return ProductTypes.UpdateManager;
			}
		}

		public override string DisplayName
		{
			get
			{
				return Strings.UpdateManagerTitle;
			}
			set
			{
			}
		}

		public override IEnumerable<Update> BuildUpdateList(IEnumerable<Update> updates, UpdateLocation updateLocation)
		{
			Version buildVersion = Assembly.GetExecutingAssembly().GetName().Version;
			List<Update> supportedUpdatesList = new List<Update>();
			if (updates != null)
			{
				foreach (Update update in updates)
				{
					if (ProductTypes.UpdateManager == update.Product)
					{
						Version updateVersion = new Version(update.CurrentProductVersion);
						if (updateVersion > buildVersion)
						{
							MsiUpdate msiUpdate = new MsiUpdate((ExecutableUpdate)update);
							CommandLineProcesser.Process(msiUpdate);
							supportedUpdatesList.Add(msiUpdate);
							break;
						}
					}
				}
			}
			return supportedUpdatesList;
		}

		/// <summary>
		/// Uses the same version test as BuildUpdateList. A null update or an update for another
		/// product gives false.
		/// </summary>
		public override bool UpdateApplies(Update update)
		{
			bool updateApplies = false;
			if (update != null)
			{
				if (ProductTypes.UpdateManager == update.Product)
				{
					Version buildVersion = Assembly.GetExecutingAssembly().GetName().Version;
					Version updateVersion = new Version(update.CurrentProductVersion);
					if (updateVersion > buildVersion)
					{
						updateApplies = true;
					}
					else
					{
						updateApplies = false;
					}
				}
				else
				{
					updateApplies = false;
				}
			}
			return updateApplies;
		}

		/// <summary>
		/// Reports another holder of the mutex. While this process holds the lock, the result is
		/// false. Otherwise a mutex opened by any process counts as running.
		/// </summary>
		public override bool Running
		{
			get
			{
				bool found = false;
				Mutex mLockCheck;
				// We use a lock here to ensure that no one else quickly attempts
				// to lock as we're checking for a process.
				lock (mSynchObject)
				{
					// If we hold the lock ourselves, no other instance is running.
					if (mProcessLock != null)
					{
						found = false;
					}
					else
					{
						try
						{
							mLockCheck = Mutex.OpenExisting(UpdateManagerConstants.UpdateManagerMutexString);
							found = true;
							mLockCheck.Close();
						}
						catch (WaitHandleCannotBeOpenedException)
						{
							found = false;
						}
					}
				}
				return found;
			}
		}

		/// <summary>
		/// Re-entrant within the process: each successful call raises the count, so Unlock must be
		/// called the same number of times. When another process already owns the mutex, this
		/// returns false and keeps no handle.
		/// </summary>
		public override bool Lock()
		{
			bool lockTaken = true;

			lock (mSynchObject)
			{
				// If we've already got the lock, we can do so recursively
				if (mProcessLock != null)
				{
					lockTaken = true;
					mLockCount++;
				}
				else
				{
					// Use an initialOwner of true to tell the system we want
					// to own the lock ourselves.
					mProcessLock = new Mutex(true, UpdateManagerConstants.UpdateManagerMutexString, out lockTaken);
					if (lockTaken == false)
					{
						// The return result of false indicates that somebody
						// else already holds the lock.  We don't want it!
						mProcessLock.Close();
						mProcessLock = null;
					}
					else
					{
						mLockCount++;
					}
				}
			} // End lock

			// Return the lock status
			return lockTaken;
		}

		/// <summary>
		/// Calling this without a held lock does nothing. After two Lock calls, the first Unlock
		/// keeps the mutex and the second closes it.
		/// </summary>
		public override void Unlock()
		{
			lock (mSynchObject)
			{
				// Free up our mutex once every recursive lock is undone.
				if (mProcessLock != null && --mLockCount == 0)
				{
					mProcessLock.Close();
					mProcessLock = null;
					mLockCount = 0;
				}
			} // End lock
		}

		public override bool IsInstalled()
		{
			return true;
		}

		public override bool IsShowHistoryEnabled()
		{
			return mShowHistory;
		}

		public override ICollection<string> GetApplicableLanguages()
		{
			string[] languages = new string[1];
			// Only the current culture's two-letter code is offered, for example "en".
			languages[0] = LocaleManager.CurrentCulture.TwoLetterISOLanguageName;
			return languages;
		}

		public override string GetInstalledVersion()
		{
			// The executing assembly's version; BuildUpdateList and UpdateApplies compare against
			// the same value.
			Version productVersion = Assembly.GetExecutingAssembly().GetName().Version;
			return productVersion.ToString();
		}
	}
}
