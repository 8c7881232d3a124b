/*
 * Builds, loads and runs boosted regression-tree ensembles. Training goes one of two ways: R's gbm
 * package fits the trees through a StatConnector session and exports them to text, or
 * RegressionTree objects are fitted in process to successive residuals. Both training paths name
 * the model file after the training file and hyperparameters, and reuse that file when it already
 * exists. Prediction adds the intercept to the outputs of the trees on the input after PCR
 * handling. Saving writes the model file and a companion file of statistics on how often each
 * parameter is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using STATCONNECTORSRVLib;
using SqlQueries;

namespace MLearning
{
    /// <summary>
    /// Orders int keys by their dictionary values in descending order, and keys missing from the
    /// dictionary count as -1. For example, with {3:0.5, 7:0.2}, Compare(3,7) returns -1, so 3
    /// sorts first, and an absent key sorts after every key with a nonnegative value.
    /// </summary>
    public class myDicComparer : IComparer<int>
    {
        Dictionary<int, double> m_dic;

        public myDicComparer(Dictionary<int, double> dic)
        {
            m_dic = dic;
        }

        int IComparer<int>.Compare(int i, int j)
        {
            double vali=-1;
            if (!m_dic.TryGetValue(i, out vali))
                vali = -1;
            double valj=-1;
            if (!m_dic.TryGetValue(j,out valj))
                valj = -1;
                
            // Values closer than 1e-10 compare as equal, so keys with near-identical values keep
            // no guaranteed relative order under Array.Sort.
            if (Math.Abs(vali-valj)<1e-10)
                return 0;
            if (vali<valj) 
                return 1;
            return -1;

        }
    }

    public class BoostedTree:GeneralModel,EnsembleLearner
    {
        /// <summary>
        /// Holds the trees, which are RTree when loaded by the gbm-file constructor and
        /// RegressionTree when trained in process or loaded by initFromModelFile2.
        /// </summary>
        public GeneralModel[] m_trees;
        /// <summary>
        /// Sets how many leading trees the one-argument getRes sums; this value is not checked
        /// against m_trees.Length.
        /// </summary>
        public int m_treeNumForPred;
        public String m_modelFileName;
        public double m_intercept;
        public PCR m_pcr;
        /// <summary>
        /// Holds the sign of the W hyperparameter (-1, 0 or 1), which is passed with m_pcr to
        /// Utils.getRelevantInput.
        /// </summary>
        public int m_pcrFlag;

        public int getPCRFlag()
        {
            return m_pcrFlag;
        }

        public void setPCRFlag(int flag)
        {
            m_pcrFlag = flag;
        }

        public PCR getPCR()
        {
            return m_pcr;
        }

        public void deleteModelFile()
        {
            File.Delete(m_modelFileName);    
        }

        public String getModelFileName()
        {
            return m_modelFileName;
        }

        /// <summary>
        /// Reads a gbm-exported file whose first line is the intercept, followed by four-line
        /// blocks, one block per tree. A first pass counts the blocks so the array can be sized,
        /// and a second pass parses them.
        /// </summary>
        public BoostedTree(String modelDir,String fileName,int treeNum)
        {
            m_modelFileName = modelDir + fileName;
            StreamReader reader = File.OpenText(modelDir+fileName);
            String line = reader.ReadLine();
            m_intercept = Convert.ToDouble(line);
            
            int numOfTrees= 0;
            int i;
            // Each pass of this loop reads four lines, so a trailing partial block still counts as
            // a tree.
            while (reader.Peek() != -1)
            {
                for (i = 0; i < 4; i++)
                     reader.ReadLine();
                numOfTrees++;
            }
            reader.Close();
            
            m_trees = new RTree[numOfTrees];
            int index = 0;
            reader = File.OpenText(modelDir + fileName);
            reader.ReadLine(); //skip first line
            while (reader.Peek() != -1)
            {
                double[,] data=null;
                for (int j = 0; j < 4; j++)
                {
                    String tmp = reader.ReadLine();
                    char[] charSeparators = new char[] { ' ' };
                    String[] arrayStr = tmp.Split(charSeparators);
                    if (j == 0)
                    {
                        // The token count of a block's first line fixes the row count of the
                        // block's matrix. The other three lines are indexed by that same count.
                        data = new double[arrayStr.Length, 4];
                    }
                    for (int t2 = 0; t2 < arrayStr.Length; t2++)
                    {
                        // Row 1 of each block is parsed as doubles; rows 0, 2 and 3 must be
                        // integer text, but they are stored in the double matrix.
                        if (j == 1)
                            data[t2, j] = Convert.ToDouble(arrayStr[t2]);
                       else
                            data[t2, j] = Convert.ToInt32(arrayStr[t2]);
                    }
                }
                if (index % 50 == 0)
                    Console.WriteLine("creating tree: " + index);
                m_trees[index] = new RTree(data);
                Console.WriteLine("num of terminal nodes: " + ((RTree)m_trees[index]).m_numOfTeminalNodes);
                index++;
            }
            // treeNum comes from the caller, usually Model.T, and it limits prediction even when
            // the file holds more trees.
            m_treeNumForPred = treeNum;
            reader.Close();
            reader.Dispose();
        }

        public static BoostedTree initFromModelFile(String modelDir,String modelFile,Model model)
        {
            BoostedTree bTree=new BoostedTree(modelDir,modelFile,model.T);
            return bTree;
        }


        /// <summary>
        /// Wraps trees already in memory; every tree is used for prediction, and m_modelFileName
        /// stays empty until a caller sets it.
        /// </summary>
        public BoostedTree(GeneralModel[] genModels, double intercept,PCR pcr,int pcrFlag)
        {
            m_modelFileName = "";
            m_trees = genModels;
            m_intercept = intercept;
            m_treeNumForPred = genModels.Length;
            m_pcr = pcr;
            m_pcrFlag = pcrFlag;
        }

        
        /// <summary>
        /// Fits a gbm model in R unless a model file for these hyperparameters already exists. In
        /// R, column 1 of the table is the response Y, and the remaining columns become predictors
        /// X1..Xn. gbm uses G as the shrinkage and NU as the bag fraction. Either way, the result
        /// is reloaded from the text file.
        /// </summary>
        public static BoostedTree initFromTrainFile(String trainDir, String trainFileName,String modelDir,Model treeModel)
        {

            String stringParams="T"+treeModel.T+"D"+treeModel.D+"NU"+treeModel.NU+"G"+treeModel.G+"W"+treeModel.W;
            String modelFile = "BoostedTree#" + trainFileName + "#" + stringParams + ".txt";

            if (!File.Exists(modelDir + modelFile))
            {

                //init R
                StatConnector cn;
                cn = new StatConnectorClass();
                cn.Init("R");
                cn.EvaluateNoReturn("library(gbm)");
                // Fixing the R seed makes gbm's bagged subsamples repeat across runs with the same
                // data.
                cn.EvaluateNoReturn("set.seed(0)");
                cn.EvaluateNoReturn("memory.limit(size = 4000)");
                

             
                Console.WriteLine("reading train file");
                
                DateTime readStart = DateTime.Now;

                // The train path uses forward slashes and escaped quotes to fit in an R string
                // literal.
                String trainPath = (trainDir + trainFileName).Replace("\\", "/").Replace("\"", "\\\"");
                cn.EvaluateNoReturn("data<-read.table(\"" + trainPath + "\")");
                DateTime readEnd = DateTime.Now;
                Console.WriteLine("finished reading data in" + (readEnd - readStart).TotalMinutes + " minutes");

                cn.EvaluateNoReturn(" numOfParams = length(data)-1");

                int numOfParams = Convert.ToInt32(cn.GetSymbol("numOfParams"));
                // Allocates a rows-by-numOfParams matrix filled with placeholder values, which the
                // loop below overwrites column by column.
                cn.EvaluateNoReturn(" param = array(1:(" + numOfParams + "*length(data[[1]])), dim = c(length(data[[1]])," + numOfParams + "))");

                for (int i = 0; i < numOfParams; i++)
                {
                    // R indexing is 1-based and data column 1 is Y, so predictor i goes to param
                    // column i+1 from data column i+2.
                    cn.EvaluateNoReturn("param[," + (i + 1) + "] = data[[" + (i + 2) + "]]");
                }



                cn.EvaluateNoReturn("Y = data[[1]]");
                cn.EvaluateNoReturn("A = data.frame(param)");
                cn.EvaluateNoReturn(" treeNum = " + treeModel.T);
                cn.EvaluateNoReturn(" tDepth = " + treeModel.D);
                cn.EvaluateNoReturn(" shrink = " + treeModel.G);
                cn.EvaluateNoReturn(" bFraction = " + treeModel.NU);
                // A train fraction of 1 uses every row for fitting and holds none out.
                cn.EvaluateNoReturn(" tFraction = 1");
                String lossFunction = "gaussian";
                // A W of exactly 1 (within 1e-5) selects absolute-error loss; any other W keeps
                // squared-error loss.
                if (Math.Abs(treeModel.W - 1) < 0.00001)
                    lossFunction = "laplace";
                cn.EvaluateNoReturn(" loss = \"" + lossFunction + "\"");
                // data.frame(param) names its columns X1..Xn, and the formula is built from those
                // same names, so the two stay aligned.
                cn.EvaluateNoReturn("xnam <- paste(\"X\", 1:length(A), sep=\"\")");
                cn.EvaluateNoReturn("(fmla <- as.formula(paste(\"Y ~ \", paste(xnam, collapse= \"+\"))))");
                //build gbm model
                Console.WriteLine("Building model. start: " + DateTime.Now);
                DateTime start = DateTime.Now;

                try
                {
                    cn.EvaluateNoReturn("gbm1<-gbm(formula = fmla,data = cbind(Y,A),distribution = loss,n.trees = treeNum,interaction.depth = tDepth,shrinkage = shrink,bag.fraction = bFraction,train.fraction = tFraction)");
                }
                catch (Exception err)
                {
                    StreamWriter writer3 = new StreamWriter("errLog.txt", true);
                    writer3.WriteLine("Error in building the tree model " + treeModel.ToString2());
                    writer3.WriteLine(err);
                    writer3.Flush();
                    writer3.Close();
                    writer3.Dispose();
                    cn.Close();
                    // The failure is logged and rethrown, so no model file is written.
                    throw err; 
                }
                DateTime end = DateTime.Now;
                Console.WriteLine("finished building model in"+(end-start).TotalMinutes+" minutes");

                Console.WriteLine("calculating train results");
                start = DateTime.Now;
                end = DateTime.Now;
                Console.WriteLine("finished calculating train res in" + (end - start).TotalMinutes + " minutes");

                // Exports the first T trees of gbm1 to the model file that the constructor below
                // parses.
                SqlQueries.SqlQueries.bstTreeR2Text(cn, "gbm1", modelDir + modelFile,treeModel.T);
                // Clears the R workspace and collects garbage before closing, so the large data
                // and model objects are released.
                cn.EvaluateNoReturn("remove(list = objects())");
                cn.EvaluateNoReturn("gc()");
                cn.EvaluateNoReturn("gc()");
                cn.Close();
            }
            // A freshly trained model is also loaded back from its file, so both branches return
            // an ensemble of the same kind.
            BoostedTree modelFromFile = new BoostedTree(modelDir,modelFile,treeModel.T);
            return modelFromFile;
        }


        /// <summary>
        /// Runs gradient boosting in process. The response, optionally after a PCR transform, is
        /// centred on its mean. Then each of T trees is fitted on a subsample of the current
        /// residuals, pruned to D, shrunk by G and subtracted from the residuals. Without a cached
        /// file, the result is written to disk; otherwise it is loaded by initFromModelFile2.
        /// </summary>
        public static BoostedTree initFromTrainFile2(String trainDir, String trainFileName, String modelDir, Model treeModel)
        {
            GC.Collect(); 
            // This name also keys C and R, and its "W…R" segment is parsed back by
            // initFromModelFile2 to recover the PCR flag and component count, so its format must stay in
            // step with that parser.
            String stringParams = "T" + treeModel.T + "D" + treeModel.D + "NU" + treeModel.NU + "G" + treeModel.G + "C" + treeModel.C+ "W" + treeModel.W+ "R" + treeModel.R;
            String modelFile = "BoostedTree2#" + trainFileName + "#" + stringParams + ".txt";
            RegressionTree[] trees = new RegressionTree[treeModel.T]; 
            double intercept = -1;
            if (!File.Exists(modelDir + modelFile))
            {
                PCR pcrObj=null;
                // data is column-major: data[j][i] is variable j of sample i, and data[0] is the
                // response.
                double[][] data = null;
                // A nonzero W turns on PCR preprocessing; its sign chooses useOriginal and its
                // magnitude is passed to the PCR model.
                if (Math.Abs(treeModel.W) > 0.0000001)
                {
                    bool useOriginal = false;
                    if (treeModel.W > 0)
                        useOriginal = true;
                    Model m = new Model(-1, 0, Math.Abs(treeModel.W), -1, -1, (int)treeModel.R, -1, Scale.Mean0STD1, Tool.PCR, true,-1,null);
                    pcrObj = Utils.initParamPCRAndData(m, useOriginal, modelDir, trainDir, trainFileName, ref data);
                }
                else
                {
                    Console.WriteLine("reading data");
                    DateTime start = DateTime.Now;
                    data = Utils.dataFileToJaggedArr(trainDir + trainFileName);
                    DateTime end = DateTime.Now;
                    Console.WriteLine("data read in " + (end - start).TotalMinutes + " minutes");
                }
                GC.Collect();

                // Centres the response. For example, Y = {2,4,6} gives an intercept of 4 and
                // residuals {-2,0,2}; getRes adds the intercept back.
                intercept = dnAnalytics.Statistics.Statistics.Mean(data[0]);
                for (int i = 0; i < data[0].Length; i++)
                    data[0][i] -= intercept;
                int dataNum = data[0].Length;
                int minTerminalNodes = (int)Math.Ceiling((Math.Log(2 * treeModel.D + 2) / Math.Log(2) - 1));
                minTerminalNodes = treeModel.D+1; //making 1 more terminal nodes than needed, for pruning
                // A C of at least 1 is an absolute minimum leaf size, truncated to int. A C in
                // (0,1) is a fraction of the subsample size: C=0.01, NU=0.5 and 10000 rows give
                // floor(50.0)=50.
                int leafSize = (int)treeModel.C;
                if (0 < treeModel.C && treeModel.C < 1)
                    leafSize = (int)Math.Floor(treeModel.C * treeModel.NU * dataNum);
                
                Model model = new Model(leafSize, -1, -1, -1, -1, minTerminalNodes, -1, Scale.False, Tool.REG_TREE, true,2,null);
                Console.WriteLine("building model. start: " + DateTime.Now);
                DateTime start2 = DateTime.Now;
                DateTime start3 = DateTime.Now;
                for (int t = 0; t < treeModel.T; t++)
                {
                    if (t % 50 == 0)
                        Console.Write(t + ", ");
                    // Every 100 trees, the ETA comes from the average time per tree over the last
                    // interval. For example, 50 s for 100 trees gives 500 ms each, and at t=100
                    // with T=1000 the ETA is now plus 500×899 ms. At t=0 the interval is almost
                    // empty.
                    if (t % 100 == 0)
                    {
                        TimeSpan tmpSpan = DateTime.Now - start3;
                        double millis = (tmpSpan.TotalMilliseconds) / (100);
                        DateTime etaTime = (DateTime.Now).Add(new TimeSpan(0, 0, 0, 0, (int)(millis * (treeModel.T - t - 1))));
                        Console.WriteLine("tree build avg time: " + (millis / 1000.0) + " ETA: " + etaTime);
                        start3 = DateTime.Now;
                    }

                    // Draws floor(NU·dataNum) row indices out of dataNum. The third argument, t+1,
                    // differs for each tree.
                    int[] indices = Utils.getSubSet((int)Math.Floor(treeModel.NU * dataNum), dataNum, t + 1);
                    trees[t] = new RegressionTree(data, model, indices);
                    
                    // If pruning throws, the exception is only printed, and the tree as built is
                    // still shrunk and used.
                    try
                    {
                        trees[t].pruntTreeComplexCost(treeModel.D);
                    }
                   catch(Exception ex)
                    {
                        Console.WriteLine(ex); 
                    }
                    // Shrinking must come before the residual update, so the residuals subtract
                    // the same scaled output that prediction later adds.
                    trees[t].shrinkTree(treeModel.G);

                    // Rebuilds each full row, including column 0, and subtracts this tree's output
                    // from the residual, so the next tree fits what remains.
                    for (int i = 0; i < data[0].Length; i++)
                    {
                        double[] input = new double[data.Length];
                        for (int j = 0; j < input.Length; j++)
                            input[j] = data[j][i];
                        data[0][i] -= trees[t].getRes(input);
                    }

                }
                DateTime end2 = DateTime.Now;
                Console.WriteLine("model built in " + (end2 - start2).TotalMinutes + " minutes");
                // The PCR flag is the sign of W, so 0 means the raw features pass through.
                BoostedTree gbTree = new BoostedTree(trees, intercept,pcrObj,Math.Sign(treeModel.W)); 
                Console.WriteLine("writing model to file");
                gbTree.toFile(modelDir + modelFile, Math.Sign(treeModel.W));
                gbTree.m_modelFileName = modelDir+modelFile;
                return gbTree;
            }
            else
            {
                BoostedTree gbTree = initFromModelFile2(modelDir, modelFile);
                return gbTree;
            }
        }

        /// <summary>
        /// Recovers the PCR setting from the model file name and loads PCR parameters when W is
        /// nonzero. The tree count is the number of lines after the intercept divided by
        /// RegressionTree.numOfRowInModelFile. Each tree's lines are copied to regTree.txt in the
        /// working directory and parsed from there, and that file is deleted at the end.
        /// </summary>
        public static BoostedTree initFromModelFile2(String modelDir, String modelFile)
        {
            Console.WriteLine("reading model from file");
            char[] charSeparators = new char[] { 'W','R' };
            String[] arrayStr = modelFile.Split(charSeparators);
            // Splitting on 'W' and 'R' leaves the W value in piece 1 and "R<value>.txt" in piece
            // 2, assuming no other W or R appears in the file name; W may be fractional.
            double pcr = Convert.ToDouble(arrayStr[1]);

            PCR pcrObj = null;
            if (pcr != 0)
            {
                char[] charSeparators2 = new char[] {'#' };
                String[] wordsOfModelFile = modelFile.Split(charSeparators2);
                String fileName = "";
                // Rejoins the pieces between the first and last '#', so a training name that
                // contains '#' survives. For example, "BoostedTree2#a#b#T…txt" gives "a#b".
                for (int t = 1; t < wordsOfModelFile.Length - 1; t++)
                {
                    fileName += wordsOfModelFile[t];
                    if (t < wordsOfModelFile.Length - 2)
                        fileName += "#";
                }
                // Drops the ".txt" suffix so only the R value remains; it serves as the component
                // count in the PCR parameter file name.
                String numOfCompStr = arrayStr[2].Substring(0, arrayStr[2].Length - 4);
                int numOfComp = Convert.ToInt32(numOfCompStr);

                // Looks up PCR parameters under a name built from the training file name, the
                // component count and |W|.
                String PCRParamFile = "PCRParam#" + fileName + "#D" + numOfComp + "W" + Math.Abs(pcr) + "ScaleMean0STD1.txt";
                pcrObj = PCR.initFromModelFile3(modelDir, PCRParamFile);
            }

            StreamReader reader = new StreamReader(modelDir + modelFile);
            String line=reader.ReadLine();
            double intercept=Convert.ToDouble(line);
            int numOfLines = 0;
            while (reader.Peek() != -1)
            {
                numOfLines++;
                reader.ReadLine();
            }
            // Integer division drops any trailing lines that do not fill a whole tree block.
            int numTrees = numOfLines / RegressionTree.numOfRowInModelFile;
            reader.Close();
            reader.Dispose();
            RegressionTree[] trees = new RegressionTree[numTrees]; 

            reader = new StreamReader(modelDir + modelFile);
            reader.ReadLine();
            int index = 0; 
            while (reader.Peek() != -1)
            {
                // The same temporary file is overwritten for every tree and holds exactly one
                // tree's block each time.
                StreamWriter writer2 = new StreamWriter("regTree.txt", false);
                for (int i = 0; i < RegressionTree.numOfRowInModelFile; i++)
                {
                    String tmpStr = reader.ReadLine();
                    writer2.WriteLine(tmpStr);
                }
                writer2.Flush();
                writer2.Close();
                writer2.Dispose();
                
                if (index % 1000 == 0)
                    Console.Write(index+" "); 
                trees[index] = RegressionTree.initFromModelFile("", "regTree.txt");
                index++;
            }
            File.Delete("regTree.txt");
            // W's sign from the name becomes the PCR flag, as in initFromTrainFile2.
            BoostedTree gbTree=new BoostedTree(trees, intercept,pcrObj,Math.Sign(pcr));
            gbTree.m_modelFileName = modelDir + modelFile;
            return gbTree;
        }

        /// <summary>
        /// Sums trees in [minTreeIndex, maxTreeIndex) and adds the intercept only when the range
        /// starts at 0. Adjacent ranges therefore add up: getRes(x,0,10)+getRes(x,10,20) equals the
        /// sum over trees 0..19 plus the intercept.
        /// </summary>
        public double getRes(double[] input, int minTreeIndex, int maxTreeIndex)
        {
            double[] relevantInput = Utils.getRelevantInput(input, m_pcr, m_pcrFlag); 
            double res = 0;
            if (minTreeIndex == 0)
                res = m_intercept;
            
            for (int t = minTreeIndex; t < maxTreeIndex; t++)
            {

                res += m_trees[t].getRes(relevantInput);
            }

            return res;
        }

        /// <summary>
        /// Uses only the first m_treeNumForPred trees, which may be fewer than m_trees.Length.
        /// </summary>
        public double getRes(double[] input)
        {
            double[] relevantInput = Utils.getRelevantInput(input, m_pcr, m_pcrFlag); 
            
            double res = m_intercept;

            for (int t = 0; t < m_treeNumForPred; t++)
            {

                res += m_trees[t].getRes(relevantInput);
            }

            return res;
        }

        public int getNumOfTrees()
        {
            return m_trees.Length;
        }

        public int getTerminalNode(double[] input,int treeNum)
        {
            // The cast requires the tree at treeNum to be an RTree, as the file constructor
            // builds.
            return ((RTree)m_trees[treeNum]).getTerminalNode(input);
        }

        
        
        /// <summary>
        /// Writes the intercept first, overwriting the file. Each RegressionTree then writes to the
        /// same file and returns a dictionary of per-parameter values. These are aggregated per
        /// parameter index into use counts, the first tree, the summed value and a value-weighted
        /// mean tree number, all written to fileName+"statictiscs.txt".
        /// </summary>
        public void toFile(String fileName,int pcrFlag)
        {
            
            StreamWriter writer = new StreamWriter(fileName, false);
            writer.WriteLine(m_intercept);
            writer.Flush();
            writer.Close();
            writer.Dispose();

            Dictionary<int, double> dic = new Dictionary<int, double>();
            Dictionary<int, double> dicRank= new Dictionary<int, double>();
            Dictionary<int, int> dicFirstOccurrence = new Dictionary<int, int>();
            Dictionary<int, double> numOfEachNode = new Dictionary<int, double>();
            List<int> paramIndices = new List<int>();
            int totalNodeNum = 0;
            // Each treeDic is a Dictionary, so a parameter appears at most once per tree.
            // nodeCount therefore counts the trees that use the parameter, and totalNodeNum counts
            // (tree, parameter) pairs.
            for (int i = 0; i < m_trees.Length; i++)
            {
                Dictionary<int, double> treeDic = ((RegressionTree)m_trees[i]).toFile(fileName, true);
                foreach (KeyValuePair<int, double> pair in treeDic)
                {
                    totalNodeNum++;
                    if (!paramIndices.Contains(pair.Key))
                        paramIndices.Add(pair.Key);
                    if (!dicFirstOccurrence.ContainsKey(pair.Key)) //documents first occurrence
                        dicFirstOccurrence.Add(pair.Key, i);
                    double nodeCount;
                    if (!numOfEachNode.TryGetValue(pair.Key, out nodeCount))
                        nodeCount = 0;
                    nodeCount = nodeCount + 1;
                    numOfEachNode.Remove(pair.Key);
                    numOfEachNode.Add(pair.Key, nodeCount); 

                    double improvement;
                    if (!dic.TryGetValue(pair.Key, out improvement))
                        improvement = 0;
                    improvement += pair.Value;
                    dic.Remove(pair.Key);
                    dic.Add(pair.Key, improvement);

                    double rankSum;
                    if (!dicRank.TryGetValue(pair.Key, out rankSum))
                        rankSum = 0;
                    // Weights each value by the 1-based tree number. For example, a value of 2 in
                    // tree 0 and 6 in tree 3 gives rankSum = 2·1+6·4 = 26; after dividing by 8,
                    // the rank is 3.25.
                    rankSum = rankSum + pair.Value * (i + 1);
                    dicRank.Remove(pair.Key);
                    dicRank.Add(pair.Key, rankSum);
                 }
            }
            double total = 0;
            foreach (KeyValuePair<int, double> pair in dic)
            {
                total += pair.Value;
                double rankSum;
                if (dicRank.TryGetValue(pair.Key, out rankSum))
                {
                    dicRank.Remove(pair.Key);
                    // Turns the weighted sum into a value-weighted mean tree number; a summed
                    // value of 0 makes this division non-finite.
                    dicRank.Add(pair.Key, rankSum / pair.Value); 
                }
                else
                    dicRank.Add(pair.Key, -1); 
            }
            StreamWriter writer2 = new StreamWriter(fileName + "statictiscs.txt", false);
            writer2.WriteLine("used Params: " + paramIndices.Count);
            writer2.WriteLine("paramIndex improvPercent firstTree numOfNodes numOfNodesPer");
            int[] paramIndicesArray = paramIndices.ToArray();
            Array.Sort(paramIndicesArray);
            for (int i = 0; i < paramIndicesArray.Length; i++)
            {
                double nodeCount;
                numOfEachNode.TryGetValue(paramIndicesArray[i], out nodeCount);
                int firstTree;
                dicFirstOccurrence.TryGetValue(paramIndicesArray[i], out firstTree);
                double improvement;
                dic.TryGetValue(paramIndicesArray[i], out improvement); 
                // improvement/total is a fraction of the value summed over all parameters, and
                // firstTree is a 0-based tree index.
                writer2.WriteLine(paramIndicesArray[i] + " " + (improvement / total) + " " + firstTree + " " + nodeCount + " " + (nodeCount / totalNodeNum));
            }
            writer2.WriteLine("-------ordered by node num-------------------");
            int[] paramIndicesArray2 = new int[dic.Count];
            int count = 0;
            foreach (KeyValuePair<int, double> pair in dic)
            {
                paramIndicesArray2[count] = pair.Key;
                count++;
            }
            // Sorts parameters by use count, largest first, with myDicComparer.
            IComparer<int> comparer = new myDicComparer(numOfEachNode);
            Array.Sort(paramIndicesArray2, comparer); 
            
            for (int i = 0; i < paramIndicesArray2.Length; i++)
            {
                int key = paramIndicesArray2[i];
                double nodeCount;
                numOfEachNode.TryGetValue(key, out nodeCount);
                writer2.WriteLine(key + " " + (nodeCount / totalNodeNum));
                writer2.Flush();
            }
            
            writer2.WriteLine("-------ordered by improv-------------------"); 
            // Re-sorts the same keys by summed value, largest first; each line prints the share
            // and the weighted mean tree number.
            comparer = new myDicComparer(dic);
            Array.Sort(paramIndicesArray2, comparer);
            
            for (int i = 0; i < paramIndicesArray2.Length; i++)
            {
                int key = paramIndicesArray2[i];
                double improvement;
                dic.TryGetValue(key, out improvement);
               
                double rank;
                dicRank.TryGetValue(key, out rank);
                writer2.WriteLine(key + " " + (improvement / total) + " " + rank);
                writer2.Flush();
            }
            
            writer2.WriteLine("--------------------------");
            // The last section orders parameters by weighted mean tree number, highest first, so
            // parameters whose value comes mostly from later trees are listed first.
            comparer = new myDicComparer(dicRank);
            Array.Sort(paramIndicesArray2, comparer);
            
            for (int i = 0; i < paramIndicesArray2.Length; i++)
            {
                int key = paramIndicesArray2[i];
                double rank;
                dicRank.TryGetValue(key, out rank);
                writer2.WriteLine(key + " " + rank);
                writer2.Flush();
            }
            
            writer2.Flush();
            writer2.Close();
            writer2.Dispose();
        }
    }
}
