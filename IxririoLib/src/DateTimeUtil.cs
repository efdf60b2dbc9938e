/*
 * Holds DateTime.MinValue as the shared marker for a missing time.
 */
using System;

namespace Ixririo.Lib
{
	public class DateTimeUtil
	{

		// 時刻なしを表す値
		public static readonly DateTime NULL_TIME = DateTime.MinValue;

	}
}
