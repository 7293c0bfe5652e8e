/*
 * Tests OpenSpectra for each reader it dispatches to (SPC, ISI, OPUS, SVF, CSV and XML) by
 * building small files and checking the plot lines, the Info text and the fields the readers fill.
 * IsiFile is shared with GramsTests as the spectra source for predictions. The last test checks
 * that a failing file returns its code, shows it and leaves the earlier file on screen.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OxyPlot.Series;
using Xunit;

namespace Spectra_Viewer.Tests;

public class OpenSpectraTests
{
    /// <summary>
    /// Two samples of four points; every value is an exact binary fraction, so it survives the
    /// float round trip unchanged.
    /// </summary>
    static readonly float[][] Values = [[0.5f, 0.25f, 0.75f, 1f], [0.125f, 0.375f, 0.625f, 0.875f]];

    /// <summary>
    /// An ISI spectra file: header, one constituent name, then 512-byte records from byte 896.
    /// </summary>
    internal static string IsiFile(string name, float start, float step, float[][] values, string method = "M5")
    {
        int points = values[0].Length;
        // A record is rounded up to a multiple of 128: 4 points give 384 + 16 = 400, so 512 bytes.
        int record = ((384 + 4 * points + 127) / 128) * 128;
        // The header and constituent name take 896 bytes, and one record per sample follows.
        Bytes b = new Bytes(896 + values.Length * record)
            .I16(0, 1).I16(2, values.Length).I16(6, points).I16(8, 1)
            .Text(18, "ISI test file").Text(89, method).Text(151, "NIRS").I16(160, 1).I16(162, points)
            .F32(204, start).F32(232, step).F32(260, start + step * (points - 1)).Text(384, "Protein");
        for (int j = 0; j < values.Length; j++)
        {
            int cp = 896 + j * record;
            // Each record holds the name, id, a number, the values at +256 and a lab value of 10 +
            // j in its last 128 bytes.
            b.Text(cp, "S" + (j + 1)).Text(cp + 29, "id" + (j + 1)).I32(cp + 214, 1000 + j).F32(cp + 256, values[j]).F32(cp + record - 128, 10 + j);
        }
        return b.Save(name);
    }

    static MainWindow Open(string file)
    {
        MainWindow window = new MainWindow();
        Assert.Equal(0, window.OpenSpectra(file));
        return window;
    }

    /// <summary>
    /// The plot holds one line per sample with x over wavelength and the file's values.
    /// </summary>
    static void AssertPlot(MainWindow window, float start, float step, float[][] values)
    {
        // Every series is cast to LineSeries, one per sample.
        LineSeries[] lines = window.plotModel!.Series.Cast<LineSeries>().ToArray();
        Assert.Equal(values.Length, lines.Length);
        for (int j = 0; j < values.Length; j++)
        {
            Assert.Equal(values[j].Length, lines[j].Points.Count);
            for (int i = 0; i < values[j].Length; i++)
            {
                // x is compared to 3 decimals and y to 5.
                Assert.Equal(start + i * step, lines[j].Points[i].X, 3);
                Assert.Equal(values[j][i], lines[j].Points[i].Y, 5);
            }
        }
        Assert.NotNull(window.FindControl<Image>("Plot")!.Source);
    }

    static string InfoText(MainWindow window) => window.FindControl<TextBox>("Info")!.Text!;

    [AvaloniaFact]
    public void OpensSpc()
    {
        // Each SPC record is a 32-byte header followed by the point values.
        int points = 4, record = 32 + 4 * points;
        Bytes b = new Bytes(512 + 2 * record + 64)
            .Text(0, "\x04K").I16(4, points).F64(8, 1100, 1106).I16(24, 2).Text(88, "SPC test file")
            .I32(248, 512 + 2 * record).Text(512 + 2 * record, "\r\nSERIALNO =Wheat\r\nAVERAGE=32\r\nINTEGTIME=100\r\n  ");
        b.Data[3] = 0x80;
        for (int j = 0; j < 2; j++)
        {
            b.Data[512 + j * record + 1] = 0x80;
            b.F32(512 + j * record + 32, Values[j]);
        }
        MainWindow window = Open(b.Save("two.spc"));
        // From 1100 to 1106 over 4 points the plot step is 2.
        AssertPlot(window, 1100, 2, Values);
        Assert.Contains("Wheat", InfoText(window));
        Assert.Contains("SPC test file", InfoText(window));
        Assert.Equal("32", window.spectra!.ave);
        Assert.Equal("100", window.spectra.intTime);
    }

    [AvaloniaFact]
    public void OpensIsi()
    {
        MainWindow window = Open(IsiFile("two.nir", 1100, 2, Values));
        AssertPlot(window, 1100, 2, Values);
        Assert.Equal(["S1", "S2"], window.spectra!.l_samplename);
        // The 11 is the lab value 10 + 1 written for the second sample.
        Assert.Equal(11, window.spectra.LabelMatrix[1, 0]);
        string info = InfoText(window);
        Assert.Contains("ISI test file", info);
        Assert.Contains("M5", info);
        Assert.Contains("NIRS", info);
    }

    [AvaloniaFact]
    public void OpensOpus()
    {
        Bytes b = new Bytes(360).I16(0, 0x0a0a).I16(2, -258).I16(12, 24).I16(20, 3)
            .I32(24, 4127).I32(32, 100).I32(36, 4111).I32(44, 200).I32(48, 160).I32(56, 300)
            .Text(100, "NPT").I32(108, 4).Text(112, "FXV").F64(120, 1100).Text(128, "LXV").F64(136, 1106)
            .Text(144, "DXU").Text(152, "NM").Text(156, "END")
            .F32(200, Values[0])
            .Text(300, "SRN").Text(308, "Wheat001").Text(316, "END");
        MainWindow window = Open(b.Save("sample.0"));
        // The OPUS file carries one spectrum, so one plot line.
        AssertPlot(window, 1100, 2, [Values[0]]);
        Assert.Equal(3, window.spectra!.xtype);
        Assert.Contains("Wheat001", InfoText(window));
    }

    [AvaloniaFact]
    public void OpensSvf()
    {
        Bytes b = new Bytes(0x680 + 2 * 512).Text(0, "UN").I16(4, 2).I16(12, 1).Text(24, "SVF test file")
            .Text(0x19A, "Wheat").I16(0x1aa, 1).I32(0x1ac, 4).F32(0x1b0, 1100, 2, 1106).Text(0x280, "Protein");
        for (int j = 0; j < 2; j++)
            b.Text(0x680 + j * 512, "Sample" + (j + 1)).F32(0x680 + j * 512 + 178, 12 + j).F32(0x680 + j * 512 + 384, Values[j]);
        MainWindow window = Open(b.Save("two.svf"));
        AssertPlot(window, 1100, 2, Values);
        Assert.Equal(["Sample1", "Sample2"], window.spectra!.l_samplename);
        // The 13 is the 12 + 1 written for the second sample.
        Assert.Equal(13, window.spectra.LabelMatrix[1, 0]);
        Assert.Contains("SVF test file", InfoText(window));
    }

    [AvaloniaFact]
    public void OpensCsvWithItsOwnStep()
    {
        string file = Bytes.TempFile("one.csv");
        File.WriteAllText(file, "Sample name;Wheat A\nDetermination start;2026-12-01 10:30:00\n#;Wavelength (nm);Absorbance\n"
            + "1;1100;0.5\n2;1101;0.25\n3;1102;0.75\n4;1103;1\n");
        MainWindow window = Open(file);
        // The wavelengths 1100 to 1103 give the CSV a step of 1 instead of 2.
        AssertPlot(window, 1100, 1, [Values[0]]);
        Assert.Equal("Wheat A", window.spectra!.l_samplename[0]);
        Assert.Equal(10, window.spectra.l_dates[0, 3]);
    }

    [AvaloniaFact]
    public void OpensXmlSeries()
    {
        string file = Bytes.TempFile("series.xml");
        File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<Serie>\n<SampleNames><string>A</string><string>B</string></SampleNames>\n"
            + "<StartWavelength>1100</StartWavelength><EndWavelength>1106</EndWavelength>\n<Values>"
            + string.Concat(Values.Select(v => "<ArrayOfFloat>" + string.Concat(v.Select(x => $"<float>{x.ToString(System.Globalization.CultureInfo.InvariantCulture)}</float>")) + "</ArrayOfFloat>"))
            + "</Values>\n</Serie>\n");
        MainWindow window = Open(file);
        AssertPlot(window, 1100, 2, Values);
        Assert.Equal(["A", "B"], window.spectra!.l_samplename);

        // A reader that failed once reads the next file.
        string bad = Bytes.TempFile("bad.xml");
        // The XML stops mid-element, so the read fails.
        File.WriteAllText(bad, "<Serie><StartWavelength>");
        Views.Alligator2 reader = new Views.Alligator2();
        Assert.Equal(-1, reader.readspectra(bad));
        // The same reader instance succeeds on a good file after its failure.
        Assert.Equal(0, reader.readspectra(file));
        Assert.Equal(["A", "B"], reader.serie.SampleNames);
    }

    [AvaloniaFact]
    public void BadFilesGiveTheCodeAndKeepThePlot()
    {
        MainWindow window = Open(IsiFile("good.nir", 1100, 2, Values));
        // A type field the ISI reader does not accept makes it return -11.
        Bytes wrongType = new Bytes(1024).I16(0, 9);
        Assert.Equal(-11, window.OpenSpectra(wrongType.Save("wrong.nir")));
        Assert.Contains("wrong.nir: error -11", TestApp.Messages());
        // A file that does not exist gives -1 from the SPC reader.
        Assert.Equal(-1, window.OpenSpectra(Path.Combine(Path.GetTempPath(), "missing.spc")));
        Assert.Contains("missing.spc: error -1", TestApp.Messages());
        // Both failures left the first file and its plot in place.
        Assert.EndsWith("good.nir", window.spectraFile);
        AssertPlot(window, 1100, 2, Values);
    }
}
