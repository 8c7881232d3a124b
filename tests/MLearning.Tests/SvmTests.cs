/*
 * Trains libsvm regressions through MyMachine and checks them against the svm-predict program, the
 * model file's name and first line, reloading, deletion, and a refused setting. The same class
 * also trains the Zig and Unified tools. Data come from Rows in a per-test temporary folder.
 * Several tests expect a second train call on the same file to load the saved model instead of
 * retraining.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MLearning.Tests
{
    /// <summary>SVMModel through libsvm's svm-train, and the two learners beside it: Zig and Unified.</summary>
    public class SvmTests : TestData
    {
        [Theory]
        [InlineData(Scale.Mean0STD1)]
        [InlineData(Scale.Mean0)]
        public void J4_NuSvrRbf_AgreesWithSvmPredictReloadsAndDeletes(Scale scale)
        {
            double[][] rows = Rows(200, 2, x => Math.Sin(x[1]) + 0.5 * x[2]);
            // Features away from 0, so that a row left uncentred predicts far off.
            foreach (double[] r in rows)
                r[1] += 10;
            Model model = M(Tool.LIB_SVM, T: 2, G: 0.5, C: 10, NU: 0.5, scale: scale);
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", rows), Dir, model);
            Assert.True(Rmse(m, rows) < 0.05);

            // svm-predict on the same rows, scaled as training scaled them.
            double[,] data = Utils.dataFileToArr(Dir + "train.txt", ref model);
            double[] means = null, vars = null, mins = null, maxs = null;
            Utils.writeFile(Dir + "scaled.txt", Utils.scaleDataArr(data, scale, ref means, ref vars, ref mins, ref maxs, -1, 1), FileFormat.LIB_SVM);
            // The -q flag quiets svm-predict, which writes one prediction per line to out.txt in
            // the order of the scaled rows.
            Process p = Process.Start("svm-predict", new[] { "-q", Dir + "scaled.txt", m.getModelFileName(), Dir + "out.txt" });
            p.WaitForExit();
            double[] expected = File.ReadAllLines(Dir + "out.txt").Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            double[] actual = Predict(m, rows);
            for (int i = 0; i < rows.Length; i++)
                Assert.Equal(expected[i], actual[i], 1e-6);

            AssertReloads(m, model, rows);
            m.deleteModelFile();
            // After deletion, no file starting with SVM# may remain in the folder.
            Assert.Empty(Directory.GetFiles(Dir, "SVM#*"));
        }

        [Fact]
        public void J4_EpsilonSvrLinear_FitsALine()
        {
            double[][] rows = Rows(100, 2, x => 3 * x[1] - 2 * x[2] + 1);
            // The test expects NU -1 to produce an epsilon_svr model, and the NU and W values to
            // appear in the model file's name.
            Model model = M(Tool.LIB_SVM_BUG, T: 0, C: 10, NU: -1, W: 0.01, scale: Scale.True);
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", rows), Dir, model);

            Assert.Contains("NU-1W0.01", m.getModelFileName());
            Assert.StartsWith("svm_type epsilon_svr", File.ReadAllText(m.getModelFileName()));
            Assert.True(Rmse(m, rows) < 0.05);
            AssertReloads(m, model, rows);
        }

        [Fact]
        public void J4_RefusedSetting_Throws()
        {
            // C 0 must be refused, and the failed call must leave no SVM# model file behind.
            Model model = M(Tool.LIB_SVM, T: 2, G: 0.5, C: 0, NU: 0.5, scale: Scale.Mean0STD1);
            string train = Write("train.txt", Rows(20, 1, x => x[1]));
            Assert.ThrowsAny<Exception>(() => MyMachine.initFromTrainFile(Dir, train, Dir, model));
            Assert.Empty(Directory.GetFiles(Dir, "SVM#*"));
        }

        [Fact]
        public void J17_Zig_TwoRoundsSumToTheTarget()
        {
            double[][] rows = Rows(40, 1, x => 3 * x[1] + 1);
            // Two rounds on a noise-free line must fit it to within an RMSE of 0.01.
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", rows), Dir, M(Tool.Zig, T: 2));
            Assert.True(Rmse(m, rows) < 0.01);

            // A curve the line cannot follow: the second round fits only what the first one left,
            // so it does not add the first round's SVM again and worsen the fit.
            rows = Rows(100, 1, x => x[1] + Math.Exp(1.3 * x[1]));
            Write("curve.txt", rows);
            double once = Rmse(MyMachine.initFromTrainFile(Dir, "curve.txt", Dir, M(Tool.Zig, T: 1)), rows);
            // The second round may improve the fit slightly but must not be worse than one round
            // by more than 1e-3.
            Assert.True(Rmse(MyMachine.initFromTrainFile(Dir, "curve.txt", Dir, M(Tool.Zig, T: 2)), rows) < once + 1e-3);
        }

        [Fact]
        public void J13_Unified_FitsOneLineThroughAllFilesAndCaches()
        {
            // Two parallel lines of slope 2 with intercepts 1 and 5, generated from different
            // seeds so the x values differ between files.
            Write("a.txt", Rows(20, 1, x => 2 * x[1] + 1, seed: 1));
            Write("b.txt", Rows(20, 1, x => 2 * x[1] + 5, seed: 2));
            Model model = M(Tool.UNIFIED);
            MyMachine m = MyMachine.initFromTrainFile(Dir, "a.txt,b.txt", Dir, model);

            Assert.Equal(Dir + "Unified#a.txt,b.txt.txt", m.getModelFileName());
            double[] coeff = File.ReadAllLines(m.getModelFileName()).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // coeff[0] is the intercept and coeff[1] the slope; one line through both files should
            // have a slope near 2 and an intercept between the two, near 3.
            Assert.Equal(2.0, coeff[1], 0.2);
            Assert.True(coeff[0] > 2 && coeff[0] < 4);

            // With a.txt emptied, a matching prediction can only come from the saved model file,
            // not from retraining.
            File.WriteAllText(Dir + "a.txt", "");
            MyMachine cached = MyMachine.initFromTrainFile(Dir, "a.txt,b.txt", Dir, model);
            // Column 0 of an input row is the target slot, as in the train rows, so 1.5 is the
            // feature value.
            Assert.Equal(m.getRes(new[] { 0, 1.5 }), cached.getRes(new[] { 0, 1.5 }));
        }
    }
}
