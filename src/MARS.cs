/*
 * Evaluates a MARS regression model as a sum of coefficient-weighted hinge-product terms, obtained
 * either by parsing a model text file or by fitting in R through a StatConnector session.
 * initFromTrainFile derives a cache file name from the training file and degree D, fits and
 * exports only when that file is absent, then always loads through initFromModelFile, so both
 * paths build the model the same way. getRes needs an index in m_termIndices for every
 * coefficient, each between 1 and the term count.
 */
using System;
using System.IO;
using STATCONNECTORSRVLib;
using SqlQueries;
namespace MLearning
{
    public class MARS:GeneralModel
    {
        /// <summary>
        /// Candidate terms, one per row of the model file's first block; getRes picks among them
        /// through m_termIndices.
        /// </summary>
        public MARSterm[] m_terms;
        public double[] m_coeffs;
        /// <summary>
        /// 1-based positions into m_terms, parallel to m_coeffs: entry i names the term that
        /// m_coeffs[i] multiplies.
        /// </summary>
        public int[] m_termIndices;
        public string m_modelFileName;
        public MARS(MARSterm[] terms, double[] coeffs, int[] termIndices)
        {
            m_termIndices = termIndices;
            m_terms = terms;
            m_coeffs = coeffs;
        }
        /// <summary>
        /// Expects space-separated rows: a block of cut rows, a '#' line, an equal block of
        /// direction rows, a second '#' line, one coefficient row and one term-index row. The file
        /// is read twice, first to size the arrays, then to fill them.
        /// </summary>
        public static MARS initFromModelFile(string modelDir, string modelFile)
        {
            //first reading model from file
            int numOfRow = 0;
            StreamReader sr = new StreamReader(modelDir + modelFile);
            char[] spaceChar = { ' ' };
            string currentRow = sr.ReadLine();
            numOfRow++;

            // The first row's token count fixes every term's width; a longer later row would index
            // past the arrays.
            string[] splittedRow = currentRow.Split(spaceChar);
            int numberOfParams = splittedRow.Length;

            // Counts rows before the first '#'; without such a line ReadLine eventually returns
            // null and Split throws.
            while (true)
            {
                currentRow = sr.ReadLine();
                splittedRow = currentRow.Split(spaceChar);
                if (splittedRow[0] == "#")
                {
                    break;
                }
                numOfRow++;

            }
            MARSterm[] terms = new MARSterm[numOfRow];
            //now reading R matrix

            sr.Close();
            sr.Dispose();
            double[,] auxCuts = new double[numOfRow, numberOfParams];
            int[,] auxDirs = new int[numOfRow, numberOfParams];
            sr = new StreamReader(modelDir + modelFile);
            int auxCnt = 0;
            bool firstRegion = true;
            // Rows before the first '#' fill auxCuts and rows between the two '#' lines fill
            // auxDirs, with auxCnt restarting at 0 for the second block.
            while (true)
            {
                currentRow = sr.ReadLine();
                splittedRow = currentRow.Split(spaceChar);
                //we've read numOfRow rows
                if (splittedRow[0] == "#")
                {
                    if (!firstRegion)
                    {
                        //we're done
                        break;
                    }
                    else
                    {
                        firstRegion = false;
                        auxCnt = 0;
                    }
                }
                else
                {
                    //reading a row
                    for (int i = 0; i < splittedRow.Length; i++)
                    {
                        if (firstRegion)
                        {
                            auxCuts[auxCnt, i] = Convert.ToDouble(splittedRow[i]);
                        }
                        else
                        {
                            auxDirs[auxCnt, i] = Convert.ToInt32(splittedRow[i]);
                        }

                    }
                    auxCnt++;
                }

            }
            //now we have coeffs and termindices
            currentRow = sr.ReadLine();
            splittedRow = currentRow.Split(spaceChar);
            double[] coeffs = new double[splittedRow.Length];
            for (int i = 0; i < splittedRow.Length; i++)
            {
                coeffs[i] = Convert.ToDouble(splittedRow[i]);
            }
            currentRow = sr.ReadLine();
            splittedRow = currentRow.Split(spaceChar);
            int[] termIndices = new int[splittedRow.Length];
            for (int i = 0; i < splittedRow.Length; i++)
            {
                termIndices[i] = Convert.ToInt32(splittedRow[i]);
            }
            sr.Close();
            sr.Dispose();

            //now save terms
            for (int i = 0; i < auxCuts.GetLength(0); i++)
            {
                double[] auxCut = new double[auxCuts.GetLength(1)];
                int[] auxDir = new int[auxCuts.GetLength(1)];
                for (int j = 0; j < auxCuts.GetLength(1); j++)
                {
                    auxCut[j] = auxCuts[i, j];
                    auxDir[j] = auxDirs[i, j];
                }
                terms[i] = new MARSterm(auxCut, auxDir);

            }

            MARS m = new MARS(terms, coeffs, termIndices);
            m.m_modelFileName = modelDir + modelFile;
            return m;

        }

