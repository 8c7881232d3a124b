using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MLearning;
using Xunit;

// The learners share scratch files in the working folder (regTree.txt, temp.txt, errLog.txt).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MLearning.Tests
{
    /// <summary>A fresh folder for each test's data and model files, deleted after the test.</summary>
    public abstract class TestData : IDisposable
    {
        protected readonly string Dir;

        protected TestData()
        {
            Utils.verbosity = 0;
            Dir = Directory.CreateTempSubdirectory("mlearning").FullName + "/";
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
            // Scratch files that some learners leave in the working folder.
            foreach (string f in Directory.GetFiles(".", "tempGroveT*.txt").Concat(new[] { "regTree.txt", "temp.txt" }))
                File.Delete(f);
        }

        /// <summary>n rows of [f(x), x1..xk] with x uniform in [-3, 3] plus Gaussian noise on the target.</summary>
        protected static double[][] Rows(int n, int features, Func<double[], double> f, int seed = 1, double noise = 0)
        {
            Random rand = new Random(seed);
            double[][] rows = new double[n][];
            for (int i = 0; i < n; i++)
            {
                rows[i] = new double[features + 1];
                for (int j = 1; j <= features; j++)
                    rows[i][j] = rand.NextDouble() * 6 - 3;
                double u1 = 1 - rand.NextDouble(), u2 = rand.NextDouble();
                rows[i][0] = f(rows[i]) + noise * Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
            }
            return rows;
        }

        protected string Write(string name, double[][] rows)
        {
            File.WriteAllLines(Dir + name, rows.Select(r => string.Join(" ", r.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
            return name;
        }

        protected static Model M(Tool tool, int T = 0, double C = 0, double W = 0, double G = 0, double R = 0, int D = 0,
                                 double NU = 0, Scale scale = Scale.False)
        {
            return new Model(T, C, W, G, R, D, NU, scale, tool, false, -1, null);
        }

        protected static double[] Predict(GeneralModel m, double[][] rows)
        {
            return rows.Select(r => m.getRes(r)).ToArray();
        }

        /// <summary>Root mean square of prediction minus target.</summary>
        protected static double Rmse(GeneralModel m, double[][] rows)
        {
            return Math.Sqrt(rows.Average(r => Math.Pow(m.getRes(r) - r[0], 2)));
        }

        /// <summary>Root mean square of the targets around their mean.</summary>
        protected static double Spread(double[][] rows)
        {
            double mean = rows.Average(r => r[0]);
            return Math.Sqrt(rows.Average(r => Math.Pow(r[0] - mean, 2)));
        }

        /// <summary>Loads the saved model again through MyMachine and checks it predicts the same.</summary>
        protected static MyMachine AssertReloads(GeneralModel trained, Model model, double[][] rows, double tol = 1e-9)
        {
            string file = trained.getModelFileName();
            MyMachine reloaded = MyMachine.initFromModelFile(Path.GetDirectoryName(file) + "/", Path.GetFileName(file), model);
            AssertClose(Predict(trained, rows), Predict(reloaded, rows), tol);
            return reloaded;
        }

        /// <summary>
        /// Trains through MyMachine, checks that predictions follow the targets, that the saved
        /// file reloads to the same predictions and that a second train call loads it.
        /// </summary>
        protected MyMachine AssertTrainsAndReloads(Model model, string trainFile, double[][] rows, double maxRmseShare)
        {
            MyMachine m = MyMachine.initFromTrainFile(Dir, trainFile, Dir, model);
            Assert.True(Rmse(m, rows) < maxRmseShare * Spread(rows));
            AssertReloads(m, model, rows);
            Assert.Equal(Predict(m, rows), Predict(MyMachine.initFromTrainFile(Dir, trainFile, Dir, model), rows));
            return m;
        }

        protected static void AssertClose(double[] expected, double[] actual, double tol = 1e-9)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], tol);
        }
    }
}
