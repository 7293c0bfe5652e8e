/*
 * Main window of a spectra viewer. It reads a spectra file into a Spectra object, plots every
 * sample, and predicts constituent values with a set of equation files. OpenSpectra and
 * OpenEquations share the spectra and equationFiles fields, and both end in Predict, so the user
 * can load the two in either order and whichever comes second produces the prediction. Predict
 * takes the GRAMS path when any file ends in .cal and the ISI path otherwise, and stores the
 * result in predictionOld or predictionNew, which SaveResults writes. Failures show a message box
 * and return a negative code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.SkiaSharp;
using Spectra_Viewer.Views;

namespace Spectra_Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// A series of spectra as Views/Alligator2 reads it from XML: the sample names, the wavelength
    /// range and one row of values per sample.
    /// </summary>
    public class Serie
    {
        public string[] SampleNames = [];
        public float StartWavelength;
        public float EndWavelength;
        /// <summary>
        /// Values[j] is the row of sample j; OpenSpectra takes the point count from the length of
        /// Values[0].
        /// </summary>
        public float[][] Values = [];
    }

    /// <summary>
    /// The spectra on screen, null until a file has been read; it is replaced only after a read
    /// succeeds, so a failing file leaves the previous one in place.
    /// </summary>
    public Spectra? spectra;
    /// <summary>
    /// Path of the shown spectra; ShowSpectra uses it for the plot title and the Info text.
    /// </summary>
    public string spectraFile = "";
    /// <summary>
    /// Rebuilt on every ShowSpectra call; the tests read its series to check the plot.
    /// </summary>
    public PlotModel? plotModel;
    /// <summary>
    /// The equation set from the last OpenEquations call; it is emptied when prediction fails, so
    /// later spectra files skip prediction instead of hitting the same error.
    /// </summary>
    public List<string> equationFiles = new();
    /// <summary>
    /// Predict clears both of these and only the chosen path stores its own, so at most one is set
    /// after a prediction.
    /// </summary>
    public PredictionOld? predictionOld;
    public PredictionNew? predictionNew;

    public MainWindow()
    {
        InitializeComponent();
    }

    async void OpenSpectra_Click(object? sender, RoutedEventArgs e)
    {
        // Only the first picked file is opened; the handler is async void so it can await the
        // picker.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open spectra" });
        if (files.Count > 0) OpenSpectra(files[0].Path.LocalPath);
    }

    async void SaveSpectra_Click(object? sender, RoutedEventArgs e)
    {
        // SaveSpectra picks the writer from the extension the user types, so the title lists the
        // accepted ones.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Save spectra as (.spc, .nir, .cal, .txt)" });
        if (file != null) SaveSpectra(file.Path.LocalPath);
    }

    async void AppendIsi_Click(object? sender, RoutedEventArgs e)
    {
        // The overwrite prompt is off because an existing ISI file is an expected target here.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Append to ISI file", ShowOverwritePrompt = false });
        if (file != null) AppendIsi(file.Path.LocalPath);
    }

    async void OpenEquation_Click(object? sender, RoutedEventArgs e)
    {
        // Several files can be picked because an ISI prediction may need an .eqa together with its
        // .pca, .lib or .std files, all loaded as one set.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open equation (.eqa, .pca, .lib, .std or GRAMS .cal)", AllowMultiple = true });
        if (files.Count > 0) OpenEquations(files.Select(f => f.Path.LocalPath).ToList());
    }

    async void SaveResults_Click(object? sender, RoutedEventArgs e)
    {
        // No overwrite prompt, because the target is a file that results are added to.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Save results", ShowOverwritePrompt = false });
        if (file != null) SaveResults(file.Path.LocalPath);
    }

    /// <summary>
    /// Reads a spectra file with the reader that its extension names, shows it and predicts with
    /// the loaded equation. A negative code goes to the message box and the previous plot stays.
    /// </summary>
    public int OpenSpectra(string file)
    {
        // Lower-casing lets .NIR or .SPC match the same branches as their lower-case forms.
        string ext = Path.GetExtension(file).ToLower();
        Spectra s = new Spectra();
        int rc;
        if (ext == ".spc")
        {
            // For SPC the header and the data are read into the same object.
            rc = s.readSPChead(file);
            if (rc >= 0) rc = s.readSPC(file);
        }
        else if (ext == ".nir" || ext == ".cal")
        {
            // For ISI the first object only reads the header; a new Spectra sized with its
            // SampleCount and PointCount then reads the data.
            rc = s.readISIhead(file);
            if (rc >= 0)
            {
                s = new Spectra(s.SampleCount, s.PointCount);
                rc = s.readISI(file);
            }
        }
        else if (ext == ".svf")
        {
            // SVF follows the same two-step pattern: header into a throwaway object, data into one
            // sized from it.
            rc = s.readSVFhead(file);
            if (rc >= 0)
            {
                s = new Spectra(s.SampleCount, s.PointCount);
                rc = s.readSVF(file);
            }
        }
        else if (ext == ".csv")
        {
            rc = s.readCSV(file);
        }
        else if (ext == ".xml")
        {
            // The XML series is read by Alligator2 and copied into a Spectra sample by sample.
            Alligator2 alligator = new Alligator2();
            rc = alligator.readspectra(file);
            if (rc >= 0)
            {
                Serie serie = alligator.serie;
                s = new Spectra(serie.Values.Length, serie.Values[0].Length);
                s.StartWavelength = serie.StartWavelength;
                s.EndWavelength = serie.EndWavelength;
                // The step comes from the range and the point count: 1100 to 1106 over 4 points
                // gives (1106 - 1100) / 3 = 2.
                s.WavelengthStep = (s.EndWavelength - s.StartWavelength) / (s.PointCount - 1);
                for (int j = 0; j < s.SampleCount; j++)
                {
                    // Samples past the end of SampleNames get an empty name, which the naming step
                    // below then fills.
                    s.l_samplename[j] = j < serie.SampleNames.Length ? serie.SampleNames[j] : "";
                    for (int i = 0; i < s.PointCount; i++) s.l_spect[j, i] = serie.Values[j][i];
                }
            }
        }
        else if (int.TryParse(ext.TrimStart('.'), out _))
        {
            rc = s.readOPUShead(file);
        }
        else
        {
            // An unknown extension gives -1 and the same message box as a failed read.
            rc = -1;
        }
        // Returning here before anything is assigned keeps the previous spectra, file name and
        // plot on screen.
        if (rc < 0)
        {
            MessageBox.Show("Spectra Viewer", $"Cannot read {file}: error {rc}");
            return rc;
        }

        // Some readers leave the sample names empty; the writers need them.
        string name = Path.GetFileNameWithoutExtension(file);
        if (s.l_samplename == null) s.l_samplename = new string[s.SampleCount];
        for (int j = 0; j < s.SampleCount; j++)
        {
            // For example, a three-sample file wheat.nir with no names gives wheat_1, wheat_2 and
            // wheat_3, and a one-sample file gives plain wheat.
            if (string.IsNullOrEmpty(s.l_samplename[j])) s.l_samplename[j] = s.SampleCount > 1 ? name + "_" + (j + 1) : name;
        }
        // The single samplename falls back to the first sample's name.
        if (string.IsNullOrEmpty(s.samplename)) s.samplename = s.l_samplename[0];

        // Both fields are set before ShowSpectra and Predict, which read them.
        spectra = s;
        spectraFile = file;
        ShowSpectra();
        Predict();
        return rc;
    }

    void ShowSpectra()
    {
        // Callers set spectra first, so it is not checked for null here.
        Spectra s = spectra!;
        plotModel = new PlotModel { Title = Path.GetFileName(spectraFile) };
        for (int j = 0; j < s.SampleCount; j++)
        {
            LineSeries line = new LineSeries { Title = s.l_samplename[j] };
            for (int i = 0; i < s.PointCount; i++)
            {
                // Files with uneven x carry one x per point in xdata; the others use start + i *
                // step, so point 3 of 1100 step 2 is at 1106.
                double x = s.type_uneven ? s.xdata[i] : s.StartWavelength + i * s.WavelengthStep;
                line.Points.Add(new DataPoint(x, s.l_spect[j, i]));
            }
            plotModel.Series.Add(line);
        }
        // The plot is rendered to an 800 by 600 PNG in memory and shown as a bitmap in the Plot
        // image.
        using (MemoryStream png = new MemoryStream())
        {
            new PngExporter { Width = 800, Height = 600 }.Export(plotModel, png);
            // The stream is rewound after the export so the Bitmap reads the PNG from its first
            // byte.
            png.Position = 0;
            Plot.Source = new Bitmap(png);
        }
        // Info is overwritten here and Predict appends to it, so each redraw drops earlier
        // prediction text; only the first SampleCount names are listed.
        Info.Text = $"File: {spectraFile}\nSpectrum name: {s.SpectrumName}\nFile id: {s.fileid}\nMethod name: {s.MethodName}\n"
            + $"Range: {s.StartWavelength} - {s.EndWavelength}, step {s.WavelengthStep}, {s.PointCount} points\n"
            + $"Samples: {s.SampleCount}\n" + string.Join("\n", s.l_samplename.Take(s.SampleCount)) + "\n";
    }

    /// <summary>
    /// Writes the spectra by the file's extension: .spc (the first sample), .nir or .cal (every
    /// sample) or .txt.
    /// </summary>
    public int SaveSpectra(string file)
    {
        // -1 without spectra, and no message is shown in that case.
        if (spectra == null) return -1;
        string ext = Path.GetExtension(file).ToLower();
        int rc;
        if (ext == ".spc") rc = spectra.writeSPC(file);
        else if (ext == ".nir" || ext == ".cal") rc = spectra.writeAllISI(file);
        else if (ext == ".txt") rc = spectra.writeTXT(file);
        else rc = -2;
        // A -1 from a writer is reported as an existing file, and any other negative code,
        // including -2 for an unknown extension, as a wrong extension.
        if (rc < 0) MessageBox.Show("Spectra Viewer", rc == -1 ? $"{file} exists already: not written" : $"Cannot write {file}: use .spc, .nir, .cal or .txt");
        return rc;
    }

    /// <summary>
    /// Adds the first spectrum as a new sample to an existing or new ISI file.
    /// </summary>
    public int AppendIsi(string file)
    {
        if (spectra == null) return -1;
        // The writer's code is returned as it is, with no message box here, unlike SaveSpectra.
        return spectra.writeISI(file);
    }

    /// <summary>
    /// Keeps the equation files and predicts with them. GRAMS .cal files go to Grams and
    /// PredictionNew; .eqa, .pca, .lib and .std go to PredictionOld.
    /// </summary>
    public int OpenEquations(List<string> files)
    {
        // The list is stored first because Predict reads it from the field.
        equationFiles = files;
        // Redrawing resets Info, so prediction text from an earlier equation set does not pile up
        // under the new one.
        if (spectra != null) ShowSpectra();
        int rc = Predict();
        // After a failure the list is cleared, so a later OpenSpectra does not reload the same
        // files and Predict returns 0 at once.
        if (rc < 0) equationFiles = new List<string>();
        return rc;
    }

    /// <summary>
    /// Loads the equation files afresh and, when spectra are loaded, predicts every sample.
    /// </summary>
    int Predict()
    {
        // No equation files means nothing to predict, which counts as success.
        if (equationFiles.Count == 0) return 0;
        // Both results are cleared first, so a failed prediction leaves neither, and SaveResults
        // then returns -1.
        predictionOld = null;
        predictionNew = null;
        // A single .cal anywhere in the list sends the whole list to PredictGrams, which reads
        // every file as a CAL file.
        return equationFiles.Any(f => Path.GetExtension(f).ToLower() == ".cal") ? PredictGrams() : PredictIsi();
    }

    int PredictIsi()
    {
        // All files load into one PredictionOld in the order of the list.
        PredictionOld p = new PredictionOld();
        string std = "";
        // Only an .eqa turns the set into something that predicts; .pca, .lib and .std on their
        // own are loaded but not applied.
        bool equation = false;
        foreach (string file in equationFiles)
        {
            string ext = Path.GetExtension(file).ToLower();
            // The -2 stays for an extension none of the readers takes, and it is reported as wrong
            // type or sizes.
            int rc = -2;
            if (ext == ".eqa") { rc = p.readEQA(file); equation = true; }
            else if (ext == ".pca") rc = p.readPCA(file);
            else if (ext == ".lib") rc = p.readLIB(file);
            else if (ext == ".std") { rc = p.readSTD(file); std = file; }
            if (rc < 0)
            {
                string meaning = rc == -1 ? "the file is missing" : rc == -10 ? "unsupported pre-treatment" : "wrong type or sizes";
                MessageBox.Show("Spectra Viewer", $"Cannot load {file}: error {rc}, {meaning}");
                return rc;
            }
        }
        // Without spectra or without an .eqa the files count as loaded and 0 is returned with no
        // prediction.
        if (spectra == null || !equation) return 0;

        // The spectra are checked against the equation first, with the .std path or an empty
        // string; calculate runs only when that check passes.
        int code = p.checknireqa(spectra, std);
        if (code >= 0) code = p.calculate(spectra);
        if (code < 0)
        {
            MessageBox.Show("Spectra Viewer", $"Cannot predict: error {code}, {PredictError(code)}");
            return code;
        }
        // Stored only after a successful calculation, so a failure leaves SaveResults with nothing
        // to write.
        predictionOld = p;

        string text = "\nPredictions (ISI equation)\n";
        for (int j = 0; j < spectra.SampleCount; j++)
        {
            text += spectra.l_samplename[j] + "\n";
            // One line per equation with the sample's predicted value, then the sample's H
            // statistic.
            for (int k = 0; k < p.EqaCount; k++) text += $"  {p.nameeqa[k]}: {p.LibraryPredictions[j, k]}\n";
            text += $"  H: {p.LibraryHotellingStatistics[j]}\n";
        }
        // When the prediction carries its own sample names, those samples are listed with their id
        // and one lab value per constituent name.
        if (p.l_samplename != null)
        {
            text += "\nLibrary\n  sample\tid\t" + string.Join("\t", p.const_name) + "\n";
            for (int i = 0; i < p.libsamples; i++)
            {
                text += $"  {p.l_samplename[i]}\t{p.l_sampleid[i]}";
                for (int k = 0; k < p.const_name.Length; k++) text += "\t" + p.l_lab[i, k];
                text += "\n";
            }
        }
        Info.Text += text;
        return 0;
    }

    int PredictGrams()
    {
        // Every file is read as its own CAL model, and any read failure stops the whole set with
        // -1.
        List<Grams> models = new List<Grams>();
        foreach (string file in equationFiles)
        {
            Grams g = new Grams();
            if (g.readCAL(file) < 0)
            {
                MessageBox.Show("Spectra Viewer", $"Cannot load the GRAMS calibration {file}");
                return -1;
            }
            models.Add(g);
        }
        // The models loaded, but nothing is predicted until spectra are open.
        if (spectra == null) return 0;

        // One constituent per CAL file. A CAL file holds no calibration-sample scores, so H and
        // the neighbour stay empty.
        int nc = models.Count;
        // Every array is sized nc, and index c in the loop below is the position of the CAL file
        // in the list.
        PredictionNew p = new PredictionNew
        {
            nc = nc, nameeqa = new string[nc], sn = new string[nc], mn = new string[nc],
            nw = new int[nc], sw = new float[nc], ew = new float[nc], wi = new float[nc],
            fact = new int[nc], scatt = new int[nc], der = new int[nc, 5],
            mscmean = new float[nc][], oi = new char[nc][], b0 = new float[nc][], bs = new float[nc][][],
            pls1mean = new float[nc][], weights = new float[nc][][], r = new float[nc][],
            cscores = new float[nc][][], calsamples = new string[nc][]
        };
        for (int c = 0; c < nc; c++)
        {
            Grams g = models[c];
            int nw = g.WavelengthCount;
            p.nameeqa[c] = g.const_name;
            // No standardisation or method names come with a CAL file, so both stay empty.
            p.sn[c] = p.mn[c] = "";
            p.nw[c] = nw;
            p.sw[c] = (float)g.StartWavelength;
            p.ew[c] = (float)g.EndWavelength;
            // Spacing from the range: 1102 to 1108 over 4 points gives 6 / 3 = 2.
            p.wi[c] = (float)((g.EndWavelength - g.StartWavelength) / (nw - 1));
            p.fact[c] = g.FactorCount;
            p.scatt[c] = g.scatt;
            // The CAL mean spectrum, converted to float, serves both as the MSC mean and as the
            // PLS1 mean; both slots hold the same array.
            p.mscmean[c] = g.meanctr.Select(v => (float)v).ToArray();
            p.pls1mean[c] = p.mscmean[c];
            // oi marks every one of the nw points as used.
            p.oi[c] = Enumerable.Repeat((char)1, nw).ToArray();
            // A non-zero first derivative entry sets der[c, 0] to 3 and copies the four entries
            // after it; otherwise the row stays all zeros.
            if (g.Derivatives[0] > 0)
            {
                p.der[c, 0] = 3;
                for (int k = 0; k < 4; k++) p.der[c, k + 1] = g.Derivatives[k];
            }
            // Weights, scores and r are left at zero or empty; only b0 and bs carry the model.
            p.b0[c] = new float[g.FactorCount];
            p.bs[c] = new float[g.FactorCount][];
            p.weights[c] = new float[g.FactorCount][];
            p.cscores[c] = new float[g.FactorCount][];
            p.r[c] = new float[g.FactorCount];
            p.calsamples[c] = [];
            // Each factor count f has its own coefficient vector and intercept, so a sample gets
            // one prediction per factor count.
            for (int f = 0; f < g.FactorCount; f++)
            {
                // The model is mean-centred: b0 = meany - meanctr . b.
                p.bs[c][f] = new float[nw];
                // For example, meany 12, meanctr (0.4, 0.5) and b (2, -1) give b0 = 12 - (0.8 -
                // 0.5) = 11.7.
                double b0 = g.meany;
                for (int i = 0; i < nw; i++)
                {
                    p.bs[c][f][i] = g.Coefficients[f, i];
                    b0 -= g.meanctr[i] * g.Coefficients[f, i];
                }
                p.b0[c][f] = (float)b0;
                p.weights[c][f] = new float[nw];
                p.cscores[c][f] = [];
            }
        }

        int code = 0;
        // Each constituent is checked in turn with no standardisation file, and the first failing
        // code stops the loop.
        for (int c = 0; c < nc && code >= 0; c++) code = p.checknireqa(c, spectra, "");
        if (code >= 0) code = p.calculate(spectra);
        if (code < 0)
        {
            MessageBox.Show("Spectra Viewer", $"Cannot predict: error {code}, {PredictError(code)}");
            return code;
        }
        predictionNew = p;

        // l_erg, l_H, l_nH and l_Neighbor are indexed by sample, then constituent, then factor
        // count minus one.
        string text = "\nPredictions (GRAMS) per factor count\n";
        for (int s = 0; s < spectra.SampleCount; s++)
        {
            text += spectra.l_samplename[s] + "\n";
            for (int c = 0; c < nc; c++)
            {
                text += $"  {p.nameeqa[c]}\n";
                for (int f = 0; f < p.fact[c]; f++)
                    text += $"    {f + 1}: {p.l_erg[s][c][f]}  H {p.l_H[s][c][f]}  nH {p.l_nH[s][c][f]}  {p.l_Neighbor[s][c][f]}\n";
            }
        }
        Info.Text += text;
        return 0;
    }

    /// <summary>
    /// Turns a prediction code into text for the message box; any code not listed gets the last
    /// sentence.
    /// </summary>
    static string PredictError(int code)
    {
        if (code == -11) return "a standardisation is needed and none is given";
        if (code == -12) return "the standardisation is for another method";
        if (code == -2) return "the spectra do not cover the equation's range";
        return "the standardised spectra do not match the equation's range";
    }

    /// <summary>
    /// Appends the results row of the last sample to a tab-separated file.
    /// </summary>
    public int SaveResults(string file)
    {
        // -1 with no spectra or no prediction, and no message is shown.
        if (spectra == null || (predictionOld == null && predictionNew == null)) return -1;
        // Only the last sample's name is passed, for example S3 from a three-sample file.
        string name = spectra.l_samplename[spectra.SampleCount - 1];
        // predictionOld is used when it is set; otherwise predictionNew, which the first check
        // guarantees is set.
        return predictionOld != null ? predictionOld.writeTAB(file, name) : predictionNew!.writeTAB(file, name);
    }
}
