using System;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// Holds information regrading a push install.
    /// </summary>
    [Serializable()]
    public sealed class PushInformation
    {
        #region Fields

        /// <summary>
        /// Gets the unlimited value for the postpone limit.
        /// </summary>
        public static readonly int UnlimitedPostponement;

        /// <summary>
        /// Gets the unlimited value for the force after data limit.
        /// </summary>
        public static readonly DateTime UnlimitedForceAfterDate;

        /// <summary>
        /// Gets the value for the no postponements are allowed postpone limit.
        /// </summary>
        public static readonly int NoPostponeAllowed;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the <see cref="PushInformation"/> class.
        /// </summary>
        static PushInformation()
        {
            // -1 means no limit on postponements and 0 means none are allowed; positive values are
            // a count. Being set in the static constructor, these are fixed once the type is
            // initialized.
            UnlimitedPostponement = -1;
            // Equal to DateTime.MaxValue, the same value the default constructor uses, so a
            // default object never forces installation.
            UnlimitedForceAfterDate = DateTime.MaxValue;
            NoPostponeAllowed = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PushInformation"/> class.
        /// </summary>
        public PushInformation()
        {
            // Defaults are no postponement, never forced, user notified, not silent. PushOnly
            // stays false and ActiveDate stays DateTime.MinValue.
            PostponeLimit = NoPostponeAllowed;
            ForceAfterDate = DateTime.MaxValue;
            NotifyUser = true;
            CompletelySilent = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PushInformation"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public PushInformation(PushInformation template)
        {
            // Copies all six settings, including PushOnly and ActiveDate, which Equals does not
            // compare.
            PostponeLimit = template.PostponeLimit;
            ForceAfterDate = template.ForceAfterDate;
            NotifyUser = template.NotifyUser;
            CompletelySilent = template.CompletelySilent;
            PushOnly = template.PushOnly;
            ActiveDate = template.ActiveDate;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the postpone limit.
        /// Use the static values <see cref="UnlimitedPostponement"/> and
        /// <see cref="NoPostponeAllowed"/>.
        /// </summary>
        /// <value>The postpone limit.</value>
        public int PostponeLimit
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the date to force the update installation after.
        /// Use <see cref="UnlimitedForceAfterDate"/> to force the installation
        /// lazily.
        /// </summary>
        /// <value>The date to force after.</value>
        public DateTime ForceAfterDate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to notify the
        /// user of the new updates.
        /// </summary>
        /// <value><c>true</c> if notify user; otherwise, <c>false</c>.</value>
        public bool NotifyUser
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the update installation
        /// should be completely silent or display "Wait" dialog.
        /// </summary>
        /// <value><c>true</c> if silent; otherwise, <c>false</c>.</value>
        public bool CompletelySilent
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to install only required Updates or not
        /// </summary>
        /// <value><c>true</c> if PushOnly; otherwise, <c>false</c>.</value>
        public bool PushOnly
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the date to publish the update
        /// </summary>
        /// <value>date</value>
        public DateTime ActiveDate
        {
            get;
            set;
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Determines whether the given object holds the same push settings.
        /// </summary>
        /// <param name="obj">The object to compare with.</param>
        /// <returns><c>true</c> if the settings are equal; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            PushInformation other = obj as PushInformation;
            if (other == null)
            {
                return false;
            }

            // Only these four settings are compared, so objects differing only in PushOnly or
            // ActiveDate are equal.
            if (NotifyUser == other.NotifyUser &&
                CompletelySilent == other.CompletelySilent &&
                PostponeLimit == other.PostponeLimit &&
                ForceAfterDate == other.ForceAfterDate)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serves as a hash function for this type.
        /// </summary>
        /// <returns>A hash code for the current object.</returns>
        public override int GetHashCode()
        {
            // Uses the same four fields as Equals, so equal objects always hash alike.
            return PostponeLimit ^ ForceAfterDate.GetHashCode() ^ NotifyUser.GetHashCode() ^ CompletelySilent.GetHashCode();
        }

        #endregion
    }
}
