/*
 * Trains the REGRESSION tool on a noise-free plane and checks the model file's name, exact
 * predictions, and that a second train call with the same file and model gives the same
 * predictions; it then checks reloading and deletion of the model file.
 */
using System.IO;
using Xunit;

namespace MLearning.Tests
{
    public class RegressionTests : TestData
    {
        [Fact]
        public void J1_Regression_TrainsCachesAndReloads()
        {
            double[][] rows = Rows(50, 2, x => 3 * x[1] - 2 * x[2] + 1);
            Model model = M(Tool.REGRESSION);
            MyMachine m = MyMachine.initFromTrainFile(Dir, Write("lin.txt", rows), Dir, model);

            // The expected name is the tool name, then '#', then the train file name, then ".txt".
            Assert.Equal(Dir + "Regression#lin.txt.txt", m.getModelFileName());
            Assert.True(File.Exists(m.getModelFileName()));
            foreach (double[] r in rows)
                Assert.Equal(r[0], m.getRes(r), 1e-9);

            MyMachine cached = MyMachine.initFromTrainFile(Dir, "lin.txt", Dir, model);
            Assert.Equal(Predict(m, rows), Predict(cached, rows));
            AssertReloads(m, model, rows);

            cached.deleteModelFile();
            Assert.False(File.Exists(m.getModelFileName()));
        }
    }
}
