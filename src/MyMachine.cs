/*
 * Describes a learner choice and its settings, and wraps whichever learner that choice selects
 * behind one prediction interface. A Model value carries the tool and its numeric settings, and
 * its string methods render them for console output, model-record files and database rows.
 * MyMachine takes a Model and either trains the matching learner from a train file or loads one
 * from a model file. It then forwards getRes, deleteModelFile and getModelFileName to that
 * learner. Zig is one such learner: over T rounds it alternately fits a regression and an SVM to
 * what earlier stages left unexplained, and predicts with the sum of all those fits.
 */
using System;
using System.IO;

namespace MLearning
{
    /// <summary>
    /// Because Model is a struct, each assignment or by-value argument gets its own copy of these
    /// fields. The seven numeric slots T, D, C, W, G, NU and R mean different settings for each
    /// tool, as ToString2 shows. A negative value marks a setting as unused in attrib and values.
    /// </summary>
    public struct Model
    {
        public int T, D;
        public double C, W, G, NU, R;//regression, G, T, D, W, c are step size, principle comps
        public double[] m_modelLambdas;  //Used to hold different lambda values for ridge_reg training. Only used for training. 
        public Scale scale;
        /// <summary>
        /// Chooses the learner MyMachine builds and which settings ToString2 prints.
        /// </summary>
        public Tool svm;
        public bool quadraticLoss;
        public int numOfExplainingParams; //set after training is complete 

        //index for SQL. Used for classification.  
        public int index;

        /// <summary>
        /// Arguments map in the order T, C, W, G, R, D, NU, which is not the field declaration
        /// order. Zig's call new Model(2, 0.1, -1, 0.00001, -1, 1, 0.2, ...) gives T=2, C=0.1,
        /// W=-1, G=0.00001, R=-1, D=1 and NU=0.2. index always starts at -1.
        /// </summary>
        public Model(int zt, double zc, double zw, double zg, double zR, int zd, Double zNU, Scale zscale, Tool zsvm, bool zquadraticLoss, int numOfExp, double[] modelLambdas)
        {
            index = -1;
            m_modelLambdas = modelLambdas;
            T = zt; W = zw; G = zg; D = zd; C = zc; NU = zNU; R = zR;
            scale = zscale;
            svm = zsvm;
            quadraticLoss = zquadraticLoss;
            numOfExplainingParams = numOfExp; //set after training is complete 
        }

        /// <summary>
        /// Short label for console output, with labels and values run together without separators.
        /// W is shown when NU is negative, and NU otherwise. G appears when T is 2 or more, D only
        /// when T is 1, and R only when T is 3, so T=3 shows both G and R. For AVERAGE, REGRESSION
        /// and UNIFIED the built string is discarded and only the tool name is returned.
        /// </summary>
        public override string ToString()
        {
            String ans = "Scale:" + scale + "machine: " + svm + "T:" + T + "C:" + C;
            if (NU < 0.0)
            {
                ans += "W:" + W; 
            }
            else
            {
                ans += "NU:" + NU; 
            }
            if (T >= 2)
                ans += "G:" + G;
            if (T == 1)
                ans += "D:" + D;
            if (T == 3)
                ans += "R:" + R; 
            if (svm == Tool.AVERAGE || svm == Tool.REGRESSION || svm == Tool.UNIFIED)
            {
                return svm.ToString(); 
            }
            return ans;
        }

