/*
 * Geometry and parsing helpers: Euclidean distance between Point3D values, a tolerance match built
 * on it, and a string-to-double extension. Point3D is a plain mutable coordinate triple.
 */
using System;

namespace WelneZo
{
    static class MathUtils
    {
        private static double Distance(Point3D p1, Point3D p2)
        {
            double dist = Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y) + (p1.Z - p2.Z) * (p1.Z - p2.Z));
            return dist;
        }

        private static double Distance(double a, double b)
        {
            return Math.Abs(a - b);
        }

        /// <summary>
        /// The comparison is strictly less-than. For (0,0,0) and (0.001,0,0) the distance equals
        /// the default 0.001, so the result is false.
        /// </summary>
        private static bool Matches(Point3D p1, Point3D p2, double precision = 0.001)
        {
            if (Distance(p1, p2) < precision)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses double.Parse with the current culture and throws on null or unparsable text.
        /// </summary>
        public static double ToDouble(this string str)
        {
            double d = double.Parse(str);
            return d;
        }
    }

    class Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D()
        {
            X = 0;
            Y = 0;
            Z = 0;
        }

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
