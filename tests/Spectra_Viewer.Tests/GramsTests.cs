/*
 * Tests the GRAMS CAL path of MainWindow end to end. CalFile builds a calibration file byte by
 * byte, an ISI spectra file from OpenSpectraTests supplies the samples, and the results are
 * compared with a regression vector that Coefficients computes on its own. The tests cover the
 * predictions for each factor count together with the saved results row, the refusal of
 * unsupported files with their messages, and a derivative model.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Spectra_Viewer.Tests;

public class GramsTests
{
    /// <summary>
    /// A one-constituent GRAMS CAL file with two factors over the model points from 1102 in steps
    /// of 2. The arrays are laid out as readCAL finds them in its copy; two 512-byte directory
    /// blocks (DATAINFO, CNAME, EXPINFO, BANDS at 2048; MEANCNTR, PLSFACT, PLSCAL at copy 3072)
    /// are then put in, and the file ends with zero padding.
    /// </summary>
    static string CalFile(double[] meanctr, double meany, double[,] loadings, double[,] weights, double[] q,
        byte[]? derivative = null, int models = 1, int dataInfo = 100)
    {
        // w is the number of model points and f the number of factors; pos15 follows the MEANCNTR
        // array (32 header bytes plus w + 1 doubles from 3008) and pos11 follows the 140 bytes
        // after it, both rounded up to 64, so w = 4 gives 3072 and 3264.
        int w = meanctr.Length, f = q.Length;
        int pos15 = Align(3008 + 32 + 8 * w), pos11 = Align(pos15 + 140);
        // The copy ends 256 bytes after the rounded end of the last array; with w = 4 and f = 2
        // that is 3456 + 256 = 3712 bytes.
        Bytes copy = new Bytes(Align(pos11 + 32 + 16 * f * w) + 256)
            .I16(64, models)
            .I32(2048, dataInfo).F64(2398, 1102, 1102 + 2 * (w - 1))
            .I32(2432, 101).I32(2436, 1).Text(2456, "Protein")
            .I32(2496, 102).I32(2500, 5).I16(2496 + 272, 25).I16(2496 + 502, f)
            .I32(3008, 104).I32(3012, 9).I32(3008 + 16, w).F64(3008 + 24, meanctr).F64(3008 + 24 + 8 * w, meany)
            .I32(pos15, 106).I32(pos15 + 4, 15).I32(pos15 + 18, f).F64(pos15 + 92 + 16 * (f - 1), 25).F64(pos15 + 92 + 16 * f, q)
            .I32(pos11, 105).I32(pos11 + 4, 11).I32(pos11 + 18, f).I32(pos11 + 22, w);
        (derivative ?? [0, 0, 0]).CopyTo(copy.Data, 2496 + 377);
        for (int k = 0; k < f; k++)
            for (int i = 0; i < w; i++) copy.F64(pos11 + 32 + 8 * (k * w + i), loadings[k, i]).F64(pos11 + 32 + 8 * ((f + k) * w + i), weights[k, i]);

        byte[] dir1 = Directory(("DATAINFO", dataInfo), ("CNAME", 101), ("EXPINFO", 102), ("BANDS", 103));
        byte[] dir2 = Directory(("MEANCNTR", 104), ("PLSFACT", 105), ("PLSCAL", 106));
        Bytes file = new Bytes(copy.Data.Length + 1024);
        // The first directory goes in at 2048 and the second after the next 1024 bytes of the
        // copy, so copy offsets from 3072 on sit 1024 bytes later in the file.
        file.Data = copy.Data[..2048].Concat(dir1).Concat(copy.Data[2048..3072]).Concat(dir2).Concat(copy.Data[3072..]).ToArray();
        return file.Save("protein.cal");
    }

    /// <summary>
    /// Rounds up to a multiple of 64, so 3212 becomes 3264 and 3072 stays.
    /// </summary>
    static int Align(int position) => (position + 63) / 64 * 64;

    /// <summary>
    /// Each entry takes 128 bytes: the name's characters in every other byte, with a zero byte
    /// after each, and the size as a 16-bit value at 120.
    /// </summary>
    static byte[] Directory(params (string Name, int Size)[] entries)
    {
        Bytes b = new Bytes(512);
        for (int k = 0; k < entries.Length; k++)
        {
            for (int c = 0; c < entries[k].Name.Length; c++) b.Data[128 * k + 2 * c] = (byte)entries[k].Name[c];
            b.I16(128 * k + 120, entries[k].Size);
        }
        return b.Data;
    }

    /// <summary>
    /// The regression vector of the first f + 1 factors: W'(PW')^-1 q.
    /// </summary>
    static double[] Coefficients(double[,] p, double[,] w, double[] q, int f)
    {
        int n = w.GetLength(1);
        Func<double[,], double[,], int, int, double> dot = (a, b, i, j) => Enumerable.Range(0, n).Sum(k => a[i, k] * b[j, k]);
        // With one factor the vector is w0 * q0 / (p0 . w0).
        if (f == 0) return Enumerable.Range(0, n).Select(k => w[0, k] * q[0] / dot(p, w, 0, 0)).ToArray();
        // With two factors, A[i, j] = p_i . w_j is inverted by the 2 by 2 formula and y = A^-1 q,
        // so the vector is w0 * y0 + w1 * y1.
        double a00 = dot(p, w, 0, 0), a01 = dot(p, w, 0, 1), a10 = dot(p, w, 1, 0), a11 = dot(p, w, 1, 1);
        double det = a00 * a11 - a01 * a10;
        double y0 = (a11 * q[0] - a01 * q[1]) / det, y1 = (-a10 * q[0] + a00 * q[1]) / det;
        return Enumerable.Range(0, n).Select(k => w[0, k] * y0 + w[1, k] * y1).ToArray();
    }

    static readonly double[,] Loadings = { { 1, 0.5, 0.2, 0.1 }, { 0.1, 1, 0.3, 0.2 } };
    static readonly double[,] Weights = { { 0.8, 0.4, 0.1, 0.05 }, { 0.05, 0.9, 0.2, 0.1 } };
    static readonly double[] Q = [2, -1];
    static readonly double[] MeanSpectrum = [0.4, 0.5, 0.45, 0.3];
    /// <summary>
    /// The spectra start at 1100 in steps of 2 and the model starts at 1102, so the model's four
    /// points are points 1 to 4 of each sample.
    /// </summary>
    static readonly float[][] Samples = [[0.3f, 0.42f, 0.55f, 0.61f, 0.58f, 0.49f], [0.2f, 0.33f, 0.47f, 0.52f, 0.5f, 0.44f], [0.1f, 0.3f, 0.4f, 0.5f, 0.45f, 0.4f]];

    [AvaloniaFact]
    public void PredictsEachFactorCountForEverySampleAndSavesResults()
    {
        MainWindow window = new MainWindow();
        Assert.Equal(0, window.OpenSpectra(OpenSpectraTests.IsiFile("three.nir", 1100, 2, Samples)));
        // The model's meany is 12.
        Assert.Equal(0, window.OpenEquations([CalFile(MeanSpectrum, 12, Loadings, Weights, Q)]));

        Views.PredictionNew p = window.predictionNew!;
        Assert.Equal("Protein", p.nameeqa[0]);
        for (int f = 0; f < 2; f++)
        {
            double[] b = Coefficients(Loadings, Weights, Q, f);
            // The stored coefficients must equal the independently computed vector for each factor
            // count.
            for (int i = 0; i < 4; i++) Assert.Equal(b[i], p.bs[0][f][i], 4);
            for (int s = 0; s < 3; s++)
            {
                // The model is mean-centred: y = meany + (x - mean) . b over points 1..4 of the spectrum.
                double y = 12 + Enumerable.Range(0, 4).Sum(i => (Samples[s][i + 1] - MeanSpectrum[i]) * b[i]);
                Assert.Equal(y, p.l_erg[s][0][f], 3);
            }
        }
        // The spectra keep their own start of 1100; prediction does not cut them to the model's
        // range.
        Assert.Equal(1100, window.spectra!.StartWavelength);

        string results = Bytes.TempFile("results.tab");
        Assert.Equal(0, window.SaveResults(results));
        string[] lines = File.ReadAllLines(results);
        Assert.StartsWith("sample\tProtein", lines[0]);
        // The row carries the last sample's name and its two-factor prediction.
        Assert.Equal($"S3\t{p.l_erg[2][0][1]}\t0", lines[1]);
    }

    [AvaloniaFact]
    public void RefusesAFileWithTwoModels()
    {
        MainWindow window = new MainWindow();
        Assert.Equal(0, window.OpenSpectra(OpenSpectraTests.IsiFile("three.nir", 1100, 2, Samples)));
        // A models field of 2 in the CAL header makes the whole set fail with -1.
        Assert.Equal(-1, window.OpenEquations([CalFile(MeanSpectrum, 12, Loadings, Weights, Q, models: 2)]));
        Assert.Contains("more than one model", TestApp.Messages());
        // Predict cleared the result before the failing load, so none is kept.
        Assert.Null(window.predictionNew);

        // A data info array that runs into the next block header is refused, and its copy goes.
        string split = CalFile(MeanSpectrum, 12, Loadings, Weights, Q, dataInfo: 600);
        Assert.Equal(-1, window.OpenEquations([split]));
        // The size of 600 in the first directory entry triggers this message.
        Assert.Contains("splitted block 0", TestApp.Messages());
        Assert.False(File.Exists(split + ".res"));
    }

    [AvaloniaFact]
    public void SavitzkyGolayDerivativeModel()
    {
        // A first derivative over 5 points (2 left, 2 right) with a quadratic: on a straight line
        // it gives the slope per point, and 0 where the window does not fit.
        double[,] p = new double[2, 8], w = new double[2, 8];
        // p and w cover 8 model points; the second weight row repeats 0, 0.1 and 0.2.
        for (int i = 0; i < 8; i++) { p[0, i] = 1 + 0.1 * i; p[1, i] = 0.5 - 0.05 * i; w[0, i] = 0.3 + 0.02 * i; w[1, i] = 0.1 * (i % 3); }
        // A straight line of 10 points rising by 0.01 per point.
        float[] line = Enumerable.Range(0, 10).Select(i => 0.2f + 0.01f * i).ToArray();
        MainWindow window = new MainWindow();
        Assert.Equal(0, window.OpenSpectra(OpenSpectraTests.IsiFile("line.nir", 1100, 2, [line])));
        // A zero mean spectrum and meany 3 make each prediction 3 plus the dot product of the
        // derivative with b.
        Assert.Equal(0, window.OpenEquations([CalFile(new double[8], 3, p, w, Q, derivative: [1, 5, 2])]));
        // The expected der row for the CAL derivative bytes 1, 5 and 2.
        Assert.Equal([3, 1, 2, 2, 2], Enumerable.Range(0, 5).Select(k => window.predictionNew!.der[0, k]));
        for (int f = 0; f < 2; f++)
        {
            double[] b = Coefficients(p, w, Q, f);
            // The test expects only model points 2 to 5 to carry the slope 0.01, so y = 3 + 0.01 *
            // (b2 + b3 + b4 + b5).
            Assert.Equal(3 + 0.01 * Enumerable.Range(2, 4).Sum(i => b[i]), window.predictionNew!.l_erg[0][0][f], 4);
        }
    }
}
