/*
 * Builds, saves, reloads and evaluates an ensemble of regression trees, plus a constant-mean
 * baseline. initFromTrainFile fits the forest in an R session through StatConnector and writes it
 * out with SqlQueries.randomForestR2Text, then parses it back with RTree.getRTreeEnsemble.
 * initFromTrainFile2 grows RegressionTree objects in process on row subsets, optionally after a
 * PCR projection, and saves them with toFile in the block format that initFromModelFile2 reads.
 * Both training paths skip building when a file with the same parameter-encoded name already
 * exists in modelDir. Prediction passes the input through Utils.getRelevantInput with the stored
 * PCR and flag, then averages the trees' outputs.
 */
using System;
using System.IO;
using System.Linq;
using STATCONNECTORSRVLib;

namespace MLearning
{
    public class RandomForest : GeneralModel,EnsembleLearner
    {
        //the ensemble
        private GeneralModel []m_trees;

        /// <summary>
        /// Full path, built as directory plus file name by plain concatenation, so directory
        /// arguments must already end with a separator.
        /// </summary>
        public string m_modelFileName;

        /// <summary>
        /// Projection applied to inputs before they reach the trees; null for forests loaded from
        /// the R export or built without projection.
        /// </summary>
        public PCR m_pcr;

        /// <summary>
        /// Holds the sign of model.C (-1, 0 or 1) for forests from initFromTrainFile2 and
        /// initFromModelFile2; left at 0 by the model-file constructor.
        /// </summary>
        public int m_pcrFlag;

        /// <summary>
        ///(public) init from model-file
        /// </summary>
        public RandomForest(String modelDir, String modelFile)
        {
            m_modelFileName = modelDir + modelFile;
            // Parses the R-exported forest; m_pcr stays null and m_pcrFlag 0, so inputs reach the
            // trees unprojected.
            m_trees = RTree.getRTreeEnsemble(modelDir + modelFile);
        }

        public int getPCRFlag() { return this.m_pcrFlag; }

        public void setPCRFlag(int flag) { this.m_pcrFlag = flag; }

        public PCR getPCR() { return this.m_pcr; }

        public void deleteModelFile() { File.Delete(this.m_modelFileName); }

        public string getModelFileName() { return this.m_modelFileName; }

