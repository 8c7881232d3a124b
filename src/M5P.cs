/*
 * Grows a regression tree over a table whose column 0 is the target and whose other columns are
 * inputs, then prunes it, smooths leaf coefficients toward their ancestors, writes it to a text
 * file and reads it back for prediction. CreateTree splits sample indices recursively using
 * getCutParam and stores every node in m_nodes under a preorder number starting at 0. Leaves hold
 * the target mean as a constant model, and split nodes hold ridge models fitted on the columns
 * split on beneath them. The per-node errors saved during growth drive prune, and both callers run
 * prune before smooth. toFile and initFromModelFile share a layout of six per-node rows followed
 * by coefficient lines, and getRes walks from node 0 to a leaf and applies its model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;

namespace MLearning
{
    public class M5P : GeneralModel
    {
        // members
        public Dictionary<int, RTreeNode> m_nodes;
        public string m_modelFileName;

        /// <summary>
        /// Count of per-node header rows toFile writes; initFromModelFile parses the first five and
        /// skips the sixth.
        /// </summary>
        public static int numOfRowInModelFile = 6;

        /// <summary>
        /// Deletes the file named by m_modelFileName, which initFromTrainFile and initFromModelFile
        /// set.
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
        /// Reuses a saved model when a file for the same train file and T, C, G, D values already
        /// exists in modelDir; otherwise trains, prunes, smooths and saves a new one. Directories
        /// are joined by plain concatenation, so they must end with a separator.
        /// </summary>
        public static M5P initFromTrainFile(string trainDir, string trainFile, string modelDir, Model model)
        {
            // figure out model file name according to model hyper params    
            string modelParams = "T" + model.T + "C" + model.C + "G" + model.G + "D" + model.D;
            // Example: trainFile a.csv with T 4, C 0.1, G 15 and D 1 gives
            // M5P#a.csv#T4C0.1G15D1.txt; makeManyModels builds names the same way, so files it
            // writes are found here.
            string modelFile = "M5P#" + trainFile + "#" + modelParams + ".txt";

            // Only existence is checked; a file with this name is loaded as it is.
            if (!File.Exists(modelDir + modelFile))
            {
                // get training set
                double[][] data = Utils.dataFileToJaggedArr(trainDir + trainFile);

                //  valid indexes are all of them
                int[] valid = new int[data[0].Length];
                // One index per sample, 0 to n-1, where n is the length of the target column
                // data[0]; CreateTree reorders this array in place.
                for (int i = 0; i < valid.Length; i++)
                {
                    valid[i] = i;
                }

                // The order is build, prune, smooth, save, as in makeManyModels, which saves under
                // the same name. The leaf coefficients written to the file are the smoothed ones.
                M5P m = new M5P(data, model, valid);
                m.prune(0, 0, model.D);
                m.smooth(model.G);
                m.m_modelFileName = modelDir + modelFile;
                m.toFile(modelDir + modelFile, false, 0);
                return m;

            }
            else
            {
                M5P m = M5P.initFromModelFile(modelDir, modelFile);
                m.m_modelFileName = modelDir + modelFile;
                return m;
            }

        }

        // all coeffecients in each node get averaged with their parents
        private void smooth(double smoothingCoeff)
        {
            // for each node
            //      smoth all regmodels
            foreach (KeyValuePair<int, RTreeNode> p in m_nodes)
            {
                RTreeNode n = p.Value;
                // Only leaves, where m_leftIndex is -1, are rewritten, and split nodes keep their
                // fitted coefficients, so each walk reads unsmoothed ancestor values whatever
                // order the dictionary yields the leaves in.
                if (n.m_leftIndex == -1)
                {
                    for (int i = 0; i < p.Value.m_regModels.Length; i++)
                    {
                        // each reg model of node, goes up to root
                        double[] curNormalizedCoeff = new double[n.m_regModels[i].m_coeff.Length];
                        // Works on a new array so the leaf's coefficients are replaced only once
                        // the walk to the root is complete.
                        for (int j = 0; j < curNormalizedCoeff.Length; j++)
                        {
                            curNormalizedCoeff[j] = n.m_regModels[i].m_coeff[j];
                        }

                        RTreeNode parent;
                        // Climbs until the node whose m_parent is -1, the root, blending the
                        // running coefficients with each ancestor's in turn.
                        for (RTreeNode son = n; son.m_parent != -1; son = parent)
                        {
                            m_nodes.TryGetValue(son.m_parent, out parent);
                            //normalize params
                            for (int j = 0; j < curNormalizedCoeff.Length; j++)
                            {
                                // Each step computes (n*cur + k*parent)/(n + k), where n is the
                                // child's sample count and k is smoothingCoeff. Example: a leaf
                                // with 30 samples and coefficient 2 under a parent with
                                // coefficient 4, k 15, gives (60 + 60)/45 ≈ 2.67; the next step
                                // weighs that by the parent's count against the grandparent. With
                                // k 0 the coefficients stay unchanged while n is positive.
                                curNormalizedCoeff[j] =
                                    (son.m_numOfSamples * curNormalizedCoeff[j] + smoothingCoeff * parent.m_regModels[i].m_coeff[j]) / (smoothingCoeff + son.m_numOfSamples);
                            }
                        }

                        n.m_regModels[i].m_coeff = curNormalizedCoeff;
                    }
                }

            }

        }

        /// <summary>
        /// Builds a new dictionary under the same keys, so child links, parent links and numbering
        /// stay valid in the copy, and removals made by pruning the copy leave the source
        /// dictionary's node set intact. Each node is rebuilt by the RTreeNode constructor taking
        /// ridgeIndex. The copy has no model file name.
        /// </summary>
        public M5P deepCopy(int ridgeIndex)
        {
            Dictionary<int, RTreeNode> newNodes = new Dictionary<int, RTreeNode>();
            foreach (KeyValuePair<int, RTreeNode> p in m_nodes)
            {
                RTreeNode cur = p.Value;
                RTreeNode newOne = new RTreeNode(cur, ridgeIndex);
                newNodes.Add(p.Key, newOne);
            }

            M5P newM = new M5P(newNodes);

            return newM;
        }


        public M5P()
        {
            m_nodes = new Dictionary<int, RTreeNode>();
        }

        public M5P(Dictionary<int, RTreeNode> nodes)
        {
            m_nodes = nodes;
        }

        /*
         * create smart m5p tree with the given parameters.
         * use a random subset of input variables
         */
        public M5P(double[][] data, Model model, int[] valid)
        {
            m_modelFileName = "";
            m_nodes = new Dictionary<int, RTreeNode>();
            int nodeNumber = 0;
            int seed = 1;
            // dataT is laid out sample by column, so dataT[s, 0] is sample s's target; CreateTree
            // reads targets and builds regression inputs from it, while the split search reads the
            // column arrays in data.
            double[,] dataT = Utils.jaggedArrToReg(Utils.getTranspose(data));

            double[] ridgeCoeff = new double[1];
            // A single ridge value, so every node gets exactly one regression model, at index 0,
            // which prune, smooth, toFile and getRes(input) use.
            ridgeCoeff[0] = model.C;
            // Starts at node 0 with parent -1, minimum side size T, depth 0, maxDepth -1 so depth
            // never stops growth, paramFrac 1 so every input column is searched at every node, and
            // seed 1.
            CreateTree(data, dataT, valid, ref nodeNumber, -1, model.T, 0, -1, 1, ref seed, ridgeCoeff);

        }

        /// <summary>
        /// Builds the subtree for the samples in valid and stores its root under the incoming
        /// nodeNumber; on return nodeNumber holds the highest number used inside this subtree,
        /// which is how the caller finds the next free number for a right sibling. Example: root 0
        /// splits and its left child 1 is a leaf, so after the left call nodeNumber is still 1 and
        /// the right child becomes 2.
        /// </summary>
        public void CreateTree(double[][] data, double[,] dataT, int[] valid, ref int nodeNumber, int parentNode, int minSamplesInNode, int depth
            , int maxDepth, double paramFrac, ref int seed, double[] ridgeCoeff)
        {
            if (Utils.verbosity > 0)
            {
                Console.WriteLine("node: " + nodeNumber + " num of samples: " + valid.Length);
            }

            // find cut parameter in parameter subset (getCutParam)
            int cutParam = -1;
            int cutIndex = -1;
            double cutValue = -1;
            double mse = -1;
            // if no gain found create new terminal node

            int initnodeNum = nodeNumber;

            // Placeholder; every path below replaces it before it is stored.
            RTreeNode internalNode = new RTreeNode(-9, -9, -9, -9, -9, -9, -1);

            bool toStopTree = false;

            double SST = Utils.getYSES(data[0], valid, 0, valid.Length);
            double ySum0 = Utils.getYSum(data[0], valid, 0, valid.Length);
            double yAvr0 = ySum0 / valid.Length;
            // Subtracting n times the squared mean turns a sum of squared targets into the spread
            // around the mean, taking getYSES as the sum of squares over the index range. Example:
            // targets 1, 2, 3 give 14 - 3*4 = 2.
            double SSR = SST - (valid.Length * Math.Pow(yAvr0, 2));

            // check stop conditions
            if (depth > maxDepth && maxDepth > -1 || valid.Length < 2 * minSamplesInNode)
            {
                // Fewer than twice the minimum cannot give two sides that each reach the minimum,
                // so the node becomes a leaf without a search; the depth test applies only when
                // maxDepth is not -1.
                toStopTree = true;
            }

            if (toStopTree == false)
            {
                //create random subset
                int newParamsN = (int)Math.Floor(paramFrac * (data.Length - 1));
                // Compared with a tolerance so paramFrac 1 yields every input column without
                // depending on the floor of the product. Example: 10 input columns with paramFrac
                // 0.35 give 3.
                if (Math.Abs(paramFrac - 1) < 0.00001)
                {
                    newParamsN = data.Length - 1;
                }
                // seed is incremented and passed by reference through the whole recursion, so each
                // node draws its subset with a different seed.
                int[] subSet = Utils.getSubSet(newParamsN, data.Length - 1, seed++);
                ArrayList sub = new ArrayList();
                for (int i = 0; i < subSet.Length; i++)
                {
                    sub.Add(subSet[i]);
                }
                // sub holds input positions counted from the first input column, and cutParam
                // comes back as a column of data, which is that position plus 1. It stays -1 when
                // no cut lowers the spread, and valid is reordered.
                getCutParam(data, valid, sub, ref cutParam, ref cutIndex, ref cutValue, ref mse, minSamplesInNode);

            }

            // if no gain was found or tree stop was reached
            // create terminal node
            // else
            // create regular internal node and return a =create smart tree (subSet...)

            if (cutParam == -1 && toStopTree == false)
            {
                toStopTree = true;
            }

            // if gain found and no early stop
            // create binary internal node
            if (toStopTree == false)
            {
                var comparer = new myComparer(data[cutParam]);
                // getCutParam leaves valid ordered by the last column it scanned, so the samples
                // are sorted again by the chosen column, and cutIndex is the last left-side
                // position in this order. Equal values cannot straddle the cut because the scan
                // only stops at the end of a run of equal values.
                Array.Sort(valid, comparer);
                int n1 = cutIndex + 1;
                int n2 = valid.Length - n1;

                // Each side must reach both the minimum and two samples, otherwise the node is
                // made a leaf below. Example: 9 samples with cutIndex 3 give sides of 4 and 5.
                if (n1 >= Math.Max(minSamplesInNode, 2) && n2 >= Math.Max(minSamplesInNode, 2))
                {
                    int[] valid1 = new int[n1];
                    for (int i = 0; i < valid1.Length; i++)
                    {
                        valid1[i] = valid[i];
                    }

                    int[] valid2 = new int[n2];
                    for (int i = 0; i < valid2.Length; i++)
                    {
                        valid2[i] = valid[cutIndex + 1 + i];
                    }

                    // Preorder numbering: this node keeps its number, the left child takes the
                    // next one, and the right child takes the one after the highest number in the
                    // left subtree.
                    int thisNode = nodeNumber;
                    nodeNumber = nodeNumber + 1;
                    int leftIndex = nodeNumber;
                    CreateTree(data, dataT, valid1, ref nodeNumber, thisNode,
                        minSamplesInNode, depth + 1, maxDepth, paramFrac, ref seed, ridgeCoeff);
                    nodeNumber = nodeNumber + 1;
                    int rightIndex = nodeNumber;
                    CreateTree(data, dataT, valid2, ref nodeNumber, thisNode, minSamplesInNode,
                        depth + 1, maxDepth, paramFrac, ref seed, ridgeCoeff);

                    // Built after the children so their numbers are known. The improvement
                    // recorded is the node's spread minus the best combined spread of the two
                    // sides, and toFile sums it per split column.
                    internalNode = new RTreeNode(cutValue, cutParam, rightIndex, leftIndex, SSR - mse, yAvr0, valid.Length);
                    // Split columns used by this node and its descendants become the regression's
                    // inputs; column 0 is added so the extracted sub-table carries the target.
                    ArrayList list = getUnderParams(internalNode);


                    // with early stop, fit models on given valid subset
                    // leaf
                    list.Add(0);
                    if (list.Count == 1)
                    {
                        double[] y = new double[valid.Length];
                        for (int i = 0; i < valid.Length; i++)
                        {
                            y[i] = dataT[valid[i], 0];
                        }

                        double YAvr = dnAnalytics.Statistics.Statistics.Mean(y);
                        double[] newCoeff = new double[dataT.GetLength(1)];
                        for (int i = 0; i < newCoeff.Length; i++)
                        {
                            newCoeff[i] = 0;
                        }
                        newCoeff[0] = YAvr;

                        internalNode.m_parent = parentNode;
                        internalNode.m_regModels = new RegressionModel[ridgeCoeff.Length];
                        for (int i = 0; i < ridgeCoeff.Length; i++)
                        {
                            internalNode.m_regModels[i] = new RegressionModel(newCoeff);
                        }
                        double l1 = 0;
                        double l2 = 0;
                        for (int i = 0; i < y.Length; i++)
                        {
                            l1 = l1 + Math.Abs(y[i] - YAvr);
                            l2 = l2 + Math.Pow(y[i] - YAvr, 2);
                        }
                        internalNode.m_M5PErrors = new double[ridgeCoeff.Length, 2];
                        for (int i = 0; i < internalNode.m_M5PErrors.GetLength(0); i++)
                        {
                            internalNode.m_M5PErrors[i, 0] = l1;
                            internalNode.m_M5PErrors[i, 1] = l2;
                        }
                    }
                    // no early stop or under node has many
                    else
                    {
                        //fit model and save errors
                        int[] validParams = new int[list.Count];
                        int ind = 0;
                        foreach (int a in list)
                        {
                            validParams[ind++] = a;
                        }
                        // Sorted so the target column 0 comes first and the rest keep their
                        // original order; coefficient i of each ridge model belongs to column
                        // validParams[i].
                        Array.Sort(validParams);

                        double[,] realData = Utils.getRealSubData(dataT, valid, validParams);

                        // One ridge model per entry in ridgeCoeff, fitted on this node's samples
                        // only.
                        RidgeRegression[] ridgeArray = RidgeRegression.makeManyModels(realData, ridgeCoeff);
                        internalNode.m_M5PErrors = new double[ridgeArray.Length, 2];

                        for (int i = 0; i < ridgeArray.Length; i++)
                        {
                            double l1, l2;
                            // The two sums fill slots 0 and 1, the same positions the leaf branch
                            // uses for absolute and squared deviations; prune picks one of them
                            // with errType.
                            ridgeArray[i].getErrors(realData, out l1, out l2);

                            internalNode.m_M5PErrors[i, 0] = l1;
                            internalNode.m_M5PErrors[i, 1] = l2;
                        }
                        realData = null;
                        GC.Collect();
                        // make many models, with lumda cross validation
                        internalNode.m_regModels = new RegressionModel[ridgeCoeff.Length];


                        //expand coefficients
                        double[] tmpCoeff = new double[dataT.GetLength(1)];
                        // Spreads each model's coefficients back to full width, with zeros for
                        // every column the subtree never splits on. Example: validParams 0, 2, 5
                        // with coefficients a, b, c over 7 columns give a, 0, b, 0, 0, c, 0.
                        for (int j = 0; j < ridgeArray.Length; j++)
                        {
                            for (int i = 0; i < tmpCoeff.Length; i++)
                            {
                                tmpCoeff[i] = 0;
                            }

                            for (int i = 0; i < validParams.Length; i++)
                            {
                                tmpCoeff[validParams[i]] = ridgeArray[j].m_coeff[i];
                            }
                            internalNode.m_regModels[j] = new RegressionModel(tmpCoeff);
                        }
                    }

                    internalNode.m_parent = parentNode;
                }
                else
                {
                    // Cut rejected because a side is too small; the node is built as a leaf below.
                    toStopTree = true;
                }

            }
            // terminal node (no cut attribute found)
            if (toStopTree == true)
            {
                if (Utils.verbosity > 0)
                {
                    Console.WriteLine("calculating ridge reg. trainSize: " + valid.Length);
                }

                // Leaf model: every coefficient is 0 except position 0, which holds the target
                // mean, and every ridge slot gets the same model.
                double[] y = new double[valid.Length];
                for (int i = 0; i < valid.Length; i++)
                {
                    y[i] = dataT[valid[i], 0];
                }

                double YAvr = dnAnalytics.Statistics.Statistics.Mean(y);
                double[] newCoeff = new double[dataT.GetLength(1)];
                for (int i = 0; i < newCoeff.Length; i++)
                {
                    newCoeff[i] = 0;
                }
                newCoeff[0] = YAvr;

                // The split column, threshold and both child links are -1; the sample count is
                // kept because prune and smooth use it as n.
                internalNode = new RTreeNode(-1, -1, -1, -1, -1, -1, valid.Length);
                internalNode.m_parent = parentNode;
                internalNode.m_regModels = new RegressionModel[ridgeCoeff.Length];
                for (int i = 0; i < ridgeCoeff.Length; i++)
                {
                    internalNode.m_regModels[i] = new RegressionModel(newCoeff);
                }
                // Errors of the constant model: slot 0 sums absolute deviations and slot 1 squared
                // deviations. Example: targets 1, 2, 6 with mean 3 give 6 and 14.
                double l1 = 0;
                double l2 = 0;
                for (int i = 0; i < y.Length; i++)
                {
                    l1 = l1 + Math.Abs(y[i] - YAvr);
                    l2 = l2 + Math.Pow(y[i] - YAvr, 2);
                }
                internalNode.m_M5PErrors = new double[ridgeCoeff.Length, 2];
                for (int i = 0; i < internalNode.m_M5PErrors.GetLength(0); i++)
                {
                    internalNode.m_M5PErrors[i, 0] = l1;
                    internalNode.m_M5PErrors[i, 1] = l2;
                }
            }

            // The children were already stored by their own calls, which getUnderParams depends on
            // above; this node is added last under its saved number.
            m_nodes.Add(initnodeNum, internalNode);

        }

        // returns list of parameters existing in sub tree following all branches
        private ArrayList getUnderParams(RTreeNode node)
        {
            // A leaf, where m_rightIndex is -1, contributes nothing. The result has no duplicates
            // and lists this node's column first, then new columns from the right subtree, then
            // from the left.
            ArrayList arr = new ArrayList();
            ArrayList arrR = new ArrayList();
            ArrayList arrL = new ArrayList();

            if (node.m_rightIndex != -1)
            {
                arr.Add(node.m_intputVarIndex);
                RTreeNode r;
                m_nodes.TryGetValue(node.m_rightIndex, out r);
                arrR = getUnderParams(r);
                RTreeNode l;
                m_nodes.TryGetValue(node.m_leftIndex, out l);
                arrL = getUnderParams(l);

                foreach (int i in arrR)
                {
                    if (!arr.Contains(i))
                    {
                        arr.Add(i);
                    }
                }

                foreach (int i in arrL)
                {
                    if (!arr.Contains(i))
                    {
                        arr.Add(i);
                    }
                }


            }

            return arr;

        }

        // validParams = list of input parameters' index
        private void getCutParam(double[][] data, int[] valid, ArrayList validParams, ref int cutParam,
            ref int cutIndex, ref double cutValue, ref double newSE, int minSamplesInNode)
        {


            // y values (sum, ses) to the left and to the right of cut param
            double[] ySum = new double[2];
            double[] ySES = new double[2];

            int[] numOfSamples = new int[2];

            double origSES = Utils.getYSES(data[0], valid, 0, valid.Length);
            double ySum0 = Utils.getYSum(data[0], valid, 0, valid.Length);
            double yAvr0 = ySum0 / valid.Length;

            // The starting best is the node's own spread, so a cut is reported only if the two
            // sides together score strictly lower; otherwise cutParam keeps the -1 the caller
            // passed.
            double SSR = origSES - (valid.Length * Math.Pow(yAvr0, 2));

            double newSSR = SSR;

            // push entire array of samples' indexes to the left.
            // iterate over all the parameters and all the possible cut values,
            // calculate the records' influence on the SE after each step.
            for (int i = 1; i < data.Length; i++)
            {
                // Columns outside the random subset are skipped; the subset counts from the first
                // input column, hence i - 1.
                if (validParams.Contains(i - 1))
                {
                    var comparer = new myComparer(data[i]);
                    // valid is reordered in place by this column; every candidate cut puts a
                    // prefix of this order on the left.
                    Array.Sort(valid, comparer);
                    ySum[0] = Utils.getYSum(data[0], valid, 0, 0);
                    ySum[1] = Utils.getYSum(data[0], valid, 0, valid.Length);

                    ySES[0] = Utils.getYSES(data[0], valid, 0, 0); ;
                    ySES[1] = Utils.getYSES(data[0], valid, 0, valid.Length);

                    // The left side starts empty and the right side holds every sample; samples
                    // then move left in runs of equal value.
                    numOfSamples[0] = 0;
                    numOfSamples[1] = valid.Length;

                    for (int j = 0; j < valid.Length; j++)
                    {
                        // Stops once fewer than the minimum would stay on the right after this
                        // sample, since later cuts only shrink the right side. The test runs
                        // before the run of equal values is absorbed, so the size check at the
                        // update below is still needed.
                        if (valid.Length - (j + 1) < minSamplesInNode && minSamplesInNode > 0)
                        {
                            break;
                        }
                        double uniqueValue = data[i][valid[j]];

                        // moved counts the run of samples sharing this value within 1e-10, and j
                        // ends on the last of them so a cut never separates equal values. Example:
                        // values 1, 1, 1, 4 starting at j 0 give moved 3 and j 2.
                        int moved = 1;
                        // skip while all the values are equal
                        if (j + 1 < valid.Length)  // avoid overflow
                            while (Math.Abs(uniqueValue - data[i][valid[j + 1]]) < 0.0000000001)
                            {
                                double tmp = data[i][valid[j + 1]];
                                if (tmp > 9999999) { Console.WriteLine("foo"); }

                                j++;
                                moved++;
                                if (j + 1 >= valid.Length)
                                    break;
                            }

                        // push all values equal to the present one
                        // yvalue stats
                        double movingYSum = Utils.getYSum(data[0], valid, j + 1 - moved, j + 1);
                        double movingYSES = Utils.getYSES(data[0], valid, j + 1 - moved, j + 1);

                        // The run's target sum and squared sum move from the right totals to the
                        // left totals, so each candidate is scored without rescanning either side.
                        ySum[0] = ySum[0] + movingYSum;
                        ySum[1] = ySum[1] - movingYSum;

                        ySES[0] = ySES[0] + movingYSES;
                        ySES[1] = ySES[1] - movingYSES;

                        // samples number stats
                        numOfSamples[0] += moved;
                        numOfSamples[1] -= moved;

                        double newSSR0;
                        // Each side's spread uses the same sum of squares minus n times squared
                        // mean as CreateTree.
                        newSSR0 = ySES[0] - (numOfSamples[0] * Math.Pow(ySum[0] / numOfSamples[0], 2));

                        double newSSR1;
                        newSSR1 = ySES[1] - (numOfSamples[1] * Math.Pow(ySum[1] / numOfSamples[1], 2));

                        // With the right side empty, its mean would be 0/0, so its spread is set
                        // to 0.
                        if (numOfSamples[1] == 0)
                        {
                            newSSR1 = 0;
                        }

                        bool updateCutValue = false;
                        if ((newSSR0 + newSSR1) < newSSR)
                        {
                            // Both sides must hold at least minSamplesInNode; a lower total that
                            // fails this does not become the new best.
                            if (numOfSamples[0] >= minSamplesInNode
                                &&
                                numOfSamples[1] >= minSamplesInNode)
                            {
                                newSSR = (newSSR0 + newSSR1);

                                updateCutValue = true;
                            }
                        }


                        if (updateCutValue)
                        {
                            cutParam = i;
                            // The position of the last left sample in this column's order, which
                            // CreateTree reproduces by sorting again by the chosen column.
                            cutIndex = j;
                            int ce = j + 1;

                            // The threshold is the midpoint to the next strictly larger value, or
                            // the value plus 0.0005 when none remains. Example: a left run ending
                            // at 2.0 followed by 3.0 gives 2.5, and getValueNode then sends 2.0
                            // left and 3.0 right.
                            while (true)
                            {
                                if (ce == valid.Length)
                                {
                                    cutValue = uniqueValue + 0.0005;
                                    break;
                                }

                                if ((data[i][valid[ce]] - uniqueValue) > 0.00000001)
                                {
                                    cutValue = 0.5 * (uniqueValue + data[i][valid[ce]]);
                                    break;
                                }
                                else
                                {
                                    ce++;
                                }
                            }
                        }

                    }

                }


            }
            // Returned as the best combined spread, which CreateTree subtracts from the node's
            // spread to record the improvement.
            newSE = newSSR;
        }

        /// <summary>
        /// Scores a split as the relative drop in MSE, increased by lowCorrCoeff when both sides
        /// have correlation magnitude below lowCorrThresh and by corrDiffCoeff times the gap
        /// between the two correlations. Example: node 10 with sides 3 and 4 gives 0.3;
        /// correlations 0.1 and 0.5 with threshold 0.2 and corrDiffCoeff 0.5 give 0.3 * 1.2 = 0.36.
        /// </summary>
        public double modelTreeUtilityFunction(double nodeMSE, double mse0, double mse1,
             double corr0, double corr1, double corrDiffCoeff, double lowCorrCoeff, double lowCorrThresh)
        {
            double mse = (nodeMSE - mse0 - mse1) / nodeMSE;
            double lowCorr = 0;
            if (Math.Abs(corr0) < lowCorrThresh && Math.Abs(corr1) < lowCorrThresh)
            {
                lowCorr = 1;
            }

            double corrDiff = Math.Abs(corr0 - corr1);

            double func = mse * (1 + lowCorrCoeff * lowCorr + corrDiffCoeff * corrDiff);
            return func;
        }

        /// <summary>
        /// Writes one model file per combination of C, G and D values from a single tree build. It
        /// returns early only when every file already exists; otherwise every combination is built
        /// again and its file overwritten. The tree is grown with all C values as ridge
        /// coefficients, so each node carries one regression model per C. Example: 2 C values, 3 G
        /// values and 2 D values give 12 files.
        /// </summary>
        public static void makeManyModels(string trainDir, string trainFile, string modelDir, Model model, double[] hyperParamsC,
            double[] hyperParamsG, int[] hyperParamsD)
        {

            // if file exist in modelDir return
            bool shouldQuit = true;
            for (int ci = 0; ci < hyperParamsC.Length; ci++)
            {
                for (int gi = 0; gi < hyperParamsG.Length; gi++)
                {
                    for (int di = 0; di < hyperParamsD.Length; di++)
                    {
                        double c = hyperParamsC[ci];
                        double g = hyperParamsG[gi];
                        int d = hyperParamsD[di];

                        // figure out model file name according to model hyper params    
                        string modelParams = "T" + model.T + "C" + c + "G" + g + "D" + d;
                        // Same naming as initFromTrainFile, which loads these files by this name.
                        string modelFile = "M5P#" + trainFile + "#" + modelParams + ".txt";

                        if (!File.Exists(modelDir + modelFile))
                        {
                            shouldQuit = false;
                        }
                    }
                }
            }

            if (shouldQuit)
            {
                return;
            }

            // at least one model isn't being kept. creating all the models.

            M5P m = new M5P();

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
            DateTime init = DateTime.Now;
            // Same growth settings as the data constructor, except that ridgeCoeff is the whole C
            // array.
            m.CreateTree(data, dataT, valid, ref nodeNumber, -1, model.T, 0, -1, 1, ref seed, hyperParamsC);
            DateTime finito = DateTime.Now;

            Console.WriteLine("model built in " + (finito - init).TotalMinutes + " minutes");
            // The training arrays are released before the copies are made, since pruning,
            // smoothing and saving only need the nodes.
            data = null;
            dataT = null;
            GC.Collect();

            for (int ci = 0; ci < hyperParamsC.Length; ci++)
            {
                for (int gi = 0; gi < hyperParamsG.Length; gi++)
                {
                    for (int di = 0; di < hyperParamsD.Length; di++)
                    {
                        double c = hyperParamsC[ci];
                        double g = hyperParamsG[gi];
                        int d = hyperParamsD[di];

                        // figure out model file name according to model hyper params    
                        string modelParams = "T" + model.T + "C" + c + "G" + g + "D" + d;
                        string modelFile = "M5P#" + trainFile + "#" + modelParams + ".txt";

                        // A fresh copy for each combination, because prune and collapseTree remove
                        // nodes from the dictionary; m stays the full grown tree for the next
                        // combination.
                        M5P newModel = m.deepCopy(ci);
                        // Pruning depends only on the error measure D, and smoothing comes after
                        // it. A copy has one model, so both use index 0.
                        newModel.prune(0, 0, hyperParamsD[di]);
                        newModel.smooth(hyperParamsG[gi]);
                        newModel.toFile(modelDir + modelFile, false, 0);
                        GC.Collect();
                    }

                }

            }
        }

        /// <summary>
        /// Uses model 0 of the leaf that input reaches; input is indexed like the columns of data,
        /// so split columns start at position 1.
        /// </summary>
        public double getRes(double[] input)
        {
            return getValueNode(input).m_regModels[0].getRes(input);
        }

        /// <summary>
        /// coeffIndex selects among a node's models, of which a tree grown by makeManyModels holds
        /// one per C value before deepCopy.
        /// </summary>
        public double getRes(double[] input, int coeffIndex)
        {
            return getValueNode(input).m_regModels[coeffIndex].getRes(input);
        }

        /// <summary>
        /// Walks from node 0; values below the node's threshold go left and all others, equal ones
        /// included, go right, until a node with m_leftIndex -1. Every child key stays present
        /// because collapsing removes whole subtrees.
        /// </summary>
        private RTreeNode getValueNode(double[] input)
        {
            if (m_nodes.Count == 0)
            {
                throw new Exception("empty tree, can't getRes");
            }

            int num = 0;
            while (true)
            {
                RTreeNode n;
                m_nodes.TryGetValue(num, out n);
                if (n.m_leftIndex == -1)
                {
                    return n;
                }
                else
                {
                    if (input[n.m_intputVarIndex] < n.m_value)
                    {
                        num = n.m_leftIndex;
                    }
                    else
                    {
                        num = n.m_rightIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Bottom-up pruning: children are pruned first, then the subtree's summed leaf error and
        /// the node's own error are each scored as sqrt(error/n) * (n + v)/(n - v), with n the
        /// node's samples and v a parameter count. The subtree survives only if it scores strictly
        /// lower. Example: n 100, subtree error 36 with v 10 gives 0.6 * 110/90 ≈ 0.733, own error
        /// 49 with v 3 gives 0.7 * 103/97 ≈ 0.743, so the subtree stays.
        /// </summary>
        private void prune(int rootNum, int regIndex, int errType)
        {
            RTreeNode rootNode;
            m_nodes.TryGetValue(rootNum, out rootNode);

            if (rootNode.m_leftIndex == -1)
            {
                RTreeNode node;
                m_nodes.TryGetValue(rootNum, out node);
                // A leaf's parameter count is its number of non-zero coefficients, which its
                // parent reads as m_numOfParams.
                node.m_numOfParams = notZeroCoeff(node.m_regModels[regIndex].m_coeff);
                m_nodes.Remove(rootNum);
                m_nodes.Add(rootNum, node);

                return;
            }

            // The node's own model is counted before the children are pruned; pruning does not
            // change this node's coefficients.
            int notZeroCoeffChild = notZeroCoeff(rootNode.m_regModels[regIndex].m_coeff);

            prune(rootNode.m_rightIndex, regIndex, errType);
            prune(rootNode.m_leftIndex, regIndex, errType);

            // Sums leaf errors of the children as they stand after pruning, so collapses further
            // down already count.
            double rightPlusLeftErrors = getTreeError(rootNum, regIndex, errType);
            double errorPruned = rootNode.m_M5PErrors[regIndex, errType];

            RTreeNode rightChild;
            m_nodes.TryGetValue(rootNode.m_rightIndex, out rightChild);
            RTreeNode leftChild;
            m_nodes.TryGetValue(rootNode.m_leftIndex, out leftChild);

            int numberOfParams = rightChild.m_numOfParams;
            int numberOfParamsLeft = leftChild.m_numOfParams;

            // Subtree score: its parameter count is both children's counts plus 1.
            double leftSqrt = Math.Sqrt(rightPlusLeftErrors / rootNode.m_numOfSamples) * (rootNode.m_numOfSamples + numberOfParamsLeft + numberOfParams + 1) / (rootNode.m_numOfSamples - (numberOfParamsLeft + numberOfParams + 1));
            double rightSqrt = Math.Sqrt(errorPruned / rootNode.m_numOfSamples) * (rootNode.m_numOfSamples + notZeroCoeffChild) / (rootNode.m_numOfSamples - (notZeroCoeffChild));

            if (leftSqrt < rightSqrt)
            {
                RTreeNode node;
                m_nodes.TryGetValue(rootNum, out node);
                // The subtree is kept, so the node records the subtree's parameter count, and its
                // own parent's comparison charges for all of it.
                node.m_numOfParams = numberOfParamsLeft + numberOfParams + 1;
                node.m_M5PErrors[regIndex, errType] = rightPlusLeftErrors;
                m_nodes.Remove(rootNum);
                m_nodes.Add(rootNum, node);

                return;
            }
            else
            {
                RTreeNode node;
                m_nodes.TryGetValue(rootNum, out node);
                // The subtree loses, so the node becomes a leaf that keeps its own regression
                // model, and its count becomes that model's non-zero coefficients.
                node.m_numOfParams = notZeroCoeffChild;
                m_nodes.Remove(rootNum);
                m_nodes.Add(rootNum, node);

                collapseTree(rootNum);
            }
        }


        /// <summary>
        /// Values within 1e-9 of zero count as zero.
        /// </summary>
        private int notZeroCoeff(double[] coeff)
        {
            int j = 0;
            for (int i = 0; i < coeff.Length; i++)
            {
                if (Math.Abs(coeff[i]) > 0.000000001)
                {
                    j++;
                }
            }

            return j;
        }

        // iteratively collapse the subtree whose pruning improves the error most,
        // until no pruning improves the error
        private void prune(int regIndex, int errType)
        {
            while (true)
            {
                double error;
                int bestRoot =
                     getBestPrune(0, regIndex, out error, errType);

                // Only a strictly positive gain collapses; a root that is a bare leaf reports
                // -999, which also ends the loop.
                if (error > 0)
                {
                    collapseTree(bestRoot);
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes the node and, for a split node, both subtrees depth first.
        /// </summary>
        private void removeTree(int root)
        {
            RTreeNode node;
            m_nodes.TryGetValue(root, out node);
            if (node.m_leftIndex != -1)
            {
                removeTree(node.m_leftIndex);
                removeTree(node.m_rightIndex);
            }
            m_nodes.Remove(root);
        }

        //replaces root with a leaf, by removing its entire branch 
        private void collapseTree(int root)
        {
            RTreeNode node;
            m_nodes.TryGetValue(root, out node);

            removeTree(node.m_leftIndex);
            removeTree(node.m_rightIndex);

            node.m_leftIndex = -1;
            node.m_rightIndex = -1;
            node.m_intputVarIndex = -1;
            // The threshold field is restored from m_backUpTerminalVal; m_regModels and the errors
            // stay, so getRes uses this node's own model from here on.
            node.m_value = node.m_backUpTerminalVal;

            m_nodes.Remove(root);
            m_nodes.Add(root, node);
        }

        // calculate cumulative error in a sub tree with a given parameter
        private double getTreeError(int rootNum, int regIndex, int errType)
        {
            RTreeNode node;
            m_nodes.TryGetValue(rootNum, out node);

            // if your a leaf return error
            if (node.m_rightIndex == -1) // leaf
            {
                // Leaves report their stored error for the given model and errType; split nodes
                // report the sum over their leaves, not their own stored value.
                return node.m_M5PErrors[regIndex, errType];
            }

            double right = getTreeError(node.m_rightIndex, regIndex, errType);
            double left = getTreeError(node.m_leftIndex, regIndex, errType);
            return right + left;
        }

        // gets best root to prune
        // also gets the improvment in error from the pruning.
        // its best to run this method recusivly, rather then only once
        // because although certain subtrees might degrade the tree error,
        // thier non adding up to a worse tree might be worse.
        private int getBestPrune(int rootNum, int regIndex, out double improv, int errType)
        {
            RTreeNode node;
            m_nodes.TryGetValue(rootNum, out node);

            if (node.m_rightIndex == -1)
            {
                improv = -999;
                return -1;
            }

            // improvment for worst tree.
            int bestRoot = -1;
            // Candidates start at -1, so a node is returned only for a gain above -1. A split node
            // compares the best gain in each subtree with its own, which is its leaves' error
            // minus its own model's error. Example: leaves with 10 and 12 under a node with error
            // 20 give a gain of 2.
            double bestImprov = -1;

            double errorRight;
            int maxImprovChildRight = getBestPrune(node.m_rightIndex, regIndex, out errorRight, errType);
            if (errorRight > bestImprov)
            {
                bestImprov = errorRight;
                bestRoot = maxImprovChildRight;
            }

            double errorRightSubTree = getTreeError(node.m_rightIndex, regIndex, errType);

            double errorLeft;
            int maxImprovChildLeft = getBestPrune(node.m_leftIndex, regIndex, out errorLeft, errType);
            if (errorLeft > bestImprov)
            {
                bestImprov = errorLeft;
                bestRoot = maxImprovChildLeft;
            }

            double errorLeftSubTree = getTreeError(node.m_leftIndex, regIndex, errType);

            double errorNode = (errorLeftSubTree + errorRightSubTree) - node.m_M5PErrors[regIndex, errType];
            if (errorNode > bestImprov)
            {
                bestImprov = errorNode;
                bestRoot = rootNum;
            }

            improv = bestImprov;
            return bestRoot;
        }

        /// <summary>
        /// Writes six space-separated rows, one value per node in ascending node number: split
        /// column, threshold, left child, right child, node number and sample count. It then writes
        /// one line per node that has models, its number followed by the coefficients of model
        /// regCoeff. Returns, per split column, the sum of m_mseImprove over nodes still splitting
        /// on it; column 3 splitting two nodes with 5 and 2 gives 7.
        /// </summary>
        public Dictionary<int, double> toFile(string modelFile, bool append, int regCoeff)
        {
            Dictionary<int, double> featureImprovement = new Dictionary<int, double>();
            StreamWriter sw = new StreamWriter(modelFile, append);

            double[] nodeNumbers = new double[m_nodes.Count];
            int[] splitAttrs = new int[m_nodes.Count];
            double[] valuesForFile = new double[m_nodes.Count];
            int[] left = new int[m_nodes.Count];
            int[] right = new int[m_nodes.Count];
            int[] numOfSampels = new int[m_nodes.Count];

            int[] sortArr = new int[left.Length];
            for (int i = 0; i < sortArr.Length; i++)
            {
                sortArr[i] = i;
            }

            int ind = 0;
            foreach (KeyValuePair<int, RTreeNode> pr in m_nodes)
            {
                RTreeNode nr = pr.Value;
                // Held as doubles so myComparer, which takes a double array, can order them; a
                // whole double prints without a decimal part and reads back with Convert.ToInt32.
                nodeNumbers[ind] = Convert.ToDouble(pr.Key);
                splitAttrs[ind] = nr.m_intputVarIndex;
                valuesForFile[ind] = nr.m_value;
                left[ind] = nr.m_leftIndex;
                right[ind] = nr.m_rightIndex;
                numOfSampels[ind] = nr.m_numOfSamples;

                if (nr.m_intputVarIndex != -1)
                {

                    double val;
                    if (featureImprovement.TryGetValue(nr.m_intputVarIndex, out val) == false)
                    {
                        val = 0;
                    }

                    val += nr.m_mseImprove;
                    featureImprovement.Remove(nr.m_intputVarIndex);
                    featureImprovement.Add(nr.m_intputVarIndex, val);
                }

                ind++;
            }

            var comparer = new myComparer(nodeNumbers);
            // sortArr becomes the positions ordered by node number, so all six rows list nodes in
            // the same order.
            Array.Sort(sortArr, comparer);

            for (int i = 0; i < numOfRowInModelFile; i++)
            {
                for (int j = 0; j < m_nodes.Count; j++)
                {
                    if (i == 0)
                    {
                        sw.Write(splitAttrs[sortArr[j]] + " ");
                    }
                    if (i == 1)
                    {
                        sw.Write(valuesForFile[sortArr[j]] + " ");
                    }
                    if (i == 2)
                    {
                        sw.Write(left[sortArr[j]] + " ");
                    }
                    if (i == 3)
                    {
                        sw.Write(right[sortArr[j]] + " ");
                    }
                    if (i == 4)
                    {
                        sw.Write(nodeNumbers[sortArr[j]] + " ");
                    }
                    if (i == 5)
                    {
                        sw.Write(numOfSampels[sortArr[j]] + " ");
                    }
                }
                sw.WriteLine("");
            }

            // Coefficient lines are matched to nodes by the leading number when read back, so
            // their order need not follow the rows above.
            foreach (KeyValuePair<int, RTreeNode> pr in m_nodes)
            {
                if (pr.Value.m_regModels != null)
                {
                    sw.Write(pr.Key);
                    for (int i = 0; i < pr.Value.m_regModels[regCoeff].m_coeff.Length; i++)
                    {
                        sw.Write(" " + pr.Value.m_regModels[regCoeff].m_coeff[i]);
                    }
                    sw.WriteLine();
                }

            }

            sw.Flush();
            sw.Close();
            sw.Dispose();

            return featureImprovement;

        }

        /// <summary>
        /// Reads the layout toFile writes. The first five rows give split column, threshold, left,
        /// right and node number, and nodes are keyed by the node-number row. The node count is the
        /// token count of the first row. Each remaining line sets the only model of the node named
        /// by its first token. The last three constructor arguments, which CreateTree fills with
        /// the improvement, node mean and sample count, are -1 here.
        /// </summary>
        public static M5P initFromModelFile(string modelDir, string modelFile)
        {
            StreamReader srLocal = new StreamReader(modelDir + modelFile);

            string line = srLocal.ReadLine();
            line = line.Trim();
            char[] arrSplit = new char[] { ' ' };
            // Splits on single spaces after trimming, which drops the trailing space toFile writes
            // after each value.
            string[] arrLine = line.Split(arrSplit);

            int num = arrLine.Length - 1;

            int[] m_splitAtts = new int[num + 1];
            double[] m_cutValuesTree = new double[num + 1];
            int[] m_leftNodesTree = new int[num + 1];
            int[] m_rightNodesTree = new int[num + 1];
            int[] bsfNumber = new int[num + 1];

            for (int i = 0; i < arrLine.Length; i++)
            {
                m_splitAtts[i] = Convert.ToInt32(arrLine[i]);
            }

            line = srLocal.ReadLine();
            line = line.Trim();
            arrLine = line.Split(arrSplit);

            for (int i = 0; i < arrLine.Length; i++)
            {
                m_cutValuesTree[i] = Convert.ToDouble(arrLine[i]);
            }

            line = srLocal.ReadLine();
            line = line.Trim();
            arrLine = line.Split(arrSplit);

            for (int i = 0; i < arrLine.Length; i++)
            {
                m_leftNodesTree[i] = Convert.ToInt32(arrLine[i]);
            }

            line = srLocal.ReadLine();
            line = line.Trim();
            arrLine = line.Split(arrSplit);

            for (int i = 0; i < arrLine.Length; i++)
            {
                m_rightNodesTree[i] = Convert.ToInt32(arrLine[i]);
            }

            line = srLocal.ReadLine();
            line = line.Trim();
            arrLine = line.Split(arrSplit);

            for (int i = 0; i < arrLine.Length; i++)
            {
                bsfNumber[i] = Convert.ToInt32(arrLine[i]);
            }

            Dictionary<int, RTreeNode> dict = new Dictionary<int, RTreeNode>();
            for (int i = 0; i < m_splitAtts.Length; i++)
            {
                RTreeNode rtn = new RTreeNode(m_cutValuesTree[i], m_splitAtts[i], m_rightNodesTree[i], m_leftNodesTree[i], -1, -1, -1);
                // A repeated node number makes Add throw.
                dict.Add(bsfNumber[i], rtn);
            }

            // Skips the sample-count row.
            srLocal.ReadLine();

            while (srLocal.Peek() != -1)
            {
                line = srLocal.ReadLine().Trim();
                string[] arrRegLine = line.Split(arrSplit);
                // The first token is the node number and the rest are coefficients, so the model
                // width is the token count minus one.
                double[] coeff = new double[arrRegLine.Length - 1];
                int heightNumber = Convert.ToInt32(arrRegLine[0]);
                for (int i = 1; i < arrRegLine.Length; i++)
                {
                    coeff[i - 1] = Convert.ToDouble(arrRegLine[i]);
                }
                RTreeNode rtn;
                dict.TryGetValue(heightNumber, out rtn);
                rtn.m_regModels = new RegressionModel[1];
                rtn.m_regModels[0] = new RegressionModel(coeff);
                dict.Remove(heightNumber);
                dict.Add(heightNumber, rtn);
            }

            srLocal.Close();
            srLocal.Dispose();
            M5P m = new M5P(dict);
            m.m_modelFileName = modelDir + modelFile;
            return m;
        }
    }
}
