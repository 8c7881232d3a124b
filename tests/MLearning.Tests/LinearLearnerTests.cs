/*
 * Checks the linear learners that run in this process against data whose true coefficients are
 * known: ridge regression, principal component regression, the three least-squares routines, the
 * mean baseline and two spline fits. Each test writes its training files into the shared Dir from
 * TestData. It then trains through MyMachine or the learner's own initFromTrainFile and compares
 * saved coefficients, reloaded models, swept models and predictions. Sweeps are checked by
 * deleting files or by comparing against a model trained singly with the same settings.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MLearning.Tests
{
    /// <summary>The in-process linear learners, the mean baseline and the splines.</summary>
    public class LinearLearnerTests : TestData
    {
        /// <summary>
        /// The target in column 0 is 3*x1 - 2*x2 + 1 plus noise, so the fitted intercept and slopes
        /// should be near 1, 3 and -2.
        /// </summary>
        private readonly double[][] m_rows = Rows(100, 2, x => 3 * x[1] - 2 * x[2] + 1, noise: 0.1);

        [Fact]
        public void J3_MyRidgeReg_FitsSweepsAndReloads()
        {
            Model model = M(Tool.MY_RIDGE_REG, C: 0.5);
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", m_rows), Dir, model);

            RidgeRegression saved = RidgeRegression.initFromModelFile(Dir, Path.GetFileName(m.getModelFileName()));
            // The coefficients are saved intercept first, then one slope per feature.
            AssertClose(new[] { 1.0, 3, -2 }, saved.m_coeff, 0.05);
            double mean1 = m_rows.Average(r => r[1]);
            Assert.Equal(mean1, saved.m_means[0], 1e-9);
            // The saved variance divides by the row count, since it is an Average, not by the
            // count minus one.
            Assert.Equal(m_rows.Average(r => Math.Pow(r[1] - mean1, 2)), saved.m_vars[0], 1e-9);
            AssertReloads(m, model, m_rows);

            // A constant feature gets slope 0 instead of turning every coefficient into NaN.
            double[][] withConstant = m_rows.Select(r => r.Concat(new[] { 5.0 }).ToArray()).ToArray();
            RidgeRegression constant = RidgeRegression.initFromTrainFile2(Dir, Write("constant.txt", withConstant), Dir, model);
            AssertClose(new[] { 1.0, 3, -2, 0 }, constant.m_coeff, 0.05);

            // The sweep writes one model file per C under the same naming as single training, so
            // the C=50 load below finds the swept file without training.
            RidgeRegression.makeManyModels(Dir, "train.txt", Dir, new[] { 2.0, 50 });
            RidgeRegression swept = RidgeRegression.initFromTrainFile2(Dir, "train.txt", Dir, M(Tool.MY_RIDGE_REG, C: 50));
            swept.deleteModelFile();
            // With the swept file deleted, this call trains afresh; its coefficients must equal
            // the swept ones, and it writes the file again.
            RidgeRegression trained = RidgeRegression.initFromTrainFile2(Dir, "train.txt", Dir, M(Tool.MY_RIDGE_REG, C: 50));
            AssertClose(trained.m_coeff, swept.m_coeff);
            Assert.True(File.Exists(trained.getModelFileName()));
        }

        [Fact]
        public void J12_Average_PredictsTheMeanTarget()
        {
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", m_rows), Dir, M(Tool.AVERAGE));
            // Any input gives the mean of column 0 in training; the features 5 and 5 play no part.
            Assert.Equal(m_rows.Average(r => r[0]), m.getRes(new[] { 0, 5.0, 5 }), 1e-9);
        }

        [Fact]
        public void J16_Pcr_SweepMatchesTrainingForBothOrdersAndDeletes()
        {
            double[][] rows = Rows(100, 4, x => x[1] - 2 * x[2] + 0.5 * x[3] + 4 * x[4], noise: 0.1);
            Write("train.txt", rows);
            Directory.CreateDirectory(Dir + "swept");
            // Both W values are swept into a separate folder so that each swept model can be
            // compared with the one trained singly under the same file name.
            PCR.makeManyModels(Dir, "train.txt", Dir + "swept/", new[] { 0.5 }, new[] { 2 }, Scale.Mean0STD1, new[] { 0.0, 1 });
            foreach (double W in new[] { 0.0, 1 })
            {
                Model model = M(Tool.PCR, C: 0.5, D: 2, W: W, scale: Scale.Mean0STD1);
                MyMachine m = MyMachine.initFromTrainFile(Dir, "train.txt", Dir, model);
                string name = Path.GetFileName(m.getModelFileName());
                PCR swept = PCR.initFromModelFile(Dir + "swept/", name);
                AssertClose(swept.m_coeff, PCR.initFromModelFile(Dir, name).m_coeff);

                m.deleteModelFile();
                Assert.False(File.Exists(Dir + name));
                swept.deleteModelFile();
                Assert.False(File.Exists(Dir + "swept/" + name));
            }
            // The correlation ranking keeps the components that explain the target: a better fit
            // than the two largest components.
            double[] errs = new[] { 0.0, 1 }.Select(W => Rmse(PCR.initFromTrainFile(Dir, "train.txt", Dir, M(Tool.PCR, C: 0.5, D: 2, W: W, scale: Scale.Mean0STD1)), rows)).ToArray();
            Assert.True(errs[1] < errs[0]);

            // Centred only, all components and no ridge: the least-squares line.
            double r2;
            AssertClose(RegressionModel.calcRegressionModel(Utils.jaggedArrToReg(rows), true, out r2),
                        PCR.initFromTrainFile(Dir, "train.txt", Dir, M(Tool.PCR, D: 4, scale: Scale.Mean0)).m_coeff, 1e-6);
            // Raw and min-max scaled inputs: the fitted slopes carry over to the raw inputs.
            foreach (Scale scale in new[] { Scale.False, Scale.True })
                Assert.True(Rmse(PCR.initFromTrainFile(Dir, "train.txt", Dir, M(Tool.PCR, D: 4, scale: scale)), rows) < 0.3 * Spread(rows));
        }

        [Fact]
        public void J19_RegressionVariantsAgree()
        {
            double[,] data = Utils.jaggedArrToReg(m_rows);
            double r1, r2, r3;
            double[] c1 = RegressionModel.calcRegressionModel(data, true, out r1);
            AssertClose(c1, RegressionModel.calcRegressionModel2(data, true, out r2));
            AssertClose(c1, RegressionModel.calcRegressionModel3(data, true, out r3));
            Assert.Equal(r1, r2, 1e-9);
            Assert.Equal(r1, r3, 1e-9);
            // Without an intercept only the two slopes come back, and noise-free rows give them
            // exactly.
            AssertClose(new[] { 3.0, -2 }, RegressionModel.calcRegressionModel(Utils.jaggedArrToReg(Rows(20, 2, x => 3 * x[1] - 2 * x[2])), false, out r1));

            // The same rows, as CSV with a header line, must give the same coefficients through
            // the file overload.
            File.WriteAllLines(Dir + "train.csv", new[] { "y,x1,x2" }.Concat(m_rows.Select(r => string.Join(",", r.Select(v => v.ToString("R"))))));
            AssertClose(c1, RegressionModel.calcRegressionModel(Dir + "train.csv", out r2));

            // Rows 0..49 follow one line, rows 50..99 another: the listed rows decide the fit.
            double[][] mixed = m_rows.Take(50).Concat(Rows(50, 2, x => -x[1] + 7, seed: 3)).ToArray();
            RegressionModel second = new RegressionModel(mixed, Enumerable.Range(50, 50).ToArray());
            // Only rows 50..99, which follow -x1 + 7, are fitted, so the intercept is 7, x1 has
            // slope -1 and x2 has none.
            AssertClose(new[] { 7.0, -1, 0 }, second.m_coeff);

            RidgeRegression ridge = RidgeRegression.initFromArr(data, M(Tool.MY_RIDGE_REG, C: 3));
            // Models from the C list come back in list order, so index 1 is C=3 and must match the
            // single fit.
            AssertClose(ridge.m_coeff, RidgeRegression.makeManyModels(data, new[] { 1.0, 3 })[1].m_coeff);
            double sumAbs, sumSquare;
            double[] errors = ridge.getErrors(data, out sumAbs, out sumSquare);
            // Each error is the target minus the prediction, and sumSquare is the sum of their
            // squares.
            Assert.Equal(m_rows[7][0] - ridge.getRes(m_rows[7]), errors[7], 1e-12);
            Assert.Equal(errors.Sum(e => e * e), sumSquare, 1e-9);
        }

        [Fact]
        public void J20_SplinesPassThroughTheirData()
        {
            double[,] knots = { { 0, 1 }, { 1, 3 }, { 2, 2 }, { 4, 5 }, { 5, 0 } };
            NaturalSpline ns = NaturalSpline.init(knots);
            for (int i = 0; i < knots.GetLength(0); i++)
                Assert.Equal(knots[i, 1], ns.getRes(new[] { 0, knots[i, 0] }), 1e-9);
            // Right of the last knot: continuous there, then along its tangent.
            double h = 1e-6, slope = (ns.getRes(new[] { 0, 5.0 }) - ns.getRes(new[] { 0, 5 - h })) / h;
            // A backward difference over 1e-6 estimates the slope at the last knot, where the
            // value is 0; two units further right, the spline should give 0 + 2*slope.
            Assert.Equal(0, ns.getRes(new[] { 0, 5 + h }), 1e-4);
            Assert.Equal(2 * slope, ns.getRes(new[] { 0, 7.0 }), 1e-3);

            // One cubic with a truncated term (x-1)^3 that switches on past the knot at 1.
            Func<double, double> cubic = x => 1 + x - 0.5 * x * x + 0.25 * Math.Pow(Math.Max(x - 1, 0), 3);
            double[,] data = new double[30, 2];
            for (int i = 0; i < 30; i++)
            {
                // The 30 abscissae run from -2 to 2.35 in steps of 0.15, so 2.2 lies inside the
                // data.
                data[i, 1] = -2 + i * 0.15;
                data[i, 0] = cubic(data[i, 1]);
            }
            PolySpline ps = PolySpline.init(data, new[] { 1.0 }, 3);
            Assert.Equal(cubic(2.2), ps.getRes(new[] { 0, 2.2 }), 1e-9);
            // The coefficients are on 1, x, x^2, x^3 and the truncated (x-1)^3 term; the
            // generating cubic has no x^3 term, hence the 0.
            AssertClose(new[] { 1.0, 1, -0.5, 0, 0.25 }, PolySpline.calcSpline(data, new[] { 1.0 }, 3));
        }
    }
}
