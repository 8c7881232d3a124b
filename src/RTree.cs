/*
 * Loads regression trees stored as flat node tables and evaluates them on input vectors.
 * getRTreeEnsemble reads a text file in blocks of four lines, one block per tree, and builds a
 * node table for each tree. The RTree constructor then recursively turns that table into a
 * dictionary of RTreeNode structs keyed by row number, counting leaves as it goes. getRes and
 * getTerminalNode start at node 0 and compare one input element to each node's split value until
 * they reach a node whose left index is -1. RTreeNode also carries pruning and regression-model
 * fields that this file's code only initialises or copies.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MLearning
{
    /// <summary>
    /// Node of a regression tree; children are referenced by dictionary key rather than by object
    /// reference, and -1 marks an absent child or an unset count.
    /// </summary>
    public struct RTreeNode
    {
        public double m_value;
        /// <summary>
        /// Feature index tested at this node; evaluation reads input[m_intputVarIndex + 1], not
        /// input[m_intputVarIndex].
        /// </summary>
        public int m_intputVarIndex;
        public int m_numOfSamples;
        public int m_rightIndex;
        /// <summary>
        /// A value of -1 marks a terminal node for getRes and getTerminalNode, which then return
        /// m_value or the node key.
        /// </summary>
        public int m_leftIndex;
        public int m_parent;
        public double m_mseImprove;
        public double m_backUpTerminalVal;
        public double m_subTreeImprove;
        public int m_leavesInSubTree;
        public double m_alphaTerminal;
        public RegressionModel[] m_regModels;
        public double[,] m_M5PErrors;
        public int m_numOfParams;

        /// <summary>
        /// Fields not passed in start at sentinels: -1 for the parent, counts and subtree
        /// improvement, -999999.0 for m_alphaTerminal, and null for the model and error arrays.
        /// </summary>
        public RTreeNode(double value, int inputVarIndex, int rightIndex, int leftIndex,
                         double mseImprov, double backUpTerminalVal, int numOfSamples)
        {
            m_value = value;
            m_intputVarIndex = inputVarIndex;
            m_rightIndex = rightIndex;
            m_leftIndex = leftIndex;
            m_mseImprove = mseImprov;
            m_backUpTerminalVal = backUpTerminalVal;
            m_numOfSamples = numOfSamples;
            m_subTreeImprove = -1.0;
            m_leavesInSubTree = -1;
            m_regModels = null;
            m_M5PErrors = null;
            m_parent = -1;
            m_alphaTerminal = -999999.0;
            m_numOfParams = -1;
        }

        /// <summary>
        /// Copies a node but keeps only the regression model and the M5P error row at ridgIndex,
        /// storing each as element 0, so ridgIndex must fall inside those arrays whenever they are
        /// non-null; m_numOfParams resets to -1.
        /// </summary>
        public RTreeNode(RTreeNode node, int ridgIndex)
        {
            m_value = node.m_value;
            m_intputVarIndex = node.m_intputVarIndex;
            m_rightIndex = node.m_rightIndex;
            m_leftIndex = node.m_leftIndex;
            m_mseImprove = node.m_mseImprove;
            m_backUpTerminalVal = node.m_backUpTerminalVal;
            m_numOfSamples = node.m_numOfSamples;
            m_subTreeImprove = node.m_subTreeImprove;
            m_leavesInSubTree = node.m_leavesInSubTree;
            m_regModels = null;
            m_M5PErrors = null;
            if (node.m_regModels != null)
            {
                m_regModels = new RegressionModel[1];
                m_regModels[0] = new RegressionModel(node.m_regModels[ridgIndex].m_coeff);
            }
            if (node.m_M5PErrors != null)
            {
                m_M5PErrors = new double[1, 2];
                m_M5PErrors[0, 0] = node.m_M5PErrors[ridgIndex, 0];
                m_M5PErrors[0, 1] = node.m_M5PErrors[ridgIndex, 1];
            }
            m_parent = node.m_parent;
            m_alphaTerminal = node.m_alphaTerminal;
            m_numOfParams = -1;
        }
    }

    public class RTree : GeneralModel
    {
        /// <summary>
        /// Nodes keyed by their row number in the input table; node 0 is the root.
        /// </summary>
        public Dictionary<int, RTreeNode> m_tree;
        public int m_numOfTeminalNodes;

        public RTree(double[,] input)
        {
            m_numOfTeminalNodes = 0;
            m_tree = new Dictionary<int, RTreeNode>();
            createTree(input, 0);
        }

        public void deleteModelFile()
        {
            Console.WriteLine("deleteModelFile not implemented");
        }

        public string getModelFileName()
        {
            return "";
        }

        public RTree()
        {
            m_tree = new Dictionary<int, RTreeNode>();
        }

        /// <summary>
        /// Dictionary.Add throws if nodeNumber is already present, so each node key can be added
        /// only once.
        /// </summary>
        public void addNode(int nodeNumber, RTreeNode node)
        {
            m_tree.Add(nodeNumber, node);
        }

        /// <summary>
        /// Row currentNode of input holds the feature index, split value, left key and right key in
        /// columns 0 to 3. A right key of -1 makes the row a leaf; otherwise both children are
        /// built recursively, right subtree first.
        /// </summary>
        private void createTree(double[,] input, int currentNode)
        {
            int inputVarIndex = Convert.ToInt32(input[currentNode, 0]);
            double val = input[currentNode, 1];
            int left = Convert.ToInt32(input[currentNode, 2]);
            int right = Convert.ToInt32(input[currentNode, 3]);
            RTreeNode node = new RTreeNode(val, inputVarIndex, right, left, -1.0, -1.0, -1);
            addNode(currentNode, node);
            if (right != -1)
            {
                createTree(input, right);
                createTree(input, left);
            }
            else
            {
                m_numOfTeminalNodes++;
            }
        }

        /// <summary>
        /// Walks from the root: an input value strictly below the split goes left, and a value
        /// equal or above goes right. Example: a root testing feature 2 at 0.5 with input[3] = 0.7
        /// moves to its right child.
        /// </summary>
        public double getRes(double[] input)
        {
            int i = 0;
            RTreeNode resNode;
            while (true)
            {
                m_tree.TryGetValue(i, out resNode);
                if (resNode.m_leftIndex == -1)
                {
                    return resNode.m_value;
                }
                if (input[resNode.m_intputVarIndex + 1] < resNode.m_value)
                {
                    i = resNode.m_leftIndex;
                }
                else
                {
                    i = resNode.m_rightIndex;
                }
            }
        }

        /// <summary>
        /// Same walk as getRes, but returns the leaf's dictionary key instead of its value.
        /// </summary>
        public int getTerminalNode(double[] input)
        {
            int i = 0;
            RTreeNode resNode;
            while (true)
            {
                m_tree.TryGetValue(i, out resNode);
                if (resNode.m_leftIndex == -1)
                {
                    return i;
                }
                if (input[resNode.m_intputVarIndex + 1] < resNode.m_value)
                {
                    i = resNode.m_leftIndex;
                }
                else
                {
                    i = resNode.m_rightIndex;
                }
            }
        }

        /// <summary>
        /// The first pass counts trees as blocks of four lines to size the result array; the second
        /// pass reopens the file and parses each block.
        /// </summary>
        public static GeneralModel[] getRTreeEnsemble(string ensembleFile)
        {
            StreamReader sr = System.IO.File.OpenText(ensembleFile);
            int numOfTrees = 0;
            int i;
            while (sr.Peek() != -1)
            {
                for (i = 0; i < 4; i++)
                {
                    sr.ReadLine();
                }
                numOfTrees++;
            }
            sr.Close(); sr.Dispose();
            RTree[] regTrees = new RTree[numOfTrees];
            int count = 0;
            sr = System.IO.File.OpenText(ensembleFile);
            while (sr.Peek() != -1)
            {
                double[,] tmpTree = null;
                for (int j = 0; j < 4; j++)
                {
                    string line = sr.ReadLine();
                    // Tokens are separated by single spaces.
                    char[] delimiterChars = { ' ' };
                    string[] tmpStr = line.Split(delimiterChars);
                    // The token count of a block's first line sets the number of node rows, and
                    // line j fills column j, so the four lines give feature indices, split values,
                    // left keys and right keys.
                    if (j == 0)
                    {
                        tmpTree = new double[tmpStr.Length, 4];
                    }
                    for (i = 0; i < tmpStr.Length; i++)
                    {
                        // Only split values are parsed as doubles; the other lines must hold
                        // integers. Example block: "0 -1 -1", "0.5 1.2 3.4", "1 -1 -1", "2 -1 -1"
                        // gives a root splitting feature 0 at 0.5, with leaves 1 and 2 returning
                        // 1.2 and 3.4.
                        if (j == 1)
                        {
                            tmpTree[i, j] = Convert.ToDouble(tmpStr[i]);
                        }
                        else
                        {
                            tmpTree[i, j] = Convert.ToInt32(tmpStr[i]);
                        }
                    }
                }
                // Progress is printed only for every 50th tree.
                if (count % 50 == 0) Console.WriteLine("creating tree: " + count);
                regTrees[count] = new RTree(tmpTree);
                if (count % 50 == 0) Console.WriteLine("num of terminal nodes: " + regTrees[count].m_numOfTeminalNodes);
                count++;
            }
            sr.Close(); sr.Dispose();
            // The RTree array is returned as GeneralModel[] through array covariance.
            return regTrees;
        }
    }
}
