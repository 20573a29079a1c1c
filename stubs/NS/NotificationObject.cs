// Stand-in for the notification service's client (SelraNix.ML.NS): instead of queueing the
// message on the notification service, Submit writes it as an .eml file into the folder that the
// appSetting NSOutputFolder names.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;

namespace SelraNix.ML.NS
{
	/// <summary>Sender and recipients of one notification.</summary>
	public class MessageEnvelope
	{
		public string Sender;
		internal List<string> Recipients = new List<string>();

		public void AddRecipient(string recipient)
		{
			Recipients.Add(recipient);
		}
	}

	/// <summary>A notification made from the template at templateUrl and the data resolved into it.</summary>
	public class NotificationObject : IDisposable
	{
		string m_templateUrl;
		string m_data;

		public NotificationObject(string templateUrl)
		{
			m_templateUrl = templateUrl;
		}

		/// <summary>Takes the XML data that the template is resolved with.</summary>
		public void ResolveTemplates(string xmlData)
		{
			m_data = xmlData;
		}

		/// <summary>Writes the message for the envelope's sender and recipients as NSOutputFolder\&lt;guid&gt;.eml.</summary>
		public void Submit(MessageEnvelope envelope)
		{
			string folder = ConfigurationManager.AppSettings["NSOutputFolder"];
			Directory.CreateDirectory(folder);

			StringBuilder sb = new StringBuilder();
			sb.Append("From: ").Append(envelope.Sender).Append("\r\n");
			sb.Append("To: ").Append(string.Join(", ", envelope.Recipients.ToArray())).Append("\r\n");
			sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
			sb.Append("X-Template: ").Append(m_templateUrl).Append("\r\n");
			sb.Append("MIME-Version: 1.0\r\n");
			sb.Append("Content-Type: text/xml; charset=utf-8\r\n\r\n");
			sb.Append(m_data).Append("\r\n");

			// Written under another name first, so a reader of the folder never sees half a message.
			string path = Path.Combine(folder, Guid.NewGuid().ToString("N"));
			File.WriteAllText(path + ".tmp", sb.ToString(), new UTF8Encoding(false));
			File.Move(path + ".tmp", path + ".eml");
		}

		public void Dispose()
		{
			m_data = null;
		}
	}
}
