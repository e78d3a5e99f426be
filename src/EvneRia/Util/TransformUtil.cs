using System;

namespace EvneRia.Util
{
    public class TransformUtil
    {
        /// <summary>
        /// The principal axis ("X", "Y" or "Z") that a rotation (9 doubles, row by row) turns about.
        /// </summary>
        public static string GetRotationAxis(double[] rotation)
        {
            // The axis is the rotation's fixed direction: from the skew part of the matrix,
            // or, for a half turn where that vanishes, from the diagonal entry closest to 1.
            double[] axis =
            {
                rotation[7] - rotation[5],
                rotation[2] - rotation[6],
                rotation[3] - rotation[1]
            };
            if (Math.Abs(axis[0]) + Math.Abs(axis[1]) + Math.Abs(axis[2]) < 1e-9)
            {
                axis = new[] { rotation[0], rotation[4], rotation[8] };
            }
            else
            {
                axis = new[] { Math.Abs(axis[0]), Math.Abs(axis[1]), Math.Abs(axis[2]) };
            }

            if (axis[0] >= axis[1] && axis[0] >= axis[2]) return "X";
            return axis[1] >= axis[2] ? "Y" : "Z";
        }

        /// <summary>The 3×3 matrix of a right-handed rotation by angle degrees about axis "X", "Y" or "Z".</summary>
        public static double[,] GetRotationalMatrix(string axis, double angle)
        {
            double rad = angle * Math.PI / 180.0;
            double c = Math.Cos(rad);
            double s = Math.Sin(rad);
            switch (axis.ToUpperInvariant())
            {
                case "X":
                    return new double[,] { { 1, 0, 0 }, { 0, c, -s }, { 0, s, c } };
                case "Y":
                    return new double[,] { { c, 0, s }, { 0, 1, 0 }, { -s, 0, c } };
                case "Z":
                    return new double[,] { { c, -s, 0 }, { s, c, 0 }, { 0, 0, 1 } };
                default:
                    throw new ArgumentException($"Unknown rotation axis '{axis}'.", nameof(axis));
            }
        }

        /// <summary>The matrix product a·b.</summary>
        public static double[,] Multiply(double[,] a, double[,] b)
        {
            int rows = a.GetLength(0);
            int inner = a.GetLength(1);
            int cols = b.GetLength(1);
            if (b.GetLength(0) != inner)
            {
                throw new ArgumentException("The matrices cannot be multiplied: their sizes do not match.");
            }

            var product = new double[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    for (int k = 0; k < inner; k++)
                        product[i, j] += a[i, k] * b[k, j];
            return product;
        }
    }
}