        /// <summary>
        ///  used when printing models to file. We would not like the model to get shorter as the user will not be able to 
        /// know which parameter is used and which is not. Using quotes to ease parsing. 
        /// Written do avoid conflict between output records. 
        /// </summary>
        public string ToString2()
        {
            // Starts with the tool name, and REGRESSION stops there. Each later check appends the
            // settings of one tool under that tool's own labels. At most one check matches, since
            // the tools are distinct. Tools with no check, such as AVERAGE, UNIFIED and Zig, get
            // only the name.
            String ans = svm.ToString();
            if (svm == Tool.REGRESSION)
            { return ans; }

            if (svm == Tool.RIDGE_REG || svm == Tool.MY_RIDGE_REG)
            {
                ans += " C= " + C;
            }

            if (svm == Tool.LIB_SVM || svm == Tool.LIB_SVM_BUG)
            {
                // Prints all seven numeric fields plus scale and quadraticLoss, the longest record
                // of any tool.
                ans += " T= " + T + " G= " + G + " D= " + D + " NU= " + NU + " W= " + W + " C= " + C + " R= " + R + " Scale= " + scale + " quadraticLoss= " + quadraticLoss;
            }

            if (svm == Tool.BST_TREE)
	        {
		        //the lsboost in R works with following paramters: (419523,'machine','groveNum','numOfTree','treeDepth','nodeSize',
	            //'shrink','colSample','bagFraction','stopImprov')
                ans += " treeNum= " + T + " shrink= " + G + " treeDepth= " + D + " bagFraction= " + NU + " loss= " + (int)W;
            }

            if (svm == Tool.RAND_FOREST)
            {
	            //the randomForest in R works with following paramters: (419526,'machine','groveNum','numOfTree','parFraction',
	            //'nodeSize','colSample','replace','bagFraction','isCorr')
                ans += " treeNum= " + T + " parFraction= " + G + " nodeSize= " + D + " bagFraction= " + NU + " replace= " + W;
            }

            if (svm == Tool.MARS)
	        { 
		        //(419544,'machine','decay','numOfSteps','degree')
                ans += " degree= " + D;
	        }

            if (svm == Tool.REG_TREE)
	        { 
		        //(419532,'machine','minInNode','maxDepth')
                ans += " minInNode= " + T + " maxDepth= " + D;
            }


            if (svm == Tool.MY_BST_TREE)
            { 
		        //(419542,'machine','groveNum','num_of_tree','treeDepth','shrink','bfraction','minInNode','isCorr','numOfComp')
                ans += " treeNum= " + T + " shrink= " + G +" treeDepth= " + D + " bagFraction= " + NU + " minInNode= " + C +" isCorr= " + W + " numOfComp= " + R;
            }

            if (svm == Tool.AG)
	        { 
		        //(419543 ,'machine','groveNum','numOfTree','treeDepth','nodeSize','shrink','colSample','bagFraction','stopImprov')
                ans += " groveNum= " + T + " alpha= " + G + " treesInGrove= " + D + " bagFraction= " + NU + " stopImprov= " + W;
	        }

            if (svm == Tool.MY_RAND_FOREST)
	        { 
		        //(419546,'machine','groveNum','nodeSize','colSample','bagFraction','replace','isCorr','numOfComp')
                ans += " treeNum= " + T + " parFraction= " + G + " nodeSize= " + D + " bagFraction= " + NU + " replace= " + W + " isCorr= " + C + " numOfComp= " + R;
            }

            if (svm == Tool.MODEL_TREE)
	        { 
		        //(419548,'machine','minInNode','ridgeCoeff','corrDiffCoeff','lowCorrCoeff','lowCorrThresh','smoothingCoeff')
                ans += " minInNode= " + T + " ridgeCoeff= " + C + " corrDiffCoeff= " + G + " lowCorrCoeff= " + W + " lowCorrThresh= " + R + " smoothing= " + D;
	        }

            if (svm == Tool.M5P)
	        { 
		        //(902,'machine','minInNode','ridgeCoeff','smoothingCoeff','errType')
                ans+= " minInNode= " + T + " ridgeCoeff= " + C + " smoothingCoeff= " + G + " errType= " +D;
	        }

            if (svm == Tool.PCR)
            {
                // PCR and LIB_SVM are the only tools whose record includes scale.
                ans += " ridgeCoeff= " + C + " numberOfComp= " + D + " useCorr= " + W + " scale= " + scale;
            }

            return ans;
        }

