/*
 * Fits principal component regression models on a training file whose first column is the
 * response. Predictors are scaled, the SVD of X'X gives component directions, and the first D
 * directions (in plain order or a correlation-based order picked by W) project the data. A solve
 * with C added to the diagonal gives component coefficients, which are mapped back to raw-input
 * slopes plus an intercept. initFromTrainFile and makeManyModels cache each coefficient set in a
 * file whose name encodes C, D, W and the scale, and initFromModelFile reads it back. The training
 * constructor also keeps the projection and scaling statistics, which toFile2, toFile3 and
 * initFromModelFile3 write and read and getParams uses to turn an input row into component scores.
 */
using ILNumerics;
using ILNumerics.BuiltInFunctions;
using dnAnalytics.Statistics;
using dnAnalytics;
using System;
using System.IO;



namespace MLearning
{
    // calculates BLUE coefficient vector b, which minimizes ((Y-X'b)'(Y-X'b)+c*norm2(b))
    // c <= 0 for OLS, c>0 for regularized regression
    public class PCR : RegressionModel
    {
        /// <summary>
        /// Per-predictor statistics returned by ref from the scaling step, or read back by
        /// initFromModelFile3. getParams divides by the square root of m_vars, so a zero or
        /// negative entry yields infinite or NaN scores.
        /// </summary>
        public double[] m_means;
        public double[] m_vars;
        
        /// <summary>
        /// After training, the full direction matrix from the SVD copied into a plain array, one
        /// column per component; m_V holds only the columns the fit used.
        /// </summary>
        public double[,] m_VArr;
        
        /// <summary>
        /// Predictors-by-components projection used by getParams and both writers; its row count
        /// also sets how many means and variances initFromModelFile3 reads.
        /// </summary>
        public ILArray<double> m_V;

        
        /// <summary>
        /// Wraps an already known coefficient vector. The PCA fields stay null, so getParams,
        /// toFile2 and toFile3 need them assigned first, as initFromModelFile3 does.
        /// </summary>
        public PCR(double[] coeffs)
            : base(coeffs)
        {
            m_means = null;
            m_vars = null;
            m_V = null;
            m_VArr = null;
        }

        /// <summary>
        /// Finds component directions and ranks them by how strongly each relates to the centred
        /// response. data is samples by predictors, and its Gram matrix X'X goes through
        /// ILMath.svd: D gets the returned values and W the matrix handed back through the ref
        /// argument, whose columns serve as directions. Every sample is projected onto every
        /// direction, and Utils.getCorr2 is taken between the response and each column of scores.
        /// absCorr returns |corr|, and the result lists component indices in the order myComparer
        /// gives when keyed on 1 - |corr|.
        /// </summary>
        static int[] getEig(ILArray<double> data, out ILArray<double> W, out ILArray<double> D, ILArray<double> resp, out double[] absCorr)
        {
            ILArray<double> covarMatrix, Wtemp, covRotn;
            covarMatrix = ILMath.multiply(data.T, data);
            Wtemp = ILMath.zeros(1, 1);
            // Wtemp only needs to exist here; svd hands the direction matrix back through this ref
            // argument.
            D = ILMath.svd(covarMatrix, ref Wtemp);
            W = Wtemp;
            // Scores matrix: row j, column i is sample j projected on direction i, which the loop
            // below reads one column at a time.
            covRotn = ILMath.multiply(data, Wtemp);
            double[] dependentVariable = new double[resp.Dimensions[0]];
            for (int i = 0; i < dependentVariable.Length; i++)
                dependentVariable[i] = resp[i];
            double[] corr = new double[data.Dimensions[1]];
            int[] orderIndices = new int[data.Dimensions[1]];
            
            for (int i = 0; i < corr.Length; i++)
            {
                orderIndices[i] = i;
                double[] PC_mts = new double[dependentVariable.Length];
                for (int j = 0; j < PC_mts.Length; j++)
                    PC_mts[j] = covRotn[j, i];

                corr[i] = Utils.getCorr2(dependentVariable, PC_mts);

            }
            absCorr = new double[corr.Length];
            double[] absErrs = new double[corr.Length];
            
            for (int i = 0; i < corr.Length; i++)
            {
                absCorr[i] = Math.Abs(corr[i]);
                absErrs[i] = 1 - Math.Abs(corr[i]);
            }

            // Sorting index positions instead of the values keeps corr, absCorr and W aligned by
            // original component number. Each printed line shows rank, component index and signed
            // correlation.
            myComparer comparer = new myComparer(absErrs);
            Array.Sort<int>(orderIndices, comparer);
            for (int i = 0; i < orderIndices.Length; i++)
            {
                Console.WriteLine(i + " " + orderIndices[i] + " " + corr[orderIndices[i]]);
            }
            return orderIndices;            
        }


