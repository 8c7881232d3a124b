/*
 * Fits ridge regression models and stores each one as a three-line text file of coefficients,
 * feature means and feature variances. There are two ways to train: call R's lm.ridge through a
 * COM connector, or solve the penalized normal equations directly. Every training entry point that
 * takes file names first looks for a cached model file named from the train file and the penalty
 * C. It trains only when that file is absent. toFile writes and initFromModelFile reads the same
 * space-separated format. The direct solvers standardize the features, center the target, add C to
 * the diagonal of AᵀA and solve. They then fold the scaling back into raw-unit coefficients, with
 * the intercept first.
 */
using System;
using System.IO;

using STATCONNECTORSRVLib;


namespace MLearning
{ 
    public class RidgeRegression : RegressionModel
    {
        /// <summary>
        /// Per-feature training means and variances, one entry per feature column and so one fewer
        /// than the coefficients. They are kept so toFile can write them next to the coefficients.
        /// </summary>
        public double[] m_means;
        public double[] m_vars;

        public RidgeRegression(double[] coeffs, double[] means, double[] vars)
            : base(coeffs)
        {
            m_means = means;
            m_vars = vars;
        }

        public static RidgeRegression initFromModelFile(string modelDir, string modelFile)
        {
            // The file must hold three lines: coefficients with the intercept first, then the
            // feature means, then the feature variances, all space separated. Trim drops the
            // trailing space toFile writes after every value, so Split gives no empty last token.
            StreamReader sr = new StreamReader(modelDir + modelFile);
            string line = sr.ReadLine().Trim();

            char[] seperator = { ' ' };

            string[] vals = line.Split(seperator);
            double[] coeff = new double[vals.Length];
            // Means and variances get one entry per feature, one fewer than the coefficients, and
            // only that many tokens are read from the second and third lines.
            double[] means = new double[vals.Length - 1];
            double[] vars = new double[vals.Length - 1];

            for (int i = 0; i < vals.Length; i++)
            {
                // Parsing uses the current culture, as does the double-to-string conversion in
                // toFile, so a file reads back correctly under the same culture setting.
                coeff[i] = Convert.ToDouble(vals[i]);
            }

            string meanRow = sr.ReadLine().Trim();
            string varsRow = sr.ReadLine().Trim();

            string[] meanList = meanRow.Split(seperator);
            string[] varsList = varsRow.Split(seperator);

            for (int i = 0; i < means.Length; i++)
            {
                means[i] = Convert.ToDouble(meanList[i]);
                vars[i] = Convert.ToDouble(varsList[i]);
            }

            sr.Close();
            sr.Dispose();

            RidgeRegression res = new RidgeRegression(coeff, means, vars);
            res.m_modelFileName = modelDir + modelFile;
            return res;
        }

        public override double getRes(double[] input)
        {
            return base.getRes(input);
        }



