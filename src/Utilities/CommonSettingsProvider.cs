/*
 * Settings provider that stores each setting as a child element of a configuration root in one XML
 * file, whose path a subclass supplies. The document is loaded lazily under a lock and then
 * cached; if loading fails, an empty configuration root replaces it. GetPropertyValues reads
 * element text and falls back to each property's default. SetPropertyValues updates or creates
 * elements, saves the file and then grants Authenticated Users modify rights on it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows.Forms;

namespace Torlalor.UpdateManager.Utilities
{
    public abstract class CommonSettingsProvider : SettingsProvider
    {
        /// <summary>
        /// Guards only the lazy creation of _doc; reads and writes made through the returned
        /// document happen outside it.
        /// </summary>
        private object Lock;
        private XmlDocument _doc;

        [MethodImpl( MethodImplOptions.NoInlining )]
        protected CommonSettingsProvider()
        {
            Lock = new object();
        }

        private XmlDocument Document
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get
            {
                lock ( Lock )
                {
                    if ( this._doc == null )
                    {
                        Logger.DefaultInstance.TryLog( this, LogMessages.GetLogMessage( "Create XmlDocument on demand - Document() call" ) );
                        this._doc = new XmlDocument();
                        try{
                            this._doc.Load( GetSettingsFilename() );
                        } catch( Exception ex ) {
                            Logger.DefaultInstance.TryLog( this, LogMessages.GetLogMessage( "Problem loading settings file" ) );
                            Logger.DefaultInstance.TryLog( this, ex );
                            // Create a minimal config file.
                            XmlDeclaration xmldecl = _doc.CreateXmlDeclaration("1.0", "utf-8", String.Empty);
                            _doc.AppendChild(xmldecl);
                            XmlNode configNode = _doc.CreateNode(XmlNodeType.Element, "configuration", String.Empty);
                            _doc.AppendChild(configNode);
                        }
                    }

                    return this._doc;
                }
            }
        }

        public abstract String GetSettingsFilename();

        /// <summary>
        /// The name of this Application.
        /// </summary>
        public override String ApplicationName
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get
            {
                // The setter ignores assignments, so the name always comes from the running
                // Windows Forms application.
                return Application.ProductName;
            }
            [MethodImpl( MethodImplOptions.NoInlining )]
            set
            {
            }
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public override void SetPropertyValues( SettingsContext context, SettingsPropertyValueCollection collection )
        {
            // Iterate through the settings to be stored.
            foreach ( SettingsPropertyValue value in collection )
            {
                // Every value in the collection is written, dirty or not.
                SetSettingValue( value );
            }

            // Write to disk.
            try
            {
                // Saving comes first so the file exists when GetAccessControl reads it.
                this.Document.Save( GetSettingsFilename() );

                // Try to set the modify permissions for authenticated users
                FileSecurity fileSecurity = File.GetAccessControl( GetSettingsFilename() );
                SecurityIdentifier securityIdentifier = new SecurityIdentifier( WellKnownSidType.AuthenticatedUserSid, null );
                // Translating the well-known SID gives the group's account name on this system,
                // which the string-based rule below takes.
                NTAccount userAccount = securityIdentifier.Translate( typeof( NTAccount ) ) as NTAccount;
                fileSecurity.AddAccessRule( new FileSystemAccessRule( userAccount.Value, FileSystemRights.Modify, AccessControlType.Allow ) );
                File.SetAccessControl( GetSettingsFilename(), fileSecurity );
            }
            catch( Exception ex )
            {
                Logger.DefaultInstance.TryLog( this, LogMessages.GetLogMessage( "Failed writing config file" ) );
                Logger.DefaultInstance.TryLog( this, ex );
            }
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public override SettingsPropertyValueCollection GetPropertyValues( SettingsContext context, SettingsPropertyCollection collection )
        {
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach ( SettingsProperty setting in collection )
            {
                SettingsPropertyValue value = new SettingsPropertyValue( setting );
                // Marked clean because the value comes straight from storage.
                value.IsDirty = false;
                value.SerializedValue = GetSettingValue( setting );
                values.Add( value );
            }

            return values;
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private String GetSettingValue( SettingsProperty setting )
        {
            String settingValue = String.Empty;
            try
            {
                // A missing element makes SelectSingleNode return null and InnerText throw, and
                // the catch then uses the default. Example: with no Theme element and a default of
                // Dark, the result is Dark; with no default, it is empty.
                settingValue = this.Document.SelectSingleNode( "//configuration/" + setting.Name ).InnerText;
            }
            catch
            {
                if ( setting.DefaultValue != null )
                {
                    settingValue = setting.DefaultValue.ToString();
                }
                else
                {
                    settingValue = String.Empty;
                }
            }

            return settingValue;
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private void SetSettingValue( SettingsPropertyValue value )
        {
            XmlElement settingNode = null;
            // value.Name is used directly as an XPath step and an element name, so it must be a
            // valid XML name.
            settingNode = this.Document.SelectSingleNode( "//configuration/" + value.Name ) as XmlElement;
            if ( settingNode != null )
            {
                settingNode.InnerText = Convert.ToString( value.SerializedValue );
            }
            else
            {
                settingNode = this.Document.CreateElement( value.Name );
                settingNode.InnerText = Convert.ToString( value.SerializedValue );
                // New settings are appended to the first configuration element found.
                this.Document.SelectSingleNode( "//configuration" ).AppendChild( settingNode );
            }
        }
    }
}