        /// <summary>
        /// Trains one model for the hyperparameters in model. C is added to the diagonal of the
        /// component Gram matrix, D caps how many directions are kept, W near zero keeps SVD order,
        /// and model.scale picks the predictor scaling that the final coefficients undo. The dummy
        /// array only satisfies the base constructor, and m_coeff is replaced at the end.
        /// </summary>
        public PCR(string trainDir, string trainFile, Model model, double[] dummy)
            : base(dummy)
        {
            // Column 0 of each row is the response and columns 1 onward are predictors, so noCols
            // counts predictors only.
            double[,] dataArr = Utils.dataFileToArr(trainDir + trainFile, ref model);
            double[] means = null, vars = null, mins = null, maxs = null;
            GC.Collect();
            double[] respVector = new double[dataArr.GetLength(0)];
            int noSamples = dataArr.GetLength(0);
            int noCols = dataArr.GetLength(1) - 1;
            // The response is copied from the unscaled array, before any scaling runs.
            for (int i = 0; i < respVector.Length; i++)
                respVector[i] = dataArr[i, 0];
            double[] dataArrArr = null;
            double[,] tempArr;
            try
            {
                // Scales the whole array, then copies predictor columns 1 onward into one flat
                // array column by column. With 3 samples, entries 0-2 are predictor 1 and entries
                // 3-5 are predictor 2, matching ILNumerics' column-major layout for dimensions
                // {noSamples, noCols}.
                tempArr = Utils.scaleDataArr(dataArr, model.scale, ref means, ref vars, ref mins, ref maxs, -1, 1); 
                dataArrArr = new double[tempArr.GetLength(0) * (tempArr.GetLength(1) - 1)];
                int ctr = 0;
                for (int i = 1; i < tempArr.GetLength(1); i++)
                    for (int j = 0; j < tempArr.GetLength(0); j++)
                        dataArrArr[ctr++] = tempArr[j, i];
                // Dropping the scaled copy before collecting frees it ahead of the large matrix
                // products below.
                tempArr = null;
                GC.Collect();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                GC.Collect();
                // If in-memory scaling or flattening throws, the exception is printed.
                // Utils.scaleDataArrByFile then supplies the flat predictor array, with the same
                // statistics passed by ref.
                dataArrArr = Utils.scaleDataArrByFile(ref dataArr, model.scale, ref means, ref vars, ref mins, ref maxs, -1, 1);
                GC.Collect();
            }

            // The response is centred on its mean, so the solve needs no intercept column;
            // respMean later seeds the intercept.
            ILArray<double> respVec = ILMath.zeros(noSamples, 1);
            double respMean = Statistics.Mean(respVector);
            int[] dim = { noSamples, noCols };
            var imd = new ILNumerics.Misc.ILDimension(dim);
            
            for (int i = 0; i < noSamples; i++)
                respVec[i, 0] = respVector[i] - respMean;

            ILArray<double> data = new ILArray<double>(dataArrArr, imd);
            
            ILArray<double> W, EigVals;
            GC.Collect();
            double[] reOrderVals;
            int[] reOrderIndices = getEig(data, out W, out EigVals, respVec, out reOrderVals);
            
            // W near 0 keeps plain SVD order, as in makeManyModels; any other W uses the
            // correlation ranking.
            if (Math.Abs(model.W) < 0.00001)
                for (int i = 0; i < reOrderIndices.Length; i++)
                    reOrderIndices[i] = i;
            

            // max dimension D is less than the number of predictors
            GC.Collect();
            // reduVecs takes the first min(D, component count) columns of the direction matrix in
            // the chosen order. With 10 predictors, D = 4 and order [7, 2, ...], column 0 is
            // direction 7 and column 1 is direction 2.
            ILArray<double> reduVecs = ILMath.zeros(W.Dimensions[0], Math.Min(model.D, W.Dimensions[1]));
            for (int i = 0; i < reduVecs.Dimensions[0]; i++)
                for (int j = 0; j < reduVecs.Dimensions[1]; j++)
                    reduVecs[i, j] = W[i, reOrderIndices[j]];

                        
            // covRot holds each sample's scores on the kept directions. data is released right
            // after, since only covRot and reduVecs are used from here on.
            ILArray<double> covRot = ILMath.multiply(data, reduVecs);

            data = null;
            GC.Collect();

            // Normal equations in component space: (S'S + C*I) g = S'y. C = 0 gives least squares
            // on the scores. C > 0 adds C to each diagonal entry, so 0.5 turns a diagonal of [8,
            // 3] into [8.5, 3.5] and shrinks g.
            ILArray<double> Wclone = ILMath.multiply(covRot.T, covRot);
            for (int i = 0; i < Wclone.Dimensions[0]; i++)
            {
                Wclone[i, i] = Wclone[i, i] + model.C;
            }

            ILArray<double> RHS = ILMath.multiply(covRot.T, respVec);
            ILArray<double> regVec = ILMath.linsolve(Wclone, RHS);

            // Multiplying by reduVecs maps the component coefficients back to one coefficient per
            // scaled predictor.
            regVec = ILMath.multiply(reduVecs, regVec);
            
            double[] tempCoeffs = new double[regVec.Dimensions[0] + 1];
            tempCoeffs[0] = respMean;

            // Folds the scaling back into the intercept so coefficients apply to raw inputs: with
            // Mean0STD1, mean 10, variance 4 and scaled coefficient 3, the intercept drops by
            // 3*10/2 = 15 and the raw slope is 3/2 = 1.5. Scale.True mapped [min, max] onto -1..1;
            // Scale.False left the inputs raw.
            for (int i = 0; i < means.Length; i++)
            {
                if (model.scale == Scale.Mean0STD1)
                    tempCoeffs[0] -= (regVec[i, 0] * means[i]) / Math.Sqrt(vars[i]);
                else if (model.scale == Scale.Mean0)
                    tempCoeffs[0] -= regVec[i, 0] * means[i];
                else if (model.scale == Scale.True)
                    tempCoeffs[0] -= regVec[i, 0] * (maxs[i] + mins[i]) / (maxs[i] - mins[i]);

            }

            // Slopes follow the same mapping. With Scale.True, min 0, max 10 and scaled
            // coefficient 4, the raw slope is 2*4/10 = 0.8 and the loop above subtracted
            // 4*(10+0)/10 = 4. So x = 10 gives 8 - 4 = 4, the same as scaled input 1 times 4.
            // Mean0 and unscaled inputs keep their slopes unchanged.
            for (int i = 1; i < tempCoeffs.Length; i++)
            {
                if (model.scale == Scale.Mean0STD1)
                    tempCoeffs[i] = regVec[i - 1, 0] / Math.Sqrt(vars[i - 1]);
                else if (model.scale == Scale.True)
                    tempCoeffs[i] = 2 * regVec[i - 1, 0] / (maxs[i - 1] - mins[i - 1]);
                else
                    tempCoeffs[i] = regVec[i - 1, 0];
            }
            // m_coeff receives the intercept first, then one raw-input slope per predictor, in
            // data-file column order.
            m_coeff = new double[tempCoeffs.Length];
            
            for (int i = 0; i < m_coeff.Length; i++)
                m_coeff[i] = tempCoeffs[i];
            
            // m_V keeps only the directions used while m_VArr copies all of W; mins and maxs are
            // not stored.
            m_V = reduVecs;
            m_means = means;
            m_vars = vars;
            m_VArr = new double[W.Dimensions[0], W.Dimensions[1]];
            for (int i = 0; i < m_VArr.GetLength(0); i++)
                for (int j = 0; j < m_VArr.GetLength(1); j++)
                    m_VArr[i, j] = W[i, j];
        }

