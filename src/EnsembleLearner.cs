/*
 * Contract for ensemble models: scoring an input between a minimum and maximum index, naming a
 * model file, and getting or setting a PCR flag and object.
 */
namespace MLearning
{
    public interface EnsembleLearner
    {
        double getRes(double[] input, int minIndex, int maxIndex);
        string getModelFileName();
        int getPCRFlag();
        void setPCRFlag(int flag);
        PCR getPCR();
    }
}
