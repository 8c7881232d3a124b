/*
 * Concatenates the rows of every comma-separated training file, all read from trainDir, and fits
 * one least-squares model with an intercept; a model file already in modelDir is loaded instead of
 * refitting.
 */
using System.IO;

namespace MLearning
{
    /// <summary>
    /// One least-squares line through the rows of several training files, named in trainFile
    /// separated by commas.
    /// </summary>
    public class Unified
    {
        public static RegressionModel initFromTrainFile(string trainDir, string trainFile, string modelDir, string modelFile, Model model)
        {
            // An empty name is built from the whole list, so train.txt,valid.txt gives
            // Unified#train.txt,valid.txt.txt.
            if (modelFile == "")
                modelFile = "Unified#" + trainFile + ".txt";
            if (File.Exists(modelDir + modelFile))
                return RegressionModel.initFromModelFile(modelDir, modelFile);

            string[] files = trainFile.Split(',');
            double[][,] parts = new double[files.Length][,];
            int rows = 0;
            for (int i = 0; i < files.Length; i++)
            {
                parts[i] = Utils.dataFileToArr(trainDir + files[i], ref model);
                rows += parts[i].GetLength(0);
            }
            // The column count comes from the first file, and every file is copied into that many
            // columns.
            double[,] data = new double[rows, parts[0].GetLength(1)];
            int row = 0;
            foreach (double[,] part in parts)
                for (int i = 0; i < part.GetLength(0); i++, row++)
                    for (int j = 0; j < data.GetLength(1); j++)
                        data[row, j] = part[i, j];

            double r;
            RegressionModel reg = new RegressionModel(RegressionModel.calcRegressionModel(data, true, out r));
            reg.toFile(modelDir + modelFile);
            // Set after toFile so that the returned model reports the file just written.
            reg.m_modelFileName = modelDir + modelFile;
            return reg;
        }
    }
}
