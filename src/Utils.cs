/*
 * Reads whitespace-separated numeric data files into arrays, scales feature columns, draws index
 * subsets, and computes sums, squared deviations, inner products and correlations over index
 * ranges. In every data layout here the first field of a line (column 0) is carried apart from the
 * feature columns after it, which are the only ones scaled. The scaling methods compute
 * per-feature means, population variances, minimums and maximums and hand them back through ref
 * arrays, and scaleInput applies the same transforms to one row given such statistics.
 * initParamPCRAndData loads or builds cached PCR parameters, standardizes the training file with
 * them, projects it onto m_V and returns feature-major jagged data. The range helpers read
 * Y[valid[i]] for i in the half-open span [min, max).
 */
using System;
using System.Collections;
using System.IO;

using ILNumerics;
using ILNumerics.Misc;
using ILNumerics.BuiltInFunctions;

using DotNumerics.LinearAlgebra;


namespace MLearning {

    /// <summary>
    /// Pairs a tree count with an internal-node count; the constructor takes the node count as int
    /// and stores it in a double field.
    /// </summary>
    public struct GroveData {
        public int m_numOfTrees;
        public double m_internalNodes;                
        public GroveData(int numOfTrees, int internalNodes){
            m_numOfTrees = numOfTrees;
            m_internalNodes = internalNodes;
        }
    }

    

    public class Utils {



        /// <summary>
        /// Methods that test this print progress only when it is positive; scaleDataArrByFile
        /// prints its column and row counters whatever the value.
        /// </summary>
        public static int verbosity = 3; // 0 - no output





        /// <summary>
        /// Draws k distinct indices from 0..n-1 by a partial Fisher-Yates shuffle: each pick takes
        /// from the first n-i pool slots, then the last live slot is moved into the picked one.
        /// Example n=4: pick 1 gives pool [0,3,2,3], and the next pick uses only slots 0..2. k must
        /// not exceed n; the same seed gives the same subset.
        /// </summary>
        public static int[] getSubSet(int k, int n, int seed) {
            int[] retVal = new int[k];
            int[] pool = new int[n];
            for (int i = 0; i < pool.Length; i++) {
                pool[i] = i;
            }
            Random rand = new Random(seed);
            for (int i = 0; i < retVal.Length; i++) {
                int curPick = rand.Next(n - i);
                retVal[i] = pool[curPick];
                pool[curPick] = pool[n - i - 1];
            }            
            return retVal;
        }

        /// <summary>
        /// Draws k indices from 0..n-1 independently, so duplicates can occur, as in a bootstrap
        /// sample; the same seed repeats the draw.
        /// </summary>
        public static int[] getSubSetWithReplace(int k, int n, int seed) {
            int[] retVal = new int[k];
            Random rand = new Random(seed);
            for (int i = 0; i < retVal.Length; i++) {
                int curPick = rand.Next(n);
                retVal[i] = curPick;
            }
            return retVal;
        }



        /// <summary>
        /// Takes the width from arr[0], so every row must have at least that length and arr must
        /// hold at least one row.
        /// </summary>
        public static double[][] getTranspose(double[][] arr) {
            double[][] retVal = new double[arr[0].Length][];
            for (int i = 0; i < retVal.Length; i++) {
                retVal[i] = new double[arr.Length];
            }
            for (int rowIndex = 0; rowIndex < arr.Length; rowIndex++) {
                for (int columnIndex = 0; columnIndex < arr[0].Length; columnIndex++) {
                    retVal[columnIndex][rowIndex] = arr[rowIndex][columnIndex];
                }
            }
            return retVal;
        }



