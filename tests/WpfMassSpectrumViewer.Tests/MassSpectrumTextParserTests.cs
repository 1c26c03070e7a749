/*
 * Tests for MassSpectrumTextParser that build text dumps of scans line by line, write them to a
 * temporary file, parse it and check each scan's fields. The Scan helper emits one six-line block
 * per scan, and ParseLines concatenates blocks so the tests can cover ordering, dropped scans and
 * stray lines. The expected values show how scan type, polarity, precursor and collision energy
 * are read from the id text, and how intensities are summed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace WpfMassSpectrumViewer.Tests
{
    public class MassSpectrumTextParserTests
    {
        /// <summary>
        /// Parse only accepts a path, so the lines go to a temporary file first; the finally block
        /// deletes it even when Parse throws.
        /// </summary>
        private static List<SpectrumScan> ParseLines(IEnumerable<string> lines)
        {
            // The GUID in "N" format gives a unique name, so concurrent tests never share a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            try
            {
                return MassSpectrumTextParser.Parse(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Each binary line holds a bracketed count and then the values, and follows the cvParam
        /// line that names its array type.
        /// </summary>
        private static string[] Scan(int index, string id, string mzBinary, string intensityBinary)
        {
            return new[]
            {
                $"index: {index}",
                $"id: {id}",
                "cvParam: m/z array, m/z",
                $"binary: {mzBinary}",
                "cvParam: intensity array, number of detector counts",
                $"binary: {intensityBinary}"
            };
        }

        private static SpectrumScan ParseSingle(string id)
        {
            // Assert.Single fails unless exactly one scan is returned, then returns that scan.
            return Assert.Single(ParseLines(Scan(0, id, "[1] 100", "[1] 1")));
        }

        [Fact]
        public void Parse_OpenedFile_ReturnsScansInOrderWithTheirFields()
        {
            // The four ids cover a full MS1 scan, an ms2 scan with precursor@hcd energy, a PRM
            // scan with bracketed tags, and a negative-mode MS1 scan.
            var scans = ParseLines(
                Scan(0, "scan=1 FTMS + p ESI Full ms [100.0000-1000.0000] ##RT=0.5", "[3] 100.1 445.12 600.3", "[3] 1000 5000 200")
                .Concat(Scan(1, "scan=2 FTMS + p ESI Full ms2 445.12@hcd30.00 [50.0000-460.0000] ##RT=0.52", "[2] 120.5 300.25", "[2] 300 700"))
                .Concat(Scan(2, "scan=3 FTMS + p ESI Full PRM [Precursor Value] 500.25 [Collision Energy] 27 ##RT=0.6", "[1] 250.2", "[1] 80"))
                .Concat(Scan(3, "scan=4 FTMS - p ESI Full ms [100.0000-1000.0000] ##RT=0.7", "[2] 150 151", "[2] 10 20")));

            Assert.Equal(new[] { 0, 1, 2, 3 }, scans.Select(s => s.Index));
            Assert.Equal(new[] { 0.5, 0.52, 0.6, 0.7 }, scans.Select(s => s.RtMin));
            Assert.Equal(
                new[] { SpectrumScanType.MS1, SpectrumScanType.MS2, SpectrumScanType.PRM, SpectrumScanType.MS1 },
                scans.Select(s => s.ScanType));
            Assert.Equal(
                new[] { SpectrumPolarity.Positive, SpectrumPolarity.Positive, SpectrumPolarity.Positive, SpectrumPolarity.Negative },
                scans.Select(s => s.Polarity));
            // MS1 scans have no precursor, so their PrecursorMz and CollisionEnergy are expected
            // to be 0.
            Assert.Equal(new[] { 0.0, 445.12, 500.25, 0.0 }, scans.Select(s => s.PrecursorMz));
            Assert.Equal(new[] { 0.0, 30.0, 27.0, 0.0 }, scans.Select(s => s.CollisionEnergy));
            Assert.Equal(new[] { 100.1, 445.12, 600.3 }, scans[0].Mz);
            Assert.Equal(new[] { 1000.0, 5000.0, 200.0 }, scans[0].Intensity);
            // These are the per-scan intensity sums, e.g. 1000 + 5000 + 200 = 6200 and 10 + 20 =
            // 30.
            Assert.Equal(new[] { 6200.0, 1000.0, 80.0, 30.0 }, scans.Select(s => s.TotalIntensity));
        }

        /// <summary>
        /// A PRM token outranks ms2, a bare ms1 counts as MS1, and SIM ms matches no type.
        /// </summary>
        [Theory]
        [InlineData("FTMS + p ESI Full ms2 500.25@hcd27.00 PRM", SpectrumScanType.PRM)]
        [InlineData("FTMS + p ESI ms1 ##RT=1", SpectrumScanType.MS1)]
        [InlineData("FTMS + p ESI SIM ms [400.0000-410.0000]", SpectrumScanType.Unknown)]
        public void Parse_ClassifiesScanTypeFromId(string id, SpectrumScanType expected)
        {
            Assert.Equal(expected, ParseSingle(id).ScanType);
        }

        /// <summary>
        /// In these cases the sign is read only before an ESI or NSI source, with or without a
        /// one-letter marker between; no sign, or APCI, gives Unknown.
        /// </summary>
        [Theory]
        [InlineData("ITMS + c NSI Full ms", SpectrumPolarity.Positive)]
        [InlineData("ITMS - c NSI Full ms", SpectrumPolarity.Negative)]
        [InlineData("ITMS + ESI Full ms", SpectrumPolarity.Positive)]
        [InlineData("ITMS - ESI Full ms", SpectrumPolarity.Negative)]
        [InlineData("ITMS ESI Full ms", SpectrumPolarity.Unknown)]
        [InlineData("FTMS + p APCI Full ms", SpectrumPolarity.Unknown)]
        public void Parse_ReadsPolarityFromId(string id, SpectrumPolarity expected)
        {
            Assert.Equal(expected, ParseSingle(id).Polarity);
        }

        [Fact]
        public void Parse_PrecursorTagsTakePrecedenceOverMs2Form()
        {
            // The tag values 445.1234 and 35 are expected instead of the ms2 values 445.12 and 30.
            var scan = ParseSingle("FTMS + p ESI Full ms2 445.12@hcd30.00 [Precursor Value] 445.1234 [Collision Energy] 35");

            Assert.Equal(445.1234, scan.PrecursorMz);
            Assert.Equal(35.0, scan.CollisionEnergy);
        }

        [Fact]
        public void Parse_DropsScansWithoutPointsAndCutsArraysToTheShorter()
        {
            // Scan 0 has three m/z values but two intensities, and scan 1 has no intensity array
            // at all.
            var scans = ParseLines(
                Scan(0, "FTMS + p ESI Full ms ##RT=1", "[3] 100 200 300", "[2] 50 -10")
                .Concat(new[] { "index: 1", "id: FTMS + p ESI Full ms ##RT=2", "cvParam: m/z array, m/z", "binary: [2] 100 200" })
                .Concat(Scan(2, "FTMS + p ESI Full ms ##RT=3", "[1] 400", "[1] 7")));

            // Scan 1 is dropped for having no points, which leaves indices 0 and 2.
            Assert.Equal(new[] { 0, 2 }, scans.Select(s => s.Index));
            Assert.Equal(new[] { 100.0, 200.0 }, scans[0].Mz);
            Assert.Equal(new[] { 50.0, -10.0 }, scans[0].Intensity);
            // The total is 50 rather than 40 because the negative intensity -10 is left out.
            Assert.Equal(50.0, scans[0].TotalIntensity);
        }

        [Fact]
        public void Parse_IgnoresLinesBeforeFirstIndexAndBinaryWithoutArrayType()
        {
            // Dropping the first line leaves a scan block with no index line, so the parser should
            // ignore it, including its RT of 9.
            var lines = Scan(-1, "FTMS - p ESI Full ms ##RT=9", "[1] 999", "[1] 9").Skip(1).ToList();
            lines.AddRange(Scan(0, "FTMS + p ESI Full ms ##RT=1", "[1] 100", "[1] 10"));
            lines.AddRange(Scan(1, "FTMS + p ESI Full ms ##RT=2", "[1] 200", "[1] 20"));
            // With 17 lines, position 13 falls after scan 1's id and before its m/z cvParam, so
            // this binary line has no array type yet.
            lines.Insert(lines.Count - 4, "binary: [1] 555");

            var scans = ParseLines(lines);

            Assert.Equal(new[] { 1.0, 2.0 }, scans.Select(s => s.RtMin));
            Assert.Equal(new[] { 20.0 }, scans[1].Intensity);
        }

        [Theory]
        [InlineData(100.5, 0.5, 30.0)]
        [InlineData(100.0, 0.0, 0.0)]
        public void SumIntensityInWindow_CountsPositiveIntensitiesWithinInclusiveEdges(double centerMz, double tolerance, double expected)
        {
            // With center 100.5 and tolerance 0.5 the window is 100 to 101 inclusive, which gives
            // 10 + 20 = 30, while -5 at 100.5 is skipped. With tolerance 0 the expected sum is 0,
            // even though a point at exactly 100 has intensity 10.
            var scan = Assert.Single(ParseLines(Scan(0, "FTMS + p ESI Full ms ##RT=1", "[5] 99.9 100 100.5 101 101.2", "[5] 1000 10 -5 20 40")));

            Assert.Equal(expected, scan.SumIntensityInWindow(centerMz, tolerance));
        }
    }
}
