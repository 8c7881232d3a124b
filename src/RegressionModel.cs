/*
 * Fits linear least-squares regression coefficients, stores them one per line in a text file,
 * reloads them and uses them to predict. Every fitting path builds a design matrix from rows whose
 * column 0 is the target. It puts a column of ones first when an intercept is wanted, then solves
 * for coefficients with ILNumerics linsolve, a dnAnalytics SVD solver or a hand-built SVD
 * pseudo-inverse. The static calc methods return the coefficients and a fit score from observed
 * versus fitted targets. The instance paths keep the coefficients in m_coeff for getRes. Training
 * from a file writes the model file, and initFromTrainFile reuses that file when it already
 * exists.
 */
using System;
using ILNumerics;
using ILNumerics.BuiltInFunctions;
using System.IO;
using SqlQueries;
using dnAnalytics.LinearAlgebra;
using dnAnalytics.LinearAlgebra.Decomposition;
using dnAnalytics.Statistics;
using dnAnalytics.LinearAlgebra.Solvers.Direct;

namespace MLearning
{
    public class RegressionModel : GeneralModel
    {
        /// <summary>
        /// Coefficient 0 is the intercept and coefficient i weights input column i, matching the
        /// target-first row layout used in training.
        /// </summary>
        public double[] m_coeff;
        /// <summary>
        /// Set only by the file-training constructor and initFromModelFile; a model built from
        /// arrays leaves it null.
        /// </summary>
        public string m_modelFileName;

        /// <summary>
        /// Removes the file that the file-training constructor or initFromModelFile recorded; the
        /// in-memory coefficients are kept.
        /// </summary>
        public void deleteModelFile()
        {
            File.Delete(m_modelFileName);
        }

        public string getModelFileName()
        {
            return m_modelFileName;
        }

        /// <summary>
        /// Copies element by element, so later changes to the caller's array do not reach the
        /// model.
        /// </summary>
        public RegressionModel(double[] coeffs)
        {
            m_coeff = new double[coeffs.Length];
            for (int i = 0; i < m_coeff.Length; i++)
            {
                m_coeff[i] = coeffs[i];
            }
        }

        /// <summary>
        /// Each row of data is laid out as target in column 0 and features after it. Only the rows
        /// that valid lists are used. Every data row must have as many columns as data[0].
        /// </summary>
        public RegressionModel(double[][] data, int[] valid)
        {
            // The design has as many columns as data[0]: the target slot becomes the ones column
            // for the intercept and the features fill the rest. A shorter row leaves zeros in its
            // trailing cells.
            ILArray<double> data_ag = ILArray<double>.zeros(new int[] { valid.Length, data[0].Length });
            ILArray<double> data_ans = ILArray<double>.zeros(new int[] { valid.Length, 1 });
            // k always equals i here, so design row k is taken from data[valid[i]]. A duplicated
            // index adds the same row twice and doubles its weight in the fit.
            int k = 0;
            for (int i = 0; i < valid.Length; i++)
            {
                data_ans[new int[] { k, 0 }] = data[valid[i]][0];
                data_ag[new int[] { k, 0 }] = 1;
                for (int j = 1; j < data[valid[i]].Length; j++)
                {
                    data_ag[new int[] { k, j }] = data[valid[i]][j];
                }
                k = k + 1;
            }
            // ans_c has one row per design column, so m_coeff[0] is the intercept and m_coeff[j]
            // weights feature column j.
            ILArray<double> ans_c = ILMath.linsolve(data_ag, data_ans);
            m_coeff = new double[ans_c.Dimensions[0]];
            for (int i = 0; i < ans_c.Dimensions[0]; i++)
            {
                m_coeff[i] = ans_c.GetValue(new int[] { i, 0 });
            }
        }