        /// <summary>
        /// Writes the projection and statistics to an open writer: a "PCR" line, m_V's row and
        /// column count, one space-separated row per line, a "#" line, then the means line and the
        /// variances line. Numbers use current-culture formatting. It flushes but leaves closing
        /// the writer to the caller.
        /// </summary>
        public void toFile2(StreamWriter sw)
        {
            sw.WriteLine("PCR");            
            sw.WriteLine(m_V.Dimensions[0] + " " + m_V.Dimensions[1]);
            for (int i = 0; i < m_V.Dimensions[0]; i++)
            {
                for (int j = 0; j < m_V.Dimensions[1]; j++)
                {
                    sw.Write(m_V[i, j]);
                    if (j < m_V.Dimensions[1] - 1)
                        sw.Write(" ");
                }
                sw.WriteLine();
            }
            sw.WriteLine("#");
            
            for (int i = 0; i < m_means.Length; i++)
            {
                sw.Write(m_means[i]);
                if (i < m_means.Length - 1)
                    sw.Write(" ");
            }
            sw.WriteLine();

            for (int i = 0; i < m_vars.Length; i++)
            {
                sw.Write(m_vars[i]);
                if (i < m_vars.Length - 1)
                    sw.Write(" ");
            }
            sw.WriteLine();

            sw.Flush();

            
        }