        /// <summary>
        /// Reads the file twice: the first pass counts lines and takes the field count from the
        /// first line, the second fills a column-major result where retVal[field][line] holds each
        /// value.
        /// </summary>
        public static double[][] dataFileToJaggedArr(String trainFile) {
            StreamReader sr = new StreamReader(trainFile);
            char[] charSeperators = new char[2] { ' ', '\t' };
            int numOfRows = 0,
                numOfCols = -1;
            if (verbosity > 0)
                Console.Write("reading num of rows");
            while ( sr.Peek() != -1 ){                     
                String line = sr.ReadLine();
                if ( numOfRows == 0 ) {
                    String[] seperatedLine = line.Split(charSeperators);
                    // numOfCols counts the fields after the first, so the array gets numOfCols + 1
                    // columns including field 0.
                    numOfCols = seperatedLine.Length - 1;
                }
                numOfRows++;
            }
            sr.Close();
            sr.Dispose();
            double[][] retVal = new double[numOfCols + 1][];            
            for (int i = 0; i < retVal.Length; i++) {
                retVal[i] = new double[numOfRows];
            }
            sr = new StreamReader(trainFile);
            numOfRows = 0;            
            while (sr.Peek() != -1) {
                if ( ( numOfRows % 1000 ) == 0 && verbosity > 0 ) {
                    Console.WriteLine("reading row " + numOfRows);
                }
                String line = sr.ReadLine();
                String[] seperatedLine = line.Split(charSeperators);                
                // A line with more fields than the first line indexes past the allocated columns.
                for (int j = 0; j < seperatedLine.Length; j++) {
                    retVal[j][numOfRows] = Convert.ToDouble(seperatedLine[j]);
                }
                numOfRows ++;
            }
            sr.Close();
            sr.Dispose();
            return retVal;
        }


        



        /// <summary>
        /// Returns a new matrix with column 0 copied unchanged and columns 1.. scaled; statistics
        /// arrays are indexed by column - 1 and replace whatever the caller passed in.
        /// </summary>
        public static double[,] scaleDataArr(double[,] data, Scale scale,
                                              ref double[] means, ref double[] vars, ref double[] mins, ref double[] maxs,
                                              double lower, double upper) {

            if ( verbosity > 0 )
                Console.WriteLine("scaling data");

            means = new double[data.GetLength(1) - 1];
            vars = new double[data.GetLength(1) - 1];
            mins = new double[data.GetLength(1) - 1];
            maxs = new double[data.GetLength(1) - 1];
            // The min and max sentinels are overwritten by the first row's values in the pass
            // below.
            for (int i = 0; i < means.Length; i++) {
                means[i] = 0;
                vars[i] = 0;
                maxs[i] = -999999999;
                mins[i] = +999999999;
            }
            if (verbosity > 0)
                Console.WriteLine("calculating means and vars");
            for (int rowIndex = 0; rowIndex < data.GetLength(0); rowIndex++) {
                for (int columnIndex = 1; columnIndex < data.GetLength(1); columnIndex++) {
                    means[columnIndex - 1] += data[rowIndex, columnIndex];
                    if (data[rowIndex, columnIndex] < mins[columnIndex - 1])
                        mins[columnIndex - 1] = data[rowIndex, columnIndex];
                    if (data[rowIndex, columnIndex] > maxs[columnIndex - 1])
                        maxs[columnIndex - 1] = data[rowIndex, columnIndex];
                }
            }
            // Means and, below, variances divide by the row count, giving population statistics;
            // zero rows give 0/0 = NaN.
            for (int i = 0; i < means.Length; i++) {
                means[i] /= data.GetLength(0);
            }
            for (int rowIndex = 0; rowIndex < data.GetLength(0); rowIndex++) {
                for (int columnIndex = 1; columnIndex < data.GetLength(1); columnIndex++) {
                    vars[columnIndex - 1] += Math.Pow((data[rowIndex, columnIndex] - means[columnIndex - 1]), 2);
                }
            }
            for (int i = 0; i < vars.Length; i++) {
                vars[i] /= data.GetLength(0);
            }
            double[,] retVal = new double[data.GetLength(0), data.GetLength(1)];            
            if ( verbosity > 0 )
                Console.WriteLine("scaling");
            for (int rowIndex = 0; rowIndex < retVal.GetLength(0); rowIndex++) {
                retVal[rowIndex, 0] = data[rowIndex, 0];
                for (int columnIndex = 1; columnIndex < retVal.GetLength(1); columnIndex++) {
                    if (scale == Scale.True) {
                        // A constant column has max == min; lowering min by 0.005 once (the gap is
                        // then 0.005, so the test fails on later rows) maps every value to upper,
                        // and the lowered min reaches the caller through mins.
                        if (Math.Abs(mins[columnIndex - 1] - maxs[columnIndex - 1]) < 0.000000001)
                            mins[columnIndex - 1] = mins[columnIndex - 1] - 0.005;
                        // Linear map of [min, max] onto [lower, upper]. Example lower=-1, upper=1,
                        // min=2, max=6, value 5: -1 + 2*(5-2)/4 = 0.5.
                        retVal[rowIndex, columnIndex] = lower + (upper - lower) * (data[rowIndex, columnIndex] - mins[columnIndex - 1]) / (maxs[columnIndex - 1] - mins[columnIndex - 1]);
                    }
                    else if (scale == Scale.Mean0STD1) {
                        // A constant column has variance 0. Taking it as 1 maps every value to 0
                        // instead of NaN; the caller receives the 1 through vars.
                        if (vars[columnIndex - 1] == 0)
                            vars[columnIndex - 1] = 1;
                        retVal[rowIndex, columnIndex] = (data[rowIndex, columnIndex] - means[columnIndex - 1]) / Math.Sqrt(vars[columnIndex - 1]);
                    }
                    else if (scale == Scale.Mean0) {
                        retVal[rowIndex, columnIndex] = (data[rowIndex, columnIndex] - means[columnIndex - 1]);
                    }
                    else if (scale == Scale.False) {
                        retVal[rowIndex, columnIndex] = data[rowIndex, columnIndex];
                    }
                }
            }
            return retVal;
        }




