// Stand-in for the dnAnalytics library (not served by any package registry): only the members that
// MLearning calls, handing the math on to MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace dnAnalytics.Statistics
{
    public static class Statistics
    {
        /// <summary>The mean; NaN for an empty array.</summary>
        public static double Mean(double[] data)
        {
            return MathNet.Numerics.Statistics.ArrayStatistics.Mean(data);
        }
    }

    public static class Correlation
    {
        public static double Pearson(double[] a, double[] b)
        {
            return MathNet.Numerics.Statistics.Correlation.Pearson(a, b);
        }
    }
}

namespace dnAnalytics.LinearAlgebra
{
    public class DenseMatrix
    {
        internal readonly Matrix<double> m_mat;

        public DenseMatrix(int rows, int cols)
        {
            m_mat = Matrix<double>.Build.Dense(rows, cols);
        }

        internal DenseMatrix(Matrix<double> mat)
        {
            m_mat = mat;
        }

        public double this[int i, int j]
        {
            get { return m_mat[i, j]; }
            set { m_mat[i, j] = value; }
        }

        public int Rows
        {
            get { return m_mat.RowCount; }
        }

        public int Columns
        {
            get { return m_mat.ColumnCount; }
        }

        public DenseMatrix Transpose()
        {
            return new DenseMatrix(m_mat.Transpose());
        }

        public static DenseMatrix operator *(DenseMatrix a, DenseMatrix b)
        {
            return new DenseMatrix(a.m_mat * b.m_mat);
        }
    }
}

namespace dnAnalytics.LinearAlgebra.Decomposition
{
    /// <summary>A = U() * W() * VT(), with W() the rows x cols matrix of singular values.</summary>
    public class Svd
    {
        private readonly MathNet.Numerics.LinearAlgebra.Factorization.Svd<double> m_svd;

        public Svd(DenseMatrix matrix, bool computeVectors)
        {
            m_svd = matrix.m_mat.Svd(computeVectors);
        }

        public DenseMatrix W()
        {
            return new DenseMatrix(m_svd.W);
        }

        public DenseMatrix U()
        {
            return new DenseMatrix(m_svd.U);
        }

        public DenseMatrix VT()
        {
            return new DenseMatrix(m_svd.VT);
        }
    }
}

namespace dnAnalytics.LinearAlgebra.Solvers.Direct
{
    public class SvdSolver
    {
        /// <summary>Writes the least-squares solution of A X = B into X.</summary>
        public void Solve(DenseMatrix A, DenseMatrix B, DenseMatrix X)
        {
            A.m_mat.Svd(true).Solve(B.m_mat).CopyTo(X.m_mat);
        }
    }
}
