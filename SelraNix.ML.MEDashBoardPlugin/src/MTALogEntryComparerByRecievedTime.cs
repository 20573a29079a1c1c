/*
 * Orders MTALogEntry objects by ReceivedTime, earliest first; both arguments must be MTALogEntry
 * or the casts throw.
 */
using System;
using System.Collections;

namespace SelraNix.ML.MEDashBoardPlugin
{
	public class MTALogEntryComparerByRecievedTime : IComparer
	{
		public int Compare(Object x, Object y)
		{
			MTALogEntry X = (MTALogEntry)x;
			MTALogEntry Y = (MTALogEntry)y;

			return X.ReceivedTime.CompareTo(Y.ReceivedTime);
		}
	}
}
