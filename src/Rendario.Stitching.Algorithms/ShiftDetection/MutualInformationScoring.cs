/*
 * Scores how well two overlapping image regions match by their mutual information. Both regions
 * are recoded to 8-bit unsigned, and their pixel values are binned into two marginal histograms
 * and one joint histogram. The mutual information, in bits, is summed from those counts and then
 * divided by an entropy chosen by Normalization. CalcMutualInformation fills the histogram fields
 * and the normalizers read them afterwards, so normalization must run after that call and on the
 * same pair of images.
 */
using Rendario.Imaging;


namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Class for calculating shift correlation scores using a mutual information method
    /// </summary>
    public class MutualInformationScoring : ScoreCalculator
    {
        /// <summary>
        /// Normalization method definitions
        ///  Wang et al, "Normalizing Mutual Information Desalinyterim for Robust Image Registration" 
        ///  http://graphics.cs.msu.ru/ru/system/files/publications/MNORM-generalized.pdf
        /// </summary>
        public enum NormalizationType
        {
            /// <summary>
            /// No normalization is performed
            /// </summary>
            None,
            /// <summary>
            /// Mutual information divided by the sum of the two marginal entropies.
            /// </summary>
            Redundancy,
            /// <summary>
            /// Twice the Redundancy value.
            /// </summary>
            SymmerticUncertainty,
            /// <summary>
            /// Mutual information divided by the joint entropy.
            /// </summary>
            TotalCorrelation,
        }

        /// <summary>
        /// Joint counts indexed [bin of first image, bin of second image]; rebuilt on every score
        /// and reused by the joint-entropy normalizer.
        /// </summary>
        int[,] bivariateHistogram;
        int[] histogram1, histogram2;
        int numBins = 256;

        /// <summary>
        /// Ctor
        /// </summary>
        public MutualInformationScoring()
            : base()
        {
            // Redundancy is the normalization used until a caller changes Normalization.
            Normalization = NormalizationType.Redundancy;
        }


        /// <summary>
        /// CAlculates mutual information metric
        /// </summary>
        protected override double CalculateScore(RawImage matchingPartReferenceImage, RawImage matchingPartShiftedImage)
        {
            return CalculateMetric(matchingPartReferenceImage, matchingPartShiftedImage);
        }

        public int NumberOfBins
        {
            get
            {
                return numBins;
            }
            set
            {
                // Accepts 2 to 256 inclusive; any other value throws and the previous bin count is
                // kept.
                if (!(value >= 2 && value <= 256))
                {
                    throw new System.ArgumentOutOfRangeException("Should be value between 2 and 256 and a multiple of 2");
                }

                numBins = value;
            }
        }

        public NormalizationType Normalization { get; set; }

        double CalculateMetric(RawImage inImage1, RawImage inImage2)
        {
            // Recoding to 8-bit unsigned keeps every pixel in 0..255, which the byte accessor and
            // the value * numBins / 256 binning in GenerateHistograms rely on.
            var image1 = Ripl.Conversions.Recode(inImage1,  8, RawImage.Encoding.UNSIGNED);
            var image2 = Ripl.Conversions.Recode(inImage2, 8, RawImage.Encoding.UNSIGNED);

            double result = CalcMutualInformation(image1, image2, NumberOfBins);

            // Normalize reads the histograms that the call above left in the fields.
            result = Normalize(image1, image2, result);

            // The recoded images are released only after both steps that read them have finished.
            image1.Dispose();
            image2.Dispose();

            return result;
        }

        double CalcMutualInformation(RawImage image1, RawImage image2, int numBins)
        {
            GenerateHistograms(image1, image2, numBins);
            double mutualInformation = 0;
            // Probabilities use the first image's pixel count, and both regions are binned pixel
            // by pixel over that same width and height.
            double numPixels = image1.Descriptor.Width * image1.Descriptor.Height;
            for (int i = 0; i < numBins; i++)
            {
                for (int j = 0; j < numBins; j++)
                {
                    int intensity1 = histogram1[i];
                    int intensity2 = histogram2[j];
                    int joint = bivariateHistogram[i, j];

                    // Empty cells add nothing and would otherwise take the log of zero; a nonzero
                    // joint count already implies both marginal counts are nonzero.
                    if (intensity1 != 0 && intensity2 != 0 && joint != 0)
                    {
                        double p1 = intensity1 / numPixels; 
                        double p2 = intensity2 / numPixels;
                        double pJoint = joint / numPixels;

                        // Example: two identical regions with half their pixels in bin 0 and half
                        // in bin 255 give two joint cells with p1 = p2 = pJoint = 0.5, each adding
                        // 0.5 * log2(0.5 / 0.25) = 0.5, for 1 bit in total.
                        mutualInformation += pJoint * (LogBase2(pJoint / (p1 * p2)));
                    }
                }
            }

            return mutualInformation;
        }

        double Normalize(RawImage image1, RawImage image2, double mutualInformation)
        {
            // Continuing the example, each marginal entropy and the joint entropy are 1 bit, so
            // None gives 1, Redundancy 0.5, SymmerticUncertainty 1 and TotalCorrelation 1.
            switch (Normalization)
            {
                case NormalizationType.None: return mutualInformation;
                case NormalizationType.Redundancy: return NormalizeRedundancy(image1, image2, mutualInformation);
                case NormalizationType.SymmerticUncertainty: return NormalizeSymmetricUncertainty(image1, image2, mutualInformation);
                case NormalizationType.TotalCorrelation: return NormalizeTotalCorrealtion(image1, image2, mutualInformation);
                default:
                    // Reached only for values cast into the enum outside its named members.
                    throw new System.NotSupportedException(Normalization.ToString());
            }
        }

        double NormalizeTotalCorrealtion(RawImage image1, RawImage image2, double mutualInformation)
        {
            // Joint entropy comes from bivariateHistogram, so this depends on the histograms built
            // during CalcMutualInformation.
            double jointEntropy = CalcEntropy(image1, bivariateHistogram);
            return mutualInformation / jointEntropy;
        }

        double NormalizeSymmetricUncertainty(RawImage image1, RawImage image2, double mutualInformation)
        {
            return 2 * NormalizeRedundancy(image1, image2, mutualInformation); 
        }

        double NormalizeRedundancy(RawImage image1, RawImage image2, double mutualInformation)
        {
            double image1Entropy = CalcEntropy(image1, histogram1);
            double image2Entropy = CalcEntropy(image2, histogram2);
            // Mutual information never exceeds the smaller marginal entropy, so this ratio is at
            // most 0.5, and doubling it for symmetric uncertainty gives at most 1.
            return mutualInformation / (image1Entropy + image2Entropy);
        }

        void GenerateHistograms(RawImage image1, RawImage image2, int numBins)
        {
            int width = image1.Descriptor.Width;
            int height = image1.Descriptor.Height;

            // Fresh arrays on each call keep counts from a previous image pair from carrying over.
            bivariateHistogram = CreateEmpty2dArray(numBins, numBins);
            histogram1 = CreateEmptyArray(numBins);
            histogram2 = CreateEmptyArray(numBins);

            RawImage.ReadAccessor<byte> dataAccess1 = image1.GetReadAccess<byte>();
            RawImage.ReadAccessor<byte> dataAccess2 = image2.GetReadAccess<byte>();

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Integer division maps a value to a bin: with 64 bins, 200 * 64 / 256 = 50
                    // and 255 maps to 63, so the index stays below numBins.
                    int value1 = dataAccess1[y, x] * numBins / 256;
                    int value2 = dataAccess2[y, x] * numBins / 256;

                    histogram1[value1]++;
                    histogram2[value2]++;
                    bivariateHistogram[value1, value2]++;
                }
            }
        }

        int[,] CreateEmpty2dArray(int rows, int columns)
        {
            int[,] resultHist = new int[rows, columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    resultHist[i, j] = 0;
                }
            }

            return resultHist;
        }

        int[] CreateEmptyArray(int numElems)
        {
            int[] resultHist = new int[numElems];
            for (int i = 0; i < numElems; i++)
            {
                resultHist[i] = 0;
            }

            return resultHist;
        }

        double LogBase2(double x)
        {
            // Base-2 logarithm by change of base, e.g. x = 8 gives 3, so entropies and mutual
            // information are in bits.
            return System.Math.Log10(x) / System.Math.Log10(2);
        }

        double CalcEntropy(RawImage sourceImage, int[] histogram)
        {
            // The same pixel count the histograms were built from, so the probabilities over all
            // bins sum to 1.
            int numPixels = sourceImage.Descriptor.Width * sourceImage.Descriptor.Height;
            double entropy = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                if (histogram[i] != 0)
                {
                    double p = (double)histogram[i] / numPixels;
                    entropy += -p * LogBase2(p);
                }
            }

            return entropy;
        }

        /// <summary>
        /// Joint entropy sums -p * log2(p) over every nonzero cell of the two-dimensional
        /// histogram.
        /// </summary>
        double CalcEntropy(RawImage image, int[,] jointHistogram)
        {
            int numPixels = image.Descriptor.Width * image.Descriptor.Height;
            double entropy = 0;
            for (int i = 0; i < jointHistogram.GetLength(0); i++)
            {
                for (int j = 0; j < jointHistogram.GetLength(1); j++)
                {
                    if (jointHistogram[i, j] != 0)
                    {
                        double p = (double)jointHistogram[i, j] / numPixels;
                        entropy += -p * LogBase2(p);
                    }
                }
            }

            return entropy;
        }

    }
}