        /// <summary>
        /// Trains through R's MASS lm.ridge with lambda = C. If the file named
        /// RidgeRegression#trainFile#C&lt;value&gt;.txt already exists in modelDir, R is never
        /// started.
        /// </summary>
        public static RidgeRegression initFromTrainFile(string trainDir, string trainFile, string modelDir, Model model)
        {
            string CDir = "C" + model.C;
            string fileName = "RidgeRegression#" + trainFile + "#" + CDir + ".txt";


            if (!File.Exists(modelDir+fileName)  )
            {
                StatConnectorClass sc = new StatConnectorClass();
                sc.Init("R");
                sc.EvaluateNoReturn("library(MASS)");
                sc.EvaluateNoReturn("set.seed(0)");
                



                Console.WriteLine("reading train file");

                DateTime t1 = DateTime.Now;
                // The path goes inside an R string literal, so backslashes are doubled and double
                // quotes escaped before read.table runs.
                sc.EvaluateNoReturn("data<-read.table(\"" + (trainDir + trainFile).Replace(@"\", @"\\").Replace("\"", "\\\"") + "\")");
                DateTime t2 = DateTime.Now;

                Console.WriteLine("finished reading data in" + (t2 - t1).TotalMinutes + " minutes");

                // Column 1 of the table is the target and the rest are features, so numOfParams is
                // the column count minus one.
                sc.EvaluateNoReturn(" numOfParams = length(data)-1");
                int numOfParams = Convert.ToInt32(sc.GetSymbol("numOfParams"));

                // param is preallocated as a rows × numOfParams matrix, and each column is then
                // overwritten from table column i + 2, because R indexes from 1 and column 1 is
                // the target.
                sc.EvaluateNoReturn(" param = array(1:(" + numOfParams + "*length(data[[1]])), dim = c(length(data[[1]]),"+numOfParams+"))");
                for (int i = 0; i < numOfParams; i++)
                {
                    sc.EvaluateNoReturn("param[," + (i + 1) + "] = data[[" + (i + 2) + "]]");
                }
                sc.EvaluateNoReturn("Y = data[[1]]");

                sc.EvaluateNoReturn("A = data.frame(param)");
                sc.EvaluateNoReturn(" myLambda = " + model.C);
                // data.frame on the unnamed matrix names its columns X1, X2 and so on, so for
                // three features the formula reads Y ~ X1+X2+X3.
                sc.EvaluateNoReturn("xnam <- paste(\"X\", 1:length(A), sep=\"\")");
                sc.EvaluateNoReturn("(fmla <- as.formula(paste(\"Y ~ \", paste(xnam, collapse= \"+\"))))");
                


                Console.WriteLine("Building model. start: " + DateTime.Now);
                t1 = DateTime.Now;
                //***************************************** build model ***********************************
                sc.EvaluateNoReturn("rdg1<-lm.ridge(formula = fmla,data = cbind(Y,A),lambda = myLambda)");               
                t2 = DateTime.Now;

                Console.WriteLine("finished building model in" + (t2 - t1).TotalMinutes + " minutes");
                

                Console.WriteLine("calculating train results");
                Console.WriteLine("finished calculating train res in" + (t2 - t1).TotalMinutes + " minutes");

                ///*********************************** Result ******************************* 

                SqlQueries.SqlQueries.ridgeRegressionR2Text(sc, "rdg1", modelDir + fileName);
                

                //*********** remove all data **************
                sc.EvaluateNoReturn("remove(list = objects())");
                sc.EvaluateNoReturn("gc()");
                sc.EvaluateNoReturn("gc()");

                sc.Close();
            }
            // Whether it was just trained or cached, the model is always loaded back from the
            // file, so whatever was written there must follow the three-line format
            // initFromModelFile parses.
            RidgeRegression regrs = initFromModelFile(modelDir, fileName);
            regrs.m_modelFileName = modelDir + fileName;
            return regrs;
        }



