/*
 * Matches two positive, finite areas when their difference fits an allowance scaled by the larger
 * area.
 */
using System;

namespace StructMatch.Revit2024;

internal static class AreaTolerance
{
    public static double Allowance(double a, double b)
    {
        double d=Math.Max(a,b);
        // With d=100 the allowance is 0.5; for d=0.0001 the 5% cap wins, giving 0.000005.
        return Math.Min(Math.Max(d*0.005,0.00001),d*0.05);
    }

    public static bool Accept(double a,double b)
    {
        if(a<=0||b<=0||double.IsInfinity(a)||double.IsInfinity(b))return false;
        return Math.Abs(a-b)<=Allowance(a,b);
    }
}
