using System;

namespace MLearning
{
    /// <summary>
    /// Rescales the features of one sample. Slot 0 holds the target and is copied unchanged, and
    /// feature i+1 uses statistics entry i, so the statistics arrays are one shorter than the
    /// input.
    /// </summary>
    public struct Scaler
    {
        // 0 - not scaled
        // 1 - true scale, 0-1
        // 2 - mean 0, std 1 scaling
        // 3 - mean 0 scaling

        private double[] m_mins;
        private double[] m_maxs;

        private double[] m_means;
        private double[] m_vars;

        private double m_lower;
        private double m_upper;

        private Scale m_scale;

        public Scaler(Scale scale, double[] mins, double[] maxs, double[] means, double[] vars,double lower,double upper)
        {
            m_mins = mins;
            m_maxs = maxs;
            m_means = means;
            m_vars = vars;
            m_lower = lower;
            m_upper = upper;
            m_scale = scale;
        }

        // scaling requires input variable at index 0
        // input is only the input of the regression, without the sample's output val (which is otherwise input[0]

        public double[] scaleInput(double[] input)
        {
            double[] ret = new double[input.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = input[i];
            }

            for (int i = 0; i < ret.Length - 1; i++)
            {
                // 1 - true scale, 0-1

                if (m_scale == Scale.True)
                {
                    // Maps min to lower and max to upper. For example, min 0, max 10 and the range
                    // [0, 1] map 5 to 0.5. A feature with max equal to min divides by zero.
                    ret[i + 1] = m_lower + (m_upper - m_lower) * (input[i + 1] - m_mins[i]) / (m_maxs[i] - m_mins[i]);
                }

                // 2 - mean 0, std 1 scaling
                if (m_scale == Scale.Mean0STD1)
                {
                    // z-score that uses the square root of the stored variance. A variance of zero
                    // divides by zero.
                    ret[i + 1] = (input[i + 1] - m_means[i]) / Math.Sqrt(m_vars[i]);
                }

                // 3 - mean 0 scaling
                if (m_scale == Scale.Mean0)
                {
                    ret[i + 1] = input[i + 1] - m_means[i];
                }
            }

            return ret;
        }
    }
}
