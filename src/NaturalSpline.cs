using System;

namespace MLearning
{
    /// <summary>
    /// Natural cubic spline through (x, y) pairs. Column 0 of the data holds x and column 1 holds
    /// y. Segment i is evaluated as a + b*t + c*t^2 + d*t^3, where t = x - m_x[i].
    /// </summary>
    public class NaturalSpline : GeneralModel
    {
        public double[] m_x, m_a, m_b, m_c, m_d;

        public NaturalSpline(double[] x, double[] a, double[] b, double[] c, double[] d)
        {
            m_x = x;
            m_a = a;
            m_b = b;
            m_c = c;
            m_d = d;
        }

        /// <summary>
        /// Rows must be sorted by ascending x with no repeated x. A zero-width interval divides by
        /// zero. With fewer than two rows, an array is given a negative size and construction
        /// throws.
        /// </summary>
        public static NaturalSpline init(double[,] data)
        {
            /// ***************** build spline ************
            int n = data.GetLength(0) - 1;
            double[] y = new double[n + 1];
            for (int i = 0; i < n + 1; i++)
            {
                y[i] = data[i, 1];
            }

            /// calc the first derivative
            /// calc the second derivative


            double[] h = new double[n];
            double[] b = new double[n];
            double[] d = new double[n];
            for (int i = 0; i < n; i++)
            {
                // h[i] is the width of interval i. For example, knots at 1 and 4 give h = 3.
                h[i] = data[i + 1, 0] - data[i, 0];
            }

            double[] w = new double[n - 1];

            for (int i = 1; i < n; i++)
            {
                // This is the right-hand side of the tridiagonal system for the second-derivative
                // coefficients. It is the jump in slope between the two neighbouring intervals,
                // times 3.
                w[i - 1] = 3 * (y[i + 1] - y[i]) / h[i] - 3 * (y[i] - y[i - 1]) / h[i - 1];

            }

            /// Solving Tridiagonal Matrix

            double[] c = new double[n + 1];
            double[] A = new double[n + 1];
            double[] B = new double[n + 1];
            double[] p = new double[n + 1];

            // Forward sweep of the tridiagonal (Thomas) solve. Forcing row 0 to 1, 0, 0 fixes the
            // quadratic coefficient at the first knot to zero, which is the natural boundary
            // condition.
            A[0] = 1; B[0] = 0; p[0] = 0;

            for (int i = 1; i < n; i++)
            {
                // 2*(x[i+1]-x[i-1]) equals 2*(h[i-1]+h[i]), the diagonal of the system, reduced by
                // the elimination of the previous row.
                A[i] = 2 * (data[i + 1, 0] - data[i - 1, 0]) - h[i - 1] * B[i - 1];
                B[i] = h[i] / A[i];
                p[i] = (w[i - 1] - h[i - 1] * p[i - 1]) / A[i];
            }

            A[n] = 1; p[n] = 0;/// the boundary condition for the end point
            c[n] = 0;

            for (int i = n - 1; i > -1; i--)
            {
                // Back substitution yields c, the quadratic coefficient. The linear term (b) and
                // cubic term (d) of each segment are then derived from c and the interval width.
                c[i] = p[i] - B[i] * c[i + 1];
                b[i] = (y[i + 1] - y[i]) / h[i] - h[i] * (c[i + 1] + 2 * c[i]) / 3;
                d[i] = (c[i + 1] - c[i]) / (3 * h[i]);

            }

            double[] xx = new double[n + 1];
            for (int i = 0; i < n + 1; i++) xx[i] = data[i, 0];
            // The argument order maps the slope array to m_b and the cubic array to m_d. xx keeps
            // all n + 1 knots: the left ends of the n segments and the last x.
            return new NaturalSpline(xx, y, b, c, d);

        }

        

        

        public double getRes(double[] input)
        {
            /// make a prediction
            double x = input[1];
            double pred = 0;
            if (x >= m_x[0] && x <= m_x[m_x.Length-1])
            {
                int m = -1;
                // Finds the first stored knot that is at least x, then uses the segment that
                // starts one knot earlier.
                for (int i = 1; i < m_x.Length; i++)
                {
                    if (x <= m_x[i])
                    {
                        m = i - 1;
                        break;
                    }
                }

                pred = m_a[m] + m_b[m] * (x - m_x[m]) + m_c[m] * Math.Pow(x - m_x[m], 2)
                       + m_d[m] * Math.Pow(x - m_x[m], 3);

            }
            else
            {
                // Outside the knot range the curve goes on as a straight line: left of the first
                // knot with the first segment's constant and slope, right of the last knot along
                // the tangent at the last knot (the last segment's slope at its right end).
                int m = 0;
                double slope = m_b[0];
                if (x > m_x[m_x.Length-1])
                {
                    m = m_x.Length - 1;
                    double h = m_x[m] - m_x[m - 1];
                    slope = m_b[m - 1] + 2 * m_c[m - 1] * h + 3 * m_d[m - 1] * h * h;
                }
                pred = m_a[m] + slope * (x - m_x[m]);
            }

            return pred;
        }

        public void deleteModelFile()
        {
            
        }

        public string getModelFileName()
        {
            return "";
        }
    }
}
