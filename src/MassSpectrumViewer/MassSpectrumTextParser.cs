/*
 * Reads a line-oriented text dump of spectra and turns it into a list of SpectrumScan objects.
 * Parse walks the file once and starts a new scan at each "index:" line. It fills that scan's
 * metadata from the "id:" line through the Parse helpers, and appends the numbers on each
 * "binary:" line to Mz or Intensity, depending on which cvParam array header came last.
 * FinalizeCurrent closes each scan by trimming both lists to equal length and summing the positive
 * intensities; a scan with no paired points is dropped. Metadata that is missing or cannot be
 * parsed falls back to 0 or Unknown instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WpfMassSpectrumViewer
{
    public static class MassSpectrumTextParser
    {
        public static List<SpectrumScan> Parse(string path)
        {
            var scans = new List<SpectrumScan>();
            // The scan being filled; it stays null until the first "index:" line, so every line
            // before that is skipped.
            SpectrumScan? current = null;
            // Tells ParseBinaryLine which list the next "binary:" line belongs to; it is cleared
            // for each new scan so a header left over from the previous scan cannot route data
            // into this one.
            string currentArrayType = string.Empty;

            foreach (string raw in File.ReadLines(path))
            {
                // Trimming lets the prefix checks below match lines that are indented.
                string line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                if (line.StartsWith("index:", StringComparison.OrdinalIgnoreCase))
                {
                    // The previous scan is closed before it is replaced; the last scan is closed
                    // after the loop instead.
                    FinalizeCurrent(scans, current);
                    current = new SpectrumScan
                    {
                        Index = ParseIntAfterColon(line)
                    };
                    currentArrayType = string.Empty;
                    continue;
                }

                if (current == null)
                    continue;

                if (line.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
                {
                    current.RawId = line.Substring(3).Trim();
                    // Every derived field is recomputed from the same id text, so a second "id:"
                    // line in one scan overwrites all of them.
                    current.RtMin = ParseRt(current.RawId);
                    current.ScanType = ClassifyScanType(current.RawId);
                    current.Polarity = ParsePolarity(current.RawId);
                    current.PrecursorMz = ParsePrecursorMz(current.RawId);
                    current.CollisionEnergy = ParseCollisionEnergy(current.RawId);
                    current.PrecursorScanIndex = ParsePrecursorScanIndex(current.RawId);
                    continue;
                }

                // The header only sets the mode; the values come on a later "binary:" line.
                if (line.StartsWith("cvParam: m/z array", StringComparison.OrdinalIgnoreCase))
                {
                    currentArrayType = "mz";
                    continue;
                }

                if (line.StartsWith("cvParam: intensity array", StringComparison.OrdinalIgnoreCase))
                {
                    currentArrayType = "intensity";
                    continue;
                }

                if (line.StartsWith("binary:", StringComparison.OrdinalIgnoreCase))
                {
                    ParseBinaryLine(line, currentArrayType, current);
                    continue;
                }
            }

            // Needed because the last scan has no following "index:" line to close it.
            FinalizeCurrent(scans, current);
            return scans;
        }

        private static void FinalizeCurrent(List<SpectrumScan> scans, SpectrumScan? current)
        {
            if (current == null)
                return;

            // Example: 5 m/z values and 4 intensities give n = 4, so the fifth m/z is removed and
            // the scan keeps 4 pairs. If either list is empty, the scan is not added to the
            // result.
            int n = Math.Min(current.Mz.Count, current.Intensity.Count);
            if (n <= 0)
                return;

            if (current.Mz.Count != n)
                current.Mz.RemoveRange(n, current.Mz.Count - n);
            if (current.Intensity.Count != n)
                current.Intensity.RemoveRange(n, current.Intensity.Count - n);

            double total = 0.0;
            for (int i = 0; i < n; i++)
            {
                // Negative intensities are left out, matching the positive-only sum in
                // SumIntensityInWindow.
                if (current.Intensity[i] > 0)
                    total += current.Intensity[i];
            }
            current.TotalIntensity = total;
            scans.Add(current);
        }

        private static int ParseIntAfterColon(string line)
        {
            // Returns 0 both when there is no colon and when the text after it is not an integer,
            // so a missing index cannot be told apart from index 0.
            int idx = line.IndexOf(':');
            if (idx < 0)
                return 0;

            return int.TryParse(line.Substring(idx + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : 0;
        }

        private static double ParseRt(string idLine)
        {
            int idx = idLine.IndexOf("##RT=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return 0.0;

            // Takes the text after the 5-character tag up to the first space, semicolon, tab or
            // line break; for example "x ##RT=12.5 y" yields 12.5. Unparseable text gives 0.
            string tail = idLine.Substring(idx + 5).Trim();
            int end = tail.IndexOfAny(new[] { ' ', ';', '\t', '\r', '\n' });
            if (end >= 0)
                tail = tail.Substring(0, end);

            return double.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out double rt)
                ? rt
                : 0.0;
        }

        private static SpectrumScanType ClassifyScanType(string rawId)
        {
            // The checks run in order and test for a substring anywhere in the id, so an id
            // containing both "prm" and "ms2" is classed as PRM.
            string lower = rawId.ToLowerInvariant();
            if (lower.Contains("prm"))
                return SpectrumScanType.PRM;
            if (lower.Contains("ms2"))
                return SpectrumScanType.MS2;
            if (lower.Contains("ms1") || lower.Contains(" full ms "))
                return SpectrumScanType.MS1;
            return SpectrumScanType.Unknown;
        }

        private static SpectrumPolarity ParsePolarity(string rawId)
        {
            string lower = rawId.ToLowerInvariant();
            // The exact sign-and-token patterns are checked first; anything else falls through to
            // the looser search below.
            if (lower.Contains(" + p esi") || lower.Contains(" + c esi") || lower.Contains(" + c nsi") || lower.Contains(" + p nsi"))
                return SpectrumPolarity.Positive;
            if (lower.Contains(" - p esi") || lower.Contains(" - c esi") || lower.Contains(" - c nsi") || lower.Contains(" - p nsi"))
                return SpectrumPolarity.Negative;

            // Fallback: scans backwards from the first " esi" and uses the nearest '+' or '-'
            // before it, so "x +abc esi" gives Positive. esiIdx must be above 0, because a match
            // at 0 leaves nothing to scan.
            int esiIdx = lower.IndexOf(" esi", StringComparison.Ordinal);
            if (esiIdx > 0)
            {
                for (int i = esiIdx - 1; i >= 0; i--)
                {
                    char ch = lower[i];
                    if (ch == '+') return SpectrumPolarity.Positive;
                    if (ch == '-') return SpectrumPolarity.Negative;
                }
            }

            return SpectrumPolarity.Unknown;
        }

        private static int ParsePrecursorScanIndex(string rawId)
        {
            int idx = rawId.IndexOf("precIdx=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return 0;

            string tail = rawId.Substring(idx + "precIdx=".Length).TrimStart();
            // Only the leading digits are kept, so "precIdx=42;x" gives 42. With no digits the
            // string is empty, fails to parse and returns 0.
            string digits = new string(tail.TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private static double ParsePrecursorMz(string rawId)
        {
            // A tagged value takes priority over the " ms2 " pattern below.
            if (TryParseValueAfterTag(rawId, "[Precursor Value]", out double preVal))
                return preVal;

            // Fallback reads the text between " ms2 " and the first '@', so "a ms2 445.12@hcd30"
            // gives 445.12. atIdx must be above 0, which rejects an empty span.
            int ms2Idx = rawId.ToLowerInvariant().IndexOf(" ms2 ", StringComparison.Ordinal);
            if (ms2Idx >= 0)
            {
                string tail = rawId.Substring(ms2Idx + 5).Trim();
                int atIdx = tail.IndexOf('@');
                if (atIdx > 0 && double.TryParse(tail.Substring(0, atIdx).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double mz))
                    return mz;
            }

            return 0.0;
        }

        private static double ParseCollisionEnergy(string rawId)
        {
            if (TryParseValueAfterTag(rawId, "[Collision Energy]", out double ce))
                return ce;

            // Fallback reads the digits, dots and signs directly after "@hcd", so "@hcd30.00 ["
            // gives 30.00. Unlike the tag path, exponent letters are not accepted here.
            int hcdIdx = rawId.ToLowerInvariant().IndexOf("@hcd", StringComparison.Ordinal);
            if (hcdIdx >= 0)
            {
                string tail = rawId.Substring(hcdIdx + 4).Trim();
                string digits = new string(tail.TakeWhile(ch => char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+').ToArray());
                if (double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out double ce2))
                    return ce2;
            }

            return 0.0;
        }

        private static bool TryParseValueAfterTag(string text, string tag, out double value)
        {
            int idx = text.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                value = 0.0;
                return false;
            }

            string tail = text.Substring(idx + tag.Length).TrimStart();
            // Collects the leading run of number characters, including exponent letters, so "1.5e3
            // x" parses as 1500. A tag with no number after it returns false with value 0.
            string number = new string(tail
                .TakeWhile(ch => char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+' || ch == 'E' || ch == 'e')
                .ToArray());

            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static void ParseBinaryLine(string line, string currentArrayType, SpectrumScan current)
        {
            // A "binary:" line that comes before any array header is ignored.
            if (string.IsNullOrWhiteSpace(currentArrayType))
                return;

            // Values start after the first ']'; a line without one is ignored.
            int idx = line.IndexOf(']');
            string body = idx >= 0 ? line.Substring(idx + 1).Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(body))
                return;

            var parts = body.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in parts)
            {
                // Tokens that do not parse are skipped without error, which can leave the two
                // lists unequal; FinalizeCurrent trims them later.
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    continue;

                if (currentArrayType == "mz")
                    current.Mz.Add(value);
                else if (currentArrayType == "intensity")
                    current.Intensity.Add(value);
            }
        }
    }
}
