/*
 * Orders an MTALogEntry (x) against a Guid key (y) by its GUID; mismatched argument types make the
 * casts throw.
 */
using System;
using System.Collections;

namespace SelraNix.ML.MEDashBoardPlugin
{
	public class GuidComparer : IComparer
	{
		public int Compare(Object x, Object y)
		{
			MTALogEntry logEntry = (MTALogEntry)x;
			Guid guidToCompare = (Guid)y;

			return logEntry.GUID.CompareTo(guidToCompare);
		}
	}
}
