/*
 * Stores two cursor positions as OLE Automation date numbers, counted in days.
 */
namespace MiriLia.NsModules;

using System;

public class CursorDecay
{
    public CursorDecay()
    {
    }
    /// <summary>
    /// Inputs count from DateTime.MinValue, so 1.5 seconds becomes about 0.0000174.
    /// </summary>
    public CursorDecay(DateTime left, DateTime right)
    {
        var tmp = DateTime.FromOADate(0);
        Left = left.AddTicks(tmp.Ticks).ToOADate();
        Right = right.AddTicks(tmp.Ticks).ToOADate();
    }

    public double Left { get; set; }
    public double Right { get; set; }
}
