/*
 * Contract for a single model that scores an input array and handles a model file.
 */
namespace MLearning
{
    public interface GeneralModel
    {
        double getRes(double[] input);
        string getModelFileName();
        void deleteModelFile();
    }
}
