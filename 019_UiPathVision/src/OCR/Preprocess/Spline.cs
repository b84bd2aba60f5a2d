/*
 * Precomputes cubic interpolation weights for evenly spaced positions between the middle two
 * points of a four-point window and evaluates samples with them; LegacyPreprocessor.Scale sets the
 * sample count to its factor, then calls SplineVector4 for every output sample. The four weights
 * at any position sum to 1, so a constant window is reproduced; at the midpoint they are -0.075,
 * 0.575, 0.575 and -0.075, so window values 0, 0, 100, 100 give 57.5.
 */
namespace UiPath.Vision.OCR.Preprocess
{
    internal class Spline
    {
        private const double SPLINE_CONST = -0.6;

        private double[] _pFactors;
        private int _nSamples; // number of samples, excluding the i=0 case
        
        internal Spline()
        {
            _pFactors = null;
            _nSamples = 0;
        }
        
        /// <summary>
        /// Counts below 2 return and leave the state as it was; for n samples, the weights for t =
        /// i / n, i = 1..n-1, are stored four per position from index 4 * (i - 1), so n = 4 stores
        /// 12 weights for t = 0.25, 0.5 and 0.75.
        /// </summary>
        internal void SetNumSamples(int nSamples)
        {
            if (nSamples < 2)
            {
                return;
            }

            _pFactors = null;
            _nSamples = nSamples - 1;
            _pFactors = new double[_nSamples * 4];
            
            int k = 0;
            for (int i = 1; i < nSamples; i++)
            {
                double dTIdx = ((double)i) / ((double)nSamples);

                _pFactors[k] = Spline.Poly3(dTIdx);
                _pFactors[k + 1] = Spline.Poly2(dTIdx);
                _pFactors[k + 2] = Spline.Poly1(dTIdx);
                _pFactors[k + 3] = Spline.Poly0(dTIdx);

                k += 4;
            }
        }

        /// compute the i'th value 
        internal double SplineVector4(int nSampleIdx, double[] pVect, int startIndex)
        {
            // Sample 0 lies exactly on the second window point, so that value is returned without
            // weighting.
            if (nSampleIdx == 0) 
            {
                return pVect[startIndex + 1];
            }

            // The stored order Poly3, Poly2, Poly1, Poly0 pairs with pVect[startIndex] through
            // pVect[startIndex + 3].
            return Spline.Dot4(_pFactors, 4 * (nSampleIdx - 1), pVect, startIndex);
        }                        
        

        private static double Poly0(double t)
        {
            return SPLINE_CONST * t * t * (1.0f - t);
        }

        private static double Poly1(double t)
        {
            double t2 = t * t;
            return -1.4 * t2 * t + 1.8 * t2 - SPLINE_CONST * t;
        }

        private static double Poly2(double t)
        {
            double t2 = t * t;
            return 1.4 * t2 * t - 2.4 * t2 + 1.0f;
        }

        private static double Poly3(double t)
        {
            return SPLINE_CONST * t * (t * t - t - t + 1.0f);
        }


        private static double Dot4(double[] v1, int startV1, double[] v2, int startV2)
        {
            return (v1[startV1] * v2[startV2])
                + (v1[1 + startV1] * v2[1 + startV2])
                + (v1[2 + startV1] * v2[2 + startV2])
                + (v1[3 + startV1] * v2[3 + startV2]);
        }

    }


}
