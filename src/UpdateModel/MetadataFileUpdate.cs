/*
 * FileUpdate that also carries a created date and includes it in equality. The date starts at a
 * fixed default unless it is copied from another MetadataFileUpdate.
 */
using System;
using Torlalor.UpdateManager.Utilities;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class MetadataFileUpdate : FileUpdate
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MetadataFileUpdate()
        {
            Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MetadataFileUpdate(Update template)
            : base(template)
        {
            Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MetadataFileUpdate(FileUpdate template)
            : base(template)
        {
            // Calls this class's own Initialize, which sets only the date; the FileUpdate copy
            // constructor has already copied the destination.
            Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MetadataFileUpdate(MetadataFileUpdate template)
            : base(template)
        {
            // Copies the date rather than resetting it to the default.
            this.CreatedDate = template.CreatedDate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Initialize()
        {
            this.CreatedDate = new DateTime(2000, 1, 1);
        }

        public DateTime CreatedDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Boolean Equals(Object obj)
        {
            if (obj == this)
            {
                return true;
            }
            if( !( obj is MetadataFileUpdate ) )
            {
                return false;
            }

            MetadataFileUpdate m = obj as MetadataFileUpdate;

            if ( base.Equals( obj ) && ( m.CreatedDate == this.CreatedDate ) )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // Sharing the base hash stays consistent because equal objects must already satisfy
            // base.Equals.
            return base.GetHashCode();
        }
    }
}
