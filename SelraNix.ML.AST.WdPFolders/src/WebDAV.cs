using System;

using System.Net;
using System.Web;
using System.Xml;
using System.IO;

using System.Text;
using System.Diagnostics;
using System.Configuration;


using System.Security.Cryptography.X509Certificates;

namespace SelraNix.ML.AST.WdPFolders
{
	public class WebDAV
	{
		private readonly string strRootURI = "";
		private readonly string strUserName = "";
		private readonly string strPassword = "";
		private readonly string strDomain = "";
		private CredentialCache credentialCache;
		private WebProxy myproxy;

		private bool useproxy = true;	//change it as you need. 

		// Constructor. Just set the final destination,
		// username and password for the connetcion
		public WebDAV(string exchurl, string username, string password, string domain)
		{	
			// Keeps one static handler on the process-wide callback however many instances are made.
			// It accepts only certificates with no policy errors.
			ServicePointManager.ServerCertificateValidationCallback -= CheckCert;
			ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(CheckCert);
			
			// The root must end in '/' because CreateFolder appends relative paths directly to it.
			if( !exchurl.EndsWith("/") )
				exchurl += "/";

			debug(String.Format("Host: {0}, User: {1}, Domain: {2}", exchurl, username, domain));

			strRootURI = exchurl;
			strUserName = username;
			strPassword = password;
            strDomain = domain.Trim();
			
			credentialCache = new CredentialCache();
			// A blank or whitespace-only domain means the credential has no domain part.
			if (strDomain == "")
			{
				credentialCache.Add(new Uri(strRootURI), "Basic", new NetworkCredential(strUserName, strPassword));

			}
			else
			{
				credentialCache.Add(new Uri(strRootURI), "Basic", new NetworkCredential(strUserName, strPassword, strDomain));
			}
			
			// A setting of "true", in any case, turns off the explicit proxy, so the request's
			// default proxy is used instead.
			string use_ie_proxy = ConfigurationSettings.AppSettings["WebDAV_IEProxy"];
			if( null != use_ie_proxy)
			{
				use_ie_proxy = use_ie_proxy.ToLowerInvariant();
				if( use_ie_proxy == "true" )
					useproxy = false;
			}			
		}

		public XmlDocument Search(string strQuery)
		{
			// WebDAV searches are performed with the SEARCH method and and XML document
			// containing an SQL statement
			XmlDocument resultDocument = null;
			
			// The query is posted to the root URI, so the search covers the folder the root points
			// at.
			HttpWebRequest myRequest = (HttpWebRequest) WebRequest.Create(strRootURI);
			myRequest.Credentials = this.credentialCache;		
	
			// Construct file search method, set content type and content length
			myRequest.Method = "SEARCH";
			myRequest.ContentType = "text/xml";
			byte[] bEntireDocument = Encoding.UTF8.GetBytes(strQuery);
			myRequest.ContentLength = bEntireDocument.Length;
			
			if( useproxy ) 
				myRequest.Proxy = myproxy;
			
			// Write the request, get the response
			Stream newStream= myRequest.GetRequestStream();
			newStream.Write(bEntireDocument, 0, bEntireDocument.Length);
			newStream.Close();

			// Get the response and create the XML document
			WebResponse myResponse = myRequest.GetResponse();
			Stream stmResponse = myResponse.GetResponseStream();
			
			resultDocument = new XmlDocument();
			try
			{
				resultDocument.Load(stmResponse);
			}
			finally
			{
				stmResponse.Close();
				myResponse.Close();
			}
			
			return resultDocument;
		}

		public bool Move(string strSourceURI, string strDestURI)
		{
			// Move the items

			strSourceURI = strSourceURI.Replace("+","%2B");
			strDestURI = strDestURI.Replace("+","%2B");
			
			HttpWebRequest myRequest = (HttpWebRequest) WebRequest.Create(strSourceURI);
			myRequest.Credentials = credentialCache;			

			if( useproxy )
				myRequest.Proxy = myproxy;

			// Set Move method, Destination header and complete the entire thing
			myRequest.Method = "MOVE";
			myRequest.Headers.Add("Destination", strDestURI);
			// Overwrite T replaces any item already at the destination. Depth 0 limits the move to
			// the item itself.
			myRequest.Headers.Add("Overwrite", "T");
			myRequest.Headers.Add("Depth", "0");  //Add "Depth=0" on Move Header 
			// Returns true only when GetResponse completes. Errors throw rather than returning
			// false.
			WebResponse myResponse = myRequest.GetResponse();

			debug("Item successfully moved.");
			myResponse.Close();
			
			// No errors, item should be moved...
			return true;
		}

