/*
 * Tests the older prediction path end to end. Each test builds a spectra file and binary equation,
 * library, outlier or standardisation files with the Bytes builder, and opens them on a fresh
 * MainWindow. It then compares window.predictionOld results with values recomputed here from the
 * same samples. Most expected values come from Model(j), the ten spectrum points the equations
 * cover. OpenSpectra has to succeed before OpenEquations, whose return codes and message box texts
 * the refusal test checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Spectra_Viewer.Tests;

public class PredictionOldTests
{
    // Two samples of 12 points from 1100 nm in steps of 2; the equations cover 1102 to 1120, so
    // one point is trimmed at each end and model point k is spectrum point k + 1.
    static readonly float[][] Samples = [Sample(0), Sample(1)];
    /// <summary>
    /// Sets the mask length, the reserved MSC mean length and the point count written into every
    /// equation and outlier header, so changing it reshapes all the built files.
    /// </summary>
    const int ModelPoints = 10;

    /// <summary>
    /// The quadratic term and the i * 7 % 5 ripple keep the spectrum from being linear, which the
    /// scatter corrections would flatten; for example Sample(0)[1] = 0.3 + 0.05 - 0.004 + 0.01 * 2
    /// = 0.366, and sample 1 adds 0.1 to every point.
    /// </summary>
    static float[] Sample(int j) => Enumerable.Range(0, 12).Select(i => (float)(0.3 + 0.05 * i - 0.004 * i * i + 0.1 * j + 0.01 * (i * 7 % 5))).ToArray();

    /// <summary>
    /// Spectrum points 1 to 10, wavelengths 1102 to 1120, the same window EqaFile declares with
    /// start 1102.
    /// </summary>
    static float[] Model(int j) => Samples[j].Skip(1).Take(ModelPoints).ToArray();

    /// <summary>
    /// Selected holds model point indices paired in order with Coefs; MscMean is written only when
    /// Scatt is 4, and a null Der takes the default set in EqaFile.
    /// </summary>
    record Eqa(string Name, float B0, int[] Selected, float[] Coefs, int Scatt = 0, int[]? Der = null, float[]? MscMean = null);

    static string EqaFile(string method, float start, params Eqa[] eqs)
    {
        // Each equation reserves 128 + 8 + ModelPoints + 4 * ModelPoints bytes plus its
        // coefficients; two equations with 2 and 3 coefficients need 384 + 194 + 198 = 776 bytes.
        Bytes b = new Bytes(384 + eqs.Sum(e => 136 + 5 * ModelPoints + 4 * e.Coefs.Length))
            .I16(0, 9).I16(2, eqs.Length).I16(6, ModelPoints).Text(18, "EQA test").Text(89, method)
            .I16(160, 1).I16(162, ModelPoints).F32(204, start).F32(232, 2).F32(260, start + 2 * (ModelPoints - 1));
        int pos = 384;
        foreach (Eqa e in eqs)
        {
            // Equation blocks follow one another from byte 384, so pos carries each block's end
            // into the next.
            b.Text(pos, e.Name).I16(pos + 18, e.Coefs.Length).F32(pos + 26, e.B0).I16(pos + 58, e.Scatt).I16(pos + 66, 1);
            pos += 128;
            if (e.Scatt == 4) { b.F32(pos, e.MscMean!); pos += 4 * ModelPoints; }
            // Every equation except the derivative test's uses [0, 1, 1, 1].
            int[] der = e.Der ?? [0, 1, 1, 1];
            for (int k = 0; k < 4; k++) b.I16(pos + 2 * k, der[k]);
            pos += 8;
            // The mask is one byte per model point, set to 1 at each selected index.
            foreach (int s in e.Selected) b.Data[pos + s] = 1;
            pos += ModelPoints;
            b.F32(pos, e.Coefs);
            pos += 4 * e.Coefs.Length;
        }
        return b.Save("test.eqa");
    }

    /// <summary>
    /// The standard spans 1100 to 1100 + 2 * (n - 1); with 12 values that is the whole spectrum, so
    /// standard point k + 1 lines up with model point k. Without arguments, shifts are zeros and
    /// slopes are all 1.
    /// </summary>
    static string StdFile(string method, float[] offsets, float[]? slopes = null, float[]? shifts = null)
    {
        return new Bytes(672 + 4 * (3 * offsets.Length + 4)).I16(0, 6).I16(6, offsets.Length).Text(407, method).I16(416, 1)
            .F32(460, 1100).F32(488, 2).F32(516, 1100 + 2 * (offsets.Length - 1)).F32(672, shifts ?? new float[offsets.Length])
            .F32(672 + 4 * (offsets.Length + 4), offsets).F32(672 + 4 * (2 * offsets.Length + 4), slopes ?? offsets.Select(o => 1f).ToArray())
            .Save("test.std");
    }

    /// <summary>
    /// The method defaults to M5, the method the equation files use, so no standardisation is
    /// needed unless a test passes another.
    /// </summary>
    static MainWindow Open(string method = "M5")
    {
        MainWindow window = new MainWindow();
        Assert.Equal(0, window.OpenSpectra(OpenSpectraTests.IsiFile("two.nir", 1100, 2, Samples, method)));
        return window;
    }

    /// <summary>
    /// For example, Protein on Model(j) gives 1.5 + 10 * x[1] - 5 * x[3].
    /// </summary>
    static float Expected(Eqa e, float[] x) => e.B0 + e.Selected.Select((s, k) => e.Coefs[k] * x[s]).Sum();

    [AvaloniaFact]
    public void PredictsEveryEquationForEverySampleAndSavesResults()
    {
        Eqa protein = new Eqa("Protein", 1.5f, [1, 3], [10, -5]);
        Eqa moisture = new Eqa("Moisture", 2, [0, 2, 9], [1, 2, 3]);
        string lib = new Bytes(896 + 512).I16(0, 17).I16(2, 1).I16(6, 2).I16(8, 1).Text(384, "Protein")
            .Text(896, "L1").Text(896 + 29, "lab1").F32(896 + 384, 12.5f).Save("test.lib");
        MainWindow window = Open();
        Assert.Equal(0, window.OpenEquations([EqaFile("M5", 1102, protein, moisture), lib]));

        for (int j = 0; j < 2; j++)
        {
            Assert.Equal(Expected(protein, Model(j)), window.predictionOld!.LibraryPredictions[j, 0], 4);
            Assert.Equal(Expected(moisture, Model(j)), window.predictionOld.LibraryPredictions[j, 1], 4);
        }
        // Opening equations trims only the copy used for prediction; the loaded spectra keep their
        // full 1100 to 1122 range.
        Assert.Equal(1100, window.spectra!.StartWavelength);
        Assert.Equal(1122, window.spectra.EndWavelength);
        string info = window.FindControl<TextBox>("Info")!.Text!;
        Assert.Contains("Moisture: " + window.predictionOld.LibraryPredictions[1, 1], info);
        Assert.Contains("L1\tlab1\t12.5", info);

        string results = Bytes.TempFile("results.tab");
        Assert.Equal(0, window.SaveResults(results));
        // Saving twice still gives a header plus one row per sample, so the second save does not
        // add rows to the file.
        Assert.Equal(0, window.SaveResults(results));
        string[] lines = File.ReadAllLines(results);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("sample\tProtein\tMoisture", lines[0]);
        // The row for S2 ends with a further 0 column after the two predictions.
        Assert.Equal($"S2\t{window.predictionOld.LibraryPredictions[1, 0]}\t{window.predictionOld.LibraryPredictions[1, 1]}\t0", lines[2]);
    }

    [AvaloniaFact]
    public void DerivativeWithSmoothingShiftsTheMask()
    {
        // Gap 2 and a 3-point smooth: the mask moves by 2, and point i is the mean of
        // d[i-1..i+1] with d[k] = x[k-1] - x[k+1].
        Eqa eq = new Eqa("Fat", 0.5f, [1, 4], [2, -3], Der: [1, 2, 3, 1]);
        MainWindow window = Open();
        Assert.Equal(0, window.OpenEquations([EqaFile("M5", 1102, eq)]));
        float[] x = Model(1);
        Func<int, float> d = k => x[k - 1] - x[k + 1];
        Func<int, float> smooth = i => (d(i - 1) + d(i) + d(i + 1)) / 3;
        // smooth(3) reads x[1] to x[5] and smooth(6) reads x[4] to x[8], so both stay inside the
        // ten model points.
        Assert.Equal(0.5f + 2 * smooth(3) - 3 * smooth(6), window.predictionOld!.LibraryPredictions[1, 0], 4);
    }

    [AvaloniaFact]
    public void ScatterCorrections()
    {
        int[] selected = [0, 4, 9];
        float[] coefs = [1, -2, 3];
        // Because the mean is 2 * Model(0) + 1 and Model(1) is Model(0) + 0.1, c1 comes out as 2
        // for both samples, and msc equals mscMean itself.
        float[] mscMean = Model(0).Select(v => 2 * v + 1).ToArray();
        MainWindow window = Open();
        Assert.Equal(0, window.OpenEquations([EqaFile("M5", 1102,
            new Eqa("Snv", 10, selected, coefs, Scatt: 2), new Eqa("Detrend", 10, selected, coefs, Scatt: 3),
            new Eqa("Msc", 10, selected, coefs, Scatt: 4, MscMean: mscMean))]));
        for (int j = 0; j < 2; j++)
        {
            float[] x = Model(j);
            int n = x.Length;
            double mean = x.Average();
            // The standard deviation divides by n - 1, the sample form the expected SNV values
            // assume.
            double sd = Math.Sqrt(x.Sum(v => (v - mean) * (v - mean)) / (n - 1));
            float[] snv = x.Select(v => (float)((v - mean) / sd)).ToArray();

            // These are index positions centred on zero; with n = 10 they run -4.5, -3.5, up to
            // 4.5, so their sum is 0 and the slope needs no intercept term.
            double[] t = Enumerable.Range(0, n).Select(k => k - (n - 1) / 2.0).ToArray();
            double slope = t.Zip(x, (a, v) => a * v).Sum() / t.Sum(a => a * a);
            double[] residual = x.Select((v, k) => v - slope * t[k] - mean).ToArray();
            // The quadratic coefficient is fitted to the linear residual alone, as sum(r * t^2) /
            // sum(t^4).
            double q = residual.Select((r, k) => r * t[k] * t[k]).Sum() / t.Sum(a => a * a * a * a);
            float[] detrend = residual.Select((r, k) => (float)(r - t[k] * t[k] * q)).ToArray();

            // c1 is the regression slope of the MSC mean on the sample, and msc maps the sample
            // onto the mean's level and scale.
            double c1 = x.Select((v, k) => (v - mean) * (mscMean[k] - mscMean.Average())).Sum() / x.Sum(v => (v - mean) * (v - mean));
            float[] msc = x.Select(v => (float)(c1 * v + mscMean.Average() - c1 * mean)).ToArray();

            Assert.Equal(Expected(new Eqa("", 10, selected, coefs), snv), window.predictionOld!.LibraryPredictions[j, 0], 0.001);
            Assert.Equal(Expected(new Eqa("", 10, selected, coefs), detrend), window.predictionOld.LibraryPredictions[j, 1], 0.001);
            Assert.Equal(Expected(new Eqa("", 10, selected, coefs), msc), window.predictionOld.LibraryPredictions[j, 2], 0.001);
        }
    }

    [AvaloniaFact]
    public void HotellingFromAnOutlierModel()
    {
        // Two factors over model points 0 and 5, 20 samples: H = 20 / 2 * sum((score - centre)^2 * scale).
        string pca = new Bytes(442).I16(0, 12).I16(2, 2).I16(384, 0).I16(386, 1).I16(388, 1).I16(390, 1)
            .I16(392, ModelPoints).I16(394, 2).I16(396, 2).I16(398, 20)
            .F32(410, 0.1f, 0.2f, 0.5f, 2f, 1f, 2f, 3f, -1f).Save("test.pca");
        // This sets the mask bytes at 400 and 405 in the saved file, marking model points 0 and 5.
        pca = WithSelection(pca, 400, [0, 5]);
        MainWindow window = Open();
        Assert.Equal(0, window.OpenEquations([EqaFile("M5", 1102, new Eqa("Protein", 1, [0], [1])), pca]));
        for (int j = 0; j < 2; j++)
        {
            float[] x = Model(j);
            // The loadings (1, 2) and (3, -1) are the last four floats written at 410, and the
            // centres 0.1 and 0.2 and scales 0.5 and 2 come first; 10 in the next line is 20
            // samples over 2 factors.
            double s0 = x[0] * 1 + x[5] * 2, s1 = x[0] * 3 - x[5];
            double h = 10 * ((s0 - 0.1) * (s0 - 0.1) * 0.5 + (s1 - 0.2) * (s1 - 0.2) * 2);
            Assert.Equal(h, window.predictionOld!.LibraryHotellingStatistics[j], 3);
        }
    }

    static string WithSelection(string file, int offset, int[] selected)
    {
        byte[] data = File.ReadAllBytes(file);
        foreach (int s in selected) data[offset + s] = 1;
        File.WriteAllBytes(file, data);
        return file;
    }

    [AvaloniaFact]
    public void StandardisationWhenMethodsDiffer()
    {
        float[] offsets = Enumerable.Range(0, 12).Select(i => 0.01f * i).ToArray();
        Eqa eq = new Eqa("Protein", 1, [2, 7], [4, 5]);
        MainWindow window = Open("N2");
        Assert.Equal(0, window.OpenEquations([StdFile("M5", offsets), EqaFile("M5", 1102, eq)]));
        // Standard point k + 1 is the offset for model point k; with unit slopes and no shifts,
        // x[2] is Model(0)[2] + 0.03.
        float[] x = Model(0).Select((v, k) => v + offsets[k + 1]).ToArray();
        Assert.Equal(Expected(eq, x), window.predictionOld!.LibraryPredictions[0, 0], 4);

        // Slopes below 1 and shifts of up to two points either way: model point k reads the
        // spectrum at k + d[k] by linear interpolation, times the slope, plus the offset, all taken
        // from standard point k + 1 of the wider standard.
        float[] d = [0, 0.25f, -0.5f, -1.5f, 0.75f, 1.25f, -2.25f, 0.5f, -0.25f, 0];
        // The end points keep their own index, and point 4, for example, gets 4 - 1.5 = 2.5.
        float[] shifts = Enumerable.Range(0, 12).Select(i => i is > 0 and < 11 ? i + d[i - 1] : i).ToArray();
        float[] slopes = Enumerable.Range(0, 12).Select(i => 0.9f + 0.01f * i).ToArray();
        Eqa shifted = new Eqa("Protein", 1, [1, 3, 5, 6], [4, 5, -3, 2]);
        Assert.Equal(0, window.OpenEquations([StdFile("M5", offsets, slopes, shifts), EqaFile("M5", 1102, shifted)]));
        for (int j = 0; j < 2; j++)
        {
            float[] m = Model(j);
            // For example, at(3.75) = 0.25 * m[3] + 0.75 * m[4]; the exact-index branch keeps
            // at(9) from reading m[10].
            Func<float, float> at = p => { int a = (int)Math.Floor(p); return p == a ? m[a] : (a + 1 - p) * m[a] + (p - a) * m[a + 1]; };
            float[] standardised = Enumerable.Range(0, ModelPoints).Select(k => slopes[k + 1] * at(k + d[k]) + offsets[k + 1]).ToArray();
            Assert.Equal(Expected(shifted, standardised), window.predictionOld!.LibraryPredictions[j, 0], 4);
        }
    }

    [AvaloniaFact]
    public void RefusalsReachTheMessageBox()
    {
        Eqa eq = new Eqa("Protein", 1, [2], [4]);
        MainWindow window = Open("INSTR002");
        // INSTR002 spectra with LABMETH1 equations and no standard file give -11.
        Assert.Equal(-11, window.OpenEquations([EqaFile("LABMETH1", 1102, eq)]));
        Assert.Contains("error -11, a standardisation is needed", TestApp.Messages());
        // A standard for M7 does not match the LABMETH1 equations, which gives -12.
        Assert.Equal(-12, window.OpenEquations([StdFile("M7", new float[12]), EqaFile("LABMETH1", 1102, eq)]));
        Assert.Contains("error -12, the standardisation is for another method", TestApp.Messages());
        // Equations from 1090 to 1108 start before the 1100 spectrum start, which gives -2.
        Assert.Equal(-2, window.OpenEquations([EqaFile("INSTR002", 1090, eq)]));
        Assert.Contains("error -2, the spectra do not cover", TestApp.Messages());
    }

    [AvaloniaFact]
    public void NegativePredictionIsReportedAsAThousandth()
    {
        MainWindow window = Open();
        Assert.Equal(0, window.OpenEquations([EqaFile("M5", 1102, new Eqa("Protein", -100, [2], [1]))]));
        // Here x[2] is 0.424, so the raw value is -99.576, which is reported as 0.001.
        Assert.Equal(0.001f, window.predictionOld!.LibraryPredictions[0, 0]);
    }
}
