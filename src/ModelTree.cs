/*
 * Builds, stores and evaluates a regression tree whose nodes carry ridge regression models.
 * CreateTree splits the row set recursively at the cut getCutParam rates best, numbering nodes in
 * preorder from 0 in m_nodes, and fits one regression model per ridge coefficient at every node,
 * leaf or not. smooth can blend leaf coefficients with their ancestors', toFile writes the
 * structure plus one coefficient set, and initFromModelFile reads that format back. getRes walks
 * from node 0 to a leaf and applies its model. Training data is column-major with target Y in
 * column 0, and inputs use the same column positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
namespace MLearning
{
    public class ModelTree:GeneralModel
    {
         //index->RTreeNode
        public Dictionary<int, RTreeNode> m_nodes; 
        /// <summary>
        /// Full path of the backing model file; set by the static init methods, empty from the data
        /// constructor.
        /// </summary>
        public string m_modelFileName;

        public void deleteModelFile()
        {
            File.Delete(m_modelFileName);
        }
        public string getModelFileName()
        {
            return m_modelFileName;
        }
        /// <summary>
        /// The cache name encodes all six hyperparameters: T 5, C 1, G 2, W 0, R 3, D 1 give
        /// "modelTree#train.txt#T5C1G2W0R3D1.txt". When that file exists the tree is loaded instead
        /// of rebuilt.
        /// </summary>
        public static ModelTree initFromTrainFile(string trainDir, string trainFile, 
            string modelDir, Model model)
        {
            
            string hyperParams = "T"+model.T+"C"+model.C+"G"+model.G+"W"+model.W+"R"+model.R+"D"+model.D;
            string modelFileName = "modelTree#" +
                                    trainFile + "#" + hyperParams + ".txt";
            if (!File.Exists(modelDir + modelFileName))
            {
                double[][] data = Utils.dataFileToJaggedArr(trainDir + trainFile);

                // valid starts as every row index; CreateTree reorders and partitions this array
                // in place.
                int[] valid = new int[data[0].Length];
                for (int i = 0; i < valid.Length; i++)
                {
                    valid[i] = i;
                }

                ModelTree mt = new ModelTree(data, model, valid);
                // D equal to 1 turns on smoothing, with T serving both as minimum node size and as
                // smoothing weight.
                if (model.D == 1)
                {
                    mt.smooth(model.T);
                }
                mt.m_modelFileName = modelDir+modelFileName;
                // Only ridge model 0, fitted with C, exists here, so its coefficients are written.
                mt.toFile(modelDir+modelFileName, false, 0);
                return mt;
            }
            else
            {
                ModelTree mt = initFromModelFile(modelDir, modelFileName);
                mt.m_modelFileName = modelDir + modelFileName;
                return mt;
            }

        }
        /// <summary>
        /// For each leaf and ridge model, walks to the root, at each step setting coefficients to
        /// (n*c + k*p)/(n+k): n is the row count of the node just left, c the running coefficients,
        /// p the parent's, k smoothingCoeff. Example: leaf n 10, c 2, parent p 4, k 5 give 40/15 =
        /// 2.67; that parent with n 30 and grandparent p 3 then give 95/35 = 2.71. Only leaves are
        /// rewritten, so parents keep fitted coefficients and dictionary order does not matter.
        /// </summary>
        private void smooth(double smoothingCoeff)
        {
            foreach (KeyValuePair<int, RTreeNode> p in m_nodes)
            {
                RTreeNode currToSmooth = p.Value;
                
                if (currToSmooth.m_leftIndex == -1) //leaf
                {
                    for (int j = 0; j < p.Value.m_regModels.Length; j++)
                    {
                        double[] newCoeff = new double[currToSmooth.m_regModels[j].m_coeff.Length];
                        for (int i = 0; i < newCoeff.Length; i++)
                        {
                            newCoeff[i] = currToSmooth.m_regModels[j].m_coeff[i];
                        }
                        RTreeNode currNode = currToSmooth;
                        // The root was built with parent -1, which ends the walk.
                        while (currNode.m_parent != -1)
                        {
                            RTreeNode trNode;
                            m_nodes.TryGetValue(currNode.m_parent, out trNode);
                            for (int i = 0; i < newCoeff.Length; i++)
                            {
                                newCoeff[i] = ((currNode.m_numOfSamples * newCoeff[i])
                                    + (smoothingCoeff * trNode.m_regModels[j].m_coeff[i]))
                                    / (currNode.m_numOfSamples + smoothingCoeff);
                            }
                            currNode = trNode;
                        }
                        currToSmooth.m_regModels[j].m_coeff = newCoeff;
                    }
                }

            }
        }

        /// <summary>
        /// Copies the dictionary entry by entry; node values are added as they are, so their
        /// regression model arrays stay shared, and the file name is not carried over.
        /// </summary>
        public ModelTree deepCopy()
        {
            Dictionary<int, RTreeNode> newNodes = new Dictionary<int, RTreeNode>();
            foreach (KeyValuePair<int, RTreeNode> p in m_nodes)
            {
                newNodes.Add(p.Key, p.Value);
            }
            return new ModelTree(newNodes);
        }

        public ModelTree()
        {
            m_nodes = new Dictionary<int, RTreeNode>();
        }
        public ModelTree(Dictionary<int,RTreeNode> nodes)
        {
            m_nodes = nodes;
        }
        /// <summary>
        /// C becomes the single ridge coefficient, maxDepth -1 means no depth limit and paramFrac 1
        /// makes every feature a split candidate; the transposed 2-D copy feeds the ridge fits.
        /// </summary>
        public ModelTree(double[][] data, Model model, int[] valid)
        {
            m_modelFileName = "";
            m_nodes = new Dictionary<int, RTreeNode>();
            int nodeNumber = 0;
            int seed = 1;
            double[][] dataT = Utils.getTranspose(data);
            double[,] reg = Utils.jaggedArrToReg(dataT);
            double[] ridgeParams = new double[]{ model.C};
            CreateTree(data,reg,valid,ref nodeNumber,-1,model.T,0,-1,1,ref seed,ridgeParams,
                model.G,model.W,model.R);
        }

        /// <summary>
        /// Builds the subtree for the rows in valid and stores it under nodeNumber. A leaf results
        /// when depth exceeds a non-negative maxDepth, fewer than 2*minSamplesInNode rows remain,
        /// no split is found, or a side would get fewer than max(minSamplesInNode, 2) rows.
        /// Numbering is preorder: left child is current+1, right child one past the last number the
        /// left subtree used, e.g. 0 with children 1, 2, or with a split left child 0, 1, 2, 3 and
        /// right 4. On return nodeNumber holds the highest number used in this subtree.
        /// </summary>
        public void CreateTree(double[][] data, double[,] dataT, int[] valid, ref int nodeNumber, int parentNode,
            int minSamplesInNode,
            int depth, int maxDepth, double paramFrac, ref int seed, double[] ridgeCoeff, double corrDiffCoeff,
            double lowCorrCoeff, double lowCorrThresh)
        {
            if (Utils.verbosity > 0)
            {
                Console.WriteLine("node: " + nodeNumber + " num of samples: " + valid.Length);
            }

            int cutParam = -1;
            int cutIndex = -1;
            double cutValue = -1;
            double newSE = -1;
            int currNodeNumber = nodeNumber;
            // Placeholder only; every path below replaces it before it is stored.
            RTreeNode newNode = new RTreeNode(-9, -9, -9, -9, -9, -9, -1); //temporary node for returns
            double oldSE = Utils.getYSES(data[0], valid, 0, valid.Length);    //- n*mean^2
            double mean = Utils.getYSum(data[0], valid, 0, valid.Length) / valid.Length;
            // Sum of Y squares minus n*mean^2 is the node's total squared deviation, the base of
            // the SE reduction stored at a split.
            double regSE = oldSE - valid.Length * Math.Pow(mean, 2);
            bool makeRegModel = false;
            if ((depth > maxDepth && maxDepth > -1) || (valid.Length < 2 * minSamplesInNode))
                makeRegModel = true;
            if (!makeRegModel)
            {
                // Takes floor(paramFrac * feature count) candidates, all of them when paramFrac is
                // 1; the seed is incremented per call so each node passes a different seed.
                int subsetIndexLength = (int)Math.Floor(paramFrac * (data.Length - 1));
                if (Math.Abs(paramFrac - 1) < 0.00001) //paramFrac == 1
                {
                    subsetIndexLength = data.Length - 1;
                }
                int[] validParams = Utils.getSubSet(subsetIndexLength, data.Length - 1, seed++);
                ArrayList validParamsArr = new ArrayList();
                for (int i = 0; i < validParams.Length; i++)
                {
                    validParamsArr.Add(validParams[i]);
                }
                getCutParam(data, valid, validParamsArr, ref cutParam, ref cutIndex, 
                    ref cutValue, ref newSE, minSamplesInNode, corrDiffCoeff, lowCorrCoeff, lowCorrThresh);
            }
            if ((cutParam == -1) || makeRegModel)
            {
                makeRegModel = true;
            }
            else
            {
                //need to sort by this feature now
                //must only sort valid!
                myComparer mc = new myComparer(data[cutParam]);
                // getCutParam leaves valid sorted by the last feature it tried, so it is resorted
                // by the chosen column before being cut at cutIndex. Because cutIndex ends a run
                // of equal values, the left part is the same row set however ties are ordered.
                Array.Sort(valid, mc);

                int leftSize = cutIndex + 1;
                int rightSize = valid.Length - leftSize;
                if (leftSize >= Math.Max(minSamplesInNode, 2) && rightSize >= Math.Max(minSamplesInNode, 2))
                {
                    int[] leftValid = new int[leftSize];
                    for (int i = 0; i < leftValid.Length; i++)
                    {
                        leftValid[i] = valid[i];
                    }
                    int[] rightValid = new int[rightSize];
                    for (int i = 0; i < rightValid.Length; i++)
                    {
                        rightValid[i] = valid[cutIndex + 1 + i];
                    }

                    // p is this node's own number, as nodeNumber has not changed since entry.
                    int p = nodeNumber;

                    nodeNumber++;

                    int leftOfCurrent = nodeNumber;

                    CreateTree(data, dataT, leftValid, ref nodeNumber, p, minSamplesInNode,
                        depth + 1, maxDepth, paramFrac, ref seed, ridgeCoeff, corrDiffCoeff, lowCorrCoeff, lowCorrThresh);

                    // After the left recursion nodeNumber is the last number the left subtree
                    // used, so one more gives the right child.
                    nodeNumber++;

                    int rightOfCurrent = nodeNumber;


                    CreateTree(data, dataT, rightValid, ref nodeNumber, p, minSamplesInNode,
                        depth + 1, maxDepth, paramFrac, ref seed, ridgeCoeff, corrDiffCoeff, lowCorrCoeff, lowCorrThresh);

                    // Arguments: cut value, cut column, right child, left child, SE reduction,
                    // mean and row count.
                    newNode = new RTreeNode(cutValue, cutParam, rightOfCurrent, leftOfCurrent, regSE - newSE, mean, valid.Length);

                    // Internal nodes also get ridge models fitted on all their rows; smooth blends
                    // leaf coefficients with these.
                    double[,] dataTValid = Utils.getSubData(dataT, valid);
                    RegressionModel[] regModels = RidgeRegression.makeManyModels(dataTValid, ridgeCoeff);
                    dataTValid = null;
                    GC.Collect();
                    newNode.m_regModels = new RegressionModel[ridgeCoeff.Length];
                    for (int i = 0; i < regModels.Length; i++)
                    {
                        newNode.m_regModels[i] = regModels[i];
                    }

                    newNode.m_parent = parentNode;

                }
                else
                {
                    makeRegModel = true;
                }


            }

            if (makeRegModel)
            {
                if (Utils.verbosity > 0)
                {
                    Console.WriteLine("calculating ridge reg. trainSize: " + valid.Length);
                }
                double[,] dataTValid = Utils.getSubData(dataT, valid);
                RegressionModel[] regModels = RidgeRegression.makeManyModels(dataTValid, ridgeCoeff );
                dataTValid = null;
                GC.Collect();


                // Leaf: -1 for cut, column, children, SE reduction and mean; a left index of -1 is
                // what getValueNode and smooth test.
                newNode = new RTreeNode(-1, -1, -1, -1, -1, -1, valid.Length);

                newNode.m_parent = parentNode;
                newNode.m_regModels = new RegressionModel[ridgeCoeff.Length];
                for (int i = 0; i < regModels.Length; i++)
                {
                    newNode.m_regModels[i] = regModels[i];
                }
            }

            // Stored under the number this call began with, after its children have been added;
            // toFile sorts by node number.
            m_nodes.Add(currNodeNumber, newNode);

        }
        /// <summary>
        /// Tries every candidate feature and split position and keeps the cut with the highest
        /// utility. Per feature it sorts valid in place by that column, starts with all rows on the
        /// right, and moves each run of equal values left, updating running sums of y, y^2, x, x^2
        /// and x*y for both sides so each step costs only the moved rows. On success cutParam is
        /// the data column, cutIndex the last left position in that order; with no acceptable split
        /// cutParam stays -1 and newSE is the node's own SE.
        /// </summary>
        private void getCutParam(double[][] data, int[] valid, ArrayList validParams, ref int cutParam,
            ref int cutIndex, ref double cutValue, ref double newSE,
            int minSamplesInNode, double corrDiffCoeff, double lowCorrCoeff, double lowCorrThresh)
        {
            double[] ySum = new double[2];        //y1+...+y_n, y_(n+1)+...+y_total
            double[] ySES = new double[2];              //y1^2+...+y_n^2, y_(n+1)^2+...+y_total^2
            int[] n = new int[2];                           //n,total-n

            double maxCorr = -1;
            double maxCorr2 = -1;
            double[] iProd = new double[2];
            double[] xSES = new double[2];
            double[] corr = new double[2];
            double[] xSum = new double[2];

            double totalY = Utils.getYSES(data[0], valid, 0, valid.Length);
            double totalMean = Utils.getYSum(data[0], valid, 0, valid.Length) / valid.Length;
            double oldSE = totalY - valid.Length * Math.Pow(totalMean, 2);
            double prevSE = oldSE;
            double maxUtility = -9999999;

            for (int j = 1; j < data.Length; j++)
            {

                // Data column j is feature j-1, matching the 0-based positions in validParams.
                if (validParams.Contains(j - 1))
                {

                    myComparer mc = new myComparer(data[j]);
                    Array.Sort(valid, mc);

                    ySum[0] = Utils.getYSum(data[0], valid, 0, 0);
                    ySum[1] = Utils.getYSum(data[0], valid, 0, valid.Length);

                    ySES[0] = Utils.getYSES(data[0], valid, 0, 0);
                    ySES[1] = Utils.getYSES(data[0], valid, 0, valid.Length);
                    n[0] = 0;
                    n[1] = valid.Length;

                    iProd[0] = 0;
                    iProd[1] = Utils.getIProd(data[0], data[j], valid, 0, valid.Length);
                    xSES[0] = Utils.getYSES(data[j], valid, 0, 0);
                    xSES[1] = Utils.getYSES(data[j], valid, 0, valid.Length);
                    xSum[0] = 0;
                    xSum[1] = Utils.getYSum(data[j], valid, 0, valid.Length);

                    for (int i = 0; i < valid.Length; i++)
                    {

                        // Stops once fewer than minSamplesInNode rows would stay on the right,
                        // since later positions only shrink that side.
                        if ((valid.Length - (i + 1) < minSamplesInNode) && minSamplesInNode > 0)
                        {
                            break;
                        }
                        double var = data[j][valid[i]];
                        double Yi = data[0][valid[i]];


                        // Values within 1e-10 move left as one block, so a split never separates
                        // equal values and i ends on the run's last row. Example: sorted 1, 2, 2,
                        // 3 at i 1 take both 2s, numOfEqual 2, i 2.
                        int numOfEqual = 1;

                        double curr;
                        if (i + 1 < valid.Length)
                        {
                            while (Math.Abs(var - data[j][valid[i + 1]]) < 0.0000000001)
                            {

                                curr = data[j][valid[i + 1]];
                                if (curr > 9999999)
                                {
                                    Console.WriteLine("foo");
                                }
                                i++;
                                numOfEqual++;
                                if (i + 1 >= valid.Length)
                                {
                                    break;
                                }
                            }
                        }

                        double sumY = Utils.getYSum(data[0], valid, (i + 1 - numOfEqual), (i + 1));
                        double sesY = Utils.getYSES(data[0], valid, (i + 1 - numOfEqual), (i + 1));

                        ySum[0] = ySum[0] + sumY;
                        ySum[1] = ySum[1] - sumY;
                        ySES[0] = ySES[0] + sesY;
                        ySES[1] = ySES[1] - sesY;
                        n[0] = n[0] + numOfEqual;
                        n[1] = n[1] - numOfEqual;

                        // Squared deviation of each side, sum of squares minus n*mean^2; an empty
                        // right side would divide by zero, so it is forced to 0.
                        double currSE = ySES[0] - n[0] * Math.Pow((ySum[0] / n[0]), 2);
                        double currSE2 = ySES[1] - n[1] * Math.Pow((ySum[1] / n[1]), 2);
                        if (n[1] == 0)
                        {
                            currSE2 = 0;
                        }

                        bool validSplit = false;

                        // Running x*y products and x sums feed each side's Pearson correlation
                        // between the feature and Y.
                        double currIProd = Utils.getIProd(data[0], data[j], valid, (i + 1 - numOfEqual), (i + 1));
                        iProd[0] += currIProd;
                        iProd[1] -= currIProd;

                        double currXSES = Utils.getYSES(data[j], valid, (i + 1 - numOfEqual), (i + 1));
                        double currXSum = Utils.getYSum(data[j], valid, (i + 1 - numOfEqual), (i + 1));
                        xSES[0] += currXSES;
                        xSES[1] -= currXSES;
                        xSum[0] += currXSum;
                        xSum[1] -= currXSum;

                        double[] yMean = new double[2];
                        double[] xMean = new double[2];

                        // An empty side gives NaN here, which the check below rejects.
                        for (int u = 0; u < 2; u++)
                        {
                            yMean[u] = ySum[u] / n[u];
                            xMean[u] = xSum[u] / n[u];

                        }

                        for (int u = 0; u < corr.Length; u++)
                        {
                            // Centered sums expanded from raw sums, e.g. Sxy = sum xy - ymean*sum
                            // x - xmean*sum y + n*xmean*ymean; a constant feature on one side
                            // makes Sxx 0 and corr NaN or infinite.
                            double Sxy = iProd[u] - yMean[u] * xSum[u] - xMean[u] * ySum[u] + yMean[u] * xMean[u] * n[u];
                            double Sxx = xSES[u] - 2 * xMean[u] * xSum[u] + Math.Pow(xMean[u], 2) * n[u];
                            double Syy = ySES[u] - 2 * yMean[u] * ySum[u] + Math.Pow(yMean[u], 2) * n[u];
                            corr[u] = (Sxy / Math.Sqrt(Sxx * Syy));
                        }

                        bool correctCorrSignSplit1 = true;

                        //it's sometimes possible to get PearsonCorr>1 even if there are distinct values in a param
                        for (int w = 0; w < corr.Length; w++)
                        {
                            if ((Math.Abs(corr[w]) > 1) || Double.IsInfinity(corr[w]) || Double.IsNaN(corr[w]))
                            {
                                correctCorrSignSplit1 = false;
                            }
                        }

                        if (correctCorrSignSplit1)
                        {
                            double utility = modelTreeUtilityFunction(oldSE, currSE, currSE2, corr[0], corr[1],
                                corrDiffCoeff, lowCorrCoeff, lowCorrThresh);
                            // A position wins only if it beats the best utility so far, lowers
                            // combined SE below the node's and leaves minSamplesInNode rows on
                            // each side; on equal utility the earlier position stays.
                            if (utility > maxUtility && ((currSE + currSE2) < oldSE) &&
                                    n[0] >= minSamplesInNode && n[1] >= minSamplesInNode)
                            {
                                maxUtility = utility;
                                validSplit = true;
                            }
                        }


                        if (validSplit)
                        {
                            maxCorr = corr[0];
                            maxCorr2 = corr[1];
                            cutParam = j;
                            cutIndex = i;
                            prevSE = currSE + currSE2;


                            // cutValue is the midpoint between this run's value and the next value
                            // larger by over 1e-8, e.g. 2 and 3 give 2.5, or the value plus 0.0005
                            // when none follows. getValueNode sends inputs below cutValue left,
                            // matching the rows placed left here.
                            for (int k = i + 1; k <= valid.Length; k++)
                            {
                                if (k == valid.Length)
                                {
                                    cutValue = var + 0.0005;
                                    break;
                                }
                                else
                                {

                                    //preferable if separation is more than 1mm; 
                                    //in order to work with data in which values can differ 
                                    //in only 1 us.

                                    if (data[j][valid[k]] - var > 0.00000001)
                                    {
                                        cutValue = 0.5 * (var + data[j][valid[k]]);
                                        break;
                                    }
                                }
                            }


                        }

                    }

                }

            }

            // prevSE still equals the node's SE when no split was accepted.
            newSE = prevSE;

            Console.WriteLine(maxCorr + " " + maxCorr2);
            Console.WriteLine(cutParam + " " + cutValue);


        }

        /// <summary>
        /// Relative SE gain (nodeMSE - mse0 - mse1)/nodeMSE times 1 + lowCorrCoeff (only when both
        /// |corr| are under lowCorrThresh) + corrDiffCoeff*|corr0 - corr1|. Example: 100, 30, 40
        /// give gain 0.3; corr 0.8 and -0.2 with lowCorrThresh 0.1, no bonus, and corrDiffCoeff 0.5
        /// give 0.3*(1+0.5*1.0) = 0.45.
        /// </summary>
        public double modelTreeUtilityFunction(double nodeMSE, double mse0, double mse1, 
            double corr0, double corr1, double corrDiffCoeff, double lowCorrCoeff, double lowCorrThresh)
        {
            double mseGain = (nodeMSE - mse0 - mse1) / (nodeMSE);
            double lowCorrBonus = 0;
            if (Math.Abs(corr0) < lowCorrThresh && Math.Abs(corr1) < lowCorrThresh)
            {
                lowCorrBonus = 1;
            }

            double corrDiff = Math.Abs(corr0 - corr1);
            double utility = mseGain * (1 + lowCorrCoeff * lowCorrBonus+corrDiffCoeff*corrDiff);

            return utility;
        }

        /// <summary>
        /// Builds one tree for several ridge coefficients and writes a file per coefficient, named
        /// as initFromTrainFile names it with that value in place of C. The split search never
        /// reads the ridge coefficients, so one tree serves them all and only the written
        /// coefficient rows differ. Returns at once if every file exists; otherwise all files are
        /// rebuilt and overwritten.
        /// </summary>
        public static void makeManyModels(string trainDir, string trainFile,
            string modelDir, Model model,
            double[] hyperParams)
        {
            {
                bool allModelFilesExist = true;
                for (int i = 0; i < hyperParams.Length; i++)
                {
                    double currVal = hyperParams[i];

                    string hyperParams1 = "T" + model.T + "C" + currVal + "G" + model.G + "W" + model.W
                        + "R" + model.R + "D" + model.D;
                    string modelFileName1 = "modelTree#" +
                                            trainFile + "#" + hyperParams1 + ".txt";
                    if (!File.Exists(modelDir + modelFileName1))
                    {
                        allModelFilesExist = false;
                    }
                }

                if (allModelFilesExist)
                {
                    return;
                }

                ModelTree tempMT = new ModelTree();
                double[][] data = Utils.dataFileToJaggedArr(trainDir + trainFile);


                int[] valid = new int[data[0].Length];
                for (int i = 0; i < valid.Length; i++)
                {
                    valid[i] = i;
                }

                double[,] dataT = Utils.jaggedArrToReg(Utils.getTranspose(data));
                int nodeNumber = 0;
                int seed = 1;

                Console.WriteLine("building: " + model.ToString2());
                Console.WriteLine("time: " + DateTime.Now);
                DateTime dt1 = DateTime.Now;
                tempMT.CreateTree(data, dataT, valid, ref nodeNumber, -1, model.T, 0, -1, 1, ref seed, hyperParams,
                    model.G, model.W, model.R);
                if (model.D == 1)
                {
                    tempMT.smooth(model.T);
                }
                DateTime dt2 = DateTime.Now;
                Console.WriteLine("model built in " + ((dt2 - dt1).TotalMinutes) + " minutes");
                for (int i = 0; i < hyperParams.Length; i++)
                {
                    double currVal = hyperParams[i];

                    string hyperParams1 = "T" + model.T + "C" + currVal + "G" + model.G + "W" + model.W
                        + "R" + model.R + "D" + model.D;
                    string modelFileName1 = "modelTree#" +
                                            trainFile + "#" + hyperParams1 + ".txt";

                    // Index i selects each node's i-th regression model, written under the name
                    // built from hyperParams[i].
                    tempMT.toFile(modelDir + modelFileName1, false, i);
                }
            }
           
        }


        /// <summary>
        /// Uses the first ridge model; trees read from a file hold only that one.
        /// </summary>
        public double getRes(double[] input)
        {
            return getValueNode(input).m_regModels[0].getRes(input);
        }
        public double getRes(double[] input,int coeffIndex)
        {
            return getValueNode(input).m_regModels[coeffIndex].getRes(input);
        }

        /// <summary>
        /// Starts at node 0 and goes left when the input at the node's column is below the cut,
        /// right otherwise, until a node with left index -1. Column indices count Y as column 0, so
        /// input needs a value at position 0 before the features.
        /// </summary>
        private RTreeNode getValueNode(double[] input)
        {
            if (m_nodes.Count == 0)
            {
                throw new Exception("empty tree, can't getRes");
            }

            int node = 0;
            RTreeNode tempRTreeNode;

            while (true)
            {

                m_nodes.TryGetValue(node, out tempRTreeNode);
                if (tempRTreeNode.m_leftIndex == -1) //leaf
                {
                    return tempRTreeNode;
                }
                else
                {
                    if (input[tempRTreeNode.m_intputVarIndex] < tempRTreeNode.m_value)
                    {
                        node = tempRTreeNode.m_leftIndex;
                    }
                    else
                    {
                        node = tempRTreeNode.m_rightIndex;
                    }
                }

            }
        }

        /// <summary>
        /// Count of per-node header rows toFile writes; initFromModelFile reads five and skips the
        /// sixth (row counts), so both must change together.
        /// </summary>
        public static int numOfRowInModelFile = 6;

        /// <summary>
        /// also returns input var importance
        /// </summary>
        /// <param name="modelFile"></param>
        /// <param name="append"></param>
        /// <param name="regCoeff"></param>
        /// <returns></returns>
        public Dictionary<int, double> toFile(string modelFile, bool append, int regCoeff)
        {
            // A column's importance is the sum of SE reductions of the internal nodes splitting on
            // it; leaves, with column -1, are skipped.
            Dictionary<int, double> inputVarImportance = new Dictionary<int, double>();
            // Format: six space-separated rows with one column per node in node-number order
            // (column, cut value, left child, right child, node number, row count), then one line
            // per node that has regression models: its number followed by the coefficients of
            // model regCoeff.
            StreamWriter sw = new StreamWriter(modelFile, append);
            double[] nodeNumberArr = new double[m_nodes.Count];
            int[] inputVariableNumberArr = new int[m_nodes.Count];
            double[] cutValueArr = new double[m_nodes.Count];
            int[] leftIndexArr = new int[m_nodes.Count];
            int[] rightIndexArr = new int[m_nodes.Count];
            int[] numOfSamplesArr = new int[m_nodes.Count];

            int[] indexArr = new int[m_nodes.Count];
            for (int i = 0; i < indexArr.Length; i++)
            {
                indexArr[i] = i;
            }
            int cnt = 0;
            foreach (KeyValuePair<int, RTreeNode> p  in m_nodes)
            {
                RTreeNode curr = p.Value;
                nodeNumberArr[cnt] = Convert.ToDouble(p.Key);
                inputVariableNumberArr[cnt] = curr.m_intputVarIndex;
                cutValueArr[cnt] = curr.m_value;
                leftIndexArr[cnt] = curr.m_leftIndex;
                rightIndexArr[cnt] = curr.m_rightIndex;
                numOfSamplesArr[cnt] = curr.m_numOfSamples;
                if (curr.m_intputVarIndex != -1)
                {
                    double currImportance;
                    if (!inputVarImportance.TryGetValue(curr.m_intputVarIndex, out currImportance))
                    {
                        currImportance = 0;
                    }
                    currImportance += curr.m_mseImprove;
                    // Remove then Add replaces the running total for that column.
                    inputVarImportance.Remove(curr.m_intputVarIndex);
                    inputVarImportance.Add(curr.m_intputVarIndex, currImportance);

                }

                cnt++;
            }

            //sort rows by node number
            myComparer mc = new myComparer(nodeNumberArr);
            // Orders positions by node number so columns come out ascending whatever order the
            // dictionary enumerates.
            Array.Sort(indexArr, mc);

            for (int i = 0; i < numOfRowInModelFile; i++)
            {
                for (int j = 0; j < m_nodes.Count; j++)
                {

                    if (i == 0)
                    {
                        sw.Write(inputVariableNumberArr[indexArr[j]] + " ");
                    }
                    if (i == 1)
                    {
                        sw.Write(cutValueArr[indexArr[j]] + " ");
                    }
                    if (i == 2)
                    {
                        sw.Write(leftIndexArr[indexArr[j]] + " ");
                    }
                    if (i == 3)
                    {
                        sw.Write(rightIndexArr[indexArr[j]] + " ");
                    }
                    if (i == 4)
                    {
                        sw.Write(nodeNumberArr[indexArr[j]] + " ");
                    }
                    if (i == 5)
                    {
                        sw.Write(numOfSamplesArr[indexArr[j]] + " ");
                    }

                }
                sw.WriteLine("");
            }

            foreach (KeyValuePair<int, RTreeNode> p in m_nodes)
            {
                if (p.Value.m_regModels != null)
                {
                    sw.Write(p.Key);
                    for (int i = 0; i < p.Value.m_regModels[regCoeff].m_coeff.Length; i++)
                    {
                        sw.Write(" " + p.Value.m_regModels[regCoeff].m_coeff[i]);
                    }
                    sw.WriteLine();
                }
            }
            sw.Flush();
            sw.Close();
            sw.Dispose();

            return inputVarImportance;
        }
        /// <summary>
        /// Parses what toFile writes: five rows give column, cut, left, right and node number per
        /// node, the sixth row is skipped, and each remaining line gives a node number and
        /// coefficients, stored as that node's single model. Rows are trimmed because toFile puts a
        /// space after every value. SE reduction, mean and row count are set to -1, so a loaded
        /// tree has no importance or row counts.
        /// </summary>
        public static ModelTree initFromModelFile(string modelDir, string modelFile)
        {
            StreamReader sr = new StreamReader(modelDir + modelFile);
            string currentRow = sr.ReadLine();
            currentRow = currentRow.Trim();
            char[] spaceCharArr = { ' ' };
            string[] splittedRow = currentRow.Split(spaceCharArr);


            // Arrays get one entry per token of the first row, one per node.
            int numberOfParams = (splittedRow.Length) - 1;
            int[] inputVarNumberArr = new int[numberOfParams + 1];
            double[] cutValueArr = new double[numberOfParams + 1];
            int[] leftIndex = new int[numberOfParams + 1];
            int[] rightIndex = new int[numberOfParams + 1];
            int[] indexArr = new int[numberOfParams + 1];
            for (int i = 0; i < splittedRow.Length; i++)
            {
                inputVarNumberArr[i] = Convert.ToInt32(splittedRow[i]);

            }

            //now cut values
            currentRow = sr.ReadLine();
            currentRow = currentRow.Trim();
            splittedRow = currentRow.Split(spaceCharArr);
            for (int i = 0; i < splittedRow.Length; i++)
            {
                cutValueArr[i] = Convert.ToDouble(splittedRow[i]);
            }

            //now left indices
            currentRow = sr.ReadLine();
            currentRow = currentRow.Trim();
            splittedRow = currentRow.Split(spaceCharArr);
            for (int i = 0; i < splittedRow.Length; i++)
            {
                leftIndex[i] = Convert.ToInt32(splittedRow[i]);
            }

            //now right indices
            currentRow = sr.ReadLine();
            currentRow = currentRow.Trim();
            splittedRow = currentRow.Split(spaceCharArr);
            for (int i = 0; i < splittedRow.Length; i++)
            {
                rightIndex[i] = Convert.ToInt32(splittedRow[i]);
            }

            currentRow = sr.ReadLine();
            currentRow = currentRow.Trim();
            splittedRow = currentRow.Split(spaceCharArr);
            for (int i = 0; i < splittedRow.Length; i++)
            {
                indexArr[i] = Convert.ToInt32(splittedRow[i]);
            }

            #region
            //now init all but regCoeff
            Dictionary<int, RTreeNode> allNodes = new Dictionary<int, RTreeNode>();
            for (int i = 0; i < inputVarNumberArr.Length; i++)
            {
                //node number is Index
                RTreeNode r = new RTreeNode(cutValueArr[i], inputVarNumberArr[i],
                    rightIndex[i], leftIndex[i], -1, -1, -1);
                // Keyed by the stored node number, so getValueNode still finds the root under 0.
                allNodes.Add(indexArr[i], r);
            }
            #endregion

            //Now reg coeff
            sr.ReadLine();
            while (sr.Peek() != -1)
            {
                currentRow = sr.ReadLine().Trim();
                splittedRow = currentRow.Split(spaceCharArr);
                double[] regCoeff = new double[splittedRow.Length - 1];
                int nodeNumber = Convert.ToInt32(splittedRow[0]);

                for (int i = 1; i < splittedRow.Length; i++)
                {
                    regCoeff[i - 1] = Convert.ToDouble(splittedRow[i]);
                }
                RTreeNode tempRTreeNode;
                allNodes.TryGetValue(nodeNumber, out tempRTreeNode);
                tempRTreeNode.m_regModels = new RegressionModel[1];
                tempRTreeNode.m_regModels[0] = new RegressionModel(regCoeff);
                // Puts the updated node back under its number.
                allNodes.Remove(nodeNumber);
                allNodes.Add(nodeNumber, tempRTreeNode);

            }

            sr.Close();
            sr.Dispose();
            ModelTree mt = new ModelTree(allNodes);
            mt.m_modelFileName = modelDir+modelFile;
            return mt;
        }
    }
}
