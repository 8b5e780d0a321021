/*
 * Stores two DateTime values as OLE Automation date numbers in Left and Right.
 */
using System;

namespace MiriLia.NsModules
{
	public class CursorDecay
	{
		public CursorDecay() {}

		public CursorDecay(DateTime left, DateTime right)
		{
			// Both inputs are shifted forward by the tick count of OA date zero before conversion.
			DateTime anchor = DateTime.FromOADate(0);
			Left = left.AddTicks(anchor.Ticks).ToOADate();
			Right = right.AddTicks(anchor.Ticks).ToOADate();
		}

		public double Left
		{
			get;
			set;
		}

		public double Right
		{
			get;
			set;
		}
	}
}
