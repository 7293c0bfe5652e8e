/*
 * Round-trips two four-point spectra through the save formats and reopens each file with
 * OpenSpectra to compare the samples, wavelengths and header fields. It also checks that an SPC
 * file keeps only the first sample, that ISI files take an appended sample, and that SPC refuses
 * an existing file. TestApp.Messages collects the message box text.
 */
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Spectra_Viewer.Tests;

public class SaveSpectraTests
{
    /// <summary>
    /// All values are binary fractions that floats hold exactly, so the exact Assert.Equal
    /// comparisons survive a round trip through any format.
    /// </summary>
    static readonly float[][] Values = [[0.5f, 0.25f, 0.75f, 1f], [0.125f, 0.375f, 0.625f, 0.875f]];

    static MainWindow Open(string file)
    {
        MainWindow window = new MainWindow();
        Assert.Equal(0, window.OpenSpectra(file));
        return window;
    }

    static void AssertSpectra(MainWindow window, float[][] values)
    {
        Views.Spectra s = window.spectra!;
        Assert.Equal(values.Length, s.SampleCount);
        Assert.Equal(1100, s.StartWavelength);
        // Four points from 1100 in steps of 2 end at 1106.
        Assert.Equal(1106, s.EndWavelength);
        for (int j = 0; j < values.Length; j++)
            for (int i = 0; i < values[j].Length; i++) Assert.Equal(values[j][i], s.l_spect[j, i]);
    }

    [AvaloniaFact]
    public void SpcComesBack()
    {
        MainWindow window = Open(OpenSpectraTests.IsiFile("two.nir", 1100, 2, Values));
        string file = Bytes.TempFile("first.spc");
        Assert.Equal(0, window.SaveSpectra(file));
        // An SPC file keeps only the first sample.
        AssertSpectra(Open(file), [Values[0]]);
    }

    [AvaloniaFact]
    public void IsiComesBackAndTakesAnAppendedSample()
    {
        MainWindow window = Open(OpenSpectraTests.IsiFile("two.nir", 1100, 2, Values));
        string file = Bytes.TempFile("all.nir");
        Assert.Equal(0, window.SaveSpectra(file));
        MainWindow back = Open(file);
        AssertSpectra(back, Values);
        Assert.Equal(["S1", "S2"], back.spectra!.l_samplename);
        Assert.Equal(["id1", "id2"], back.spectra.l_sampleid);
        // Names, ids, dates, method, spectrum name and step all survive the ISI round trip.
        Assert.Equal([1000L, 1001L], back.spectra.ll_dates);
        Assert.Equal("M5", back.spectra.MethodName);
        Assert.Equal("NIRS", back.spectra.SpectrumName);
        Assert.Equal(2, back.spectra.WavelengthStep);

        string csv = Bytes.TempFile("third.csv");
        // The four wavelengths match the ISI file's range, so AppendIsi can add this sample as a
        // third one named Wheat A.
        File.WriteAllText(csv, "Sample name;Wheat A\n#;Wavelength;Absorbance\n1;1100;2\n2;1102;3\n3;1104;4\n4;1106;5\n");
        Assert.Equal(0, Open(csv).AppendIsi(file));
        MainWindow appended = Open(file);
        AssertSpectra(appended, [Values[0], Values[1], [2, 3, 4, 5]]);
        Assert.Equal(["S1", "S2", "Wheat A"], appended.spectra!.l_samplename);
    }

    [AvaloniaFact]
    public void TxtHoldsWavelengthsAndValues()
    {
        MainWindow window = Open(OpenSpectraTests.IsiFile("two.nir", 1100, 2, Values));
        string file = Bytes.TempFile("two.txt");
        Assert.Equal(0, window.SaveSpectra(file));
        string[] lines = File.ReadAllLines(file).Where(l => l != "").ToArray();
        Assert.Equal("1100\t1102\t1104\t1106\t", lines[0]);
        Assert.Equal(string.Join("\t", Values[1].Select(v => v.ToString("F8"))) + "\t", lines[2]);
    }

    [AvaloniaFact]
    public void SpcDoesNotOverwrite()
    {
        MainWindow window = Open(OpenSpectraTests.IsiFile("two.nir", 1100, 2, Values));
        string file = Bytes.TempFile("taken.spc");
        File.WriteAllText(file, "keep");
        // It returns -1 with an exists-already message and leaves the existing text untouched.
        Assert.Equal(-1, window.SaveSpectra(file));
        Assert.Contains("exists already", TestApp.Messages());
        Assert.Equal("keep", File.ReadAllText(file));
    }
}