        //get representation as database line. 
        public String attrib()
        {
            // Column list for a database row. A setting is listed only when its value exceeds
            // -0.5, so the -1 used for unused settings drops it while 0 is kept. T is an int, so
            // its test means T >= 0. D and R are never written.
            String ans = "machine,scale,window";
            if (T > -0.5)
                ans += ",T";
            if (C > -0.5)
                ans += ",C";
            if (G > -0.5)
                ans += ",G";
            if (W > -0.5)
                ans += ",W";
            if (NU > -0.5)
                ans += ",NU";
            return ans;
        }

        //get a values list 
        public String values()
        {
            // Tool and scale are wrapped in single quotes, and numbers follow unquoted. Each
            // number is added under the same threshold and in the same order as in attrib. For
            // example, W=-1 with the other four settings non-negative yields the two quoted names
            // followed by T, C, G and NU.
            String ans= "\'" + svm + "\',\'" + scale + "\'";
            if (T > -0.5)
                ans += "," + T;
            if (C > -0.5)
                ans += "," + C;
            if (G > -0.5)
                ans += "," + G;
            if (W > -0.5)
                ans += "," + W;
            if (NU > -0.5)
                ans += "," + NU;
            return ans;
        }
    }
    /// <summary>
    /// Picks the concrete learner once, in the constructor, from model.svm and fromModelFile. Every
    /// later call goes straight to that learner.
    /// </summary>
    public class MyMachine : GeneralModel
    {
        /// <summary>
        /// The only state; each public method forwards to it.
        /// </summary>
        GeneralModel m_myModel;

