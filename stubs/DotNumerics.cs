// Stand-in for the DotNumerics library (not served by any package registry): only the members that
// MLearning calls, handing the math on to MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra.Double;

namespace DotNumerics.LinearAlgebra
{
    public class Vector
    {
        private readonly DenseVector m_vec;

        public Vector(double[] data)
        {
            m_vec = DenseVector.OfArray(data);
        }

        public double DotProduct(Vector other)
        {
            return m_vec.DotProduct(other.m_vec);
        }
    }
}
