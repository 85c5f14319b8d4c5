// Stand-in for SharpH26X's MathEx: the Log2 that Ceil(Log2(x)) syntax lengths are computed with.
namespace SharpH26X;

public static class MathEx
{
    public static double Log2(double value) => Math.Log2(value);
}
