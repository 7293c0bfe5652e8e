/*
 * Loads binary calibration files into public fields, then predicts constituent values and a
 * score-based distance for every sample of a spectrum set. readEQA, readPCA, readLIB and readSTD
 * each parse one file type by seeking to fixed byte offsets. checknireqa compares the spectrum's
 * wavelength range with the equation range, stores the points to trim and cuts the standardisation
 * tables to match; calculate uses all of this per sample. Inside calculate, each equation and the
 * PCA part run a scatter correction and then ableit, whose preoffset field calculate reads to line
 * up its point masks. writeTAB appends the last sample's results as a tab-separated row.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using System.Text;
using System.IO;

namespace Spectra_Viewer.Views
{
    /// <summary>
    /// Holds every parsed value as a field, so one instance carries the state from the read methods
    /// through checknireqa and calculate. Reading a second file of the same type recreates the
    /// earlier arrays.
    /// </summary>
    public class PredictionOld
    {
        /// <summary>
        /// Loop counter for the constituent values in readLIB; calculate declares its own local j,
        /// which hides this field.
        /// </summary>
        private int j;
        public int nw1 = 0;
        public int nw2 = 0;
        /// <summary>
        /// Points per equation row. readEQA replaces the 700 default with the header value and
        /// sizes mscmean, oi and bs with it; calculate walks the equation masks over this many
        /// points.
        /// </summary>
        public int WavelengthCount = 700;
        /// <summary>
        /// Segment count from offset 160 of the header. readEQA and readPCA both write it, so it
        /// holds the value of whichever ran last.
        /// </summary>
        public int numseg = 1;
        public int nwp = 100;
        public string snp = "";
        public string mnp = "";
        public int nws = 10;
        public string sns = "";
        public string mns = "";
        /// <summary>
        /// Text from offset 18 of the file, cut at the first zero byte; readEQA and readPCA both
        /// overwrite it.
        /// </summary>
        public string fileid = "";
        public string sn = "";
        public string mn = "";
        public float StartWavelength = 0f;
        public float sw2 = 0f;
        public float EndWavelength = 0f;
        public float WavelengthIncrement = 0f;
        /// <summary>
        /// Number of equation records. It sizes every per-equation array below and the second
        /// dimension of LibraryPredictions.
        /// </summary>
        public int EqaCount = 0;
        public float PcaStartWavelength = 0f;
        public float sw2p = 0f;
        public float PcaEndWavelength = 0f;
        public float PcaWavelengthIncrement = 0f;
        public float StdStartWavelength = 0f;
        public float StdEndWavelength = 0f;
        public float StdWavelengthIncrement = 0f;
        public string[] nameeqa;
        public int[] eqa_nw;
        public int[] eqa_ns;
        public float[] eqa_mean;
        public float[] ob0;
        public float[] b0;
        public float[] eqa_sec;
        public float[] eqa_r2;
        public float[] eqa_secv;
        public float[] eqa_1r;
        /// <summary>
        /// Derived rather than read: eqa_sec squared divided by one minus eqa_r2 squared, computed
        /// per equation in readEQA.
        /// </summary>
        public float[] eqa_sd;
        /// <summary>
        /// Scatter-correction code per equation. calculate handles codes 1 to 4, and readEQA reads
        /// a stored mean spectrum only for codes 4 and 6.
        /// </summary>
        public int[] scatt;
        public int[] fact;
        public int[] outl;
        public int[] cvg;
        /// <summary>
        /// Four shorts per equation, passed to ableit in this order: difference order (0 to 4), gap
        /// between differenced points, then the widths of the first and second moving averages
        /// (each 1 to 20).
        /// </summary>
        public int[,] der;
        /// <summary>
        /// Mean spectrum per equation for scatter code 4, filled only when the record contains one.
        /// </summary>
        public float[,] mscmean;
        /// <summary>
        /// One byte per point and equation. A nonzero entry marks a point that takes the next
        /// coefficient from bs in calculate.
        /// </summary>
        public char[,] oi;
        /// <summary>
        /// Regression coefficients, packed in the order of the nonzero oi entries. Only the first
        /// eqa_nw of each row come from the file; the rest stay zero.
        /// </summary>
        public float[,] bs;
        /// <summary>
        /// Text built from three 4-byte pieces of each equation record and cut at the first zero
        /// byte.
        /// </summary>
        public string[] rep;

        /// <summary>
        /// Set by checknireqa when mn differs from the spectrum's MethodName; calculate then
        /// applies the standardisation tables. Only checknireqa writes it, so it stays true for
        /// later calls on the same instance.
        /// </summary>
        bool std_flag = false;
        /// <summary>
        /// Points to drop from the start and end of each sample spectrum so that it lines up with
        /// the equation range. checknireqa sets them and calculate reads them.
        /// </summary>
        int preskip;
        int postskip;
        /// <summary>
        /// Trim counts of the same kind for the standardisation tables, in steps of
        /// StdWavelengthIncrement.
        /// </summary>
        int preskip_STD;
        int postskip_STD;
        /// <summary>
        /// Written by every ableit call: the number of leading and trailing points that its
        /// difference and smoothing stages leave at zero. calculate reads preoffset straight after
        /// each ableit call to shift its masks.
        /// </summary>
        public int preoffset;
        public int postoffset;
        /// <summary>
        /// True once readPCA loads a type-12 file; calculate then subtracts the PcaScaling centres
        /// before squaring the scores.
        /// </summary>
        public bool PCA = false;
        int allpcafactors;
        int nw_pca;
        public int pcascatt;
        public int fullwave;
        public int pcawave = 0;
        public int pcasamples = 0;
        public int pcafactor = 0;
        /// <summary>
        /// pcasamples divided by pcafactor, set in readPCA and multiplied into HotellingStatistic.
        /// </summary>
        public float Hfactor = 0f;
        public int[] derpca = new int[4];
        /// <summary>
        /// Fixed at 3000 entries; readPCA rejects a fullwave larger than this before filling it.
        /// </summary>
        public float[] pcamscmean = new float[3000];
        public float[] pls1mean;
        public char[] pcaoi;
        /// <summary>
        /// Row 0 holds a centre and row 1 a weight for each of the pcafactor scores; both rows feed
        /// calculate's distance sum.
        /// </summary>
        public float[,] PcaScaling;
        /// <summary>
        /// allpcafactors rows of pcawave values. calculate uses the first pcafactor rows, and the
        /// k-th nonzero pcaoi point takes column k.
        /// </summary>
        public float[,] weights;
        float[,] loadings;

        public int libsamples;
        public int alllibfactors;
        /// <summary>
        /// Up to 64 score values per library sample; only the first alllibfactors columns are read.
        /// </summary>
        public float[,] libscores;
        float[,] scoresb;

        /// <summary>
        /// Standardisation tables of up to 5000 points. As calculate uses them, filestd is the
        /// offset added to each point, filestdb its slope and stdshift a fractional source
        /// position. readSTD caps nws at this length.
        /// </summary>
        public float[] filestd = new float[5000];
        public float[] filestdb = new float[5000];
        public float[] stdshift = new float[5000];

        public string[] const_name;
        public float[,] l_lab;
        public string[] l_samplename;
        public string[] l_sampleid;
        /// <summary>
        /// Results of calculate. Predictions and HotellingStatistic keep the last sample's values,
        /// while LibraryPredictions and LibraryHotellingStatistics hold one row or entry per
        /// sample.
        /// </summary>
        public float[] Predictions;
        public float[,] LibraryPredictions;
        public float HotellingStatistic;
        public float[] LibraryHotellingStatistics;

        /// <summary>
        /// Slope and intercept of the straight line removed by the most recent detrend call.
        /// </summary>
        public double coefout;
        public double constout;

        /// <summary>
        /// Parses an equation file. It returns -1 if the file is missing, -2 for a wrong type byte
        /// or implausible counts, -10 after a warning box for derivative or smoothing settings that
        /// ableit cannot handle, and 0 on success. The header sits at fixed offsets and equation
        /// records start at byte 384. Each record has fixed fields in its first 128 bytes and a
        /// variable tail whose length depends on scatt and eqa_nw. On an early return, fields
        /// already read keep their new values.
        /// </summary>
        public int readEQA(string filename)
        {
            byte[] bytearray1 = new byte[1];
            byte[] bytearray2 = new byte[2];
            byte[] bytearray4 = new byte[4];
            byte[] bytearray8 = new byte[8];

            if (File.Exists(filename) == false)
                return -1;

            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            //Typ
            fs.Read(bytearray2, 0, 2);
            // Only the low byte of the first short is tested; it must be 9.
            if (bytearray2[0] != 9)
            {
                fs.Close();
                return -2;
            }

            fs.Seek(2, SeekOrigin.Begin);
            fs.Read(bytearray2, 0, 2);
            // Counts are 16-bit values decoded by BitConverter in the machine's byte order, so a
            // negative count is possible; the check below catches it.
            EqaCount = BitConverter.ToInt16(bytearray2, 0);            

            fs.Seek(6, SeekOrigin.Begin);
            fs.Read(bytearray2, 0, 2);
            WavelengthCount = BitConverter.ToInt16(bytearray2, 0);
            // Rejects negative counts, and rejects an equation-by-point product larger than the
            // file's byte length; the product is computed in long. Example: 3 equations of 700
            // points give 2100, so a file shorter than 2100 bytes is refused before any array is
            // sized.
            if (EqaCount < 0 || WavelengthCount < 0 || (long)EqaCount * WavelengthCount > fs.Length)
            {
                fs.Close();
                return -2;
            }
            fs.Seek(8, SeekOrigin.Begin);
            fs.Read(bytearray2, 0, 2);
            fs.Seek(12, SeekOrigin.Begin);
            fs.Read(bytearray2, 0, 2);

            fs.Seek(18, SeekOrigin.Begin);
            byte[] bytemethodname = new byte[71];
            int dummy;
            int len = 0;
            fs.Read(bytemethodname, 0, 71);
            // Finds the first zero byte so the text can be cut there. Example: bytes 'A', 'B', 0
            // stop the loop at i = 2, so fileid becomes AB.
            for (int i = 0; i < 71; i++)
            {
                len = i;
                if (bytemethodname[i] == 0) break;
            }
            fileid = System.Text.Encoding.Default.GetString(bytemethodname).Substring(0, len);

            fs.Seek(89, SeekOrigin.Begin);
            fs.Read(bytearray8, 0, 8);
            sn = System.Text.Encoding.Default.GetString(bytearray8);
            if (sn.IndexOf('\0') > 0) sn = sn.Substring(0, sn.IndexOf('\0'));
            fs.Seek(151, SeekOrigin.Begin);

            mn = System.Text.Encoding.Default.GetString(bytearray8);
            if (mn.IndexOf('\0') > 0) mn = mn.Substring(0, mn.IndexOf('\0'));

            fs.Seek(160, SeekOrigin.Begin);
            fs.Read(bytearray2, 0, 2);
            // numseg and the two shorts after it sit back to back at 160, 162 and 164, so the
            // reads without seeks rely on the stream advancing by 2 each time.
            numseg = BitConverter.ToInt16(bytearray2, 0);

            fs.Read(bytearray2, 0, 2);
            nw1 = BitConverter.ToInt16(bytearray2, 0);
            fs.Read(bytearray2, 0, 2);
            nw2 = BitConverter.ToInt16(bytearray2, 0);
            fs.Seek(204, SeekOrigin.Begin);
            fs.Read(bytearray4, 0, 4);
            // Wavelength range of the first segment: floats at 204 (start), 232 (increment) and
            // 260 (end).
            StartWavelength = BitConverter.ToSingle(bytearray4, 0);
            fs.Seek(232, SeekOrigin.Begin);
            fs.Read(bytearray4, 0, 4);
            WavelengthIncrement = BitConverter.ToSingle(bytearray4, 0);
            fs.Seek(260, SeekOrigin.Begin);
            fs.Read(bytearray4, 0, 4);
            EndWavelength = BitConverter.ToSingle(bytearray4, 0);
            // With two segments, sw2 comes from 208 and EndWavelength is replaced by the float at
            // 264. StartWavelength and WavelengthIncrement keep the first segment's values.
            if (numseg == 2)
            {
                fs.Seek(208, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                sw2 = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(236, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                dummy = BitConverter.ToInt32(bytearray4, 0);
                fs.Seek(264, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                EndWavelength = BitConverter.ToSingle(bytearray4, 0);
            }

            // Equation records begin here; the loop below reads them back to back.
            fs.Seek(384, SeekOrigin.Begin);


            int i1 = 0;
            // Every per-equation array is recreated, so data from a previous readEQA call is
            // dropped.
            nameeqa = new string[EqaCount];
            eqa_nw = new int[EqaCount];
            eqa_ns = new int[EqaCount];
            eqa_mean = new float[EqaCount];
            eqa_sec = new float[EqaCount];
            eqa_r2 = new float[EqaCount];
            eqa_secv = new float[EqaCount];
            eqa_1r = new float[EqaCount];
            eqa_sd = new float[EqaCount];
            ob0 = new float[EqaCount];
            b0 = new float[EqaCount];
            scatt = new int[EqaCount];
            cvg = new int[EqaCount];
            fact = new int[EqaCount];
            outl = new int[EqaCount];
            der = new int[EqaCount, 4];
            mscmean = new float[EqaCount, WavelengthCount];
            oi = new char[EqaCount, WavelengthCount];
            bs = new float[EqaCount, WavelengthCount];
            rep = new string[EqaCount];

            for (int im = 0; im < EqaCount; im++)
            {
                // Record start, used as the base for the fixed offsets below.
                i1 = (int)fs.Position;
                byte[] bytenameconst = new byte[16];
                fs.Read(bytenameconst, 0, 16);
                nameeqa[im] = System.Text.Encoding.Default.GetString(bytenameconst);
                if (nameeqa[im].IndexOf('\0') > 0) nameeqa[im] = nameeqa[im].Substring(0, nameeqa[im].IndexOf('\0'));

                // The short at record offset 16 is read and then overwritten, so eqa_nw comes from
                // offset 18 and eqa_ns from offset 20.
                fs.Read(bytearray2, 0, 2);
                fs.Read(bytearray2, 0, 2);
                eqa_nw[im] = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                eqa_ns[im] = BitConverter.ToInt16(bytearray2, 0);

                // Nine consecutive floats start at offset 22. The last two are read only to move
                // past them, which ends at offset 58.
                fs.Seek(i1 + 22, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                ob0[im] = BitConverter.ToSingle(bytearray4, 0);
                fs.Read(bytearray4, 0, 4);
                b0[im] = BitConverter.ToSingle(bytearray4, 0);
                fs.Read(bytearray4, 0, 4);
                eqa_mean[im] = BitConverter.ToSingle(bytearray4, 0);
                fs.Read(bytearray4, 0, 4);
                eqa_sec[im] = BitConverter.ToSingle(bytearray4, 0);
                fs.Read(bytearray4, 0, 4);
                eqa_r2[im] = BitConverter.ToSingle(bytearray4, 0);
                fs.Read(bytearray4, 0, 4);
                eqa_secv[im] = BitConverter.ToSingle(bytearray4, 0);
                fs.Read(bytearray4, 0, 4);
                eqa_1r[im] = BitConverter.ToSingle(bytearray4, 0);
                fs.Read(bytearray4, 0, 4);
                fs.Read(bytearray4, 0, 4);
                // Example: eqa_sec 0.5 and eqa_r2 0.8 give 0.25 / 0.36, about 0.694. An eqa_r2 of
                // 1 or -1 divides by zero, which gives infinity in float arithmetic.
                eqa_sd[im] = eqa_sec[im] * eqa_sec[im] / (1 - eqa_r2[im] * eqa_r2[im]);

                fs.Seek(i1 + 58, SeekOrigin.Begin);
                fs.Read(bytearray2, 0, 2);
                scatt[im] = BitConverter.ToInt16(bytearray2, 0);

                fs.Seek(i1 + 62, SeekOrigin.Begin);
                fs.Read(bytearray2, 0, 2);
                cvg[im] = BitConverter.ToInt16(bytearray2, 0);

                fs.Seek(i1 + 66, SeekOrigin.Begin);
                fs.Read(bytearray2, 0, 2);
                fact[im] = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                outl[im] = BitConverter.ToInt16(bytearray2, 0);
                fs.Seek(i1 + 90, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                // The pieces at 90, 102 and 114 are joined and then cut at the first zero byte. If
                // the first piece holds two characters followed by zeros, only those two
                // characters remain. A zero at the very start leaves an empty string.
                rep[im] = System.Text.Encoding.Default.GetString(bytearray4);
                fs.Seek(i1 + 102, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                rep[im] += System.Text.Encoding.Default.GetString(bytearray4);
                fs.Seek(i1 + 114, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                rep[im] += System.Text.Encoding.Default.GetString(bytearray4);
                if (rep[im].IndexOf('\0') >= 0)
                    rep[im] = rep[im].Substring(0, rep[im].IndexOf('\0'));
                // The variable tail starts at offset 128 of the record.
                fs.Seek(i1 + 128, SeekOrigin.Begin);


                // A mean spectrum is stored only for scatter codes 4 and 6. For other codes the
                // derivative shorts follow directly, so the stream position depends on this test.
                if (scatt[im] == 4 || scatt[im] == 6)
                {
                    for (int i = 0; i < WavelengthCount; i++)
                    {
                        fs.Read(bytearray4, 0, 4);
                        mscmean[im, i] = BitConverter.ToSingle(bytearray4, 0);
                    }
                }
                fs.Read(bytearray2, 0, 2);
                der[im, 0] = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                der[im, 1] = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                der[im, 2] = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                der[im, 3] = BitConverter.ToInt16(bytearray2, 0);

                // ableit has cases only for orders 0 to 4 and for widths up to 20, so larger
                // settings stop the load. Negative values pass these tests, and in ableit they
                // match no case.
                if (der[im, 0] > 4)
                {
                    MessageBox.Show("Warning:\r\n\r\nOnly models with a drivative up to 4 are supported");
                    fs.Close();
                    return -10;
                }
                if (der[im,2] > 20)
                {
                    MessageBox.Show("Warning:\r\n\r\nOnly models with a smooth up to 20 datapoints are supported");
                    fs.Close();
                    return -10;
                }
                if (der[im, 3] > 20)
                {
                    MessageBox.Show("Warning:\r\n\r\nOnly models with a second smooth up to 20 datapoints are supported");
                    fs.Close();
                    return -10;
                }

                // Mask bytes come next: one per point, WavelengthCount of them, before the
                // coefficients.
                for (int i = 0; i < WavelengthCount; i++)
                {
                    int dummy_ = fs.Read(bytearray1, 0, 1);
                    oi[im, i] = (char)bytearray1[0];
                }
                // eqa_nw must fit in a bs row of WavelengthCount entries before the coefficients
                // are read.
                if (eqa_nw[im] < 0 || eqa_nw[im] > WavelengthCount)
                {
                    fs.Close();
                    return -2;
                }
                // The record ends with eqa_nw float coefficients, so the next record starts where
                // this one stops.
                for (int i = 0; i < eqa_nw[im]; i++)
                {
                    int dummy_ = fs.Read(bytearray4, 0, 4);
                    bs[im, i] = BitConverter.ToSingle(bytearray4, 0);
                }
                i1 = (int)fs.Position;
            }
            fs.Close();
            return 0;
        }
        /// <summary>
        /// Parses a PCA file. A first byte of 12 loads the scatter code, derivative settings, mask,
        /// score scaling and weights, and sets PCA. A first byte of 21 returns 0 with nothing
        /// changed; any other value returns -2, and a missing file returns -1. Counts that fail the
        /// checks return -2 after Hfactor, the header strings and the header counts have already
        /// been updated.
        /// </summary>
        public int readPCA(string filename)
        {
            int dummy_;
            byte[] bytearray1 = new byte[1];
            byte[] bytearray2 = new byte[2];
            byte[] bytearray4 = new byte[4];
            byte[] bytearray8 = new byte[8];

            byte[] arrayfileid = new byte[70];

            if (File.Exists(filename) == false) return -1;

            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            //Typ
            fs.Read(bytearray2, 0, 2);

            
            if (bytearray2[0] == 12)
            {
                PCA = true;
                fs.Seek(2, SeekOrigin.Begin);
                fs.Read(bytearray2, 0, 2);
                // Three header shorts follow the type, at offsets 2, 4 and 6.
                allpcafactors = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                nwp = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                nw_pca = BitConverter.ToInt16(bytearray2, 0);


                fs.Seek(18, SeekOrigin.Begin);
                fs.Read(arrayfileid, 0, 70);
                fileid = System.Text.Encoding.Default.GetString(arrayfileid);
                if (fileid.IndexOf('\0') > 0) fileid = fileid.Substring(0, fileid.IndexOf('\0'));

                // Here the 8 bytes at 89 go to mnp and those at 151 go to snp. Each is cut at its
                // first zero byte when that zero is not the very first byte.
                fs.Seek(89, SeekOrigin.Begin);
                fs.Read(bytearray8, 0, 8);
                mnp = System.Text.Encoding.Default.GetString(bytearray8);
                if (mnp.IndexOf('\0') > 0) mnp = mnp.Substring(0, mnp.IndexOf('\0'));

                fs.Seek(151, SeekOrigin.Begin);
                fs.Read(bytearray8, 0, 8);
                snp = System.Text.Encoding.Default.GetString(bytearray8);
                if (snp.IndexOf('\0') > 0) snp = snp.Substring(0, snp.IndexOf('\0'));

                fs.Seek(160, SeekOrigin.Begin);
                fs.Read(bytearray2, 0, 2);
                // Overwrites the numseg field that readEQA also writes.
                numseg = BitConverter.ToInt16(bytearray2, 0);
                fs.Seek(204, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                PcaStartWavelength = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(232, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                PcaWavelengthIncrement = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(260, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                PcaEndWavelength = BitConverter.ToSingle(bytearray4, 0);
                if (numseg == 2)
                {
                    fs.Seek(208, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    sw2p = BitConverter.ToSingle(bytearray4, 0);
                    fs.Seek(236, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    dummy_ = BitConverter.ToInt32(bytearray4, 0);
                    fs.Seek(264, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    PcaEndWavelength = BitConverter.ToSingle(bytearray4, 0);
                }

                // The scatter code for the PCA part comes from offset 100.
                fs.Seek(100, SeekOrigin.Begin);
                fs.Read(bytearray2, 0, 2);
                pcascatt = BitConverter.ToInt16(bytearray2, 0);

                // Starting at 384: four derivative shorts for ableit, then fullwave, pcawave,
                // pcafactor and pcasamples in that order.
                fs.Seek(384, SeekOrigin.Begin);
                for (int i = 0; i < 4; i++)
                {
                    fs.Read(bytearray2, 0, 2);
                    derpca[i] = BitConverter.ToInt16(bytearray2, 0);
                }

                fs.Read(bytearray2, 0, 2);
                fullwave = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                pcawave = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                pcafactor = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                pcasamples = BitConverter.ToInt16(bytearray2, 0);
                // Example: 120 samples and 8 factors give 15. The value is computed before the
                // checks below. A pcafactor of 0 makes it infinite, or NaN when pcasamples is also
                // 0.
                Hfactor = (float)pcasamples / pcafactor;
                // fullwave must fit pcamscmean. pcawave has no upper bound here and only sizes the
                // arrays below.
                if (fullwave < 0 || fullwave > pcamscmean.Length || pcafactor < 0 || allpcafactors < 0 || pcawave < 0)
                {
                    fs.Close();
                    return -2;
                }

                // A mean spectrum of fullwave floats is present only for scatter code 4.
                if (pcascatt == 4)
                {
                    for (int i = 0; i < fullwave; i++)
                    {
                        fs.Read(bytearray4, 0, 4);
                        pcamscmean[i] = BitConverter.ToSingle(bytearray4, 0);
                    }
                }

                // One mask byte per point; calculate shifts this mask by preoffset before using
                // it.
                pcaoi = new char[fullwave];
                for (int i = 0; i < fullwave; i++)
                {
                    dummy_ = fs.Read(bytearray1, 0, 1);
                    pcaoi[i] = (char)bytearray1[0];
                }
                // The first row of pcafactor floats is read, then the second.
                PcaScaling = new float[2, pcafactor];
                for (int i = 0; i < pcafactor; i++)
                {
                    fs.Read(bytearray4, 0, 4);
                    PcaScaling[0, i] = BitConverter.ToSingle(bytearray4, 0);
                }
                for (int i = 0; i < pcafactor; i++)
                {
                    fs.Read(bytearray4, 0, 4);
                    PcaScaling[1, i] = BitConverter.ToSingle(bytearray4, 0);
                }
                // Weights are stored factor by factor, pcawave floats for each of the
                // allpcafactors factors. loadings and pls1mean are only allocated and zeroed.
                weights = new float[allpcafactors, pcawave];
                loadings = new float[allpcafactors, pcawave];
                for (int i = 0; i < allpcafactors; i++)
                {
                    for (int j = 0; j < pcawave; j++)
                    {
                        fs.Read(bytearray4, 0, 4);
                        weights[i, j] = BitConverter.ToSingle(bytearray4, 0);
                    }
                    for (int j = 0; j < pcawave; j++)
                    {
                        loadings[i, j] = 0;
                    }
                }
                pls1mean = new float[pcawave];
                for (int i = 0; i < pcawave; i++)
                {
                    pls1mean[i] = 0;
                }
                fs.Close();
                return 0;
            }
            else
            {
                // Type 21 counts as success without reading anything, so PCA and the PCA arrays
                // keep their earlier values.
                if (bytearray2[0] == 21)
                {
                    fs.Close();
                    return 0;
                }
                else
                {
                    fs.Close();
                    return -2;
                }
            }
        }
        /// <summary>
        /// Parses a library file of per-sample names, ids, score values and reference values. Type
        /// bytes 17 and 2 are read. It returns -1 for a missing file and -2 for a negative or
        /// too-large count. Any other type byte closes the file and returns 0 without touching a
        /// field.
        /// </summary>
        public int readLIB(string filename)
        {
            int recordStart;
            byte[] bytearray1 = new byte[1];
            byte[] bytearray2 = new byte[2];
            byte[] bytearray4 = new byte[4];
            byte[] bytearray8 = new byte[8];
            byte[] bytearray12 = new byte[12];
            byte[] bytearray16 = new byte[16];
            byte[] bytesampleid = new byte[50];

            if (File.Exists(filename) == false) return -1;

            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            //Typ
            fs.Read(bytearray2, 0, 2);
            if (bytearray2[0] == 17 || bytearray2[0] == 2)
            {
                fs.Read(bytearray2, 0, 2);
                // Header shorts: sample count at 2, one skipped short at 4, factor count at 6 and
                // constituent count at 8.
                libsamples = BitConverter.ToInt16(bytearray2, 0);
                if (libsamples < 0)
                {
                    fs.Close();
                    return -2;
                }
                fs.Read(bytearray2, 0, 2);
                libscores = new float[libsamples, 64];
                scoresb = new float[libsamples, 64];
                l_samplename = new string[libsamples];
                l_sampleid = new string[libsamples];

                fs.Read(bytearray2, 0, 2);
                alllibfactors = BitConverter.ToInt16(bytearray2, 0);
                fs.Read(bytearray2, 0, 2);
                // The library's own constituent count; EqaCount stays the equations' count that
                // readEQA sets.
                int libconstituents = BitConverter.ToInt16(bytearray2, 0);
                // alllibfactors is capped at 64, the fixed column count of libscores and scoresb.
                if (alllibfactors < 0 || alllibfactors > libscores.GetLength(1) || libconstituents < 0)
                {
                    fs.Close();
                    return -2;
                }

                const_name = new string[libconstituents];
                l_lab = new float[libsamples, libconstituents];

                fs.Seek(18, SeekOrigin.Begin);
                fs.Seek(89, SeekOrigin.Begin);
                fs.Read(bytearray8, 0, 8);
                string str = System.Text.Encoding.Default.GetString(bytearray8);
                if (mnp.IndexOf('\0') > 0) mnp = mnp.Substring(0, mnp.IndexOf('\0'));

                fs.Seek(151, SeekOrigin.Begin);
                fs.Read(bytearray8, 0, 8);
                string str2 = System.Text.Encoding.Default.GetString(bytearray8);
                if (snp.IndexOf('\0') > 0) snp = snp.Substring(0, snp.IndexOf('\0'));

                fs.Seek(160, SeekOrigin.Begin);
                int segmentCount = BitConverter.ToInt16(bytearray2, 0);
                fs.Seek(204, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                float startWavelength = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(232, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                float wavelengthIncrement = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(260, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                float endWavelength = BitConverter.ToSingle(bytearray4, 0);
                if (segmentCount == 2)
                {
                    fs.Seek(208, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    float startWavelength2 = BitConverter.ToSingle(bytearray4, 0);
                    fs.Seek(236, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    float wavelengthIncrement2 = BitConverter.ToSingle(bytearray4, 0);
                    fs.Seek(264, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    float endWavelength2 = BitConverter.ToSingle(bytearray4, 0);
                }
                fs.Seek(100, SeekOrigin.Begin);
                fs.Read(bytearray2, 0, 2);
                // Constituent names start at 384, 16 bytes each, and each is cut at its first zero
                // byte.
                fs.Seek(384, SeekOrigin.Begin);

                for (int i1 = 0; i1 < libconstituents; i1++)
                {
                    fs.Read(bytearray16, 0, 16);
                    const_name[i1] = System.Text.Encoding.Default.GetString(bytearray16);
                    if (const_name[i1].IndexOf('\0') > -1) const_name[i1] = const_name[i1].Substring(0, const_name[i1].IndexOf('\0'));
                }

                // The record length is 384 bytes plus 4 per factor, rounded up to a whole number
                // of 128-byte blocks. Example: 10 factors give 424 bytes, which rounds up to 4
                // blocks, 512; 32 factors give exactly 512, which stays as it is.
                int recordLength = 384 + 4 * alllibfactors;
                if (recordLength % 128 == 0)
                {
                    recordLength /= 128;
                }
                else
                {
                    recordLength /= 128;
                    recordLength++;
                }
                recordLength *= 128;
                // Sample records start at byte 896 and follow one another at recordLength
                // intervals.
                fs.Seek(896, SeekOrigin.Begin);
                recordStart = 0;
                for (int i = 0; i < libsamples; i++)
                {
                    // Within a record: a 12-byte name at 0, a 50-byte id at 29 and factor scores
                    // from 256.
                    recordStart = (int)fs.Position;
                    fs.Read(bytearray12, 0, 12);
                    l_samplename[i] = System.Text.Encoding.Default.GetString(bytearray12);
                    if (l_samplename[i].IndexOf('\0') > -1)
                    {
                        l_samplename[i] = l_samplename[i].Substring(0, l_samplename[i].IndexOf('\0'));
                    }
                    fs.Seek(recordStart + 15, SeekOrigin.Begin);
                    fs.Read(bytearray1, 0, 1);
                    fs.Seek(recordStart + 16, SeekOrigin.Begin);
                    fs.Read(bytearray2, 0, 2);
                    fs.Seek(recordStart + 18, SeekOrigin.Begin);
                    fs.Read(bytearray1, 0, 1);
                    fs.Seek(recordStart + 29, SeekOrigin.Begin);
                    fs.Read(bytesampleid, 0, 50);
                    l_sampleid[i] = System.Text.Encoding.Default.GetString(bytesampleid);
                    if (l_sampleid[i].IndexOf('\0') > -1)
                    {
                        l_sampleid[i] = l_sampleid[i].Substring(0, l_sampleid[i].IndexOf('\0'));
                    }
                    fs.Seek(recordStart + 214, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    fs.Seek(recordStart + 256, SeekOrigin.Begin);
                    for (int i1 = 0; i1 < alllibfactors; i1++)
                    {
                        fs.Read(bytearray4, 0, 4);
                        libscores[i, i1] = BitConverter.ToSingle(bytearray4, 0);
                    }
                    // Reference values sit at the start of the record's last 128-byte block, which
                    // has room for 32 floats.
                    fs.Seek(recordStart - 128 + recordLength, SeekOrigin.Begin);
                    j = 0;
                    while (j < libconstituents)
                    {
                        fs.Read(bytearray4, 0, 4);
                        l_lab[i, j] = BitConverter.ToSingle(bytearray4, 0);
                        j++;
                    }
                    // Jumps to the next record, however far the reads above advanced.
                    fs.Seek(recordStart + recordLength, SeekOrigin.Begin);
                }
            }
            fs.Close();
            return 0;
        }
        /// <summary>
        /// Parses a standardisation file with type byte 6 into stdshift, filestd and filestdb, plus
        /// the Std wavelength range. It returns -1 for a missing file, and -2 for a wrong type, a
        /// point count outside 0 to 5000, or a segment count other than 1 or 2.
        /// </summary>
        public int readSTD(string filename)
        {
            if (File.Exists(filename) == false) return -1;

            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            //Typ
            byte[] bytearray1 = new byte[1];
            byte[] bytearray2 = new byte[2];
            byte[] bytearray4 = new byte[4];
            byte[] bytearray8 = new byte[8];

            fs.Read(bytearray2, 0, 2);
            if (bytearray2[0] != 6)
            {
                fs.Close();
                return -2;
            }

            fs.Seek(6, SeekOrigin.Begin);
            fs.Read(bytearray2, 0, 2);
            nws = BitConverter.ToInt16(bytearray2, 0);
            // nws is checked against filestd, which has the same 5000 length as filestdb and
            // stdshift.
            if (nws < 0 || nws > filestd.Length)
            {
                fs.Close();
                return -2;
            }

            fs.Seek(151, SeekOrigin.Begin);
            fs.Read(bytearray8, 0, 8);
            // sns keeps its full 8 characters, while mns below is cut at the first zero byte.
            sns = System.Text.Encoding.Default.GetString(bytearray8);
            fs.Seek(407, SeekOrigin.Begin);

            fs.Read(bytearray8, 0, 8);
            mns = System.Text.Encoding.Default.GetString(bytearray8);
            if (mns.IndexOf('\0') > 0) mns = mns.Substring(0, mns.IndexOf('\0'));

            fs.Seek(416, SeekOrigin.Begin);
            fs.Read(bytearray2, 0, 2);
            // This local numseg hides the field, so the segment count shared by readEQA and
            // readPCA is left alone.
            int numseg = BitConverter.ToInt16(bytearray2, 0);

            // One segment: start at 460, increment at 488, end at 516, tables from 672. Two
            // segments move the end to 520 and the tables to 692.
            if (numseg == 1)
            {
                fs.Seek(460, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                StdStartWavelength = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(488, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                StdWavelengthIncrement = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(516, SeekOrigin.Begin);
                fs.Read(bytearray4, 0, 4);
                StdEndWavelength = BitConverter.ToSingle(bytearray4, 0);
                fs.Seek(672, SeekOrigin.Begin);
                // Table order: nws shift positions, four skipped floats, nws offsets, then nws
                // slopes.
                for (int i = 0; i < nws; i++)
                {
                    fs.Read(bytearray4, 0, 4);
                    stdshift[i] = BitConverter.ToSingle(bytearray4, 0);
                }
                fs.Read(bytearray4, 0, 4);
                fs.Read(bytearray4, 0, 4);
                fs.Read(bytearray4, 0, 4);
                fs.Read(bytearray4, 0, 4);
                for (int i = 0; i < nws; i++)
                {
                    fs.Read(bytearray4, 0, 4);
                    filestd[i] = BitConverter.ToSingle(bytearray4, 0);
                }
                for (int i = 0; i < nws; i++)
                {
                    fs.Read(bytearray4, 0, 4);
                    filestdb[i] = BitConverter.ToSingle(bytearray4, 0);
                }
            }
            else
            {
                if (numseg == 2)
                {
                    fs.Seek(460, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    StdStartWavelength = BitConverter.ToSingle(bytearray4, 0);
                    fs.Seek(488, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    StdWavelengthIncrement = BitConverter.ToSingle(bytearray4, 0);
                    fs.Seek(520, SeekOrigin.Begin);
                    fs.Read(bytearray4, 0, 4);
                    StdEndWavelength = BitConverter.ToSingle(bytearray4, 0);
                    fs.Seek(692, SeekOrigin.Begin);
                    for (int i = 0; i < nws; i++)
                    {
                        fs.Read(bytearray4, 0, 4);
                        stdshift[i] = BitConverter.ToSingle(bytearray4, 0);
                    }
                    fs.Read(bytearray4, 0, 4);
                    fs.Read(bytearray4, 0, 4);
                    fs.Read(bytearray4, 0, 4);
                    fs.Read(bytearray4, 0, 4);
                    for (int i = 0; i < nws; i++)
                    {
                        fs.Read(bytearray4, 0, 4);
                        filestd[i] = BitConverter.ToSingle(bytearray4, 0);
                    }
                    for (int i = 0; i < nws; i++)
                    {
                        fs.Read(bytearray4, 0, 4);
                        filestdb[i] = BitConverter.ToSingle(bytearray4, 0);
                    }
                }
                else
                {
                    fs.Close();
                    return -2;
                }
            }
            fs.Close();
            return 0;
        }
        /// <summary>
        /// Must run after the read methods and before calculate. It returns -11 when
        /// standardisation is needed (mn differs from spc.MethodName) and stdname is shorter than 4
        /// characters, and -12 when mns differs from mn. It returns -2 when the spectrum does not
        /// cover StartWavelength to EndWavelength, and 0 otherwise. It sets the trim counts that
        /// calculate uses and cuts the standardisation tables to the equation range.
        /// </summary>
        public int checknireqa(Spectra spc, string stdname)
        {
            if (mn != spc.MethodName)
            {
                std_flag = true;
                if (stdname.Length < 4) return -11;
                if (mn != mns) return -12;

            }

            // The spectrum must reach at least as far down and as far up as the equation range,
            // since points can be trimmed but not added.
            if (spc.StartWavelength > StartWavelength)
                return -2;
            if (spc.EndWavelength < EndWavelength)
                return -2;

            if (spc.EndWavelength >= EndWavelength && spc.StartWavelength <= StartWavelength)
            {
                // The cast truncates toward zero. Example: a spectrum from 400 to 2500 in steps of
                // 2 and an equation range of 1100 to 2498 give preskip (1100 - 400) / 2 = 350 and
                // postskip (2500 - 2498) / 2 = 1.
                preskip = (int)((StartWavelength - spc.StartWavelength) / spc.WavelengthStep);
                postskip = (int)((spc.EndWavelength - EndWavelength) / spc.WavelengthStep);
            }

            // The table trim counts are updated only when the standardisation range covers the
            // equation range; otherwise the previous counts stay, which are 0 on a fresh instance.
            // Example: tables for 1000 to 2500 in steps of 2 against 1100 to 2498 give 50 and 1.
            if (StdEndWavelength >= EndWavelength && StdStartWavelength <= StartWavelength)
            {
                preskip_STD = (int)((StartWavelength - StdStartWavelength) / StdWavelengthIncrement);
                postskip_STD = (int)((StdEndWavelength - EndWavelength) / StdWavelengthIncrement);
            }

            if (preskip_STD + postskip_STD != 0)
            {
                // The copy goes through a spare buffer so the offsets move down by preskip_STD.
                // Only the first n1 entries change, and nws is not reduced.
                float[] filestdshort = new float[filestd.Length];
                for (int i = 0; i < nws - preskip_STD - postskip_STD; i++) filestdshort[i] = filestd[i + preskip_STD];
                int n1 = nws - preskip_STD - postskip_STD;
                for (int i = 0; i < n1; i++) filestd[i] = filestdshort[i];
                // Slopes move with the offsets; shift positions also count from the new first point.
                for (int i = 0; i < n1; i++) { filestdb[i] = filestdb[i + preskip_STD]; stdshift[i] = stdshift[i + preskip_STD] - preskip_STD; }
                // Setting the Std range to the equation range makes a repeated call compute zero
                // trims, so the tables are not cut twice.
                StdStartWavelength = StartWavelength;
                StdEndWavelength = EndWavelength;
            }
            return 0;
        }

        /// <summary>
        /// Runs every equation and the PCA distance on each sample of spc. It returns -1 when
        /// standardisation is on and the spectrum or table ranges differ by 0.01 or more, and 0
        /// otherwise. The scratch arrays hold 3000 points, so a longer sample does not fit them.
        /// </summary>
        public int calculate(Spectra spc)
        {
            float[] temp1 = new float[3000];
            float[] temp2 = new float[3000];
            float[] temp3 = new float[3000];
            float[] tempscatt = new float[3000];

            Predictions = new float[EqaCount];
            // One row per sample and one column per equation.
            LibraryPredictions = new float[spc.SampleCount, EqaCount];

            LibraryHotellingStatistics = new float[spc.SampleCount];


            // n starts as the full point count and becomes the trimmed count inside the loop when
            // trimming applies.
            int n = spc.PointCount;
            float spcStart = spc.StartWavelength;
            float spcEnd = spc.EndWavelength;

            for (int j = 0; j < spc.SampleCount; j++)
            {
                int i;

                // preskip and postskip come from checknireqa, which must run first. When there is
                // any trimming, this also rewrites the caller's spectrum start and end to the
                // model range until the call returns. The standardisation check below compares
                // against those values.
                if (preskip + postskip != 0)
                {
                    for (i = 0; i < spc.PointCount - preskip - postskip; i++)
                    {
                        temp1[i] = spc.l_spect[j, i + preskip];
                        temp3[i] = temp1[i];
                    }
                    n = spc.PointCount - preskip - postskip;

                    spc.StartWavelength = StartWavelength;
                    spc.EndWavelength = EndWavelength;
                }
                else
                {
                    for (i = 0; i < n; i++)
                    {
                        temp1[i] = spc.l_spect[j, i];
                    }
                }

                // The test uses the non-short-circuit & operator, so every comparison is
                // evaluated. A Std start or end below 0.001 counts as no range given.
                if (std_flag)
                {
                    if (Math.Abs(spc.StartWavelength - StartWavelength) < 0.01 & (Math.Abs(spc.StartWavelength - StdStartWavelength) < 0.01 || StdStartWavelength < 0.001) & Math.Abs(spc.EndWavelength - EndWavelength) < 0.01 & (Math.Abs(spc.EndWavelength - StdEndWavelength) < 0.01 || StdEndWavelength < 0.001))
                    {
                        // In this branch, with the first shift entry near zero and the first slope
                        // within 0.001 of 1, only the per-point offset filestd is added. The shift
                        // and slope tables are not read.
                        if (stdshift[0] < 0.00001 && Math.Abs(filestdb[0] - 1) < 0.001)
                        {
                            for (i = 0; i < n; i++)
                            {
                                temp1[i] = temp1[i] + filestd[i];
                            }
                        }
                        else
                        {
                            // Each point i is replaced by linear interpolation at the fractional
                            // position stdshift[i] of the unshifted spectrum, clamped at both
                            // ends. Example: i = 10 and stdshift 8.3 give shiftSteps 1 and
                            // fraction 0.7, so the result is 0.7 * temp1[8] + 0.3 * temp1[9].
                            for (i = 0; i < n; i++)
                            {
                                float shiftFraction;
                                int shiftSteps;
                                if (stdshift[i] - i < 0f)
                                {
                                    if (stdshift[i] - i < -1f)
                                    {
                                        shiftSteps = (int)(i - stdshift[i]);
                                        shiftFraction = i - shiftSteps - stdshift[i];
                                    }
                                    else
                                    {
                                        // A shift of less than one point uses the neighbour
                                        // directly. Example: stdshift 9.6 at i = 10 gives 0.4 *
                                        // temp1[9] + 0.6 * temp1[10].
                                        shiftSteps = 0;
                                        shiftFraction = Math.Abs(stdshift[i] - i);
                                    }
                                    // Near the start the left neighbour would fall before index 0,
                                    // so temp1[0] takes its place.
                                    if (i - 1 - shiftSteps < 0)
                                    {
                                        temp2[i] = shiftFraction * temp1[0] + (1f - shiftFraction) * temp1[Math.Max(i - shiftSteps, 0)];
                                    }
                                    else
                                    {
                                        temp2[i] = shiftFraction * temp1[i - 1 - shiftSteps] + (1f - shiftFraction) * temp1[i - shiftSteps];
                                    }
                                }
                                else if (stdshift[i] - i > 0f)
                                {
                                    if (stdshift[i] - i > 1f)
                                    {
                                        // Example: i = 10 and stdshift 11.25 give shiftSteps 1 and
                                        // fraction 0.25, so the result is 0.25 * temp1[12] + 0.75
                                        // * temp1[11].
                                        shiftSteps = (int)(stdshift[i] - i);
                                        shiftFraction = stdshift[i] - shiftSteps - i;
                                    }
                                    else
                                    {
                                        shiftSteps = 0;
                                        shiftFraction = Math.Abs(stdshift[i] - i);
                                    }
                                    // Near the end the right neighbour is clamped to the last
                                    // point, n - 1.
                                    if (i + 1 + shiftSteps >= n)
                                    {
                                        temp2[i] = shiftFraction * temp1[n - 1] + (1f - shiftFraction) * temp1[Math.Min(i + shiftSteps, n - 1)];
                                    }
                                    else
                                    {
                                        temp2[i] = shiftFraction * temp1[i + 1 + shiftSteps] + (1f - shiftFraction) * temp1[i + shiftSteps];
                                    }
                                }
                                else
                                {
                                    temp2[i] = temp1[i];
                                }
                            }
                            for (i = 0; i < n; i++)
                            {
                                // The slope is applied first and the offset added after, both to
                                // the shifted values.
                                temp1[i] = filestdb[i] * temp2[i] + filestd[i];
                            }
                        }
                    }
                    else
                    {
                        spc.StartWavelength = spcStart;
                        spc.EndWavelength = spcEnd;
                        return -1;
                    }
                }
                // temp3 keeps the trimmed and standardised spectrum, and each equation and the PCA
                // step start again from it.
                for (i = 0; i < n; i++)
                {
                    temp3[i] = temp1[i];
                }
                for (int iquant = 0; iquant < EqaCount; iquant++)
                {
                    // A fresh zeroed mask is made for each equation, so marks from the previous
                    // equation cannot carry over.
                    int[] tempoi = new int[3000];
                    for (i = 0; i < n; i++)
                    {
                        tempoi[i] = 0;
                    }
                    for (i = 0; i < n; i++)
                    {
                        temp1[i] = temp3[i];
                    }
                    // Scatter codes: 4 regresses the spectrum onto the stored mean spectrum, 2
                    // centres and scales by the standard deviation, 3 removes a trend, and 1 does 2
                    // then 3.
                    // Any other code leaves the spectrum unchanged.
                    if (scatt[iquant] == 4)
                    {
                        float[] msc_new = new float[WavelengthCount];
                        for (i = 0; i < WavelengthCount; i++)
                        {
                            msc_new[i] = mscmean[iquant, i];
                        }
                        tempscatt = MultiplicativeScatterCorrection(temp1, msc_new, n);
                        for (i = 0; i < n; i++)
                        {
                            temp1[i] = tempscatt[i];
                        }
                    }
                    else if (scatt[iquant] == 2)
                    {
                        tempscatt = StandardNormalVariate(temp1, n);
                        for (i = 0; i < n; i++)
                        {
                            temp1[i] = tempscatt[i];
                        }
                    }
                    else if (scatt[iquant] == 3)
                    {
                        tempscatt = detrend(temp1, n);
                        for (i = 0; i < n; i++)
                        {
                            temp1[i] = tempscatt[i];
                        }
                    }
                    else if (scatt[iquant] == 1)
                    {
                        tempscatt = StandardNormalVariate(temp1, n);
                        tempscatt = detrend(tempscatt, n);
                        for (i = 0; i < n; i++)
                        {
                            temp1[i] = tempscatt[i];
                        }
                    }

                    // ableit also sets preoffset, which the mask shift below needs, so this call
                    // must come first.
                    temp2 = ableit(temp1, der[iquant, 0], der[iquant, 1], der[iquant, 2], der[iquant, 3], n);
                    // Mask entry i moves to i + preoffset to match where ableit wrote its output.
                    // Example: order 1 with gap 4 and no smoothing gives preoffset 2, so
                    // oi[iquant, 0] marks temp2[2].
                    for (i = 0; i < n - preoffset; i++)
                    {
                        tempoi[preoffset + i] = oi[iquant, i];
                    }
                    Predictions[iquant] = b0[iquant];
                    int numfactort = -1;
                    // numfactort counts the marked points, so the k-th nonzero mask point uses
                    // coefficient bs[iquant, k], starting from k = 0.
                    for (i = 0; i < WavelengthCount; i++)
                    {
                        if (tempoi[i] != 0)
                        {
                            numfactort++;
                            Predictions[iquant] += temp2[i] * bs[iquant, numfactort];
                        }
                    }
                    // Negative predictions are raised to 0.001; a prediction of exactly zero stays
                    // zero.
                    if (Predictions[iquant] < 0) Predictions[iquant] = 0.001f;
                    LibraryPredictions[j, iquant] = Predictions[iquant];
                }

                // The PCA part also starts from temp3, independent of any equation's
                // preprocessing.
                for (i = 0; i < n; i++)
                {
                    temp1[i] = temp3[i];
                }
                // Uses the same scatter codes as the equations, with pcamscmean as the reference
                // for code 4.
                if (pcascatt == 4)
                {
                    tempscatt = MultiplicativeScatterCorrection(temp1, pcamscmean, n);
                    for (i = 0; i < n; i++)
                    {
                        temp1[i] = tempscatt[i];
                    }
                }
                else if (pcascatt == 2)
                {
                    tempscatt = StandardNormalVariate(temp1, n);
                    for (i = 0; i < n; i++)
                    {
                        temp1[i] = tempscatt[i];
                    }
                }
                else if (pcascatt == 3)
                {
                    tempscatt = detrend(temp1, n);
                    for (i = 0; i < n; i++)
                    {
                        temp1[i] = tempscatt[i];
                    }
                }
                else if (pcascatt == 1)
                {
                    tempscatt = StandardNormalVariate(temp1, n);
                    tempscatt = detrend(tempscatt, n);
                    for (i = 0; i < n; i++)
                    {
                        temp1[i] = tempscatt[i];
                    }
                }

                // This call resets preoffset to the PCA settings before the mask shift below.
                temp2 = ableit(temp1, derpca[0], derpca[1], derpca[2], derpca[3], n);
                int[] tempoi_ = new int[3000];

                for (i = 0; i < fullwave; i++)
                {
                    tempoi_[i] = 0;
                }
                for (i = 0; i < fullwave; i++)
                {
                    // fullwave + preoffset must stay within the 3000-entry mask.
                    tempoi_[i + preoffset] = pcaoi[i];
                }
                for (i = 0; i < n; i++)
                {
                    temp3[i] = temp2[i];
                }
                float[] pcascores = new float[pcafactor];
                int numfactor = 0;
                // Each score is the dot product of the processed spectrum's marked points with one
                // row of weights, where the k-th marked point uses column k.
                for (int ifacts = 0; ifacts < pcafactor; ifacts++)
                {
                    pcascores[ifacts] = 0f;
                    numfactor = -1;
                    for (i = 0; i < n; i++)
                    {
                        if (tempoi_[i] != 0)
                        {
                            numfactor++;
                            pcascores[ifacts] += temp3[i] * weights[ifacts, numfactor];
                        }
                    }
                }
                float sum = 0f;

                // With PCA set, each score is centred by PcaScaling row 0; in both cases the
                // square is weighted by row 1. Example: scores 2 and 1, centres 0, weights 0.5 and
                // 1 and Hfactor 15 give (4 * 0.5 + 1) * 15 = 45.
                for (int ifacts = 0; ifacts < pcafactor; ifacts++)
                {
                    if (PCA)
                    {
                        sum += (pcascores[ifacts] - PcaScaling[0, ifacts]) * (pcascores[ifacts] - PcaScaling[0, ifacts]) * PcaScaling[1, ifacts];
                    }
                    else
                    {
                        sum += pcascores[ifacts] * pcascores[ifacts] * PcaScaling[1, ifacts];
                    }
                }
                HotellingStatistic = Hfactor * sum;
                LibraryHotellingStatistics[j] = HotellingStatistic;
            }            
            spc.StartWavelength = spcStart;
            spc.EndWavelength = spcEnd;
            return 0;
        }
        /// <summary>
        /// Appends one tab-separated row holding samplename, each value in Predictions and then
        /// HotellingStatistic. The header row (sample, every nameeqa entry, then H) is written only
        /// when the file did not exist before the call. Both arrays must be set, so readEQA and
        /// calculate must have run first. Numbers are formatted by float.ToString in the current
        /// culture.
        /// </summary>
        public int writeTAB(string filename, string samplename)
        {
            bool exist = false;
            if (File.Exists(filename)) exist = true;

            // Opened in append mode, which creates the file when it is absent.
            StreamWriter fs = new StreamWriter(filename, true);
            string write = "sample";
            if (!exist)
            {
                for (int i2 = 0; i2 < nameeqa.Length; i2++)
                {
                    write += "\t" + nameeqa[i2];
                }
            }
            write += "\tH";
            if (!exist)
            {
                fs.WriteLine(write);
            }
            write = samplename;


            for (int i2 = 0; i2 < Predictions.Length; i2++)
            {
                write += "\t" + Predictions[i2].ToString();
            }
            write += "\t" + HotellingStatistic.ToString();
            fs.WriteLine(write);
            fs.Close();
            return 0;
        }
        /// <summary>
        /// Applies a gap derivative of order n (0 to 4) with gap m, then two centred moving
        /// averages of widths o and p (1 to 20 each), to the first wave points of X. Output index i
        /// lines up with input point i, and preoffset and postoffset count the points at each end
        /// left at zero. Any other n, o or p matches no case and leaves that stage's array, and so
        /// the result, zero.
        /// </summary>
        public float[] ableit(float[] X, int n, int m, int o, int p, int wave)
        {
            int n1;

            float[] temp1 = new float[4000];
            float[] temp2 = new float[4000];
            float[] temp3 = new float[4000];
            int i;
            int n2 = wave;
            // The derivative span n * m is split between the ends, with the extra point at the
            // end. Example: n = 1, m = 5 give preoffset 2 and postoffset 3; n = 2, m = 5 give 5
            // and 5.
            preoffset = n * m / 2;
            postoffset = (n * m + 1) / 2;
            n1 = preoffset + postoffset;
            switch (n)
            {
                case 0:
                    {
                        i = 0;
                        for (; i < n2; i++)
                        {
                            temp1[i] = X[i];
                        }
                        break;
                    }
                case 1:
                    {
                        i = 0;
                        // Differences with binomial weights and alternating signs, each term m
                        // points apart. They are written n * m / 2 points in, so each result sits
                        // at the centre of its span.
                        for (; i < n2 - n1; i++)
                        {
                            temp1[preoffset + i] = X[i] - X[m + i];
                        }
                        break;
                    }
                case 2:
                    {
                        i = 0;
                        for (; i < n2 - n1; i++)
                        {
                            temp1[preoffset + i] = X[i] - 2f * X[m + i] + X[2 * m + i];
                        }
                        break;
                    }
                case 3:
                    {
                        i = 0;
                        for (; i < n2 - n1; i++)
                        {
                            temp1[preoffset + i] = X[i] - 3f * X[m + i] + 3f * X[2 * m + i] - X[3 * m + i];
                        }
                        break;
                    }
                case 4:
                    {
                        i = 0;
                        for (; i < n2 - n1; i++)
                        {
                            temp1[preoffset + i] = X[i] - 4f * X[m + i] + 6f * X[2 * m + i] - 4f * X[3 * m + i] + X[4 * m + i];
                        }
                        break;
                    }
            }
            // Moving average of width o centred on i; an even width takes one more point after i.
            // Each case widens preoffset by (o - 1) / 2 rounded down and postoffset by the rest.
            // Example: o = 5 adds 2 at each end, and o = 4 adds 1 before and 2 after.
            switch (o)
            {
                case 1:
                    {
                        i = 0;
                        // Width 1 copies every point, including the zeros at the ends.
                        for (; i < n2; i++)
                        {
                            temp2[i] = temp1[i];
                        }
                        break;
                    }
                case 2:
                    {
                        postoffset++;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i] + temp1[i + 1]) / 2f;
                        }
                        break;
                    }
                case 3:
                    {
                        preoffset++;
                        postoffset++;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 1] + temp1[i] + temp1[i + 1]) / 3f;
                        }
                        break;
                    }
                case 4:
                    {
                        preoffset++;
                        postoffset += 2;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2]) / 4f;
                        }
                        break;
                    }
                case 5:
                    {
                        preoffset += 2;
                        postoffset += 2;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2]) / 5f;
                        }
                        break;
                    }
                case 6:
                    {
                        preoffset += 2;
                        postoffset += 3;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3]) / 6f;
                        }
                        break;
                    }
                case 7:
                    {
                        preoffset += 3;
                        postoffset += 3;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3]) / 7f;
                        }
                        break;
                    }
                case 8:
                    {
                        preoffset += 3;
                        postoffset += 4;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4]) / 8f;
                        }
                        break;
                    }
                case 9:
                    {
                        preoffset += 4;
                        postoffset += 4;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4]) / 9f;
                        }
                        break;
                    }
                case 10:
                    {
                        preoffset += 4;
                        postoffset += 5;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5]) / 10f;
                        }
                        break;
                    }
                case 11:
                    {
                        preoffset += 5;
                        postoffset += 5;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5]) / 11f;
                        }
                        break;
                    }
                case 12:
                    {
                        preoffset += 5;
                        postoffset += 6;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6]) / 12f;
                        }
                        break;
                    }
                case 13:
                    {
                        preoffset += 6;
                        postoffset += 6;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6]) / 13f;
                        }
                        break;
                    }
                case 14:
                    {
                        preoffset += 6;
                        postoffset += 7;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6] + temp1[i + 7]) / 14f;
                        }
                        break;
                    }
                case 15:
                    {
                        preoffset += 7;
                        postoffset += 7;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 7] + temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6] + temp1[i + 7]) / 15f;
                        }
                        break;
                    }
                case 16:
                    {
                        preoffset += 7;
                        postoffset += 8;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 7] + temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6] + temp1[i + 7] + temp1[i + 8]) / 16f;
                        }
                        break;
                    }
                case 17:
                    {
                        preoffset += 8;
                        postoffset += 8;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 8] + temp1[i - 7] + temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6] + temp1[i + 7] + temp1[i + 8]) / 17f;
                        }
                        break;
                    }
                case 18:
                    {
                        preoffset += 8;
                        postoffset += 9;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 8] + temp1[i - 7] + temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6] + temp1[i + 7] + temp1[i + 8] + temp1[i + 9]) / 18f;
                        }
                        break;
                    }
                case 19:
                    {
                        preoffset += 9;
                        postoffset += 9;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 9] + temp1[i - 8] + temp1[i - 7] + temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6] + temp1[i + 7] + temp1[i + 8] + temp1[i + 9]) / 19f;
                        }
                        break;
                    }
                case 20:
                    {
                        preoffset += 9;
                        postoffset += 10;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp2[i] = (temp1[i - 9] + temp1[i - 8] + temp1[i - 7] + temp1[i - 6] + temp1[i - 5] + temp1[i - 4] + temp1[i - 3] + temp1[i - 2] + temp1[i - 1] + temp1[i] + temp1[i + 1] + temp1[i + 2] + temp1[i + 3] + temp1[i + 4] + temp1[i + 5] + temp1[i + 6] + temp1[i + 7] + temp1[i + 8] + temp1[i + 9] + temp1[i + 10]) / 20f;
                        }
                        break;
                    }
            }
            // The second moving average, of width p, is built the same way on the first one's
            // output, so the offsets add up. Example: n = 1, m = 4, o = 5, p = 3 end with
            // preoffset 5 and postoffset 5.
            switch (p)
            {
                case 1:
                    {
                        i = 0;
                        for (; i < n2; i++)
                        {
                            temp3[i] = temp2[i];
                        }
                        break;
                    }
                case 2:
                    {
                        postoffset++;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i] + temp2[i + 1]) / 2f;
                        }
                        break;
                    }
                case 3:
                    {
                        preoffset++;
                        postoffset++;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 1] + temp2[i] + temp2[i + 1]) / 3f;
                        }
                        break;
                    }
                case 4:
                    {
                        preoffset++;
                        postoffset += 2;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2]) / 4f;
                        }
                        break;
                    }
                case 5:
                    {
                        preoffset += 2;
                        postoffset += 2;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2]) / 5f;
                        }
                        break;
                    }
                case 6:
                    {
                        preoffset += 2;
                        postoffset += 3;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3]) / 6f;
                        }
                        break;
                    }
                case 7:
                    {
                        preoffset += 3;
                        postoffset += 3;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3]) / 7f;
                        }
                        break;
                    }
                case 8:
                    {
                        preoffset += 3;
                        postoffset += 4;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4]) / 8f;
                        }
                        break;
                    }
                case 9:
                    {
                        preoffset += 4;
                        postoffset += 4;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4]) / 9f;
                        }
                        break;
                    }
                case 10:
                    {
                        preoffset += 4;
                        postoffset += 5;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5]) / 10f;
                        }
                        break;
                    }
                case 11:
                    {
                        preoffset += 5;
                        postoffset += 5;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5]) / 11f;
                        }
                        break;
                    }
                case 12:
                    {
                        preoffset += 5;
                        postoffset += 6;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6]) / 12f;
                        }
                        break;
                    }
                case 13:
                    {
                        preoffset += 6;
                        postoffset += 6;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6]) / 13f;
                        }
                        break;
                    }
                case 14:
                    {
                        preoffset += 6;
                        postoffset += 7;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6] + temp2[i + 7]) / 14f;
                        }
                        break;
                    }
                case 15:
                    {
                        preoffset += 7;
                        postoffset += 7;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 7] + temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6] + temp2[i + 7]) / 15f;
                        }
                        break;
                    }
                case 16:
                    {
                        preoffset += 7;
                        postoffset += 8;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 7] + temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6] + temp2[i + 7] + temp2[i + 8]) / 16f;
                        }
                        break;
                    }
                case 17:
                    {
                        preoffset += 8;
                        postoffset += 8;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 8] + temp2[i - 7] + temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6] + temp2[i + 7] + temp2[i + 8]) / 17f;
                        }
                        break;
                    }
                case 18:
                    {
                        preoffset += 8;
                        postoffset += 9;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 8] + temp2[i - 7] + temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6] + temp2[i + 7] + temp2[i + 8] + temp2[i + 9]) / 18f;
                        }
                        break;
                    }
                case 19:
                    {
                        preoffset += 9;
                        postoffset += 9;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 9] + temp2[i - 8] + temp2[i - 7] + temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6] + temp2[i + 7] + temp2[i + 8] + temp2[i + 9]) / 19f;
                        }
                        break;
                    }
                case 20:
                    {
                        preoffset += 9;
                        postoffset += 10;
                        i = preoffset;
                        for (; i < n2 - postoffset; i++)
                        {
                            temp3[i] = (temp2[i - 9] + temp2[i - 8] + temp2[i - 7] + temp2[i - 6] + temp2[i - 5] + temp2[i - 4] + temp2[i - 3] + temp2[i - 2] + temp2[i - 1] + temp2[i] + temp2[i + 1] + temp2[i + 2] + temp2[i + 3] + temp2[i + 4] + temp2[i + 5] + temp2[i + 6] + temp2[i + 7] + temp2[i + 8] + temp2[i + 9] + temp2[i + 10]) / 20f;
                        }
                        break;
                    }
            }
            return temp3;
        }
        /// <summary>
        /// Fits Xmean as an intercept plus a slope times X by least squares, solving the normal
        /// equations with a 2 by 2 inverse, and returns X rescaled with that slope and intercept.
        /// Example: X = 1, 2, 3 and Xmean = 3, 5, 7 give slope 2 and intercept 1, so the result is
        /// 3, 5, 7. A constant X makes the matrix singular, Inverse returns zeros, and the result
        /// is all zero.
        /// </summary>
        public float[] MultiplicativeScatterCorrection(float[] X, float[] Xmean, int wave)
        {
            double[,] a = new double[wave, 2];
            double[,] b = new double[2, wave];
            double[,] ab = new double[2, wave];
            double[,] axba = new double[2, 2];
            double[,] yxa = new double[2, 2];
            float[] res = new float[wave];
            double[] mcoef = new double[2];
            for (int i = 0; i < wave; i++)
            {
                a[i, 0] = 1.0;
                a[i, 1] = X[i];
            }
            for (int i = 0; i < wave; i++)
            {
                b[0, i] = a[i, 0];
                b[1, i] = a[i, 1];
            }
            // axba is the transposed design matrix times itself: the point count, the sum of X,
            // and the sum of X squared.
            for (int i = 0; i < wave; i++)
            {
                axba[0, 0] += b[0, i] * a[i, 0];
                axba[0, 1] += b[0, i] * a[i, 1];
                axba[1, 0] += b[1, i] * a[i, 0];
                axba[1, 1] += b[1, i] * a[i, 1];
            }
            yxa = Inverse(axba, 2);

            // ab is the inverse times the transpose, so multiplying it by Xmean below gives the
            // two coefficients.
            for (int i = 0; i < wave; i++)
            {
                ab[0, i] += yxa[0, 0] * b[0, i] + yxa[0, 1] * b[1, i];
                ab[1, i] += yxa[1, 0] * b[0, i] + yxa[1, 1] * b[1, i];
            }
            mcoef[0] = 0;
            mcoef[1] = 0;
            for (int i = 0; i < wave; i++)
            {
                mcoef[0] += ab[0, i] * Xmean[i];
                mcoef[1] += ab[1, i] * Xmean[i];
            }
            for (int i = 0; i < wave; i++)
            {
                res[i] = X[i] * (float)mcoef[1] + (float)mcoef[0];
            }

            return res;
        }
        /// <summary>
        /// Gauss-Jordan elimination on a copy of a augmented with the identity, with partial
        /// pivoting because flag stays 1. A pivot smaller than 0.01 in magnitude counts as
        /// singular, and an n by n zero matrix is returned. The threshold is absolute, so 0.001
        /// times the identity also gives zeros. Example: a diagonal of 2 and 4 inverts to 0.5 and
        /// 0.25.
        /// </summary>
        public double[,] Inverse(double[,] a, int n)
        {
            double[,] temporary = new double[n, n];
            int i;
            int j;
            int k;
            int l1;
            bool isSingular = false;
            double temp;
            int flag = 1;
            double eps = 0.01;
            double w;
            double max;
            double[,] cp = new double[n, 2 * n];

            for (i = 0; i < n; i++)
            {
                for (j = 0; j < n; j++)
                {
                    cp[i, j] = a[i, j];
                    cp[i, n + j] = 0.0;
                    if (i == j)
                    {
                        cp[i, n + j] = 1.0;
                    }
                }
            }

            k = 0;
            do
            {
                // Picks the row at or below k with the largest entry in column k.
                max = Math.Abs(cp[k, k]); l1 = k;

                if (flag == 1)
                    for (i = k + 1; i < n; i++)
                    {
                        if (Math.Abs(cp[i, k]) > max)
                        {
                            max = Math.Abs(cp[i, k]);
                            l1 = i;
                        }
                    }

                if (max < eps) { isSingular = true; break; }
                else
                {
                    if (flag == 1)
                        if (l1 != k)
                            for (j = k; j < 2 * n; j++)
                            {
                                w = cp[k, j];
                                cp[k, j] = cp[l1, j];
                                cp[l1, j] = w;
                            }
                    temp = cp[k, k];
                    // Scales the pivot row to 1, then clears column k from every other row, which
                    // leaves the inverse in the right half.
                    for (j = k; j < 2 * n; j++)
                        cp[k, j] = cp[k, j] / temp;
                    for (i = 0; i < n; i++)
                        if (i != k)
                        {
                            temp = (-cp[i, k]);
                            for (j = k; j < 2 * n; j++)
                                cp[i, j] = cp[i, j] + temp * cp[k, j];
                        }
                    k++;
                }
            }
            while (k < n);
            if (!isSingular)
            {
                for (i = 0; i < n; i++)
                    for (j = 0; j < n; j++)
                        temporary[i, j] = cp[i, n + j];
                return temporary;
            }

            for (i = 0; i < n; i++)
                for (j = 0; j < n; j++)
                    temporary[i, j] = 0.0;
            return temporary;
        }
        /// <summary>
        /// Subtracts the mean of the first wave points and divides by their sample standard
        /// deviation (divisor wave - 1), in place. The returned array is spect itself. Example: 2,
        /// 4, 6 has mean 4 and s = 2, giving -1, 0, 1. wave must be at least 2. A constant spectrum
        /// gives s = 0 and infinite or NaN values.
        /// </summary>
        public float[] StandardNormalVariate(float[] spect, int wave)
        {
            double d = 0;
            for (int i = 0; i < wave; i++)
            {
                d += spect[i];
            }
            d /= wave;
            double s = 0;
            for (int i = 0; i < wave; i++)
            {
                s += (d - spect[i]) * (d - spect[i]);
            }
            s = Math.Sqrt(s / (wave - 1));
            for (int i = 0; i < wave; i++)
            {
                spect[i] = (float)((spect[i] - d) / s);
            }
            return spect;
        }
        /// <summary>
        /// Removes a straight line and then a pure quadratic term from the first wave points, in
        /// place, and returns spect itself. The abscissa is the point index centred on the middle,
        /// so its sum is zero. The line is a least-squares fit, and the quadratic coefficient is
        /// the residual projected onto the squared abscissa, with no constant term. The scratch
        /// arrays hold 4000 points, and a wave of 1 divides zero by zero.
        /// </summary>
        public float[] detrend(float[] spect, int wave)
        {
            float[] xx = new float[4000];
            float[] x = new float[4000];
            double[] x4 = new double[4000];
            double SQx2 = 0;
            double SQr4 = 0;
            double Sx = 0;
            double Sx2 = 0;
            double Sxy = 0;
            double Sy = 0;
            double Sy2 = 0;
            double gseit, stamm, slope, sabsch;
            double[] residual = new double[4000];
            for (int j = 0; j < wave; j++)
            {
                // Example: a wave of 5 gives the abscissa -2, -1, 0, 1, 2 and the squares 4, 1, 0,
                // 1, 4.
                xx[j] = j - (wave - 1) / 2.0f;
                x[j] = xx[j] * xx[j];
                x4[j] = x[j] * x[j];
                Sx += xx[j];
                Sx2 += x[j];
                SQx2 += x[j] * x[j];
                Sy += spect[j];
                Sy2 += spect[j] * spect[j];
                Sxy += spect[j] * xx[j];
            }

            // Least-squares slope and intercept. Example: spect 0, 1, 4, 9, 16 with a wave of 5
            // give slope (5 * 40) / (5 * 10) = 4 and intercept 30 / 5 = 6.
            gseit = wave * Sxy - Sx * Sy;
            stamm = wave * Sx2 - Sx * Sx;
            slope = gseit / stamm;
            sabsch = (Sy - slope * Sx) / wave;
            coefout = slope;
            constout = sabsch;

            SQr4 = 0;
            // Continuing the example, the residuals are 2, -1, -2, -1, 2 and the quadratic
            // coefficient is 14 / 34, about 0.41, leaving roughly 0.35, -1.41, -2, -1.41, 0.35.
            for (int j = 0; j < wave; j++)
            {
                residual[j] = spect[j] - (xx[j] * slope + sabsch);
                SQr4 += residual[j] * x[j];
            }
            SQr4 /= SQx2;
            for (int j = 0; j < wave; j++)
            {
                spect[j] = (float)residual[j] - x[j] * (float)SQr4;
            }


            return spect;
        }
        /// <summary>
        /// n is fixed at 4. The method reads x[0..4] and y[0..4], so x and y need at least five
        /// entries.
        /// </summary>
        public void NaturalCubicSpline(double[] x, double[] y, double xvalue)
        {
            int i, j;
            double xxx = 0;

            int n = 4;
            double[] u = new double[n + 1];

            double[] MM = new double[n + 1];
            double[] aa = new double[n + 1];
            double[] bb = new double[n + 1];
            double[] rr = new double[n + 1];
            double[] h = new double[n + 1];
            double[] dd = new double[n + 1];
            double[] cc = new double[n + 1];
            double[] ee = new double[n + 1];

            for (i = 0; i <= n; i++) u[i] = y[i];

            j = n - 1;
            // Interval widths. x must be strictly increasing, or the later divisions by h become
            // infinite or NaN.
            for (i = 0; i <= j; i++)
                h[i] = x[i + 1] - x[i];

            // Right-hand side for each interior knot, built from the three neighbouring y values
            // and the two widths around the knot.
            for (i = 1; i <= j; i++)
                rr[i] = 3.0 * (u[i + 1] * h[i - 1] - u[i] * (x[i + 1] - x[i - 1]) + u[i - 1] * h[i]) / (h[i] * h[i - 1]);

            // Forward sweep of the tridiagonal system, starting from a fixed first row.
            bb[0] = 1; cc[0] = 0; dd[0] = 0;
            for (i = 1; i <= j; i++)
            {
                bb[i] = 2.0 * (x[i + 1] - x[i - 1]) - h[i - 1] * cc[i - 1];
                cc[i] = h[i] / bb[i];
                dd[i] = (rr[i] - h[i - 1] * dd[i - 1]) / bb[i];
            }

            bb[n] = 1;

            dd[n] = 0;
            // MM is zero at the last knot, the natural end condition. Back substitution then fills
            // MM from the end downwards and derives the per-interval coefficients aa and ee.
            MM[n] = 0;

            for (i = 0; i <= j; i++)
            {
                int k = j - i;
                MM[k] = dd[k] - cc[k] * MM[k + 1];
                aa[k] = (u[k + 1] - u[k]) / h[k] - h[k] * (MM[k + 1] + 2.0 * MM[k]) / 3.0;
                ee[k] = (MM[k + 1] - MM[k]) / (3.0 * h[k]);
            }

            // Finds the interval with x[i] <= xvalue < x[i + 1] and stores the offset into it. A
            // value outside all intervals leaves xxx at 0.
            for (i = 0; i <= j; i++)
            {
                if (xvalue >= x[i] && xvalue < x[i + 1])
                {
                    xxx = xvalue - x[i];
                }
            }
        }
    }
}
