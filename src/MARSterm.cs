/*
 * Evaluates one MARS term as a product of hinge functions over the input features.
 */
using System;

namespace MLearning
{
    public class MARSterm
    {
        //cuts and factors: -1: <,+1: >
        private double[] m_cuts;
        private int[] m_factors;

        public MARSterm(double[] cuts, int[] factors)
        {
            m_cuts = cuts;
            m_factors = factors;
        }
        /// <summary>
        /// Direction 1 multiplies by max(x-cut,0), other nonzero by max(cut-x,0), 0 skips the
        /// feature; all zeros give 1. Cuts {0.5,2}, directions {1,-1}, features 1.0, 3.0 give 0.
        /// </summary>
        public double getTermRes(double[] input)
        {
            double termRes = 1;
            for (int i = 0; i < m_cuts.Length; i++)
            {
                if (m_factors[i] != 0)
                {
                    if (m_factors[i] == 1)
                    {
                        termRes = termRes * Math.Max(input[i + 1] - m_cuts[i], 0);
                        //because 0th element in input is Y
                    }
                    else
                    {
                        termRes = termRes * Math.Max(m_cuts[i] - input[i + 1], 0);
                    }
                }
            }
            return termRes;
        }
    }
}
