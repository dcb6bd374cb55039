using System;
using System.Xml;
using System.Resources;
using System.Windows.Forms;

namespace Ralvorix
{
    /// <summary>
    /// The ConfigManager class is used to load Config-<name>.xml files into appliactions. The Xml file name must contain the culture.
    /// For example the german Config is Config-de.xml. 
    /// </summary>
    public static class ConfigManager
    {
        #region private members

        static private string actualCulture = "de";
        static private XmlDocument doc = null;
        static private XmlNode XmlNode = null;

        #endregion

        #region public properties
        /// <summary>
        /// Gets the actualy used culture as string
        /// </summary>
        public static string Culture
        {
            get { return actualCulture; }
        }

        #endregion

        #region memberfunctions

        /// <summary>
        /// handles the loading of the Xml File.
        /// </summary>
        public static void Load(string Path)
        {
            doc = new XmlDocument();
            doc.Load(Path);
            XmlNode = doc.DocumentElement;
        }

        /// <summary>
        /// sets the actual used culture, to be used in the application.
        /// the luanguage must be lower cased.
        /// </summary>
        public static void SetCulture(string culture)
        {
            actualCulture = culture;
        }


        /// <summary>
        /// Returns the textentry with the given key
        /// </summary>
        public static string Text(string key)
        {
            try
            {
                // The key is an XPath relative to the root with the culture appended. For example,
                // key "Title" and culture "de" select the element Title_de. A missing element, or
                // no Load yet, returns the bare key.
                XmlNode CultNode = XmlNode.SelectSingleNode(key + "_" + actualCulture);
                return CultNode.InnerText;
            }
            catch(Exception)
            {
                return key;
            }
        }
        
        public static string RtfPath(string key)
        {
           // For example, key "help" with culture "de" gives StartupPath\rtf\help_de.rtf. The file
           // is not checked for existence.
           return Application.StartupPath + "\\rtf\\" + key + "_" + actualCulture + ".rtf";
        }
        #endregion
    }
}