        /// <summary>
        /// Computes the same statistics and scaling as scaleDataArr, but overwrites data in place,
        /// then flattens the feature columns into one array column by column via a temporary file
        /// and sets the caller's data reference to null.
        /// </summary>
        public static double[] scaleDataArrByFile(ref double[,] data, Scale scale,
                                              ref double[] means, ref double[] vars, ref double[] mins, ref double[] maxs,
                                              double lower, double upper) {

            if (verbosity > 0)
                Console.WriteLine("scaling data");

            means = new double[data.GetLength(1) - 1];
            vars = new double[data.GetLength(1) - 1];
            mins = new double[data.GetLength(1) - 1];
            maxs = new double[data.GetLength(1) - 1];
            for (int i = 0; i < means.Length; i++) {
                means[i] = 0;
                vars[i] = 0;
                maxs[i] = -999999999;
                mins[i] = +999999999;
            }
            if (verbosity > 0)
                Console.WriteLine("calculating means and vars");
            for (int rowIndex = 0; rowIndex < data.GetLength(0); rowIndex++) {
                for (int columnIndex = 1; columnIndex < data.GetLength(1); columnIndex++) {
                    means[columnIndex - 1] += data[rowIndex, columnIndex];
                    if (data[rowIndex, columnIndex] < mins[columnIndex - 1])
                        mins[columnIndex - 1] = data[rowIndex, columnIndex];
                    if (data[rowIndex, columnIndex] > maxs[columnIndex - 1])
                        maxs[columnIndex - 1] = data[rowIndex, columnIndex];
                }
            }
            for (int i = 0; i < means.Length; i++) {
                means[i] /= data.GetLength(0);
            }
            for (int rowIndex = 0; rowIndex < data.GetLength(0); rowIndex++) {
                for (int columnIndex = 1; columnIndex < data.GetLength(1); columnIndex++) {
                    vars[columnIndex - 1] += Math.Pow((data[rowIndex, columnIndex] - means[columnIndex - 1]), 2);
                }
            }
            for (int i = 0; i < vars.Length; i++) {
                vars[i] /= data.GetLength(0);
            }            
            if (verbosity > 0)
                Console.WriteLine("scaling");
            for (int rowIndex = 0; rowIndex < data.GetLength(0); rowIndex++) {                
                for (int columnIndex = 1; columnIndex < data.GetLength(1); columnIndex++) {
                    if (scale == Scale.True) {
                        if (Math.Abs(mins[columnIndex - 1] - maxs[columnIndex - 1]) < 0.000000001)
                            mins[columnIndex - 1] = mins[columnIndex - 1] - 0.005;
                        data[rowIndex, columnIndex] = lower + (upper - lower) * (data[rowIndex, columnIndex] - mins[columnIndex - 1]) / (maxs[columnIndex - 1] - mins[columnIndex - 1]);
                    }
                    else if (scale == Scale.Mean0STD1) {
                        if (vars[columnIndex - 1] == 0)
                            vars[columnIndex - 1] = 1;
                        data[rowIndex, columnIndex] = (data[rowIndex, columnIndex] - means[columnIndex - 1]) / Math.Sqrt(vars[columnIndex - 1]);
                    }
                    else if (scale == Scale.Mean0) {
                        data[rowIndex, columnIndex] = (data[rowIndex, columnIndex] - means[columnIndex - 1]);
                    }
                    else if (scale == Scale.False) {
                        data[rowIndex, columnIndex] = data[rowIndex, columnIndex];
                    }
                }
            }
            // Column 0 is left out, so the flat result holds rows * (columns - 1) values.
            int ySize = data.GetLength(0) * (data.GetLength(1) - 1);
            // temp.txt is opened relative to the current directory, any existing file of that name
            // is overwritten, and it is deleted after reading.
            StreamWriter sw = new StreamWriter("temp.txt", false);
            Console.WriteLine();
            // Writing column by column puts feature c of row r at index (c - 1) * rows + r, the
            // same column-major order initParamPCRAndData builds for its ILArray.
            for (int columnIndex = 1; columnIndex < data.GetLength(1); columnIndex++) {
                Console.Write(columnIndex + " ");
                for (int rowIndex = 0; rowIndex < data.GetLength(0); rowIndex++) {
                    sw.WriteLine(data[rowIndex, columnIndex]);
                }
            }
            Console.WriteLine();
            sw.Flush();
            sw.Close();
            sw.Dispose();
            // Because data is passed by ref, this clears the caller's reference, so the collection
            // below can reclaim the matrix while the flat array is filled, unless other references
            // to it remain.
            data = null;                        
            System.GC.Collect();            
            double[] retVal = new double[ySize];
            StreamReader sr = File.OpenText("temp.txt");
            int index = 0;
            while ( sr.Peek() != -1 ) {
                if ( index % 1000000 == 0 )
                    Console.WriteLine(index);

                retVal[index] = Convert.ToDouble(sr.ReadLine().Trim());
                index++;
            }
            sr.Close();
            sr.Dispose();            
            File.Delete("temp.txt");
            return retVal;
        }




