// Stand-in for the Exchange server's WebDAV access to public folders (used by
// PublicFolderTraining): an HttpListener server on 127.0.0.1 over a folder tree, whose folders are
// the public folders and whose .eml files are the items. It answers SEARCH with the items or the
// sub-folders of the folder in the query's FROM and the properties the query selects (DAV:,
// urn:schemas:httpmail: and Exchange properties under the a:, d: and e: prefixes), MKCOL, MOVE and
// GET; given a user, it asks for Basic credentials and refuses others.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace WebDAVStub
{
	public class WebDAVServer : IDisposable
	{
		static readonly Dictionary<string, string> Prefixes = new Dictionary<string, string>
		{
			{ "DAV:", "a" }, { "urn:schemas:httpmail:", "d" }, { "http://schemas.microsoft.com/exchange/", "e" }
		};

		readonly HttpListener listener = new HttpListener();
		readonly string root, user, password;
		readonly Thread thread;

		/// <summary>Serves the folder root on 127.0.0.1 at the port, or at a free port when it is 0.</summary>
		public WebDAVServer(string root, int port, string user, string password)
		{
			this.root = Path.GetFullPath(root);
			this.user = user;
			this.password = password;
			if (port == 0)
			{
				TcpListener free = new TcpListener(IPAddress.Loopback, 0);
				free.Start();
				port = ((IPEndPoint)free.LocalEndpoint).Port;
				free.Stop();
			}
			Url = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(Url);
			listener.Start();
			thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}

		public string Url { get; private set; }

		public void Dispose()
		{
			listener.Close();
			thread.Join();
		}

		void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				HttpListenerResponse response = context.Response;
				try
				{
					// The body is read whole first, so that a refused request leaves none of it on the connection.
					string body;
					using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
						body = reader.ReadToEnd();
					string authorization = context.Request.Headers["Authorization"];
					if (user != null && authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)))
					{
						response.StatusCode = 401;
						response.AddHeader("WWW-Authenticate", "Basic realm=\"public\"");
					}
					else
						Handle(context.Request, body, response);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("WebDAV: " + e.Message);
					response.StatusCode = 500;
				}
				response.Close();
			}
		}

		void Handle(HttpListenerRequest request, string body, HttpListenerResponse response)
		{
			string path = Local(request.Url.AbsolutePath);
			switch (request.HttpMethod)
			{
				case "SEARCH":
					XmlDocument query = new XmlDocument();
					query.LoadXml(body);
					Search(query.GetElementsByTagName("sql", "DAV:")[0].InnerText, response);
					break;
				case "MKCOL":
					if (Directory.Exists(path) || File.Exists(path))
						response.StatusCode = 405;
					else if (!Directory.Exists(Path.GetDirectoryName(path)))
						response.StatusCode = 409;
					else
					{
						Directory.CreateDirectory(path);
						response.StatusCode = 201;
					}
					break;
				case "MOVE":
					string dest = Local(new Uri(request.Headers["Destination"]).AbsolutePath);
					if (!File.Exists(path))
						response.StatusCode = 404;
					else if (!Directory.Exists(Path.GetDirectoryName(dest)))
						response.StatusCode = 409;
					else
					{
						response.StatusCode = File.Exists(dest) ? 204 : 201;
						File.Delete(dest);
						File.Move(path, dest);
					}
					break;
				case "GET":
					if (!File.Exists(path))
						response.StatusCode = 404;
					else
					{
						byte[] item = File.ReadAllBytes(path);
						response.ContentType = "message/rfc822";
						response.OutputStream.Write(item, 0, item.Length);
					}
					break;
				default:
					response.StatusCode = 405;
					break;
			}
		}

		/// <summary>Answers a query of the form SELECT "prop", ... FROM [SCOPE('... OF] "url" WHERE "DAV:isfolder" = true|false.</summary>
		void Search(string sql, HttpListenerResponse response)
		{
			Match from = Regex.Match(sql, "FROM\\s+(?:SCOPE\\s*\\(\\s*'[^\"]*)?\"([^\"]+)\"", RegexOptions.IgnoreCase);
			string folder = Local(new Uri(from.Groups[1].Value).AbsolutePath);
			if (!Directory.Exists(folder))
			{
				response.StatusCode = 404;
				return;
			}
			bool folders = Regex.IsMatch(sql, "\"DAV:isfolder\"\\s*=\\s*true", RegexOptions.IgnoreCase);
			MatchCollection props = Regex.Matches(sql.Substring(0, from.Index), "\"([^\"]+)\"");

			StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><a:multistatus");
			foreach (KeyValuePair<string, string> ns in Prefixes)
				xml.AppendFormat(" xmlns:{0}=\"{1}\"", ns.Value, ns.Key);
			xml.Append(">");
			foreach (string entry in folders ? Directory.GetDirectories(folder) : Directory.GetFiles(folder, "*.eml"))
			{
				Dictionary<string, string> headers = folders ? new Dictionary<string, string>() : Headers(entry);
				xml.AppendFormat("<a:response><a:href>{0}</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>", Escape(Href(entry)));
				foreach (Match prop in props)
				{
					string name = prop.Groups[1].Value;
					int split = Math.Max(name.LastIndexOf(':'), name.LastIndexOf('/')) + 1;
					string ns = name.Substring(0, split), local = name.Substring(split), prefix;
					if (!Prefixes.TryGetValue(ns, out prefix))
						continue;
					xml.AppendFormat("<{0}:{1}>{2}</{0}:{1}>", prefix, local, Escape(Property(ns, local, entry, headers)));
				}
				xml.Append("</a:prop></a:propstat></a:response>");
			}
			xml.Append("</a:multistatus>");

			byte[] body = Encoding.UTF8.GetBytes(xml.ToString());
			response.StatusCode = 207;
			response.ContentType = "text/xml";
			response.OutputStream.Write(body, 0, body.Length);
		}

		string Property(string ns, string local, string entry, Dictionary<string, string> headers)
		{
			string value;
			if (ns == "urn:schemas:httpmail:")
				return headers.TryGetValue(local, out value) ? value : "";
			string contenttype = headers.TryGetValue("content-type", out value) ? value : "text/plain";
			switch (local)
			{
				case "displayname": return Path.GetFileName(entry);
				case "id": return entry.Substring(root.Length).Replace('\\', '/');
				case "getcontentlength": return new FileInfo(entry).Length.ToString();
				case "getcontenttype": return contenttype;
				case "outlookmessageclass": return contenttype.ToLowerInvariant().Contains("multipart/report") ? "REPORT.IPM.Note.NDR" : "IPM.Note";
			}
			return "";
		}

		/// <summary>The message's header fields, unfolded, by lower-case name.</summary>
		static Dictionary<string, string> Headers(string file)
		{
			Dictionary<string, string> headers = new Dictionary<string, string>();
			string last = null;
			foreach (string line in File.ReadLines(file))
			{
				if (line.Length == 0)
					break;
				int colon = line.IndexOf(':');
				if ((line[0] == ' ' || line[0] == '\t') && last != null)
					headers[last] += " " + line.Trim();
				else if (colon > 0)
				{
					last = line.Substring(0, colon).Trim().ToLowerInvariant();
					if (!headers.ContainsKey(last))
						headers[last] = line.Substring(colon + 1).Trim();
				}
			}
			return headers;
		}

		/// <summary>The file or folder under the root that a URL path names; empty segments are skipped.</summary>
		string Local(string urlpath)
		{
			string path = root;
			foreach (string segment in urlpath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string name = Uri.UnescapeDataString(segment);
				if (name == "." || name == ".." || name.IndexOfAny(new char[] { '/', '\\' }) >= 0)
					throw new ArgumentException("Bad path " + urlpath);
				path = Path.Combine(path, name);
			}
			return path;
		}

		string Href(string entry)
		{
			StringBuilder href = new StringBuilder(Url.TrimEnd('/'));
			foreach (string segment in entry.Substring(root.Length).Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
				href.Append('/').Append(Uri.EscapeDataString(segment));
			return href.ToString();
		}

		static string Escape(string text)
		{
			return SecurityElement.Escape(text);
		}
	}
}
