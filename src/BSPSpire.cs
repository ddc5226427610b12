/*
 * Connects an integration framework to a Spire ERP server over its REST API. Each public entry
 * point logs a masked copy of the request, reads its Parameter elements into fields and passes a
 * callback to WriteFrameworkResponseXml, which writes ResponseData first, then the ResponseStatus
 * entries the callback queued, then a SkipUpdateConfiguration flag. The list callbacks build a
 * filtered GET query, turn the JSON reply into XML and rewrite each record as framework rows.
 * Export converts the request Header to JSON, runs duplicate-PO and price checks, POSTs it and
 * reads the new document back to build its transaction key; import GETs each keyed document and
 * wraps it for the framework. Connect must run first, because only it stores the configuration
 * block and sets the host, company and credentials that every later call uses.
 */
#pragma warning disable 649, 1591
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using ExtraPathOptions = Obdalia.Int.Platform.BSPSpire.SpireStructures.SpireEndpoint.ExtraPathOptions;
using ExtraPathParameters = Obdalia.Int.Platform.BSPSpire.SpireStructures.SpireEndpoint.ExtraPathParameters;

namespace Obdalia.Int.Platform.BSPSpire
{
    /// <summary>
    /// BSP that handles communication with Spire ERP
    /// </summary>
    public class BSPSpire : BSPBasePlugin
    {
        #region private members
        /// <summary>
        /// Receives partner-level configuration requests. It points at this instance unless a test
        /// passes another implementation to the second constructor, and
        /// GetPartnerLevelConfigSettings is the only method that calls it.
        /// </summary>
        private IBSPBasePlugin _bspPluginComm;
        /// <summary>
        /// Holds configuration parameter XML. ReadRequestParams adds the block whose first
        /// parameter has Type Configuration, GetPartnerLevelConfigSettings adds one entry per
        /// account and document type, and GetCommonConfigSettings reads the connection values from
        /// it.
        /// </summary>
        private ConfigSettings _configSettings;
        /// <summary>
        /// Partner-level configuration XML last returned by the framework; it is reused and parsed
        /// again while the account and document type still match _lastAcctId and _lastTxnType.
        /// </summary>
        private string _config;
        /// <summary>
        /// Company, credentials and host are set only by GetCommonConfigSettings, so they stay null
        /// until Connect has run and keep their values for every later request.
        /// </summary>
        private string _userName;
        private string _password;
        private string _company;
        private string _host;
        /// <summary>
        /// Both flags are passed to every SpireEndpoint this class builds and come from the USEHTTP
        /// and USEAPIV1 configuration values.
        /// </summary>
        private bool _useHTTP;
        private bool _useAPIV1;
        /// <summary>
        /// Stored uppercased with spaces removed, so a parameter value of "Sales Order" becomes
        /// SALESORDER and matches TransactionType.SALES_ORDER in doGetTransactionList.
        /// </summary>
        private string _documentType;
        /// <summary>
        /// The four match fields are written by both the MATCHNAME.* and DOCUMENTNUMBER.*
        /// parameters, so whichever parameter comes later in the request wins; BuildFilterParameter
        /// turns them into Spire filter conditions.
        /// </summary>
        private string _matchCriteria;
        private string _matchValue;
        private string _matchFrom;
        private string _matchTo;
        /// <summary>
        /// Date bounds are kept as raw text and sent quoted to Spire; an empty or whitespace value
        /// means that bound is not applied.
        /// </summary>
        private string _documentStartDate;
        private string _documentEndDate;
        /// <summary>
        /// When true, CheckDuplicatePO loads every existing document of the export's type and
        /// compares customer PO numbers before anything is posted.
        /// </summary>
        private bool _checkDuplicatePO;
        /// <summary>
        /// Compared verbatim against the three PriceVerification texts; any other value, including
        /// empty, makes VerifyPrice change nothing and report nothing.
        /// </summary>
        private string _priceVerification;
        /// <summary>
        /// Passed to each Trace call that logs endpoints and JSON bodies, so it governs how much of
        /// the Spire traffic reaches the log.
        /// </summary>
        private bool _printDetailed;
        /// <summary>
        /// Statuses queued by callbacks during one request; WriteResponseStatusXml writes and then
        /// clears the list, so each response carries only the entries from its own call.
        /// </summary>
        private List<ResponseStatus> _responseStatusList;
        /// <summary>
        /// Cache key for GetPartnerLevelConfigSettings: when both values match the next export, the
        /// framework is not asked again and the cached entry is reselected.
        /// </summary>
        private string _lastAcctId;
        private string _lastTxnType;
        #endregion

        #region public methods
        /// <summary>
        /// Defined this way to get around design-time security.
        /// </summary>
        public NetworkCredential SpireCredentials
        {
            get
            {
                // A new credential is built on every read from the current fields, so it always
                // reflects the values last loaded by GetCommonConfigSettings.
                return new NetworkCredential(_userName, _password);
            }
        }
        #endregion

        /// <summary>
        /// Constructor to inject Interface.
        /// </summary>

        public BSPSpire()
        {
            // The status list and settings store must exist before any entry point runs, since the
            // callbacks add to the list and ReadRequestParams adds to the store.
            _responseStatusList = new List<ResponseStatus>();
            _configSettings = new ConfigSettings();
            // Defaults to this instance, so partner configuration requests go through the base
            // plugin's own RequestTransactionConfiguration.
            _bspPluginComm = this;
            LogStr = "";
        }

        /// <summary>
        /// Constructor to inject IBSPBasePlugin member variable with mock object for testing
        /// </summary>

        public BSPSpire(IBSPBasePlugin bsp = null)
            :this()
        {
            // A null argument keeps the self reference set by the parameterless constructor. A
            // call with no arguments binds to the parameterless constructor rather than to this
            // one.
            if (bsp != null)
            {
                _bspPluginComm = bsp;
            }
        }

        #region public overrides
        /// <summary>
        /// Both batch flags return false, so the framework is told to use the per-request import
        /// and export entry points.
        /// </summary>
        public override bool BatchImportProcessing
        {
            get
            {
                return false;
            }
        }