        /// <summary>
        /// Direct-solve counterpart of initFromTrainFile. Its cache prefix RidgeRegression2 matches
        /// the names makeManyModels(string, ...) writes, so files from either method are picked up
        /// by the other.
        /// </summary>
        public static RidgeRegression initFromTrainFile2(string trainDir, string trainFile, string modelDir, Model model)
        {
            string CDir = "C" + model.C;
            string fileName = "RidgeRegression2#" + trainFile + "#" + CDir + ".txt";

            if (!File.Exists(modelDir + fileName))
            {
                double[,] data = Utils.dataFileToArr(trainDir + trainFile, ref model);
                double[] means = null, mins = null, vars = null, maxs = null;
                // The back-transformation below indexes means and vars by feature position against
                // x. The statistics returned here must therefore hold exactly one entry per
                // feature column.
                double[,] scaled_data = Utils.scaleDataArr(data, Scale.Mean0STD1, ref means, ref vars, ref mins,ref maxs,-1d,1d);

                // The unscaled array is released and collected before the matrix products to lower
                // peak memory.
                data = null; System.GC.Collect();

                ILNumerics.ILArray<double> A = ILNumerics.ILArray<double>.zeros(scaled_data.GetLength(0), scaled_data.GetLength(1) - 1);
                ILNumerics.ILArray<double> B = ILNumerics.ILArray<double>.zeros(scaled_data.GetLength(0), 1);

                double[] targetArr = new double[scaled_data.GetLength(0)];
                for (int i = 0; i < targetArr.Length; i++) targetArr[i] = scaled_data[i, 0];
                // Centering the target by its mean lets A omit a column of ones. The mean becomes
                // the intercept, and the penalty never shrinks it.
                double trainYIntercept = dnAnalytics.Statistics.Statistics.Mean(targetArr);

                for (int i = 0; i < scaled_data.GetLength(0); i++)
                {
                    if (i % 5000 == 0) Console.WriteLine("filling matrix " + i);
                    B[i] = targetArr[i] - trainYIntercept;
                    for (int j = 1; j < scaled_data.GetLength(1); j++)
                    {
                        A[i, j - 1] = scaled_data[i, j];
                    }
                }

                // A has one row per sample and one column per feature, so AᵀA and the solve are
                // features × features however many rows there are.
                ILNumerics.ILArray<double> ATA = ILNumerics.BuiltInFunctions.ILMath.multiply(A.T, A);

                for (int i = 0; i < ATA.Dimensions[0]; i++)
                {
                    // Adding C to each diagonal entry gives the ridge system (AᵀA + C·I)x = Aᵀb. C
                    // = 0 is plain least squares, and larger C shrinks x toward zero.
                    ATA[i, i] = ATA[i, i] + model.C;
                }


                ILNumerics.ILArray<double> ATb = ILNumerics.BuiltInFunctions.ILMath.multiply(A.T, B);

                ILNumerics.ILArray<double> x = ILNumerics.BuiltInFunctions.ILMath.linsolve(ATA, ATb);
                scaled_data = null; System.GC.Collect();
                // x weights the standardized features (f − mean)/sqrt(var), and these weights are
                // rewritten as weights on raw f. Weight w becomes w/sqrt(var), and
                // w·mean/sqrt(var) is subtracted from the intercept. Example: w = 2, mean = 10,
                // var = 4 gives coefficient 1 and lowers the intercept by 10.
                double[] coeffs = new double[x.Dimensions[0] + 1];
                coeffs[0] = trainYIntercept;
                for (int i = 0; i < means.Length; i++)
                {
                    coeffs[0] -= x[i] * means[i] / Math.Sqrt(vars[i]);
                }
                for (int i = 1; i < coeffs.Length; i++)
                {
                    coeffs[i] = x[i - 1] / Math.Sqrt(vars[i - 1]);
                }

                RidgeRegression reg = new RidgeRegression(coeffs, means, vars);
                // Only a freshly trained model is written. The cached branch returns the file's
                // contents, and initFromModelFile already records the file name.
                reg.toFile(modelDir + fileName);
                reg.m_modelFileName = modelDir + fileName;
                return reg;

            }
            RidgeRegression reg2 = initFromModelFile(modelDir, fileName);
            return reg2;
        }

        /// <summary>
        /// The same fit as initFromTrainFile2 on an in-memory array, with no cache lookup, no file
        /// output and no model file name set.
        /// </summary>
        public static RidgeRegression initFromArr(double[,] dataArr, Model model)
        {
                double[] means = null, mins = null, vars = null, maxs = null;
                double[,] scaled_data = Utils.scaleDataArr(dataArr, Scale.Mean0STD1, ref means, ref vars, ref mins, ref maxs, -1d, 1d);
                dataArr = null; System.GC.Collect();

                ILNumerics.ILArray<double> A = ILNumerics.ILArray<double>.zeros(scaled_data.GetLength(0), scaled_data.GetLength(1) - 1);
                ILNumerics.ILArray<double> B = ILNumerics.ILArray<double>.zeros(scaled_data.GetLength(0), 1);

                double[] targetArr = new double[scaled_data.GetLength(0)];
                for (int i = 0; i < targetArr.Length; i++) targetArr[i] = scaled_data[i, 0];
                double trainYIntercept = dnAnalytics.Statistics.Statistics.Mean(targetArr);

                for (int i = 0; i < scaled_data.GetLength(0); i++)
                {
                    if (i % 5000 == 0) Console.WriteLine("filling matrix " + i);
                    B[i] =  targetArr[i] - trainYIntercept;
                    for (int j = 1; j < scaled_data.GetLength(1); j++)
                    {
                        A[i, j - 1] = scaled_data[i, j];
                    }
                }

                ILNumerics.ILArray<double> ATA = ILNumerics.BuiltInFunctions.ILMath.multiply(A.T, A);

                for (int i = 0; i < ATA.Dimensions[0]; i++)
                {
                    ATA[i,i] = ATA[i,i] + model.C;
                }


                ILNumerics.ILArray<double> ATb = ILNumerics.BuiltInFunctions.ILMath.multiply(A.T, B);

                ILNumerics.ILArray<double> x = ILNumerics.BuiltInFunctions.ILMath.linsolve(ATA, ATb);
                scaled_data = null; System.GC.Collect();
                double[] coeffs = new double[x.Dimensions[0] + 1];
                coeffs[0] = trainYIntercept;
                for (int i = 0; i < means.Length; i++)
                {
                    coeffs[0] -= x[i] * means[i] / Math.Sqrt(vars[i]);
                }
                for (int i = 1; i < coeffs.Length; i++)
                {
                    coeffs[i] =  x[i - 1] / Math.Sqrt(vars[i - 1]);
                }

                RidgeRegression reg = new RidgeRegression(coeffs, means, vars);
                
                
                return reg;

        }