        /// <summary>
        /// Column 0 of data is the target and columns 1.. are features. With withIntercept, a
        /// leading column of ones is added and the first returned value is the intercept. Without
        /// it, returned value k pairs with feature column k+1. For 3 columns and withIntercept, the
        /// result has 3 values: intercept, then two weights.
        /// </summary>
        public static double[] calcRegressionModel2(double[,] data, bool withIntercept, out double r)
        {
            // Design width is the feature count, plus one for the ones column. For 4 data columns
            // it is 3 without an intercept and 4 with one.
            int attrCount = data.GetLength(1) - 1;
            int sampleCount = data.GetLength(0);
            if (withIntercept)
            {
                attrCount = attrCount + 1;
            }
            ILArray<double> data_ag = ILArray<double>.zeros(new int[] { sampleCount, attrCount });
            ILArray<double> data_ans = ILArray<double>.zeros(new int[] { sampleCount, 1 });
            for (int i = 0; i < data.GetLength(0); i++)
            {
                data_ans[new int[] { i, 0 }] = data[i,0];
                if (withIntercept)
                {
                    data_ag[new int[] { i, 0 }] = 1;
                }
                for (int j = 1; j < data.GetLength(1); j++)
                {
                    if (withIntercept)
                    {
                        data_ag[new int[] { i, j }] = data[i, j];
                    }
                    else
                    {
                        // Without an intercept, the features shift left by one so that they start
                        // at design column 0.
                        data_ag[new int[] { i, j - 1 }] = data[i, j];
                    }
                }
            }

            ILArray<double> ans_c = ILMath.linsolve(data_ag, data_ans);
            double[] ans_d = new double[ans_c.Dimensions[0]];
            for (int i = 0; i < ans_c.Dimensions[0]; i++)
            {
                ans_d[i] = ans_c.GetValue(new int[] { i, 0 });
            }

            double[] fitted = new double[data_ans.Dimensions[0]];
            double[] observed = new double[data_ans.Dimensions[0]];

            // Rebuilds each prediction from the coefficients. In the intercept branch ans_d[0] is
            // added directly, which equals multiplying it by the ones column.
            for (int i = 0; i < fitted.Length; i++)
            {
                double ans_s=0;
                if (withIntercept)
                {
                    ans_s = ans_d[0];
                    for (int s = 1; s < data_ag.Dimensions[1]; s++)
                    {
                        ans_s = ans_s + data_ag.GetValue(new int[] { i, s }) * ans_d[s];
                    }
                }
                else
                {
                    for (int s = 0; s < data_ag.Dimensions[1]; s++)
                    {
                        ans_s = ans_s + data_ag.GetValue(new int[] { i, s }) * ans_d[s];
                    }
                }

                fitted[i] = ans_s;
                observed[i] = data_ans.GetValue(new int[] { i, 0 });
            }

            // The score is whatever Utils.getCorr2 makes of observed and fitted targets; only the
            // coefficients are returned.
            r = Utils.getCorr2(observed, fitted);

            return ans_d;
        }

        /// <summary>
        /// Builds the same design as calcRegressionModel2 but solves it with the dnAnalytics
        /// SvdSolver, and scores it with the Pearson correlation of observed and fitted targets.
        /// </summary>
        public static double[] calcRegressionModel3(double[,] data, bool withIntercept, out double r)
        {
            int attrCount = data.GetLength(1) - 1;
            int sampleCount = data.GetLength(0);
            if (withIntercept)
            {
                attrCount = attrCount + 1;
            }

            DenseMatrix data_ag = new DenseMatrix(sampleCount,attrCount);
            DenseMatrix data_ans = new DenseMatrix(sampleCount,1);
            for (int i = 0; i < data.GetLength(0); i++)
            {
                data_ans[i, 0] = data[i, 0];
                if (withIntercept)
                {
                    data_ag[i, 0] = 1;
                }
                for (int j = 1; j < data.GetLength(1); j++)
                {
                    if (withIntercept)
                    {
                        data_ag[i, j] = data[i, j];
                    }
                    else
                    {
                        data_ag[i, j - 1] = data[i, j];
                    }
                }
            }
            SvdSolver svdSolver = new SvdSolver();
            // Preallocated with one row per design column, so Solve writes the coefficients into
            // it in place.
            DenseMatrix ans_c = new DenseMatrix(attrCount,1);
            svdSolver.Solve(data_ag, data_ans, ans_c);

            double[] ans_d = new double[ans_c.Rows];
            for (int i = 0; i < ans_d.Length; i++)
            {
                ans_d[i] = ans_c[i,0];
            }

            double[] fitted = new double[data_ag.Rows];
            double[] observed = new double[data_ag.Rows];

            for (int i = 0; i < fitted.Length; i++)
            {
                double ans_s = 0;
                if (withIntercept)
                {
                    ans_s = ans_d[0];
                    for (int s = 1; s < data_ag.Columns; s++)
                    {
                        ans_s = ans_s+ data_ag[i, s] * ans_d[s];
                    }
                }
                else
                {
                    for (int s = 0; s < data_ag.Columns; s++)
                    {
                        ans_s = ans_s + data_ag[i, s] * ans_d[s];
                    }
                }

                fitted[i] = ans_s;
                observed[i] = data_ans[i,0];
            }

            // Pearson correlation between targets and fitted values, which for a least-squares fit
            // with intercept is the multiple correlation R.
            r = Correlation.Pearson(observed, fitted);

            return ans_d;
        }


