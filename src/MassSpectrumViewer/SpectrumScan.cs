/*
 * Holds the data model: SpectrumScan carries one parsed scan's metadata, its paired m/z and
 * intensity lists, and display labels, while the other classes are plain holders for plot points
 * and per-precursor summaries. Mz and Intensity are parallel lists matched by position, and
 * PointCount and SumIntensityInWindow only read as far as the shorter one. Both enums give 0 to
 * Unknown, so a type or polarity that is never set reads as Unknown.
 */
using System;
using System.Collections.Generic;

namespace WpfMassSpectrumViewer
{
    public sealed class SpectrumScan
    {
        public int Index { get; set; }
        public string RawId { get; set; } = string.Empty;
        public double RtMin { get; set; }
        public SpectrumScanType ScanType { get; set; }
        public SpectrumPolarity Polarity { get; set; }
        /// <summary>
        /// Left at 0 when the id text has no precIdx= value.
        /// </summary>
        public int PrecursorScanIndex { get; set; }
        public double PrecursorMz { get; set; }
        public double CollisionEnergy { get; set; }
        /// <summary>
        /// Sum of the positive intensities; it is 0 until assigned.
        /// </summary>
        public double TotalIntensity { get; set; }
        /// <summary>
        /// The list references cannot be replaced, but their contents can change; the parser
        /// appends to them and trims them in place.
        /// </summary>
        public List<double> Mz { get; } = new List<double>();
        public List<double> Intensity { get; } = new List<double>();

        /// <summary>
        /// Taking the minimum keeps index loops within range even when the two lists differ in
        /// length.
        /// </summary>
        public int PointCount => Math.Min(Mz.Count, Intensity.Count);

        public string ScanTypeLabel => ScanType switch
        {
            SpectrumScanType.MS1 => "MS1",
            SpectrumScanType.PRM => "PRM",
            SpectrumScanType.MS2 => "MS2",
            _ => "Unknown"
        };

        public string PolarityLabel => Polarity switch
        {
            SpectrumPolarity.Positive => "Positive",
            SpectrumPolarity.Negative => "Negative",
            _ => "Unknown"
        };

        public string PolarityShortLabel => Polarity switch
        {
            SpectrumPolarity.Positive => "pos",
            SpectrumPolarity.Negative => "neg",
            _ => "unk"
        };

        /// <summary>
        /// Combines type and sign; for example MS2 with Negative gives "MS2 (-)", and an unknown
        /// polarity shows "?".
        /// </summary>
        public string ScanDisplayLabel => $"{ScanTypeLabel} ({(Polarity == SpectrumPolarity.Positive ? "+" : (Polarity == SpectrumPolarity.Negative ? "-" : "?"))})";

        /// <summary>
        /// Sums the positive intensities of points whose m/z lies in the closed range centerMz ±
        /// tolerance. Example: center 500 and tolerance 0.01 count points from 499.99 to 500.01
        /// inclusive. A tolerance of 0 or less, or a scan with no points, returns 0.
        /// </summary>
        public double SumIntensityInWindow(double centerMz, double tolerance)
        {
            if (tolerance <= 0 || this.PointCount == 0)
                return 0;

            double minMz = centerMz - tolerance;
            double maxMz = centerMz + tolerance;
            double sum = 0;
            int n = this.PointCount;

            for (int i = 0; i < n; i++)
            {
                double mz = this.Mz[i];
                if (mz < minMz || mz > maxMz)
                    continue;

                double intensity = this.Intensity[i];
                if (intensity > 0)
                    sum += intensity;
            }

            return sum;
        }
    }



    /// <summary>
    /// Immutable x/y pair.
    /// </summary>
    public sealed class PlotPoint
    {
        public PlotPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    /// <summary>
    /// Immutable x/y pair that also keeps a reference to the scan it came from.
    /// </summary>
    public sealed class ChromPoint
    {
        public ChromPoint(SpectrumScan scan, double x, double y)
        {
            Scan = scan;
            X = x;
            Y = y;
        }

        public SpectrumScan Scan { get; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>
    /// Mutable summary record; it computes none of its values itself, apart from the two text
    /// properties, and all fields are assigned from outside.
    /// </summary>
    public sealed class PrecursorGroupInfo
    {
        public double PrecursorMz { get; set; }
        public int ScanCount { get; set; }
        public double FirstRt { get; set; }
        public double LastRt { get; set; }

        public double AvgCollisionEnergy { get; set; }
        public int RepresentativeScanIndex { get; set; }

        public double ApexRtMs2 { get; set; }
        public double MaxMs2TotalIntensity { get; set; }

        public double SuggestedRt { get; set; }
        public double SuggestedXicIntensity { get; set; }
        public int SuggestedMs1ScanIndex { get; set; }

        public string ScanTypeLabel { get; set; } = string.Empty;
        public string PolarityLabel { get; set; } = string.Empty;
        public string FragmentSummary { get; set; } = string.Empty;
        /// <summary>
        /// Shows "-" for zero or negative energy, otherwise up to three decimals in invariant
        /// format; for example 27.5 gives "27.5".
        /// </summary>
        public string AvgCollisionEnergyText => AvgCollisionEnergy > 0 ? AvgCollisionEnergy.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "-";

        /// <summary>
        /// Scientific notation with up to two decimals, so 123456 gives "1.23E+5"; "-" when the
        /// value is not positive.
        /// </summary>
        public string SuggestedXicIntensityText => SuggestedXicIntensity > 0 ? SuggestedXicIntensity.ToString("0.##E+0", System.Globalization.CultureInfo.InvariantCulture) : "-";
    }

    /// <summary>
    /// Ranked candidate record with many of the same fields as PrecursorGroupInfo and the same text
    /// formatting, plus a link to one such group in SourceGroup.
    /// </summary>
    public sealed class TargetCandidateInfo
    {
        public int Rank { get; set; }
        public double PrecursorMz { get; set; }
        public double SuggestedRt { get; set; }
        public double SuggestedXicIntensity { get; set; }
        public int ScanCount { get; set; }
        public double FirstRt { get; set; }
        public double LastRt { get; set; }
        public double AvgCollisionEnergy { get; set; }

        public string ScanTypeLabel { get; set; } = string.Empty;
        public string PolarityLabel { get; set; } = string.Empty;
        public string FragmentSummary { get; set; } = string.Empty;
        public string SuggestedXicIntensityText => SuggestedXicIntensity > 0 ? SuggestedXicIntensity.ToString("0.##E+0", System.Globalization.CultureInfo.InvariantCulture) : "-";
        public string AvgCollisionEnergyText => AvgCollisionEnergy > 0 ? AvgCollisionEnergy.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "-";
        public string Note { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty group, so it is never null unless null is assigned.
        /// </summary>
        public PrecursorGroupInfo SourceGroup { get; set; } = new PrecursorGroupInfo();
    }

    public enum SpectrumScanType
    {
        /// <summary>
        /// Unknown is 0, the value an unset enum field has by default.
        /// </summary>
        Unknown = 0,
        MS1 = 1,
        PRM = 2,
        MS2 = 3
    }

    public enum SpectrumPolarity
    {
        Unknown = 0,
        Positive = 1,
        Negative = 2
    }
}
