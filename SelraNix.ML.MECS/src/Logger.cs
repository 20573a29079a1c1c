/*
 * Gives callers an ILoggerEx bound to one category, and each message goes to
 * System.Diagnostics.Trace under that category. Trace calls are compiled only where the TRACE
 * symbol is defined.
 */
using System.Diagnostics;

namespace MailEssentials.Logger
{
	public interface ILoggerEx
	{
		void Info(string message);
		void Info(string message, string category);
	}

	/// <summary>
	/// Hands out loggers that write through Trace under their category.
	/// </summary>
	public static class LogManager
	{
		public static ILoggerEx GetLogger(string category)
		{
			return new TraceLogger(category);
		}

		class TraceLogger : ILoggerEx
		{
			readonly string m_category;

			public TraceLogger(string category)
			{
				m_category = category;
			}

			public void Info(string message)
			{
				Trace.WriteLine(message, m_category);
			}

			/// <summary>
			/// The category given here replaces the logger's own for this one message.
			/// </summary>
			public void Info(string message, string category)
			{
				Trace.WriteLine(message, category);
			}
		}
	}
}
