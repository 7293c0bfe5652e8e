/*
 * Holds one set of spectra and converts it between memory and several file layouts. In memory it
 * is a shared x axis (start, end, step, point count) plus rows of y values, with per-sample names,
 * ids, dates and label values. Each binary reader opens the file, checks signature bytes, reads
 * header fields at fixed byte offsets and fills the public fields, then returns 0 or a negative
 * code; the head variants stop after the header. Most full readers bound their counts with
 * countFits and the file length before allocating. The ISI readers and writers share a fixed
 * 896-byte header and per-sample records sized by rounding 384 plus four bytes per point up to
 * 128, and the ISI writers call writeISIhead first when the target is missing. readISI and readSVF
 * fill per-sample arrays they do not allocate, so they rely on an instance from the sized
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Spectra_Viewer.Views
{
    /// <summary>
    /// Readers overwrite these public fields in place instead of returning a new object, so after a
    /// negative return some fields, such as PointCount or SampleCount, may already hold values
    /// taken from the rejected file.
    /// </summary>
    public class Spectra
    {
        public int FirstSegmentPoints;
        public int SecondSegmentPoints;
        /// <summary>
        /// The defaults agree with each other: an even axis from 1100 to 2498 in steps of 2 has
        /// (2498 − 1100) / 2 + 1 = 700 points. They last only until a reader replaces them.
        /// </summary>
        public int PointCount = 700;           // absolute number of data points
        /// <summary>
        /// Number of rows in l_spect after a read; readCSV and readOPUShead set it to 1, and
        /// writeSPC, writeISI and writeISI2 write only row 0.
        /// </summary>
        public int SampleCount;           // number of samples
        public int LabelCount;
        /// <summary>
        /// The SPC readers take xtype and ytype from bytes 28 and 29, and writeSPC writes 3 and 2
        /// there. readOPUShead sets xtype to 3 for an "NM" unit tag and to 1 for anything else.
        /// </summary>
        public int xtype;
        public int ytype;
        /// <summary>
        /// Number of x-axis segments, read from ISI offset 160; writeISIhead lays out a one- or
        /// two-segment header from it, and a value of 2 makes the second segment's end the overall
        /// EndWavelength.
        /// </summary>
        public int numseg = 1;
        /// <summary>
        /// Set only by readOPUShead, from the double that follows a "RES" tag.
        /// </summary>
        public float res;
        public float StartWavelength = 1100;           //!      starting wavelength
        public float EndWavelength = 2498;           //!      terminating wavelength
        public float WavelengthStep = 2;            //!      increment
        /// <summary>
        /// Start of the second segment; writeISIhead divides its distance from StartWavelength by
        /// WavelengthStep to get the first segment's point count.
        /// </summary>
        public float StartWavelength2 = 1100;          //!      starting wavelength
        public float EndWavelength2 = 2498;          //!      terminating wavelength
        /// <summary>
        /// Written as an 8-byte long at record offset 214 by writeISI and writeISI2, and by
        /// writeAllISI when ll_dates is null.
        /// </summary>
        public long date;
        /// <summary>
        /// Six date slots filled from a file header. The ISI readers set slots 0–2 to day, month
        /// and year, and the SPC readers unpack a packed 32-bit value into slots 0–4 and zero slot
        /// 5. The order matches the day, month, year, hour, minute, second order readCSV uses for
        /// l_dates.
        /// </summary>
        public int[] dates = new int[6];
        /// <summary>
        /// Set to true by the SPC readers when the flag byte is 0x80 or 0x94; those files carry one
        /// float x value per point at offset 512, which goes into xdata.
        /// </summary>
        public bool type_uneven;
        public float[] xdata;
        /// <summary>
        /// Scratch row that readers overwrite sample by sample, so after a multi-sample read it
        /// holds the last sample's values; l_spect holds one row per sample and one column per
        /// point.
        /// </summary>
        public float[] spect;
        public float[,] l_spect;
        /// <summary>
        /// Label values of the last sample read by readISI; LabelMatrix keeps one row per sample
        /// with up to 32 columns.
        /// </summary>
        public float[] Labels;
        public float[,] LabelMatrix;
        /// <summary>
        /// Per-sample date rows in the same six-slot order as dates; ll_dates holds the 4-byte
        /// value from ISI record offset 214, and l_datetimes is filled only by readSVF's UTF-16
        /// layout.
        /// </summary>
        public int[,] l_dates;
        public long[] ll_dates;
        public DateTime[] l_datetimes;
        public int[] l_pcode;
        /// <summary>
        /// Filled by readISI from the byte at record offset 15.
        /// </summary>
        public int[] l_delete;
        public string[] l_samplename;
        public string[] l_sampleid;
        /// <summary>
        /// Label names, 32 slots when made by the sized constructor; both ISI and SVF readers fill
        /// it without allocating it.
        /// </summary>
        public string[] const_name;
        public string intTime = "";
        public string intTimeN = "";
        public string ave = "";
        public string aveN = "";
        public string samplename = "";
        public string sampleid = "";
        public string SpectrumName = "";
        public string MethodName = "";
        /// <summary>
        /// Status text that readOPUShead overwrites: first with an error message carrying the
        /// offending value, then with the spectrum name, and finally with a start–end–count summary
        /// of the axis.
        /// </summary>
        public string text = "klj ahsdasd asda s";
        /// <summary>
        /// Header title text, cut at the first zero byte by every reader that sets it.
        /// </summary>
        public string fileid = "";
        /// <summary>
        /// readSPChead collects the non-zero bytes of the trailing text block here, and writeSPC
        /// appends it to the file as a length-prefixed string.
        /// </summary>
        public string fileinfo = "";
        /// <summary>
        /// Shared scratch index. readSPChead uses it to cut header strings, and readISI and the ISI
        /// writers use it to walk label values. Methods that declare a local j inside a loop hide
        /// this field within that loop, so the field and the local are separate variables.
        /// </summary>
        private int j;
        /// <summary>
        /// Written as a short at record offset 18 by writeISI and writeISI2, and by writeAllISI
        /// when l_pcode is null; readISI reads one byte at that offset into l_pcode.
        /// </summary>
        public int ProcedureCode;



        /// <summary>
        /// Allocates no per-sample arrays, which fits readers that allocate their own (readSPC,
        /// readOPUShead, readCSV) and the header-only readers.
        /// </summary>
        public Spectra ()
        {
        }

        /// <summary>
        /// Sizes the per-sample arrays to spc rows and the spectrum arrays to dp points, and fixes
        /// the label arrays at 32. Those sizes are the limits readISI and readSVF check their
        /// counts against. Example: new Spectra(50, 700) accepts files with up to 50 samples and 32
        /// labels, and in readSVF up to 700 points.
        /// </summary>
        public Spectra(int spc, int dp)
        {
            SampleCount = spc;
            PointCount = dp;
            spect = new float[PointCount ];
            l_spect = new float[SampleCount, PointCount];
            l_samplename = new string[SampleCount];
            const_name = new string[32];
            Labels = new float[32];
            LabelMatrix = new float[SampleCount, 32];
            l_sampleid = new string[SampleCount];
            l_dates = new int[SampleCount, 6];
            ll_dates = new long[SampleCount];
            l_pcode = new int[SampleCount];
            l_delete = new int[SampleCount];
        }

        /// <summary>
        /// Returns false for a negative count, or when count exceeds the length of any given
        /// non-null array along the given dimension; null arrays are skipped, and with no arrays
        /// only the sign is tested. Example: for a float[10, 32] m, countFits(40, 1, m) is false,
        /// and countFits(5, 0) is true.
        /// </summary>
        private static bool countFits(int count, int dimension, params Array?[] targets)
        {
            if (count < 0) return false;
            foreach (Array? target in targets)
                if (target != null && count > target.GetLength(dimension)) return false;
            return true;
        }

        /// <summary>
        /// Reads SPC header fields and the trailing text block without reading y values. It returns
        /// -1 when the file is missing, byte 1 is not 0x4B or the counts fail the size check, and 0
        /// otherwise. l_spect and xdata are allocated empty, and xdata is filled only for files
        /// with an explicit x axis.
        /// </summary>
        public int readSPChead(string filename)
        {
            int ftflg = 0;
            // Error return values:
            // -1 = Not Found or no SPC file
            if (!File.Exists(filename) ) return -1;
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            byte[] tt8b = new byte[8];
            byte[] tt1b = new byte[1];
            byte[] tt2b = new byte[2];
            byte[] tt4b = new byte[4];
            byte[] tt4bl = new byte[8];
            SpectrumName = "";
            //
            fs.Seek (0, SeekOrigin.Begin );
            // Byte 0 is the flag byte; 0x80 and 0x94 mark files that store one float x value per
            // point at offset 512.
            fs.Read(tt8b, 0, 1);
            ftflg = tt8b[0];
            if (ftflg == 0x80)
                type_uneven = true;
            else if (ftflg == 0x94)
                type_uneven = true;
            fs.Seek(1, SeekOrigin.Begin);
            fs.Read(tt8b, 0, 1);
            // Byte 1 must be 0x4B, the 'K' that writeSPC writes; anything else is refused before
            // further fields are read.
            if (tt8b[0] != 0x4B)
            {
                fs.Close();
                return -1;
            }
            fs.Seek(3, SeekOrigin.Begin);
            fs.Read(tt8b, 0, 1);
            fs.Seek(4, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            // Point count is a signed 16-bit value at offset 4, so it is at most 32767, and a
            // negative value fails the check below.
            PointCount = BitConverter.ToInt16(tt2b, 0);
            //
            fs.Seek(8, SeekOrigin.Begin);
            fs.Read(tt4bl, 0, 8);
            // Offsets 8 and 16 hold 8-byte doubles for the first and last x value, narrowed to
            // float; the sample count follows at 24.
            StartWavelength = (float)BitConverter.ToDouble(tt4bl, 0);
            fs.Read(tt4bl, 0, 8);
            EndWavelength = (float)BitConverter.ToDouble(tt4bl, 0);
            fs.Read(tt2b, 0, 2);
            SampleCount = BitConverter.ToInt16(tt2b, 0);
            // Coarse guard before allocating SampleCount × PointCount floats: the product may not
            // exceed the file's byte length. Example: 20 samples × 700 points = 14,000 fails for a
            // 10,000-byte file.
            if (!countFits(PointCount, 0) || !countFits(SampleCount, 0) || (long)SampleCount * PointCount > fs.Length)
            {
                fs.Close();
                return -1;
            }
            // Find X type byte 29
            //
            fs.Seek(28, SeekOrigin.Begin);
            fs.Read(tt8b, 0, 1);
            xtype = tt8b[0];
            fs.Read(tt8b, 0, 1);
            ytype = tt8b[0];
            //
            fs.Seek(32, SeekOrigin.Begin);
            byte[] tt4b2 = new byte[4];
            // The packed date value at offset 32 is kept here and unpacked further down, after the
            // header strings are read.
            fs.Read(tt4b2, 0, 4);

            fs.Seek(45, SeekOrigin.Begin);
            byte[] tt9b = new byte[9];
            fs.Read(tt9b, 0, 9);
            // Finds the first zero byte so the string ends there; j is left at the index where the
            // scan stopped.
            for (int k = 0; k < 9; k++)
            {
                j = k;
                if (tt9b[k] == 0)
                    break;
            }
            // Header text from offset 45; it is later placed in front of SpectrumName.
            string exp = System.Text.Encoding.Default.GetString(tt9b).Substring(0, j);
            fs.Seek(88, SeekOrigin.Begin);
            byte[] ttn = new byte[130];
            fs.Read(ttn, 0, 130);
            for (int k = 0; k < 130; k++)
            {
                j = k;
                if (ttn[k] == 0)
                    break;
            }
            // fileid comes from the 130-byte field at offset 88, cut the same way.
            fileid = System.Text.Encoding.Default.GetString(ttn).Substring(0, j);
            fs.Seek(248, SeekOrigin.Begin);
            fs.Read(tt4b, 0, 4);
            // The four bytes at 248 give the file offset where the text scans below start, and
            // when the value is nonzero, where fileinfo is collected.
            long logo = BitConverter.ToInt32(tt4b, 0);
            // Unpacks the little-endian 32-bit value by bits: 0–5 into dates[4], 6–10 into
            // dates[3], 11–15 into dates[0], 16–19 into dates[1] and 20–31 into dates[2]. Example:
            // byte 2 = 53 gives 53 % 16 = 5 in dates[1] and contributes 53 / 16 = 3 to dates[2],
            // and each unit of byte 3 adds 16 more.
            dates[0] = tt4b2[1] / 8;
            dates[1] = tt4b2[2] % 16;
            dates[2] = tt4b2[2] / 16 + tt4b2[3] * 16;
            dates[3] = tt4b2[1] % 8 * 4 + tt4b2[0] / 64;
            dates[4] = tt4b2[0] % 64;
            dates[5] = 0;
            // Arrays are sized from the checked counts, but this head reader never puts y values
            // into l_spect.
            l_spect = new float[SampleCount, PointCount];
            xdata = new float[PointCount];
            // unevenly spaced x axis
            fs.Seek(512, SeekOrigin.Begin);
            // The x values are consecutive 4-byte floats starting at 512, one per point.
            if (ftflg == 0x80 || ftflg == 0x94)
            {
                type_uneven = true;
                fs.Seek(512, SeekOrigin.Begin);
                for (int i = 0; i < PointCount; i++)
                {
                    fs.Read(tt4b, 0, 4);
                    xdata[i] = BitConverter.ToSingle(tt4b, 0);
                }

            }
            intTime = "";
            intTimeN = "";
            ave = "";
            aveN = "";
            // Walks the text block one byte at a time and collects a line in et until a carriage
            // return. The byte after the CR is read and discarded, then the line is matched
            // against known keys and cleared.
            fs.Seek(logo, SeekOrigin.Begin);
            string ttt = "";
            string et = "";

            // The scan stops two bytes before the end, so the last two bytes are never inspected.
            while (fs.Position < fs.Length - 2)
            {
                fs.Read(tt1b, 0, 1);
                ttt = System.Text.Encoding.Default.GetString(tt1b);
                if (ttt[0] == 0x0D)
                {
                    fs.Read(tt1b, 0, 1);
                    if (et.Length > 2)
                    {
                        // A line starting with "SE" sets SpectrumName to its text from index 10
                        // on.
                        if (et.Substring(0, 2) == "SE")
                        {
                            SpectrumName = et.Substring(10);
                        }
                    }
                    if (et.Length > 7)
                    {
                        // "AVERAGE=" fills ave from index 8, and a line starting "AVERAGE_N" fills
                        // aveN from index 11. The "=" test comes first because both keys share the
                        // seven-character prefix.
                        if (et.Substring(0, 7) == "AVERAGE")
                        {
                            if (et.Substring(7, 1) == "=")
                                ave = et.Substring(8);
                            else if (et.Substring(0, 9) == "AVERAGE_N")
                                aveN = et.Substring(11);
                        }

                    }
                    if (et.Length > 9)
                    {
                        // Same split for the INTEGTIME keys: "INTEGTIME=" fills intTime from index
                        // 10, and a line starting "INTEGTIME_NIR" fills intTimeN from index 14.
                        if (et.Substring(0, 9) == "INTEGTIME")
                        {
                            if (et.Substring(9, 1) == "=")
                            {
                                intTime = et.Substring(10);
                            }
                            else if (et.Substring(0, 13) == "INTEGTIME_NIR")
                            {
                                intTimeN = et.Substring(14);
                            }
                        }
                    }
                    et = "";
                }
                else
                {
                    et = et + ttt;
                    // When the buffer ends in "INTE", everything before the first "INTE" is
                    // dropped, so a key preceded by stray bytes still starts at index 0 and
                    // matches. Example: "xxINTE" becomes "INTE".
                    if (et.EndsWith("INTE"))
                        et = et.Substring(et.IndexOf("INTE"));
                }
            }
            // The header text is joined in front with a comma: "ABC" and a line name "X" give
            // "ABC, X".
            if (exp.Length > 0)
                SpectrumName = exp + ", " + SpectrumName;
            // Second pass over the same block: it skips the first 33 bytes (kk 0 to 32) and keeps
            // every non-zero byte after them as fileinfo, again stopping two bytes before the end.
            if (logo != 0)
            {
                fs.Seek(logo, SeekOrigin.Begin);
                ttt = "";
                et = "";
                int kk = 0;
                while (fs.Position < fs.Length - 2)
                {
                    fs.Read(tt1b, 0, 1);
                    ttt = System.Text.Encoding.Default.GetString(tt1b);
                    if (ttt[0] != 0 && kk > 32)
                    {
                        et = et + ttt;
                    }
                    kk++;
                }
                fileinfo = et;
            }
            fs.Close();
            return 0;
        }


        /// <summary>
        /// Loads SPC header fields and every sample's y values into l_spect, and derives an even
        /// WavelengthStep from the ends. It returns -1 for a missing file or wrong byte 1, -2 for
        /// counts that fail the size check or a flag byte outside the two handled groups, and 0
        /// otherwise.
        /// </summary>
        public int readSPC(string filename)
        {
            int fexp = 0;
            int ftflg = 0;
            // Error return values:
            // -1 = Not Found or no SPC file
            // -2 = incompatible SPC file
            if (!File.Exists(filename) ) return -1;
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            byte[] tt1b = new byte[1];
            byte[] tt2b = new byte[2];
            byte[] tt4b = new byte[4];
            byte[] tt8b = new byte[8];
            //
            fs.Seek (0, SeekOrigin.Begin);
            fs.Read(tt1b, 0, 1);
            ftflg = tt1b[0];
            if (tt1b[0] == 0x80)
                type_uneven = true;
            else if (tt1b[0] == 0x94)
                type_uneven = true;
            fs.Seek(1, SeekOrigin.Begin);
            fs.Read(tt1b, 0, 1);
            if (tt1b[0] != 0x4B)
            {
                fs.Close();
                return -1;
            }
            // Exponent byte 3
            //
            fs.Seek(3, SeekOrigin.Begin);
            fs.Read(tt1b, 0, 1);
            // Byte 3 is the file-level exponent: 0x80 means y values are stored as floats, and any
            // other value scales 32-bit integers by 2^exponent / 2^32. Per-sample subheaders can
            // replace it.
            fexp = tt1b[0];
            
            //
            fs.Seek(4, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            // Same header fields and offsets as readSPChead: point count at 4, first and last x as
            // doubles at 8 and 16, sample count at 24.
            PointCount = BitConverter.ToInt16(tt2b, 0);
            
            //
            fs.Seek(8, SeekOrigin.Begin);

            fs.Read(tt8b, 0, 8);
            StartWavelength = (float)BitConverter.ToDouble(tt8b, 0);
            fs.Read(tt8b, 0, 8);
            EndWavelength = (float)BitConverter.ToDouble(tt8b, 0);
            //
            fs.Read(tt2b, 0, 2);
            SampleCount = BitConverter.ToInt16(tt2b, 0);
            // Same size guard as readSPChead, but failure returns -2 here.
            if (!countFits(PointCount, 0) || !countFits(SampleCount, 0) || (long)SampleCount * PointCount > fs.Length)
            {
                fs.Close();
                return -2;
            }
            //
            // Find X type byte 29
            //
            fs.Seek(28, SeekOrigin.Begin);
            fs.Read(tt1b, 0, 1);
            xtype = tt1b[0];

            fs.Read(tt1b, 0, 1);
            ytype = tt1b[0];
            
            //
            fs.Seek(32, SeekOrigin.Begin);
            byte[] tt4b2 = new byte[4];
            fs.Read(tt4b2, 0, 4);
            // Same bit unpacking of the packed value at offset 32 as in readSPChead.
            dates[0] = tt4b2[1] / 8;
            dates[1] = tt4b2[2] % 16;
            dates[2] = tt4b2[2] / 16 + tt4b2[3] * 16;
            dates[3] = tt4b2[1] % 8 * 4 + tt4b2[0] / 64;
            dates[4] = tt4b2[0] % 64;
            dates[5] = 0;
            xdata = new float[PointCount];
            // Default start of sample data; with an explicit x axis the loop below moves past the
            // x floats, and the sample data follows them.
            fs.Seek(512, SeekOrigin.Begin);

            // unevenly spaced x axis
            if (ftflg == 0x80 || ftflg == 0x94)
            {
                type_uneven = true;
                fs.Seek(512, SeekOrigin.Begin);
                for (int i = 0; i < PointCount; i++)
                {
                    fs.Read(tt4b, 0, 4);
                    xdata[i] = BitConverter.ToSingle(tt4b, 0);
                }
            }
            // Fresh arrays for this read; l_samplename is filled only by the second flag group, so
            // in the first group its entries stay null.
            spect = new float[PointCount];
            l_spect = new float[SampleCount, PointCount];
            l_dates = new int[SampleCount, 6];
            l_samplename = new string[SampleCount];
            // Even step from the ends: 1100 to 2498 over 700 points gives 1398 / 699 = 2.
            WavelengthStep = ((EndWavelength - StartWavelength) / (PointCount - 1));
            // First flag group: each sample has a 32-byte subheader (one skipped byte, the
            // exponent byte, 30 skipped bytes) followed by PointCount 4-byte values, so samples
            // lie back to back.
            if (ftflg == 0x00 || ftflg == 0x30 || ftflg == 0x80)
            {
                for (int i = 0; i < SampleCount; i++)
                {
                    fs.Seek(1, SeekOrigin.Current);
                    fs.Read(tt1b, 0, 1);
                    // A single sample whose subheader exponent is 0 keeps the file-level exponent;
                    // with several samples, the subheader value always replaces it.
                    if (SampleCount != 1 || tt1b[0] != 0)
                        fexp = tt1b[0];
                    fs.Seek(30, SeekOrigin.Current);
                    if (fexp == 0x80)
                    {
                        for (int j = 0; j < PointCount; j++)
                        {
                            fs.Read(tt4b, 0, 4);

                            spect[j] = BitConverter.ToSingle(tt4b, 0);
                            l_spect[i, j] = spect[j];
                        }
                    }
                    else
                    {
                        int[] tt4 = new int[PointCount];
                        for (int j = 0; j < PointCount; j++)
                        {
                            fs.Read(tt4b, 0, 4);
                            tt4[j] = BitConverter.ToInt32(tt4b, 0);
                        }
                        int no = 1;
                        // no = 2^fexp by repeated doubling; fexp 16 gives 65536.
                        for (int j = 0; j < fexp; j++) {
                            no *= 2; }
                        for (int j = 0; j < PointCount; j++)
                        {
                            // Fixed-point conversion: value = 2^fexp × raw / 2^32. Example: fexp
                            // 16 and raw 65536 give 65536 × 65536 / 4294967296 = 1.0.
                            spect[j] = (float)((double)no * tt4[j] / 4.294967296E9);
                            l_spect[i, j] = spect[j];
                        }
                    }
                }
            }
            else if (ftflg == 0x4 || ftflg == 0x0c || ftflg == 0x94 || ftflg == 0x84)
            {
                // Second flag group: the subheader is also 32 bytes, but four bytes at subheader
                // offset 4 are read into a scratch buffer, and samples are named "1", "2", … in
                // order.
                float ftmin = 0;
                for (int i = 0; i < SampleCount; i++)
                {
                    l_samplename[i] = (i + 1).ToString();
                    fs.Seek(1, SeekOrigin.Current);
                    fs.Read(tt1b, 0, 1);
                    if (SampleCount != 1 || tt1b[0] != 0)
                        fexp = tt1b[0];
                    fs.Seek(2, SeekOrigin.Current);
                    fs.Read(tt4b, 0, 4);
                    fs.Seek(24, SeekOrigin.Current);
                    if (fexp == 0x80)
                    {
                        for (int j = 0; j < PointCount; j++)
                        {
                            fs.Read(tt4b, 0, 4);

                            spect[j] = BitConverter.ToSingle(tt4b, 0);
                            l_spect[i, j] = spect[j];
                        }
                    }
                    else
                    {
                        int[] tt4 = new int[PointCount];
                        for (int j = 0; j < PointCount; j++)
                        {
                            fs.Read(tt4b, 0, 4);
                            tt4[j] = BitConverter.ToInt32(tt4b, 0);
                        }
                        int no = 1;
                        for (int j = 0; j < fexp; j++) {
                            no *= 2;}
                        for (int j = 0; j < PointCount; j++)
                        {
                            spect[j] = (float)((double)no * tt4[j] / 4.294967296E9);
                            l_spect[i, j] = spect[j];
                        }
                    }
                    l_dates[i, 3] = (int)ftmin;
                }
            }
            else
            {
                // Any other flag byte reports an incompatible file; the per-sample arrays have
                // already been replaced with empty ones by then.
                fs.Close();
                return -2;
            }
            fs.Close();
            return 0;
        }


        /// <summary>
        /// Loads a complete ISI file: header, label names, and every record's name, flag, date,
        /// procedure code, id, spectrum and label values. It returns -1 for a missing file, -2 when
        /// byte 0 exceeds 2 or the counts don't fit the preallocated arrays or the file size, and 0
        /// otherwise.
        /// </summary>
        public int readISI(string filename)
        {
            if (!File.Exists(filename))
                return -1;
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            byte[] tt1b = new byte[1];
            byte[] tt2b = new byte[2];
            byte[] tt4b = new byte[4];
            byte[] tt12b = new byte[12]; 
            byte[] tt16b = new byte[16];
            byte[] ttm = new byte[50];
            // Error return values:
            // -1 = Not Found 
            // -2 = incompatible file 
            //
            // Read Normal Fixed ISI Header
            //
            fs.Read(tt2b, 0, 2);
            // Byte 0 is the version that writeISIhead writes, 2 for .cal names and 1 otherwise;
            // any value above 2 is refused.
            if (tt2b[0] > 2)
            {
                fs.Close();
                return -2;
            }
            fs.Seek(2, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            // Sample count at 2, point count at 6 and label count at 8, each a signed 16-bit
            // value.
            SampleCount = BitConverter.ToInt16(tt2b, 0);
            fs.Seek(6, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            PointCount = BitConverter.ToInt16(tt2b, 0);
            //
            fs.Seek(8, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            LabelCount = BitConverter.ToInt16(tt2b, 0);
            //
            fs.Seek(10, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            // Packed 16-bit date: the low 5 bits are the day, the next 4 bits the month, and the
            // top 7 bits the years after 1980. Example: low byte 69 gives day 69 % 32 = 5 and
            // month part 69 / 32 = 2; an odd high byte adds 8 to the month, and high byte / 2 is
            // added to 1980.
            dates[0] = tt2b[0] % 32;
            dates[1] = tt2b[0] / 32 + (tt2b[1] % 2) * 8;
            dates[2] = 1980 + tt2b[1] / 2;
            fs.Seek(12, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            fs.Seek(18, SeekOrigin.Begin);
            byte[] ttout = new byte[71];
            int i, j; 
            int dt = 0;
            fs.Read(ttout, 0, 71);
            for (int k = 0; k < 71; k++)
            {
                dt = k;
                if (ttout[k] == 0)
                    break;
            }
            // fileid is the 71-byte field at offset 18, cut at the first zero byte.
            fileid = System.Text.Encoding.Default.GetString(ttout).Substring(0, dt);

            fs.Seek(89, SeekOrigin.Begin);
            byte[] tt = new byte[8];
            fs.Read(tt, 0, 8);
            // Method name is the 8-byte field at 89; it is cut at the first NUL, or kept whole if
            // there is none.
            MethodName = System.Text.Encoding.Default.GetString(tt);
            if (MethodName.IndexOf('\0') > -1) MethodName = MethodName.Substring(0, MethodName.IndexOf('\0'));
            fs.Seek(151, SeekOrigin.Begin);
            fs.Read(tt, 0, 8);
            // Spectrum name is the 8-byte field at 151, handled the same way.
            SpectrumName = System.Text.Encoding.Default.GetString(tt);
            if (SpectrumName.IndexOf('\0') > -1) SpectrumName = SpectrumName.Substring(0, SpectrumName.IndexOf('\0'));
            //
            fs.Seek(160, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            // Segment count at 160, followed by the point counts of the first and second segment.
            numseg = BitConverter.ToInt16(tt2b, 0);
            fs.Read(tt2b, 0, 2);
            FirstSegmentPoints = BitConverter.ToInt16(tt2b, 0);
            fs.Read(tt2b, 0, 2);
            SecondSegmentPoints = BitConverter.ToInt16(tt2b, 0);
            //
            fs.Seek(204, SeekOrigin.Begin);
            fs.Read(tt4b, 0, 4);
            // The axis values for segment 1 are floats at 204 (start), 232 (step) and 260 (end);
            // segment 2 uses 208, 236 and 264.
            StartWavelength = BitConverter.ToSingle(tt4b, 0);
            //
            fs.Seek(232, SeekOrigin.Begin);
            fs.Read(tt4b, 0, 4);
            WavelengthStep = BitConverter.ToSingle(tt4b, 0);           
            fs.Seek(260, SeekOrigin.Begin);
            fs.Read(tt4b, 0, 4);
            EndWavelength = BitConverter.ToSingle(tt4b, 0);
            // With two segments, EndWavelength becomes the second segment's end, so it describes
            // the whole axis.
            if (numseg == 2)
            {
                fs.Seek(208, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                StartWavelength2 = BitConverter.ToSingle(tt4b, 0);
                fs.Seek(236, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                float wi2 = BitConverter.ToSingle(tt4b, 0);
                fs.Seek(264, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                EndWavelength2 = BitConverter.ToSingle(tt4b, 0);
                EndWavelength = EndWavelength2;
            }
            // Record size is 384 bytes of record fields plus 4 per point, rounded up to a multiple
            // of 128. Example: 700 points → 384 + 2800 = 3184 → 25 blocks → 3200 bytes, with the
            // label area in the last 128 bytes from 3072.
            int xrc = 384 + 4 * PointCount;
            if (xrc % 128 == 0)
                xrc /= 128;
            else
            {
                xrc /= 128;
                xrc++;
            }
            xrc *= 128;
            // Label names and values and the per-sample arrays are not allocated here, so
            // LabelCount and SampleCount have to fit the arrays made by the sized constructor.
            // Null arrays are skipped by countFits.
            if (!countFits(LabelCount, 0, const_name, Labels) || !countFits(LabelCount, 1, LabelMatrix)
                || !countFits(SampleCount, 0, l_samplename, l_sampleid, l_delete, l_pcode, ll_dates, LabelMatrix)
                || !countFits(PointCount, 0) || (long)SampleCount * PointCount > fs.Length)
            {
                fs.Close();
                return -2;
            }
            fs.Seek(384, SeekOrigin.Begin);

            // Label names are consecutive 16-byte fields from offset 384, each cut at the first
            // NUL.
            for (i = 0; i < LabelCount; i++)
            {
                fs.Read(tt16b, 0, 16);
                const_name[i] = System.Text.Encoding.Default.GetString(tt16b);
                if (const_name[i].IndexOf('\0') > -1) const_name[i] = const_name[i].Substring(0, const_name[i].IndexOf('\0'));

            }

            // Seek to first data position
            //
             fs.Seek(896, SeekOrigin.Begin);
            // Records start at 896, right after the fixed header; cp keeps each record's start so
            // its fields are read at fixed offsets from it.
            int cp = 0;
            spect = new float[PointCount];
            l_dates = new int[SampleCount, 6];
            // spect, l_dates and l_spect are reallocated here from the checked counts, unlike the
            // arrays tested above.
            l_spect = new float[SampleCount, PointCount];
            for (i = 0; i < SampleCount; i++)
            {
                // read sample name
                cp =(int) fs.Position;

                // The sample name is the first 12 bytes of the record.
                fs.Read(tt12b, 0, 12);
                l_samplename[i] = System.Text.Encoding.Default.GetString(tt12b);
                if (l_samplename[i].IndexOf('\0') > -1) l_samplename[i] = l_samplename[i].Substring(0, l_samplename[i].IndexOf('\0'));
                //  read delete/present flag
                fs.Seek(cp + 15, SeekOrigin.Begin);
                fs.Read(tt1b, 0, 1);
                l_delete[i] = tt1b[0];
                //  read measurement date
                fs.Seek(cp + 16, SeekOrigin.Begin);
                fs.Read(tt2b, 0, 2);
                // Same packed layout as the header date at offset 10, stored in the first three
                // slots of this sample's row.
                l_dates[i, 0] = tt2b[0] % 32;
                l_dates[i, 1] = tt2b[0] / 32 + (tt2b[1] % 2) * 8;
                l_dates[i, 2] = 1980 + tt2b[1] / 2;
                //  read procedure code
                fs.Seek(cp + 18, SeekOrigin.Begin);
                fs.Read(tt1b, 0, 1);
                // A single byte at offset 18; the ISI writers put a 16-bit value there, whose low
                // byte is what arrives.
                l_pcode[i] = tt1b[0];
                //
                fs.Seek(cp + 29, SeekOrigin.Begin);
                // Sample id is the 50-byte field at offset 29, cut at the first NUL.
                fs.Read(ttm, 0, 50);
                l_sampleid[i] = System.Text.Encoding.Default.GetString(ttm);
                if (l_sampleid[i].IndexOf('\0') > -1) l_sampleid[i] = l_sampleid[i].Substring(0, l_sampleid[i].IndexOf('\0'));
                //
                fs.Seek(cp + 214, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                // Four bytes at offset 214; the ISI writers store an 8-byte little-endian value
                // there, so its low four bytes are what arrives.
                ll_dates[i] = BitConverter.ToInt32(tt4b, 0);
                // Spectrum floats start 256 bytes into the record, one per point.
                fs.Seek(cp + 256, SeekOrigin.Begin);
                for (j = 0; j < PointCount; j++)
                {
                    fs.Read(tt4b, 0, 4);
                    spect[j] = BitConverter.ToSingle(tt4b, 0);
                    l_spect[i, j] = spect[j];
                }
                // Label values fill the record's last 128 bytes, so at most 32 floats fit;
                // afterwards the stream moves to the next record at cp + xrc.
                fs.Seek(cp + xrc - 128, SeekOrigin.Begin);this.j = 0;
                while (this.j < LabelCount)
                {
                    fs.Read(tt4b, 0, 4);
                    Labels[this.j] = BitConverter.ToSingle(tt4b, 0);
                    LabelMatrix[i, this.j] = Labels[this.j];
                    this.j++;
                }
                fs.Seek(cp + xrc, SeekOrigin.Begin);
            }
            fs.Close();
            return 0;
        }

        /// <summary>
        /// Reads only the ISI header: counts, date, fileid, method and spectrum names, segment
        /// layout and axis. It returns -1 for a missing file, -11 unless byte 0 is 1 or 2, and 0
        /// otherwise; counts are neither checked nor used to allocate anything.
        /// </summary>
        public int readISIhead(string filename)
        {

            if (!File.Exists(filename))
                return -1;
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            byte[] tt1b = new byte[1];
            byte[] tt2b = new byte[2];
            byte[] tt4b = new byte[4];
            byte[] tt4bl = new byte[8];
            byte[] tt70b = new byte[70];


            // Error return values:
            // -1 = Not Found 
            // -11 = incompatible file 
            //
            // Read Normal Fixed ISI Header
            //
            fs.Read(tt1b, 0, 1);
            if (tt1b[0] != 1 && tt1b[0] != 2)
            {
                fs.Close();
                return -11;
            }

            fs.Seek(2, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            SampleCount = BitConverter.ToInt16(tt2b, 0);
            fs.Seek(6, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            PointCount = BitConverter.ToInt16(tt2b, 0);
            //
            fs.Seek(8, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            LabelCount = BitConverter.ToInt16(tt2b, 0);
            //
            fs.Seek(10, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            dates[0] = tt2b[0] % 32;
            dates[1] = tt2b[0] / 32 + (tt2b[1] % 2) * 8;
            dates[2] = 1980 + tt2b[1] / 2;
            fs.Seek(12, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            fs.Seek(18, SeekOrigin.Begin);
            fs.Read(tt70b, 0, 70);
            // Here fileid is taken from 70 bytes at offset 18, one fewer than in readISI, and cut
            // at the first NUL.
            fileid = System.Text.Encoding.Default.GetString(tt70b);
            if (fileid.IndexOf('\0') > -1) fileid = fileid.Substring(0, fileid.IndexOf('\0'));
            //
            fs.Seek(89, SeekOrigin.Begin);
            fs.Read(tt4bl, 0, 8);
            MethodName = System.Text.Encoding.Default.GetString(tt4bl);
            if (MethodName.IndexOf('\0') > -1) MethodName = MethodName.Substring(0, MethodName.IndexOf('\0'));

            //
            fs.Seek(151, SeekOrigin.Begin);
            fs.Read(tt4bl, 0, 8);
            SpectrumName = System.Text.Encoding.Default.GetString(tt4bl);
            if (SpectrumName.IndexOf('\0') > -1) SpectrumName = SpectrumName.Substring(0, SpectrumName.IndexOf('\0'));
            //
            fs.Seek(160, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            numseg = BitConverter.ToInt16(tt2b, 0);
            fs.Read(tt2b, 0, 2);
            FirstSegmentPoints = BitConverter.ToInt16(tt2b, 0);
            fs.Read(tt2b, 0, 2);
            SecondSegmentPoints = BitConverter.ToInt16(tt2b, 0);
            //
            fs.Seek(204, SeekOrigin.Begin);
            fs.Read(tt4b, 0, 4);
            StartWavelength = BitConverter.ToSingle(tt4b, 0);
            //
            fs.Seek(232, SeekOrigin.Begin);
            fs.Read(tt4b, 0, 4);
                WavelengthStep = BitConverter.ToSingle(tt4b, 0);
            //
            fs.Seek(260, SeekOrigin.Begin);
            fs.Read(tt4b, 0, 4);
            EndWavelength = BitConverter.ToSingle(tt4b, 0);
            // Same two-segment handling as readISI: the second segment's start and end come from
            // 208 and 264, and the overall end becomes the second end.
            if (numseg == 2)
            {
                fs.Seek(208, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                StartWavelength2 = BitConverter.ToSingle(tt4b, 0);
            //
                fs.Seek(236, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                float wi2 = BitConverter.ToSingle(tt4b, 0);
                fs.Seek(264, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                EndWavelength2 = BitConverter.ToSingle(tt4b, 0);
                EndWavelength = EndWavelength2;
            }
            fs.Close();
            return 0;
        }
        // OPUS file format
        public int readOPUShead(string filename)
        {
            if (!File.Exists(filename) ) 
                return -1;
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            byte[] tt8b = new byte[8];
            byte[] tt2b = new byte[2];
            byte[] tt4b = new byte[4];
            byte[] tt1b8 = new byte[8];
            SpectrumName = "";
            //
            fs.Seek(0, SeekOrigin.Begin);
            int ty1, ty2;
            // the first eight bytes should contain 0a 0a fe ff 0 0 0 0
            int dir = 123;

            fs.Read(tt2b, 0, 2);
            ty1 = BitConverter.ToInt16(tt2b, 0);
            fs.Read(tt2b, 0, 2);
            ty2 = BitConverter.ToInt16(tt2b, 0);
            // The first two 16-bit words must be 0x0a0a and -258, and the next two must be zero;
            // each failure writes the offending value to text and returns -1.
            if (ty1 != 0x0a0a)
            {
                text = "fehler " + ty1;
                fs.Close();
                return -1;
            }
            if (ty2 != -258)
            {
                text = "fehler 1 " + ty2;
                fs.Close();
                return -1;
            }
            fs.Read(tt2b, 0, 2);
            ty1 = BitConverter.ToInt16(tt2b, 0);
            fs.Read(tt2b, 0, 2);
            ty2 = BitConverter.ToInt16(tt2b, 0);
            if (ty1 != 0)
            {
                text = "fehler 1";
                fs.Close();
                return -1;
            }
            if (ty2 != 0)
            {
                text = "fehler 1";
                fs.Close();
                return -1;
            }
            fs.Seek(12, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            // Offset 12 gives the file offset of the directory, and offset 20 the number of
            // 12-byte entries; a negative count or more than 64 entries (the size of blockpos) is
            // refused.
            int fxv = BitConverter.ToInt16(tt2b, 0);
            fs.Seek(20, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            int count = BitConverter.ToInt16(tt2b, 0);
            int[] blockpos = new int[64];
            if (!countFits(count, 0, blockpos))
            {
                fs.Close();
                return -1;
            }
            fs.Seek(fxv, SeekOrigin.Begin);
            int[] bf1 = new int[64];
            int[] bf2 = new int[64];
            int[] bf3b = new int[64];
            short[] bf3w1 = new short[64];
            short[] bf3w2 = new short[64];
            int refblock = 0;
            int fxvbl = 0;
            // eodf, the file length, bounds every byte-by-byte tag scan below.
            int eodf = (int)fs.Length;
            text = "get";
            for (ty1 = 0; ty1 < count; ty1++)
            {
                // Each 12-byte entry is read twice: first as two shorts that split the type word
                // into halves, then, after seeking back, as three ints (type, second field, block
                // offset).
                dir = (int)fs.Position;
                fs.Read(tt2b, 0, 2);
                bf3w1[ty1] = BitConverter.ToInt16(tt2b, 0);
                fs.Read(tt2b, 0, 2);
                bf3w2[ty1] = BitConverter.ToInt16(tt2b, 0);
                fs.Seek(dir, SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                bf1[ty1] = BitConverter.ToInt32(tt4b, 0);
                fs.Read(tt4b, 0, 4);
                bf2[ty1] = BitConverter.ToInt32(tt4b, 0);
                fs.Read(tt4b, 0, 4); // 0x0 to 0x7fffffff Byte pos for block int
                bf3b[ty1] = BitConverter.ToInt32(tt4b, 0);
                blockpos[ty1] = bf3b[ty1];
                // Type 4111, 2055 or 5135 as the whole first int, or 4111 and 16384 as its two
                // halves, marks the block read as y data, and a later match replaces an earlier
                // one. Type 4127 marks the x-parameter block; the short-half test for it applies
                // only if nothing set fxvbl before.
                if (bf1[ty1] == 4111 || bf1[ty1] == 2055)
                {
                    refblock = bf3b[ty1];
                }
                else if (bf1[ty1] == 5135)
                {
                    refblock = bf3b[ty1];
                }
                else if (bf3w1[ty1] == 4111 && bf3w2[ty1] == 16384)
                {
                    refblock = bf3b[ty1];
                }
                else if (bf1[ty1] == 4127)
                {
                    fxvbl = bf3b[ty1];
                }
                else if (bf3w1[ty1] == 4127)
                {
                    if (fxvbl == 0)
                        fxvbl = bf3b[ty1];
                }
            }
            //**************************************************************
            // get measurement data
            int jx1 = 0, jx2 = 0;
            int jx3 = 0, jx4 = 0;
            SpectrumName = "";
            string test;
            // Every block except the last is scanned one byte at a time, reading four bytes as
            // text each step, until "END" or five bytes before the file end. The 8-byte name
            // starts 8 bytes after an "SRN" tag, and a later tag replaces an earlier name.
            for (int i = 0; i < (count - 1); i++)
            {

                fs.Seek(blockpos[i], SeekOrigin.Begin);
                fs.Read(tt4b, 0, 4);
                test = System.Text.Encoding.Default.GetString(tt4b);
                jx1 = (int)fs.Position;
                while (test.Substring(0, 3) != "END" && jx1 < eodf - 5)
                {
                    fs.Read(tt4b, 0, 4);
                    test = System.Text.Encoding.Default.GetString(tt4b);
                    if (test.Substring(0, 3) == "SRN")
                    {
                        jx2 = (int)fs.Position;
                        fs.Seek(jx2 + 4, SeekOrigin.Begin);
                        fs.Read(tt8b, 0, 8);
                        SpectrumName = System.Text.Encoding.Default.GetString(tt8b);
                    }
                    fs.Seek(jx1 + 1, SeekOrigin.Begin);
                    jx1 = (int)fs.Position;
                }
            }
            // With no "SRN" tag found, the name falls back to "Not found".
            if (SpectrumName == "") SpectrumName = "Not found";
            text = SpectrumName;
            //
            jx3 = 0;
            jx4 = 0;
            PointCount = 0; // number data points
            // get x-axis data
            // loop data blocks 0 - 3, then the x-value block
            for (int i = 0; i < 5; i++)
            {
                // Blocks 0–3 are searched, then the x-parameter block, each one byte at a time
                // until "END" or near the file end; a later tag overwrites values found earlier.
                // Values start 8 bytes after their tag: NPT as int32, and FXV, LXV and RES as
                // doubles.
                fs.Seek(i < 4 ? blockpos[i] : fxvbl, SeekOrigin.Begin);
                jx3 = (int)fs.Position;
                fs.Read(tt4b, 0, 4);
                test = System.Text.Encoding.Default.GetString(tt4b);
                while (jx3 < eodf - 5)
                {
                    jx3 = (int)fs.Position;
                    fs.Read(tt4b, 0, 4);
                    test = System.Text.Encoding.Default.GetString(tt4b);
                    if (test.Substring(0, 3) == "NPT")
                    {
                        jx4 = (int)fs.Position;
                        fs.Seek(jx4 + 4, SeekOrigin.Begin);
                        fs.Read(tt4b, 0, 4);
                        PointCount = BitConverter.ToInt32(tt4b, 0);
                    }
                    else if (test.Substring(0, 3) == "FXV")
                    {
                        jx4 = (int)fs.Position;
                        fs.Seek(jx4 + 4, SeekOrigin.Begin);
                        fs.Read(tt1b8, 0, 8);
                        StartWavelength = (float)BitConverter.ToDouble(tt1b8, 0);
                    }
                    else if (test.Substring(0, 3) == "LXV")
                    {
                        jx4 = (int)fs.Position;
                        fs.Seek(jx4 + 4, SeekOrigin.Begin);
                        fs.Read(tt1b8, 0, 8);
                        EndWavelength = (float)BitConverter.ToDouble(tt1b8, 0);
                    }
                    else if (test.Substring(0, 3) == "RES")
                    {
                        jx4 = (int)fs.Position;
                        fs.Seek(jx4 + 4, SeekOrigin.Begin);
                        fs.Read(tt1b8, 0, 8);
                        res = (float)BitConverter.ToDouble(tt1b8, 0);
                    }
                    else if (test.Substring(0, 3) == "DAT")
                    {
                        jx4 = (int)fs.Position;
                        fs.Seek(jx4 + 4, SeekOrigin.Begin);
                        fs.Read(tt2b, 0, 2);
                        // DAT and TIM fields are read at tag offsets 8, 11 and 14 into a scratch
                        // buffer; no field is set from them.
                        fs.Seek(jx4 + 7, SeekOrigin.Begin);
                        fs.Read(tt2b, 0, 2);
                        fs.Seek(jx4 + 10, SeekOrigin.Begin);
                        fs.Read(tt2b, 0, 2);
                    }
                    else if (test.Substring(0, 3) == "TIM")
                    {
                        jx4 = (int)fs.Position;
                        fs.Seek(jx4 + 4, SeekOrigin.Begin);
                        fs.Read(tt2b, 0, 2);
                        fs.Seek(jx4 + 7, SeekOrigin.Begin);
                        fs.Read(tt2b, 0, 2);
                        fs.Seek(jx4 + 10, SeekOrigin.Begin);
                        fs.Read(tt2b, 0, 2);
                    }
                    else if (test.Substring(0, 3) == "DXU")
                    {
                        jx4 = (int)fs.Position;
                        fs.Seek(jx4 + 4, SeekOrigin.Begin);
                        fs.Read(tt2b, 0, 2);
                        test = System.Text.Encoding.Default.GetString(tt2b);
                        // The two unit characters 8 bytes after a DXU tag: "NM" sets xtype 3, and
                        // any other value sets 1.
                        if (test.Substring(0, 2) == "NM")
                        {
                            xtype = 3;
                        }
                        else if (test.Substring(0, 2) == "WN")
                        {
                            xtype = 1;
                        }
                        else
                        {
                            xtype = 1;
                        }
                    }
                    else if (test.Substring(0, 3) == "END")
                    {
                        break;
                    }
                    fs.Seek(jx3 + 1, SeekOrigin.Begin);
                }
            }

            // PointCount stays 0 when no NPT tag was found, and must be non-negative and no larger
            // than the file length before the arrays are allocated.
            if (!countFits(PointCount, 0) || PointCount > eodf)
            {
                fs.Close();
                return -1;
            }
            WavelengthStep = ((EndWavelength - StartWavelength) / (PointCount - 1));

            SampleCount = 1;
            spect = new float[PointCount];
            l_spect = new float[SampleCount, PointCount];
            text = StartWavelength + " - " + EndWavelength + " " + PointCount;
            // y values are consecutive 4-byte floats from the block chosen in the directory; when
            // no entry matched, refblock is 0 and reading starts at the beginning of the file.
            fs.Seek(refblock, SeekOrigin.Begin);
            for (int i = 0; i < PointCount; i++)
            {
                fs.Read(tt4b, 0, 4);
                spect[i] = BitConverter.ToSingle(tt4b, 0);
                l_spect[0, i] = spect[i];
            }
            fs.Close();
            return 0;
        }
        /// <summary>
        /// Loads all samples from a file whose byte 0 is 0x55; byte 1 chooses a single-byte text
        /// layout ('N') or a UTF-16 layout, which moves most offsets. It returns -1 for a missing
        /// or unrecognised file or counts that exceed the preallocated arrays or the file size, -2
        /// when the file cannot be opened, and 0 otherwise.
        /// </summary>
        public int readSVF(string filename)
        {
            if (!File.Exists(filename)) 
                return -1;
            FileStream? fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                return -2;
            }

            fs.Seek(0, SeekOrigin.Begin);
            byte[] tt2b = new byte[2];
            byte[] tt4b = new byte[4];
            byte[] tt4bl = new byte[8];
            byte[] tt9b = new byte[9];
            byte[] tt24b = new byte[24];
            byte[] tt32b = new byte[32];
            byte[] tt48b = new byte[48];
            byte[] tt64b = new byte[64];
            byte[] tt256b = new byte[256];
            byte[] tt320b = new byte[320];
            //
            fs.Read(tt2b, 0, 0);
            //
            fs.Seek(0, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            if (tt2b[0] != 0x55)
            {
                fs.Close();
                return -1;
            }
            int unicode = 0;

            // Layout 1 ('N') stores text one byte per character at smaller offsets; layout 2
            // stores text as UTF-16 and places every field further in.
            if ((char)tt2b[1] == 'N')
            {
                unicode = 1;
            }
            else
            {
                unicode = 2;
            }
            //

            if (unicode == 1)
                fs.Seek(4, SeekOrigin.Begin);
            else
                fs.Seek(6, SeekOrigin.Begin);

            fs.Read(tt2b, 0, 2);
            SampleCount = BitConverter.ToInt16(tt2b, 0);
            // SampleCount has to fit l_samplename, l_sampleid and the rows of LabelMatrix and
            // l_spect, which this method fills without allocating; only l_datetimes is allocated
            // here.
            if (!countFits(SampleCount, 0, l_samplename, l_sampleid, LabelMatrix, l_spect))
            {
                fs.Close();
                return -1;
            }
            l_datetimes = new DateTime[SampleCount];

            if (unicode == 1)
                fs.Seek(12, SeekOrigin.Begin);
            else
                fs.Seek(14, SeekOrigin.Begin);

            fs.Read(tt2b, 0, 2);
            // Label count comes from offset 12 (layout 1) or 14 (layout 2).
            LabelCount = BitConverter.ToInt16(tt2b, 0);
            //
            if (unicode == 1)
                fs.Seek(16, SeekOrigin.Begin);
            else
                fs.Seek(18, SeekOrigin.Begin);

            if (unicode == 1)
            {
                fs.Seek(24, SeekOrigin.Begin);
                fs.Read(tt256b, 0, 256);
                // fileid is 256 bytes at offset 24 (single-byte) or 26 (UTF-16, up to 128
                // characters), cut at the first NUL.
                fileid = System.Text.Encoding.Default.GetString(tt256b);
            }
            else
            {
                fs.Seek(26, SeekOrigin.Begin);
                fs.Read(tt256b, 0, 256);
                fileid = System.Text.Encoding.Unicode.GetString(tt256b);
            }
             if (fileid.IndexOf('\0') > -1) fileid = fileid.Substring(0,fileid.IndexOf('\0'));
            //
            // Data format info block 
                        // No of segments
            if (unicode == 1)
                fs.Seek(0x1aa, SeekOrigin.Begin);
            else
                fs.Seek(0x2d2, SeekOrigin.Begin);

            fs.Read(tt2b, 0, 2);
            // Format block: segment count, point count as an int32, first x, step and last x. With
            // two segments three more floats follow, and the third replaces EndWavelength so it
            // covers both segments.
            short nseg = BitConverter.ToInt16(tt2b, 0);
            //
            // Total number of spectral points
            fs.Read(tt4b, 0, 4);
            PointCount = BitConverter.ToInt32(tt4b, 0);
            // first wavenumber
            fs.Read(tt4b, 0, 4);
            StartWavelength = BitConverter.ToSingle(tt4b, 0);
            // increment
            fs.Read(tt4b, 0, 4);
            WavelengthStep = BitConverter.ToSingle(tt4b, 0);

            // last wavenumber
            fs.Read(tt4b, 0, 4);
            EndWavelength = BitConverter.ToSingle(tt4b, 0);

            if (nseg == 2)
            {
                fs.Read(tt4b, 0, 4);
                fs.Read(tt4b, 0, 4);
                fs.Read(tt4b, 0, 4);
                EndWavelength = BitConverter.ToSingle(tt4b, 0);
            }
            //
            //Source Instrument Description block (SrcInstrumentBlk)
            //
            if (unicode == 1)
            {
                fs.Seek(0x19A, SeekOrigin.Begin);
                fs.Read(tt9b, 0, 9);
                // Instrument name: 9 single-byte characters at 0x19A, or 24 bytes of UTF-16 (12
                // characters) at 0x2b2.
                SpectrumName = System.Text.Encoding.Default.GetString(tt9b);
            }
            else
            {
                fs.Seek(0x2b2, SeekOrigin.Begin);
                fs.Read(tt24b, 0, 24);
                SpectrumName = System.Text.Encoding.Unicode.GetString(tt24b);
            }
            if (SpectrumName.IndexOf('\0') > -1) SpectrumName = SpectrumName.Substring(0, SpectrumName.IndexOf('\0'));
            // Labels have to fit const_name and the columns of LabelMatrix, and points the columns
            // of l_spect; points may also not exceed the file length.
            if (!countFits(LabelCount, 0, const_name) || !countFits(LabelCount, 1, LabelMatrix)
                || !countFits(PointCount, 1, l_spect) || PointCount > fs.Length)
            {
                fs.Close();
                return -1;
            }
            int srcinst = (int)fs.Position;
            int sbam;
            if (unicode == 1)
            {
                fs.Seek(0x280, SeekOrigin.Begin);

                srcinst = (int)fs.Position;
                // Label names are consecutive 32-byte single-byte fields from 0x280, or 64-byte
                // UTF-16 fields from 0x400. srcinst tracks each field's start so the next read
                // begins exactly one field later.
                for (int i = 0; i < LabelCount; i++)
                {
                    fs.Read(tt32b, 0, 32);
                    const_name[i] = System.Text.Encoding.Default.GetString(tt32b);
                    if (const_name[i].IndexOf('\0') > -1) const_name[i] = const_name[i].Substring(0, const_name[i].IndexOf('\0'));
                    fs.Seek(srcinst + 32, SeekOrigin.Begin);
                    srcinst = (int)fs.Position;
                }
            }
            else
            {
                fs.Seek(0x400, SeekOrigin.Begin);

                srcinst = (int)fs.Position;
                for (int i = 0; i < LabelCount; i++)
                {
                    fs.Read(tt64b, 0, 64);
                    const_name[i] = System.Text.Encoding.Unicode.GetString(tt64b);
                    if (const_name[i].IndexOf('\0') > -1) const_name[i] = const_name[i].Substring(0, const_name[i].IndexOf('\0'));
                    fs.Seek(srcinst + 64, SeekOrigin.Begin);
                    srcinst = (int)fs.Position;
                }
            }
            //
            // record size
            if (unicode == 1)
            {
                // Record size is the fixed record fields (0x190 or 0x380 bytes) plus 4 per point,
                // rounded up to 16 and then to 128. Example: 700 points in layout 2 gives 896 +
                // 2800 = 3696, already a multiple of 16, then 3696 / 128 = 28.875 → 29 blocks →
                // 3712 bytes; layout 1 gives 400 + 2800 = 3200 exactly.
                sbam = 0x190 + 4 * PointCount;
            }
            else
            {
                sbam = 0x380 + 4 * PointCount;
            }
            if (sbam % 16 == 0)
                sbam /= 16;
            else
            {
                sbam /= 16;
                sbam++;
            }
            sbam *= 16;
            if (sbam % 128 == 0)
                sbam /= 128;
            else
            {
                sbam /= 128;
                sbam++;
            }
            sbam *= 128;


            if (unicode == 1)
                fs.Seek(0x680, SeekOrigin.Begin);
            else
                fs.Seek(0x1400, SeekOrigin.Begin);
            // First record at 0x680 (layout 1) or 0x1400 (layout 2); rep holds the current
            // record's start and moves by sbam per sample.
            int rep = (int) fs.Position;
            for (int i = 0; i < SampleCount; i++)
            {
                if (unicode == 1)
                {

                    // Layout 1 fields: a 32-byte name at +0, a 48-byte id at +32, and label floats
                    // from +178.
                    fs.Read(tt32b, 0, 32);
                    l_samplename[i] = System.Text.Encoding.Default.GetString(tt32b);
                    if (l_samplename[i].IndexOf('\0') > -1) l_samplename[i] = l_samplename[i].Substring(0, l_samplename[i].IndexOf('\0'));
                    fs.Seek(rep + 32, SeekOrigin.Begin);
                    fs.Read(tt48b, 0, 48);
                    l_sampleid[i] = System.Text.Encoding.Default.GetString(tt48b);
                    if (l_sampleid[i].IndexOf('\0') > -1) l_sampleid[i] = l_sampleid[i].Substring(0, l_sampleid[i].IndexOf('\0'));
                    fs.Seek(rep + 64, SeekOrigin.Begin);
                    fs.Seek(rep + 160, SeekOrigin.Begin);
                    fs.Seek(rep + 176, SeekOrigin.Begin);
                    fs.Seek(rep + 178, SeekOrigin.Begin);
                    for (int ii = 0; ii < LabelCount; ii++)
                    {
                        fs.Read(tt4b, 0, 4);
                        LabelMatrix[i, ii] = BitConverter.ToSingle(tt4b, 0);
                    }
                }
                else
                {

                    // Layout 2 fields: a 64-byte UTF-16 name at +0 and a 320-byte UTF-16 id at
                    // +64. The measurement time is an OLE Automation date double at +448, and
                    // label floats start at +466.
                    fs.Read(tt64b, 0, 64);
                    l_samplename[i] = System.Text.Encoding.Unicode.GetString(tt64b);
                    if (l_samplename[i].IndexOf('\0') > -1) l_samplename[i] = l_samplename[i].Substring(0, l_samplename[i].IndexOf('\0'));
                    fs.Seek(rep + 0 + 64, SeekOrigin.Begin);
                    fs.Read(tt320b, 0, 320);
                    l_sampleid[i] = System.Text.Encoding.Unicode.GetString(tt320b);
                    if (l_sampleid[i].IndexOf('\0') > -1) l_sampleid[i] = l_sampleid[i].Substring(0, l_sampleid[i].IndexOf('\0'));
                    fs.Seek(rep + 0 + 64 + 128, SeekOrigin.Begin);
                    fs.Seek(rep + 0 + 64 + 128 + 128, SeekOrigin.Begin);
                    fs.Seek(rep + 0 + 0 + 448, SeekOrigin.Begin);
                    fs.Read(tt4bl, 0, 8);
                    l_datetimes[i] = DateTime.FromOADate(BitConverter.ToDouble(tt4bl, 0));
                    fs.Seek(rep + 466, SeekOrigin.Begin);
                    for (int ii = 0; ii < LabelCount; ii++)
                    {
                        fs.Read(tt4b, 0, 4);

                        LabelMatrix[i, ii] = BitConverter.ToSingle(tt4b, 0);
                    }
                }
                // Spectrum floats start at +384 in layout 1 and at +896 in layout 2.
                if (unicode == 1)
                    fs.Seek(rep + 384, SeekOrigin.Begin);
                else
                    fs.Seek(rep + 0 + 896, SeekOrigin.Begin);
                for (int j = 0; j < PointCount; j++)
                {
                    fs.Read(tt4b, 0, 4);
                    l_spect[i, j] = BitConverter.ToSingle(tt4b, 0);
                }
                // The next record begins exactly sbam bytes after this one, whatever the fields
                // above consumed.
                rep += sbam;
                fs.Seek(rep, SeekOrigin.Begin);
            }
            fs.Close();
            return 0;
        }

        /// <summary>
        /// Reads only the header of the layouts readSVF reads: counts, spectrum name and axis. It
        /// returns -1 for a missing file or byte 0 other than 0x55, -2 when the file cannot be
        /// opened, and 0 otherwise; no counts are checked and nothing is allocated.
        /// </summary>
        public int readSVFhead(string filename)
        {
            if (!File.Exists(filename))
            {
                return -1;
            }
            FileStream? fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                return -2;
            }

            fs.Seek(0, SeekOrigin.Begin);
            byte[] tt2b = new byte[2];
            byte[] tt4b = new byte[4];
            byte[] tt16b = new byte[16];
            //
            fs.Read(tt2b, 0, 0);
            fs.Seek(0, SeekOrigin.Begin);
            fs.Read(tt2b, 0, 2);
            if (tt2b[0] != 0x55)
            {
                fs.Close();
                return -1;
            }
            int unicode = 0;

            if ((char)tt2b[1] == 'N')
            {
                unicode = 1;
            }
            else
            {
                unicode = 2;
            }
            //

            if (unicode == 1)
                fs.Seek(4, SeekOrigin.Begin);
            else
                fs.Seek(6, SeekOrigin.Begin);

            fs.Read(tt2b, 0, 2);
            SampleCount = BitConverter.ToInt16(tt2b, 0);
            //
            if (unicode == 1)
                fs.Seek(12, SeekOrigin.Begin);
            else
                fs.Seek(14, SeekOrigin.Begin);

            fs.Read(tt2b, 0, 2);
            LabelCount = BitConverter.ToInt16(tt2b, 0);
            //
            if (unicode == 1)
                fs.Seek(16, SeekOrigin.Begin);
            else
                fs.Seek(18, SeekOrigin.Begin);

            //
            // Read source instrument id
            //
            if (unicode == 1)
            {
                fs.Seek(0x19A, SeekOrigin.Begin);
            }
            else
            {
                fs.Seek(0x2b2, SeekOrigin.Begin);
            }

            // 16 bytes decoded with the layout's encoding, so up to 16 single-byte characters or 8
            // UTF-16 characters.
            fs.Read(tt16b, 0, 16); SpectrumName = (unicode == 1 ? System.Text.Encoding.Default : System.Text.Encoding.Unicode).GetString(tt16b);

            // Total number of spectral points
            //
            if (unicode == 1)
                fs.Seek(0x1aa, SeekOrigin.Begin);
            else
                fs.Seek(0x2d2, SeekOrigin.Begin);

            fs.Read(tt2b, 0, 2);
            int nseg1 = BitConverter.ToInt16(tt2b, 0);
            fs.Read(tt4b, 0, 4);
            PointCount = BitConverter.ToInt32(tt4b, 0);
            // first wavenumber
            fs.Read(tt4b, 0, 4);
            StartWavelength = BitConverter.ToSingle(tt4b, 0);
            // increment
            fs.Read(tt4b, 0, 4);
            WavelengthStep = BitConverter.ToSingle(tt4b, 0);

            // last wavenumber
            fs.Read(tt4b, 0, 4);
            EndWavelength = BitConverter.ToSingle(tt4b, 0);

            // Same two-segment rule as readSVF: the third float after the last x becomes
            // EndWavelength.
            if (nseg1 == 2)
            {
                fs.Read(tt4b, 0, 4);
                fs.Read(tt4b, 0, 4);
                fs.Read(tt4b, 0, 4);
                EndWavelength = BitConverter.ToSingle(tt4b, 0);
            }
            fs.Close();
            return 0;
        }

        //  Open and read csv File  ++++++

    public int readCSV(string filename)
        {
            // Reads one spectrum from a text export. It takes an optional "Sample name;" first
            // line, a "Determination start;" timestamp line, and rows after a "#;Wavelength"
            // header up to the first blank line or end of file. Column 1 of each row is the x
            // value and column 2 the y value. It returns -1 if the file is missing, -2 if it
            // cannot be opened, and 0 otherwise.
            if (!File.Exists(filename) )
                return -1;
            StreamReader? sr = null;
            try
            {
                 sr = new StreamReader(filename);
            }
            catch (Exception)
            {
                return -2;
            }
            // The file is closed however the method ends, a line that does not parse included.
            using StreamReader csv = sr;
            DateTime ft = DateTime.Now;
            List<double> dall = new List<double>();
            // Only the first line is checked for the sample name, which is everything after the
            // 12-character prefix.
            string ln = sr.ReadLine();
            if (ln.StartsWith("Sample name;"))
            {
                samplename = ln.Substring(12);
            }
            while (!sr.EndOfStream)
            {
                ln = sr.ReadLine();
                if (ln.StartsWith("Determination start;"))
                {
                    // The 19 characters after the 20-character prefix are parsed with the current
                    // culture; without such a line ft keeps the time of reading.
                    ft = DateTime.Parse(ln.Substring(20, 19));
                }
                else if (ln.StartsWith("#;Wavelength"))
                {
                    StartWavelength = 0;
                    EndWavelength = 0;
                    PointCount = 0;
                    ln = sr.ReadLine();
                    // Rows are split on ';' when they contain one, otherwise on ','.
                    // StartWavelength is reset to 0 and takes the first x at or above 0.01, and
                    // EndWavelength takes the last row's x. Example: "1;1100;0.25" and
                    // "2;1102;0.26" give start 1100, end 1102 and two points.
                    while (!string.IsNullOrEmpty(ln))
                    {
                        if (ln.Contains(";"))
                        {
                            string[] ttin = ln.Split(';');
                            dall.Add(double.Parse(ttin[2]));
                            if (StartWavelength < 0.01) StartWavelength = (float)double.Parse(ttin[1]);
                            EndWavelength = (float)double.Parse(ttin[1]);
                            PointCount++;
                        }
                        else
                        {
                            string[] ttin = ln.Split(',');
                            dall.Add(double.Parse(ttin[2]));
                            if (StartWavelength < 0.01) StartWavelength = (float)double.Parse(ttin[1]);
                            EndWavelength = (float)double.Parse(ttin[1]);
                            PointCount++;
                        }
                        ln = sr.ReadLine();
                    }
                }


            }
            // Values from dall are copied in reading order into both the scratch row and the
            // single row of l_spect.
            spect = new float[PointCount];
            l_spect = new float[1, PointCount];
            for (int i = 0; i < PointCount; i++)
            {
                spect[i] = (float)dall[i];
                l_spect[0, i] = (float)dall[i];
            }
            // Date slots in order: day, month, year, hour, minute, second.
            l_dates = new int[1, 6];
            l_dates[0, 0] = ft.Day;
            l_dates[0, 1] = ft.Month;
            l_dates[0, 2] = ft.Year;
            l_dates[0, 3] = ft.Hour;
            l_dates[0, 4] = ft.Minute;
            l_dates[0, 5] = ft.Second;
            l_samplename = new string[1];
            l_samplename[0] = samplename;
            SampleCount = 1;
            // Even step from the ends, as in readSPC: 1100 to 1102 over two points gives 2.
            WavelengthStep = ((EndWavelength - StartWavelength) / (PointCount - 1));
            sr.Close();
            return 0;
        }

        // write SPC file
        //
        public int writeSPC(string filename)
        {
            // Return values:
            // -1 = file already exists
            //
            if (File.Exists(filename))
                return -1;
            // Writes l_spect row 0 as a new float-valued SPC file that readSPC reads through its
            // first flag group; an existing path is refused with -1.
            FileStream fs = new FileStream(filename, FileMode.Create);
            BinaryWriter bw = new BinaryWriter(fs);

            // Header bytes: 0 flag, 1 'K', 2 zero, 3 exponent 0x80 (floats), 4–5 point count, 8–23
            // start and end doubles, 24–25 sample count 1, 28 and 29 xtype 3 and ytype 2.
            // BinaryWriter writes each of these small chars as one byte, which keeps the offsets
            // exact.
            bw.Write((char)0);
            bw.Write('K');
            bw.Write((char)0);
            byte[] tt1b1 = new byte[1];
            tt1b1[0] = 0x80;
            bw.Write(tt1b1);
            bw.Write((short)PointCount);
            bw.Write((char)0);
            bw.Write((char)0);
            bw.Write((double)StartWavelength);
            bw.Write((double)EndWavelength);
            bw.Write((short)1);
            bw.Write((char)0);
            bw.Write((char)0);
            bw.Write((char)3);
            bw.Write((char)2);
            bw.Write((char)0);
            bw.Write((char)0);
            // Thirteen zeros fill bytes 32–44, and the text that follows is written
            // length-prefixed from offset 45.
            for (int i = 0; i < 13; i++)
                bw.Write((char)0);
            bw.Write("LORVAREN M5");
                                  // filling to 248
            do
                bw.Write((char)0);
            while (fs.Length < 248);
            // Offset 248 gets the trailer position 544 + 4 × PointCount, e.g. 3344 for 700 points.
            // The zero fill after it makes the four bytes readSPChead reads there equal the same
            // value.
            bw.Write((short)(544 + 4 * PointCount));  // data start
                                              // filling to 512
            do
                bw.Write((char)0);
            while (fs.Length < 512);
            // Sample subheader at 512–543: byte 513 is 0x80, so the per-sample exponent also means
            // floats, and 528–529 hold the point count. Data starts at 544, where readSPC's
            // 32-byte subheader skip leaves it.
            bw.Write((char)0);
            bw.Write(tt1b1);   // variable x axis
                               // filling to 528
            for (int i = 0; i < 14; i++)
                bw.Write((char)0);
            bw.Write((short)PointCount);  // number of data points
                                  // filling to 544
            for (int i = 0; i < 14; i++)
                bw.Write((char)0);
            for (int i = 0; i < PointCount; i++)
                bw.Write((float)l_spect[0, i]);
            // Trailer at 544 + 4 × PointCount: three shorts and 58 zero bytes making 64 bytes,
            // then fileinfo length-prefixed.
            bw.Write ((short) (64 + fileinfo.Length));
            bw.Write((short)0);
            bw.Write((short)(64 + fileinfo.Length));
            // fill to file end (Main Leader = 64 Bytes long)
            for (int i = 0; i < (58); i++)
                bw.Write((char)0);
            bw.Write(fileinfo);
            bw.Close();

            fs.Close();
            return 0;
        }







        // write ISI V2 File
        //
        public int writeISI2(string filename)
        {
            // Appends one sample (l_spect row 0, samplename, sampleid, ProcedureCode, date,
            // LabelMatrix row 0) to an ISI file. When the file is missing, it first writes a
            // header from this object's fields. The new image is built in a MemoryStream and
            // copied over the original file in place, with no backup.
            if (!File.Exists(filename))
            {
                writeISIhead(filename);
            }
            FileStream fs = new FileStream(filename, FileMode.Open);
            BinaryReader fsread = new BinaryReader(fs);
            // Stale .loc and .bak siblings are deleted even though this method writes neither.
            if (File.Exists(filename + ".loc")) File.Delete(filename + ".loc");
            if (File.Exists(filename + ".bak")) File.Delete(filename + ".bak");
            MemoryStream memo = new MemoryStream();
            BinaryWriter fswrite = new BinaryWriter(memo);
            //
            // Write Normal Variable Length ISI Header
            //
            for (int i = 0; i < 2; i++)
                fswrite.Write(fsread.ReadByte());
            // The sample count at offset 2 is read and written back one higher; the rest of the
            // 896-byte header is copied unchanged.
            int np = fsread.ReadInt16();
            fswrite.Write((short)(np + 1));
            //
            for (int i = 4; i < 896; i++)
                fswrite.Write(fsread.ReadByte());
            //++++++++++++
            // size of data
            //
            int xrc = 384 + 4 * PointCount;
            if (xrc % 128 == 0)
                xrc /= 128;
            else
            {
                xrc /= 128;
                xrc++;
            }
            xrc *= 128;
            // Existing records are copied byte for byte. xrc comes from this object's PointCount,
            // so it has to match the point count of the file being extended.
            for (int i = 0; i < np; i++)
            {
                for (int j = 0; j < xrc; j++)
                {
                    fswrite.Write(fsread.ReadByte());
                }
            }
            // end of data part
            //
            int sp = (int)fswrite.BaseStream.Length;
            // A 256-byte zero block starts the new record at sp. Fields then go at the offsets
            // readISI reads: name at +0 padded to 12, record number np + 1 at +13, procedure code
            // at +18, id at +29, date at +214 and spectrum at +256.
            for (int i = 0; i < 256; i++)
                fswrite.Write((char)0);
            fswrite.Seek(sp, SeekOrigin.Begin);
            // Chars go through the writer's default UTF-8 encoding, one byte each for ASCII names;
            // longer encodings would shift the padding after them.
            fswrite.Write(samplename.ToCharArray());
            //
            for (int i = samplename.Length; i < 12; i++)
                fswrite.Write((char)0);
            fswrite.Seek(sp + 13, SeekOrigin.Begin);
            fswrite.Write((short)(np + 1));
            fswrite.Seek(sp + 18, SeekOrigin.Begin);
            fswrite.Write((short)ProcedureCode);
            fswrite.Seek(sp + 29, SeekOrigin.Begin);
            fswrite.Write(sampleid.ToCharArray());
            fswrite.Seek(sp + 214, SeekOrigin.Begin);
            fswrite.Write(date);
            fswrite.Seek(sp + 256, SeekOrigin.Begin);
            //
            // write spectral data
            //
            for (int j = 0; j < PointCount; j++)
                fswrite.Write((float)l_spect[0, j]);
            // 144 zero bytes follow the spectrum. Label values then go at +xrc − 128, and the
            // stream moves to +xrc before the rest of the original file is appended.
            for (int i = 0; i < 4 * 36; i++)
                fswrite.Write((char)0);
            //
            fswrite.Seek(sp + xrc - 128, SeekOrigin.Begin);
            j = 0;
            while (j < LabelCount)
            {
                fswrite.Write(LabelMatrix[0,j]);
                j++;
            }
            //
            fswrite.Seek(sp + xrc, SeekOrigin.Begin);
            // get rest of original file
            while (fsread.BaseStream.Position < fsread.BaseStream.Length)
            {
                // Bytes after the last existing record, such as earlier end markers, are copied
                // after the new record.
                fswrite.Write(fsread.ReadByte());
            }
            // write end marker
            //
            sp = (int)fswrite.BaseStream.Length;
            // A 16-byte end marker is appended, starting with the sample name.
            for (int i = 0; i < 16; i++)
                fswrite.Write((char)0);
            fswrite.Seek(sp, SeekOrigin.Begin);
            fswrite.Write(samplename.ToCharArray());
            //
            fs.SetLength(memo.Length);
            // The file is resized to the built length and overwritten from its start.
            memo.Position = 0;
            fs.Position = 0;
            memo.CopyTo(fs);
            fsread.Close();
            fswrite.Close();
            return 0;
        }

        // write ISI File
        //
        public int writeISI(string filename)
        {
            // Same record layout and steps as writeISI2, but the new image goes to filename.loc.
            // File.Replace then moves it over the target and keeps the previous file as
            // filename.bak.
            if (!File.Exists(filename))
            {
                writeISIhead(filename);
            }
            FileStream? fs = null;
            fs=new FileStream(filename, FileMode.Open);
            BinaryReader fsread = new BinaryReader(fs);
            if (File.Exists(filename + ".loc")) File.Delete(filename + ".loc");
            if (File.Exists(filename + ".bak")) File.Delete(filename + ".bak");
      
            FileStream? fsnew = null;
             fsnew = new FileStream(filename + ".loc", FileMode.Create);
            BinaryWriter fswrite = new BinaryWriter(fsnew);
            //
            // Write Normal Variable Length ISI Header
            //
            for (int i = 0; i < 2; i++)
                fswrite.Write(fsread.ReadByte());
            int np = fsread.ReadInt16();
            // The header sample count goes up by one, as in writeISI2.
            fswrite.Write((short)(np + 1));
            //
            for (int i = 4; i < 896; i++)
                fswrite.Write(fsread.ReadByte());
            //++++++++++++
            // size of data
            //
            int xrc = 384 + 4 * PointCount;
            if (xrc % 128 == 0)
                xrc /= 128;
            else
            {
                xrc /= 128;
                xrc++;
            }
            xrc *= 128;
            // Existing records are copied with xrc derived from this object's PointCount, so the
            // file has to have the same point count.
            for (int i = 0; i < np; i++)
            {
                for (int j = 0; j < xrc; j++)
                {
                    fswrite.Write(fsread.ReadByte());
                }
            }
            // end of data part
            //
            int sp = (int)fswrite.BaseStream.Length;
            for (int i = 0; i < 256; i++)
                fswrite.Write((char)0);
            fswrite.Seek(sp, SeekOrigin.Begin);
            fswrite.Write(samplename.ToCharArray());
            //
            for (int i = samplename.Length; i < 12; i++)
                fswrite.Write((char)0);
            fswrite.Seek(sp + 13, SeekOrigin.Begin);
            fswrite.Write((short)(np + 1));
            fswrite.Seek(sp + 18, SeekOrigin.Begin);
            fswrite.Write((short)ProcedureCode);
            fswrite.Seek(sp + 29, SeekOrigin.Begin);
            fswrite.Write(sampleid.ToCharArray());
            fswrite.Seek(sp + 214, SeekOrigin.Begin);
            fswrite.Write(date);
            fswrite.Seek(sp + 256, SeekOrigin.Begin);
            //
            // write spectral data
            //
            for (int j = 0; j < PointCount; j++)
                fswrite.Write((float)l_spect[0,j]);
            for (int i = 0; i < 4 * 36; i++)
                fswrite.Write((char)0);
            //
            fswrite.Seek(sp + xrc - 128, SeekOrigin.Begin);
            j = 0;
            while (j < LabelCount)
            {
                fswrite.Write(LabelMatrix[0,j]);
                j++;
            }
            //
            fswrite.Seek(sp + xrc, SeekOrigin.Begin);
            // get rest of original file
            while (fsread.BaseStream.Position < fsread.BaseStream.Length)
            {
                fswrite.Write(fsread.ReadByte());
            }
            // write end marker
            //
            sp = (int)fswrite.BaseStream.Length;
            for (int i = 0; i < 16; i++)
                fswrite.Write((char)0);
            fswrite.Seek(sp, SeekOrigin.Begin);
            fswrite.Write(samplename.ToCharArray());
            //
            fsread.Close();
            fswrite.Close();
            // Both sibling paths were cleared at the start, so the replace can create the backup
            // and move the temporary file into place.
            File.Replace(filename + ".loc", filename, filename + ".bak");
             return 0;
        }

        // write all samples to ISI File
        //
        public int writeAllISI(string filename)
        {
            // Rewrites an ISI file to hold every sample in this object in order. Only the existing
            // header is kept, with its sample count set to SampleCount; records already in the
            // file are dropped. It writes through filename.loc and File.Replace like writeISI.
            if (!File.Exists(filename))
            {
                writeISIhead(filename);
            }
            FileStream? fs = null;
            fs = new FileStream(filename, FileMode.Open);
            BinaryReader fsread = new BinaryReader(fs);
            if (File.Exists(filename + ".loc")) File.Delete(filename + ".loc");
            if (File.Exists(filename + ".bak")) File.Delete(filename + ".bak");
            FileStream? fsnew = null;
            fsnew = new FileStream(filename + ".loc", FileMode.Create);
            BinaryWriter fswrite = new BinaryWriter(fsnew);
            //
            // Write Normal Variable Length ISI Header
            //
            for (int i = 0; i < 2; i++)
                fswrite.Write(fsread.ReadByte());
            fsread.ReadInt16();
            fswrite.Write((short)SampleCount);
            //
            for (int i = 4; i < 896; i++)
                fswrite.Write(fsread.ReadByte());
            // The source is closed once the header is copied, and nothing after offset 896 is
            // reused.
            fs.Close();
            //++++++++++++
            // size of data
            //
            int xrc = 384 + 4 * PointCount;
            if (xrc % 128 == 0)
                xrc /= 128;
            else
            {
                xrc /= 128;
                xrc++;
            }
            xrc *= 128;

            // end of data part
            //
            int sp = (int)fswrite.BaseStream.Length;
            // Each record follows the writeISI layout, but with per-sample values from row jj of
            // l_spect and LabelMatrix.
            for (int jj = 0; jj < SampleCount; jj++)
            {
                sp = (int)fswrite.BaseStream.Length;
                for (int i = 0; i < 256; i++)
                    fswrite.Write((char)0);
                fswrite.Seek(sp, SeekOrigin.Begin);
                fswrite.Write(l_samplename[jj].ToCharArray());
                //
                for (int i = l_samplename[jj].Length; i < 12; i++)
                    fswrite.Write((char)0);
                fswrite.Seek(sp + 13, SeekOrigin.Begin);
                // The record number written is the 0-based index jj, while writeISI writes np + 1.
                fswrite.Write((short)jj);
                fswrite.Seek(sp + 18, SeekOrigin.Begin);
                // Per-sample arrays are used when present; when one is null, the single-sample
                // field (ProcedureCode, sampleid, date) is written for every record.
                fswrite.Write((short)(l_pcode?[jj] ?? ProcedureCode));
                fswrite.Seek(sp + 29, SeekOrigin.Begin);
                fswrite.Write((l_sampleid?[jj] ?? sampleid).ToCharArray());
                fswrite.Seek(sp + 214, SeekOrigin.Begin);
                fswrite.Write(ll_dates?[jj] ?? date);
                fswrite.Seek(sp + 256, SeekOrigin.Begin);
                //
                // write spectral data
                //
                for (int j = 0; j < PointCount; j++)
                    fswrite.Write((float)l_spect[jj, j]);
                for (int i = 0; i < 4 * 36; i++)
                    fswrite.Write((char)0);

                // labdata
                //
                fswrite.Seek(sp + xrc - 128, SeekOrigin.Begin);
                // The label area is zeroed first, so slots beyond LabelCount read back as 0.
                for (int ig = 0; ig < 4 * 32; ig++)
                    fswrite.Write((char)0);
                fswrite.Seek(sp + xrc - 128, SeekOrigin.Begin);
                j = 0;
                while (j < LabelCount)
                {
                    fswrite.Write(LabelMatrix[jj, j]);
                    j++;
                }
                //
                fswrite.Seek(sp + xrc, SeekOrigin.Begin);
            }

            // One 16-byte zero slot per sample is appended, then each sample's name is written at
            // the start of its slot. Because sp starts 16 bytes before the first slot, slot jj
            // begins at the old length + 16 × jj.
            sp = (int)fswrite.BaseStream.Length;
            // end markers
            //
            for (int jj = 0; jj < SampleCount; jj++)
            {
                for (int i = 0; i < 16; i++)
                    fswrite.Write((char)0);
            }
            sp -= 16;
            for (int jj = 0; jj < SampleCount; jj++)
            {
                fswrite.Seek(sp + 16, SeekOrigin.Begin);
                sp = (int)fswrite.BaseStream.Position;
                fswrite.Write(l_samplename[jj].ToCharArray());
            }
            //
            fswrite.Close();
            //
            File.Replace(filename + ".loc", filename, filename + ".bak");
 
            return 0;
        }




        // write ISI Header File
        //
        public int writeISIhead(string filename)
        {
            // Creates or truncates the file and writes a record-less 896-byte ISI header: version,
            // zero sample count, point and label counts, fileid, method and spectrum names,
            // segment layout, axis values and label names. Fields are placed by counting bytes, so
            // each padding loop has to end at the offset readISI reads the next field from.
            FileStream fs = new FileStream(filename, FileMode.Create);
            BinaryWriter fswrite = new BinaryWriter(fs);
            if (filename.ToLower().ToLower().EndsWith(".cal"))
                fswrite.Write((short)2);
            else
                fswrite.Write((short)1);
            //
            // Write Normal Variable Length ISI Header
            //
            fswrite.Write((short)0);  // sample count 
            fswrite.Write((short)0);
            fswrite.Write((short)PointCount);
            fswrite.Write((short)LabelCount);   // prs compounds
            fswrite.Write((short)0);
            fswrite.Write((short)0);
            fswrite.Write((short)0);
            fswrite.Write((short)0);
            int tl = fileid.Length;
            // fileid takes up to 70 characters from offset 18, then 71 − length zero bytes, so the
            // method name lands at 18 + 71 = 89.
            fswrite.Write(fileid.Substring(0, Math.Min(tl,70)).ToCharArray());
            for (int i = Math.Min(tl, 70) + 2; i < 73; i++)
                fswrite.Write((char)0);
            // The method name at 89 and the spectrum name at 151 are each cut and padded to 8
            // characters. The zero runs and the fixed 11-character text between them end exactly
            // at 151 and at 160.
            fswrite.Write(MethodName.Substring(0, Math.Min(MethodName.Length, 8)).ToCharArray());
            for (int i = MethodName.Length; i < 8; i++)
                fswrite.Write((char)0);
            for (int i = 97; i < 130; i++)
                fswrite.Write((char)0);
            fswrite.Write("LORVAREN M5".ToCharArray());
            for (int i = 141; i < 151; i++)
                fswrite.Write((char)0);
            fswrite.Write(SpectrumName.Substring(0, Math.Min(SpectrumName.Length, 8)).ToCharArray());
            for (int i = SpectrumName.Length; i < 8; i++)
                fswrite.Write((char)0);
            for (int i = 159; i < 160; i++)
                fswrite.Write((char)0);
            if (numseg == 1)
            {
                // One segment: segment count and point count at 160–163, a short 1 at 202, start
                // at 204, step at 232 and end at 260, then zeros up to 288.
                fswrite.Write((short)1);
                fswrite.Write((short)PointCount);
                for (int i = 164; i < 202; i++)
                    fswrite.Write((char)0);
                fswrite.Write((short)1);
                fswrite.Write((float)StartWavelength);
                for (int i = 208; i < 232; i++)
                    fswrite.Write((char)0);
                fswrite.Write((float)WavelengthStep);
                for (int i = 236; i < 260; i++)
                    fswrite.Write((char)0);
                fswrite.Write((float)EndWavelength);
                for (int i = 264; i < 288; i++)
                    fswrite.Write((char)0);
            }
            else if (numseg == 2)
            {
                // Two segments: the first gets (StartWavelength2 − StartWavelength) /
                // WavelengthStep points and the second the rest. Example: 1100, 1800, step 2 and
                // 700 points give 350 and 350; the first end is written as 1800 − 2 = 1798 at 260,
                // and the overall end at 264.
                fswrite.Write((short)2);
                fswrite.Write((short)((StartWavelength2 - StartWavelength) / WavelengthStep));
                fswrite.Write((short)(PointCount - (StartWavelength2 - StartWavelength) / WavelengthStep));
                for (int i = 166; i < 202; i++)
                    fswrite.Write((char)0);
                fswrite.Write((short)1);
                fswrite.Write((float)StartWavelength);
                fswrite.Write((float)StartWavelength2);
                for (int i = 212; i < 232; i++)
                    fswrite.Write((char)0);
                fswrite.Write((float)WavelengthStep);
                fswrite.Write((float)WavelengthStep);
                for (int i = 240; i < 260; i++)
                    fswrite.Write((char)0);
                fswrite.Write((float)(StartWavelength2 - WavelengthStep));
                fswrite.Write((float)EndWavelength);
                for (int i = 268; i < 288; i++)
                    fswrite.Write((char)0);
            }
            // Bytes 288–289 get the values 30 and 11, then zeros run up to offset 896.
            fswrite.Write((char)30);
            fswrite.Write((char)11);
            for (int i = 290; i < 896; i++)
                fswrite.Write((char)0);
            //++++++++++++
            // Compound names
            //
            fswrite.Seek(384, SeekOrigin.Begin);
            // Label names are written back over the zero fill in 16-byte slots from 384, each cut
            // to 16 characters.
            for (int i = 0; i < LabelCount; i++)
            {
                fswrite.Write(const_name[i].Substring(0, Math.Min(const_name[i].Length, 16)).ToCharArray());
                fswrite.Seek(384 + (i + 1) * 16, SeekOrigin.Begin);
            }
            fswrite.Close();
            fs.Close();
            return 0;
        }

        /// <summary>
        /// Writes a tab-separated table: the x values first, then one line per sample with eight
        /// decimals; an existing path is refused with -1. Each line ends with an explicit CR LF
        /// plus WriteLine's own newline, so an empty line follows every row.
        /// </summary>
        public int writeTXT(string filename)
        {

            if (File.Exists(filename)) return -1;
            // x values are rebuilt from the ends, not from xdata: start 1100, end 2498 and 700
            // points give step 2 and the values 1100, 1102, …, 2498, printed without decimals in
            // the current culture.
            float lpp = (EndWavelength - StartWavelength) / (PointCount - 1);
            string ss = "";
            StreamWriter sw1 = new StreamWriter(filename);
            for (int i = 0; i < PointCount; i++)
                ss = ss + String.Format("{0:F0}", StartWavelength + i * lpp) + "\t";
            ss = ss + "\r\n";
            sw1.WriteLine(ss);
            for (int j = 0; j < SampleCount; j++)
            {
                ss = "";
                for (int i = 0; i < PointCount; i++)
                    ss = ss + String.Format("{0:F8}", l_spect[j, i]) + "\t";
                ss = ss + "\r\n";
                sw1.WriteLine(ss);
            }
            sw1.Close();
            return 0;
        }

    }
}
