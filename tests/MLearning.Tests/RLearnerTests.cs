/*
 * Trains the R-based learners (ridge regression, boosted trees, random forest and MARS) through
 * MyMachine on generated rows in a per-test temporary folder. Each test then checks the fit
 * against the targets, the saved model file's contents, reloading through AssertReloads and
 * deletion of the model file. Three of the tests train from a folder whose name contains a
 * backslash. The last test checks that an R failure surfaces as an exception and is also written
 * to errLog.txt in the working folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MLearning.Tests
{
    /// <summary>The learners that train in R through the connector stand-in (needs R and its packages).</summary>
    public class RLearnerTests : TestData
    {
        /// <summary>
        /// The target is 1 + 3·x1 − 2·x2 plus Gaussian noise with standard deviation 0.1, so the
        /// fitted coefficients should come out near (1, 3, −2), intercept first.
        /// </summary>
        private readonly double[][] m_rows = Rows(150, 2, x => 3 * x[1] - 2 * x[2] + 1, noise: 0.1);

        /// <summary>Trains from a folder whose name holds a backslash, as Windows paths do.</summary>
        private MyMachine TrainInBackslashDir(Model model, double[][] rows)
        {
            // On Linux the backslash is an ordinary character, so this creates one folder named
            // win\data, and the train file path then mixes both separators.
            Directory.CreateDirectory(Dir + @"win\data");
            Write(@"win\data/train.txt", rows);
            return MyMachine.initFromTrainFile(Dir + @"win\data/", "train.txt", Dir, model);
        }

        [Fact]
        public void J2_RidgeReg_ExportsCoefficientsMeansAndVariances()
        {
            Model model = M(Tool.RIDGE_REG, C: 0.1);
            MyMachine m = TrainInBackslashDir(model, m_rows);

            // The model file has three lines: the coefficients with the intercept first, then the
            // feature means, then the feature variances.
            string[] lines = File.ReadAllLines(m.getModelFileName());
            Assert.Equal(3, lines.Length);
            double[] coeff = lines[0].Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(new[] { 1.0, 3.0, -2.0 }, coeff, (a, b) => Math.Abs(a - b) < 0.05);
            double mean1 = m_rows.Average(r => r[1]);
            // This is the population variance, divided by n rather than n − 1, and the file must
            // hold that value to within 1e-9.
            double var1 = m_rows.Average(r => Math.Pow(r[1] - mean1, 2));
            Assert.Equal(mean1, double.Parse(lines[1].Split(' ')[0], CultureInfo.InvariantCulture), 1e-9);
            Assert.Equal(var1, double.Parse(lines[2].Split(' ')[0], CultureInfo.InvariantCulture), 1e-9);

            // Reading the file back through RidgeRegression must restore the same first mean and
            // first variance.
            RidgeRegression reloaded = RidgeRegression.initFromModelFile(Dir, Path.GetFileName(m.getModelFileName()));
            Assert.Equal(mean1, reloaded.m_means[0], 1e-9);
            Assert.Equal(var1, reloaded.m_vars[0], 1e-9);
            // The MyMachine returned by AssertReloads points at the same file, so deleting through
            // it removes m's model file.
            AssertReloads(m, model, m_rows).deleteModelFile();
            Assert.False(File.Exists(m.getModelFileName()));
        }

        [Fact]
        public void J5_BstTree_FollowsTargetsReloadsAndSplitsIntoRanges()
        {
            Model model = M(Tool.BST_TREE, T: 100, D: 3, G: 0.1, NU: 0.5);
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", m_rows), Dir, model);

            Assert.True(Rmse(m, m_rows) < 0.2 * Spread(m_rows));
            AssertReloads(m, model, m_rows);

            BoostedTree bst = BoostedTree.initFromModelFile(Dir, Path.GetFileName(m.getModelFileName()), model);
            // With T 100, the sums over trees [0, 40) and [40, 100) must add up to the full
            // prediction.
            foreach (double[] r in m_rows.Take(5))
                Assert.Equal(bst.getRes(r), bst.getRes(r, 0, 40) + bst.getRes(r, 40, 100), 1e-9);
            m.deleteModelFile();
            Assert.False(File.Exists(m.getModelFileName()));
        }

        [Fact]
        public void J6_RandForest_FollowsTargetsAndReloads()
        {
            Model model = M(Tool.RAND_FOREST, T: 50, D: 5, G: 1, NU: 1, W: 1);
            MyMachine m = TrainInBackslashDir(model, m_rows);

            // RMSE on the training rows must stay under a fifth of the targets' spread around
            // their mean.
            Assert.True(Rmse(m, m_rows) < 0.2 * Spread(m_rows));
            AssertReloads(m, model, m_rows);
        }

        [Fact]
        public void J7_Mars_FitsPiecewiseLinearTargetAndReloads()
        {
            double[][] rows = Rows(150, 2, x => Math.Max(x[1] - 1, 0) * 4 - x[2]);
            Model model = M(Tool.MARS, D: 1);
            MyMachine m = TrainInBackslashDir(model, rows);

            // The target is a hinge at x1 = 1 with no noise, so MARS must match it almost exactly.
            Assert.True(Rmse(m, rows) < 0.05);
            AssertReloads(m, model, rows);
        }

        [Fact]
        public void RError_SurfacesAsExceptionAndIsLogged()
        {
            Model model = M(Tool.BST_TREE, T: 10, D: 1, G: 0.1, NU: 0.5);
            string log = Directory.GetCurrentDirectory() + "/errLog.txt";
            string before = File.Exists(log) ? File.ReadAllText(log) : null;
            try
            {
                // Twenty rows are too few for this setting, and the test expects R's "too small"
                // text to appear in the exception message.
                Exception e = Assert.ThrowsAny<Exception>(() =>
                    BoostedTree.initFromTrainFile(Dir, Write("small.txt", m_rows.Take(20).ToArray()), Dir, model));
                Assert.Contains("too small", e.Message);
                Assert.Contains(model.ToString2(), File.ReadAllText(log));
            }
            finally
            {
                // Put errLog.txt back as it was: delete it if this test created it, otherwise
                // restore its earlier text.
                if (before == null)
                    File.Delete(log);
                else
                    File.WriteAllText(log, before);
            }
        }
    }
}
