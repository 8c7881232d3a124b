/*
 * Enumerations naming learner kinds, input file formats and scaling options; each starts at 0, so
 * later members take consecutive integer values.
 */
namespace MLearning
{
    public enum Tool { SVM_LIGHT = 0, MY_SVM, LIB_SVM, REGRESSION, AVERAGE, RAND,
                       UNIFIED, EIGEN, UNIFIED_QUAD, BST_TREE, LIB_SVM_BUG,
                       RAND_FOREST, RIDGE_REG, MY_RIDGE_REG, MARS, REG_TREE, MY_BST_TREE,
                       AG, MY_RAND_FOREST, MODEL_TREE, M5P, PCR, Zig }
    public enum FileFormat { REGULAR = 0, LIB_SVM, TAB_SPACE }
    public enum Scale {False = 0, True, Mean0STD1, Mean0 }
}