        /// <summary>
        /// Reads the file twice: the first pass counts lines and stores the first line's field
        /// count minus one in model.numOfExplainingParams; the second fills a row-major [sample,
        /// field] matrix with field 0 in column 0.
        /// </summary>
        public static double[,] dataFileToArr(String file, ref Model model) {
            if (verbosity > 0)
                Console.WriteLine("reading data from file");
            StreamReader sr = File.OpenText(file);
            int numOfSamples = 0;
            int countOfParams = -1;
            while (sr.Peek() != -1) {
                if (numOfSamples == 0) {
                    String line = sr.ReadLine();
                    char[] charSeperators = new char[2] { ' ', '\t' };
                    String[] seperatedLine = line.Split(charSeperators);
                    countOfParams = seperatedLine.Length - 1;
                }
                else {
                    sr.ReadLine();
                }
                numOfSamples++;
            }
            model.numOfExplainingParams = countOfParams;
            sr.Close();
            sr.Dispose();
            int index = 0;
            double[,] retVal = new double[numOfSamples, countOfParams + 1];
            sr = File.OpenText(file);
            while (sr.Peek() != -1) {
                if ((index % 1000 == 0) && verbosity > 0) {
                    Console.WriteLine("reading row " + index);
                }
                String line = sr.ReadLine();
                char[] charSeperators = new char[2] { ' ', '\t' };
                String[] seperatedLine = line.Split(charSeperators);
                retVal[index, 0] = Convert.ToDouble(seperatedLine[0]);
                // Only as many fields as the first line had are read; extra fields are ignored and
                // a shorter line throws IndexOutOfRangeException.
                for (int i = 1; i < countOfParams + 1; i++) {
                    retVal[index, i] = Convert.ToDouble(seperatedLine[i]);
                }
                index++;
            }
            sr.Close();
            sr.Dispose();
            return retVal;
        }