        /// <summary>
        /// Same layout and return value as calcRegressionModel3, but the least-squares solution is
        /// formed by hand from an SVD, with small singular values cut to zero.
        /// </summary>
        public static double[] calcRegressionModel(double[,] data, bool withIntercept, out double r)
        {
            int attrCount = data.GetLength(1) - 1;
            int sampleCount = data.GetLength(0);
            if (withIntercept)
            {
                attrCount = attrCount + 1;
            }

            DenseMatrix data_ag = new DenseMatrix(sampleCount, attrCount);
            DenseMatrix data_ans = new DenseMatrix(sampleCount, 1);
            for (int i = 0; i < data.GetLength(0); i++)
            {
                data_ans[i, 0] = data[i, 0];
                if (withIntercept)
                {
                    data_ag[i, 0] = 1;
                }
                for (int j = 1; j < data.GetLength(1); j++)
                {
                    if (withIntercept)
                    {
                        data_ag[i, j] = data[i, j];
                    }
                    else
                    {
                        data_ag[i, j - 1] = data[i, j];
                    }
                }
            }

            // The thin SVD gives data_ag = U * S * VT: S holds the singular values, VT is the
            // transposed right basis and U is the left basis.
            Svd svd = new Svd(data_ag, true);
            DenseMatrix S = (DenseMatrix)svd.W();
            DenseMatrix VT = (DenseMatrix)svd.VT();
            DenseMatrix U = (DenseMatrix)svd.U();

            // This is the pseudo-inverse of the singular value matrix, so its shape is the
            // transpose of S's shape.
            DenseMatrix SInv = new DenseMatrix(S.Columns, S.Rows);

            // Clears every entry so that only the diagonal set below is nonzero.
            for (int i = 0; i < SInv.Rows; i++)
            {
                for (int j = 0; j < SInv.Columns; j++)
                {
                    SInv[i, j] = 0;
                }
            }

            // Singular values at or below 1e-7 get a reciprocal of 0 instead of a huge one. This
            // keeps nearly dependent columns from blowing up the coefficients. For singular values
            // 4 and 1e-9, SInv's diagonal is 0.25 and 0.
            for (int i = 0; i < Math.Min(SInv.Rows, SInv.Columns); i++)
            {
                if (Math.Abs(S[i, i]) > 0.0000001)
                {
                    SInv[i, i] = 1 / S[i, i];
                }
            }

            // coefficients = VT^T * S^+ * U^T * y is the pseudo-inverse least-squares solution.
            // When the design is rank deficient, it gives the minimum-norm answer.
            DenseMatrix ans_c = (DenseMatrix)(VT.Transpose() * SInv * U.Transpose() * data_ans);

            double[] ans_d = new double[ans_c.Rows];
            for (int i = 0; i < ans_d.Length; i++)
            {
                ans_d[i] = ans_c[i, 0];
            }

            double[] fitted = new double[data_ag.Rows];
            double[] observed = new double[data_ag.Rows];

            // The fitted values use the same reconstruction as the other calc methods, so r is
            // comparable between them.
            for (int i = 0; i < fitted.Length; i++)
            {
                double ans_s = 0;
                if (withIntercept)
                {
                    ans_s = ans_d[0];
                    for (int s = 1; s < data_ag.Columns; s++)
                    {
                        ans_s = ans_s + data_ag[i, s] * ans_d[s];
                    }
                }
                else
                {
                    for (int s = 0; s < data_ag.Columns; s++)
                    {
                        ans_s = ans_s + data_ag[i, s] * ans_d[s];
                    }
                }

                fitted[i] = ans_s;
                observed[i] = data_ans[i, 0];
            }

            r = Correlation.Pearson(observed, fitted);

            return ans_d;
        }

