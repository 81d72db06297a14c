using System;
using System.Collections.Generic;
using System.Linq;

/* This class encapsulates a program update that contains updates within it. For example, the "Flash Files" updater. */

namespace Torlalor.UpdateManager.UpdateModel
{
	/// <summary>
	/// A ParentUpdate object is simple an updater that has other updates within it.
	/// </summary>
	[Serializable]
	public sealed class ParentUpdate : Update
	{
		/// <summary>
		/// Initialize sets an empty list, though the setter accepts null.
		/// </summary>
		List<Update> mChildUpdates;

		public ParentUpdate()
		{
			Initialize();
		}

		public ParentUpdate(Update template)
			: base(template)
		{
			Initialize();
		}

		public ParentUpdate(ParentUpdate template)
			: base(template)
		{
			// Shares the template's list instance, so adding or removing a child through either
			// object shows in both.
			this.ChildUpdates = template.ChildUpdates;
		}

		private void Initialize()
		{
			this.ChildUpdates = new List<Update>();
		}

		public List<Update> ChildUpdates
		{
			get { return mChildUpdates; }
			set { mChildUpdates = value; }
		}

		/// <summary>
		/// Override of the Equals method, provides comparison of ParentUpdate
		/// and derived objects.
		/// </summary>
		/// <param name="obj">The object to compare against.</param>
		/// <returns>True if the objects are equal, otherwise False.</returns>
		public override bool Equals(object obj)
		{
			// First, quick reference check
			if (obj == this)
			{
				return true;
			}
			// Wrong type?
			else if (false == (obj is ParentUpdate))
			{
				return false;
			}
			else
			{
				ParentUpdate cast = obj as ParentUpdate;
				// Children match when both lists are the same instance, or when both are non-null
				// with equal elements in the same order.
				if (base.Equals(obj) &&
					(cast.ChildUpdates == this.ChildUpdates || (cast.ChildUpdates != null && this.ChildUpdates != null && cast.ChildUpdates.SequenceEqual(this.ChildUpdates))))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Override of GetHashCode.
		/// </summary>
		/// <returns>The computed hash code value.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

	}
}