        /// <summary>
        /// Fits one model per penalty in hyperParams, building the standardized design matrix and
        /// AᵀA only once.
        /// </summary>
        public static RidgeRegression[] makeManyModels(double[,] dataArr, double[] hyperParams)
        {
            
            RidgeRegression[] ret = new RidgeRegression[hyperParams.Length];

            double[] means = null, mins = null, vars = null, maxs = null;
            
            GC.Collect();


            double[] targetArr = new double[dataArr.GetLength(0)];int nRows = dataArr.GetLength(0); int nInput = dataArr.GetLength(1);
            for (int i = 0; i < targetArr.Length; i++) targetArr[i] = dataArr[i, 0];
            // The target mean comes from column 0 of the input before any scaling is applied.
            double trainYIntercept = dnAnalytics.Statistics.Statistics.Mean(targetArr);

            
            

            double[] trains = null;

            

            try
            {
                double[,] scaled_data = Utils.scaleDataArr(dataArr, Scale.Mean0STD1, ref means, ref vars, ref mins, ref maxs, -1d, 1d);
                // Feature columns are copied one column at a time into a flat array, the
                // column-major order in which the ILArray built below reads it as rows × features.
                trains = new double[scaled_data.GetLength(0) * (scaled_data.GetLength(1) - 1)];
                int cnt = 0;
                for (int j = 1; j < scaled_data.GetLength(1); j++)
                {
                    for (int i = 0; i < scaled_data.GetLength(0); i++)
                    {
                        trains[cnt++] = scaled_data[i, j];
                    }
                }
                scaled_data = null; System.GC.Collect();
            }
            catch (Exception ex)
            {
                // Any exception from in-memory scaling is printed, and scaleDataArrByFile is used
                // instead to produce the flat feature array and the statistics.
                Console.WriteLine(ex);
                GC.Collect();
                trains = Utils.scaleDataArrByFile(ref dataArr, Scale.Mean0STD1, ref means, ref vars, ref mins, ref maxs, -1d, 1d);
                GC.Collect();
            }
            

            dataArr = null; System.GC.Collect();

            

            ILNumerics.ILArray<double> B = ILNumerics.ILArray<double>.zeros(nRows, 1);

           



            for (int i = 0; i < nRows; i++)
            {
                B[i] = targetArr[i] - trainYIntercept;
            }


            int[] dim = { nRows, nInput - 1 };
            ILNumerics.Misc.ILDimension ild = new ILNumerics.Misc.ILDimension(dim);
            ILNumerics.ILArray<double> A = new ILNumerics.ILArray<double>(trains, ild);
            ILNumerics.ILArray<double> ATA = ILNumerics.BuiltInFunctions.ILMath.multiply(A.T, A);
            int[] dimATA = { ATA.Dimensions[0], ATA.Dimensions[1] };
            // ATA_backup is a full copy of AᵀA that receives the penalty, so ATA itself stays
            // unpenalized for every C.
            ILNumerics.ILArray<double> ATA_backup = new ILNumerics.ILArray<double>(dimATA);

            for (int i = 0; i < ATA.Dimensions[0]; i++)
            {
                for (int j = 0; j < ATA.Dimensions[1]; j++)
                {
                    ATA_backup[i, j] =ATA[i, j];
                }
            }
            

            for (int z = 0; z < hyperParams.Length; z++)
            {
                double C = hyperParams[z];
                Console.WriteLine("calculating C = " + C);
                
                for (int i = 0; i < ATA.Dimensions[0]; i++)
                {
                    // Each diagonal entry is reset from the unpenalized ATA, so penalties never
                    // accumulate. With ATA[0,0] = 50 and C values 0.1 then 1, the entry becomes
                    // 50.1 and then 51, not 51.1.
                    ATA_backup[i, i] = ATA[i, i] + C;
                }
                

                ILNumerics.ILArray<double> ATb = ILNumerics.BuiltInFunctions.ILMath.multiply(A.T, B);

                ILNumerics.ILArray<double> x = ILNumerics.BuiltInFunctions.ILMath.linsolve(ATA_backup, ATb);
                
                GC.Collect();

                
                double[] coeffs = new double[x.Dimensions[0] + 1];
                coeffs[0] = trainYIntercept;
                for (int i = 0; i < means.Length; i++)
                {
                    coeffs[0] -= x[i] * means[i] / Math.Sqrt(vars[i]);
                }
                for (int i = 1; i < coeffs.Length; i++)
                {
                    coeffs[i] = x[i - 1] / Math.Sqrt(vars[i - 1]);
                }

                // All returned models share the same means and vars arrays.
                ret[z] = new RidgeRegression(coeffs, means, vars);
            }
            return ret;
        }

