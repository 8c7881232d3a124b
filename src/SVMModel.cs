/*
 * Fits a support vector regression by writing the scaled training rows to a temporary
 * LIBSVM-format file and running the external svm-train on it. The scaling statistics are saved in
 * a second file beside the model. initFromTrainFile names the model file after the training file
 * and every setting, and trains only when that file is absent. Either way it ends in
 * initFromModelFile, which rebuilds the scaler from the statistics file and parses the kernel
 * parameters, rho, coefficients and support vectors from the model text. getRes then scales a row
 * with that scaler and evaluates the kernel expansion itself, so svm-train is needed only for
 * training.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MLearning
{
    /// <summary>
    /// Support vector regression trained by libsvm's svm-train; predictions are computed here from
    /// the support vectors of the model file. NU &gt;= 0 trains nu-SVR, a negative NU epsilon-SVR
    /// with epsilon W. The scaling statistics are saved beside the model file.
    /// </summary>
    public class SVMModel : GeneralModel
    {
        private string m_modelFileName;
        private Scaler m_scaler;
        private string m_kernel;
        private int m_degree;
        /// <summary>
        /// Kernel parameters and rho as read from the model file header; any of them the file lacks
        /// stays 0.
        /// </summary>
        private double m_gamma, m_coef0, m_rho;
        private double[] m_coefs;
        /// <summary>
        /// Support vector i pairs with m_coefs[i]; each vector is indexed by libsvm feature number,
        /// and slot 0 is unused.
        /// </summary>
        private double[][] m_svs;

        private static string statsFileName(string modelFileName)
        {
            return modelFileName + ".scale.txt";
        }

        private static string num(double val)
        {
            return val.ToString("R", CultureInfo.InvariantCulture);
        }

        public static SVMModel initFromTrainFile(string trainDir, string trainFile, string modelDir, Model model)
        {
            // Every setting goes into the name, so changing any of them gives another file instead
            // of reusing a model trained otherwise. For example, T=2, D=3, G=0.5, R=0, C=1,
            // NU=0.5, W=0.1 and Mean0STD1 scaling on train.txt give
            // SVM#train.txt#T2D3G0.5R0C1NU0.5W0.1ScaleMean0STD1.txt, with numbers written in the
            // current culture.
            string settings = "T" + model.T + "D" + model.D + "G" + model.G + "R" + model.R + "C" + model.C +
                              "NU" + model.NU + "W" + model.W + "Scale" + model.scale;
            string modelFile = "SVM#" + trainFile + "#" + settings + ".txt";
            // An existing model file is taken as already trained, and its statistics file must
            // also be there, because initFromModelFile reads both.
            if (!File.Exists(modelDir + modelFile))
            {
                double[,] data = Utils.dataFileToArr(trainDir + trainFile, ref model);
                double[] means = null, vars = null, mins = null, maxs = null;
                // The four ref arrays come back with the per-column statistics used for scaling;
                // they are written out after training so that a reload scales inputs the same way.
                double[,] scaled = Utils.scaleDataArr(data, model.scale, ref means, ref vars, ref mins, ref maxs, -1, 1);
                string scratchFile = Path.GetTempFileName();
                try
                {
                    Utils.writeFile(scratchFile, scaled, FileFormat.LIB_SVM);
                    ProcessStartInfo psi = new ProcessStartInfo("svm-train");
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    // -s 4 selects nu-SVR with -n NU, and -s 3 selects epsilon-SVR with -p W; for
                    // NU=-1 and W=0.1 the arguments read -s 3 ... -p 0.1. -t, -d, -g, -r and -c
                    // carry kernel type, degree, gamma, coef0 and cost, and -q silences progress
                    // output.
                    string[] args = { "-q", "-s", model.NU >= 0 ? "4" : "3", "-t", model.T.ToString(CultureInfo.InvariantCulture),
                                      "-d", model.D.ToString(CultureInfo.InvariantCulture), "-g", num(model.G), "-r", num(model.R),
                                      "-c", num(model.C), model.NU >= 0 ? "-n" : "-p", num(model.NU >= 0 ? model.NU : model.W),
                                      scratchFile, modelDir + modelFile };
                    // ArgumentList passes each argument as one item, so paths containing spaces or
                    // # need no quoting.
                    foreach (string arg in args)
                        psi.ArgumentList.Add(arg);
                    using (Process p = Process.Start(psi))
                    {
                        // Stderr is drained in the background while stdout is read to the end;
                        // reading one pipe after the other could block if the process filled the
                        // unread one.
                        var stderr = p.StandardError.ReadToEndAsync();
                        string stdout = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                        if (p.ExitCode != 0)
                        {
                            // A partial model file would otherwise pass the File.Exists test next
                            // time and be loaded as trained.
                            File.Delete(modelDir + modelFile);
                            throw new Exception("svm-train failed for " + model.ToString2() + ": " + stdout + stderr.Result);
                        }
                    }
                }
                finally
                {
                    // The scratch data file is removed on success and on failure alike.
                    File.Delete(scratchFile);
                }
                // Written only after svm-train succeeded: one line each for mins, maxs, means and
                // vars, in that order. The R format lets the values parse back to the same
                // doubles.
                StreamWriter sw = new StreamWriter(statsFileName(modelDir + modelFile), false);
                foreach (double[] stats in new double[][] { mins, maxs, means, vars })
                    sw.WriteLine(string.Join(" ", Array.ConvertAll(stats, num)));
                sw.Close();
            }
            return initFromModelFile(modelDir, modelFile, model);
        }

        public static SVMModel initFromModelFile(string modelDir, string modelFile, Model model)
        {
            SVMModel svm = new SVMModel();
            svm.m_modelFileName = modelDir + modelFile;

            string[] statLines = File.ReadAllLines(statsFileName(svm.m_modelFileName));
            // The lines are taken as mins, maxs, means and vars, the order they were written in,
            // and handed to Scaler in that order with the same -1 to 1 range used in training.
            double[][] stats = new double[4][];
            for (int i = 0; i < stats.Length; i++)
                stats[i] = Array.ConvertAll(statLines[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                                            s => double.Parse(s, CultureInfo.InvariantCulture));
            svm.m_scaler = new Scaler(model.scale, stats[0], stats[1], stats[2], stats[3], -1, 1);

            List<double> coefs = new List<double>();
            List<double[]> svs = new List<double[]>();
            // Header lines before the line SV set the kernel fields, and header keys not listed
            // below are skipped. After SV, each line is a coefficient followed by index:value
            // pairs.
            bool inSVs = false;
            foreach (string line in File.ReadLines(svm.m_modelFileName))
            {
                string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                if (inSVs)
                {
                    coefs.Add(double.Parse(parts[0], CultureInfo.InvariantCulture));
                    int maxIndex = 0;
                    for (int i = 1; i < parts.Length; i++)
                        maxIndex = Math.Max(maxIndex, int.Parse(parts[i].Split(':')[0], CultureInfo.InvariantCulture));
                    double[] sv = new double[maxIndex + 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        string[] pair = parts[i].Split(':');
                        sv[int.Parse(pair[0], CultureInfo.InvariantCulture)] = double.Parse(pair[1], CultureInfo.InvariantCulture);
                    }
                    svs.Add(sv);
                }
                else if (parts[0] == "SV")
                    inSVs = true;
                else if (parts[0] == "kernel_type")
                    svm.m_kernel = parts[1];
                else if (parts[0] == "degree")
                    svm.m_degree = int.Parse(parts[1], CultureInfo.InvariantCulture);
                else if (parts[0] == "gamma")
                    svm.m_gamma = double.Parse(parts[1], CultureInfo.InvariantCulture);
                else if (parts[0] == "coef0")
                    svm.m_coef0 = double.Parse(parts[1], CultureInfo.InvariantCulture);
                else if (parts[0] == "rho")
                    svm.m_rho = double.Parse(parts[1], CultureInfo.InvariantCulture);
            }
            svm.m_coefs = coefs.ToArray();
            svm.m_svs = svs.ToArray();
            return svm;
        }

        /// <summary>
        /// sum_i coef_i * K(sv_i, x) - rho on the scaled row; x[j] pairs with libsvm index j, and
        /// indices missing on either side count as 0.
        /// </summary>
        public double getRes(double[] input)
        {
            // The input is scaled with the training statistics before any kernel is evaluated.
            double[] x = m_scaler.scaleInput(input);
            // The result starts at -rho and adds each support vector's weighted kernel value.
            double res = -m_rho;
            for (int i = 0; i < m_svs.Length; i++)
            {
                double[] sv = m_svs[i];
                double dot = 0, dist = 0;
                // The loop starts at 1 because libsvm indices start at 1, so position 0 of both
                // arrays is ignored, and the shorter array counts as 0 beyond its end. Dot product
                // and squared distance come from one pass: sv [0,1,2] and x [0,3] give dot 3 and
                // dist 4+4=8.
                for (int j = 1; j < Math.Max(sv.Length, x.Length); j++)
                {
                    double u = j < sv.Length ? sv[j] : 0;
                    double v = j < x.Length ? x[j] : 0;
                    dot += u * v;
                    dist += (u - v) * (u - v);
                }
                // The linear kernel, and any kernel name not matched below, uses the plain dot
                // product.
                double k = dot;
                if (m_kernel == "polynomial")
                    k = Math.Pow(m_gamma * dot + m_coef0, m_degree);
                else if (m_kernel == "rbf")
                    k = Math.Exp(-m_gamma * dist);
                else if (m_kernel == "sigmoid")
                    k = Math.Tanh(m_gamma * dot + m_coef0);
                res += m_coefs[i] * k;
            }
            return res;
        }

        public string getModelFileName()
        {
            return m_modelFileName;
        }

        public void deleteModelFile()
        {
            // Both files go, so a later initFromTrainFile with the same settings trains again.
            File.Delete(m_modelFileName);
            File.Delete(statsFileName(m_modelFileName));
        }
    }
}
