using Avalonia.Controls;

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
        public float[][] Values = [];
    }

    public MainWindow()
    {
        InitializeComponent();
    }
}
