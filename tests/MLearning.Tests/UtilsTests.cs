/*
 * Checks the data helpers and Model's text forms on a small four-row table whose column 0 is the
 * target, column 1 varies and column 2 is constant. For each scaling mode the results are compared
 * with worked values, and Scaler and Utils.scaleInput must reproduce them for a single row. File
 * writing and reading, subsets, sub-tables, correlations and inner products are compared with
 * hand-computed results.
 */
using System;
using System.IO;
using Xunit;

namespace MLearning.Tests
{
    /// <summary>Data helpers (J21) and model settings as text (J22).</summary>
    public class UtilsTests : TestData
    {
        /// <summary>
        /// Column 1 holds 0, 2, 4, 10, giving mean 4 and population variance (16 + 4 + 0 + 36) / 4
        /// = 14; column 2 is 5 in every row.
        /// </summary>
        private readonly double[,] m_data = { { 10, 0, 5 }, { 20, 2, 5 }, { 30, 4, 5 }, { 40, 10, 5 } };

        [Theory]
        [InlineData(Scale.False, 2, 5)]
        [InlineData(Scale.True, -0.6, 1)]
        [InlineData(Scale.Mean0, -2, 0)]
        [InlineData(Scale.Mean0STD1, -0.53452248382484879, 0)]
        public void J21_ScaleDataArr_ScalesFeaturesAndKeepsTheTarget(Scale scale, double row1Col1, double row1Col2)
        {
            double[] means = null, vars = null, mins = null, maxs = null;
            double[,] scaled = Utils.scaleDataArr(m_data, scale, ref means, ref vars, ref mins, ref maxs, -1, 1);

            // The target column is left unscaled in every mode.
            Assert.Equal(20, scaled[1, 0]);
            Assert.Equal(row1Col1, scaled[1, 1], 1e-12);
            Assert.Equal(row1Col2, scaled[1, 2], 1e-12);
            Assert.Equal(new[] { 4.0, 5 }, means);
            // Mean0STD1 takes a constant column's variance as 1.
            Assert.Equal(new[] { 14.0, scale == Scale.Mean0STD1 ? 1 : 0 }, vars);

            // Scaler and Utils.scaleInput apply the same statistics to a single row.
            double[] row = new Scaler(scale, mins, maxs, means, vars, -1, 1).scaleInput(new[] { 20.0, 2, 5 });
            Assert.Equal(row1Col1, row[1], 1e-12);
            double[,] limits = { { mins[0], maxs[0] }, { mins[1], maxs[1] } };
            Assert.Equal(row1Col1, Utils.scaleInput(new[] { 20.0, 2, 5 }, scale, -1, 1, limits, means, vars)[1], 1e-12);

            // Another target range: [min, max] maps onto it, in memory and through the file.
            if (scale == Scale.True)
            {
                // With the range [0, 1], (2 − 0)/10 = 0.2.
                Assert.Equal(0.2, Utils.scaleDataArr(m_data, scale, ref means, ref vars, ref mins, ref maxs, 0, 1)[1, 1], 1e-12);
                double[,] copy = (double[,])m_data.Clone();
                // The array is passed by ref, so a clone is used to leave m_data unchanged.
                Assert.Equal(0.2, Utils.scaleDataArrByFile(ref copy, scale, ref means, ref vars, ref mins, ref maxs, 0, 1)[1], 1e-12);
            }
        }

        [Fact]
        public void J21_WriteFile_ThreeFormatsAndReadBack()
        {
            Utils.writeFile(Dir + "r.txt", m_data, FileFormat.REGULAR);
            Utils.writeFile(Dir + "t.txt", m_data, FileFormat.TAB_SPACE);
            Utils.writeFile(Dir + "l.txt", m_data, FileFormat.LIB_SVM);
            Assert.Equal("20 2 5", File.ReadAllLines(Dir + "r.txt")[1]);
            Assert.Equal("20\t2\t5", File.ReadAllLines(Dir + "t.txt")[1]);
            // LIB_SVM format writes the target first, then each feature as index:value with
            // indices starting at 1.
            Assert.Equal("20 1:2 2:5", File.ReadAllLines(Dir + "l.txt")[1]);

            Model model = new Model();
            // Reading the tab-separated file back must give the original table and set
            // numOfExplainingParams to the two feature columns.
            Assert.Equal(m_data, Utils.dataFileToArr(Dir + "t.txt", ref model));
            Assert.Equal(2, model.numOfExplainingParams);
            double[][] columns = Utils.dataFileToJaggedArr(Dir + "r.txt");
            // dataFileToJaggedArr returns columns, so columns[1] is feature 1 across the four
            // rows.
            Assert.Equal(new double[] { 0, 2, 4, 10 }, columns[1]);
        }

        [Fact]
        public void J21_SubsetsAndSubData()
        {
            // Drawing 4 of 4 must give a permutation of 0..3, and sorting makes the draw order
            // irrelevant.
            int[] subset = Utils.getSubSet(4, 4, 7);
            Array.Sort(subset);
            Assert.Equal(new[] { 0, 1, 2, 3 }, subset);
            Assert.All(Utils.getSubSetWithReplace(10, 3, 7), i => Assert.InRange(i, 0, 2));

            // Rows come back in the order of the index list: row 3, then row 0.
            Assert.Equal(new double[,] { { 40, 10, 5 }, { 10, 0, 5 } }, Utils.getSubData(m_data, new[] { 3, 0 }));
            Assert.Equal(new double[,] { { 5, 40 } }, Utils.getRealSubData(m_data, new[] { 3 }, new[] { 2, 0 }));
            // 2, 4, 7 is nearly linear in 1, 2, 3, with Pearson correlation about 0.993, so the
            // tolerance is 0.05.
            Assert.Equal(1, Utils.getCorr2(new double[] { 1, 2, 3 }, new double[] { 2, 4, 7 }), 0.05);
            Assert.Equal(-1, Utils.getCorr(new double[] { 1, 2, 3 }, new double[] { 3, 2, 1 }, 0, 0, new[] { 0, 1, 2 }, 0, 3), 1e-12);
            // Only indices 1 and 2 count, giving 3·2 + 5·6 = 36; index 0 is skipped.
            Assert.Equal(3 * 2 + 5 * 6, Utils.getIProd(new double[] { 1, 3, 5 }, new double[] { 9, 2, 6 }, new[] { 0, 1, 2 }, 1, 3));
        }

        [Fact]
        public void J22_ModelAsTextAndDatabaseRow()
        {
            Model bst = new Model(100, -1, 0, 0.1, -1, 3, 0.5, Scale.False, Tool.BST_TREE, false, -1, null);
            Assert.Equal("BST_TREE treeNum= 100 shrink= 0.1 treeDepth= 3 bagFraction= 0.5 loss= 0", bst.ToString2());
            Assert.Equal("machine,scale,window,T,G,W,NU", bst.attrib());
            Assert.Equal("'BST_TREE','False',100,0.1,0,0.5", bst.values());
            // For REGRESSION the expected text is just the tool name, whatever the other settings
            // are.
            Assert.Equal("REGRESSION", new Model(1, 1, 1, 1, 1, 1, 1, Scale.True, Tool.REGRESSION, false, -1, null).ToString());
            Assert.Equal("Scale:Mean0STD1machine: LIB_SVMT:2C:10NU:0.5G:0.5",
                         new Model(2, 10, 0, 0.5, 0, 1, 0.5, Scale.Mean0STD1, Tool.LIB_SVM, false, -1, null).ToString());
        }
    }
}