        public override bool BatchExportProcessing
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the request, loads connection settings and checks the server by reading its
        /// version; it returns an empty response whose status list is whatever is still queued.
        /// </summary>
        public override XmlNode Connect(XmlNode xmlRequest)
        {
            string erpVersion;
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            // MaskSecrets logs a copy with password parameter values replaced, so the request that
            // is read below is left untouched.
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, MaskSecrets(xmlRequest)));
            SpireStructures.Log.Trace(string.Format(INTEGRATION_VERSION, Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            try
            {
                // Resets the filter and document fields before reading, so a value left over from
                // an earlier request cannot leak into this one. The list entry points reset the
                // filter and date fields; the others keep whatever a parameter does not overwrite.
                InitRequestParams();
                // Reading stores the configuration block in _configSettings, which
                // GetCommonConfigSettings reads next; swapping these two calls would leave host
                // and credentials from a previous Connect, or null on the first one.
                ReadRequestParams(xmlRequest);
                GetCommonConfigSettings();
                // A live GET on the status endpoint; if Spire is unreachable or rejects the
                // credentials, the exception is logged and rethrown, so Connect fails instead of
                // returning a response.
                erpVersion = GetERPVersion();
                SpireStructures.Log.Trace(string.Format(ERP_VERSION, erpVersion));
            }
            catch (Exception ex)
            {
                SpireStructures.Log.Exception(ex);
                throw ex;
            }
            // No callback is passed, so ResponseData stays empty and ResponseStatus holds only
            // entries left in the list.
            XmlNode response = WriteFrameworkResponseXml(xmlRequest, FrameworkXml.RESPONSE_DATA_MODE_XML, _responseStatusList, null);
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, response.OuterXml));
            return response;
        }

        /// <summary>
        /// Holds nothing to release; the connection values stay in the fields until the next
        /// Connect overwrites them.
        /// </summary>
        public override void Disconnect()
        {
        }

        /// <summary>
        /// Unlike the list entry points, import does not reset any request fields first, so filter
        /// and document values from an earlier request stay unless this request overwrites them.
        /// </summary>
        public override XmlNode ImportTransactions(XmlNode xmlRequest)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, MaskSecrets(xmlRequest)));
            XmlNode response;
            try
            {
                ReadRequestParams(xmlRequest);
                // doImportTxn writes the fetched documents into ResponseData and queues no status,
                // so ResponseStatus is empty unless entries are left over.
                response = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _responseStatusList, doImportTxn);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, response.OuterXml));
            return response;
        }

        /// <summary>
        /// Like import, export keeps earlier field values that this request does not overwrite,
        /// including the duplicate-PO flag and price mode until partner-level settings reload them.
        /// </summary>
        public override XmlNode ExportTransactions(XmlNode xmlRequest)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, MaskSecrets(xmlRequest)));
            XmlNode response;
            try
            {
                ReadRequestParams(xmlRequest);
                // doExportTxn queues the status entries that carry the new document's key; a
                // duplicate PO or a failed price check ends it early with only error entries.
                response = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _responseStatusList, doExportTxn);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, response.OuterXml));
            return response;
        }

        /// <summary>
        /// Resetting the filter fields first means only the MATCHNAME and DOCUMENTDATE parameters
        /// of this request shape the Spire query.
        /// </summary>
        public override XmlNode GetItemList(XmlNode xmlRequest)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, MaskSecrets(xmlRequest)));
            XmlNode response;
            try
            {
                InitFilterParams();
                ReadRequestParams(xmlRequest);
                response = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _responseStatusList, doGetItemList);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, response.OuterXml));
            return response;
        }

        public override XmlNode GetAddressList(XmlNode xmlRequest)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, MaskSecrets(xmlRequest)));
            XmlNode response;
            try
            {
                InitFilterParams();
                ReadRequestParams(xmlRequest);
                response = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _responseStatusList, doGetAddressList);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, response.OuterXml));
            return response;
        }

        /// <summary>
        /// Also called internally by CollectExistingTransactionData with a generated request, so a
        /// duplicate-PO check resets the filter fields and sets _documentType as a side effect.
        /// </summary>
        public override XmlNode GetTransactionList(XmlNode xmlRequest)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, MaskSecrets(xmlRequest)));
            XmlNode response;
            try
            {
                InitFilterParams();
                ReadRequestParams(xmlRequest);
                response = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _responseStatusList, doGetTransactionList);
            }
            catch (Exception ex)
            {
                SpireStructures.Log.Exception(ex);
                throw ex;
            }
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, response.OuterXml));
            return response;
        }

        public override XmlNode GetPartnerList(XmlNode xmlRequest)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, MaskSecrets(xmlRequest)));
            XmlNode response;
            try
            {
                InitFilterParams();
                ReadRequestParams(xmlRequest);
                response = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _responseStatusList, doGetPartnerList);
            }
            catch (Exception ex)
            {
                SpireStructures.Log.Exception(ex);
                throw ex;
            }
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, response.OuterXml));
            return response;
        }
        #endregion

        #region constants

        /// <summary>
        /// Format strings for Trace; {0} is the calling method name, {1} the masked request or the
        /// response body, and ERP_VERSION takes the version read from Spire.
        /// </summary>
        const string
            ERP_VERSION = "Spire version: {0}",
            INTEGRATION_VERSION = "Spire Integration version: {0}",
            REQUEST_STRING = "{0} Request : {1}",
            RESPONSE_STRING = "{0} Response : {1}";

        // Type of response status returned to EXE file
        enum StatusSeverity
        {
            /// <summary>
            /// Written into the StatusSeverity attribute by name through ToString, so renaming a
            /// member changes the text the framework receives.
            /// </summary>
            Success =   1,
            Info    =   2,
            Error   =   3,
            Warning =   4
        }

        /// <summary>
        /// One status entry queued for the response; WriteResponseStatusXml turns its fields into
        /// attributes of a Status element, choosing which ones by transactionStatusMode.
        /// </summary>
        struct ResponseStatus
        {
            internal StatusSeverity severity;
            internal string message;
            internal TransactionMode transactionStatusMode;
            internal string transactionType;
            internal string transactionKey;
            internal string transactionID;
            internal SpireStructures.SpireEndpoint endPoint;
            internal string index;

            /// <summary>
            /// Uses an empty key: its type is empty, so transactionKey becomes "00__0" (prefix 0
            /// formatted as 00, an empty number, id 0) while transactionType and transactionID stay
            /// empty.
            /// </summary>
            internal ResponseStatus(StatusSeverity statusSeverity, string message, SpireStructures.SpireEndpoint endPoint, TransactionMode transactionMode, string index = "")
                :this(statusSeverity, message, endPoint, transactionMode, new TransactionKey("", "", 0), index) { }

            internal ResponseStatus(StatusSeverity statusSeverity, string message, SpireStructures.SpireEndpoint endPoint, TransactionMode transactionMode, TransactionKey transactionKey, string index = "")
            {
                this.severity = statusSeverity;
                this.message = message;
                transactionStatusMode = transactionMode;
                // The key is flattened into strings here, so later changes to the TransactionKey
                // value are not seen by this entry.
                this.transactionType = transactionKey.transactionType;
                this.transactionKey = transactionKey.ToString();
                this.transactionID = transactionKey.transactionNum;
                this.endPoint = endPoint;
                this.index = index;
            }
        }

        /// <summary>
        /// PRICE_DIFFERENCE receives the (warehouse, part) tuple as {0}, which prints as "(MAIN,
        /// A100)" for warehouse MAIN and part A100, followed by the EDI and Spire prices.
        /// </summary>
        struct ErrorAndWarningMessages
        {
            internal const string
                TRANSACTION_KEY_INVALID = "The transaction key is unable to be parsed",
                TRANSACTION_TYPE_INVALID = "The transaction key is invalid",
                TRANSACTION_DATA_INVALID = "Existing transaction data could not be found",
                DUPLICATE_PURCHASE_ORDER_NUM = "Duplicate Purchase Order Number {0}",
                CUSTOMER_NUM_MISSING = "Customer ID not found",
                WAREHOUSE_MISSING = "A default warehouse code must be entered for 'Defaults' under Translations for this trading partner.",
                PART_MISSING = "Spire Part Number not found",
                PRICES_MISSING = "Existing pricing data could not be found",
                PRICE_DIFFERENCE = "Price Difference for Item: {0} EDI price: {1} Spire price: {2}.",
                EDI_PRICE_ASSIGN = "EDI price has been assigned.";
        }

        const string
            MSG_PARTNER_SYNC_SUCCESS = "Partner Sync Successful",
            MSG_ITEM_SYNC_SUCCESS = "Item Sync Successful",
            MSG_ADDRESS_SYNC_SUCCESS = "Address Sync Successful",
            MSG_TRANSACTION_SYNC_SUCCESS = "Transaction Sync Successful",
            MSG_EXPORT_SUCCESS = "Export Successful: Spire ID = {0}";
        #endregion

        #region XML
        /// <summary>
        /// ALL with Parameters gives "//Parameters", which matches anywhere in the owning document
        /// even when the selection starts from an inner node.
        /// </summary>
        struct XmlPath
        {
            internal const string
                ALL = "//{0}",
                CHILDREN = "/{0}",
                PARENT_CHILDREN = "{0}/{1}",

                TRANSACTIONTYPE_ATTRIBUTE = "@TransactionType",
                ALL_PARAMETER_USE_PARTNER_LEVEL = "//Parameter[@Name = 'UsePartnerLevelSettings']",
                ALL_PARAMETER_TRANSACTIONKEYS = "//Parameter[@Name = 'TransactionKey']",
                ALL_TRANSACTION_TRANSACTIONTYPE = "//Transaction/@TransactionType";
        }

        /// <summary>
        /// Element and attribute names of the framework request and response XML; the response
        /// built by WriteFrameworkResponseXml uses them in the order ResponseData, ResponseStatus.
        /// </summary>
        struct FrameworkXml
        {
            // Tags
            internal const string
                HEADER = "Header",
                RESULT = "Result",

                REQUEST_NODE = "TcBspFrameworkRequest",
                RESPONSE_NODE = "TcBspFrameworkResponse",
                REQUEST_SCHEMA = "RequestSchema",
                RESPONSE_SCHEMA = "ResponseSchema",
                REQUEST_DATA = "RequestData",
                
                PARAMETER = "Parameter",
                PARAMETERS = "Parameters",

                STATUSCODE_ATTRIBUTE = "StatusCode",
                STATUSSEVERITY_ATTRIBUTE = "StatusSeverity",
                STATUSMESSAGE_ATTRIBUTE = "StatusMessage",
                RESPONSE_STATUS_NODE = "ResponseStatus",
                RESPONSE_STATUS = "Status",
                RESPONSE_DATA_MODE_XML = "Xml",
                RESPONSE_DATA_NODE = "ResponseData",
                RESPONSE_DATA_MODE_ATTRIBUTE = "Mode",
                DOCUMENT_ELEMENT = "DocumentElement",
                LOCATION = "Location";

            internal const string
                STATUS_SEVERITY_INFORMATION = "Info",
                STATUS_SEVERITY_WARNING = "Warning",
                STATUS_SEVERITY_ERROR = "Error";
        }

        /// <summary>
        /// Parameter names as they look after ReadRequestParams removes spaces and uppercases them;
        /// for example "Spire Host" matches HOST.
        /// </summary>
        struct FrameworkParams
        {
            // Common
            internal const string
                COMPANY = "SPIRECOMPANY",
                USERNAME = "SPIREUSERNAME",
                PASSWORD = "SPIREPASSWORD",
                HOST = "SPIREHOST",
                USE_HTTP = "USEHTTP",
                USE_API_V1 = "USEAPIV1",
                DOCUMENT_TYPE = "DOCUMENTTYPE",
                MATCHNAME = "MATCHNAME",
                DOCUMENT_NUMBER = "DOCUMENTNUMBER",
                DOCUMENT_DATE = "DOCUMENTDATE",
                CHECK_DUP_PO_NUMBER = "CHECKDUPPONUMBER",
                PRICE_VERIFICATION = "PRICEVERIFICATION",
                PRINT_DETAILED = "PRINTDETAILED";

            /// <summary>
            /// Criteria values after the same normalization; NONE and any unknown value add no
            /// number condition in BuildFilterParameter.
            /// </summary>
            internal struct MatchCriteria
            {
                internal const string
                    NONE = "NONE",
                    STARTS_WITH = "STARTSWITH",
                    CONTAINS = "CONTAINS",
                    ENDS_WITH = "ENDSWITH",
                    RANGE = "RANGE";
            }

            /// <summary>
            /// Appended to MATCHNAME or DOCUMENTNUMBER, giving names such as
            /// DOCUMENTNUMBER.RANGEFROM that ReadRequestParams switches on.
            /// </summary>
            internal struct MatchSuffix
            {
                internal const string
                    CRITERIA = ".CRITERIA",
                    VALUE = ".VALUE",
                    RANGE_FROM = ".RANGEFROM",
                    RANGE_TO = ".RANGETO";
            }

            internal struct DateSuffix
            {
                internal const string
                    STARTDATE = ".STARTDATE",
                    ENDDATE = ".ENDDATE";
            }

            /// <summary>
            /// Matched verbatim against _priceVerification, which ReadRequestParams stores without
            /// normalizing, so case and spacing must be exact for a mode to apply.
            /// </summary>
            internal struct PriceVerification
            {
                internal const string
                VER_SPIRE_PRICE = "Assign the Spire Unit Price",
                VER_EDI_PRICE = "Assign the EDI Unit Price (Warning)",
                VER_VALIDATE = "Validate EDI/Spire Price (Error if Different)";
            }

            /// <summary>
            /// A parameter with this name holds nested configuration XML, which ReadRequestParams
            /// hands to ReadConfigData.
            /// </summary>
            internal const string FRAMEWORK_PARAM_CONFIGURATION = "CONFIGURATION";
        }

        /// <summary>
        /// JSON property names in Spire records; after ParseJSONToXML they are also the element
        /// names queried with XPath, so the case must match Spire's output exactly.
        /// </summary>
        struct SpireFields
        {
            internal const string
                // Record
                RECORDS = "records",
                ID = "id",
                WAREHOUSE = "whse",
                PART_NUMBER = "partNo",
                DESCRIPTION = "description",
                TYPE = "type",
                STATUS = "status",
                // Customer and address fields
                CUSTOMER = "customer",
                SHIP_CODE = "shipCode",
                ADDRESS = "address",
                ADDRESS_1 = "line1",
                ADDRESS_2 = "line2",
                CITY = "city",
                STATE = "provState",
                ZIP_CODE = "postalCode",
                COUNTRY = "country",
                CONTACTS = "contacts",
                CUSTOMER_NUMBER = "customerNo",
                NAME = "name",
                TOTAL_PRICE = "total",
                ORDER_DATE = "orderDate",
                INVOICE_DATE = "invoiceDate",
                SALES_ORDER_NUMBER = "orderNo",
                SALES_INVOICE_NUMBER = "invoiceNo",
                CUSTOMER_PO_NUMBER = "customerPO",
                // Pricing and Items
                PRICING = "pricing",
                SELL_PRICE = "sellPrice",
                ITEMS = "items",
                INVENTORY = "inventory",
                RETAIL_PRICE = "retailPrice",
                UNIT_PRICE = "unitPrice";
        }

        /// <summary>
        /// Normalized transaction type names shared by request parameters, filter building, partner
        /// settings and TransactionKey.
        /// </summary>
        struct TransactionType
        {
            internal const string
                PARTNER = "PARTNER",
                ITEM = "ITEM",
                ADDRESS = "ADDRESS",
                SALES_ORDER = "SALESORDER",
                SALES_INVOICE = "SALESINVOICE";

            /// <summary>
            /// Formatted with D2 as the first part of a key string: 1 becomes "01" and 2 becomes
            /// "02".
            /// </summary>
            internal enum TransactionTypeFrameworkKeyPrefix
            {
                SALES_ORDER = 01,
                SALES_INVOICE = 02
            }

            /// <summary>
            /// Document names passed with the customer number to RequestTransactionConfiguration
            /// and used as part of the partner-level cache key.
            /// </summary>
            internal struct ForPartnerLevelSettings
            {
                internal const string
                    SALES_ORDER = "Sales Order",
                    SALES_INVOICE = "Sales Invoice";
            }
        }

        /// <summary>
        /// The Mode attribute of ResponseData comes from Xml.ToString(), which is the text "Xml".
        /// </summary>
        enum XmlAttributeString
        {
            Xml,
            Native
        }

        /// <summary>
        /// Root element name ParseJSONToXML wraps a Spire record in by default; import locates the
        /// record by this name when adding the key and wrapper.
        /// </summary>
        struct XmlImport
        {
            // *************************************************
            // * This is the response will transactions will come *
            // * back through 
            // *************************************************
            internal const string
                //START IMPORT TRANSACTIONS
                TRANSACTION = "Transaction",
                RESULT = "Result";
            //END IMPORT TRANSACTIONS
        }

        struct XmlItemList
        {
            // *************************************************
            // * This is where default response from Spire.  
            // * The parameters are defined as: 
            // *     - ITEM is the containing response object
            // *     - NUM is the Item_Code response object per Item
            // *     - ID is the Item_ID response object per Item
            // *     - DESC is the Item_Code_Desc response object per Item
            // *************************************************
            internal const string
                //START ITEM LIST
                ITEM = "Item",
                TYPE = "ItemType",
                NUM = "ItemCode",
                ID = "ItemID",
                DESC = "ItemCodeDesc";
            //END ITEM LIST
        }

        struct XmlPartnerList
        {
            // *************************************************
            // * This is where default response from Spire will go for 
            // * if a trading partner call is made.  
            // * The parameters are defined as: 
            // *     - PARTNER is the containing response object
            // *     - NUM is the Customer_No response object per Partner
            // *     - ID is the Customer_ID response object per Partner
            // *     - NAME is the Customer_Name response object per Partner
            // *************************************************
            internal const string
                //START PARTNER LIST
                PARTNER = "Partner",
                NUM = "PartnerNo",
                ID = "PartnerID",
                NAME = "PartnerName";
            //END PARTNER LIST
        }

        struct XMLAddressList
        {
            // *************************************************
            // * This is where default response from Spire will go for 
            // * if a shipping location/trading partner call is made.  
            // * The parameters are defined as: 
            // *    - AD_CODE - code number in the shipping location object
            // *    - AD_NAME - name assigned to the location object
            // *    - AD_ADDRESS_1 - first line of the address assigned to the location object
            // *    - AD_ADDRESS_2 - second line of the address assigned to the location object
            // *    - AD_CITY - city assigned to the location object
            // *    - AD_STATE - province/state assigned to the location object
            // *    - AD_ZIP - postal code assigned to the location object
            // *    - AD_COUNTRY - country assigned to the location object
            // *************************************************
            internal const string
                SHIP_CODE = "ShipToCode",
                SHIP_NAME = "ShipToName",
                SHIP_ADDRESS_1 = "ShipToAddress1",
                SHIP_ADDRESS_2 = "ShipToAddress2",
                SHIP_CITY = "ShipToCity",
                SHIP_STATE = "ShipToState",
                SHIP_ZIP = "ShipToZipCode",
                SHIP_COUNTRY = "ShipToCountry";
        }

        struct XmlTransactionList
        {
            internal const string
                // *************************************************
                // * This is where default response from Spire.  
                // * The parameters are defined as: 
                // *     - TRANSACTIONS is the containing response object
                // *     - TYPE is the Transaction_Type response object per Item
                // *     - CUSTOMER is the Customer_Name response object per Item
                // *     - KEY is the Transaction_Key response object per Item
                // *     - ID is the Transaction_ID response object per Item
                // *     - DATE is the TransactionDate response object per Item
                // *     - AMOUNT is the TransactionAmount response object per Item
                // *     - ASSOC_DOC is the TransactionAssociatedDocNum response object per Item
                // *************************************************
                //START TRANSACTION LIST
                TRANSACTIONS = "Transactions",
                TYPE = "TransactionType",
                KEY = "TransactionKey",
                ID = "TransactionID",
                DATE = "TransactionDate",
                AMOUNT = "TransactionAmount",
                CUSTOMER = "CustomerName",
                ASSOC_DOC = "TransactionAssociatedDocNum";
            //END TRANSACTION LIST
        }

        /// <summary>
        /// Chooses which attributes WriteResponseStatusXml writes; an entry in None mode produces a
        /// Status element with no attributes at all.
        /// </summary>
        enum TransactionMode
        {
            None = 1,
            List = 2,
            Import = 3,
            Export = 4
        }
        #endregion

        #region private methods
        /// <summary>
        /// Builds a status endpoint with an empty company and reads the version property of the
        /// reply; a reply without that property makes ToString fail on the null token.
        /// </summary>
        private string GetERPVersion()
        {
            SpireStructures.SpireEndpoint endPoint = new SpireStructures.SpireEndpoint(_host, "status", "", "", _useHTTP, _useAPIV1);
            SpireStructures.Log.Trace(endPoint.Endpoint, _printDetailed);
            return SpireStructures.HttpRequests.Get(new NetworkCredential(_userName, _password), endPoint).GetValue("version").ToString();
        }

        // Returns the request XML with password parameters hidden so it can be logged
        private string MaskSecrets(XmlNode xmlRequest)
        {
            // Deep clone, so the masking below never alters the request that is read for
            // parameters afterwards.
            XmlNode copy = xmlRequest.CloneNode(true);
            foreach (XmlNode parm in copy.SelectNodes(".//" + FrameworkXml.PARAMETER))
            {
                XmlAttribute name = parm.Attributes == null ? null : parm.Attributes["Name"];
                // The name is normalized the same way ReadRequestParams does, so "Spire Password"
                // and "SPIREPASSWORD" are both masked; Parameter elements without attributes are
                // skipped.
                if (name != null && name.Value.Replace(" ", string.Empty).ToUpper() == FrameworkParams.PASSWORD)
                {
                    parm.InnerText = "********";
                }
            }
            return copy.OuterXml;
        }

        // Config node comes in the form: <Config><Parameters>... user/pass ... </Config></Parameters>            

        private void ReadConfigData(XmlNode xmlConfig)
        {
            // Get just the inner XML and then make it a document so we can pass it back and select it directly.
            XmlDocument tempXml = new XmlDocument();
            // The inner XML must have a single root element for LoadXml to succeed; a bare text
            // value or several sibling roots throw here.
            tempXml.LoadXml(xmlConfig.InnerXml);
            XmlNode parms = tempXml.SelectSingleNode(string.Format(XmlPath.ALL, FrameworkXml.PARAMETERS));
            // Recurses into ReadRequestParams; if the nested block's first parameter has Type
            // Configuration, this inner call is the one that stores it in _configSettings.
            ReadRequestParams(parms);
        }

        // Parameters come in the form of an array of this structure (for each parameter):
        // <Parameter Name="Config" Type="Parameter">something</Parameter>
        private void ReadRequestParams(XmlNode xmlRequest)
        {
            SpireStructures.Log.MethodStarted(MethodBase.GetCurrentMethod().Name);

            // Finds the first Parameters element anywhere in the document, not only below
            // xmlRequest; a request without one leaves all fields as they were.
            XmlNode xmlParms = xmlRequest.SelectSingleNode(string.Format(XmlPath.ALL, FrameworkXml.PARAMETERS));

            // These can potentially be null depending on the call we're making (e.g. get item)

            if (xmlParms == null)
            {
                return;
            }

            // If the "UsePartnerLevelSettings" is true, then we use partner level config settings instead
            try
            {
                // Returns without reading when UsePartnerLevelSettings is present and false. If
                // that parameter is missing, the null node throws, the empty catch swallows it and
                // reading goes on; text bool.Parse rejects is handled the same way.
                if (!bool.Parse(
                    xmlRequest.SelectSingleNode(XmlPath.ALL_PARAMETER_USE_PARTNER_LEVEL).InnerText))
                {
                    return;
                }
            }
            catch
            {

            }

            // If the first child has a type of "Configuration" then all of the config settings are there
            // because this is the first request
            
            if (xmlParms.HasChildNodes && xmlParms.FirstChild.Attributes["Type"] != null && xmlParms.FirstChild.Attributes["Type"].Value == "Configuration")
            {
                // Stores the whole Parameters block so GetCommonConfigSettings can read connection
                // values from it.
                _configSettings.Add(xmlParms.OuterXml);
            }

            // Get the values and any child values we need
            foreach (XmlNode child in xmlParms.ChildNodes)
            {
                // Each child node must be an element with Type and Name attributes; a missing
                // attribute throws a NullReferenceException that propagates to the entry point.
                string type = child.Attributes["Type"].Value;           // These are all "Parameter"
                string parmName = child.Attributes["Name"].Value;
                // InnerXml rather than InnerText, so a CONFIGURATION value keeps its markup for
                // ReadConfigData to load.
                string parmValue = child.InnerXml;
                // Example: "Match Name.Range From" becomes MATCHNAME.RANGEFROM and lands in
                // _matchFrom.
                parmName = parmName.Replace(" ",string.Empty).ToUpper();
                // Names that match no case are ignored, including the connection settings, which
                // are read only through _configSettings.
                switch (parmName)
                {
                    case FrameworkParams.DOCUMENT_TYPE:
                        _documentType = parmValue.Replace(" ", string.Empty).ToUpper();
                        break;
                    case FrameworkParams.MATCHNAME + FrameworkParams.MatchSuffix.CRITERIA:
                        _matchCriteria = parmValue.Replace(" ", string.Empty).ToUpper();
                        break;
                    case FrameworkParams.MATCHNAME + FrameworkParams.MatchSuffix.VALUE:
                        // The match value is uppercased but keeps its spaces; range bounds and
                        // dates keep their original case.
                        _matchValue = parmValue.ToUpper();
                        break;
                    case FrameworkParams.MATCHNAME + FrameworkParams.MatchSuffix.RANGE_FROM:
                        _matchFrom = parmValue;
                        break;
                    case FrameworkParams.MATCHNAME + FrameworkParams.MatchSuffix.RANGE_TO:
                        _matchTo = parmValue;
                        break;
                    case FrameworkParams.DOCUMENT_NUMBER + FrameworkParams.MatchSuffix.CRITERIA:
                        _matchCriteria = parmValue.Replace(" ", string.Empty).ToUpper();
                        break;
                    case FrameworkParams.DOCUMENT_NUMBER + FrameworkParams.MatchSuffix.VALUE:
                        _matchValue = parmValue.ToUpper();
                        break;
                    case FrameworkParams.DOCUMENT_NUMBER + FrameworkParams.MatchSuffix.RANGE_FROM:
                        _matchFrom = parmValue;
                        break;
                    case FrameworkParams.DOCUMENT_NUMBER + FrameworkParams.MatchSuffix.RANGE_TO:
                        _matchTo = parmValue;
                        break;
                    case FrameworkParams.DOCUMENT_DATE + FrameworkParams.DateSuffix.STARTDATE:
                        _documentStartDate = parmValue;
                        break;
                    case FrameworkParams.DOCUMENT_DATE + FrameworkParams.DateSuffix.ENDDATE:
                        _documentEndDate = parmValue;
                        break;
                    case FrameworkParams.FRAMEWORK_PARAM_CONFIGURATION:
                        ReadConfigData(child);
                        break;

                    case FrameworkParams.CHECK_DUP_PO_NUMBER:
                        // TryParse sets the flag to false on text it cannot parse, so an invalid
                        // value turns the duplicate check off.
                        bool.TryParse(parmValue, out _checkDuplicatePO);
                        break;
                    case FrameworkParams.PRICE_VERIFICATION:
                        _priceVerification = parmValue;
                        break;
                }
            }
        }

        /// <summary>
        /// Clears every filter, date and export option field; connection settings and the
        /// partner-level cache are kept.
        /// </summary>
        private void InitRequestParams()
        {
            _documentType = string.Empty;
            _matchCriteria = string.Empty;
            _matchValue = string.Empty;
            _matchFrom = string.Empty;
            _matchTo = string.Empty;
            _documentStartDate = string.Empty;
            _documentEndDate = string.Empty;
            _checkDuplicatePO = false;
            _priceVerification = string.Empty;
        }

        // The list entry points reset only the filter and date fields, so the duplicate-PO flag
        // and price-verification mode that an export has loaded stay for its VerifyPrice.
        private void InitFilterParams()
        {
            _matchCriteria = string.Empty;
            _matchValue = string.Empty;
            _matchFrom = string.Empty;
            _matchTo = string.Empty;
            _documentStartDate = string.Empty;
            _documentEndDate = string.Empty;
        }


        /// <summary>
        /// Must follow the ReadRequestParams call in Connect that stored the configuration block
        /// these values are read from. Company, credentials and host then feed every endpoint and
        /// SpireCredentials.
        /// </summary>
        private void GetCommonConfigSettings()
        {
            // This will make it easy to change the config values without having to change them by hand.

            _company = _configSettings.GetValue(FrameworkParams.COMPANY);
            _userName = _configSettings.GetValue(FrameworkParams.USERNAME);
            _password = _configSettings.GetValue(FrameworkParams.PASSWORD);
            _host = _configSettings.GetValue(FrameworkParams.HOST);
            _useHTTP = _configSettings.GetBoolValue(FrameworkParams.USE_HTTP, false);
            _useAPIV1 = _configSettings.GetBoolValue(FrameworkParams.USE_API_V1, false);
            _printDetailed = _configSettings.GetBoolValue(FrameworkParams.PRINT_DETAILED, false);
        }


        /// <summary>
        /// Order matters: the callback runs inside WriteResponseDataXml and queues its statuses, so
        /// WriteResponseStatusXml must come after it to include them. The XML is written to a
        /// memory stream and loaded back so callers receive an XmlNode.
        /// </summary>
        private XmlNode WriteFrameworkResponseXml(
            XmlNode xmlRequest,
            string sXmlAttr,
            List<ResponseStatus> lstResponseStatus,
            Action<XmlNode, XmlTextWriter> operation = null)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            XmlDocument responseDoc = new XmlDocument();
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
            writer.WriteStartElement(FrameworkXml.RESPONSE_NODE);
            WriteResponseDataXml(xmlRequest, writer, sXmlAttr, operation);
            WriteResponseStatusXml(xmlRequest, writer, lstResponseStatus);
            WriteSkipUpdateConfigurationNode(writer);
            writer.WriteEndElement();
            writer.Flush();
            // Rewinds the stream; without this Load would start at the end of the written data and
            // find no document.
            stream.Position = 0;
            responseDoc.Load(stream);

            SpireStructures.Log.MethodEnded(curMethodName);
            return responseDoc.DocumentElement;
        }


        /// <summary>
        /// The Mode attribute is written before the callback adds content, because an attribute can
        /// only follow the start tag directly.
        /// </summary>
        private void WriteResponseDataXml(
            XmlNode xmlRequest, 
            XmlTextWriter xmlWriter, 
            string sXmlAttr, 
            Action<XmlNode, XmlTextWriter> operation = null)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            xmlWriter.WriteStartElement(FrameworkXml.RESPONSE_DATA_NODE);
            xmlWriter.WriteAttributeString(FrameworkXml.RESPONSE_DATA_MODE_ATTRIBUTE, sXmlAttr);

            if (operation != null)
            {
                // If the callback throws, the exception leaves the writer mid-document and
                // propagates to the entry point's catch, so no partial response is returned.
                operation(xmlRequest, xmlWriter);
            }

            xmlWriter.WriteEndElement();
            SpireStructures.Log.MethodEnded(curMethodName);
        }


        /// <summary>
        /// StatusCode is 1 for list entries and 0 for import and export entries; import and export
        /// entries also get type, key, id, endpoint and index attributes when those are set.
        /// </summary>
        private void WriteResponseStatusXml(XmlNode xmlRequest, XmlTextWriter xmlWriter, List<ResponseStatus> lstResponseStatus)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            xmlWriter.WriteStartElement(FrameworkXml.RESPONSE_STATUS_NODE);
            foreach (ResponseStatus responseStatus in lstResponseStatus)
            {
                xmlWriter.WriteStartElement(FrameworkXml.RESPONSE_STATUS);
                switch (responseStatus.transactionStatusMode)
                {
                    case TransactionMode.List:
                        xmlWriter.WriteAttributeString(FrameworkXml.STATUSCODE_ATTRIBUTE, "1");
                        xmlWriter.WriteAttributeString(FrameworkXml.STATUSSEVERITY_ATTRIBUTE, responseStatus.severity.ToString());
                        xmlWriter.WriteAttributeString(FrameworkXml.STATUSMESSAGE_ATTRIBUTE, responseStatus.message);
                        break;
                    case TransactionMode.Import:
                    case TransactionMode.Export:
                        xmlWriter.WriteAttributeString(FrameworkXml.STATUSCODE_ATTRIBUTE, "0");
                        xmlWriter.WriteAttributeString(FrameworkXml.STATUSSEVERITY_ATTRIBUTE, responseStatus.severity.ToString());
                        xmlWriter.WriteAttributeString(FrameworkXml.STATUSMESSAGE_ATTRIBUTE, responseStatus.message);
                        if (!string.IsNullOrEmpty(responseStatus.transactionType))
                        {
                            xmlWriter.WriteAttributeString(XmlTransactionList.TYPE, responseStatus.transactionType);
                        }
                        // An entry built with the empty key still carries "00__0" here, since
                        // TransactionKey.ToString never returns an empty string.
                        if (!string.IsNullOrEmpty(responseStatus.transactionKey))
                        {
                            xmlWriter.WriteAttributeString(XmlTransactionList.KEY, responseStatus.transactionKey);
                        }
                        if (!string.IsNullOrEmpty(responseStatus.transactionID))
                        {
                            xmlWriter.WriteAttributeString(XmlTransactionList.ID, responseStatus.transactionID);
                        }
                        // Entries queued with a null endpoint, such as price and duplicate-PO
                        // errors, get no EndPoint attribute.
                        if (responseStatus.endPoint != null)
                        {
                            xmlWriter.WriteAttributeString("EndPoint", responseStatus.endPoint.Endpoint);
                        }
                        if (!string.IsNullOrEmpty(responseStatus.index))
                        {
                            xmlWriter.WriteAttributeString("Index", responseStatus.index);
                        }
                        break;
                }

                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();

            // Clearing here keeps statuses from carrying into the next response, and it also
            // empties the list when a nested GetTransactionList call writes its own response.
            lstResponseStatus.Clear();
            SpireStructures.Log.MethodEnded(curMethodName);
        }


        /// <summary>
        /// Written after ResponseStatus in every response built by WriteFrameworkResponseXml, with
        /// the value true.
        /// </summary>
        private void WriteSkipUpdateConfigurationNode(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("SkipUpdateConfiguration");
            xmlWriter.WriteValue(true);
            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// Writes an empty ResponseStatus element and replaces the list with a new one, so any
        /// statuses still queued are discarded without being written.
        /// </summary>
        private void WriteResponseStatusXml(XmlWriter writer)
        {
            writer.WriteStartElement(FrameworkXml.RESPONSE_STATUS_NODE);
            _responseStatusList = new List<ResponseStatus>(); // Clear it out to free up some memory
            writer.WriteEndElement();
        }
        #endregion

        #region Operation Methods

        /// <summary>
        /// Callback method to retrieve Item List
        /// </summary>
        /// <param name="xmlRequest"></param>
        /// <param name="xmlWriter"></param>
        private void doGetItemList(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);
            
            xmlWriter.WriteStartElement(FrameworkXml.DOCUMENT_ELEMENT);

            JObject jsonTransaction;
            // The extra path is built in a fixed order: item list path, the limit appended with
            // START_CHAR, then ordering by partNo and the filter, each appended with AND_CHAR.
            // BuildFilterParameter uses partNo for the number criteria.
            SpireStructures.SpireEndpoint endpoint = new SpireStructures.SpireEndpoint(
                _host,
                "",
                _company,
                ExtraPathOptions.ITEM_LIST +
                    string.Format(ExtraPathParameters.MAX_LIMIT, ExtraPathParameters.START_CHAR) +
                    string.Format(ExtraPathParameters.ORDER_BY, ExtraPathParameters.AND_CHAR, SpireFields.PART_NUMBER) +
                    string.Format(ExtraPathParameters.FILTER, ExtraPathParameters.AND_CHAR, BuildFilterParameter(TransactionType.ITEM)),
                _useHTTP,
                _useAPIV1);

            SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed); 
            // Any HTTP failure propagates out of the callback, so the whole request fails without
            // a status entry.
            jsonTransaction = SpireStructures.HttpRequests.Get(SpireCredentials, endpoint);

            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonTransaction.ToString(Formatting.None)), _printDetailed);
            XmlNode xmlTransaction = ParseJSONToXML(jsonTransaction);
            // Rows are written inside DocumentElement, one Item element per Spire record under
            // records.
            BuildItemListResponse(xmlTransaction, xmlWriter);

            xmlWriter.WriteEndElement();

            // Queued after the rows, so a success entry appears only when the query and conversion
            // both finished.
            _responseStatusList.Add(new ResponseStatus(StatusSeverity.Success, MSG_ITEM_SYNC_SUCCESS, endpoint, TransactionMode.List));
            
            SpireStructures.Log.MethodEnded(curMethodName);
        }

        /// <summary>
        /// Callback method to retrieve Partner List
        /// </summary>  
        /// <param name="xmlRequest"></param>
        /// <param name="xmlWriter"></param>
        private void doGetPartnerList(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            xmlWriter.WriteStartElement(FrameworkXml.DOCUMENT_ELEMENT);

            JObject jsonTransaction;
            // Uses the customer list, ordered and filtered by customerNo, and writes one Partner
            // row per customer.
            SpireStructures.SpireEndpoint endpoint = new SpireStructures.SpireEndpoint(
                _host,
                "",
                _company,
                ExtraPathOptions.CUSTOMER_LIST +
                    string.Format(ExtraPathParameters.MAX_LIMIT, ExtraPathParameters.START_CHAR) +
                    string.Format(ExtraPathParameters.ORDER_BY, ExtraPathParameters.AND_CHAR, SpireFields.CUSTOMER_NUMBER) +
                    string.Format(ExtraPathParameters.FILTER, ExtraPathParameters.AND_CHAR, BuildFilterParameter(TransactionType.PARTNER)), 
                _useHTTP, 
                _useAPIV1);

            SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed); 
            jsonTransaction = SpireStructures.HttpRequests.Get(SpireCredentials, endpoint);

            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonTransaction.ToString(Formatting.None)), _printDetailed);
            XmlNode xmlTransaction = ParseJSONToXML(jsonTransaction);
            BuildPartnerListResponse(xmlTransaction, xmlWriter);

            xmlWriter.WriteEndElement();

            _responseStatusList.Add(new ResponseStatus(StatusSeverity.Success, MSG_PARTNER_SYNC_SUCCESS, endpoint, TransactionMode.List));
            
            SpireStructures.Log.MethodEnded(curMethodName);
        }


        /// <summary>
        /// Callback method to retrieve Address List
        /// </summary>
        /// <param name="xmlRequest"></param>
        /// <param name="xmlWriter"></param>
        private void doGetAddressList(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            xmlWriter.WriteStartElement(FrameworkXml.DOCUMENT_ELEMENT);

            JObject jsonTransaction;
            // Queries the same customer list as the partner list; the difference lies in
            // BuildAddressListResponse, which also copies each customer's address fields.
            SpireStructures.SpireEndpoint endpoint = new SpireStructures.SpireEndpoint(
                _host,
                "",
                _company,
                ExtraPathOptions.CUSTOMER_LIST +
                    string.Format(ExtraPathParameters.MAX_LIMIT, ExtraPathParameters.START_CHAR) +
                    string.Format(ExtraPathParameters.ORDER_BY, ExtraPathParameters.AND_CHAR, SpireFields.CUSTOMER_NUMBER) +
                    string.Format(ExtraPathParameters.FILTER, ExtraPathParameters.AND_CHAR, BuildFilterParameter(TransactionType.ADDRESS)), 
                _useHTTP, 
                _useAPIV1);

            SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed); 
            jsonTransaction = SpireStructures.HttpRequests.Get(SpireCredentials, endpoint);

            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonTransaction.ToString(Formatting.None)), _printDetailed);
            XmlNode xmlTransaction = ParseJSONToXML(jsonTransaction);
            BuildAddressListResponse(xmlTransaction, xmlWriter);
            
            xmlWriter.WriteEndElement();

            _responseStatusList.Add(new ResponseStatus(StatusSeverity.Success, MSG_ADDRESS_SYNC_SUCCESS, endpoint, TransactionMode.List));

            SpireStructures.Log.MethodEnded(curMethodName);
        }


        /// <summary>
        /// Callback method to retrieve Transaction List
        /// </summary>
        /// <param name="xmlRequest"></param>
        /// <param name="xmlWriter"></param>
        private void doGetTransactionList(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            string typePrefix, key;
            // Only SALESORDER and SALESINVOICE are accepted; anything else, including an empty
            // _documentType, throws before any element is written.
            switch(_documentType)
            {
                case TransactionType.SALES_ORDER:
                    key = TransactionType.SALES_ORDER;
                    typePrefix = ExtraPathOptions.SALES_ORDERS +
                        string.Format(ExtraPathParameters.MAX_LIMIT, ExtraPathParameters.START_CHAR) +
                        string.Format(ExtraPathParameters.ORDER_BY, ExtraPathParameters.AND_CHAR, SpireFields.SALES_ORDER_NUMBER) +
                        string.Format(ExtraPathParameters.FILTER, ExtraPathParameters.AND_CHAR, BuildFilterParameter(key));
                    break;
                case TransactionType.SALES_INVOICE:
                    key = TransactionType.SALES_INVOICE;
                    typePrefix = ExtraPathOptions.SALES_INVOICES +
                        string.Format(ExtraPathParameters.MAX_LIMIT, ExtraPathParameters.START_CHAR) +
                        string.Format(ExtraPathParameters.ORDER_BY, ExtraPathParameters.AND_CHAR, SpireFields.SALES_INVOICE_NUMBER) +
                        string.Format(ExtraPathParameters.FILTER, ExtraPathParameters.AND_CHAR, BuildFilterParameter(key));
                    break;
                default:
                    throw new Exception(ErrorAndWarningMessages.TRANSACTION_TYPE_INVALID);
            }
                
            // The outer element and each row written by BuildTransactionListResponse are both
            // named Transactions; CollectExistingTransactionData depends on that nesting.
            xmlWriter.WriteStartElement(XmlTransactionList.TRANSACTIONS);

            JObject jsonTransaction;
            SpireStructures.SpireEndpoint endpoint = new SpireStructures.SpireEndpoint(
                _host,
                "",
                _company,
                typePrefix,
                _useHTTP,
                _useAPIV1);

            SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed); 
            jsonTransaction = SpireStructures.HttpRequests.Get(SpireCredentials, endpoint);

            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonTransaction.ToString(Formatting.None)), _printDetailed);
            XmlNode xmlTransaction = ParseJSONToXML(jsonTransaction);
            // key passes the transaction type so each row reads the number and date fields that
            // belong to it.
            BuildTransactionListResponse(xmlTransaction, xmlWriter, key);           

            xmlWriter.WriteEndElement();

            _responseStatusList.Add(new ResponseStatus(StatusSeverity.Success, MSG_TRANSACTION_SYNC_SUCCESS, endpoint, TransactionMode.List));

            SpireStructures.Log.MethodEnded(curMethodName);
        }


        private void doExportTxn(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            XmlNode xmlRequestSpire;
            // Stays null until the POST endpoint is built, so a duplicate-PO error carries no
            // EndPoint attribute.
            SpireStructures.SpireEndpoint endpoint = null;

            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);
            
            try
            {
                // The first Header element anywhere in the request is the document that is
                // checked, adjusted and sent to Spire.
                xmlRequestSpire = xmlRequest.SelectSingleNode(string.Format(XmlPath.ALL, FrameworkXml.HEADER));
            }
            catch
            {
                xmlRequestSpire = xmlRequest.SelectSingleNode(string.Format(XmlPath.ALL, SpireFields.RECORDS));
            }

            // Spire prefixes
            // sales/invoices/
            // sales/orders/

            // This function checks to see if all the required nodes defined in the mapping template are found
            String customerNumber;
            bool needsEmptyItem;
            try
            {
                // Throws with a readable message when the customer number or an item's warehouse
                // or part number is missing; needsEmptyItem comes back true when exactly one items
                // element exists.
                CheckForRequiredFields(xmlRequestSpire, out customerNumber, out needsEmptyItem);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            //start of creating custom order/invoice transaction
            string typePrefix;
            string typeValue;
            // The TransactionType attribute of the first Transaction element decides the Spire
            // path and the partner-level document name; a missing attribute throws a
            // NullReferenceException.
            string transactionType = xmlRequest.SelectSingleNode(XmlPath.ALL_TRANSACTION_TRANSACTIONTYPE).InnerText.Replace(" ",string.Empty).ToUpper();
            switch (transactionType)
            {
                case TransactionType.SALES_ORDER:
                    typePrefix = ExtraPathOptions.SALES_ORDERS;
                    typeValue = TransactionType.ForPartnerLevelSettings.SALES_ORDER;
                    break;
                case TransactionType.SALES_INVOICE:
                    typePrefix = ExtraPathOptions.SALES_INVOICES;
                    typeValue = TransactionType.ForPartnerLevelSettings.SALES_INVOICE;
                    break;
                default:
                    throw new Exception(ErrorAndWarningMessages.TRANSACTION_TYPE_INVALID);
            }

            // Must run before the duplicate and price checks, because it reloads the partner-level
            // parameters that set _checkDuplicatePO and _priceVerification for this customer and
            // document type.
            GetPartnerLevelConfigSettings(customerNumber, typeValue);

            string poNum;
            // The duplicate check calls GetTransactionList internally, which writes and clears
            // _responseStatusList; it runs before this export queues any status, so none is lost.
            if (!CheckDuplicatePO(xmlRequestSpire, transactionType, customerNumber, out poNum))
            {
                _responseStatusList.Add(new ResponseStatus(
                    StatusSeverity.Error, 
                    string.Format(ErrorAndWarningMessages.DUPLICATE_PURCHASE_ORDER_NUM, poNum), 
                    endpoint, 
                    TransactionMode.Export));
                return;
            } 

            // VerifyPrice queues its own entries; in validate mode a mismatch stops the export
            // here, before anything is posted.
            if (!VerifyPrice(xmlRequestSpire))
            {
                return;
            }

            // With a single items element Json.NET would write items as an object; a second, empty
            // items element makes it emit a JSON array instead.
            if (needsEmptyItem)
            {
                AddEmptyItem(xmlRequestSpire);
            }


            endpoint = new SpireStructures.SpireEndpoint(_host, "", _company, typePrefix, _useHTTP, _useAPIV1);
            SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed);

            // omitRootObject defaults to true, so the Header element name is dropped and its
            // children become the top-level JSON properties of the posted body.
            JObject jsonTransactionSpire = ParseXMLToJSON(xmlRequestSpire);
            SpireStructures.Log.Trace(string.Format(REQUEST_STRING, curMethodName, jsonTransactionSpire.ToString(Formatting.None)), _printDetailed);
            JObject jsonResponse = SpireStructures.HttpRequests.Post(
                SpireCredentials, 
                endpoint, 
                jsonTransactionSpire);
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonResponse.ToString(Formatting.None)), _printDetailed);

            // No information is returned in the JSON response so we have to do another GET to obtain the primary key...
            // Convert to XML as this contains the LOCATION
            XmlDocument xmlResponse = ParseJSONToXML(jsonResponse, string.Empty);

            // The POST reply, converted without a root name, is copied into ResponseData; Json.NET
            // needs that reply to have one top-level property to form the document element.
            xmlResponse.WriteTo(xmlWriter);

            // We have to use the location to figure out what the primary key of the data we just wrote is 
           
            string id = xmlResponse.SelectSingleNode(string.Format(XmlPath.ALL, FrameworkXml.LOCATION)).InnerText.Split('/').Last(); 
            // The id is the last path segment of the Location value, so a Location ending in
            // "/457" yields "457", and the GET reads that new document back.
            endpoint = new SpireStructures.SpireEndpoint(_host, "", _company, typePrefix + id, _useHTTP, _useAPIV1);
            SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed);
            jsonResponse = SpireStructures.HttpRequests.Get(SpireCredentials, endpoint);
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonResponse.ToString(Formatting.None)), _printDetailed);
            // orderNo holds the invoice number for invoices and the order number for orders.
            string orderNo = jsonResponse.GetValue(transactionType == TransactionType.SALES_INVOICE ? SpireFields.SALES_INVOICE_NUMBER : SpireFields.SALES_ORDER_NUMBER).ToString();

            // Example: type SALESORDER, number "0000123" and id 457 give the key string
            // "01_0000123_457" written on both status entries below.
            TransactionKey keyData = new TransactionKey(
                transactionType, orderNo, int.Parse(id));

            // we want to bind data in next step
            _responseStatusList.Add(new ResponseStatus(
                StatusSeverity.Warning, 
                string.Format(MSG_EXPORT_SUCCESS, orderNo), 
                endpoint, 
                TransactionMode.Export,
                keyData,
                "0"));

            // Info severity is needed to get a habitation key for binding data     
            _responseStatusList.Add(new ResponseStatus(
                StatusSeverity.Info, 
                string.Format(MSG_EXPORT_SUCCESS, orderNo), 
                endpoint, 
                TransactionMode.Export,
                keyData,
                "0"));

            SpireStructures.Log.MethodEnded(curMethodName);
        }


        private void doImportTxn(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            XmlNode xmlTransactionSpire;
            SpireStructures.SpireEndpoint endpoint = null;
            // Reassigned for every key; each key triggers its own GET and writes its own
            // Transaction document into ResponseData.
            TransactionKey keyData = new TransactionKey(); 
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);
            
            // Each child of the TransactionKey parameter is one key such as "01_0000123_457" with
            // a TransactionType attribute; without that parameter SelectSingleNode returns null
            // and the loop throws.
            foreach (XmlNode transactionKey in xmlRequest.SelectSingleNode(XmlPath.ALL_PARAMETER_TRANSACTIONKEYS).ChildNodes)
            {
                // Get transaction type and content from the incoming request <Parameter Name="TransactionKey">..</Parameter>                
                string typePrefix;
                string transactionType = transactionKey.SelectSingleNode(XmlPath.TRANSACTIONTYPE_ATTRIBUTE).InnerText.Replace(" ",string.Empty).ToUpper();
                // Only the number and id come from the key string; the type comes from the
                // attribute and the leading prefix of the key string is ignored.
                keyData = ParseTransactionKey(transactionType, transactionKey);
                switch (transactionType)
                {
                    case TransactionType.SALES_ORDER:
                        typePrefix = ExtraPathOptions.SALES_ORDERS;
                        break;
                    case TransactionType.SALES_INVOICE:
                        typePrefix = ExtraPathOptions.SALES_INVOICES;
                        break;
                    default:
                        throw new Exception(ErrorAndWarningMessages.TRANSACTION_TYPE_INVALID);
                }

                // The document is fetched by its numeric Spire id, the third part of the key.
                endpoint = new SpireStructures.SpireEndpoint(_host, "", _company, (typePrefix + keyData.id.ToString()), _useHTTP, _useAPIV1);
                SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed);

                JObject jsonTransactionSpire = SpireStructures.HttpRequests.Get(SpireCredentials, endpoint);
                SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonTransactionSpire.ToString(Formatting.None)), _printDetailed);
                // Converted under a Transaction root, which the next two calls look up by name.
                xmlTransactionSpire = ParseJSONToXML(jsonTransactionSpire);

                // Order matters: the key attributes are set on Transaction first, then its
                // children are moved under the type wrapper, which keeps the attributes on
                // Transaction itself.
                AddTransactionKeyToTransactionNode(xmlTransactionSpire, keyData);
                AddRequiredNodesToImportXml(xmlTransactionSpire, keyData.transactionType);

                xmlTransactionSpire.WriteTo(xmlWriter);                
            }

            SpireStructures.Log.MethodEnded(curMethodName);
        }
        #endregion

        #region Data access
        /// <summary>
        /// Asks the framework for the partner's configuration only when the account or document
        /// type differs from the previous call; otherwise it reselects the cached entry and reuses
        /// _config. Either way the XML is parsed again through ReadRequestParams, so its values
        /// apply only if its UsePartnerLevelSettings is true or absent.
        /// </summary>
        private void GetPartnerLevelConfigSettings(string acctId, string document)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);
            if (acctId != _lastAcctId || document != _lastTxnType)
            {
                _config = _bspPluginComm.RequestTransactionConfiguration(acctId, document);
                SpireStructures.Log.Trace(curMethodName + "; " + acctId + ";" + document + ";" + _config);
                _configSettings.Add(_config, acctId, document);
                _lastAcctId = acctId;
                _lastTxnType = document;
            }
            else
            {
                _configSettings.SetIndex(acctId, document);
            }
            XmlDocument xmlConfig = new XmlDocument();
            // LoadXml throws if the returned configuration is empty or not well-formed XML, which
            // ends the export.
            xmlConfig.LoadXml(_config);
            ReadRequestParams(xmlConfig);
            SpireStructures.Log.MethodEnded(curMethodName);
        }
        #endregion

        #region helpers
        // Delegate pattern to add filter functionality easier in the future
        private delegate bool StringFilterType(string @string);

        // Returns true always for string based filters (e.g. no filter)
        private bool None(string @string)
        {
            return true;
        }
        
        /// <summary>
        /// The string predicates compare against the uppercased _matchValue and are case-sensitive;
        /// FilterResponse is the only method that uses them.
        /// </summary>
        private bool StartsWith(string @string)
        {
            return @string.StartsWith(_matchValue);
        }

        private bool EndsWith(string @string)
        {
            return @string.EndsWith(_matchValue);
        }

        private bool Contains(string @string)
        {
            return @string.Contains(_matchValue);
        }
 
        /// <summary>
        /// Both bounds are inclusive and either may be empty; with neither set nothing matches.
        /// Comparison is by string, so with bounds "100" and "200" the value "1500" also passes, as
        /// it sorts between them.
        /// </summary>
        private bool Range(string @string)
        {
            bool exists = false;
            if (!string.IsNullOrEmpty(_matchFrom) && !string.IsNullOrEmpty(_matchTo))
            {
                exists = @string.CompareTo(_matchFrom) >= 0;
                if (exists)
                {
                    exists = @string.CompareTo(_matchTo) <= 0;
                }
            }
            else if (!string.IsNullOrEmpty(_matchFrom))
            {
                exists = @string.CompareTo(_matchFrom) >= 0;
            }
            else if (!string.IsNullOrEmpty(_matchTo))
            {
                exists = @string.CompareTo(_matchTo) <= 0;
            }
            return exists;
        }
        
        /// <summary>
        /// Both dates go through DateTime.Parse with the current culture, and text it cannot read
        /// throws. The start bound is inclusive, as is the end bound in EndDate.
        /// </summary>
        private bool StartDate(string @string)
        {
            DateTime newDateStart = DateTime.Parse(_documentStartDate);
            if (DateTime.Compare(DateTime.Parse(@string), newDateStart) < 0)
            {
                return false;
            }
            return true;
        }

        private bool EndDate(string @string)
        {
            DateTime newDateEnd = DateTime.Parse(_documentEndDate);
            if (DateTime.Compare(DateTime.Parse(@string), newDateEnd) > 0)
            {
                return false;
            }
            return true;
        }       

        // Builds a filter param to pass to Spire for each entity's filters
        private string BuildFilterParameter(string transactionType)
        {
            // Build the list of conditions needed (AND only)
            List<string[]> filterConditions = new List<string[]>();
            string filterparams = string.Empty;
            bool hasCondition = false;

            // Field names are wrapped in quotes to form the field part of each condition: ITEM
            // uses partNo, PARTNER and ADDRESS use customerNo, and the sales types also set their
            // date field.
            string filterField = "\"", dateField = "\"";

            switch(transactionType)
            {
                case TransactionType.ITEM:
                    filterField += SpireFields.PART_NUMBER;  
                    break;
                case TransactionType.PARTNER:
                case TransactionType.ADDRESS:
                    filterField += SpireFields.CUSTOMER_NUMBER;  
                    break;
                case TransactionType.SALES_INVOICE:
                    filterField += SpireFields.SALES_INVOICE_NUMBER;
                    dateField += SpireFields.INVOICE_DATE;
                    break;
                case TransactionType.SALES_ORDER:
                    filterField += SpireFields.SALES_ORDER_NUMBER;
                    dateField += SpireFields.ORDER_DATE;
                    break;
                default:
                    filterField = "";
                    break;
            }
            filterField += "\"";
            dateField += "\"";

            // Values are quoted the same way; _matchValue is already uppercased by
            // ReadRequestParams.
            string filterValue = "\"" + _matchValue + "\"", filterFrom = "\"" + _matchFrom + "\"", filterTo = "\"" + _matchTo + "\"", 
                filterCriteria = _matchCriteria;

            string
                filterStart = "\"" + _documentStartDate + "\"", 
                filterEnd = "\"" + _documentEndDate + "\""; 

            switch(filterCriteria)
            {
                case FrameworkParams.MatchCriteria.STARTS_WITH:
                    // Example: value AB gives "AB", and inserting before the closing quote gives
                    // "AB%25"; %25 is a URL-encoded percent sign, so the LIKE pattern matches
                    // numbers starting with AB.
                    filterConditions.Add(new string[] { filterField, filterValue.Insert(filterValue.Length - 1, "%25"), "LIKE" }); 
                    hasCondition = true;
                    break;
                case FrameworkParams.MatchCriteria.ENDS_WITH:
                    // Inserting after the opening quote gives "%25AB", a LIKE pattern for numbers
                    // ending in AB.
                    filterConditions.Add(new string[] { filterField, filterValue.Insert(1, "%25"), "LIKE" }); 
                    hasCondition = true;
                    break;
                case FrameworkParams.MatchCriteria.CONTAINS:
                    filterConditions.Add(new string[] { filterField, filterValue, "CONTAINS" }); 
                    hasCondition = true;
                    break;
                // RANGE adds a condition for each bound that is set: a from value of 100 alone
                // gives one GREATER_THAN_EQUAL condition, and both bounds give two, making the
                // range inclusive at both ends.
                case FrameworkParams.MatchCriteria.RANGE:
                    if (!string.IsNullOrEmpty(_matchFrom))
                    {
                        filterConditions.Add(new string[] { filterField, filterFrom, "GREATER_THAN_EQUAL" });
                    }
                    if (!string.IsNullOrEmpty(_matchTo))
                    {
                        filterConditions.Add(new string[] { filterField, filterTo, "LESS_THAN_EQUAL" });   
                    }
                    hasCondition = hasCondition | !string.IsNullOrEmpty(_matchFrom) | !string.IsNullOrEmpty(_matchTo);
                    break;
            }

            // Date bounds are added whatever the criteria is, including NONE, as long as they are
            // not blank.
            if (!string.IsNullOrWhiteSpace(_documentStartDate))
            {
                filterConditions.Add(new string[] { dateField, filterStart, "GREATER_THAN_EQUAL" });
            }
            if (!string.IsNullOrWhiteSpace(_documentEndDate))
            {
                filterConditions.Add(new string[] { dateField, filterEnd, "LESS_THAN_EQUAL" });
            }

            if (filterConditions != null)
            {
                filterparams = SpireStructures.SpireEndpoint.ExtraPathParameters.GetCompleteFilter(filterConditions);
            }

            return filterparams;
        }

        // Builds a filter param to pass to Spire matching any of the given values
        private string BuildFilterParameterOr(string filterField, List<string> valueList)
        {
            List<string[]> filterConditions = new List<string[]>();
            string filterparams = string.Empty;

            filterField = "\"" + filterField + "\"";
            
            // No values means no filter, and the caller then appends an empty filter value. One
            // value gets an empty operator, while several each get OR, so parts A1 and B2 give two
            // OR conditions on partNo.
            if (valueList.Count == 0)
            {
                return string.Empty;
            }
            else if (valueList.Count == 1)
            {
                filterConditions.Add(new string[] { filterField, "\"" + valueList[0] + "\"", "" }); 
            }
            else
            {
                for (int index = 0; index < valueList.Count; index++)
                {
                    filterConditions.Add(new string[] { filterField, "\"" + valueList[index] + "\"", "OR" }); 
                }   
            }

            if (filterConditions != null)
            {
                filterparams = SpireStructures.SpireEndpoint.ExtraPathParameters.GetCompleteFilter(filterConditions);
            }

            return filterparams;
        }

        /// <summary>
        /// Client-side counterpart of BuildFilterParameter: it picks the record field to test from
        /// the transaction type, one predicate for the match criteria and up to two for the dates.
        /// </summary>
        [Obsolete("Replaced by BuildFilterParameter(), but left in code in case a filter is needed that is not capable by Spire API")]
        private XmlNode FilterResponse(XmlNode transactionXml, string transactionType)
        {
            XmlNode returnValue = transactionXml.Clone();
            XmlNodeList itemNodes = transactionXml.SelectNodes(string.Format(XmlPath.ALL, SpireFields.RECORDS));
            List<StringFilterType> filterList = new List<StringFilterType>();
            List<StringFilterType> filterList2 = new List<StringFilterType>();
            string filterParam;
            string filterParam2 = "";
            switch(transactionType)
            {
                case TransactionType.ITEM:
                    filterParam = SpireFields.PART_NUMBER;  
                    break;
                case TransactionType.PARTNER:
                case TransactionType.ADDRESS:
                    filterParam = SpireFields.CUSTOMER_NUMBER;  
                    break;
                case TransactionType.SALES_INVOICE:
                    filterParam = SpireFields.SALES_INVOICE_NUMBER;  
                    filterParam2 = SpireFields.INVOICE_DATE;
                    break;
                case TransactionType.SALES_ORDER:
                    filterParam = SpireFields.SALES_ORDER_NUMBER;  
                    filterParam2 = SpireFields.ORDER_DATE;
                    break;
                default:
                    filterParam = "";
                    break;
            }

            switch(_matchCriteria)
            {
                case FrameworkParams.MatchCriteria.STARTS_WITH:
                    filterList.Add(StartsWith);
                    break;
                case FrameworkParams.MatchCriteria.ENDS_WITH:
                    filterList.Add(EndsWith);
                    break;
                case FrameworkParams.MatchCriteria.CONTAINS:
                    filterList.Add(Contains);
                    break;
                case FrameworkParams.MatchCriteria.RANGE:
                    filterList.Add(Range);
                    break;
                default:
                    filterList.Add(None);
                    break;
            }

            if (!string.IsNullOrWhiteSpace(_documentStartDate))
            {
                filterList2.Add(StartDate);
            }
            if (!string.IsNullOrWhiteSpace(_documentEndDate))
            {
                filterList2.Add(EndDate);
            }

            // Walks the records from last to first; a record is removed at the first predicate it
            // fails, and the date predicates run only when the number predicate passed.
            for (int i = itemNodes.Count - 1 ; i >= 0; i--)
            {
                // This stops on the first condidition the item doesn't meet!
                bool removed = false;
                foreach (StringFilterType filter in filterList)
                {
                    if (!filter(itemNodes[i][filterParam].InnerText))
                    {
                        itemNodes[i].ParentNode.RemoveChild(itemNodes[i]);
                        removed = true;
                        break;
                    }
                }
                if (removed)
                {
                    continue;
                }
                foreach (StringFilterType filter in filterList2)
                {
                    if (!filter(itemNodes[i][filterParam2].InnerText))
                    {
                        itemNodes[i].ParentNode.RemoveChild(itemNodes[i]);
                        break;
                    }
                }
            }

            return returnValue;
        }
        #endregion

        #region transaction converters
        /// <summary>
        /// id and partNo are required: a missing or non-numeric one throws out of the callback and
        /// fails the whole list. type and description are optional and default to empty text.
        /// </summary>
        private void BuildItemListResponse(XmlNode transactionXml, XmlWriter xmlWriter)
        {
            XmlNodeList itemNodes = transactionXml.SelectNodes(string.Format(XmlPath.ALL, SpireFields.RECORDS));

            foreach (XmlNode xmlItem in itemNodes)
            {
                string itemNum = "";
                int itemID = 0;
                string itemType = "";
                string itemCodeDesc = "";
                
                try
                {
                    itemID = int.Parse(xmlItem.SelectSingleNode(SpireFields.ID).InnerText);
                    itemNum = xmlItem.SelectSingleNode(SpireFields.PART_NUMBER).InnerText;                    
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                try
                {
                    itemType = xmlItem.SelectSingleNode(SpireFields.TYPE).InnerText;
                }
                catch
                {

                }

                try
                {
                    itemCodeDesc = xmlItem.SelectSingleNode(SpireFields.DESCRIPTION).InnerText;
                }
                catch
                {

                }

                // Each record becomes an Item element with ItemType, ItemID, ItemCode and
                // ItemCodeDesc children, written in that order.
                xmlWriter.WriteStartElement(XmlItemList.ITEM);

                xmlWriter.WriteStartElement(XmlItemList.TYPE);
                xmlWriter.WriteValue(itemType);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlItemList.ID);
                xmlWriter.WriteValue(itemID);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlItemList.NUM);
                xmlWriter.WriteValue(itemNum);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlItemList.DESC);
                xmlWriter.WriteValue(itemCodeDesc);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// id and customerNo are required and a missing one fails the whole list; name is optional
        /// and defaults to empty text.
        /// </summary>
        private void BuildPartnerListResponse(XmlNode transactionXml, XmlWriter xmlWriter)
        {
            XmlNodeList partnerNodes = transactionXml.SelectNodes(string.Format(XmlPath.ALL, SpireFields.RECORDS));

            foreach (XmlNode xmlPartner in partnerNodes)
            {
                string partnerNumber = ""; 
                int partnerID = 0;
                string partnerName = "";
                
                try
                {
                    partnerID = int.Parse(xmlPartner.SelectSingleNode(SpireFields.ID).InnerText);
                    partnerNumber = xmlPartner.SelectSingleNode(SpireFields.CUSTOMER_NUMBER).InnerText;
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                try
                {
                    partnerName = xmlPartner.SelectSingleNode(SpireFields.NAME).InnerText;
                }
                catch
                {

                }

                xmlWriter.WriteStartElement(XmlPartnerList.PARTNER);

                xmlWriter.WriteStartElement(XmlPartnerList.NUM);
                xmlWriter.WriteValue(partnerNumber);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlPartnerList.ID);
                xmlWriter.WriteValue(partnerID);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlPartnerList.NAME);
                xmlWriter.WriteValue(partnerName);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
            }
        }
        
        /// <summary>
        /// If a customer has no address element, xmlAddress is null and every shipping field stays
        /// empty, since each lookup throws into its empty catch.
        /// </summary>
        private void BuildAddressListResponse(XmlNode transactionXml, XmlWriter xmlWriter)
        {
            XmlNodeList partnerNodes = transactionXml.SelectNodes(string.Format(XmlPath.ALL, SpireFields.RECORDS));

            foreach (XmlNode xmlPartner in partnerNodes)
            {
                string partnerNumber = ""; 
                int partnerID = 0;
                string customerName = "";
                string addressCode = "";
                string addressName = "";
                string addressLine1 = "";
                string addressLine2 = "";
                string addressCity = "";
                string addressState = "";
                string addressZip = "";
                string addressCountry = "";
                XmlNode xmlAddress = xmlPartner.SelectSingleNode(SpireFields.ADDRESS);

                try
                {
                    partnerID = int.Parse(xmlPartner.SelectSingleNode(SpireFields.ID).InnerText);
                    partnerNumber = xmlPartner.SelectSingleNode(SpireFields.CUSTOMER_NUMBER).InnerText;
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                try
                {
                    customerName = xmlPartner.SelectSingleNode(SpireFields.NAME).InnerText;
                }
                catch
                {

                }

                // Now get the shipping details
                try
                {
                    addressCode = xmlAddress.SelectSingleNode(SpireFields.SHIP_CODE).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    // The ship-to name is the first name found under address/contacts.
                    addressName = xmlAddress.SelectSingleNode(SpireFields.CONTACTS + string.Format(XmlPath.CHILDREN, SpireFields.NAME)).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    addressLine1 = xmlAddress.SelectSingleNode(SpireFields.ADDRESS_1).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    addressLine2 = xmlAddress.SelectSingleNode(SpireFields.ADDRESS_2).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    addressCity = xmlAddress.SelectSingleNode(SpireFields.CITY).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    addressState = xmlAddress.SelectSingleNode(SpireFields.STATE).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    addressZip = xmlAddress.SelectSingleNode(SpireFields.ZIP_CODE).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    addressCountry = xmlAddress.SelectSingleNode(SpireFields.COUNTRY).InnerText;
                }
                catch
                {
                    
                }

                // Rows reuse the Partner element with its three fields, then add the eight ShipTo
                // fields in a fixed order.
                xmlWriter.WriteStartElement(XmlPartnerList.PARTNER);

                xmlWriter.WriteStartElement(XmlPartnerList.NUM);
                xmlWriter.WriteValue(partnerNumber);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlPartnerList.ID);
                xmlWriter.WriteValue(partnerID);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlPartnerList.NAME);
                xmlWriter.WriteValue(customerName);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_CODE);
                xmlWriter.WriteValue(addressCode);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_NAME);
                xmlWriter.WriteValue(addressName);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_ADDRESS_1);
                xmlWriter.WriteValue(addressLine1);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_ADDRESS_2);
                xmlWriter.WriteValue(addressLine2);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_CITY);
                xmlWriter.WriteValue(addressCity);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_STATE);
                xmlWriter.WriteValue(addressState);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_ZIP);
                xmlWriter.WriteValue(addressZip);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XMLAddressList.SHIP_COUNTRY);
                xmlWriter.WriteValue(addressCountry);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Each record needs its id and the number field of the given type, and the key string is
        /// built from them; for example invoice INV7 with id 88 gives "02_INV7_88".
        /// </summary>
        private void BuildTransactionListResponse(XmlNode transactionXml, XmlWriter xmlWriter, string transactionType)
        {
            XmlNodeList transactionNodes = transactionXml.SelectNodes(string.Format(XmlPath.ALL, SpireFields.RECORDS));

            foreach (XmlNode xmlTransaction in transactionNodes)
            {
                string transactionKey = "";
                string transactionNum = "";
                int id = 0;
                string customerName = "";
                string customerPONum = "";
                string transactionTotalAmount = ""; 
                string transactionDate = "";
                string transactionAssociatedDocNum = "";
                string dateID = "";
                
                try
                {
                    id = int.Parse(xmlTransaction.SelectSingleNode(SpireFields.ID).InnerText);
                    switch(transactionType)
                    {
                        case TransactionType.SALES_INVOICE:
                            transactionNum = xmlTransaction.SelectSingleNode(SpireFields.SALES_INVOICE_NUMBER).InnerText;
                            dateID = SpireFields.INVOICE_DATE;
                            break;
                        case TransactionType.SALES_ORDER:
                            transactionNum = xmlTransaction.SelectSingleNode(SpireFields.SALES_ORDER_NUMBER).InnerText;
                            dateID = SpireFields.ORDER_DATE;
                            break;
                        default:
                            throw new Exception(ErrorAndWarningMessages.TRANSACTION_TYPE_INVALID);
                    }
                    TransactionKey key = new TransactionKey(transactionType, transactionNum, id);
                    transactionKey = key.ToString();
                }
                catch(Exception ex)
                {
                    throw ex;
                }

                try
                {
                    // CustomerName is filled from customer/customerNo rather than a name;
                    // CheckDuplicatePO compares this value with the export's customer number.
                    customerName = xmlTransaction.SelectSingleNode(SpireFields.CUSTOMER + string.Format(XmlPath.CHILDREN, SpireFields.CUSTOMER_NUMBER)).InnerText;
                }
                catch
                {
                    
                }

                try
                {
                    customerPONum = xmlTransaction.SelectSingleNode(SpireFields.CUSTOMER_PO_NUMBER).InnerText;
                }
                catch
                {

                }

                try
                {
                    transactionTotalAmount = xmlTransaction.SelectSingleNode(SpireFields.TOTAL_PRICE).InnerText;
                }
                catch
                {

                }

                try
                {
                    transactionDate = xmlTransaction.SelectSingleNode(dateID).InnerText;
                }
                catch
                {

                }

                try
                {
                    // orderNo is read for both types; on an order record it repeats the document's
                    // own number.
                    transactionAssociatedDocNum = xmlTransaction.SelectSingleNode(SpireFields.SALES_ORDER_NUMBER).InnerText;
                }
                catch
                {

                }

                xmlWriter.WriteStartElement(XmlTransactionList.TRANSACTIONS);

                xmlWriter.WriteStartElement(XmlTransactionList.TYPE);
                xmlWriter.WriteValue(transactionType);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlTransactionList.CUSTOMER);
                xmlWriter.WriteValue(customerName);
                xmlWriter.WriteEndElement();

                // The PO number and numeric id are written under their Spire field names, which is
                // where CollectExistingTransactionData reads them.
                xmlWriter.WriteStartElement(SpireFields.CUSTOMER_PO_NUMBER);
                xmlWriter.WriteValue(customerPONum);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(SpireFields.ID);
                xmlWriter.WriteValue(id);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlTransactionList.KEY);
                xmlWriter.WriteValue(transactionKey);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlTransactionList.ID);
                xmlWriter.WriteValue(transactionNum);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlTransactionList.AMOUNT);
                xmlWriter.WriteValue(transactionTotalAmount);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlTransactionList.DATE);
                xmlWriter.WriteValue(transactionDate);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement(XmlTransactionList.ASSOC_DOC);
                xmlWriter.WriteValue(transactionAssociatedDocNum);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Parses every child's text as a key of the given type; any malformed child throws
        /// TRANSACTION_KEY_INVALID and no list is returned.
        /// </summary>
        private List<TransactionKey> ParseTransactionKeys(string transactionType, XmlNode xmlTransactionKeys)
        {
            List<TransactionKey> keys = new List<TransactionKey>();
            foreach (XmlNode child in xmlTransactionKeys.ChildNodes)
            {
                TransactionKey key = new TransactionKey(transactionType, child.InnerText);
                keys.Add(key);
            }
            return keys;
        }

        private TransactionKey ParseTransactionKey(string transactionType, XmlNode xmlTransactionKey)
        {
            return new TransactionKey(transactionType, xmlTransactionKey.InnerText);
        }
            
        /// <summary>
        /// Reuses the public GetTransactionList with a generated request naming only the document
        /// type, so no match or date filter applies. Returns Spire id mapped to (customer number,
        /// PO); any failure, including a repeated id, is logged and replaced by
        /// TRANSACTION_DATA_INVALID.
        /// </summary>
        private Dictionary<int, Tuple<string, string>> CollectExistingTransactionData(string transactionType)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            Dictionary<int, Tuple<string, string>> transactionList = new Dictionary<int, Tuple<string, string>>();
            try
            {
                XmlNode reqTxn = GenerateTransactionSyncRequestXml(transactionType);
                XmlNode resTxn = GetTransactionList(reqTxn);

                // The path is //Transactions/Transactions, selecting the rows under the outer
                // element of the list response.
                foreach (XmlNode transaction in resTxn.SelectNodes(string.Format(XmlPath.ALL, XmlTransactionList.TRANSACTIONS) + string.Format(XmlPath.CHILDREN, XmlTransactionList.TRANSACTIONS)))
                {
                    int id = int.Parse(transaction.SelectSingleNode(SpireFields.ID).InnerText);
                    string customer = transaction.SelectSingleNode(XmlTransactionList.CUSTOMER).InnerText;
                    // A row without a customerPO element maps to an empty PO;
                    // BuildTransactionListResponse writes one for every row.
                    string po = transaction.SelectSingleNode(SpireFields.CUSTOMER_PO_NUMBER) != null ? transaction.SelectSingleNode(SpireFields.CUSTOMER_PO_NUMBER).InnerText : "";
                    transactionList.Add(id, new Tuple<string, string>(customer, po));
                }
            }
            catch (Exception ex)
            {
                SpireStructures.Log.Exception(ex);
                throw new Exception(ErrorAndWarningMessages.TRANSACTION_DATA_INVALID);
            }
            SpireStructures.Log.MethodEnded(curMethodName);
            return transactionList;
        }

        /// <summary>
        /// Generates a request XML to call export transactions with
        /// </summary>
        /// <param name="transactionType">
        /// SALESORDER or SALESINVOICE
        /// </param>
        /// <returns></returns>
        private XmlNode GenerateTransactionSyncRequestXml(string transactionType)
        {
            // The generated Parameter has Type Transaction and no UsePartnerLevelSettings, so
            // ReadRequestParams skips the configuration branch and only reads DOCUMENTTYPE into
            // _documentType.
            XmlDocument xmlRequest = new XmlDocument();
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
            writer.WriteStartElement(FrameworkXml.REQUEST_NODE);

            writer.WriteStartElement(FrameworkXml.REQUEST_SCHEMA);
            writer.WriteEndElement();

            writer.WriteStartElement(FrameworkXml.RESPONSE_SCHEMA);
            writer.WriteEndElement();

            writer.WriteStartElement(FrameworkXml.REQUEST_DATA);
            writer.WriteAttributeString(FrameworkXml.RESPONSE_DATA_MODE_ATTRIBUTE, FrameworkXml.RESPONSE_DATA_MODE_XML);

            writer.WriteStartElement(FrameworkXml.PARAMETERS);
            writer.WriteStartElement(FrameworkXml.PARAMETER);
            writer.WriteAttributeString("Type", "Transaction");
            writer.WriteAttributeString("Name", FrameworkParams.DOCUMENT_TYPE);
            writer.WriteString(transactionType);
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.Flush();
            stream.Position = 0;
            xmlRequest.Load(stream);
            return xmlRequest;
        }
        #endregion

        #region handling transactions
        private bool IsContained<T>(T newVal, T[] existingVals) where T : IComparable
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);

            bool isContainedInExisting = true;

            if (newVal == null || (newVal is string && string.IsNullOrEmpty(newVal.ToString())))
                return isContainedInExisting;
            
            foreach(T existingVal in existingVals)
            {
                if(existingVal.CompareTo(newVal) == 0)
                    isContainedInExisting = false;
            }

            SpireStructures.Log.MethodEnded(curMethodName);
            return isContainedInExisting;
        }

        /// <summary>
        /// Sets TransactionKey and TransactionID attributes on the first Transaction element,
        /// replacing any of the same name; a document without a Transaction element throws.
        /// </summary>
        private void AddTransactionKeyToTransactionNode(XmlNode responseNode, TransactionKey key)
        {
            XmlNode result = responseNode.SelectSingleNode(string.Format(XmlPath.ALL, XmlImport.TRANSACTION));
            XmlAttribute transactionKey = result.OwnerDocument.CreateAttribute(XmlTransactionList.KEY);
            transactionKey.Value = key.ToString();
            result.Attributes.SetNamedItem(transactionKey);

            XmlAttribute transactionID = result.OwnerDocument.CreateAttribute(XmlTransactionList.ID);
            transactionID.Value = key.transactionNum.ToString();
            result.Attributes.SetNamedItem(transactionID);
        }

        /// <summary>
        /// Moves every child of Transaction into a new Result element nested in an element named
        /// after the transaction type. Example: a Transaction holding id and orderNo becomes
        /// Transaction/SALESORDER/Result/id and Transaction/SALESORDER/Result/orderNo, with the key
        /// attributes still on Transaction.
        /// </summary>
        private void AddRequiredNodesToImportXml(XmlNode responseNode, string transactionNodeName)
        {
            XmlNode result = responseNode.SelectSingleNode(string.Format(XmlPath.ALL, XmlImport.TRANSACTION));
            // The type name must be a valid XML element name; SALESORDER and SALESINVOICE are.
            XmlElement transaction = result.OwnerDocument.CreateElement(transactionNodeName);
            XmlElement response = result.OwnerDocument.CreateElement(XmlImport.RESULT);

            // Moving from the last child backwards with PrependChild keeps the original order, and
            // removing nodes from the end keeps the lower indexes valid.
            for (int i = result.ChildNodes.Count - 1; i >= 0; i--)
            {
                response.PrependChild(result.ChildNodes[i]);
            }

            transaction.AppendChild(response);
            result.AppendChild(transaction);
        }

        /// <summary>
        /// Returns false when the incoming customerPO matches a PO on an existing document for the
        /// same customer number. The check runs only when CHECKDUPPONUMBER is true. If the request
        /// has no customerPO, poNum stays empty and is no duplicate.
        /// </summary>
        private bool CheckDuplicatePO(XmlNode xmlRequestSpire, string transactionType, string customerNumber, out string poNum)
        {
            SpireStructures.Log.MethodStarted(MethodBase.GetCurrentMethod().Name);
            poNum = string.Empty;
            if (_checkDuplicatePO)
            {
                List<string> po = new List<string>();
                // Keeps existing documents whose customer number equals the export's; the
                // comparison is exact and case-sensitive, as is the PO match below.
                foreach (Tuple<string, string> entry in CollectExistingTransactionData(transactionType).Values.Where(x => x.Item1 == customerNumber))
                {
                    po.Add(entry.Item2);
                }
                try
                {
                    // A missing customerPO throws into the empty catch and leaves poNum empty,
                    // which counts as no duplicate.
                    poNum = xmlRequestSpire.SelectSingleNode(SpireFields.CUSTOMER_PO_NUMBER).InnerText;
                }
                catch
                {
                    
                }
                if (!string.IsNullOrEmpty(poNum) && po.Contains(poNum))
                {
                    return false;
                }
            }
            return true;
        }

        private void CheckForRequiredFields(XmlNode xmlRequest, out string customerNumber, out bool needsEmptyItem)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);
            needsEmptyItem = false;
            try
            {
                // customerNumber comes from customer/customerNo directly under the node being
                // sent; without it the export stops with CUSTOMER_NUM_MISSING.
                customerNumber = xmlRequest.SelectSingleNode(SpireFields.CUSTOMER + string.Format(XmlPath.CHILDREN, SpireFields.CUSTOMER_NUMBER)).InnerText;
            }
            catch
            {
                throw new Exception(ErrorAndWarningMessages.CUSTOMER_NUM_MISSING);
            }
            // Relative path: only items elements directly under the sent node are counted and
            // checked.
            XmlNodeList itemsNode = xmlRequest.SelectNodes(SpireFields.ITEMS);
            if (itemsNode.Count == 1)
            {
                needsEmptyItem = true;
            }
            foreach (XmlNode eachItem in itemsNode)
            {
                // Blank items elements, such as the one AddEmptyItem inserts, are not checked.
                if (!string.IsNullOrWhiteSpace(eachItem.InnerText))
                {
                    try
                    {
                        // The value is read only so that an absent element raises a
                        // NullReferenceException, which the catch turns into a message the user
                        // can act on.
                        eachItem.SelectSingleNode(SpireFields.INVENTORY + string.Format(XmlPath.CHILDREN, SpireFields.WAREHOUSE)).InnerText.ToString();
                    }
                    catch
                    {
                        throw new Exception(ErrorAndWarningMessages.WAREHOUSE_MISSING);
                    }
                    try
                    {
                        eachItem.SelectSingleNode(SpireFields.INVENTORY + string.Format(XmlPath.CHILDREN, SpireFields.PART_NUMBER)).InnerText.ToString();
                    }
                    catch
                    {
                        throw new Exception(ErrorAndWarningMessages.PART_MISSING);
                    }
                }
            }
            SpireStructures.Log.MethodEnded(curMethodName);
        }

        /// <summary>
        /// Collects the EDI price per (warehouse, part) from the request, asks Spire for all listed
        /// parts in one OR-filtered query, keys Spire's first sellPrice the same way, then applies
        /// the configured mode to each EDI line. A repeated (warehouse, part) pair or a missing
        /// field ends in PRICES_MISSING.
        /// </summary>
        private bool VerifyPrice(XmlNode xmlRequest)
        {
            string curMethodName = MethodBase.GetCurrentMethod().Name;
            SpireStructures.Log.MethodStarted(curMethodName);
            bool CanProceed = true;
            Dictionary<Tuple<string, string>, string> existingEDIPrice = new Dictionary<Tuple<string, string>, string>();
            Dictionary<Tuple<string, string>, string> existingSpirePrice = new Dictionary<Tuple<string, string>, string>();

            // get all price from EDI transaction
            XmlNodeList itemsNode = xmlRequest.SelectNodes(string.Format(XmlPath.ALL, string.Format(XmlPath.PARENT_CHILDREN, FrameworkXml.HEADER, SpireFields.ITEMS)));
            try
            {
                foreach (XmlNode eachItem in itemsNode)
                {
                    if (!string.IsNullOrWhiteSpace(eachItem.InnerText))
                    {
                        string warehouse = eachItem.SelectSingleNode(string.Format(XmlPath.PARENT_CHILDREN, SpireFields.INVENTORY, SpireFields.WAREHOUSE)).InnerText;
                        string partNum = eachItem.SelectSingleNode(string.Format(XmlPath.PARENT_CHILDREN, SpireFields.INVENTORY, SpireFields.PART_NUMBER)).InnerText;
                        // Only the first retailPrice counts; an item without one stores null as
                        // its EDI price.
                        List<string> prices = eachItem.SelectNodes(SpireFields.RETAIL_PRICE).Cast<XmlNode>().Select(node => { return node.InnerText; }).ToList();
                        existingEDIPrice.Add(new Tuple<string, string>(warehouse, partNum), prices.FirstOrDefault());
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(ErrorAndWarningMessages.PRICES_MISSING + ": " + e.Message);
            }

            // Call Spire to get prices from all Items
            SpireStructures.SpireEndpoint endpoint = new SpireStructures.SpireEndpoint(
                _host, "",
                _company,
                ExtraPathOptions.ITEM_LIST + string.Format(ExtraPathParameters.MAX_LIMIT, ExtraPathParameters.START_CHAR) +
                    string.Format(ExtraPathParameters.FILTER, ExtraPathParameters.AND_CHAR, BuildFilterParameterOr(SpireFields.PART_NUMBER, existingEDIPrice.Keys.Select(x => x.Item2).ToList())),
                _useHTTP,
                _useAPIV1);
            SpireStructures.Log.Trace(endpoint.Endpoint, _printDetailed);
            var jsonTransaction = SpireStructures.HttpRequests.Get(SpireCredentials, endpoint);
            SpireStructures.Log.Trace(string.Format(RESPONSE_STRING, curMethodName, jsonTransaction.ToString(Formatting.None)), _printDetailed);
            XmlNodeList itemNodes = ParseJSONToXML(jsonTransaction).SelectNodes(string.Format(XmlPath.ALL, SpireFields.RECORDS));

            // parse from JSON
            try
            {
                foreach (XmlNode item in itemNodes)
                {
                    string warehouse = item.SelectSingleNode(SpireFields.WAREHOUSE).InnerText;
                    string partNum = item.SelectSingleNode(SpireFields.PART_NUMBER).InnerText;
                    List<string> prices = item.SelectNodes(string.Format(XmlPath.PARENT_CHILDREN, SpireFields.PRICING, SpireFields.SELL_PRICE)).Cast<XmlNode>().Select(node => node.InnerText).ToList();
                    // First() throws when a Spire record has no pricing/sellPrice, and the catch
                    // turns that into PRICES_MISSING.
                    existingSpirePrice.Add(new Tuple<string, string>(warehouse, partNum), prices.First());
                }
            }
            catch (Exception e)
            {
                throw new Exception(ErrorAndWarningMessages.PRICES_MISSING + ": " + e.Message);
            }
            
            // comparing EDI price and Spire price
            foreach (var ediPrice in existingEDIPrice)
            {
                // Tuple equality compares warehouse and part by value; an EDI line with no Spire
                // match gets a null Spire price.
                var spirePrice = new KeyValuePair<Tuple<string, string>, string>(ediPrice.Key, existingSpirePrice.Where(spireItem => spireItem.Key.Equals(ediPrice.Key)).FirstOrDefault().Value);

                switch (_priceVerification)
                {
                    case FrameworkParams.PriceVerification.VER_VALIDATE:
                        // Prices are compared as text, so "10.00" and "10.0" count as different.
                        // The break leaves only the switch; the CanProceed check below stops the
                        // loop after the first mismatch.
                        if (ediPrice.Value != spirePrice.Value)
                        {
                            _responseStatusList.Add(new ResponseStatus(
                                StatusSeverity.Error, 
                                string.Format(ErrorAndWarningMessages.PRICE_DIFFERENCE, ediPrice.Key, ediPrice.Value, spirePrice.Value), 
                                null, 
                                TransactionMode.Export));
                            CanProceed = false;
                            break;
                        }

                        break;
                    case FrameworkParams.PriceVerification.VER_SPIRE_PRICE:
                        // Overwrites retailPrice and unitPrice, creating them when absent, on
                        // every items element whose part number matches, whatever its warehouse.
                        foreach (XmlNode eachItem in itemsNode)
                        {
                            if (!string.IsNullOrWhiteSpace(eachItem.InnerText)
                                && eachItem.SelectSingleNode(string.Format(XmlPath.PARENT_CHILDREN, SpireFields.INVENTORY, SpireFields.PART_NUMBER)).InnerText == spirePrice.Key.Item2)
                            {
                                if (eachItem.SelectSingleNode(SpireFields.RETAIL_PRICE) != null)
                                {
                                    eachItem.SelectSingleNode(SpireFields.RETAIL_PRICE).InnerText = spirePrice.Value;
                                }
                                else
                                {
                                    XmlElement retailPrice = eachItem.OwnerDocument.CreateElement(SpireFields.RETAIL_PRICE);
                                    retailPrice.InnerText = spirePrice.Value;
                                    eachItem.AppendChild(retailPrice);
                                }
                                if (eachItem.SelectSingleNode(SpireFields.UNIT_PRICE) != null)
                                {
                                    eachItem.SelectSingleNode(SpireFields.UNIT_PRICE).InnerText = spirePrice.Value;
                                }
                                else
                                {
                                    XmlElement unitPrice = eachItem.OwnerDocument.CreateElement(SpireFields.UNIT_PRICE);
                                    unitPrice.InnerText = spirePrice.Value;
                                    eachItem.AppendChild(unitPrice);
                                }
                            }
                        }
                        break;
                    case FrameworkParams.PriceVerification.VER_EDI_PRICE:
                        // A mismatch only produces a warning; the EDI prices stay as they are and
                        // the export continues.
                        if (ediPrice.Value != spirePrice.Value)
                        {
                            _responseStatusList.Add(new ResponseStatus(
                                StatusSeverity.Warning, 
                                string.Format(ErrorAndWarningMessages.PRICE_DIFFERENCE, ediPrice.Key, ediPrice.Value, spirePrice.Value) +
                                " " + ErrorAndWarningMessages.EDI_PRICE_ASSIGN, 
                                null, 
                                TransactionMode.Export));
                        }
                        break;
                }
                if (!CanProceed)
                {
                    break;
                }
            }
            return CanProceed;
        }

        /// <summary>
        /// Inserts the empty items element after the last Header/items element found in the
        /// document; that element must be a direct child of xmlRequest for InsertAfter to accept
        /// it.
        /// </summary>
        private void AddEmptyItem(XmlNode xmlRequest)
        {
            SpireStructures.Log.MethodStarted(MethodBase.GetCurrentMethod().Name);
            XmlNodeList itemsNode = xmlRequest.SelectNodes(string.Format(XmlPath.ALL, string.Format(XmlPath.PARENT_CHILDREN, FrameworkXml.HEADER, SpireFields.ITEMS)));
            XmlElement empty = xmlRequest.OwnerDocument.CreateElement(SpireFields.ITEMS);
            xmlRequest.InsertAfter(empty, itemsNode[itemsNode.Count - 1]);
        }
        #endregion


        /// <summary>
        /// Framework key in the form prefix_number_id; for example sales order 0000123 with Spire
        /// id 457 becomes "01_0000123_457".
        /// </summary>
        internal struct TransactionKey
        {
            char delimiter;
            internal string transactionType;
            internal string transactionNum;
            internal int id;

            internal TransactionKey(string transactionType, string transactionNum, int id)
            {
                this.delimiter = '_';
                this.transactionType = transactionType;
                this.transactionNum = transactionNum;
                this.id = id;
            }

            /// <summary>
            /// Parses a key string: the second part is the document number and the third the Spire
            /// id, while the first part is ignored and the type comes from the argument. Fewer than
            /// three parts or a non-numeric id throw TRANSACTION_KEY_INVALID.
            /// </summary>
            internal TransactionKey(string transactionType, string transactionKeyString)
            {
                delimiter = '_';
                string[] transactionKeyData = transactionKeyString.Split(delimiter);
                try
                {
                    this.transactionType = transactionType;
                    this.transactionNum = transactionKeyData[1];
                    this.id = Int32.Parse(transactionKeyData[2]);
                }
                catch
                {
                    throw new Exception(ErrorAndWarningMessages.TRANSACTION_KEY_INVALID);
                }
            }

            public override string ToString()
            {
                // Types other than the two sales types keep prefix 0, which formats as "00".
                int key = 0;
                switch (this.transactionType)
                {
                    case TransactionType.SALES_ORDER:
                        key = (int)TransactionType.TransactionTypeFrameworkKeyPrefix.SALES_ORDER;
                        break;
                    case TransactionType.SALES_INVOICE:
                        key = (int)TransactionType.TransactionTypeFrameworkKeyPrefix.SALES_INVOICE;
                        break;
                }

                return key.ToString("D2") + delimiter + this.transactionNum + delimiter + this.id.ToString();
            } 
        }
        #region converters
        /// <summary>
        /// With a root name, the JSON object's properties become children of that element; with a
        /// blank name Json.NET needs a single top-level property to serve as the document element.
        /// </summary>
        public XmlDocument ParseJSONToXML(JObject jsonTransaction, string rootNodeName = XmlImport.TRANSACTION)
        {
            if (string.IsNullOrWhiteSpace(rootNodeName))
            {
                return JsonConvert.DeserializeXmlNode(jsonTransaction.ToString());
            }
            else
            {
                return JsonConvert.DeserializeXmlNode(jsonTransaction.ToString(), rootNodeName);
            }
        }

        /// <summary>
        /// omitRootObject true drops the outer element name, so a Header node's children become the
        /// top-level JSON properties.
        /// </summary>
        public JObject ParseXMLToJSON(XmlNode xmlTransaction, bool omitRootObject = true)
        {
            return JObject.Parse(JsonConvert.SerializeXmlNode(xmlTransaction, Formatting.None, omitRootObject));
        }
        #endregion
    }
}
