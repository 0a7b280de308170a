/*
 * Converts decimal amounts to integer minor units (×100) or thousandths (×1000) and back.
 */
using System;

namespace NorbeRex.Helpers;

public static class DecimalExtensions
{
    /// <summary>
    /// Math.Round uses banker's rounding: 12.345 gives 1234 and 12.355 gives 1236. A value outside
    /// the target type's range throws OverflowException on the cast.
    /// </summary>
    public static long ToPennies(this decimal value)
    {
        return (long)(Math.Round(value * 100.0m));
    }
    
    public static int ToPenniesInt(this decimal value)
    {
        return (int)(Math.Round(value * 100.0m));
    }

    public static long ToPennies(this decimal? value)
    {
        if (value == null)
        {
            return 0m.ToPennies();
        }
        
        return (long)(Math.Round(value.Value * 100.0m));
    }
    
    public static long ToPennies(this double value)
    {
        return (long)(Math.Round(value * 100));
    }

    public static decimal ToSum(this long value)
    {
        return Math.Round(value / 100.0m, 2);
    }
    
    public static long ToThousand(this decimal value)
    {
        return (long)(Math.Round(value * 1000.0m));
    }
    
    public static long ToThousand(this decimal? value)
    {
        if (value == null)
        {
            // Null yields 0, since zero is zero at either scale.
            return 0m.ToPennies();
        }
        
        return (long)(Math.Round(value.Value * 1000.0m));
    }
    
    public static long ToThousand(this int value)
    {
        // The multiplication is done in int before the result is widened to long.
        return value * 1000;
    }
    
    public static decimal DivideThousand(this long value)
    {
        // Rounds to two places, so 12345 gives 12.34.
        return Math.Round(value / 1000.0m, 2);
    }
}
