// Stand-in for the ILNumerics library (not served by any package registry): only the members that
// MLearning calls, handing the matrix math on to MathNet.Numerics.
using System;
using MathNet.Numerics.LinearAlgebra;

namespace ILNumerics.Misc
{
    public class ILDimension
    {
        internal readonly int[] m_dims;

        public ILDimension(params int[] dims)
        {
            m_dims = (int[])dims.Clone();
        }

        public int this[int k]
        {
            get { return m_dims[k]; }
        }
    }
}

namespace ILNumerics
{
    using ILNumerics.Misc;

    /// <summary>
    /// Numeric array stored column-major with its dimensions (MLearning uses only ILArray&lt;double&gt;).
    /// </summary>
    public class ILArray<TElement>
    {
        /// <summary>
        /// Elements are always held as double whatever TElement is, unlike ILNumerics, whose
        /// ILArray&lt;T&gt; stores elements of type T.
        /// </summary>
        internal readonly double[] m_data;
        private readonly ILDimension m_dims;

        /// <summary>
        /// Only two-dimensional arrays work in this stub: the length check and indexing use just
        /// the first two dimensions, whereas ILNumerics arrays can have any number of dimensions.
        /// </summary>
        public ILArray(double[] data, ILDimension dim)
        {
            if (data.Length != dim[0] * dim[1])
                throw new ArgumentException("data length does not match the dimensions");
            m_data = data;
            m_dims = dim;
        }

        public ILArray(int[] dims)
            : this(new double[dims[0] * dims[1]], new ILDimension(dims))
        {
        }

        /// <summary>A row vector, 1 x n.</summary>
        public ILArray(double[] data)
            : this(data, new ILDimension(1, data.Length))
        {
        }

        public static ILArray<TElement> zeros(params int[] dims)
        {
            return new ILArray<TElement>(dims);
        }

        public ILDimension Dimensions
        {
            get { return m_dims; }
        }

        private int linearIndex(int[] idx)
        {
            if (idx.Length == 1)
            {
                if (idx[0] < 0 || idx[0] >= m_data.Length)
                    throw new IndexOutOfRangeException();
                return idx[0];
            }
            if (idx.Length != 2 || idx[0] < 0 || idx[0] >= m_dims[0] || idx[1] < 0 || idx[1] >= m_dims[1])
                throw new IndexOutOfRangeException();
            return idx[0] + idx[1] * m_dims[0];
        }

        public double this[params int[] idx]
        {
            get { return m_data[linearIndex(idx)]; }
            set { m_data[linearIndex(idx)] = value; }
        }

        public double GetValue(params int[] idx)
        {
            return this[idx];
        }

        public ILArray<TElement> T
        {
            get { return ILArray<TElement>.fromMatrix(toMatrix().Transpose()); }
        }

        internal Matrix<double> toMatrix()
        {
            return Matrix<double>.Build.Dense(m_dims[0], m_dims[1], (double[])m_data.Clone());
        }

        internal static ILArray<TElement> fromMatrix(Matrix<double> m)
        {
            return new ILArray<TElement>(m.ToColumnMajorArray(), new ILDimension(m.RowCount, m.ColumnCount));
        }
    }
}

namespace ILNumerics.BuiltInFunctions
{
    public static class ILMath
    {
        public static ILArray<double> multiply(ILArray<double> A, ILArray<double> B)
        {
            return ILArray<double>.fromMatrix(A.toMatrix() * B.toMatrix());
        }

        /// <summary>Exact solution for a square A, least-squares solution for a tall A.</summary>
        public static ILArray<double> linsolve(ILArray<double> A, ILArray<double> B)
        {
            Matrix<double> a = A.toMatrix();
            Matrix<double> b = B.toMatrix();
            Matrix<double> x = a.RowCount == a.ColumnCount ? a.LU().Solve(b) : a.QR().Solve(b);
            return ILArray<double>.fromMatrix(x);
        }

        /// <summary>Singular values as a column, descending; U receives the left singular vectors.</summary>
        public static ILArray<double> svd(ILArray<double> A, ref ILArray<double> U)
        {
            var svd = A.toMatrix().Svd(true);
            U = ILArray<double>.fromMatrix(svd.U);
            double[] s = svd.S.ToArray();
            return new ILArray<double>(s, new ILNumerics.Misc.ILDimension(s.Length, 1));
        }

        public static ILArray<double> zeros(int rows, int cols)
        {
            return new ILArray<double>(new int[] { rows, cols });
        }
    }
}