        /// <summary>
        /// Reads a comma-separated file whose first line is a header; each later line is target
        /// then features. It always fits an intercept and returns it first.
        /// </summary>
        public static double[] calcRegressionModel(string trainFile, out double r)
        {
            // Starting at -1 makes the header read fall in the else branch and leave the count at
            // 0. The field count is then taken from the first data line. A header and 3 lines of
            // "y,x1,x2" give pattCount 3 and attrCount 2.
            int pattCount=-1;
            int attrCount=0;

                StreamReader readFile = new StreamReader(trainFile);
                while (readFile.Peek() != -1)
                {
                    if (pattCount == 0)
                    {
                        string firstLine=readFile.ReadLine();
                        char[] charTabSeperator = new char[] { ','};
                        string[] firstLineSeperated = firstLine.Split(charTabSeperator);
                        attrCount = firstLineSeperated.Length - 1;                        
                    }
                    else
                        readFile.ReadLine();
                    pattCount++;
                }
                readFile.Close();
                readFile.Dispose();

                // The extra column holds the ones for the intercept, so a 2-feature file gives a
                // 3-column design.
                ILArray<double> data_ag = ILArray<double>.zeros(new int[] { pattCount, attrCount + 1 });
                ILArray<double> data_ans = ILArray<double>.zeros(new int[] { pattCount, 1 });

                readFile = new StreamReader(trainFile);
                // Skips the header, which the first pass left out of pattCount.
                readFile.ReadLine();
                int lineNum = 0;
                while (readFile.Peek() != -1)
                {
                    string thisLine = readFile.ReadLine();
                    char[] charTabSeperator = new char[] { ',' };
                    string[] thisLineSeperated = thisLine.Split(charTabSeperator);
                    data_ans[new int[] { lineNum, 0 }] = Convert.ToDouble(thisLineSeperated[0]);
                    data_ag[new int[] { lineNum, 0 }] = 1;
                    // A data line with more fields than the first data line would index past the
                    // design's width.
                    for (int i = 1; i < thisLineSeperated.Length; i++)
                    {
                        data_ag[new int[] { lineNum, i }] = Convert.ToDouble(thisLineSeperated[i]);
                    }
                    lineNum++;
                }
                readFile.Close();
                readFile.Dispose();

                ILArray<double> ans_c = ILMath.linsolve(data_ag, data_ans);
                double[]  ans=new double[ans_c.Dimensions[0]];
                for (int i = 0; i < ans_c.Dimensions[0]; i++)
                {
                    ans[i] = ans_c.GetValue(new int[] { i, 0 });
                }

                double[] fitted=new double[data_ans.Dimensions[0]];
                double[] observed=new double[data_ans.Dimensions[0]];

                for (int i = 0; i < fitted.Length; i++)
                {
                    double ans_s = ans[0];
                    for (int s = 1; s < data_ag.Dimensions[1]; s++)
                    {
                        ans_s = ans_s + data_ag.GetValue(new int[] { i, s })*ans[s];
                    }
                    fitted[i] = ans_s;
                    observed[i] = data_ans.GetValue(new int[] { i, 0 });
                }

               r = Utils.getCorr2(observed, fitted);

               return ans;
        }

