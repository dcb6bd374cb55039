using System;
using System.Xml;
using System.Resources;
using System.Windows.Forms;

namespace Ralvorix
{
    /// <summary>
    /// The ChangeLogManager class is used to load Changelog-<name>.xml files into appliactions. The Xml file name must contain the culture.
    /// For example the german Changelog is Changelog-de.xml. 
    /// </summary>
    public static class ChangeLogManager
    {
        #region private members

        static private string actualCulture = "de";
        static private XmlDocument doc = null;
        static private XmlNode XmlNode = null;

        #endregion

        #region memberfunctions

        /// <summary>
        /// handles the loading of the Xml File.
        /// </summary>
        public static void Load(string Path)
        {
            doc = new XmlDocument();
            // If loading fails the exception propagates, and XmlNode still holds the root of the
            // previously loaded file.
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
                // Before Load, and for an unmatched key or an invalid XPath, an exception is
                // thrown, so the key itself is returned.
                XmlNode CultNode = XmlNode.SelectSingleNode(key);
                // OuterXml keeps the element's own tags, so the result is a complete Xml fragment
                // that CultText can parse.
                return CultNode.OuterXml;
            }
            catch (Exception)
            {
                return key;
            }
        }


        /// <summary>
        /// Returns the textentry with the given key for the given culture string
        /// </summary>
        public static string CultText(string s, string key)
        {
            try
            {
                // Xml-String in ein XmlNode-Document umwandeln
                XmlDocument document = new XmlDocument();
                // A string that is not well-formed Xml also falls back to returning the key.
                document.LoadXml(s);
                XmlNode packageNode = document.DocumentElement;
                XmlNode CultNode = packageNode.SelectSingleNode(key);
                return CultNode.InnerText;
            }
            catch (Exception)
            {
                return key;
            }
        }
        #endregion
    }
}
