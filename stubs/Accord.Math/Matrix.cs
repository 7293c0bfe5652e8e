// Stand-in for Accord.Math, which no registry here serves. It holds only the two members that
// Views/Grams.cs calls, and hands the work on to MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace Accord.Math
{
    public static class Matrix
    {
        public static double[,] Dot(double[,] a, double[,] b)
        {
            return (Matrix<double>.Build.DenseOfArray(a) * Matrix<double>.Build.DenseOfArray(b)).ToArray();
        }

        public static double[,] Inverse(double[,] matrix)
        {
            return Matrix<double>.Build.DenseOfArray(matrix).Inverse().ToArray();
        }
    }
}
