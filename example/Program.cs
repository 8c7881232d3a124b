// Trains one learner through MyMachine and prints its model file and a prediction per test row.
// Usage: dotnet run --project example -- TOOL TRAIN_FILE MODEL_DIR/ TEST_FILE [T=.. C=.. W=.. G=.. R=.. D=.. NU=.. scale=..]
// TRAIN_FILE may be "dir/train.txt,valid.txt" (REG_TREE, UNIFIED): the files share the folder.
using System;
using System.Globalization;
using MLearning;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: TOOL TRAIN_FILE MODEL_DIR/ TEST_FILE [T=.. C=.. W=.. G=.. R=.. D=.. NU=.. scale=..]");
            return 1;
        }
        Utils.verbosity = 0;
        Model model = new Model();
        model.svm = (Tool)Enum.Parse(typeof(Tool), args[0]);
        for (int i = 4; i < args.Length; i++)
        {
            string[] kv = args[i].Split('=');
            double v = kv[0] == "scale" ? 0 : double.Parse(kv[1], CultureInfo.InvariantCulture);
            switch (kv[0])
            {
                case "T": model.T = (int)v; break;
                case "D": model.D = (int)v; break;
                case "C": model.C = v; break;
                case "W": model.W = v; break;
                case "G": model.G = v; break;
                case "R": model.R = v; break;
                case "NU": model.NU = v; break;
                case "scale": model.scale = (Scale)Enum.Parse(typeof(Scale), kv[1]); break;
                default: throw new ArgumentException("unknown setting " + kv[0]);
            }
        }
        int slash = args[1].LastIndexOf('/') + 1;
        MyMachine machine = MyMachine.initFromTrainFile(args[1].Substring(0, slash), args[1].Substring(slash), args[2], model);
        Console.WriteLine("model file: " + machine.getModelFileName());

        double[,] test = Utils.dataFileToArr(args[3], ref model);
        for (int i = 0; i < test.GetLength(0); i++)
        {
            double[] row = new double[test.GetLength(1)];
            for (int j = 0; j < row.Length; j++)
                row[j] = test[i, j];
            Console.WriteLine(row[0].ToString(CultureInfo.InvariantCulture) + " " + machine.getRes(row).ToString(CultureInfo.InvariantCulture));
        }
        return 0;
    }
}