        /// <summary>
        /// Trains only the C values whose RidgeRegression2 model file is missing, all from a single
        /// data load. The written files are the only output.
        /// </summary>
        public static void makeManyModels(string trainDir, string trainFile, string modelDir, double[] hyperParams)
        {
            double[] used = new double[hyperParams.Length];
            int totUsed = 0;
            for (int i = 0; i < hyperParams.Length; i++)
            {
                double hyperParam = hyperParams[i];
                string CDir = "C" + hyperParam;
                string fileName = "RidgeRegression2#" + trainFile + "#" + CDir + ".txt";

                if (!File.Exists(modelDir + fileName))
                {
                    // used fills from the front. For hyperParams {0.1, 1, 10} with only the C1
                    // file present, used2 becomes {0.1, 10}.
                    used[totUsed] = hyperParam;
                    totUsed++;
                }

                
            }
            // When every file already exists, the training file is never read.
            if (totUsed == 0) return;


            double[] used2 = new double[totUsed];
            for(int i=0;i<used2.Length;i++) used2[i]=used[i];

            Model m = new Model();
            RidgeRegression[] retModels = makeManyModels(Utils.dataFileToArr(trainDir + trainFile, ref m), used2);

            for (int i = 0; i < retModels.Length; i++)
            {
                double hyperParam = used2[i];
                string CDir = "C"+hyperParam;
                string fileName = "RidgeRegression2#" + trainFile + "#" + CDir + ".txt";

                // retModels[i] was trained with used2[i], so this name matches the one checked
                // above and the one initFromTrainFile2 later looks for.
                retModels[i].toFile(modelDir + fileName);
            }
        }

        /// <summary>
        /// Each residual is the target minus the prediction, and the whole row, target included at
        /// index 0, is passed to getRes. yVals is one buffer overwritten for each row. Empty data
        /// gives an empty array and zero sums.
        /// </summary>
        public double[] getErrors(double[,] data, out double sumAbs, out double sumSquare)
        {
            double[] ret = new double[data.GetLength(0)];
            double[] yVals = new double[data.GetLength(1)];

            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    yVals[j] = data[i, j];
                }

                ret[i] = data[i, 0] - this.getRes(yVals);
            }
            sumAbs = 0;
            sumSquare = 0;
            for (int i = 0; i < ret.Length; i++)
            {
                sumAbs += Math.Abs(ret[i]);
                sumSquare += Math.Pow(ret[i], 2);
            }

            return ret;
        }

        /// <summary>
        /// Overwrites any existing file with the three lines initFromModelFile reads: coefficients,
        /// means and variances, each value followed by a space.
        /// </summary>
        private void toFile(string fileName)
        {
            StreamWriter sw = new StreamWriter(fileName, false);

            for (int i = 0; i < m_coeff.Length; i++)
            {
                sw.Write(m_coeff[i] + " ");
            }
            sw.WriteLine("");

            for (int i = 0; i < m_means.Length; i++)
            {
                sw.Write(m_means[i] + " ");
            }
            sw.WriteLine("");
            for (int i = 0; i < m_vars.Length; i++)
            {
                sw.Write(m_vars[i] + " ");
            }
            sw.WriteLine("");

            sw.Flush();
            sw.Close();
            sw.Dispose();
        }
    }
}