        public static PCR initParamPCRAndData(Model pcrModel, bool useOriginal, 
                                             String modelDir, String trainDir, String trainFileName, ref double[][] data){
            String dir = modelDir;
            // The cache file name joins the training file name with D, W and the scale setting, so
            // a change to any of them selects a different file; dir and name are concatenated
            // directly, so modelDir must end with a path separator.
            String paramFileName = "PCRParam#" + trainFileName + "#" + "D" + pcrModel.D +
                                                                    "W" + pcrModel.W +
                                                                    "Scale" + pcrModel.scale +
                                                                    ".txt";
            double[] tempMat = new double[1];            
            System.GC.Collect();

            PCR param = null;
            // With no cached file the PCR is built from the training data and written out;
            // otherwise it is loaded from that file.
            if (!File.Exists(dir + paramFileName)) {                
                param = new PCR(trainDir, trainFileName, pcrModel, tempMat);
                param.toFile3(dir + paramFileName);
            }
            else {
                param = PCR.initFromModelFile3(dir, paramFileName);
            }

            System.GC.Collect();

            // Passing pcrModel by ref also lets dataFileToArr set its numOfExplainingParams.
            double[,] tempData = Utils.dataFileToArr(trainDir + trainFileName, ref pcrModel);
            double[] inputData = new double[tempData.GetLength(0) * (tempData.GetLength(1) - 1)];
            int inputIndex = 0;
            // Features are standardized with the PCR's stored means and variances, whatever the
            // model's scale setting, and laid out column-major so the ILArray below is rows x
            // features.
            for (int i = 1; i < tempData.GetLength(1); i++) {
                for (int j = 0; j < tempData.GetLength(0); j++) {
                    inputData[inputIndex++] = (tempData[j, i] - param.m_means[i - 1]) / Math.Sqrt(param.m_vars[i - 1]);
                }
            }
            int[] dimArr = new int[2] { tempData.GetLength(0), tempData.GetLength(1) - 1 };
            ILDimension dim = new ILDimension(dimArr);
            ILArray<double> projected = new ILArray<double>(inputData, dim);
            // Multiplying rows x features by m_V yields rows x components, one projected value per
            // sample and component.
            projected = ILMath.multiply(projected, param.m_V);
            int minIndivIndex = 0;
            int maxIndivIndex = projected.Dimensions[1];            
            // With useOriginal the unscaled features fill slots 1..f before the components.
            // Example f=3 features, p=2 components: data has 6 entries, data[1..3] original
            // features, data[4] and data[5] components 0 and 1; without it data has 3 entries.
            if (useOriginal) {
                minIndivIndex = tempData.GetLength(1) - 1;
                maxIndivIndex = minIndivIndex + projected.Dimensions[1];                
            }            
            // Every returned array is feature-major: data[0] holds column 0 of the file and each
            // later entry holds one feature or component across all samples.
            data = new double[maxIndivIndex + 1][];
            for (int i = 0; i < data.Length; i++) {
                data[i] = new double[projected.Dimensions[0]];
            }                       
            for (int k = 0; k < data[0].Length; k++) {                
                data[0][k] = tempData[k, 0];
            }            
            for (int i = 1; i < data.Length; i++) {                
                for (int j = 0; j < data[i].Length; j++) {
                    if (i - 1 < minIndivIndex) {                        
                        data[i][j] = tempData[j, i];
                    }
                    else {                        
                        // i - 1 - minIndivIndex selects the projected column, which starts at 0
                        // right after the original features.
                        data[i][j] = projected.GetValue(new int[2] { j, i - 1 - minIndivIndex });
                    }
                }
            }            
            tempData = null;
            projected = null;
            System.GC.Collect();
            return param;
        }



