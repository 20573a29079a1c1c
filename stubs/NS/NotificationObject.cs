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

	/// <summary>A notification made from the data resolved into it; the template is not applied here.</summary>
	public class NotificationObject : IDisposable
	{
		string m_data;

		public NotificationObject(string templateUrl)
		{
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
			sb.Append("To: ").Append(string.Join(", ", envelope.Recipients.ToArray())).Append("\r\n\r\n");
			sb.Append(m_data).Append("\r\n");

			File.WriteAllText(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".eml"), sb.ToString());
		}

		public void Dispose()
		{
			m_data = null;
		}
	}
}