        /// <summary>
        /// Expects the dimension line first, as toFile3 writes it. Matrix rows are read until the
        /// next character is '#', so the row count comes from the file rather than numV1. After the
        /// '#' line is skipped, means and variances are each read as numV1 values from one line
        /// apiece, numV1 being the predictor count.
        /// </summary>
        public static PCR initFromModelFile3(string modelDir, string modelFileName)
        {
            StreamReader sr = new StreamReader(modelDir + modelFileName);
            char[] spaceChar = { ' ' };
            string firstLine = sr.ReadLine();
            string[] firstLineArr = firstLine.Split(spaceChar);

            int numV1 = Convert.ToInt32(firstLineArr[0]);
            int numV2 = Convert.ToInt32(firstLineArr[1]);
            ILArray<double> V1 = ILMath.zeros(numV1, numV2);
            string sampleLine;
            int ctr = 0;
            while (sr.Peek() != '#')
            {
                sampleLine = sr.ReadLine();
                string[] sampleLineArr = sampleLine.Split(spaceChar);
                for (int i = 0; i < sampleLineArr.Length; i++)
                {
                    V1[ctr, i] = Convert.ToDouble(sampleLineArr[i]);
                }
                ctr++;
            }
            sr.ReadLine();
            string meanLine = sr.ReadLine();
            string[] meanLineArr = meanLine.Split(spaceChar);
            double[] means = new double[numV1];
            for (int i = 0; i < means.Length; i++)
                means[i] = Convert.ToDouble(meanLineArr[i]);

            double[] vars = new double[numV1];
            string varLine = sr.ReadLine();
            string[] varLineArr = varLine.Split(spaceChar);
            for (int i = 0; i < vars.Length; i++)
                vars[i] = Convert.ToDouble(varLineArr[i]);
            sr.Close();
            sr.Dispose();

            // The model gets a one-element dummy coefficient array, so only the projection and
            // statistics come from the file. m_VArr is a plain copy of the matrix just read.
            double[] dummy = new double[1];
            PCR PCRModel = new PCR(dummy);
            PCRModel.m_V = V1;

            PCRModel.m_means = means;
            PCRModel.m_vars = vars;
            double[,] Varr = new double[V1.Dimensions[0], V1.Dimensions[1]];

            for (int i = 0; i < Varr.GetLength(0); i++)
                for (int j = 0; j < Varr.GetLength(1); j++)
                    Varr[i, j] = V1[i, j];

            PCRModel.m_VArr = Varr;

            return PCRModel;


        }