        /// <summary>
        /// Fits only when no cached file exists; trainFileName "a.txt" with D 2 gives
        /// "MARS#a.txt#D2.txt" in modelDir.
        /// </summary>
        public static MARS initFromTrainFile(string trainDir, string trainFileName,
            string modelDir, Model model)
        {
            string hyperParams = "D" + model.D;
            string modelFile = "MARS#" + trainFileName + "#" + hyperParams + ".txt";
            if (!File.Exists(modelDir + modelFile))
            {
                StatConnectorClass sc = new StatConnectorClass();
                sc.Init("R");
                sc.EvaluateNoReturn("library(mda)");
                

                Console.WriteLine("reading train file");
                DateTime dt1 = DateTime.Now;
                // Backslashes are doubled so the Windows path stays valid inside an R string
                // literal.
                sc.EvaluateNoReturn("data<-read.table(\"" + (trainDir + trainFileName).Replace(@"\", @"\\") + "\")");
                DateTime dt2 = DateTime.Now;
                Console.WriteLine("finished reading data in" + (dt2 - dt1).TotalMinutes + " minutes");

                //forming parameters matrix
                sc.EvaluateNoReturn(" numOfParams = length(data)-1");
                int numOfParams = Convert.ToInt32(sc.GetSymbol("numOfParams"));

                // Builds an n-by-numOfParams R matrix; column i+1 takes data column i+2, because
                // column 1 of the table is the target Y.
                sc.EvaluateNoReturn(" param = array(1:(" + numOfParams + "*length(data[[1]])), dim = c(length(data[[1]])," + numOfParams + "))");
                for (int i = 0; i < numOfParams; i++)
                {
                    sc.EvaluateNoReturn("param[," + (i + 1) + "] = data[[" + (i + 2) + "]]");
                }
                sc.EvaluateNoReturn("Y = data[[1]]");
                //making model
                Console.WriteLine("Building Model");
                dt1 = DateTime.Now;

                string mth = "mar<-mars(param,Y,degree = " + model.D + ")";
                // On failure the error is appended to errLog.txt and the R connection closed
                // before rethrowing.
                try
                {
                    sc.EvaluateNoReturn(mth);
                }
                catch (Exception err)
                {
                    StreamWriter sw = new StreamWriter("errLog.txt", true);
                    sw.WriteLine("trouble in random MARS model calc. model " + model.ToString2());
                    sw.WriteLine(err);
                    sw.Flush();
                    sw.Close();
                    sw.Dispose();
                    sc.Close();
                    throw err;
                }
                dt2 = DateTime.Now;
                Console.WriteLine("finished building model in" + (dt2 - dt1).TotalMinutes + " minutes");

                // Exports the R object "mar" to the model path, which initFromModelFile below then
                // parses.
                SqlQueries.SqlQueries.MARSR2Text(sc, "mar", modelDir+modelFile);

                sc.EvaluateNoReturn("remove(list = objects())");
                sc.EvaluateNoReturn("gc()");
                sc.EvaluateNoReturn("gc()");
                
                sc.Close();
                
            }

            MARS mars = MARS.initFromModelFile(modelDir,modelFile);
            mars.m_modelFileName = modelDir+modelFile;
            return mars;
        }

        /// <summary>
        /// Example: coeffs {2, 0.5} with termIndices {1, 3} give 2*term0 + 0.5*term2.
        /// </summary>
        public double getRes(double[] input)
        {
            double result = 0;
            for (int i = 0; i < m_coeffs.Length; i++)
            {
                result += m_coeffs[i] * m_terms[m_termIndices[i] - 1].getTermRes(input);
            }
            return result;
        }

        public void deleteModelFile()
        {
            File.Delete(m_modelFileName);
        }
        public string getModelFileName()
        {
            return m_modelFileName;
        }
    }
}
