// Stand-in for the integration framework's plug-in SDK: the base class and interface that the
// framework hands a BSP. Only the members that BSPSpire uses.
using System;
using System.Xml;

namespace Obdalia.Int.Platform.BSPPlugin
{
    /// <summary>
    /// What a plug-in may ask of the framework that loads it.
    /// </summary>
    public interface IBSPBasePlugin
    {
        string RequestTransactionConfiguration(string acctId, string document);
    }

    /// <summary>
    /// Base class of every BSP. The host calls the abstract members with request XML and reads
    /// the response XML and LogStr.
    /// </summary>
    public abstract class BSPBasePlugin : IBSPBasePlugin
    {
        #region host side
        /// <summary>
        /// Set by the host: answers the trading partner's configuration XML for an account and a
        /// document ("Sales Order", "Sales Invoice").
        /// </summary>
        public Func<string, string, string> TransactionConfigurationProvider { get; set; }

        /// <summary>
        /// Log text the host reads after a call.
        /// </summary>
        public string LogStr { get; set; }
        #endregion

        #region plug-in side
        public abstract bool BatchImportProcessing { get; }
        public abstract bool BatchExportProcessing { get; }

        public abstract XmlNode Connect(XmlNode xmlRequest);
        public abstract void Disconnect();
        public abstract XmlNode ImportTransactions(XmlNode xmlRequest);
        public abstract XmlNode ExportTransactions(XmlNode xmlRequest);
        public abstract XmlNode GetItemList(XmlNode xmlRequest);
        public abstract XmlNode GetAddressList(XmlNode xmlRequest);
        public abstract XmlNode GetTransactionList(XmlNode xmlRequest);
        public abstract XmlNode GetPartnerList(XmlNode xmlRequest);

        public string RequestTransactionConfiguration(string acctId, string document)
        {
            return TransactionConfigurationProvider(acctId, document);
        }

        public void LogException(Exception ex)
        {
            LogStr += ex.ToString() + Environment.NewLine;
        }
        #endregion
    }
}
