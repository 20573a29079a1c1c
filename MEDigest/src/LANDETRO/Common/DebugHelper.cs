using System;
using System.Diagnostics;

namespace LANDETRO.Common
{
	public static class DebugHelper
	{
		/// <summary>
		/// Writes ex.Message together with the failing method and line. TargetSite and the line
		/// where the exception was thrown are preferred over the calling method. Frame 1 is the
		/// method that called LogError.
		/// </summary>
		public static void LogError(Exception ex, string moduleName)
		{
			StackFrame stackFrame = null;
			System.Reflection.MethodBase method = null;
			string strInfo = "n/a";

			try 
			{
				// [0 = current, 1 = parent, 2 = grand parent ...]
				StackTrace stackTrace = new StackTrace(true);
				stackFrame = stackTrace.GetFrame(1);
				method = stackFrame.GetMethod();
			} 
			catch 
			{
				stackFrame = null;
				method = null;
			}

			if (stackFrame != null)
			{
				if (ex.TargetSite != null)
				{
					// GetFileLineNumber returns 0 when no debug symbols are available.
					strInfo = String.Format("{0}.{1}::{2}", 
						ex.TargetSite.ReflectedType.FullName,
						ex.TargetSite.Name,
						new StackTrace(ex, true).GetFrame(0).GetFileLineNumber());
				}
				else if (method != null)
				{
					strInfo = String.Format("{0}.{1}::{2}", 
						method.ReflectedType.FullName,
						method.Name,
						stackFrame.GetFileLineNumber());
				}
			}
				
			Trace.WriteLine(String.Format("Error: {0} [source: {1}]", ex.Message, strInfo), moduleName);
		}
	}
}
