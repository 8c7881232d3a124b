using dnAnalytics.Statistics;
using System;
using System.Collections.Generic;
using System.IO;

namespace MLearning
{
    public class AdditiveGroves : GeneralModel,EnsembleLearner
    {
        private RegressionTree[][] m_groves;

        public string m_modelFileName;

        public void deleteModelFile() 
        {
            File.Delete(m_modelFileName);
        }
        public string getModelFileName() 
        {
            return m_modelFileName;
        }
        public int getPCRFlag() 
        {
            return 1;
        }
        public void setPCRFlag(int flag) 
        {
        }
        public PCR getPCR()
        {
            return null;
        }
        /// <summary>
        /// create AdditiveGroves from model file
		/// </summary>
        /// <param name="modelDir">directory of the model file</param>
        /// <param name="modelFile">name of the model file</param>
        /// <returns>AdditiveGroves instance</returns>
        public static AdditiveGroves initFromModelFile(string modelDir, string modelFile) 
        {
            int numOfT = 0;
            int totalLines = 0;
            using (var reader = new StreamReader(modelDir + modelFile))
            {
                while (reader.Peek() != -1)
                {
                    string temp = reader.ReadLine();
                    if (temp == "#")
                    {
                        numOfT++;
                    }
                    totalLines++;
                }
            }
            // Each grove in the file is its trees followed by a "#" line, so the non-"#" lines
            // divided by (groves * lines per tree) give the trees per grove. For example, 3 groves
            // of 4 trees with 10 lines each is 123 lines, and (123-3)/(3*10) = 4. A file with no
            // "#" line divides by zero.
            int D = (totalLines - numOfT) / (numOfT * RegressionTree.numOfRowInModelFile);
            RegressionTree[][] model = new RegressionTree[numOfT][];
            for (int i = 0; i < model.Length; i++)
            {
                model[i] = new RegressionTree[D];
            }
            using (var reader = new StreamReader(modelDir + modelFile))
            {
                numOfT = 0;
                int D_i = 0;
                while (reader.Peek() != -1)
                {
                    string temp = reader.ReadLine();
                    // A tree starts at a non-"#" line and takes the next numOfRowInModelFile - 1
                    // lines with it, so each tree spans the numOfRowInModelFile lines toFile wrote.
                    if (temp != "#")
                    {
                        // Every tree is copied through the same scratch file in the working
                        // directory and parsed from there, so it is overwritten once per tree.
                        StreamWriter tempWriter = new StreamWriter("regTree.txt",false);
                        tempWriter.WriteLine(temp);
                        for (int k = 0; k < RegressionTree.numOfRowInModelFile - 1; k++)
                        {
                            temp = reader.ReadLine();
                            tempWriter.WriteLine(temp);
                        }
                        tempWriter.Flush();
                        tempWriter.Close();
                        tempWriter.Dispose();
                        model[numOfT][D_i] = (RegressionTree.initFromModelFile("", "regTree.txt"));
                        D_i++;
                    }
                    else
                    {
                        // "#" closes the current grove, so the trees that follow fill the next row
                        // from index 0.
                        numOfT++;
                        D_i = 0;
                    }
                }
            }
            AdditiveGroves ag = new AdditiveGroves(model);
            ag.m_modelFileName = modelDir + modelFile;
            return ag;
        }
        /// <summary>
        /// init model from Groves forest
		/// </summary>
        public AdditiveGroves(RegressionTree[][] groves)
        {
            m_groves = groves;
        }
        /// <summary>
        /// create additive groves from train file.
        /// first check if the model already exists on the disk. if yes - load it.
        /// if not - create additive groves via init constructor.
        /// </summary>
        /// <param name="trainDir">train file directory</param>
        /// <param name="trainFile">train file name</param>
        /// <param name="modelDir">model file directory</param>
        /// <param name="model">model object</param>
        /// <returns>instance of AdditiveGroves</returns>
        public static AdditiveGroves initFromTrainFile(string trainDir, string trainFile, string modelDir, Model model)
        {
            // The cache name holds the train file name and every parameter (T, D, NU, G, W). A
            // different setting makes a different file, and the same settings reload the cached
            // model without retraining.
            string modelName = "AdditiveGroves#" + trainFile + "#" + ("T" + model.T + "D" + model.D + "NU" + model.NU + "G" + model.G + "W" + model.W) + ".txt";
            if (!File.Exists(modelDir + modelName))
            {
                double trainVsValid = 0.8;
                double[][] dataJarr = Utils.dataFileToJaggedArr(trainDir + trainFile);
                int N = dataJarr[0].Length;
                // The first 80% of the columns (rows of data) train and the rest validate, in file
                // order with no shuffling. For example, N=101 gives trainSize 80 and validSize 21.
                int trainSize = (int)Math.Floor(trainVsValid * N);
                int validSize = N - trainSize;
                double[][] data = new double[dataJarr.Length][];
                double[][] valid = new double[dataJarr.Length][];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = new double[trainSize];
                    valid[i] = new double[validSize];
                    for (int j = 0; j < N; j++)
                    {
                        if (j < trainSize)
                        {
                            // Data is stored column-major: dataJarr[i] is one variable across all
                            // rows, and index 0 is the target, as read by converge and getRMSE.
                            data[i][j] = dataJarr[i][j];
                        }
                        else
                        {
                            valid[i][j - trainSize] = dataJarr[i][j];
                        }
                    }
                }
                GC.Collect();
                AdditiveGroves ag = new AdditiveGroves(data, valid, model);
                ag.toFile(modelDir + modelName);
                ag.m_modelFileName = modelDir + modelName;
                return ag;
            }
            AdditiveGroves ag2 = initFromModelFile(modelDir, modelName);
            return ag2;
        }
        /// <summary>
        /// create full additive groves from train data.
        /// </summary>
        /// <param name="data">train data</param>
        /// <param name="vData">validation data</param>
        /// <param name="model">the model object.different parameters are stored there.</param>
        public AdditiveGroves(double[][] data, double[][] vData, Model model)
        {
            double[][] dataT = Utils.getTranspose(data);
            double[][] vDataT = Utils.getTranspose(vData);
            m_groves = new RegressionTree[model.T][];
            int seed = 0;
            for (int i = 0; i < model.T; i++)
            {
                Console.WriteLine("grove " + (i + 1));
                // The seed is passed by ref, so each grove continues the random subset sequence
                // where the last one stopped and different groves get different subsets.
                m_groves[i] = createGrove(data, dataT, vData, vDataT, model ,  ref  seed);

                // After each grove, every finished grove so far is written to a per-grove temp
                // file, followed by the next seed. Groves not built yet are still null at this
                // point.
                string tempFile = "tempGroveT" + (i + 1) + ".txt";
                toFile(tempFile);
                StreamWriter sw = new StreamWriter(tempFile, true);
                sw.WriteLine(seed + 1);
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }
        /// <summary>
        /// the main function of building an additive groves
        /// </summary>
        /// <param name="data">train data</param>
        /// <param name="dataT">train data transpose</param>
        /// <param name="vData">validtion data</param>
        /// <param name="vDataT">validation data transpose</param>
        /// <param name="model">the model object - contains all parameters</param>
        /// <param name="seed">the seed of the random process of choosing an input subset in each tree</param>
        /// <returns>one additive grove</returns>
        public RegressionTree[] createGrove(double[][] data, double[][] dataT, double[][] vData, double[][] vDataT, Model model, ref int seed)
        {
            int minNodeSize = 10;
            // Tree sizes step up through this ladder. The first entry at or above G is clamped to
            // G and ends the ladder, so the final grid cell is always (D, G). For example, G=10
            // runs 1, 2, 4, 8 and then 10.
            int[] leaves = { 1, 2, 4, 8, 16, 32, 50, 100, 200 };
            Dictionary<GroveData, RegressionTree[]> hash = new Dictionary<GroveData, RegressionTree[]>();
            bool done = false;
            for (int i = 0; i < leaves.Length; i++)
            {
                if (done)
                {
                    break;
                }
                // The small epsilon lets a G that is a whole number stored as a double, such as
                // 8.0, match the ladder entry 8 exactly.
                if (leaves[i] > (model.G - 0.00000001))
                {
                    leaves[i] = (int)model.G;
                    done = true;
                }
                for (int D = 0; D < model.D; D++)
                {
                    // One subset is drawn per (size, tree count) cell and shared by both
                    // candidates, so they are compared on equal training rows.
                    int[] subset = Utils.getSubSet((int)Math.Floor(model.NU * data[0].Length), data[0].Length, seed);
                    seed = seed + 1;
                    Console.Write("(" + leaves[i] + "," + (D + 1) + ") ");
                    double s1 = 999999;
                    double s2 = 999999;
                    RegressionTree[] candidate1 = null;
                    // Candidate 1 keeps D+1 trees but grows them from the grove at the previous
                    // size. That grove always exists, because cell (D+1, previous size) was filled
                    // in the previous round.
                    if (i > 0)
                    {
                        RegressionTree[] prevGrove;
                        hash.TryGetValue(new GroveData(D + 1, leaves[i - 1]), out prevGrove);
                        candidate1 = new RegressionTree[prevGrove.Length];
                        for (int j = 0; j < candidate1.Length; j++)
                        {
                            candidate1[j] = prevGrove[j].deepCopy();
                        }
                        converge(candidate1, leaves[i], minNodeSize, data, dataT, model, subset);
                        s1 = getRMSE(vData[0], candidate1, vDataT);
                    }

                    RegressionTree[] nextGrove;
                    // Candidate 2 takes the D-tree grove at this size and appends a fresh tree.
                    // When D is 0 there is no entry, and it starts as a single tree.
                    bool found = hash.TryGetValue(new GroveData(D, leaves[i]), out nextGrove);
                    RegressionTree[] candidate2 = new RegressionTree[1];
                    if (found)
                    {
                        candidate2 = new RegressionTree[nextGrove.Length + 1];
                    }
                    for (int j = 0; j < candidate2.Length - 1; j++)
                    {
                        candidate2[j] = nextGrove[j].deepCopy();
                    }
                    candidate2[candidate2.Length - 1] = new RegressionTree();
                    converge(candidate2, leaves[i], minNodeSize, data, dataT, model, subset);
                    s2 = getRMSE(vData[0], candidate2, vDataT);

                    RegressionTree[] best = candidate2;
                    // Ties and the first size (where s1 stays 999999) go to candidate 2. The
                    // winner fills cell (D+1, size), which later cells build on.
                    if (s1 < s2)
                    {
                        best = candidate1;
                    }
                    hash.Add(new GroveData(D + 1, leaves[i]), best);

                }
            }
            RegressionTree[] result;
            hash.TryGetValue(new GroveData(model.D, (int)model.G), out result);
            return result;
        }
        /// <summary>
        /// each iteration we update one tree (cycular by order), untill no improvment is achieved
		/// </summary>
		/// <param name="currentGrove">current grove</param>
        /// <param name="internalNodes">internal nodes in the model </param>
		/// <param name="minSamplesInNode">minimum samples in the terminal node</param>
		/// <param name="data">train data</param>
		/// <param name="dataT">train data transpose</param>
		/// <param name="model">model object for optional parameters</param>
		/// <param name="valid">subset of the train samples given to each tree</param>
		private void converge(RegressionTree[] currentGrove, int internalNodes, int minSamplesInNode, 
					double[][] data, double[][] dataT, Model model, int[] valid)
        {
            // The target column is overwritten with residuals while training, so it is saved here
            // and restored before every return.
            double[] origData = new double[data[0].Length];
            for (int i = 0; i < origData.Length; i++)
            {
                origData[i] = data[0][i];
            }


            int c = 0;
            // The backfitting starts with the tree that has the fewest nodes, which is normally
            // the fresh one, and then cycles through the trees in order.
            int minIndex = 9999999;
            for (int j = 0; j < currentGrove.Length; j++)
            {
                if (currentGrove[j].m_nodes.Count < minIndex)
                {
                    minIndex = currentGrove[j].m_nodes.Count;
                    c = j;
                }
            }
            int counter = 0;
            double[] errs = new double[100];
            for (int j = 0; true; j++)
            {

                Console.WriteLine("tree: " + c);
                for (int l = 0; l < origData.Length; l++)
                {
                    data[0][l] = origData[l];
                }
                for (int i = 0; i < data[0].Length; i++)
                {
                    for (int k = 0; k < currentGrove.Length; k++)
                    {
                        if (k != c)
                        {
                            // The target becomes what the other trees leave unexplained, so the
                            // rebuilt tree fits only the missing part.
                            data[0][i] -= currentGrove[k].getRes(dataT[i]);
                        }
                    }
                }
                int leafsLim = internalNodes + 1;
                Model optimalModelInNode = new Model(minSamplesInNode, 1, -1, -1, -1, leafsLim, -1, Scale.False, Tool.REG_TREE, true, 2, null);
                currentGrove[c] = new RegressionTree(data, optimalModelInNode, valid);
                currentGrove[c].pruntTreeComplexCost(internalNodes);




                // The error is measured on the training target for the whole grove, not on the
                // validation data. errs is a ring of 100 entries, but only the previous entry is
                // read.
                errs[counter] = getRMSE(origData, currentGrove, dataT);
                if (j > 0)
                {
                    // Training stops when the error fails to drop by more than W since the last
                    // rebuild. A single tree is rebuilt exactly twice, because the check needs
                    // j>0.
                    if (currentGrove.Length == 1 || (errs[(counter - 1 + errs.Length) % errs.Length] < errs[counter] + model.W))
                    {
                        for (int k = 0; k < origData.Length; k++)
                        {
                            data[0][k] = origData[k];
                        }
                        return;
                    }
                }
                counter = (counter + 1) % errs.Length;
                c = (c + 1) % currentGrove.Length;
            }
        }
        /// <summary>
        /// private method for early stopping criteria.
        /// calculates the rmse of the additive groves.
		/// </summary>
		/// <param name="origData">original data to be learnt</param>
		/// <param name="currentGrove">current grove</param>
		/// <param name="dataT">train data transpose</param>
		private double getRMSE(double[] origData, RegressionTree[] currentGrove, double[][] dataT)
        {
            double[] sumOfres2 = new double[origData.Length];
            for (int i = 0; i < sumOfres2.Length; i++)
            {
                sumOfres2[i] = 0;
            }
            double[] temp = new double[origData.Length];
            for (int i = 0; i < origData.Length; i++)
            {
                for (int k = 0; k < currentGrove.Length; k++)
                {
                    sumOfres2[i] += currentGrove[k].getRes(dataT[i]);
                }
            }
            for (int i = 0; i < sumOfres2.Length; i++)
            {
                temp[i] = Math.Pow((sumOfres2[i] - origData[i]), 2);
            }
            // The result is the root mean squared difference between the summed tree outputs and
            // the target.
            double s = Statistics.Mean(temp);
            return Math.Sqrt(s);
        }

        public double getRes(double[] input)
        {
            // Each grove's prediction is the sum of its trees, and the model's prediction is the
            // plain mean over the groves.
            double[] res = new double[m_groves.Length];
            for (int t = 0; t < m_groves.Length; t++)
            {
                res[t] = 0;
                for (int d = 0; d < m_groves[t].Length; d++)
                {
                    res[t] += m_groves[t][d].getRes(input);
                }
            }
            double avg = Statistics.Mean(res);
            return avg;
        }
        /// <summary>
        /// the AG framework will be used by other ensemble algorithms
        /// the results are first level predictions, that will serve to train a second level classifier.
        /// </summary>
        public double getRes(double[] input,int min,int max)
        {
            // Only groves min to max-1 are averaged, so max must be greater than min and no more
            // than the number of groves.
            double[] res = new double[max-min];
            for (int t = min; t < max; t++)
            {
                res[t-min] = 0;
                for (int d = 0; d < m_groves[t].Length; d++)
                {
                    res[t - min] += m_groves[t][d].getRes(input);
                }
            }
            double avg = Statistics.Mean(res);
            return avg;
        }
        /// <summary>
        /// write model to file
        /// </summary>
        /// <param name="fileName">file name</param>
        public void toFile(string fileName)
        {
            // The file is rebuilt from scratch, because each tree appends to it and "#" is written
            // after each grove.
            System.IO.File.Delete(fileName);
            // While training, the groves not built yet are still null: only those built are saved.
            for (int i = 0; i < m_groves.Length && m_groves[i] != null; i++)
            {
                for (int k = 0; k < m_groves[i].Length; k++)
                {
                    m_groves[i][k].toFile(fileName, true);
                }
                StreamWriter sw = new StreamWriter(fileName, true);
                sw.WriteLine("#");
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }

    }
}