        public static double[] getRelevantInput(double[] input, PCR pcr, int pcrFlag) { 
            // pcrFlag > 0 adds the PCR output to the input, pcrFlag < 0 uses the PCR output alone
            double[] retVal = input;
            if (pcrFlag != 0) {
                double[] pcrOutput = pcr.getParams(input);
                if (pcrFlag > 0) {
                    // The result is input followed by the PCR output without its element 0.
                    // Example input length 4, output length 3: length 6, retVal[4] = pcrOutput[1],
                    // retVal[5] = pcrOutput[2].
                    retVal = new double[input.Length + pcrOutput.Length - 1];
                    for (int i = 0; i < input.Length; i++) {
                        retVal[i] = input[i];
                    }
                    for (int i = input.Length; i < retVal.Length; i++) {
                        retVal[i] = pcrOutput[i - input.Length + 1];
                    }
                }
                else {
                    // Here element 0 of the PCR output is kept.
                    retVal = new double[pcrOutput.Length];
                    for (int i = 0; i < pcrOutput.Length; i++) {
                        retVal[i] = pcrOutput[i];
                    }
                }
            }
            // With pcrFlag 0 the same input array is returned, not a copy, and pcr is never used,
            // so it may be null.
            return retVal;
        }





        /// <summary>
        /// Writes one line per row, overwriting the file: column 0 unrounded, then each other
        /// column rounded to 8 decimals. LIB_SVM writes j:value with j the column index, so
        /// features are numbered from 1; a format matching none of the three branches writes only
        /// column 0.
        /// </summary>
        public static void writeFile(String fileName, double[,] data, FileFormat format) {            
            StreamWriter sw = new StreamWriter(fileName, false);
            for (int i = 0; i < data.GetLength(0); i++) {
                String line = data[i, 0].ToString();
                for (int j = 1; j < data.GetLength(1); j++) {
                    double val = Math.Round(data[i, j], 8);
                    if (format == FileFormat.LIB_SVM)
                        line = line + " " + j + ":" + val;
                    else if (format == FileFormat.REGULAR)
                        line = line + " " + val;
                    else if (format == FileFormat.TAB_SPACE)
                        line = line + "\t" + val;
                }
                sw.WriteLine(line);
            }
            sw.Flush();
            sw.Close();
            sw.Dispose();
        }




        /// <summary>
        /// Scales input[1..] using statistics indexed from 0, so statistic i applies to input[i +
        /// 1]; limits[i, 0] is the minimum and limits[i, 1] the maximum.
        /// </summary>
        public static double[] scaleInput(double[] input, Scale scale,
                                          double lower, double upper, 
                                          double[,] limits, double[] means, double[] vars) {
            // retVal[0] is never assigned, so the result always has 0 in slot 0 whatever input[0]
            // held.
            double[] retVal = new double[input.Length];
            for (int i = 0; i < retVal.Length - 1; i++) {
                // No constant-column adjustment happens here; a zero range or variance is avoided
                // only if the mins, maxs or vars passed in already carry the substitutes
                // scaleDataArr writes back.
                if (scale == Scale.True) {
                    double min = limits[i,0];
                    double max = limits[i,1];
                    retVal[i + 1] = lower + (upper - lower) * (input[i+1] - min) / (max-min);
                }
                if (scale == Scale.Mean0STD1) {
                    retVal[i + 1] = (input[i+1] - means[i]) / Math.Sqrt(vars[i]);
                }
                if (scale == Scale.Mean0) {
                    retVal[i + 1] = input[i+1] - means[i];
                }
                if (scale == Scale.False) {
                    retVal[i + 1] = input[i+1];
                }
            }
            return retVal;
        }


