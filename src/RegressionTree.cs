/*
 * Builds, prunes, stores and evaluates a binary regression tree over column-major data, where
 * data[0] holds the targets and data[k] for k ≥ 1 holds feature k. CreateTree grows the tree
 * recursively: getCutParam picks the split that most reduces the squared error, and each node is
 * stored in m_nodes under a preorder number, with the root at 0. Pruning either takes a
 * validation-chosen cost-complexity alpha (the static pruneTree), a target count of internal
 * nodes, or removes the cheapest bottom split one at a time. Before any weakest-link search,
 * updateSubTreeImprov and updateSubTreeLeavesNum must refresh the per-subtree totals that
 * getSubTreeToCollapse reads. toFile and initFromModelFile save a tree as space-separated rows and
 * read it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MLearning
{
    /// <summary>
    /// Orders sample indices by their values in one column. Two values within 1e-8 of each other
    /// compare as equal, so index arrays can be sorted by a feature or by node numbers.
    /// </summary>
    public class myComparer : IComparer<int>
    {
        /// <summary>
        /// The column that indexed values are read from; the comparer keeps a reference to the
        /// caller's array.
        /// </summary>
        private double[] m_data;
        public myComparer(double[] data)
        {
            m_data = data;
        }


        int IComparer<int>.Compare(int i, int j)
        {
            // Compares by difference rather than directly, so near-equal values fall inside the
            // tolerance band and return 0.
            double a = m_data[i] - m_data[j];
            if (Math.Abs(a) < 0.00000001)
                return 0;
            if (a <= -0.00000001)
                return -1;
            return 1;
        }
    }

    /// <summary>
    /// Stores a tree as a map from node number to node. Child links are node numbers, and a child
    /// index of -1 marks a leaf.
    /// </summary>
    public class RegressionTree : GeneralModel
    {
        /// <summary>
        /// Number of rows that toFile writes: input variable, value, left, right, node number and
        /// sample count.
        /// </summary>
        static public int numOfRowInModelFile = 6;
        /// <summary>
        /// Keyed by preorder node number with the root at 0. Methods that change a node read it,
        /// modify it, then remove and re-add it under the same key.
        /// </summary>
        public Dictionary<int, RTreeNode> m_nodes;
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
        /// trainFiles must hold at least two comma-separated names: the training file and the
        /// pruning (validation) file. Directories are joined to file names by plain string
        /// concatenation. If a model file named after the training file and the T and D settings
        /// already exists, it is loaded. Otherwise a tree is grown from all samples, pruned against
        /// the validation file and written to that path.
        /// </summary>
        public static RegressionTree initFromTrainFile(string trainDir, string trainFiles, string modelDir, Model model)
        {
            char[] separators = { ',' };
            string[] files = trainFiles.Split(separators);
            string trainFile = files[0];
            string pruneFile = files[1];
            string modelParams =  "T" + model.T + "D" + model.D;
            string modelFile = "regTree#" + trainFile + "#" + modelParams + ".txt";
            if (!File.Exists(modelDir + modelFile))
            {
                double[][] data = Utils.dataFileToJaggedArr(trainDir + trainFile);
                // data is column-major, so data[0].Length is the number of samples; the index
                // array covers every sample.
                int[] indices = new int[data[0].Length];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = i;
                // model.T is passed as the minimum number of samples per node and model.D as the
                // maximum depth.
                RegressionTree newTree = new RegressionTree(data, model, indices);
                pruneTree(newTree, trainDir, pruneFile);

                //write the tree to file
                newTree.m_modelFileName = modelDir + modelFile;
                newTree.toFile(modelDir + modelFile, false);
                return newTree;
            }
            RegressionTree loadedTree = RegressionTree.initFromModelFile(modelDir, modelFile);
            loadedTree.m_modelFileName = modelDir + modelFile;
            return loadedTree;
        }
        /// <summary>
        /// Cost-complexity pruning. Collapsing weakest links on a copy records, for each collapsed
        /// node of the real tree, the alpha at which it would collapse. Every recorded alpha is
        /// then scored on the validation file, and the real tree is finally collapsed up to the
        /// alpha with the lowest total squared error.
        /// </summary>
        public static void pruneTree(RegressionTree tree, string traindDir, string validationFile)
        {
            // The sequence is generated on the copy so the real tree keeps its full structure
            // while getRes(input, alpha) replays each pruning level. The copy shares node numbers
            // with the original.
            RegressionTree treeCopy = tree.deepCopy();


            List<double> alphas = new List<double>();
            // Every accepted split strictly lowers the squared error, so recorded alphas are
            // positive; -1 therefore scores the tree with no recorded collapse applied.
            alphas.Add(-1);
            while (true)
            {
                // Subtree improvements and leaf counts must be refreshed after each collapse,
                // before searching for the next weakest link.
                treeCopy.updateSubTreeImprov(0);
                treeCopy.updateSubTreeLeavesNum(0);
                int val;
                double alpha;
                int subTreeRoot = treeCopy.getSubTreeToCollapse(out val, out alpha);//subTreeRoot is the index of the tree to collapse. alpha is the smallest alpha that was found
                
                // -1: the tree is a single leaf and has nothing to collapse.
                if (subTreeRoot == -1)
                    break;
                RTreeNode node;
                // The alpha is written onto the same-numbered node of the real tree, not the copy,
                // so that getRes(input, alpha) can stop there.
                tree.m_nodes.TryGetValue(subTreeRoot, out node);
                node.m_alphaTerminal = alpha;// assert val < tree.m_nodes.count(). because we reduced only one tree at a time
                tree.m_nodes.Remove(subTreeRoot);
                tree.m_nodes.Add(subTreeRoot, node);

                alphas.Add(alpha);
                // Collapsing the root reduces the copy to a single leaf, so the sequence is
                // complete.
                if (subTreeRoot == 0)
                    break;
                treeCopy.collapseTree(subTreeRoot);
            }
            double[] sortedAlphas = alphas.ToArray();
            Array.Sort(sortedAlphas);
            double[] errors = new double[sortedAlphas.Length];//the accumulative mse for each alpha.
            for (int i = 0; i < errors.Length; i++)
                errors[i] = 0;
            double[][] data1 = Utils.dataFileToJaggedArr(traindDir + validationFile);
            // The transpose gives one row per sample. Index 0 is the target, and feature k sits at
            // index k, which matches the split indices used by getRes.
            double[][] samples = Utils.getTranspose(data1);
            for (int sample = 0; sample < samples.Length; sample++)
            {
                double y = samples[sample][0];
                for (int alphaIndex = 0; alphaIndex < sortedAlphas.Length; alphaIndex++)
                {
                    // Accumulates each sample's squared error under every candidate alpha, so
                    // errors[i] is the total validation error of the tree pruned at
                    // sortedAlphas[i].
                    errors[alphaIndex] += Math.Pow(y - tree.getRes(samples[sample], sortedAlphas[alphaIndex]),2);
                }
            }

            //go over errors and find the optimal alpha 
            int bestIndex = -1;
            double alphaMin = double.MaxValue;
            // The strict < keeps the first minimum, so a tie favours the smaller alpha and
            // therefore the larger tree.
            for (int i = 0; i < errors.Length; i++)
            {
                if (errors[i] < alphaMin)
                {
                    alphaMin = errors[i];
                    bestIndex = i;
                }
            }
            double bestAlpha = sortedAlphas[bestIndex];
            // Replays the weakest-link collapses on the real tree until the next link's alpha
            // exceeds the chosen one. A tree already reduced to one leaf returns the 9999999999
            // sentinel and stops the loop.
            while (true)
            {
                tree.updateSubTreeImprov(0);
                tree.updateSubTreeLeavesNum(0);
                int val;
                double alpha;
                int subTreeRoot = tree.getSubTreeToCollapse(out val, out alpha);
                if (alpha > bestAlpha + 0.000000001)
                    return;
                tree.collapseTree(subTreeRoot);
            }
            
        }
        /// <summary>
        /// Builds a new dictionary holding the same keys and node values, so adding or removing
        /// entries in the copy leaves this tree's dictionary unchanged.
        /// </summary>
        public RegressionTree deepCopy()
        {
            Dictionary<int, RTreeNode> nodes = new Dictionary<int, RTreeNode>();
            foreach (KeyValuePair<int, RTreeNode> item in m_nodes)
            {
                nodes.Add(item.Key, item.Value);
            }
            return new RegressionTree(nodes);
        }
        public RegressionTree() 
        {
            m_nodes = new Dictionary<int, RTreeNode>();
        }
        public RegressionTree(Dictionary<int, RTreeNode> nodes)
        {
            m_nodes = nodes;
        }
        /// <summary>
        /// Grows a tree from the samples listed in valid using every feature (paramFrac 1) and a
        /// fixed seed of 1. The valid array is reordered in place while the tree is built.
        /// </summary>
        public RegressionTree(double[][] data, Model model, int[] valid)
        {
            m_modelFileName = "";
            m_nodes = new Dictionary<int, RTreeNode>();
            int nodeNumber = 0;// assert the root number is always zero.
            int seed = 1;
            CreateTree(data, valid, ref nodeNumber, model.T, 0, model.D, 1, ref seed);
        }
        /// <summary>
        /// Same as the constructor above, but with a fraction of features per node. The seed is
        /// advanced through ref, so successive trees built with one seed variable draw different
        /// feature subsets.
        /// </summary>
        public RegressionTree(double[][] data, Model model, int[] valid, double paramFrac, ref int seed)
        {
            m_modelFileName = "";
            m_nodes = new Dictionary<int, RTreeNode>();
            int nodeNumber = 0;// assert the root number is always zero.
            CreateTree(data, valid, ref nodeNumber, model.T, 0, model.D, paramFrac, ref seed);
        }
        /// <summary>
        /// Grows the subtree for the samples in valid and stores it under nodeNumber. On return,
        /// nodeNumber holds the highest number used in this subtree, so the caller can number the
        /// next sibling. Children are inserted before their parent.
        /// </summary>
        public void CreateTree(double[][] data, int[] valid, ref int nodeNumber, int minSamplesInNode, int depth, int maxDepth, double paramFrac, ref int seed)
        {
            if (Utils.verbosity > 0) Console.WriteLine("node: " + nodeNumber + " num of samples: " + valid.Length);
            int cutParam = -1;int cutIndex = -1;double cutVal = -1;double mse_Val = -1;
            // nodeNumber is changed by the recursive calls, so this node's own number is saved
            // first.
            int rootNumber = nodeNumber;
            RTreeNode currentNode = new RTreeNode(-9, -9, -9, -9, -9, -9, -1);

            double ses = Utils.getYSES(data[0], valid, 0, valid.Length);
            double yMean = Utils.getYSum(data[0], valid, 0, valid.Length) / valid.Length;
            // Sum of squared targets minus n times the squared mean, i.e. the node's squared error
            // about its mean. It is later compared with the best split's error.
            double mse = ses - (valid.Length) * Math.Pow(yMean, 2);

            bool isLeaf = false;
            // A maxDepth of -1 disables the depth limit. With maxDepth 2, nodes at depths 0 to 2
            // may split and any node at depth 3 becomes a leaf.
            if (depth > maxDepth && maxDepth > -1)
                isLeaf = true;

            if (!isLeaf)
            {
                // Number of features offered to this node. For example, with 10 features and
                // paramFrac 0.35 this gives floor(3.5) = 3.
                int numOfParamToTake = (int)Math.Floor(paramFrac * (data.Length - 1));
                // When paramFrac is 1, all features are used, so that floating-point rounding in
                // the product cannot drop one.
                if (Math.Abs(paramFrac - 1) < 0.00001) 
                    numOfParamToTake = data.Length - 1;
                // seed++ gives each node a different subset draw while keeping the whole tree
                // reproducible for a given starting seed.
                int[] paramSubset = Utils.getSubSet(numOfParamToTake, data.Length-1, seed++);
                ArrayList validParams = new ArrayList();
                for (int i = 0; i < paramSubset.Length; i++)
                {
                    validParams.Add(paramSubset[i]);
                }
                // On return, cutParam is still -1 if no split lowered the error under the
                // minimum-size rule.
                getCutParam(data, valid, validParams, ref cutParam, ref cutIndex, ref cutVal, ref mse_Val, minSamplesInNode);
            }
            if (cutParam == -1 || isLeaf)
                isLeaf = true;
            else
            {
                // getCutParam leaves valid sorted by the last feature it tried, so the samples are
                // re-sorted by the chosen feature. cutIndex is a position in that order.
                myComparer comparer = new myComparer(data[cutParam]);
                Array.Sort(valid, comparer);

                int leftSize = cutIndex + 1;
                int rightSize = valid.Length - leftSize;
                // Both children need at least minSamplesInNode samples, and never fewer than 2.
                if (leftSize >= Math.Max(minSamplesInNode, 2) && rightSize >= Math.Max(minSamplesInNode, 2))
                {
                    //here we first split the index according to the param and the value
                    int[] leftArr = new int[leftSize];

                    for (int i = 0; i < leftArr.Length; i++)
                    {
                        leftArr[i] = valid[i];
                    }

                    int[] rightArr = new int[rightSize];
                    for (int i = 0; i < rightArr.Length; i++)
                    {
                        rightArr[i] = valid[cutIndex + 1 + i];
                    }

                    // Numbers are assigned in preorder. For example, if the root's left child is a
                    // leaf and its right child splits, the root is 0, the left leaf is 1, the
                    // right node is 2 and its children are 3 and 4.
                    nodeNumber++;
                    int nodeNum_left = nodeNumber;
                    CreateTree(data, leftArr, ref nodeNumber, minSamplesInNode, depth + 1, maxDepth, paramFrac, ref seed);
                    nodeNumber++;
                    int nodeNum_right = nodeNumber;
                    CreateTree(data, rightArr, ref nodeNumber, minSamplesInNode, depth + 1, maxDepth, paramFrac, ref seed);

                    // The node keeps the split value and feature, both child numbers, the error
                    // reduction mse - mse_Val, the node mean (used when the subtree is collapsed)
                    // and the sample count.
                    currentNode = new RTreeNode(cutVal, cutParam, nodeNum_right, nodeNum_left, mse - mse_Val, yMean, valid.Length);
                }
                else
                    isLeaf = true;
            }
            if (isLeaf == true)
            {
                // Leaf prediction is the mean target of the samples that reach it. The -1 entries
                // mark the absence of a split and of children.
                double[] leafTargets = new double[valid.Length];
                for (int i = 0; i < leafTargets.Length; i++)
                {
                    leafTargets[i] = data[0][valid[i]];
                }
                double avg = dnAnalytics.Statistics.Statistics.Mean(leafTargets);

                if (double.IsNaN(avg))
                {
                    Console.WriteLine(7);
                }

                currentNode = new RTreeNode(avg, -1, -1, -1, -1, -1, valid.Length);

            }
            m_nodes.Add(rootNumber, currentNode);
        }
        
        /// <summary>
        /// For each allowed feature, sorts valid by that feature and sweeps a split point from left
        /// to right. The running sums of y and squared y move from the right group to the left
        /// group, so each candidate costs only the tied run it moves. The best cut is returned
        /// through the ref parameters, and newSE receives its combined squared error, or the node's
        /// own error if nothing beat it.
        /// </summary>
        private void getCutParam(double[][] data, int[] valid, ArrayList validParams, ref int cutParam, ref int cutIndex, ref double cutValue, ref double newSE, int minSamplesInNode)
        {
            double[] ySums = new double[2];
            double[] ySESs = new double[2];
            int[] counts = new int[2];//the number of elements in each new node.

            double SE = Utils.getYSES(data[0], valid, 0, valid.Length);
            double y2 = Utils.getYSum(data[0], valid, 0, valid.Length) / valid.Length;
            double SE2 = SE - (valid.Length) * Math.Pow(y2, 2);
            // Starting from the unsplit error means a split is only accepted if it strictly lowers
            // the error.
            double SEMin = SE2;

            for (int k = 1; k < data.Length; k++)
            {
                // Subset entries are zero-based feature numbers, while data column k holds feature
                // k - 1 in that numbering.
                if (validParams.Contains(k - 1))
                {
                    myComparer comparer = new myComparer(data[k]);
                    Array.Sort(valid, comparer);
                    // The left group starts empty (range 0..0) and the right group holds all
                    // samples.
                    ySums[0] = Utils.getYSum(data[0], valid, 0, 0); ySums[1] = Utils.getYSum(data[0], valid, 0, valid.Length);
                    ySESs[0] = Utils.getYSES(data[0], valid, 0, 0); ySESs[1] = Utils.getYSES(data[0], valid, 0, valid.Length);
                    counts[0] = 0; counts[1] = valid.Length;

                    // look for the best split by going through possible split values
                    //assert that the array valid is contiguous
                    
                    for (int i = 0; i < valid.Length; i++)
                    {
                        // Stops once fewer than minSamplesInNode samples would remain on the
                        // right. A minimum of 0 never stops early.
                        if ((valid.Length - (i + 1)) < minSamplesInNode && minSamplesInNode > 0)
                            break;
                        // If the k-th parameter values of the i-th and (i+1)-th training vectors
                        // differ, try this point (and this dimension) as the split point.
                        // here I'm assuming that all the elements in valid are sorted so valid[0] represents the i+1 smallest element;
                        double splitVal = data[k][valid[i]];
                        // j counts the run of tied values ending at i. Tied samples must go to the
                        // same side, because predictions branch on a single threshold. For sorted
                        // values [1, 2, 2, 5], when i is 1 the loop advances i to 2 with j = 2.
                        int j = 1;
                        if (i + 1 < valid.Length)
                        {
                            while ( Math.Abs(splitVal - data[k][valid[i + 1]]) < 0.0000000001)
                            {
                                double nextVal = data[k][valid[i + 1]];
                                if (nextVal > 9999999)
                                {
                                    Console.WriteLine("foo");
                                }
                                i++;
                                j++;
                                if (i + 1 >= valid.Length)
                                    break;                               
                            }
                        }

                        // Sums over the run of j tied samples just moved, positions i + 1 - j
                        // through i.
                        double ySum = Utils.getYSum(data[0], valid, i + 1 - j, i + 1);
                        double ySES = Utils.getYSES(data[0], valid, i+1-j, i+1);

                        ySums[0] = ySums[0] + ySum; ySums[1] = ySums[1] - ySum;
                        ySESs[0] = ySESs[0] + ySES; ySESs[1] = ySESs[1] - ySES;
                        counts[0] += j; counts[1] -= j;

                        // Squared error of each side about its own mean, using the same
                        // sum-of-squares identity as the node error.
                        double leftSE = ySESs[0] - counts[0] * Math.Pow(ySums[0] / counts[0], 2);
                        double rightSE = ySESs[1] - counts[1] * Math.Pow(ySums[1] / counts[1], 2);
                        // With an empty right side the mean is 0/0, which gives NaN; its error is
                        // set to 0 instead.
                        if (counts[1] == 0)
                            rightSE = 0;
                        bool updateCutParams = false;
                        if (leftSE + rightSE < SEMin && counts[0] >= minSamplesInNode && counts[1] >= minSamplesInNode)
                        {
                            SEMin = leftSE + rightSE;
                            updateCutParams = true;
                        }

                        // Update SE values and the respective bestSplit only if the sum of the SEs is 
                        // smaller than the smallest found so far.                            
                        if (updateCutParams)
                        {
                            // cutIndex is the last position of the left group in the sort by
                            // feature k.
                            cutParam = k; cutIndex = i;
                            int next = i + 1;
                            while (true)
                            {
                                if (next == valid.Length)
                                {
                                    // No larger value follows, so the threshold is placed just
                                    // above the last value.
                                    cutValue = splitVal + 0.0005;
                                    break;
                                }
                                if ((data[k][valid[next]] - splitVal) > 0.00000001)
                                {
                                    // The threshold is the midpoint to the next larger value. For
                                    // [1, 2, 2, 5] with the split after the 2s, the cut is 3.5,
                                    // and getRes sends values below it left.
                                    cutValue = 0.5 * (splitVal + data[k][valid[next]]);
                                    break;
                                }
                                next++;
                            }
                        }
                    }
                }
            }

            newSE = SEMin;
        }

        /// <summary>
        /// Scores a split by its relative squared-error reduction, raised when the two sides have
        /// differing correlations and by 0.5 more when both correlations are below 0.05 in
        /// magnitude. For example, with nodeMSE 10, mse0 3, mse1 2, corr0 0.02 and corr1 -0.01, the
        /// score is 0.5 × (1 + 0.5 + 0.03) = 0.765.
        /// </summary>
        public double modelTreeUtilityFunction(double nodeMSE, double mse0, double mse1, double corr0, double corr1)
        {
            double mseMinus = (nodeMSE - mse0 - mse1) / (nodeMSE);
            double lowCorrBonus = 0;
            if ( (Math.Abs(corr0) < 0.05) && (Math.Abs(corr1) < 0.05) )
                lowCorrBonus = 0.5;
            double corrDiff = Math.Abs(corr0 - corr1);
            return mseMinus * (1 + lowCorrBonus + corrDiff);
        }
        /// <summary>
        /// Multiplies every leaf value by shrink. Keys are copied to an array first, because
        /// changing a Dictionary while enumerating it throws.
        /// </summary>
        public void shrinkTree(double shrink)
        {
            int[] leaves = new int[m_nodes.Count];
            int index = 0;
            foreach (KeyValuePair<int, RTreeNode> item in m_nodes)
            {
                leaves[index] = item.Key;
                index++;
            }
            for (int i = 0; i < leaves.Length; i++)
            {
                int rootNum = leaves[i];
                RTreeNode node;
                m_nodes.TryGetValue(rootNum, out node);
                if (node.m_leftIndex == -1)
                {
                    node.m_value = shrink * node.m_value;
                    m_nodes.Remove(rootNum);
                    m_nodes.Add(rootNum, node);
                }
            }
        }
        /// <summary>
        /// Predicts as if the tree were pruned at alpha. The walk stops at the first internal node
        /// whose recorded collapse alpha is at most alpha (with a 1e-7 tolerance) and returns that
        /// node's backup value instead of descending.
        /// </summary>
        private double getRes(double[] input, double alpha)
        {
            if (m_nodes.Count == 0)
                throw new Exception("empty tree, can't getRes");
            int rootNum = 0;
            while (true)
            {
                RTreeNode node;
                m_nodes.TryGetValue(rootNum, out node);
                if (node.m_leftIndex == -1)
                    return node.m_value;
                if (node.m_alphaTerminal <= alpha + 0.0000001)
                    return node.m_backUpTerminalVal;
                if (input[node.m_intputVarIndex] < node.m_value)
                    rootNum = node.m_leftIndex;
                else
                    rootNum = node.m_rightIndex;
            }
        }
        /// <summary>
        /// Walks from root 0, going left when the input's split feature is below the threshold and
        /// right otherwise, until it reaches a leaf. An empty tree predicts 0.
        /// </summary>
        public double getRes(double[] input)
        {
            if (m_nodes.Count == 0)
                return 0;

            int rootNum = 0;
            while (true)
            {

                RTreeNode node;
                m_nodes.TryGetValue(rootNum, out node);
                if (node.m_leftIndex == -1)
                {
                    return node.m_value;
                }
                if (input[node.m_intputVarIndex] < node.m_value)
                    rootNum = node.m_leftIndex;
                else
                    rootNum = node.m_rightIndex;
            }
        }

        /// <summary>
        /// Writes one row per field with one space-separated entry per node, ordered by node
        /// number. It also returns, for each feature used in a split, the total error reduction of
        /// the splits on that feature.
        /// </summary>
        public Dictionary<int, double> toFile(string modelFile, bool append)
        {
            Dictionary<int, double> mseImprovements = new Dictionary<int, double>();
            StreamWriter writer = new StreamWriter(modelFile, append);
            // Node numbers are held as doubles so that myComparer can sort the position array by
            // them.
            double[] rootNums = new double[m_nodes.Count];//in double so I can easily sort
            int[] inputVars = new int[m_nodes.Count];
            double[] vals = new double[m_nodes.Count];
            int[] lefts = new int[m_nodes.Count];
            int[] rights = new int[m_nodes.Count];
            int[] numOfSamplesInNode = new int[m_nodes.Count];
            int[] index = new int[m_nodes.Count];
            for (int i = 0; i < index.Length; i++)
                index[i] = i;

            int ind = 0;
            foreach (KeyValuePair<int, RTreeNode > item in m_nodes)
            {
                RTreeNode node = item.Value;
                rootNums[ind] = Convert.ToDouble(item.Key);
                inputVars[ind] = node.m_intputVarIndex;
                vals[ind] = node.m_value;
                lefts[ind] = node.m_leftIndex;
                rights[ind] = node.m_rightIndex;
                numOfSamplesInNode[ind] = node.m_numOfSamples;

                // Leaves carry -1 as their input variable and are left out of the totals.
                if (node.m_intputVarIndex != -1)
                {
                    double val;
                    if (!mseImprovements.TryGetValue(node.m_intputVarIndex, out val))
                        val = 0;
                    val += node.m_mseImprove;
                    mseImprovements.Remove(node.m_intputVarIndex);
                    mseImprovements.Add(node.m_intputVarIndex, val);
                }

                ind++;
            }
            myComparer comparer = new myComparer(rootNums);
            Array.Sort(index, comparer);

            for (int i = 0; i < numOfRowInModelFile; i++)
            {
                for (int j = 0; j < m_nodes.Count; j++)
                {
                    if (i == 0)
                        writer.Write(inputVars[index[j]] + " ");
                    if (i == 1)
                        writer.Write(vals[index[j]] + " ");
                    if (i == 2)
                        writer.Write(lefts[index[j]] + " ");
                    if (i == 3)
                        writer.Write(rights[index[j]] + " ");
                    if (i == 4)
                        writer.Write(rootNums[index[j]] + " ");
                    if (i == 5)
                        writer.Write(numOfSamplesInNode[index[j]] + " ");
                }
                writer.WriteLine();
            }

            writer.Flush();
            writer.Close();
            writer.Dispose();
            return mseImprovements;
        }
        /// <summary>
        /// Reads the first five rows written by toFile; the sample-count row is not read. The node
        /// count comes from the token count of the first row, and Trim drops the trailing space so
        /// that Split yields exactly one token per node. Loaded nodes get -1 for error reduction,
        /// backup value and sample count, so they support prediction but not the improvement-based
        /// pruning.
        /// </summary>
        public static RegressionTree initFromModelFile(string modelDir, string modelFile)
        {
            StreamReader reader = new StreamReader(modelDir + modelFile);
            string line = reader.ReadLine();
            line = line.Trim();
            char[] separataors = { ' ' };
            string[] array = line.Split(separataors);
            int len = array.Length - 1;
            int[] inputVars = new int[len + 1];
            double[] vals = new double[len + 1];
            int[] lefts = new int[len + 1];
            int[] rights = new int[len + 1];
            int[] rootNums = new int[len + 1];
            for (int i = 0; i < array.Length; i++)
            {
                inputVars[i] = Convert.ToInt32(array[i]);
            }
            line = reader.ReadLine();
            line = line.Trim();
            array = line.Split(separataors);
            for (int i = 0; i < array.Length; i++)
            {
                vals[i] = Convert.ToDouble(array[i]);
            }
            line = reader.ReadLine();
            line = line.Trim();
            array = line.Split(separataors);
            for (int i = 0; i < array.Length; i++)
            {
                lefts[i] = Convert.ToInt32(array[i]);
            }
            line = reader.ReadLine();
            line = line.Trim();
            array = line.Split(separataors);
            for (int i = 0; i < array.Length; i++)
            {
                rights[i] = Convert.ToInt32(array[i]);
            }
            line = reader.ReadLine();
            line = line.Trim();
            array = line.Split(separataors);
            for (int i = 0; i < array.Length; i++)
            {
                rootNums[i] = Convert.ToInt32(array[i]);
            }


            Dictionary<int, RTreeNode> nodes = new Dictionary<int, RTreeNode>();
            for (int i = 0; i <inputVars.Length; i++)
            {

                RTreeNode node = new RTreeNode(vals[i], inputVars[i], rights[i], lefts[i], -1, -1, -1);
                nodes.Add(rootNums[i], node);
            }
            reader.Close();
            reader.Dispose();
            RegressionTree ret = new RegressionTree(nodes);
            ret.m_modelFileName = modelDir + modelFile;
            return ret;
        }

        /// <summary>
        /// Brings the tree down to numInternalNodes internal nodes. Each pruneOne call turns one
        /// internal node into a leaf, so the number of calls equals the surplus.
        /// </summary>
        public void pruneTree(int numInternalNodes)
        {
            int numOfTerminalNodes = getNumOfTerminalNodes();
            

            int numToCut = (m_nodes.Count - numOfTerminalNodes) - numInternalNodes;
            for (int j = 0; j < numToCut; j++)
            {
                pruneOne();
            }
        }
        /// <summary>
        /// Repeatedly collapses the weakest-link subtree until no more than numOfInternalNodes
        /// internal nodes remain. It stops early when a collapse would leave fewer than 3 nodes,
        /// including when the tree is already a single leaf and the search returns -1.
        /// </summary>
        public void pruntTreeComplexCost(int numOfInternalNodes)
        {
            int numOfTerminalNodes = getNumOfTerminalNodes();
            int numOfInternal = m_nodes.Count - numOfTerminalNodes;

            while (numOfInternal > numOfInternalNodes)
            {
                updateSubTreeImprov(0);
                updateSubTreeLeavesNum(0);
                int numOfNodes;
                double tmpAlpha;
                int treeToCollapse = getSubTreeToCollapse(out numOfNodes, out tmpAlpha);
                if (numOfNodes < 3)
                    return;
                collapseTree(treeToCollapse);
                numOfTerminalNodes = getNumOfTerminalNodes();
                numOfInternal = m_nodes.Count - numOfTerminalNodes;
            }
        }

        /// <summary>
        /// Deletes both child subtrees and turns root into a leaf whose value is the backup value
        /// stored for it at build time.
        /// </summary>
        private void collapseTree(int root)
        {
            RTreeNode node;
            m_nodes.TryGetValue(root, out node);
            removeTree(node.m_leftIndex);
            removeTree(node.m_rightIndex);
            node.m_leftIndex = -1;
            node.m_rightIndex = -1;
            node.m_intputVarIndex = -1;
            node.m_value = node.m_backUpTerminalVal;
            m_nodes.Remove(root);
            m_nodes.Add(root, node);
        }
        /// <summary>
        /// Removes root and, recursively, every descendant.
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
        /// <summary>
        /// Picks the internal node with the smallest alpha, defined as subtree improvement divided
        /// by (leaves - 1). For example, 3 leaves with a total improvement of 12 give an alpha of
        /// 6. numOfNodes is the node count after the collapse: a binary subtree with L leaves has
        /// 2L - 1 nodes and is replaced by one, so 7 nodes with L = 2 leave 5. Ties keep the node
        /// met first during enumeration, and -1 is returned when every node is a leaf.
        /// </summary>
        private int getSubTreeToCollapse(out int numOfNodes, out double selectedAlpha)
        {
            numOfNodes = -1;
            double minimalAlpha = 9999999999;
            int selectedTreeToCollapse = -1;
            foreach (KeyValuePair<int, RTreeNode> item in m_nodes)
            {
                RTreeNode subTree = item.Value;
                int root = item.Key;
                if (subTree.m_leavesInSubTree == 1) //don't collapse trees of height zero
                    continue;
                double alpha = subTree.m_subTreeImprove / (subTree.m_leavesInSubTree - 1);
                if (alpha < minimalAlpha)
                {
                    minimalAlpha = alpha;
                    selectedTreeToCollapse = root;
                    numOfNodes = m_nodes.Count - (2 * subTree.m_leavesInSubTree - 1) + 1;
                }

            }
            selectedAlpha = minimalAlpha;
            return selectedTreeToCollapse;
        }
        /// <summary>
        /// Post-order recount of leaves below each node, starting from root. The result is stored
        /// on every node and the count for root is returned.
        /// </summary>
        private int updateSubTreeLeavesNum(int root)
        {
            RTreeNode subTree;
            m_nodes.TryGetValue(root, out subTree);
            if (subTree.m_leftIndex == -1)
            {
                subTree.m_leavesInSubTree = 1;
            }
            else
            {
                int leftSubTree = updateSubTreeLeavesNum(subTree.m_leftIndex);
                int rightSubTree = updateSubTreeLeavesNum(subTree.m_rightIndex);
                subTree.m_leavesInSubTree = leftSubTree + rightSubTree;
            }
            m_nodes.Remove(root);
            m_nodes.Add(root, subTree);
            return subTree.m_leavesInSubTree;
        }
        /// <summary>
        /// Post-order total of split error reductions within each subtree, where leaves count 0. It
        /// is stored on every node and the total for root is returned.
        /// </summary>
        private double updateSubTreeImprov(int root)
        {
            RTreeNode subTree;
            m_nodes.TryGetValue(root, out subTree);
            if (subTree.m_leftIndex == -1)
            {
                subTree.m_subTreeImprove = 0;
            }
            else
            {
                double leftSubTree = updateSubTreeImprov(subTree.m_leftIndex);
                double rightSubTree = updateSubTreeImprov(subTree.m_rightIndex);
                subTree.m_subTreeImprove = subTree.m_mseImprove + leftSubTree + rightSubTree;
            }
            m_nodes.Remove(root);
            m_nodes.Add(root, subTree);
            return subTree.m_subTreeImprove;
        }
        /// <summary>
        /// Counts nodes without a right child, which are exactly the leaves.
        /// </summary>
        private int getNumOfTerminalNodes()
        {
            int numOfTerminalNodes = 0;
            foreach (KeyValuePair<int, RTreeNode> item in m_nodes)
            {
                if (item.Value.m_rightIndex == -1)
                {
                    numOfTerminalNodes++;
                }
            }
            return numOfTerminalNodes;
        }
        /// <summary>
        /// Collapses the bottom split with the smallest error reduction. Its children are leaves,
        /// so removing just those two entries and making the node a leaf keeps the tree consistent.
        /// </summary>
        private void pruneOne()
        {
            int nodeToPrune; double alphaVal;
            getBestPrune(0, out nodeToPrune, out alphaVal);
            RTreeNode node;
            m_nodes.TryGetValue(nodeToPrune, out node);
            m_nodes.Remove(nodeToPrune);
            m_nodes.Remove(node.m_leftIndex);
            m_nodes.Remove(node.m_rightIndex);
            node.m_rightIndex = -1;
            node.m_leftIndex = -1;
            if (Math.Abs(node.m_backUpTerminalVal) > 0.1)
            {
                Console.WriteLine(node.m_backUpTerminalVal);
            }
            node.m_value = node.m_backUpTerminalVal;
            node.m_intputVarIndex = -1;
            m_nodes.Add(nodeToPrune, node);            
        }
        /// <summary>
        /// Searches for the internal node whose children are both leaves and whose error reduction
        /// is smallest. Leaves report -1 with the 999999999 sentinel, so a real candidate beats
        /// them. On equal values the right subtree's candidate is chosen.
        /// </summary>
        private void getBestPrune(int rootNum, out int nodeToPrune, out double improv)
        {
            RTreeNode node;
            m_nodes.TryGetValue(rootNum, out node);
            if (node.m_leftIndex == -1)//node is a terminal, cannot prune!
            {
                nodeToPrune = -1;
                improv = 999999999;
            }
            else
            {
                int leftPrune; double improvleft;
                getBestPrune(node.m_leftIndex, out leftPrune, out improvleft);
                int rightPrune; double improvRight;
                getBestPrune(node.m_rightIndex, out rightPrune, out improvRight);
                if (leftPrune == -1 && rightPrune == -1)
                {
                    nodeToPrune = rootNum;
                    improv = node.m_mseImprove;
                }
                else if (improvleft < improvRight)
                {
                    nodeToPrune = leftPrune;
                    improv = improvleft;
                }
                else
                {
                    nodeToPrune = rightPrune;
                    improv = improvRight;
                }
            }
        }
    }
}
