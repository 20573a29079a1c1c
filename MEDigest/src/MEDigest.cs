/*
 * Holds the data shapes and SQL text behind a spam report, plus a parser that pulls a bare address
 * out of a recipient string and a trace logger. SqlDigestQueries supplies parameterised SQL that
 * counts processed mail and spam per plugin over a date range for local or non-local users, and
 * lists spam rows. SQLProcess, AdminParams and UserParams carry the query text, dates, user id and
 * locality flag such queries take. RECIPIENT with HEADERS, TOTALS, FILTER and MAIL forms an
 * XmlSerializer tree for one recipient, and Resources reads localized strings under the same names
 * as the HEADERS properties. SpamItem strips characters XML cannot hold, and REPORTDB, declared
 * outside the namespace, names two database kinds.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;

namespace MEDigest
{
   /// <summary>
   /// Numbers the anti-spam checks with explicit values that are not contiguous, since 16 is
   /// followed by 30, so they cannot be used as dense array indexes. The SQL below filters on
   /// meces_spam.pluginid = 13, which is the value of ANTI_SPOOFING.
   /// </summary>
   public enum ANTISPAM
   {
        BLACK_LIST_A = 1,
        HEADER_CHECKING = 2,
        KEYWORD_CHECKING = 3,
        BAYESIAN = 4,
        IP_DNSBLOCKLIST = 5,
        SPF = 6,
        DIRECTORY_HARVESTING = 7,
        URI_BLOCKLIST = 8,
        NEW_SENDERS = 9,
        ANTI_PHISPHING = 10,
        SPAMRAZER = 11,
        GREY_LIST = 12,
        ANTI_SPOOFING = 13,
        BLACK_LIST_B = 14,
        PERSONAL_WHITELIST = 15,
        IP_BLOCKLIST = 16,
        LANGUAGE_DETECTION = 30
   }

    /// <summary>
    /// Bundles one query's text with the values and flags for its parameters. IsLocalRequired
    /// starts true and the other two flags start false. UserId starts at -1, and both dates start
    /// at the local time of construction, so a caller that needs a real range sets both FromDate
    /// and ToDate.
    /// </summary>
    public class SQLProcess
    {
        private string query = string.Empty;
        private bool isUserIdRequired;
        private bool isPeriodRequired;
        private bool isLocalRequired = true;
        private int userId = -1;
        private DateTime fromDate = DateTime.Now;
        private DateTime toDate = DateTime.Now;

        public string Query
        {
            get { return query; }
            set { query = value; }
        }

        public bool IsUserIdRequired
        {
            get { return isUserIdRequired; }
            set { isUserIdRequired = value; }
        }

        public bool IsLocalRequired
        {
            get { return isLocalRequired; }
            set { isLocalRequired = value; }
        }

        public int UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public bool IsPeriodRequired
        {
            get { return isPeriodRequired; }
            set { isPeriodRequired = value; }
        }

        public DateTime FromDate
        {
            get { return fromDate; }
            set { fromDate = value; }
        }

        public DateTime ToDate
        {
            get { return toDate; }
            set { toDate = value; }
        }
    }
    
    /// <summary>
    /// Class containing extract email address algorithm. 
    /// </summary>
    [Serializable]
    public class EmailHelper
    {
        /// <summary>
        /// Exception from the most recent ExtractEmailAddress call on this instance. It is reset to
        /// null at the start of each call, so it only describes the call just made.
        /// </summary>
        Exception m_exception = null;

        /// <summary>
        /// Returns any exception caught
        /// </summary>
        /// <returns></returns>
        public Exception GetException()
        {
            return m_exception;
        }

        /// <summary>
        /// Parser states: POSSIBLEEMAILADDRESS covers text outside angle brackets (a bare address
        /// or a display name), EMAILADDRESS covers text after '&lt;', and QUOTEDSTRING covers text
        /// between double quotes, where the punctuation rules are suspended.
        /// </summary>
        private enum EXTRACT_STATE
        {
            ES_POSSIBLEEMAILADDRESS = 0,
            ES_EMAILADDRESS = 1,
            ES_QUOTEDSTRING = 2
        };

        /// <summary>
        /// Extract an address from a text. 
        /// </summary>
        /// <param name="sFullRecipient">A recipient address e.g. John Doe &lt;jd@domain.example&gt;</param>
        /// <returns>A recipient address e.g. jd@domain.example</returns>
        public string ExtractEmailAddress(string sFullRecipient)
        {
            // Cleared first so a failure from an earlier call does not linger after a successful
            // one.
            m_exception = null;

            // Null and empty input return an empty string without raising, the same result as an
            // address that fails to parse.
            if (string.IsNullOrEmpty(sFullRecipient))
            {
                return string.Empty;
            }

            try
            {
                string sAddress = "";
                char chCurrent, chPrevious = ' ';
                int nPos = 0;
                bool bStop = false, bAddressExtracted = false;
                // eStateBackup remembers the state to return to when a quoted string closes, so
                // quotes may appear both in a display name and inside brackets.
                EXTRACT_STATE eState = EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS, eStateBackup = EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS;
                // bSpacesFound only records spaces seen outside brackets and quotes, and bAtFound
                // only records an '@' seen outside quotes.
                bool bDotFound = false, bSpacesFound = false, bAtFound = false;
                string sSpecialCharsInLocalPart = "!#$%&'*+-/=?^_`{|}~.";

                for (nPos = 0; nPos < sFullRecipient.Length && !bAddressExtracted && !bStop; nPos++)
                {
                    chCurrent = sFullRecipient[nPos];

                    switch (chCurrent)
                    {
                        case '"':
                            // A quote inside a quoted string closes it and restores the state
                            // saved when it opened.
                            if (eState == EXTRACT_STATE.ES_QUOTEDSTRING)
                            {
                                eState = eStateBackup;
                            }
                            else
                            {
                                // An opening quote after the '@' rejects the input, so quoting is
                                // only accepted before the domain.
                                if (bAtFound)
                                {
                                    bStop = true;
                                }
                                else
                                {
                                    eStateBackup = eState;
                                    eState = EXTRACT_STATE.ES_QUOTEDSTRING;
                                }
                            }
                            // The quote characters themselves are kept in the result. For example,
                            // the input "a b"@c.example keeps its quotes, and its space does not
                            // count as an outside space because it was read in the quoted state.
                            sAddress += chCurrent;
                            break;

                        case '<':

                            switch (eState)
                            {
                                // The first '<' outside quotes discards everything read so far
                                // (the display name) and clears the space and '@' flags, so spaces
                                // in the name do not reject the address.
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    sAddress = "";
                                    bSpacesFound = false;
                                    bAtFound = false;
                                    eState = EXTRACT_STATE.ES_EMAILADDRESS;
                                    break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // A second '<' inside the brackets rejects the input.
                                    bStop = true;
                                    break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    sAddress += chCurrent;
                                    break;
                            }
                            break;

                        case '>':

                            switch (eState)
                            {
                                // A '>' without a preceding '<' rejects the input.
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    bStop = true;
                                    break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // The closing bracket completes the address, and the loop
                                    // condition then ends the scan.
                                    bStop = false;
                                    bAddressExtracted = true;
                                    break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    sAddress += chCurrent;
                                    break;
                            }
                            break;

                        case '@':

                            // Only an '@' outside quotes counts, and a second one rejects the
                            // input. Inside quotes an '@' is kept as plain text.
                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    if (bAtFound)
                                    {
                                        bStop = true;
                                    }
                                    else
                                    {
                                        bAtFound = true;
                                    }
                                    break;
                            }
                            // The '@' is appended in every state, including a rejecting one,
                            // because the result is emptied later whenever bStop is set.
                            sAddress += chCurrent;
                            break;

                        case '.':

                            if ((eState != EXTRACT_STATE.ES_QUOTEDSTRING && chPrevious == '.') || 
                                (eState != EXTRACT_STATE.ES_QUOTEDSTRING && chPrevious == '@') ||
                                nPos == 0 || nPos == sFullRecipient.Length-1)
                            {
                                bStop = true;
                            }
                            else
                            {
                                sAddress += chCurrent;
                            }

                            break;

                        case ' ':
                            // A space is kept inside quotes. Outside brackets it is kept but
                            // flagged, which rejects a bare address unless a later '<' resets the
                            // flag. Inside brackets a space rejects the input.
                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    sAddress += chCurrent;
                                    break;
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    sAddress += chCurrent;
                                    bSpacesFound = true;
                                    break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    bStop = true;
                                    break;
                            }
                            break;

                        default:

                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:	// Expects firstname <email>
                                case EXTRACT_STATE.ES_EMAILADDRESS:		// Expects <email>
                                    // Outside quotes, ASCII letters and digits are kept.
                                    if ((chCurrent >= 'a' && chCurrent <= 'z') ||
                                        (chCurrent >= 'A' && chCurrent <= 'Z') ||
                                        (chCurrent >= '0' && chCurrent <= '9'))
                                    {
                                        sAddress += chCurrent;

                                        if (bDotFound)
                                        {
                                            bDotFound = !bDotFound;
                                        }

                                    }
                                    else if (sSpecialCharsInLocalPart.IndexOf(chCurrent) != -1)
                                    {
                                        sAddress += chCurrent;

                                        if (chCurrent == '.')
                                        {
                                            if (!bDotFound)
                                            {
                                                bDotFound = true;
                                            }
                                            else
                                            {
                                                bStop = true;
                                            }
                                        }
                                        else
                                        {
                                            if (bDotFound)
                                            {
                                                bDotFound = !bDotFound;
                                            }
                                        }

                                    }
                                    else
                                    {
                                        bStop = true;
                                    }
                                    break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    // Inside quotes every character is kept without checking.
                                    sAddress += chCurrent;
                                    break;
                            }
                            break;
                    }

                    // chPrevious holds the raw previous character, whatever state it was read in,
                    // for the dot rules above.
                    chPrevious = chCurrent;

                }

                // Final verdict: any rejection, a space outside brackets and quotes, no '@'
                // outside quotes, or an unclosed quote yields an empty string instead of a partial
                // address.
                if (bStop || bSpacesFound || !bAtFound || eState == EXTRACT_STATE.ES_QUOTEDSTRING)
                {
                    sAddress = string.Empty;
                }

                return sAddress;
            }
            catch (Exception ex)
            {
                // A caught exception is stored for GetException and reported as an empty result,
                // so a caller that only tests for an empty string cannot tell a failure from a
                // rejection.
                m_exception = ex;
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Create and parse log
    /// </summary>
    static class Log
    {
        #region Constants
        /// <summary>
        /// Category passed with every message, so trace listeners can tell these entries apart from
        /// other trace output.
        /// </summary>
        private const string LOG_NAME = "SpamDigest";
        #endregion

        #region SaveToLog

        ///<summary>
        /// Writes messages to the trace output
        ///</summary>
        public static void SaveToLog(string strLogText)
        {
            // Goes through System.Diagnostics.Trace, so where the text lands depends on the
            // listeners configured for the process. The call is compiled only when the TRACE
            // symbol is defined.
            Trace.WriteLine(strLogText, LOG_NAME);
        }
        #endregion SaveToLog
    }

    #region Language setting
    /// <summary>
    /// Strongly typed accessor over the embedded resource set named "MEDigest.Resources". Each
    /// property looks up the key equal to its own name, and most keys come in triples: a plain name
    /// plus the same name with a c or s suffix.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    class Resources {
        
        /// <summary>
        /// Built on first access through ResourceManager and reused for every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Null until Culture is set; a null culture makes GetString use the current thread's
        /// CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the embedded resources name (namespace plus file
                    // name); otherwise lookups throw MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MEDigest.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            // Setting this affects every property below at once, because they all pass
            // resourceCulture to GetString. Setting it back to null returns to the thread's UI
            // culture.
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Like every property below, this returns the resource stored under exactly this name, or
        /// null when the key is missing from the resource set.
        /// </summary>
        internal static string ANTISPOOFING {
            get {
                return ResourceManager.GetString("ANTISPOOFING", resourceCulture);
            }
        }
        
        internal static string ANTISPOOFINGc {
            get {
                return ResourceManager.GetString("ANTISPOOFINGc", resourceCulture);
            }
        }
        
        internal static string ANTISPOOFINGs {
            get {
                return ResourceManager.GetString("ANTISPOOFINGs", resourceCulture);
            }
        }
        
        /// <summary>
        /// The plain names BLWL, HC, KC, MW, DNSBL, SPF, CHECKUSERS, SURBL, NEWSENDERS, PURBL,
        /// SPAMRAZ, GREYLIST, ANTISPOOFING, IPBLOCKLIST and LANGUAGEDETECTION are the same as the
        /// HEADERS property names.
        /// </summary>
        internal static string BLWL {
            get {
                return ResourceManager.GetString("BLWL", resourceCulture);
            }
        }
        
        internal static string BLWLc {
            get {
                return ResourceManager.GetString("BLWLc", resourceCulture);
            }
        }
        
        internal static string BLWLs {
            get {
                return ResourceManager.GetString("BLWLs", resourceCulture);
            }
        }
        
        internal static string CHECKUSERS {
            get {
                return ResourceManager.GetString("CHECKUSERS", resourceCulture);
            }
        }
        
        internal static string CHECKUSERSc {
            get {
                return ResourceManager.GetString("CHECKUSERSc", resourceCulture);
            }
        }
        
        internal static string CHECKUSERSs {
            get {
                return ResourceManager.GetString("CHECKUSERSs", resourceCulture);
            }
        }
        
        internal static string DNSBL {
            get {
                return ResourceManager.GetString("DNSBL", resourceCulture);
            }
        }
        
        internal static string DNSBLc {
            get {
                return ResourceManager.GetString("DNSBLc", resourceCulture);
            }
        }
        
        internal static string DNSBLs {
            get {
                return ResourceManager.GetString("DNSBLs", resourceCulture);
            }
        }
        
        /// <summary>
        /// EmailNotRetrieved is the only key here without c and s variants.
        /// </summary>
        internal static string EmailNotRetrieved {
            get {
                return ResourceManager.GetString("EmailNotRetrieved", resourceCulture);
            }
        }
        
        internal static string GREYLIST {
            get {
                return ResourceManager.GetString("GREYLIST", resourceCulture);
            }
        }
        
        internal static string GREYLISTc {
            get {
                return ResourceManager.GetString("GREYLISTc", resourceCulture);
            }
        }
        
        internal static string GREYLISTs {
            get {
                return ResourceManager.GetString("GREYLISTs", resourceCulture);
            }
        }
        
        internal static string HC {
            get {
                return ResourceManager.GetString("HC", resourceCulture);
            }
        }
        
        internal static string HCc {
            get {
                return ResourceManager.GetString("HCc", resourceCulture);
            }
        }
        
        internal static string HCs {
            get {
                return ResourceManager.GetString("HCs", resourceCulture);
            }
        }
        
        internal static string IPBLOCKLIST {
            get {
                return ResourceManager.GetString("IPBLOCKLIST", resourceCulture);
            }
        }
        
        internal static string IPBLOCKLISTc {
            get {
                return ResourceManager.GetString("IPBLOCKLISTc", resourceCulture);
            }
        }
        
        internal static string IPBLOCKLISTs {
            get {
                return ResourceManager.GetString("IPBLOCKLISTs", resourceCulture);
            }
        }
        
        internal static string KC {
            get {
                return ResourceManager.GetString("KC", resourceCulture);
            }
        }
        
        internal static string KCc {
            get {
                return ResourceManager.GetString("KCc", resourceCulture);
            }
        }
        
        internal static string KCs {
            get {
                return ResourceManager.GetString("KCs", resourceCulture);
            }
        }
        
        internal static string LANGUAGEDETECTION {
            get {
                return ResourceManager.GetString("LANGUAGEDETECTION", resourceCulture);
            }
        }
        
        internal static string LANGUAGEDETECTIONc {
            get {
                return ResourceManager.GetString("LANGUAGEDETECTIONc", resourceCulture);
            }
        }
        
        internal static string LANGUAGEDETECTIONs {
            get {
                return ResourceManager.GetString("LANGUAGEDETECTIONs", resourceCulture);
            }
        }
        
        internal static string MW {
            get {
                return ResourceManager.GetString("MW", resourceCulture);
            }
        }
        
        internal static string MWc {
            get {
                return ResourceManager.GetString("MWc", resourceCulture);
            }
        }
        
        internal static string MWs {
            get {
                return ResourceManager.GetString("MWs", resourceCulture);
            }
        }
        
        internal static string NEWSENDERS {
            get {
                return ResourceManager.GetString("NEWSENDERS", resourceCulture);
            }
        }
        
        internal static string NEWSENDERSc {
            get {
                return ResourceManager.GetString("NEWSENDERSc", resourceCulture);
            }
        }
        
        internal static string NEWSENDERSs {
            get {
                return ResourceManager.GetString("NEWSENDERSs", resourceCulture);
            }
        }
        
        internal static string PURBL {
            get {
                return ResourceManager.GetString("PURBL", resourceCulture);
            }
        }
        
        internal static string PURBLc {
            get {
                return ResourceManager.GetString("PURBLc", resourceCulture);
            }
        }
        
        internal static string PURBLs {
            get {
                return ResourceManager.GetString("PURBLs", resourceCulture);
            }
        }
        
        internal static string SPAMRAZ {
            get {
                return ResourceManager.GetString("SPAMRAZ", resourceCulture);
            }
        }
        
        internal static string SPAMRAZc {
            get {
                return ResourceManager.GetString("SPAMRAZc", resourceCulture);
            }
        }
        
        internal static string SPAMRAZs {
            get {
                return ResourceManager.GetString("SPAMRAZs", resourceCulture);
            }
        }
        
        internal static string SPF {
            get {
                return ResourceManager.GetString("SPF", resourceCulture);
            }
        }
        
        internal static string SPFc {
            get {
                return ResourceManager.GetString("SPFc", resourceCulture);
            }
        }
        
        internal static string SPFs {
            get {
                return ResourceManager.GetString("SPFs", resourceCulture);
            }
        }
        
        internal static string SURBL {
            get {
                return ResourceManager.GetString("SURBL", resourceCulture);
            }
        }
        
        internal static string SURBLc {
            get {
                return ResourceManager.GetString("SURBLc", resourceCulture);
            }
        }
        
        internal static string SURBLs {
            get {
                return ResourceManager.GetString("SURBLs", resourceCulture);
            }
        }
    }
    #endregion
    
    #region XmlSchema

    /// <summary>
    /// Root of the XML document. XmlRoot with no name makes the element &lt;RECIPIENT&gt;, carrying
    /// a type attribute, ADDRESS, HEADERS and TOTALS child elements, and FILTERS and SPAMLIST
    /// wrappers that hold FILTER and MAIL items.
    /// </summary>
    [Serializable()]
    [XmlRoot()]
    public class RECIPIENT
    {
        /// <summary>
        /// Children start non-null, so callers can fill them without null checks and XmlSerializer
        /// writes them as elements instead of omitting them.
        /// </summary>
        private HEADERS headers = new HEADERS();
        private TOTALS totals = new TOTALS();
        private List<FILTER> filters = new List<FILTER>();
        private string type = string.Empty;
        private string address = string.Empty;
        private int dhSpam = 0;
        private List<MAIL> spamList = new List<MAIL>();


        [XmlAttribute("type")]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        [XmlElement(ElementName = "ADDRESS")]
        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        [XmlElement(ElementName = "HEADERS")]
        public HEADERS Headers
        {
            get { return headers; }
            set { headers = value; }
        }

        [XmlElement(ElementName = "TOTALS")]
        public TOTALS Totals
        {
            get { return totals; }
            set { totals = value; }
        }

        /// <summary>
        /// Without an XmlElement attribute, the list becomes a wrapper element named FILTERS with
        /// one FILTER child per item. Adding XmlElement here would flatten the items and change the
        /// document shape.
        /// </summary>
        public List<FILTER> FILTERS
        {
            get { return filters; }
            set { filters = value; }
        }

        /// <summary>
        /// Serialized the same way: a SPAMLIST wrapper with one MAIL child per item.
        /// </summary>
        public List<MAIL> SPAMLIST
        {
            get { return spamList; }
            set { spamList = value; }
        }

    }

    /// <summary>
    /// Text for each header cell. Each property is written as a child element of the same name and
    /// starts empty. The names match the keys read through Resources, apart from PROCESSED and
    /// SPAM.
    /// </summary>
    [Serializable()]
    public class HEADERS
    {
        private string processed = string.Empty;
        private string spam = string.Empty;
        private string blwl = string.Empty;
        private string hc = string.Empty;
        private string kc = string.Empty;
        private string mw = string.Empty;
        private string dnsbl = string.Empty;
        private string spf = string.Empty;
        private string checkusers = string.Empty;
        private string surbl = string.Empty;
        private string newsenders = string.Empty;
        private string purbl = string.Empty;
        private string spamraz = string.Empty;
        private string greylist = string.Empty;
        private string antispoofing = string.Empty;
        private string ipblocklist = string.Empty;
        private string languagedetection = string.Empty;

        public string PROCESSED
        {
            get { return processed; }
            set { processed = value; }
        }

        public string SPAM
        {
            get { return spam; }
            set { spam = value; }
        }

        public string BLWL
        {
            get { return blwl; }
            set { blwl = value; }
        }

        public string HC
        {
            get { return hc; }
            set { hc = value; }
        }

        public string KC
        {
            get { return kc; }
            set { kc = value; }
        }

        public string MW
        {
            get { return mw; }
            set { mw = value; }
        }

        public string DNSBL
        {
            get { return dnsbl; }
            set { dnsbl = value; }
        }

        public string SPF
        {
            get { return spf; }
            set { spf = value; }
        }

        public string CHECKUSERS
        {
            get { return checkusers; }
            set { checkusers = value; }
        }

        public string SURBL
        {
            get { return surbl; }
            set { surbl = value; }
        }

        public string NEWSENDERS
        {
            get { return newsenders; }
            set { newsenders = value; }
        }

        public string PURBL
        {
            get { return purbl; }
            set { purbl = value; }
        }

        public string SPAMRAZ
        {
            get { return spamraz; }
            set { spamraz = value; }
        }

        public string GREYLIST
        {
            get { return greylist; }
            set { greylist = value; }
        }

        public string ANTISPOOFING
        {
            get { return antispoofing; }
            set { antispoofing = value; }
        }

        public string IPBLOCKLIST
        {
            get { return ipblocklist; }
            set { ipblocklist = value; }
        }

        public string LANGUAGEDETECTION
        {
            get { return languagedetection; }
            set { languagedetection = value; }
        }

    }

    /// <summary>
    /// Counts written as &lt;PROCESSED&gt; and &lt;SPAM&gt; integers. SPAMPRCNT is text defaulting
    /// to "0", so any rounding or percent formatting is done by whoever sets it.
    /// </summary>
    [Serializable()]
    public class TOTALS
    {
        private int processed = 0;
        private int spam = 0;
        private string spamPrcnt = "0";

        public int PROCESSED
        {
            get { return processed; }
            set { processed = value; }
        }

        public int SPAM
        {
            get { return spam; }
            set { spam = value; }
        }

        public string SPAMPRCNT
        {
            get { return spamPrcnt; }
            set { spamPrcnt = value; }
        }
    }

    /// <summary>
    /// Written as &lt;FILTER name=".." category=".."&gt;value&lt;/FILTER&gt;, because XmlText puts
    /// Value in the element body.
    /// </summary>
    [Serializable()]
    public class FILTER
    {
        private string name = string.Empty;
        private string category = string.Empty;
        private string value = string.Empty;

        [XmlAttribute("name")]
        public string NAME
        {
            get { return name; }
            set { name = value; }
        }

        [XmlAttribute("category")]
        public string CATEGORY
        {
            get { return category; }
            set { category = value; }
        }

        [XmlText()]
        public string Value
        {
            // this.value is needed because the setter's implicit parameter is also named value.
            get { return this.value; }
            set { this.value = value; }
        }

    }

    /// <summary>
    /// Written as &lt;MAIL date=".." category=".."&gt; with SENDER and SUBJECT child elements. DATE
    /// is plain text, so no date format is enforced here.
    /// </summary>
    [Serializable()]
    public class MAIL
    {
        private string date = string.Empty;
        private string category = string.Empty;
        private string sender = string.Empty;
        private string subject = string.Empty;

        [XmlAttribute("date")]
        public string DATE
        {
            get { return date; }
            set { date = value; }
        }

        [XmlAttribute("category")]
        public string CATEGORY
        {
            get { return category; }
            set { category = value; }
        }

        public string SENDER
        {
            get { return sender; }
            set { sender = value; }
        }

        public string SUBJECT
        {
            get { return subject; }
            set { subject = value; }
        }

    }
    #endregion
    
    #region DataStructures
    /// <summary>
    /// Pairs a user id with an address. The EmailAddress setter lowercases using the current
    /// culture and throws on null, but the constructor stores the address exactly as given.
    /// </summary>
    public class User
    {
        private int userId = -1;
        private string emailAddress = string.Empty;

        public User(int userId, string emailAddress)
        {
            this.emailAddress = emailAddress;
            this.userId = userId;
        }

        public int UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value.ToLower(); }
        }
    }

    /// <summary>
    /// Date range for an administrator report; both ends default to the local time of construction.
    /// </summary>
    public class AdminParams
    {
        private DateTime fromDate = DateTime.Now;
        private DateTime toDate = DateTime.Now;

        public DateTime FromDate
        {
            get { return fromDate; }
            set { fromDate = value; }
        }

        public DateTime ToDate
        {
            get { return toDate; }
            set { toDate = value; }
        }
    }

    /// <summary>
    /// Section switches for an administrator report; both default to false.
    /// </summary>
    public class AdminOptions
    {
        bool spamDistribution;
        bool totals;

        public bool SpamDistribution
        {
            get { return spamDistribution; }
            set { spamDistribution = value; }
        }

        public bool Totals
        {
            get { return totals; }
            set { totals = value; }
        }
    }

    /// <summary>
    /// Date range plus identity for one user's report. Unlike User, EmailAddress here is stored
    /// without lowercasing, and UserId stays -1 until set.
    /// </summary>
    public class UserParams
    {
        private DateTime fromDate = DateTime.Now;
        private DateTime toDate = DateTime.Now;
        private int userId = -1;
        private string emailAddress = string.Empty;

        public DateTime FromDate
        {
            get { return fromDate; }
            set { fromDate = value; }
        }

        public DateTime ToDate
        {
            get { return toDate; }
            set { toDate = value; }
        }

        public int UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }

    }

    /// <summary>
    /// Holds the same two switches as AdminOptions plus SpamList; all three default to false.
    /// </summary>
    public class UserOptions
    {
        bool spamDistribution;
        bool totals;
        bool spamList;

        public bool SpamDistribution
        {
            get { return spamDistribution; }
            set { spamDistribution = value; }
        }

        public bool Totals
        {
            get { return totals; }
            set { totals = value; }
        }

        public bool SpamList
        {
            get { return spamList; }
            set { spamList = value; }
        }
    }

    /// <summary>
    /// Holds one primary address and any number of proxy addresses. Both start empty rather than
    /// null, though the setters accept null.
    /// </summary>
    public class ADUser
    {
        public List<string> ProxyEmail
        {
            get { return proxyEmails; }
            set { proxyEmails = value; }
        }

		public string PrimaryEmail
        {
            get { return primaryEmail; }
            set { primaryEmail = value; }
        }

        private string primaryEmail = string.Empty;
        private List<string> proxyEmails = new List<string>();
    }

    /// <summary>
    /// One spam row. LocalRecipient, Subject and Sender pass through CleanInvalidXmlChars on
    /// assignment, so they can go into XML and read back as empty instead of null. The remaining
    /// fields are stored as given.
    /// </summary>
    public class SpamItem
    {
        /// <summary>
        /// UserId and PluginId start at -1 until assigned.
        /// </summary>
        private int userId = -1;
        private string localRecipient = string.Empty;
        private string subject = string.Empty;
        private string processedDate = string.Empty;
        private int plugId = -1;
        private string sender = string.Empty;
        private string uid = string.Empty;

        public int UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public string LocalRecipient
        {
            get { return localRecipient; }
            set { localRecipient = CleanInvalidXmlChars(value); }
        }

        public string Subject
        {
            get { return subject; }
            set { subject = CleanInvalidXmlChars(value); }
        }

        public string ProcessedDate
        {
            get { return processedDate; }
            set { processedDate = value; }
        }

        public int PluginId
        {
            get { return plugId; }
            set { plugId = value; }
        }

        public string Sender
        {
            get { return sender; }
            set { sender = CleanInvalidXmlChars(value); }
        }

        public string UID
        {
            get { return uid; }
            set { uid = value; }
        }

        /// <summary>
        /// Keeps only characters the XML 1.0 Char rule allows: tab, line feed, carriage return,
        /// U+0020 to U+D7FF, and U+E000 to U+FFFD.
        /// </summary>
        public static string CleanInvalidXmlChars(string text)
        {
            // Null, empty and whitespace-only input all return an empty string, so a subject made
            // only of spaces is not kept.
            if (String.IsNullOrWhiteSpace(text))
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if ((ch >= 0x0020 && ch <= 0xD7FF) ||
                     (ch >= 0xE000 && ch <= 0xFFFD) ||
                     ch == 0x0009 ||
                     ch == 0x000A ||
                     ch == 0x000D)
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }
    }

    #endregion

    public class SqlDigestQueries : DigestQueries
    {
        public override string Processed
        {
            get { return processed; }
        }
       
        public override string UserSpoofed
        {
            get { return userSpoofed; }
        }

        public override string UserProcessed
        {
            get { return userProcessed; }
        }

        /// <summary>
        /// Returns the per-plugin counts across all users of the requested locality.
        /// </summary>
        public override string SpamValues
        {
            get { return spamValues; }
        }
        
        public override string UserSpamValues
        {
            get { return userSpamValues; }
        }
        
        public override string Users
        {
            get { return users; }
        }

        public override string SpamList
        {
            get { return spamList; }
        }

        /// <summary>
        /// Processed queue emails
        /// </summary>
        private string processed = @"SELECT COUNT(t.uniqueguid) AS Total
                                                FROM
                                                (SELECT DISTINCT (meces_processed.uniqueguid) 
                                                FROM meces_processed, meces_emailusers, meces_users
                                                WHERE meces_processed.uniqueguid = meces_emailusers.emailid
                                                AND meces_emailusers.userid = meces_users.id
                                                AND meces_users.islocal = @IsLocal
                                                AND meces_processed.datetime BETWEEN @DateFrom AND @DateTo ) AS t";

        /// <summary>
        /// UserId processed emails
        /// </summary>
        private string userProcessed = @"SELECT COUNT(t.uniqueguid) AS Total
                                                FROM
                                                (SELECT DISTINCT (meces_processed.uniqueguid)
                                                FROM meces_processed, meces_emailusers, meces_users                                                
                                                WHERE meces_processed.uniqueguid = meces_emailusers.emailid
                                                AND meces_emailusers.userid = meces_users.id                                                
                                                AND meces_users.islocal = @IsLocal
                                                AND meces_emailusers.userid = @UserId
                                                AND meces_processed.datetime BETWEEN @DateFrom AND @DateTo ) AS t";

        /// <summary>
        /// Counts one user's distinct emails with meces_emailusers.type 2 that also have a
        /// meces_spam row with pluginid 13, the value of ANTISPAM.ANTI_SPOOFING.
        /// </summary>
        private string userSpoofed = @"SELECT COUNT(t.uniqueguid) AS Total
                                                FROM
                                                (SELECT DISTINCT (meces_processed.uniqueguid)
                                                FROM meces_processed, meces_emailusers, meces_users, meces_spam                                                
                                                WHERE meces_processed.uniqueguid = meces_emailusers.emailid
                                                AND meces_processed.uniqueguid = meces_spam.uniqueguid
                                                AND meces_emailusers.userid = meces_users.id
                                                AND meces_users.islocal = @IsLocal
                                                AND meces_emailusers.userid = @UserId
                                                AND meces_processed.datetime BETWEEN @DateFrom AND @DateTo
                                                AND meces_emailusers.type = 2 
                                                AND meces_spam.pluginid = 13) AS t";

        /// <summary>
        /// Returns one row per plugin id with its count of distinct emails. DISTINCT applies to the
        /// whole (uniqueguid, pluginid) pair, not just the parenthesised column, so an email
        /// flagged by two plugins is counted once under each. Plugins with no matches in the range
        /// return no row rather than a zero.
        /// </summary>
        private string spamValues = @"SELECT COUNT(t.uniqueguid) AS Total, t.PluginId
                                                FROM
                                                (SELECT DISTINCT (meces_processed.uniqueguid), meces_spam.pluginid AS PluginId
                                                FROM meces_processed, meces_spam, meces_emailusers, meces_users
                                                WHERE meces_processed.uniqueguid = meces_spam.uniqueguid
                                                AND meces_processed.uniqueguid = meces_emailusers.emailid
                                                AND meces_emailusers.userid = meces_users.id
                                                AND meces_users.islocal = @IsLocal
                                                AND meces_processed.datetime BETWEEN @DateFrom AND @DateTo ) AS t
                                                GROUP BY t.PluginId";

        /// <summary>
        /// Spam by plugin filter and user ID
        /// For Blacklist we will use meces_emailusers.type
        /// Type 2 Inbound, Type 1 Outbound
        /// </summary>
        private string userSpamValues = @"SELECT COUNT(t.uniqueguid) AS Total, t.PluginId
                                                FROM
                                                (SELECT DISTINCT (meces_processed.uniqueguid), meces_spam.pluginid AS PluginId
                                                FROM meces_processed, meces_spam, meces_emailusers, meces_users
                                                WHERE meces_processed.uniqueguid = meces_spam.uniqueguid
                                                AND meces_processed.uniqueguid = meces_emailusers.emailid
                                                AND meces_emailusers.userid = meces_users.id                                                
                                                AND meces_users.islocal = @IsLocal
                                                AND meces_emailusers.userid = @UserId
                                                AND meces_emailusers.type = 1
                                                AND meces_processed.datetime BETWEEN @DateFrom AND @DateTo ) AS t
                                                GROUP BY t.PluginId";

        private string users = @"SELECT meces_users.id, meces_users.emailaddress
                                                FROM meces_users
                                                WHERE meces_users.islocal = @IsLocal";

        /// <summary>
        /// Returns one row per spam row and linked user, across local and non-local users alike,
        /// since only the date range is filtered. Ordering by date, then uniqueguid, then type
        /// keeps all rows of one email together. The aliases Subject, ProcessedDate, PluginId and
        /// UserId share names with SpamItem properties, and Uid differs from UID only in case.
        /// </summary>
        private string spamList = @"SELECT meces_spam.uniqueguid AS Uid, 
                                                meces_processed.subject AS Subject, 
                                                meces_processed.datetime AS ProcessedDate,
                                                meces_spam.pluginid AS PluginId,
                                                meces_users.id AS UserId,                                                
                                                meces_users.emailaddress AS EmailAddress,
                                                meces_users.islocal AS LocalUser,
                                                meces_emailusers.type AS Direction
                                                FROM meces_processed 
                                                INNER JOIN ((meces_spam INNER JOIN meces_emailusers ON meces_spam.uniqueguid = meces_emailusers.emailid) 
                                                INNER JOIN meces_users ON meces_emailusers.userid = meces_users.id) ON meces_processed.uniqueguid = meces_spam.uniqueguid
                                                WHERE meces_processed.datetime BETWEEN @DateFrom AND @DateTo
                                                ORDER BY meces_processed.datetime, meces_spam.uniqueguid, meces_emailusers.type";
    }   
}

/// <summary>
/// Database kinds with explicit int values 0 and 1. The enum is declared outside the MEDigest
/// namespace, so it is referenced without a namespace prefix.
/// </summary>
public enum REPORTDB : int
{
    FIREBIRD = 0, 
    MSSQL = 1
}
