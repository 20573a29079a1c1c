// Stand-in for the licensing library's LANDETRO.Licensing.CheckLicense. No licence can be made or
// checked here, so it always refuses: it grants an evaluation period of 0 days counted from the
// application folder's creation, so the evaluation has always expired, and no user-limit grace
// period is running.
using System;
using System.IO;

namespace LANDETRO.Licensing
{
	internal class CheckLicense : IDisposable
	{
		public DateTime InstallTime;
		public DateTime CurrentTime;
		public int EvaluationPeriod;

		public CheckLicense(uint productId, string serialNumber, string applicationPath)
		{
			InstallTime = Directory.GetCreationTime(applicationPath);
			CurrentTime = DateTime.Now;
			EvaluationPeriod = 0;
		}

		/// <summary>True when the evaluation notice is due; daysLeft 0 means it has expired.</summary>
		public bool EvalExpiredNotification(out int daysLeft)
		{
			daysLeft = Math.Max(0, EvaluationPeriod - (CurrentTime - InstallTime.Date).Days);
			return true;
		}

		/// <summary>True while a grace period above the user limit runs; none does here.</summary>
		public bool AboveUserLimitGPNotification(out int daysLeft)
		{
			daysLeft = 0;
			return false;
		}

		public void Dispose()
		{
		}
	}
}