        /// <summary>
        /// Copies element by element into a new jagged array of the same shape.
        /// </summary>
        public static double[][] regArrToJagged(double[,] data) {
            double[][] retVal = new double[data.GetLength(0)][];
            for (int i = 0; i < retVal.Length; i++) {
                retVal[i] = new double[data.GetLength(1)];
            }
            for (int index1 = 0; index1 < data.GetLength(0); index1++) {
                for (int index2 = 0; index2 < data.GetLength(1); index2++) {
                    retVal[index1][index2] = data[index1,index2];
                }
            }
            return retVal;
        }


        public static double[,] jaggedArrToReg(double[][] data) {
            // The width comes from data[0]; longer rows are truncated and shorter ones throw
            // IndexOutOfRangeException.
            double[,] retVal = new double[data.Length, data[0].Length];
            for (int index1 = 0; index1 < retVal.GetLength(0); index1++) {
                for (int index2 = 0; index2 < retVal.GetLength(1); index2++) {
                    retVal[index1, index2] = data[index1][index2];
                }
            }
            return retVal;
        }

        /// <summary>
        /// Row r of the result is row valid[r] of data; repeated indices repeat rows.
        /// </summary>
        public static double[,] getSubData(double[,] data, int[] valid) {
            double[,] retVal = new double[valid.Length, data.GetLength(1)];
            for (int rowIndex = 0; rowIndex < retVal.GetLength(0); rowIndex++) {
                for (int colIndex = 0; colIndex < retVal.GetLength(1); colIndex++) {
                    retVal[rowIndex, colIndex] = data[valid[rowIndex], colIndex];
                }
            }
            return retVal;
        }


        /// <summary>
        /// Keeps the full width but zeroes every column whose index is not in validColumns.
        /// </summary>
        public static double[,] getSubData(double[,] data, int[] valid, ArrayList validColumns) {
            double[,] retVal = new double[valid.Length, data.GetLength(1)];
            for (int rowIndex = 0; rowIndex < retVal.GetLength(0); rowIndex++) {
                for (int colIndex = 0; colIndex < retVal.GetLength(1); colIndex++) {
                    // ArrayList.Contains compares with Equals on boxed values, so entries must be
                    // boxed int to match colIndex; the search is linear for each cell.
                    if (validColumns.Contains(colIndex)) { 
                        retVal[rowIndex, colIndex] = data[valid[rowIndex], colIndex];
                    }
                    else {
                        retVal[rowIndex, colIndex] = 0;
                    }
                }
            }
            return retVal;
        }


        /// <summary>
        /// Selects both rows and columns, compacting the result; column order follows validColumns.
        /// </summary>
        public static double[,] getRealSubData(double[,] data, int[] valid, int[] validColumns) {
            double[,] retVal = new double[valid.Length, validColumns.Length];
            for (int rowIndex = 0; rowIndex < retVal.GetLength(0); rowIndex++) {
                for (int colIndex = 0; colIndex < retVal.GetLength(1); colIndex++) {                    
                    retVal[rowIndex, colIndex] = data[valid[rowIndex], validColumns[colIndex]];
                }
            }
            return retVal;
        }


        /// <summary>
        /// Returns the sum of squared deviations from the range mean, not divided by the count.
        /// Example values 1, 2, 3: mean 2, result 2. An empty range gives a NaN mean and returns 0.
        /// </summary>
        public static double getMSE(double[] Y, int[] valid, int min, int max) {            
            double meanY = getYSum(Y, valid, min, max) / (max-min);
            double retVal = 0;
            for (int i = min; i < max; i++) {
                retVal += Math.Pow((meanY - Y[valid[i]]),2);
            }
            return retVal;
        }


        /// <summary>
        /// Sums Y over the range; with getYSES this gives the getMSE value as getYSES - getYSum^2 /
        /// (max - min).
        /// </summary>
        public static double getYSum(double[] Y,int[] valid,int min,int max) {
            double retVal = 0;
            for (int i = min; i < max; i++) {
                retVal += Y[valid[i]];
            }
            return retVal;
        }