        /// <summary>
        /// Trains from trainDir + trainFile, writes the coefficients to modelDir under a name
        /// derived from trainFile, and remembers that path. The directory strings are joined as is,
        /// so each must end with a path separator.
        /// </summary>
        public RegressionModel(string trainDir, string trainFile, string modelDir)
        {


            // Must match the name built in initFromTrainFile, or the saved model will never be
            // found again.
            string modelFileName = "Regression#" + trainFile + ".txt";

            
            // No header here: the count starts at 0, so the first line is both counted and used to
            // size the feature columns.
            int pattCount=0;
            int attrCount=0;

            StreamReader readFile = new StreamReader(trainDir + trainFile);
            if (Utils.verbosity > 0)
            {
                Console.WriteLine("counting the number of lines");
            }
            while (readFile.Peek() != -1)
            {
                if (pattCount%1000==0 && Utils.verbosity>0)
                {
                    Console.WriteLine(pattCount);
                }

                if (pattCount == 0)
                {
                    string firstLine = readFile.ReadLine();
                    char[] charTabSeperator = new char[2] { ' ','\t'  };
                    string[] firstLineSeperated = firstLine.Split(charTabSeperator);
                    attrCount = firstLineSeperated.Length - 1;
                }                                              
                else
                    readFile.ReadLine();
                pattCount++;
            }
            readFile.Close();
            readFile.Dispose();

            ILArray<double> data_ag = ILArray<double>.zeros(new int[] { pattCount, attrCount + 1 });
            ILArray<double> data_ans = ILArray<double>.zeros(new int[] { pattCount, 1 });

            readFile = new StreamReader(trainDir + trainFile);
            int lineNum=0;
            while (readFile.Peek() != -1)
            {
                if (lineNum % 1000 == 0 && Utils.verbosity > 0)
                {
                    Console.WriteLine("reading file. line: "+lineNum);
                }

                string thisLine=readFile.ReadLine();
                char[] charTabSeperator = new char[2] { ' ', '\t' };
                string[] thisLineSeperated = thisLine.Split(charTabSeperator);
                data_ans[new int[] {lineNum,0}]=Convert.ToDouble(thisLineSeperated[0]);
                data_ag[new int[] {lineNum,0}]=1;
                for(int i=1;i<thisLineSeperated.Length;i++)
                {
                    data_ag[new int[] { lineNum, i }] = Convert.ToDouble(thisLineSeperated[i]);

                }
                lineNum++;
            }

            readFile.Close();
            readFile.Dispose();

            if (Utils.verbosity > 0)
            {
                Console.WriteLine("solving");
            }

            // Wall-clock timing around the solve, reported only when verbosity is on.
            DateTime startTime = DateTime.Now;
            ILArray<double> ans_c = ILMath.linsolve(data_ag, data_ans);
            DateTime endTime = DateTime.Now;

            if (Utils.verbosity > 0)
            {
                Console.WriteLine("solved in :" + (endTime-startTime).TotalSeconds +" seconds");
            }

            m_coeff= new double[ans_c.Dimensions[0]];
            for (int i = 0; i < ans_c.Dimensions[0]; i++)
            {
                m_coeff[i] = ans_c.GetValue(new int[] { i, 0 });
            }

            // The file is written before m_modelFileName is set; if writing throws, the
            // constructor fails and no model is returned.
            toFile(modelDir + modelFileName);

            m_modelFileName = modelDir + modelFileName;
        }

        /// <summary>
        /// Writes one coefficient per line in m_coeff order and overwrites any existing file.
        /// initFromModelFile reads this layout back.
        /// </summary>
        public void toFile(string fileName)
        {
            StreamWriter outFile = new StreamWriter(fileName, false);
            for (int i = 0; i < m_coeff.Length; i++)
            {
                outFile.WriteLine(m_coeff[i]);
            }
            outFile.Flush();
            outFile.Close();
            outFile.Dispose();
        }

        /// <summary>
        /// Loads the cached coefficients when modelDir holds the derived model file, and trains
        /// otherwise. An existing file is reused even if the training data has since changed.
        /// </summary>
        public static RegressionModel initFromTrainFile(string trainDir, string trainFile, string modelDir)
        {
            string modelFileName = "Regression#" + trainFile + ".txt";

            if (!File.Exists(modelDir + modelFileName))
            {
                return new RegressionModel(trainDir, trainFile, modelDir);
            }
            else
            {
                return initFromModelFile(modelDir, modelFileName);
            }
        }

        /// <summary>
        /// Makes two passes: the first counts lines to size the array, the second parses one
        /// coefficient per line. Blank lines are counted and then fail to parse.
        /// </summary>
        public static RegressionModel initFromModelFile(string modelDir,string coeffFileName)
        {
     
            int count;

            StreamReader readFile = new StreamReader(modelDir + coeffFileName);
            count = 0;
            while (readFile.Peek() != -1)
            {
                readFile.ReadLine();
                count++;
            }
            readFile.Close();
            readFile.Dispose();

            double[] coeffs = new double[count];
            readFile = new StreamReader(modelDir + coeffFileName);
            count = 0;
            while (readFile.Peek() != -1)
            {
                string readLine = readFile.ReadLine();
                coeffs[count] = Convert.ToDouble(readLine);
                count++;
            }
            readFile.Close();
            readFile.Dispose();

            RegressionModel m = new RegressionModel(coeffs);
            // Recording the path lets deleteModelFile remove a loaded model's file as well.
            m.m_modelFileName = modelDir + coeffFileName;
            return m;

        }

        /// <summary>
        /// Returns intercept plus the dot product of coefficients 1.. with input 1..; input[0], the
        /// target slot in training rows, is ignored. For coefficients [1, 2, 3] and input [x, 4, 5]
        /// the result is 1 + 8 + 15 = 24. The input must have at least as many entries as m_coeff.
        /// </summary>
        public virtual double getRes(double[] input)
        {
            double ret_val = m_coeff[0];

            for (int i = 1; i < m_coeff.Length; i++)
            {
                ret_val += m_coeff[i] * input[i];
            }

            return ret_val;
        }    
    }
}
