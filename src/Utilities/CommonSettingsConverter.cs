/*
 * Migrates user settings from an older user.config. ConvertSettings finds the highest version
 * folder with major version 0 or 1 that holds a user.config. It then hands each setting element's
 * name and value node to SetSettingValue and finally calls SaveSettings. Subclasses supply the
 * folder to search and decide how the values are stored.
 */
using System;
using System.Xml;
using System.IO;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.Utilities
{
    public abstract class CommonSettingsConverter
    {
        private static String Settings_XPath = ".//setting";
        private static String settingsAppendage = @"\user.config";
        private static String NameAttribute = "name";
        private static String UserSettingNodePath = "./value";

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void ConvertSettings()
        {
            String file = GetConfigFile();
            ConvertConfigFile( file );
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private String GetConfigFile()
        {
            String filePath = null;
            String folder = GetUserConfigFolder();

            // If no folder or file qualifies, the result stays null.
            if ( Directory.Exists( folder ) )
            {
                DirectoryInfo versionFolders = new DirectoryInfo( folder );
                Version ver = new Version( 0, 0, 0, 0 );
                foreach ( DirectoryInfo verFolder in versionFolders.GetDirectories() )
                {
                    try
                    {
                        // Folder names that are not versions throw here and are skipped by the
                        // empty catch.
                        Version curVer = new Version( verFolder.Name );
                        if ( curVer.Major <= 1 )
                        {
                            if ( curVer > ver )
                            {
                                String settingsFile = verFolder.FullName + settingsAppendage;
                                if ( File.Exists( settingsFile ) )
                                {
                                    filePath = settingsFile;
                                    ver = curVer;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // If the folder doesn't have a valid version folder, that's OK.
                    }
                }
            }

            return filePath;
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private void ConvertConfigFile( String oldConfigFile )
        {
            XmlDocument doc = new XmlDocument();
            doc.Load( oldConfigFile );
            XmlNodeList nodeList = doc.SelectNodes( Settings_XPath );
            foreach ( XmlNode node in nodeList )
            {
                XmlNode valueNode = node.SelectSingleNode( UserSettingNodePath );
                // A setting without a name attribute throws here. valueNode is null when the
                // setting has no value child, and it is passed on as is.
                SetSettingValue(node.Attributes[ NameAttribute ].Value, valueNode);
            }

            SaveSettings();
        }

        protected abstract String GetUserConfigFolder();
        protected abstract void SetSettingValue(String name, XmlNode valueNode);
        protected abstract void SaveSettings();
    }
}
