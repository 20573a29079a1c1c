// Stand-in for the licensing library's LANDETRO.Licensing.CheckLicense. No licence can be made or
// checked here, so it always refuses: the evaluation has expired, and no user-limit grace period is
// running.
using System;

namespace LANDETRO.Licensing
{
	internal class CheckLicense : IDisposable
	{
		public DateTime InstallTime;
		public DateTime CurrentTime;
		public int EvaluationPeriod;

		public CheckLicense(uint productId, string serialNumber, string applicationPath)
		{
		}

		/// <summary>Always true with daysLeft 0: the evaluation has expired.</summary>
		public bool EvalExpiredNotification(out int daysLeft)
		{
			daysLeft = 0;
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