        /// <summary>
        /// Same layout as toFile2 without the leading "PCR" line, written to a file this method
        /// opens and closes; initFromModelFile3 reads it back.
        /// </summary>
        public void toFile3(string modelFileName)
        {
            StreamWriter sw = new StreamWriter(modelFileName);
            sw.WriteLine(m_V.Dimensions[0] + " " + m_V.Dimensions[1]);
            for (int i = 0; i < m_V.Dimensions[0]; i++)
            {
                for (int j = 0; j < m_V.Dimensions[1]; j++)
                {
                    sw.Write(m_V[i, j]);
                    if (j < m_V.Dimensions[1] - 1)
                        sw.Write(" ");
                }
                sw.WriteLine();
            }
            sw.WriteLine("#");
            
            for (int i = 0; i < m_means.Length; i++)
            {
                sw.Write(m_means[i]);
                if (i < m_means.Length - 1)
                    sw.Write(" ");
            }
            sw.WriteLine();

            for (int i = 0; i < m_vars.Length; i++)
            {
                sw.Write(m_vars[i]);
                if (i < m_vars.Length - 1)
                    sw.Write(" ");
            }
            sw.WriteLine();

            sw.Flush();
            sw.Close();
            sw.Dispose();
        }

        /// <summary>
        /// Returns a cached model when a file for these hyperparameters exists; otherwise it trains
        /// and writes one. The name must match makeManyModels: C = 0.1, D = 5, W = 0 and
        /// Scale.Mean0STD1 give "PCR#" + trainFile + "#C0.1D5W0ScaleMean0STD1.txt" under the
        /// current culture. A cached load gives coefficients only with null projection fields,
        /// while a fresh model keeps them.
        /// </summary>
        public static PCR initFromTrainFile(string trainDir, string trainFile, string modelDir, Model model)
        {
            string modelName = "C" + model.C + "D" + model.D + "W" + model.W + "Scale" + model.scale;
            string modelFileName = "PCR#" + trainFile + "#" + modelName + ".txt";
            if (!File.Exists(modelDir + modelFileName))
            {
                double[] dummy = new double[1];
                PCR PCRmodel = new PCR(trainDir, trainFile, model, dummy);
                PCRmodel.toFile(modelDir + modelFileName);
                PCRmodel.m_modelFileName = modelDir + modelFileName;
                return PCRmodel;
            }
            else
            {
                PCR PCRmodel = initFromModelFile(modelDir, modelFileName);
                return PCRmodel;
            }
        }
        

        /// <summary>
        /// Turns a raw input row into component scores. Element 0 is skipped, and each other
        /// element is standardized with m_means and the square root of m_vars whatever scale
        /// training used. The scaled row is multiplied by m_V and row 0 of the product is read. The
        /// result leaves element 0 at zero with the k scores after it, and input.Length - 1 must
        /// equal m_V's row count.
        /// </summary>
        public double[] getParams(double[] input)
        {
            double[] scaledInput = new double[input.Length - 1];
            for (int i = 1; i < input.Length; i++)
                scaledInput[i - 1] = (input[i] - m_means[i - 1]) / Math.Sqrt(m_vars[i - 1]);
            ILArray<double> in1 = new ILArray<double>(scaledInput);
            ILArray<double> outVec = ILMath.multiply(in1, m_V);
            
            double[] retVal = new double[outVec.Dimensions[1] + 1];
            for (int i = 1; i < retVal.Length; i++)
                retVal[i] = outVec[0, i - 1];
            
            outVec = null;
            in1 = null;
            return retVal;
        }