        public MyMachine(String trainDir, String trainFile, String modelDir, String modelFile, Model model, bool fromModelFile)
        {
            if (Utils.verbosity > 0)
            {
                Console.WriteLine("in MyMachine C-tor" + model.ToString2());
            }
            // When training, a tool with no branch here leaves m_myModel null, and later calls
            // will throw. The branches that load from a file cover fewer tools: AVERAGE, UNIFIED
            // and Zig have none.
            if (!fromModelFile)//model object is well defined.
            {
              
                // REGRESSION and AVERAGE receive no Model, so none of its settings reach them.
                // AVERAGE gets no model directory either. UNIFIED alone gets modelFile, which is
                // empty when reached through initFromTrainFile.
                if (model.svm == Tool.REGRESSION)
                {
                    m_myModel = RegressionModel.initFromTrainFile(trainDir, trainFile, modelDir);
                }
                else if (model.svm == Tool.RIDGE_REG)
                {
                    m_myModel = RidgeRegression.initFromTrainFile(trainDir, trainFile, modelDir, model);  
                }
                else if (model.svm == Tool.MY_RIDGE_REG)
                {
                    //allows receiving C as array from some R code. 
                    m_myModel = RidgeRegression.initFromTrainFile2(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.LIB_SVM || model.svm == Tool.LIB_SVM_BUG)
                {
                    m_myModel = SVMModel.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.BST_TREE)
                {
                    m_myModel = BoostedTree.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.RAND_FOREST)
                {
                    m_myModel = RandomForest.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.MARS)
                {
                    m_myModel = MARS.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.REG_TREE)
                {
                    m_myModel = RegressionTree.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.MY_BST_TREE)
                {
                    m_myModel = BoostedTree.initFromTrainFile2(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.AG)
                {
                    m_myModel = AdditiveGroves.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.MY_RAND_FOREST)
                {
                    m_myModel = RandomForest.initFromTrainFile2(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.AVERAGE)
                {
                    m_myModel = AverageCalculator.initFromTrainFile(trainDir, trainFile);
                }
                else if (model.svm == Tool.UNIFIED)
                {
                    m_myModel = Unified.initFromTrainFile(trainDir, trainFile, modelDir, modelFile, model);
                }
                else if (model.svm == Tool.MODEL_TREE)
                {
                    m_myModel = ModelTree.initFromTrainFile(trainDir, trainFile, modelDir,model);
                }
                else if (model.svm == Tool.M5P)
                {
                    m_myModel = M5P.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.PCR)
                {
                    m_myModel = PCR.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
                else if (model.svm == Tool.Zig)
                {
                    m_myModel = Zig.initFromTrainFile(trainDir, trainFile, modelDir, model);
                }
            }
            else
            {
                // Loading mostly needs only modelDir and modelFile. The Model settings are passed
                // on only for the LIB_SVM tools and BST_TREE. RIDGE_REG and MY_RIDGE_REG share one
                // loader, while the two tree and forest variants each use their own.
                if (model.svm == Tool.REGRESSION)
                {
                    m_myModel = RegressionModel.initFromModelFile(modelDir, modelFile);
                }
                else if (model.svm == Tool.RIDGE_REG || model.svm == Tool.MY_RIDGE_REG)
                {
                    m_myModel = RidgeRegression.initFromModelFile(modelDir, modelFile); //model file holds all input, including scale.
                }
                else if (model.svm == Tool.LIB_SVM || model.svm == Tool.LIB_SVM_BUG)
                {
                    m_myModel = SVMModel.initFromModelFile(modelDir, modelFile, model);
                }
                else if (model.svm == Tool.BST_TREE)
                {
                    m_myModel = BoostedTree.initFromModelFile(modelDir, modelFile,model);
                }
                else if (model.svm == Tool.RAND_FOREST)
                {
                    m_myModel = RandomForest.initFromModelFile(modelDir, modelFile);
                }
                else if (model.svm == Tool.MARS)
                {
                    m_myModel = MARS.initFromModelFile(modelDir, modelFile);
                }
                else if (model.svm == Tool.REG_TREE)
                {
                    m_myModel = RegressionTree.initFromModelFile(modelDir, modelFile);
                }
                else if (model.svm == Tool.MY_BST_TREE)
                {
                    m_myModel = BoostedTree.initFromModelFile2(modelDir, modelFile);
                }
                else if (model.svm == Tool.AG)
                {
                    m_myModel = AdditiveGroves.initFromModelFile(modelDir, modelFile);
                }
                else if (model.svm == Tool.MY_RAND_FOREST)
                {
                    m_myModel = RandomForest.initFromModelFile2(modelDir, modelFile);
                }
                else if (model.svm == Tool.MODEL_TREE)
                {
                    m_myModel = ModelTree.initFromModelFile(modelDir, modelFile);
                }
                else if (model.svm == Tool.M5P)
                {
                    m_myModel = M5P.initFromModelFile(modelDir, modelFile);
                }
                else if (model.svm == Tool.PCR)
                {
                    m_myModel = PCR.initFromModelFile(modelDir, modelFile);
                }
            }
        }

        /// <summary>
        /// Training entry point. It passes an empty model file name and takes the
        /// fromModelFile=false branch.
        /// </summary>
        public static MyMachine initFromTrainFile(String trainDir, String trainFile, String modelDir, Model model)
        {
            return new MyMachine(trainDir, trainFile, modelDir, "", model, false);
        }

        public static MyMachine initFromModelFile(String modelDir, String modelFile, Model model)
        {
            // Loading entry point. The train directory and file are empty because only the loading
            // branch runs.
            return new MyMachine("", "", modelDir, modelFile, model, true);
        }

        public double getRes(double[] input)
        {
            // One prediction for one input vector, computed entirely by the chosen learner.
            return m_myModel.getRes(input);
        }

        public void deleteModelFile()
        {
            m_myModel.deleteModelFile();
        }

        public String getModelFileName()
        {
            return m_myModel.getModelFileName();
        }
    }


    /// <summary>
    /// Use Zig to fit a line! 
    /// </summary>
    public class Zig : GeneralModel
    {
        /// <summary>
        /// Fitted stages in training order, 2*T in all. Even slots hold the regression fits and odd
        /// slots hold the SVM fit of the same round.
        /// </summary>
        public GeneralModel[] m_genModels;


        public Zig(GeneralModel[] genModels)
        {
            // The array is stored as given, not copied.
            m_genModels = genModels;
        }

        /// <summary>
        /// Each round fits a regression to the current targets in column 0 and replaces them by its
        /// residuals. It then fits an SVM to those residuals and replaces column 0 again. The sum
        /// of all stages therefore approximates the original target. With T=2, slots 0 and 1 come
        /// from round 0, slots 2 and 3 come from round 1, and getRes adds all four.
        /// </summary>
        public static Zig initFromTrainFile(String trainDir, String trainFile, String modelDir, Model model)
        {
            // T=0 gives an empty array and a Zig whose prediction is 0. A negative T throws here
            // when the array is allocated.
            GeneralModel[] genModels = new GeneralModel[model.T * 2];
            
            //define new train-file.
            double[,] input = Utils.dataFileToArr(trainDir + trainFile, ref model);
            // A relative name, so the file lands in the process's current directory, which is the
            // directory passed to the learners below. It is rewritten after each target update, so
            // each learner reads the newest residuals.
            String tempFile = "temp.txt";
            Utils.writeFile(tempFile, input, FileFormat.REGULAR);
            for (int i = 0; i < model.T; i++)
            {                
                //build regression model
                genModels[2 * i] = RegressionModel.initFromTrainFile(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar, tempFile, modelDir);
                
                //update train set
                for (int j = 0; j < input.GetLength(0); j++)
                {
                    // The copy holds the whole row, including column 0 with its current target
                    // value.
                    double[] vector = new double[input.GetLength(1)];
                    for (int k = 0; k < vector.Length; k++)
                    {
                        vector[k] = input[j, k]; 
                    }
                    // Subtracting the prediction turns the target into a residual. A target of 5.0
                    // with a prediction of 3.5 leaves 1.5 for the SVM to fit.
                    input[j, 0] -= genModels[2 * i].getRes(vector);
                }
                // Rewritten so the SVM reads residuals rather than the targets this round started
                // with.
                Utils.writeFile(tempFile, input, FileFormat.REGULAR);

                //build svm model. 
                // Every round uses the same fixed SVM settings and ignores the caller's tuning.
                // The only input from the caller's model is T, the number of rounds.
                Model m = new Model(2, 0.1, -1, 0.00001, -1, 1, 0.2, Scale.Mean0STD1, Tool.LIB_SVM, false, -1, null);
                genModels[2 * i + 1] = SVMModel.initFromTrainFile(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar,
                        tempFile, modelDir, m);
                // Takes this round's SVM fit off the targets too, so the next round fits only what
                // both stages of this one left.
                double[][] rows = Utils.regArrToJagged(input);
                for (int j = 0; j < rows.Length; j++)
                    input[j, 0] -= genModels[2 * i + 1].getRes(rows[j]);
                Utils.writeFile(tempFile, input, FileFormat.REGULAR);
                // Both models of this round are in memory: their files go, so that the next round
                // (and the next Zig) trains on its own residuals instead of loading these.
                genModels[2 * i].deleteModelFile();
                genModels[2 * i + 1].deleteModelFile();
            }

            return new Zig(genModels);
        }


        public static Zig initFromModelFile(String modelDir, String modelFile)
        {
            // Ignores both arguments and builds a Zig with no stages, so nothing is read from
            // disk.
            return new Zig(null);
        }

        public double getRes(double[] input)
        {
            // Adds every stage's prediction for the same input, regression and SVM alike. Stages
            // predicting 3.5, 1.2, 0.2 and -0.1 give 4.8.
            double ans = 0;
            for (int i = 0; i < m_genModels.Length; i++)
            {
                ans += m_genModels[i].getRes(input); 
            }

            return ans;
        }

        /// <summary>
        /// Each stage's file was already deleted during training, so no file remains for this
        /// object to remove.
        /// </summary>
        public void deleteModelFile()
        {
            //nothing to delete yet
        }

        public String getModelFileName()
        {
            // No single file backs a Zig, so the name is empty.
            return ""; 
        }
    }
}