		public bool CreateFolder(string strFolderURI)
		{
			// Create a folder in the hierarchy
			// the folder URI needs to be escaped, spaces = "%20";
			strFolderURI = strFolderURI.Replace(" ", "%20");

			// Since the root always ends in '/', this never adds a slash. For a leading '/', the
			// result has a doubled slash, such as "root//x".
			if( strFolderURI[0] != '/' && !strRootURI.EndsWith("/") )
				strFolderURI = "/" + strFolderURI;
			strFolderURI = strRootURI + strFolderURI;

			// Set the method to "MKCOL" which creates a folder
			// Pass credentials.
			HttpWebRequest myRequest = (HttpWebRequest) WebRequest.Create(strFolderURI);
			myRequest.Credentials = this.credentialCache;		
			myRequest.Method = "MKCOL";

			if( useproxy )
				myRequest.Proxy = myproxy;

			HttpWebResponse myResponse = (HttpWebResponse) myRequest.GetResponse();
			myResponse.Close();
			
			debug("Folder created at " + strFolderURI);
			return true;
		}

		public void getEmailFrom(string DavURL, ref Stream strm)
		{
			DavURL = formatURL(DavURL);
			DavURL = DavURL.Replace("+","%2B");
			this.debug(DavURL);
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(DavURL);
			request.Credentials = this.credentialCache;
			// Translate: f asks the server for the raw item rather than a rendered page.
			request.Headers.Add("Translate","f");
			if( useproxy )
				request.Proxy = myproxy;
			
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			Stream inStrm = response.GetResponseStream();
			
			int count = 1;
			byte[] buf = new byte[5120];
			try
			{
				while(count > 0)
				{
					count = inStrm.Read(buf,0,buf.Length);
					// The final zero-length read writes nothing. The caller's stream must be writable
					// and seekable.
					strm.Write(buf,0,count);			
				}
			}
			finally
			{
				inStrm.Close();
				response.Close();
			}
			strm.Seek   ( 0,System.IO.SeekOrigin.Begin );
		}

		protected static bool CheckCert(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		// Properties
		// Proxy to connect through
	
		
		public WebProxy Proxy
		{
			set{ this.myproxy = value; }
			get{ return this.myproxy; }
		}
		
		// RootURI - doesn't change
		// specific to instance of this class
		public string RootURI
		{
			get{ return this.strRootURI; }
		}

		public static string formatURL(string messageUrl)
		{
			//# special characters
			if(messageUrl.Contains("#"))
			{
				messageUrl = messageUrl.Replace("#","%23");
			}
				
			//whitespaces
			if(messageUrl.Contains(" "))
			{
				messageUrl = messageUrl.Replace(" ","%20");
			}
			//&
			if(messageUrl.Contains("&"))
			{
				messageUrl = messageUrl.Replace("&","%26");
			}
			//,
			if(messageUrl.Contains(","))
			{
				messageUrl = messageUrl.Replace(",","%2C");
			}
			//!
			if(messageUrl.Contains("!"))
			{
				messageUrl = messageUrl.Replace("!","%21");
			}
			//'
			if(messageUrl.Contains("'"))
			{
				messageUrl = messageUrl.Replace("'","%27");
			}
			//"
			if(messageUrl.Contains("\""))
			{
				messageUrl = messageUrl.Replace("\"","%22");
			}

			//;
			if(messageUrl.Contains(";"))
			{
				messageUrl = messageUrl.Replace(";","%3B");
			}

			return messageUrl;
		}

		private void debug(string msg)
		{
			Trace.WriteLine(msg, "PFTrain");
		}

	}
}
