using System;
using dnAnalytics.LinearAlgebra;
using dnAnalytics.Statistics;
namespace MLearning
{
    /// <summary>
    /// PolySpline initialize spline model
    /// must include knots - vector of points inbetween we fit a polynom with min MSE
    /// degree - polynom degree
    /// </summary>
    public class PolySpline
    {
        /// <summary>
        /// inner linear regression model - inputs are modified w.r.t the polynom degree and knots
        /// e.g 2 knots,and degree 3 -> input double will be turned into -> [a,a^2,a^3,(max(a-knot_1,0))^3,(max(a-knot_2,0))^3]
        /// </summary>
        private RegressionModel m_regModel;
        /// <summary>
        /// model knots - break between polynoms.
        /// </summary>
        private double[] m_knots;
        /// <summary>
        /// polynom degree.
        /// </summary>
        private int m_degree;
        /// <summary>
        /// init with regression model, knots and degree
        /// </summary>
        /// <param name="regModel">regression model</param>
        /// <param name="knots">model knots</param>
        /// <param name="degree">polynom degree</param>
        public PolySpline(RegressionModel regModel, double[] knots, int degree)
        {
            m_regModel = regModel;
            m_knots = knots;
            m_degree = degree;
        }
        /// <summary>
        /// inits spline models with train data, model knots and degree
		/// </summary>
		/// <param name="data">train data</param>
		/// <param name="knots">model knots</param>
		/// <param name="degree">polynom degree</param>
		/// <returns>an instance of PolySpline</returns>
		public static PolySpline init(double[,] data, double[] knots, int degree)
        {
            double[,] newData = manipulateData(data, knots, degree);
            double r;
            double[] coeffs = RegressionModel.calcRegressionModel(newData, true, out r);
            RegressionModel regMod = new RegressionModel(coeffs);
            return new PolySpline(regMod, knots, degree);
        }
        /// <summary>
        /// quick and dirty procedure that returns the regression coefficients for the linear regression
        /// model that fits the manipulated data.
		/// </summary>
		/// <param name="data">train data</param>
		/// <param name="knots">model knots</param>
		/// <param name="degree">polynom degree</param>
		/// <returns>a vector of coefficients</returns>
		public static double[] calcSpline(double[,] data, double[] knots, int degree)
        {
            double[,] newData = manipulateData(data, knots, degree);
            double r;
            double[] coeffs = RegressionModel.calcRegressionModel(newData, true, out r);
            return coeffs;
        }
        /// <summary>
        /// polynom degree example: 3->[X,X^2,X^3]
        /// knot example: knots=[1,3,4]:
        /// for input a:
        /// return [a,a^2,a^3,(max(0,a-1))^3,(max(0,a-3))^3,(max(0,a-4))^3]
        /// </summary>
        /// <param name="data">input data</param>
        /// <param name="knots">model knots</param>
        /// <param name="degree">polynom degree</param>
        /// <returns>manipulted data according to rules</returns>
        private static double[,] manipulateData(double[,] data, double[] knots, int degree)
        {
            // Column 0 keeps the target. It is followed by degree power columns and one truncated
            // column per knot. The input is read from column 1 of data, and any further columns
            // are ignored.
            double[,] ans = new double[data.GetLength(0), 1 + degree + knots.Length];
            for (int i = 0; i < data.GetLength(0); i++)
            {
                double[] addAnsRow = manipulteSingleInput(data[i, 1], knots, degree);
                ans[i, 0] = data[i, 0];
                for (int j = 1; j < ans.GetLength(1); j++)
                {
                    ans[i, j] = addAnsRow[j - 1];
                }
            }
            return ans;
        }

        /// <summary>
        /// polynom degree example: 3->[X,X^2,X^3]
		/// knot example: knots=[1,3,4]:
		/// for input a:
		/// return [a,a^2,a^3,(max(0,a-1))^3,(max(0,a-3))^3,(max(0,a-4))^3]
		/// </summary>
		/// <param name="input">input value</param>
		/// <param name="knots">model knots</param>
		/// <param name="degree">polynom degree</param>
		/// <returns>manipulted data according to rules</returns>
		private static double[] manipulteSingleInput(double input, double[] knots, int degree)
        {
            double[] addAnsRow = new double[degree + knots.Length];
            //polynom
            for (int j = 1; j <= degree; j++)
            {
                addAnsRow[j - 1] = Math.Pow(input, j);
            }
            //spline
            int counter = degree;
            for (int j = 0; j < knots.Length; j++)
            {
                // Each knot term is zero left of the knot and (input-knot)^degree right of it. For
                // example, with degree 3 and knot 1, an input of 3 gives 8.
                addAnsRow[counter++] = Math.Pow(Math.Max(0, input - knots[j]), degree);
            }
            return addAnsRow;
        }

        /// <summary>
        /// the input of the model includes the identifier (id<-input[0] , input->input[1])
		/// therefore id needs to be trimed and maipulated before prediction is calculated.
		/// </summary>
		public double getRes(double[] input)
        {
            // input[1] is the value to predict from. Slot 0 is set to 0 here, matching the layout
            // used in training, where column 0 held the target.
            double value = input[1];
            double[] ans = new double[1+m_degree + m_knots.Length];
            double[] addAnsRow = manipulteSingleInput(value, m_knots, m_degree);
            ans[0] = 0;
            for (int j = 1; j < ans.Length; j++)
            {
                ans[j] = addAnsRow[j-1];
            }
            double res = m_regModel.getRes(ans);
            return res;
        }
    }
}
