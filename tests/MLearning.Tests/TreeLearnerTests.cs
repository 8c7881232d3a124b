/*
 * Trains the in-process tree learners and ensembles (regression tree, boosted trees, additive
 * groves, random forest, model tree and M5P) on generated data. The tests check the fit, reloading
 * through MyMachine, and reuse of the saved model on a second train call. The ensemble tests also
 * check that getRes over a range of trees or groves combines correctly into the whole prediction.
 * The model tree and M5P tests compare a file written by makeManyModels with the trained model,
 * and the last test calls pruning and feature importance directly.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MLearning.Tests
{
    /// <summary>The in-process tree learners and ensembles.</summary>
    public class TreeLearnerTests : TestData
    {
        /// <summary>
        /// The ensemble tests share this plane, 1 + 3·x1 − 2·x2, with Gaussian noise of 0.1.
        /// </summary>
        private readonly double[][] m_rows = Rows(200, 2, x => 3 * x[1] - 2 * x[2] + 1, noise: 0.1);

        [Fact]
        public void J8_RegTree_LearnsAStepPrunedOnTheValidationFile()
        {
            // The target is a step at x1 = 0.5, and x2 plays no part.
            Func<double[], double> step = x => x[1] > 0.5 ? 5 : -5;
            double[][] rows = Rows(100, 2, step, seed: 1, noise: 0.5);
            Write("train.txt", rows);
            Write("valid.txt", Rows(50, 2, step, seed: 2, noise: 0.5));
            Model model = M(Tool.REG_TREE, T: 5, D: 4);
            // The second, comma-separated name is the validation file that the test name says
            // pruning uses.
            MyMachine m = MyMachine.initFromTrainFile(Dir, "train.txt,valid.txt", Dir, model);

            // These inputs sit far from the step on either side, and the 0.5 tolerance leaves room
            // for the noise of 0.5 on the targets.
            Assert.Equal(5, m.getRes(new[] { 0, 2.0, 0 }), 0.5);
            Assert.Equal(-5, m.getRes(new[] { 0, -2.0, 0 }), 0.5);
            AssertReloads(m, model, rows);
            Assert.Equal(Predict(m, rows), Predict(MyMachine.initFromTrainFile(Dir, "train.txt,valid.txt", Dir, model), rows));

            // Too few rows to split: the tree stays one leaf, the mean target.
            MyMachine leaf = MyMachine.initFromTrainFile(Dir, Write("few.txt", rows.Take(9).ToArray()) + ",valid.txt", Dir, model);
            // With only nine rows, the single leaf must return exactly the mean of their targets.
            Assert.Equal(rows.Take(9).Average(r => r[0]), leaf.getRes(rows[0]), 1e-9);
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(-1, 2)]
        [InlineData(0.5, 2)]
        public void J9_MyBstTree_FollowsTargetAndReloads(double W, double R)
        {
            Model model = M(Tool.MY_BST_TREE, T: 60, D: 4, G: 0.2, NU: 0.8, C: 5, W: W, R: R);
            // AssertTrainsAndReloads requires the RMSE to stay below 0.3 of the targets' spread.
            MyMachine m = AssertTrainsAndReloads(model, Write("train.txt", m_rows), m_rows, 0.3);

            // J18: the ranges [0, k) and [k, T) add up to the whole sum.
            BoostedTree bst = BoostedTree.initFromModelFile2(Dir, Path.GetFileName(m.getModelFileName()));
            // Boosted trees add their outputs, so getRes(r) must equal getRes(r, 0, 25) +
            // getRes(r, 25, 60).
            foreach (double[] r in m_rows.Take(5))
                Assert.Equal(bst.getRes(r), bst.getRes(r, 0, 25) + bst.getRes(r, 25, 60), 1e-9);
        }

        [Fact]
        public void J10_AdditiveGroves_TrainsAndReloadsSeveralGroves()
        {
            Model model = M(Tool.AG, T: 3, G: 4, D: 2, NU: 0.8, W: 0.001);
            MyMachine m = AssertTrainsAndReloads(model, Write("train.txt", m_rows), m_rows, 0.3);

            // J18: the groves' mean over [0, 1) and [1, 3), weighted by their sizes.
            AdditiveGroves ag = AdditiveGroves.initFromModelFile(Dir, Path.GetFileName(m.getModelFileName()));
            // getRes is a mean over groves, so with 3 groves, 3·mean(all) = 1·mean(grove 0) +
            // 2·mean(groves 1 and 2).
            foreach (double[] r in m_rows.Take(5))
                Assert.Equal(3 * ag.getRes(r), ag.getRes(r, 0, 1) + 2 * ag.getRes(r, 1, 3), 1e-9);
        }

        [Fact]
        public void AdditiveGroves_MinNodeSizeReachesTheTrees()
        {
            Model model = M(Tool.AG, T: 1, G: 32, D: 1, NU: 1, W: 0.001);
            AdditiveGroves ag = AdditiveGroves.initFromTrainFile(Dir, Write("train.txt", Rows(60, 1, x => x[1] * x[1])), Dir, model);
            // The sixth line of the model file is split into integers, and every one must be at
            // least 10.
            string[] samples = File.ReadAllLines(ag.getModelFileName())[5].Trim().Split(' ');
            Assert.All(samples, s => Assert.True(int.Parse(s) >= 10));
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(-1, 2)]
        [InlineData(0.5, 2)]
        public void J11_MyRandForest_PredictsAndReloads(double C, double R)
        {
            Model model = M(Tool.MY_RAND_FOREST, T: 20, D: 3, G: 1, NU: 1, W: 1, C: C, R: R);
            MyMachine m = AssertTrainsAndReloads(model, Write("train.txt", m_rows), m_rows, 0.3);

            // J18: the mean over [0, 5) and [5, 20), weighted by their sizes.
            RandomForest rf = RandomForest.initFromModelFile2(Dir, Path.GetFileName(m.getModelFileName()));
            // The forest's output is a mean, so 20·whole = 5·mean(first 5 trees) + 15·mean(trees 5
            // to 19).
            foreach (double[] r in m_rows.Take(5))
                Assert.Equal(20 * rf.getRes(r), 5 * rf.getRes(r, 0, 5) + 15 * rf.getRes(r, 5, 20), 1e-9);
        }

        [Fact]
        public void J14_ModelTree_SweptFileMatchesTrainedModel()
        {
            // Two linear pieces meet at x1 = 0, so one split with linear leaves can fit them.
            double[][] rows = Rows(200, 2, x => x[1] > 0 ? 2 * x[2] + 3 : -x[2], noise: 0.1);
            Model model = M(Tool.MODEL_TREE, T: 10, C: 0.5, G: 1, W: 0, R: 0.1, D: 1);
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", rows), Dir, model);
            Assert.True(Rmse(m, rows) < 0.5 * Spread(rows));
            AssertReloads(m, model, rows);

            Directory.CreateDirectory(Dir + "swept");
            // The test expects one swept file to carry the trained model's file name and to
            // predict exactly as the trained model does.
            ModelTree.makeManyModels(Dir, "train.txt", Dir + "swept/", model, new[] { 0.1, 0.5 });
            MyMachine swept = MyMachine.initFromModelFile(Dir + "swept/", Path.GetFileName(m.getModelFileName()), model);
            AssertClose(Predict(m, rows), Predict(swept, rows));
        }

        [Fact]
        public void J15_M5P_SweptFileMatchesTrainedModel()
        {
            double[][] rows = Rows(200, 2, x => x[1] > 0 ? 2 * x[2] + 3 : -x[2], noise: 0.1);
            Model model = M(Tool.M5P, T: 10, C: 0.5, G: 15, D: 1);
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("train.txt", rows), Dir, model);
            Assert.True(Rmse(m, rows) < 0.2 * Spread(rows));
            AssertReloads(m, model, rows);

            Directory.CreateDirectory(Dir + "swept");
            // The model's C 0.5, G 15 and D 1 each appear among the three lists of swept values,
            // and the swept folder must hold a file under the trained model's name.
            M5P.makeManyModels(Dir, "train.txt", Dir + "swept/", model, new[] { 0.1, 0.5 }, new[] { 5.0, 15 }, new[] { 0, 1 });
            MyMachine swept = MyMachine.initFromModelFile(Dir + "swept/", Path.GetFileName(m.getModelFileName()), model);
            AssertClose(Predict(m, rows), Predict(swept, rows));
        }

        [Fact]
        public void J23_PruningAndImportance()
        {
            double[][] rows = Rows(200, 2, x => x[1] > 0 ? 2 * x[2] + 3 : -x[2], noise: 0.1);
            // The rows are transposed so that each inner array is one column, with column 0
            // holding the targets.
            double[][] data = Utils.getTranspose(rows);
            int[] all = Enumerable.Range(0, rows.Length).ToArray();

            // Each learner gets its own copy of the index array.
            RegressionTree tree = new RegressionTree(data, M(Tool.REG_TREE, T: 2, D: 6), (int[])all.Clone());
            tree.pruneTree(3);
            // Nodes with a left child are internal nodes, so pruning to 3 must leave exactly 3 of
            // them.
            Assert.Equal(3, tree.m_nodes.Values.Count(n => n.m_leftIndex != -1));

            ModelTree mt = new ModelTree(data, M(Tool.MODEL_TREE, T: 20, C: 0.5, G: 1, R: 0.1), (int[])all.Clone());
            var importance = mt.toFile(Dir + "mt.txt", false, 0);
            // Feature 1 decides which linear piece applies, so its importance must be positive.
            Assert.True(importance[1] > 0);
        }
    }
}
