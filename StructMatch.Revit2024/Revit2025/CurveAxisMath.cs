/*
 * Integrates a parametric boundary with Simpson's rule and samples a circular design arc into 3D
 * points.
 */
namespace StructMatch.Revit2024;
internal static class CurveAxisMath {
/// <summary>
/// Simpson weights run 1,4,2,…,4,1 over 3·steps, so steps should be even; sums accumulate x·p3−y·p2
/// and two first moments.
/// </summary>
public static double[] IntegrateBoundary(System.Func<double,double[]> evaluate,int steps){double area=0,x=0,y=0;for(int i=0;i<=steps;i++){double[] p=evaluate.Invoke((double)i/steps);double w=(i==0||i==steps?1:(i%2==0?2:4))/(3.0*steps);area+=w*(p[0]*p[3]-p[1]*p[2]);x+=w*p[0]*p[0]*p[3];y-=w*p[1]*p[1]*p[2];}return new[]{area,x,y};}
/// <summary>
/// Returns segments+1 points at angles sweep·i/segments, from center along x toward y.
/// </summary>
public static System.Collections.Generic.List<double[]> SampleDesignArc(double[] center,double[] x,double[] y,double radius,double sweep,int segments){if(radius<=0||sweep<=0||segments<1)throw new System.ArgumentException("Invalid design arc");System.Collections.Generic.List<double[]> r=new System.Collections.Generic.List<double[]>();for(int i=0;i<=segments;i++){double a=sweep*i/segments;double c=System.Math.Cos(a),s=System.Math.Sin(a);r.Add(new[]{center[0]+radius*(c*x[0]+s*y[0]),center[1]+radius*(c*x[1]+s*y[1]),center[2]+radius*(c*x[2]+s*y[2])});}return r;}}