        /// <summary>
        /// Trains every combination of the W, D and C grids from one pass over the data and writes
        /// each missing coefficient file, named as in initFromTrainFile. If every file already
        /// exists it returns before reading the training file.
        /// </summary>
        public static void makeManyModels(string trainDir, string trainFile, string modelDir, double[] hyperParamsC, int[] hyperParamsD, Scale scale, double[] hyperParamsW)
        {
            bool allGenerated = true;
            foreach (var Wval in hyperParamsW)
            {
                double W1 = Wval;
                foreach (var Dval in hyperParamsD)
                {
                    foreach (var Cval in hyperParamsC)
                    {
                        double C = Cval;
                        string modelName = "C" + C + "D" + Dval + "W" + W1 + "Scale" + scale;
                        string modelFileName = "PCR#" + trainFile + "#" + modelName + ".txt";
                        if (!File.Exists(modelDir + modelFileName))
                            allGenerated = false;
                    }
                }
            }


            if (allGenerated)
                return;


            // A fresh Model is passed because dataFileToArr takes one by ref; here the scale
            // argument, not a model field, controls scaling.
            Model model = new Model();
            double[,] dataArr = Utils.dataFileToArr(trainDir + trainFile, ref model);
            double[] means = null, vars = null, mins = null, maxs = null;

            double[] respVector;
            
            double[,] tempArr = Utils.scaleDataArr(dataArr, scale, ref means, ref vars, ref mins, ref maxs, -1, 1);

            respVector = new double[tempArr.GetLength(0)];

            double[] dataArrArr = new double[tempArr.GetLength(0) * (tempArr.GetLength(1) - 1)];

            // Unlike the training constructor, this reads the response from column 0 of the scaled
            // array.
            for (int i = 0; i < respVector.Length; i++)
                respVector[i] = tempArr[i, 0];

            ILArray<double> respVec = ILMath.zeros(tempArr.GetLength(0), 1);
            double respMean = Statistics.Mean(respVector);
            
            for (int i = 0; i < respVector.Length; i++)
                respVec[i, 0] = respVector[i] - respMean;

            int ctr = 0;
            for (int i = 1; i < tempArr.GetLength(1); i++)
                for (int j = 0; j < tempArr.GetLength(0); j++)
                    dataArrArr[ctr++] = tempArr[j, i];
            int[] dim = { tempArr.GetLength(0), tempArr.GetLength(1) - 1 };
            var imd = new ILNumerics.Misc.ILDimension(dim);

            ILArray<double> data = new ILArray<double>(dataArrArr, imd);
            tempArr = null;
            GC.Collect();

            ILArray<double> W, EigVals;
            double[] reOrderVals;
            // The SVD and correlation ranking run once and are shared by every W, D and C.
            int[] reOrderIndices = getEig(data, out W, out EigVals, respVec, out reOrderVals);
            
            // max dimension D is less than the number of predictors      
           

            foreach (var Wval in hyperParamsW)
            {
                double W2 = Wval;
                int[] usedIndices = new int[reOrderIndices.Length];

                // W near zero uses plain SVD order and any other W the correlation order, matching
                // the training constructor.
                if (Math.Abs(W2) < 0.00001)
                {
                    for (int i = 0; i < reOrderIndices.Length; i++)
                        usedIndices[i] = i;
                }
                else
                {
                    for (int i = 0; i < reOrderIndices.Length; i++)
                        usedIndices[i] = reOrderIndices[i];
                }


                foreach (var Dval in hyperParamsD)
                {
                    int D = Dval;
                    
                    Console.WriteLine("calculating D = " + D);
                    GC.Collect();
                    ILArray<double> reduVecs = ILMath.zeros(W.Dimensions[0], Math.Min(D, W.Dimensions[1]));
                    for (int i = 0; i < reduVecs.Dimensions[0]; i++)
                        for (int j = 0; j < reduVecs.Dimensions[1]; j++)
                            reduVecs[i, j] = W[i, usedIndices[j]];

                    
                    // The scores and their Gram matrix depend only on D and the order, so they are
                    // computed once per D and reused for every C.
                    ILArray<double> covRot = ILMath.multiply(data, reduVecs);
                    ILArray<double> clone1 = ILMath.multiply(covRot.T, covRot);

                    

                    foreach (var Cval in hyperParamsC)
                    {
                        double C = Cval;
                        GC.Collect();
                        Console.WriteLine("calculating D = " + Dval + " C = " + C);
                        string modelName = "C" + C + "D" + Dval + "W" + W2 + "Scale" + scale;
                        string modelFileName = "PCR#" + trainFile + "#" + modelName + ".txt";
                        if (!File.Exists(modelDir + modelFileName))
                        {
                            // clone1 is copied before C is added so each C starts from the
                            // unmodified Gram matrix. Adding in place would stack penalties: C
                            // values 0.1 then 1 would leave 1.1 on the diagonal for the second.
                            ILArray<double> Wclone = ILMath.zeros(clone1.Dimensions[0], clone1.Dimensions[1]);
                            for (int i = 0; i < Wclone.Dimensions[0]; i++)
                                for (int j = 0; j < Wclone.Dimensions[1]; j++)
                                    Wclone[i, j] = clone1[i, j];

                            for (int i = 0; i < Wclone.Dimensions[0]; i++)
                            {
                                Wclone[i, i] = Wclone[i, i] + C;
                            }
                            ILArray<double> RHS = ILMath.multiply(covRot.T, respVec);
                            ILArray<double> RegCoefs = ILMath.linsolve(Wclone, RHS);
                            // Prints the component-space coefficients before they are mapped back
                            // to predictors.
                            Console.WriteLine("original coeffs: ");
                            for (int i = 0; i < RegCoefs.Dimensions[0]; i++)
                                Console.WriteLine(i + ": " + RegCoefs[i]);
                            RegCoefs = ILMath.multiply(reduVecs, RegCoefs);
                            double[] tempCoeffs = new double[RegCoefs.Dimensions[0] + 1];
                            tempCoeffs[0] = respMean;
                            // Same intercept and slope back-transformation as the training
                            // constructor, driven by the scale argument.
                            for (int i = 0; i < means.Length; i++)
                            {
                                if (scale == Scale.Mean0STD1)
                                    tempCoeffs[0] -= (RegCoefs[i, 0] * means[i]) / Math.Sqrt(vars[i]);
                                else if (scale == Scale.Mean0)
                                    tempCoeffs[0] -= RegCoefs[i, 0] * means[i];
                                else if (scale == Scale.True)
                                    tempCoeffs[0] -= RegCoefs[i, 0] * (maxs[i] + mins[i]) / (maxs[i] - mins[i]);
                            }
                            for (int i = 1; i < tempCoeffs.Length; i++)
                            {
                                if (scale == Scale.Mean0STD1)
                                    tempCoeffs[i] = RegCoefs[i - 1, 0] / Math.Sqrt(vars[i - 1]);
                                else if (scale == Scale.True)
                                    tempCoeffs[i] = 2 * RegCoefs[i - 1, 0] / (maxs[i - 1] - mins[i - 1]);
                                else
                                    tempCoeffs[i] = RegCoefs[i - 1, 0];
                            }
                            // Only coefficients are stored for each grid point; its projection and
                            // statistics are not kept.
                            PCR model1 = new PCR(tempCoeffs);
                            model1.toFile(modelDir + modelFileName);
                        }
                    }
                }
            }
        }
        
        public static PCR initFromModelFile(string modelDir, string modelFileName)
        {
            
            StreamReader sr = new StreamReader(modelDir + modelFileName);
            int count = 0;
            while (sr.Peek() != -1)
            {
                sr.ReadLine();
                count++;
            }
            sr.Close();
            sr.Dispose();
            double[] coeffs = new double[count];
            sr = new StreamReader(modelDir + modelFileName);
            count = 0;
            while (sr.Peek() != -1)
            {
                string line = sr.ReadLine();
                coeffs[count] = Convert.ToDouble(line);
                count++;
            }
            sr.Close();
            sr.Dispose();
            PCR model = new PCR(coeffs);
            model.m_modelFileName = modelDir + modelFileName;
            return model;
        }
    }
}
