// Stand-in for the integration framework's ConfigSettings: keeps the common configuration and
// one configuration per (account, document) pair. Only the members that BSPSpire uses.
using System.Collections.Generic;
using System.Xml;

namespace Obdalia.Int.Platform.BSPPlugin
{
    /// <summary>
    /// Holds &lt;Parameters&gt; XML blocks; the last Add or SetIndex chooses the one that
    /// GetValue reads.
    /// </summary>
    public class ConfigSettings
    {
        private readonly Dictionary<string, XmlDocument> _partnerSettings = new Dictionary<string, XmlDocument>();
        private XmlDocument _current;

        /// <summary>
        /// The common configuration, as received on Connect.
        /// </summary>
        public void Add(string xml)
        {
            _current = Load(xml);
        }

        public void Add(string xml, string acctId, string document)
        {
            _current = Load(xml);
            _partnerSettings[acctId + "|" + document] = _current;
        }

        public void SetIndex(string acctId, string document)
        {
            _current = _partnerSettings[acctId + "|" + document];
        }

        /// <summary>
        /// Inner text of the current configuration's Parameter whose Name, with spaces removed
        /// and in upper case, equals name; null when there is none.
        /// </summary>
        public string GetValue(string name)
        {
            if (_current == null)
            {
                return null;
            }
            foreach (XmlNode parm in _current.SelectNodes("//Parameter[@Name]"))
            {
                if (parm.Attributes["Name"].Value.Replace(" ", string.Empty).ToUpper() == name)
                {
                    return parm.InnerText;
                }
            }
            return null;
        }

        public bool GetBoolValue(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetValue(name), out value) ? value : defaultValue;
        }

        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }
    }
}