        /// <summary>
        /// Sums the squares of Y over the range.
        /// </summary>
        public static double getYSES(double[] Y,int[] valid,int min,int max) {
            double retVal = 0;
            for (int i = min; i < max; i++) {
                retVal += Math.Pow(Y[valid[i]], 2);
            }
            return retVal;
        }



        /// <summary>
        /// Copies the range of both arrays into dense buffers before taking their dot product.
        /// </summary>
        public static double getIProd(double[] A,double[] B,int[] valid,int min,int max) {
            double[] A1 = new double[max - min];
            double[] B1 = new double[max - min];
            int sizeCounter = 0;
            for (int i = min; i < max; i++) {
                A1[sizeCounter] = A[valid[i]];
                B1[sizeCounter] = B[valid[i]];
                sizeCounter++;
            }
            DotNumerics.LinearAlgebra.Vector vecA = new DotNumerics.LinearAlgebra.Vector(A1);
            DotNumerics.LinearAlgebra.Vector vecB = new DotNumerics.LinearAlgebra.Vector(B1);
            return vecA.DotProduct(vecB);
        }

        /// <summary>
        /// Subtracting fixed means does not change a Pearson correlation, so the result is the same
        /// for any meanA and meanB.
        /// </summary>
        public static double getCorr(double[] A,double[] B,double meanA,double meanB,int[] valid,int min,int max) {
            double[] A1 = new double[max - min];
            double[] B1 = new double[max - min];
            int sizeCounter = 0;
            for (int i = min; i < max; i++) {
                A1[sizeCounter] = A[valid[i]]-meanA;
                B1[sizeCounter] = B[valid[i]]-meanB;
                sizeCounter++;
            }
            double retVal = dnAnalytics.Statistics.Correlation.Pearson(A1, B1);
            return retVal;
        }
        

        /// <summary>
        /// Computes the cosine of the two shifted vectors; it equals the Pearson correlation only
        /// when meanA and meanB are the means of the range. If either shifted vector is all zero
        /// the result is 0/0 = NaN.
        /// </summary>
        public static double getCorr2(double[] A, double[] B, double meanA, double meanB, int[] valid, int min, int max) {
            double[] A1 = new double[max - min];
            double[] B1 = new double[max - min];
            int sizeCounter = 0;
            for (int i = min; i < max; i++) {
                A1[sizeCounter] = A[valid[i]] - meanA;
                B1[sizeCounter] = B[valid[i]] - meanB;
                sizeCounter++;
            }
            DotNumerics.LinearAlgebra.Vector vecA = new DotNumerics.LinearAlgebra.Vector(A1);
            DotNumerics.LinearAlgebra.Vector vecB = new DotNumerics.LinearAlgebra.Vector(B1);
            double retVal = vecA.DotProduct(vecB) / (Math.Sqrt(vecA.DotProduct(vecA) * vecB.DotProduct(vecB)));
            return retVal;
        }

        /// <summary>
        /// Centers both whole arrays on their own means and returns their cosine, which is the
        /// Pearson correlation; the loop runs over A's length, so B must be at least as long.
        /// </summary>
        public static double getCorr2(double[] A, double[] B) {
            double meanA = dnAnalytics.Statistics.Statistics.Mean(A);
            double meanB = dnAnalytics.Statistics.Statistics.Mean(B);
            double[] A1 = new double[A.Length];
            double[] B1 = new double[B.Length];
            int sizeCounter = 0;
            for (int i = 0; i < A1.Length; i++) {
                A1[sizeCounter] = A[i] - meanA;
                B1[sizeCounter] = B[i] - meanB;
                sizeCounter++;
            }
            DotNumerics.LinearAlgebra.Vector vecA = new DotNumerics.LinearAlgebra.Vector(A1);
            DotNumerics.LinearAlgebra.Vector vecB = new DotNumerics.LinearAlgebra.Vector(B1);
            double retVal = vecA.DotProduct(vecB) / (Math.Sqrt(vecA.DotProduct(vecA) * vecB.DotProduct(vecB)));
            return retVal;
        }
    }
}