        /// <summary>
        /// generate a random forest model from a train file.
        /// </summary>
        public static RandomForest initFromTrainFile(string trainDir, string trainFileName, string modelDir, Model model)
        {
            //make a unique file name to represent this model
            //RandomForest#train_file.txt#T24D10NU1G0.5W1.txt
            string modelParamStr = "T" + model.T + "D" + model.D +
            "NU" + model.NU + "G" + model.G + "W" + model.W;
            // The name acts as a cache key: identical T, D, NU, G and W reuse an existing file
            // even if the train file's contents changed.
            String modelFileName = "RandomForest#" + trainFileName + "#" + modelParamStr + ".txt";

            //if the model file doesnt exist - makeit!
            if (!File.Exists(modelDir + modelFileName))
            {
                StatConnector con = new StatConnector();
                // Fixing the seed makes a rebuild with the same data and parameters reproduce the
                // same forest.
                con.Init("R");
                con.EvaluateNoReturn("library(randomForest)");
                con.EvaluateNoReturn("set.seed(0)");
                Console.WriteLine("reading train file");
                DateTime dtB = DateTime.Now;
                // Backslashes are doubled because R treats a single backslash in a string literal
                // as an escape.
                con.EvaluateNoReturn("data<-read.table(\"" + (trainDir + trainFileName).Replace(@"\", @"\\") +"\")");
                DateTime dtE = DateTime.Now;
                Console.WriteLine("finished reading data in" + (dtE - dtB).TotalMinutes + " minutes");
                // Column 1 is the target and every other column a predictor, e.g. 5 columns give
                // numOfParams 4.
                con.EvaluateNoReturn(" numOfParams = length(data)-1");
                int numOfParams = Convert.ToInt32(con.GetSymbol("numOfParams"));
                con.EvaluateNoReturn(" param = array(1:("+numOfParams+"*length(data[[1]])), dim = c(length(data[[1]]),"+numOfParams+"))");
                for (int i = 0; i < numOfParams; i++)
                {
                    // Copies data columns 2..n+1 into param columns 1..n, e.g. param[,4] =
                    // data[[5]] when numOfParams is 4.
                    con.EvaluateNoReturn("param[,"+(i+1) + "] = data[[" + (i+2) + "]]");
                }
                con.EvaluateNoReturn("Y = data[[1]]");
                con.EvaluateNoReturn("numOfSamples = length(Y)");
                // data.frame names the unnamed matrix columns X1..Xn, the names that xnam rebuilds
                // below for the formula.
                con.EvaluateNoReturn("A = data.frame(param)");
                con.EvaluateNoReturn(" treeNum = " + model.T + "");
                // G and NU are fractions: with 20 predictors and 1000 rows, G 0.5 and NU 0.6 give
                // mtry 10 and sampsize 600 in the call below.
                con.EvaluateNoReturn(" pFraction = " + model.G);
                con.EvaluateNoReturn(" bFraction = " + model.NU);
                con.EvaluateNoReturn(" myNodeSize = " + model.D);
                string nodeSize = "";
                // A D of zero or less leaves nodesize out so randomForest uses its own default.
                if (model.D > 0)
                {
                    nodeSize = ",nodesize = myNodeSize";
                }
                string replace = "FALSE";
                // W equal to 1 (within 1e-5) means sampling with replacement; any other W samples
                // without.
                if (Math.Abs(model.W - 1.0) < 0.00001)
                {
                    replace = "TRUE";
                }
                con.EvaluateNoReturn("xnam <- paste(\"X\", 1:length(A), sep=\"\")");
                // Yields the formula Y ~ X1+X2+...+Xn over all predictor columns.
                con.EvaluateNoReturn("(fmla <- as.formula(paste(\"Y ~ \", paste(xnam, collapse= \"+\"))))");
                Console.WriteLine("Building model");
                DateTime dt1 = DateTime.Now;
                string expr = "rf1<-randomForest(formula = fmla,data = cbind(Y,A),ntree = treeNum,sampsize = floor(numOfSamples*bFraction)" + nodeSize + ",mtry = floor(numOfParams*pFraction),keep.forest = TRUE,do.trace = FALSE,replace = " + replace + ",importance = FALSE)";
                try
                {
                    con.EvaluateNoReturn(expr);
                }
                catch (Exception ex1)
                {
                    // Appends the failing parameters and exception to errLog.txt in the working
                    // directory, closes the R connection, then rethrows.
                    StreamWriter sw = new StreamWriter("errLog.txt", true);
                    sw.WriteLine("trouble in random forest model calc. model " + model.ToString2());
                    sw.WriteLine(ex1);
                    sw.Flush();
                    sw.Close();
                    sw.Dispose();
                    con.Close();
                    throw ex1;
                }
                DateTime dt2 = DateTime.Now;
                Console.WriteLine("finished building model in" + (dt2 - dt1).TotalMinutes + " minutes");
                // Writes the fitted forest to the model file, passing T as the tree count.
                SqlQueries.SqlQueries.randomForestR2Text(con, "rf1",modelDir + modelFileName,model.T);
                // Clears the R workspace and runs R's garbage collector before the connection
                // closes.
                con.EvaluateNoReturn("remove(list = objects())");
                con.EvaluateNoReturn("gc()");
                con.EvaluateNoReturn("gc()");
                con.Close();
            }

            // Both freshly built and cached models are loaded from the file, so they take the same
            // parsing path.
            RandomForest rf = RandomForest.initFromModelFile(modelDir,modelFileName);
            rf.m_modelFileName = modelDir+modelFileName;
            return rf;
        }

        /// <summary>
        /// Wraps already built trees; used by the in-process training path and by
        /// initFromModelFile2.
        /// </summary>
        public RandomForest(GeneralModel []genModels, PCR pcr, int pcrFlag)
        {
            this.m_trees = genModels;
            this.m_pcr = pcr;
            this.m_pcrFlag = pcrFlag;
        }

        public static RandomForest initFromTrainFile2(string trainDir, string trainFile,string modelDir, Model model)
        {
            String modelParamStr = "T" + model.T + "D" + model.D 
            + "NU" + model.NU + "G" + model.G 
            + "W" + model.W + 
            "C" + model.C +
            "R" + model.R;

            // initFromModelFile2 later recovers C, R and the train file name by splitting this
            // name, so its layout must stay in step with that parser.
            String modelFileName = "RandomForest2#" + trainFile + "#" + modelParamStr + ".txt";

            double[][] data;
            //if the model file does NOT exist - make it!
            if (!File.Exists(modelDir + modelFileName))
            {
                PCR pcr = null;
                data = null;

                // A nonzero C enables the projection step. Its sign picks useOriginal and its
                // magnitude is passed as the projection parameter. R is truncated to an int.
                if (Math.Abs(model.C) > 0.0000001)
                {
                    bool useOriginal = false;
                    if (model.C > 0)
                    {
                        useOriginal = true;
                    }
                    // The projection uses Mean0STD1 scaling, matching the "ScaleMean0STD1" suffix
                    // initFromModelFile2 looks for; data is filled through the ref argument.
                    Model param = new Model(-1,0.0,Math.Abs(model.C),-1,-1.0,(int)model.R,-1.0,Scale.Mean0STD1,Tool.PCR,true,-1,null);
                    pcr = Utils.initParamPCRAndData(param,useOriginal,modelDir,trainDir, trainFile, ref data);
                }
                else
                {
                    Console.WriteLine("reading data");
                    DateTime dt1 = DateTime.Now;
                    // data[0].Length is treated below as the number of samples.
                    data = Utils.dataFileToJaggedArr(trainDir + trainFile);
                    DateTime dt2 = DateTime.Now;
                    Console.WriteLine("data read in " + (dt2 - dt1).TotalMinutes + " minutes");
                }
                // Collects garbage before tree building, after the training data has been loaded.
                GC.Collect();
                GeneralModel[] trees = new GeneralModel[model.T];
                int seedMult = 0;
                // Rows drawn per tree, e.g. NU 0.7 with 1000 samples gives 700.
                int numOfSample = (int)Math.Floor(model.NU * data[0].Length);
                Console.WriteLine("building model. start: " + DateTime.Now);
                DateTime dtTB = DateTime.Now;
                
                DateTime dtTN;                
                for (int i = 0; i < trees.Length; i++)
                {
                    if (i%10 == 0)
                    {
                        Console.Write(i + " ");
                    }
                    // Every 100 trees prints the mean time per tree since the last report and an
                    // ETA, e.g. 50 s over 100 trees gives 500 ms and, at i=100 with T=500, adds
                    // 399 × 500 ms to now.
                    if (i%100 == 0)
                    {
                        dtTN = DateTime.Now;
                        double avgTime = (dtTN - dtTB).TotalMilliseconds/100;
                        DateTime dtETA = DateTime.Now;
                        dtETA = dtETA.Add(new TimeSpan(0,0,0,0,(int)(avgTime*(model.T - i - 1))));
                        Console.WriteLine("tree build avg time: " + avgTime/1000.0 + " ETA: " + dtETA);
                        dtTB = DateTime.Now;
                    }
                    Model subTreeModel = new Model(model.D, -1.0, -1, -1, -1.0, -1, -1.0, Scale.False, Tool.REG_TREE, true, 2, null);
                    int[] subSet = null;
                    // seedMult rises once per subset and is passed by ref into each tree, which
                    // can advance it, so each tree gets its own seeds while the whole build stays
                    // reproducible.
                    if (Math.Abs(model.W - 1.0) < 0.00001)
                    {
                        subSet = Utils.getSubSetWithReplace(numOfSample, data[0].Length, seedMult++);
                    }
                    else
                    {
                        subSet = Utils.getSubSet(numOfSample, data[0].Length, seedMult++);
                    }
                    trees[i] = new RegressionTree(data, subTreeModel, subSet,model.G,ref seedMult);
                }
                //finish
                RandomForest rf = new RandomForest(trees,pcr,Math.Sign(model.C));
                // toFile appends, which is sound here because the file was just confirmed absent.
                rf.toFile(modelDir + modelFileName);
                rf.m_modelFileName = modelDir+modelFileName;
                return rf;
                
            }
            else
            {
                RandomForest rf = RandomForest.initFromModelFile2(modelDir, modelFileName);
                return rf;
            }
        }

        public static RandomForest initFromModelFile2(string modelDir, string modelFile)
        {
            // The leading 'R' of "RandomForest2" makes words1[0] empty and words1[1] the parameter
            // text, so the C setting lands at index 2 and the R value at index 3; e.g.
            // "...W1C-0.9R12.txt" gives "-0.9" and "12.txt".
            char[] delimiterChars1 = {'C', 'R'};
            string[] words1 = modelFile.Split(delimiterChars1);
            // Reads the text between the first 'C' and the following 'R' as the PCR setting. The
            // directory is not part of modelFile, so the split sees
            // "RandomForest2#<train>#T..W..C<setting>R<count>.txt". This only works while the train
            // file name and the earlier parameter text contain no 'C' or 'R'.
            double pcrSetting = Convert.ToDouble(words1[2]);

            PCR pcr = null;
            if (pcrSetting != 0)
            {
                char[] delimiterChars2 = { '#' };
                string[] words2 = modelFile.Split(delimiterChars2);
                string trainFile = "";
                // Rejoins every piece between the first and last '#' with '#', so a train name
                // like "a#b" survives the split.
                for (int i = 1; i < words2.Length - 1; i++)
                {
                    trainFile += words2[i];
                    if(i<words2.Length - 2)
                    {
                        trainFile += "#";
                    }
                }
                // Drops the trailing ".txt" (4 chars) after R, so "R12.txt" gives 12
                // components.
                string numOfCompStr = words1[3].Substring(0,words1[3].Length-4);
                int numOfComp = Convert.ToInt32(numOfCompStr);
                // The projection file name must match the one Utils.initParamPCRAndData wrote
                // during training: D is the component count and W the setting's absolute value.
                string pcrName = "PCRParam#" + trainFile + "#" + "D" + numOfComp + "W" + Math.Abs(pcrSetting) + "ScaleMean0STD1.txt";
                pcr = PCR.initFromModelFile3(modelDir, pcrName);
            }
            
            StreamReader file = new StreamReader(modelDir+modelFile);
            int countOfTrees = 0;
            // First pass counts "#" lines, one per tree as written by toFile, to size the array.
            while (file.Peek() != -1)
            {
                string csvRow = file.ReadLine();
                if (csvRow.Equals("#"))
                {
                    countOfTrees++;
                }

            }
            file.Close();
            file.Dispose();
            GeneralModel[] trees = new RegressionTree[countOfTrees];
            file = new StreamReader(modelDir + modelFile);
            countOfTrees = 0;
            Console.WriteLine("reading random forest from file");
            while (file.Peek() != -1)
            {
                string csvRow = file.ReadLine();
                if (csvRow.Equals("#"))
                {
                }
                else
                {
                    if (countOfTrees%200 == 0)
                    {
                        Console.Write(countOfTrees+" ");
                    }
                    // Copies the tree's first line plus RegressionTree.numOfRowInModelFile more
                    // into regTree.txt in the working directory, overwritten for each tree, then
                    // parses that file.
                    StreamWriter sw = new StreamWriter("regTree.txt",false);
                    sw.WriteLine(csvRow);
                    for (int i = 0; i < RegressionTree.numOfRowInModelFile; i++)
                    {
                        csvRow = file.ReadLine();
                        sw.WriteLine(csvRow);
                    }
                    sw.Flush();
                    sw.Close();
                    sw.Dispose();
                    try
                    {
                        trees[countOfTrees] = RegressionTree.initFromModelFile("", "regTree.txt");
                    }
                    catch (Exception e1)
                    {
                        Console.WriteLine(e1);
                    }
                    countOfTrees++;
                }
            }
            file.Close();
            file.Dispose();

            // pcrSetting carries the sign of model.C, so this reproduces the pcrFlag that
            // initFromTrainFile2 stored.
            RandomForest rf = new RandomForest(trees,pcr,Math.Sign(pcrSetting));
            rf.m_modelFileName = modelDir+modelFile;
            return  rf;
        }

        private void toFile(string fileName)
        {
            // Each tree is appended in its own format followed by a "#" line; this is the layout
            // initFromModelFile2 counts and splits on. The cast means only RegressionTree members
            // can be saved.
            for (int i = 0; i < this.m_trees.Length; i++)
            {
                RegressionTree reg = (RegressionTree)m_trees[i];
                reg.toFile(fileName,true);
                StreamWriter sw = new StreamWriter(fileName, true);
                sw.WriteLine("#");
                sw.Flush();
                sw.Close();
                sw.Dispose();
            } 
        }

        public static RandomForest initFromModelFile(String modelDir, String modelFile)
        {
            // Reads only the R-exported format; in-process forests are read by initFromModelFile2.
            return new RandomForest(modelDir, modelFile);
        }

        /// <summary>
        /// return the random forest result using all trees 
        /// </summary>
        public double getRes(double[] input)
        {
            // The input is projected once and the same result fed to every tree.
            double[] relevantInput = Utils.getRelevantInput(input, this.m_pcr, m_pcrFlag);
            //try and average
            double res = 0.0;
            for (int i = 0; i < m_trees.Length; i++)
            {
                res += m_trees[i].getRes(relevantInput);
            }
            // Plain mean of all tree outputs; an empty ensemble gives 0.0/0, which is NaN.
            return res / m_trees.Length;
        }

        /// <summary>
        /// return the random forest result, using the trees: m_trees[minTreeIndex,...,maxTreeIndex-1]
        /// </summary>
        public double getRes(double[] input, int minTreeIndex, int maxTreeIndex)
        {
            double[] relevantInput = Utils.getRelevantInput(input, m_pcr, m_pcrFlag);
            //try and average
            double res = 0.0;
            // Half-open range: 0 and 50 average the first 50 trees; equal indices give NaN.
            for (int i = minTreeIndex; i < maxTreeIndex; i++)
            {
                res += m_trees[i].getRes(relevantInput);
            }
            return res / (maxTreeIndex - minTreeIndex);
        }
    }

    /// <summary>
    /// Baseline that returns the mean of the train file's first column for every input.
    /// </summary>
    internal class AverageCalculator : GeneralModel
    {
        public double m_avg;

        public AverageCalculator(double avg)
        {
            m_avg = avg;
        }

        public static AverageCalculator initFromTrainFile(string trainDir, string trainFile)
        {
            Model paramsFake = new Model();
            // paramsFake only satisfies the ref parameter; column 0 of the result is read as the
            // target.
            double[,] data = Utils.dataFileToArr(trainDir + trainFile, ref paramsFake);
            double []yVal = new double[data.GetLength(0)];
            for (int i = 0; i < yVal.Length; i++)
            {
                yVal[i] = data[i,0];
            }

            double avg = dnAnalytics.Statistics.Statistics.Mean(yVal);
            return new AverageCalculator(avg);
            
        }

        public double getRes(double[] input)
        {
            return this.m_avg;
        }

        /// <summary>
        /// No file backs this model, so there is nothing to delete and the name is empty.
        /// </summary>
        public void deleteModelFile() { /*do nothing*/ }
        public string getModelFileName() { return ""; }
    }
}
