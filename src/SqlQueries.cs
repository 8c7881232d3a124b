using STATCONNECTORSRVLib;

namespace SqlQueries
{
    /// <summary>
    /// Exports models fitted in R to the text layouts that the MLearning loaders read. Every
    /// number is written at full precision, space-separated, with no trailing space.
    /// </summary>
    public class SqlQueries
    {
        // Pastes an R numeric vector into one line.
        private static string line(string rVector)
        {
            return "paste(sprintf('%.17g', " + rVector + "), collapse = ' ')";
        }

        private static string rString(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Three lines, as RidgeRegression.toFile writes them: coefficients (intercept first), the
        /// feature means and the feature variances.
        /// </summary>
        public static void ridgeRegressionR2Text(StatConnector sc, string model, string path)
        {
            sc.EvaluateNoReturn("writeLines(c(" + line("coef(" + model + ")") + ", " + line(model + "$xm") + ", " +
                                line(model + "$scales^2") + "), " + rString(path) + ")");
        }

        /// <summary>
        /// The intercept on line 1, then four lines a tree (split variable, split value or leaf
        /// value, left child, right child), as the BoostedTree(modelDir, fileName, treeNum)
        /// constructor reads them.
        /// </summary>
        public static void bstTreeR2Text(StatConnector sc, string model, string path, int numOfTrees)
        {
            sc.EvaluateNoReturn("local({lines <- sprintf('%.17g', " + model + "$initF); for (k in seq_len(" + numOfTrees + ")) {" +
                                "t <- pretty.gbm.tree(" + model + ", i.tree = k); lines <- c(lines, " + line("t$SplitVar") + ", " +
                                line("t$SplitCodePred") + ", " + line("t$LeftNode") + ", " + line("t$RightNode") + ")}; " +
                                "writeLines(lines, " + rString(path) + ")})");
        }

        /// <summary>
        /// Four lines a tree (split variable, split point or prediction at leaves, left child,
        /// right child; all 0-based, -1 at leaves), as RTree.getRTreeEnsemble reads them.
        /// </summary>
        public static void randomForestR2Text(StatConnector sc, string model, string path, int numOfTrees)
        {
            sc.EvaluateNoReturn("local({lines <- character(0); for (k in seq_len(" + numOfTrees + ")) {" +
                                "g <- getTree(" + model + ", k); leaf <- g[, 'status'] == -1; lines <- c(lines, " +
                                line("g[, 'split var'] - 1") + ", " + line("ifelse(leaf, g[, 'prediction'], g[, 'split point'])") + ", " +
                                line("g[, 'left daughter'] - 1") + ", " + line("g[, 'right daughter'] - 1") + ")}; " +
                                "writeLines(lines, " + rString(path) + ")})");
        }

        /// <summary>
        /// Every row of the cuts, a line "#", every row of the factors, a line "#", the
        /// coefficients on one line and the selected terms on one line, as MARS.initFromModelFile
        /// reads them.
        /// </summary>
        public static void MARSR2Text(StatConnector sc, string model, string path)
        {
            string rows = "function(r) " + line("r");
            sc.EvaluateNoReturn("writeLines(c(apply(" + model + "$cuts, 1, " + rows + "), '#', apply(" + model + "$factor, 1, " + rows +
                                "), '#', " + line(model + "$coefficients[, 1]") + ", " + line(model + "$selected.terms") + "), " +
                                rString(path) + ")");
        }
    }
}
