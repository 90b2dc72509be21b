/*
 * Compares two areas within a relative tolerance and computes boundary integrals and arc sample
 * points for curve geometry.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
namespace StructMatch.Revit2024;
static class AreaTolerance
{
    /// <summary>
    /// The tolerance is 0.5% of the larger value, at least 1e-5 and at most 5%: 100 gives 0.5,
    /// while 1e-4 gives 5e-6 because the 5% cap wins.
    /// </summary>
    public static double Allowance(double a,double b){var scale=Math.Max(a,b);return Math.Min(Math.Max(scale*.005,1e-5),scale*.05);}
    /// <summary>
    /// NaN fails the positivity checks.
    /// </summary>
    public static bool Accept(double a,double b)=>a>0 && b>0 && !(double.IsInfinity(a)||double.IsInfinity(b)) && Math.Abs(a-b)<=Allowance(a,b);
}
static class BuildConfiguration
{
    public const string RevitYear="2026", Revision="multiversion-v13-release-20261019";
    public static readonly bool EnableDevelopmentDiagnostics;
    public static string ExporterVersion=>$"{RevitYear}-{Revision}";
}
static class CurveAxisMath
{
    public static double[] IntegrateBoundary(Func<double,double[]> evaluate,int steps)
    {
        double area=0,x=0,y=0;
        for(int i=0;i<=steps;i++)
        {
            var p=evaluate(i/(double)steps);
            // p[0:2]=point,p[2:4]=derivative.
            var w=(i==0||i==steps?1:i%2==0?2:4)/(3.0*steps);
            // By Green's theorem each sum is doubled, so the centroid is x/area, y/area.
            area+=w*(p[0]*p[3]-p[1]*p[2]); x+=w*p[0]*p[0]*p[3]; y-=w*p[1]*p[1]*p[2];
        }
        return new[]{area,x,y};
    }
    public static List<double[]> SampleDesignArc(double[] center,double[] x,double[] y,double radius,double sweep,int segments)
    {
        if(radius<=0 || sweep<=0 || segments<1) throw new ArgumentException("Invalid design arc");
        // sweep=π, segments=2 gives center+r·x, center+r·y, center−r·x.
        var pts=new List<double[]>(); for(int i=0;i<=segments;i++){var a=sweep*i/segments;var c=Math.Cos(a);var s=Math.Sin(a);pts.Add(new[]{center[0]+radius*(c*x[0]+s*y[0]),center[1]+radius*(c*x[1]+s*y[1]),center[2]+radius*(c*x[2]+s*y[2])});}
        return pts;
    }
}
