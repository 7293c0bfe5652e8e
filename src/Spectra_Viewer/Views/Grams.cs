/*
 * Extracts a single-model PLS calibration from a GRAMS .CAL file into public fields, ending with
 * regression coefficients for each factor count. readCAL scans the file for named directory
 * entries in 128-byte slots. It then writes a .res copy without the 512 bytes after the DATAINFO
 * and MEANCNTR entries, and finds numbered arrays in that copy by their 64-byte-aligned headers.
 * Counts, the mean centre, factor values, loadings and weights come from those arrays, and
 * Transpose with Accord products rebuilds the coefficients. CloseAndFail closes and deletes the
 * copy on the failure paths after it is opened.
 */
using System;
using System.Data;
using System.Text;
using System.IO;

using Accord.Math;
using static Spectra_Viewer.MainWindow;



namespace Spectra_Viewer.Views
{
    /// <summary>
    /// Class for reading GRAMS calibration (.CAL) files (32bit)
    /// </summary>
    public class Grams
    {
        public Int32 ChannelCount;

        /// <summary>
        /// First read from array 0, then overwritten from array 5; the final value is the marker
        /// searched for in array 15 to find where the factor values start.
        /// </summary>
        public Int32 SampleCount;

        /// <summary>
        /// Set from array 9 to size meanctr, then reset from the header of array 11, where it gives
        /// the column count of the loadings, the weights and Coefficients.
        /// </summary>
        public Int32 WavelengthCount;
        public Int32 xtype;
        public Int32 ytype;
        public double StartWavelength;
        public double EndWavelength;
        /// <summary>
        /// Read three times, from arrays 5, 15 and 11; the last read must match the number of
        /// factor values already loaded, or the method fails.
        /// </summary>
        public Int32 FactorCount;
        /// <summary>
        /// Coded from two bytes of array 5 as 4, 2 or 1, and left at its previous value when none
        /// of the tested byte patterns matches.
        /// </summary>
        public Int32 scatt;
        public Int32 ScanCount;
        public double meany;
        /// <summary>
        /// One row per factor count: row k holds the coefficient vector built from the first k+1
        /// factors, with WavelengthCount columns.
        /// </summary>
        public float[,] Coefficients;
        /// <summary>
        /// Used as scratch for directory-entry names during the scan, then holds the constituent
        /// name from array 1, cut at the first null character.
        /// </summary>
        public String const_name = "";

        /// <summary>
        /// Filled from three consecutive bytes of array 5; elements 1 and 2 always receive the same
        /// value.
        /// </summary>
        public Int32[] Derivatives = new Int32[4];
        /// <summary>
        /// Replaced by a WavelengthCount-long array of doubles read from array 9.
        /// </summary>
        public double[] meanctr = new double[1];


        public Grams()
        {
        }

        /// <summary>
        /// Returns 0 on success, and -1 when the file is missing or cannot be opened, holds more
        /// than one model, or has negative or inconsistent counts; exceptions thrown after the copy
        /// is opened are rethrown once the copy is removed. It needs write access beside the file,
        /// because an existing filename.res is deleted and recreated.
        /// </summary>
        public Int32 readCAL(string filename)
        {
                       

            if (!(File.Exists(filename)))
            {
              
                return -1;
            }
            string spectrastable = "";

            FileStream reader = null;
            try
            {
                reader = new FileStream(filename, FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error to open file for reading: " + filename);
                return -1;
            }

            //# ------------------------ DECLARATION OF VARIABLES -------------------
            byte[] byte1 = new byte[1];
            byte[] byte2 = new byte[2];
            byte[] byte4 = new byte[4];
            byte[] byte8 = new byte[8];
            byte[] byte16 = new byte[16];
            byte[] byte32 = new byte[32];
            // Directory entries start at byte 2048 and sit every 128 bytes; the same variable
            // later walks the 64-byte array headers in the copy.
            Int32 n = 2048;
            // Holds the four 16-bit values of a candidate array header.
            Int32[] seek = new Int32[4];
            // Row k holds a named entry's file offset and the 16-bit value found 120 bytes into
            // it; entries that are never matched stay at 0.
            Int32[,] block_Header = new Int32[10, 2];
            // Indexed by array number (0, 1, 5, 6, 9, 11, 15, 18): column 0 is the array's offset
            // in the copy and column 1 its extent, taken from the matching directory entry.
            Int32[,] block_plsfact = new Int32[20, 2];

            reader.Seek(64, SeekOrigin.Begin);
            reader.Read(byte4, 0, 4);
            // Only the low two of the four bytes read are used; a count above 1 ends the read
            // before any copy is written.
            Int32 nummod = BitConverter.ToInt16(byte4, 0);
            if (nummod > 1)
            {
                MessageBox.Show("CAL files with more than one model are not supported yet.");
                MessageBox.Show("CAL files with more than one model are not supported yet.");
                reader.Close();
                return -1;
            }
            while (reader.Position < reader.Length)
            {
                // Each pass checks 10000 slots, covering 1,280,000 bytes past the start offset;
                // the outer loop repeats passes only while the stream position is still inside the
                // file.
                for (int i = 0; i < 10000; i++)
                {
                    reader.Seek(n, SeekOrigin.Begin);
                    reader.Read(byte16, 0, 16);
                    // Taking every even-indexed byte of the 16 read yields an eight-character
                    // name, which is then cut at its first null.
                    for (int ii = 0; ii < 8; ii++)
                    {
                        byte8[ii] = byte16[2 * ii];
                    }
                    const_name = Encoding.Default.GetString(byte8);
                    if (const_name.IndexOf('\0') > -1) const_name = const_name.Substring(0, const_name.IndexOf('\0'));

                    // A later match of the same name overwrites the earlier offset and value.
                    if (const_name == "DATAINFO")
                    {
                        block_Header[0, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[0, 1] = BitConverter.ToInt16(byte4, 0);

                    }
                    else if (const_name == "CNAME")
                    {
                        block_Header[1, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[1, 1] = BitConverter.ToInt16(byte4, 0);

                    }
                    else if (const_name == "EXPINFO")
                    {
                        block_Header[2, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[2, 1] = BitConverter.ToInt16(byte4, 0);

                    }
                    else if (const_name == "BANDS")
                    {
                        block_Header[3, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[3, 1] = BitConverter.ToInt16(byte4, 0);

                    }
                    else if (const_name == "MEANCNTR")
                    {
                        block_Header[4, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[4, 1] = BitConverter.ToInt16(byte4, 0);

                    }
                    else if (const_name == "PLSFACT")
                    {
                        block_Header[5, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[5, 1] = BitConverter.ToInt16(byte4, 0);

                    }
                    else if (const_name == "PLSCAL")
                    {
                        block_Header[6, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[6, 1] = BitConverter.ToInt16(byte4, 0);

                    }
                    else if (const_name == "PLSDSMCA")
                    {
                        block_Header[7, 0] = n;
                        reader.Seek(n + 120, SeekOrigin.Begin);
                        reader.Read(byte4, 0, 4);
                        block_Header[7, 1] = BitConverter.ToInt16(byte4, 0);

                    }

                    n = n + 128;
                }
            }
            n = 0;
            // Rewinds so that the copy starts at byte 0 of the original.
            reader.Seek(n, SeekOrigin.Begin);

            // A leftover copy from an earlier run is removed so that CreateNew does not fail on
            // it.
            if (File.Exists(filename + ".res"))
            {
                File.Delete(filename + ".res");
            }
            FileStream resfile = new FileStream(filename + ".res", FileMode.CreateNew);
            // The copy drops 512 bytes starting at the DATAINFO entry and 512 bytes starting at
            // the MEANCNTR entry, copying one byte at a time. With DATAINFO at 2048 and MEANCNTR
            // at 8192, it holds bytes 0-2047, 2560-8191 and 8704 onward, so an original byte at
            // 9000 lands at 7976.
            for (int i = 0; i < block_Header[0, 0]; i++)
            {
                //# ------ write all the information before DataInfos (toward the position 2048 in the original file) ---------
                reader.Read(byte1, 0, 1);
                resfile.Write(byte1, 0, 1);
            }
            n = block_Header[0, 0] + 512;
            reader.Seek(n, SeekOrigin.Begin);
            for (int i = block_Header[0, 0] + 512; i < block_Header[4, 0]; i++)
            {
                //# ------ write all the information from DataInfos to the end of MEANCNTR (toward the position 8192 - 16384 in the original file or 9216 - 16896 in the .cal.res file) --------- 
                reader.Read(byte1, 0, 1);
                resfile.Write(byte1, 0, 1);
            }
            n = block_Header[4, 0] + 512;
            reader.Seek(n, SeekOrigin.Begin);
            for (int i = block_Header[4, 0] + 512; i < (Int32)(reader.Length); i++)
            {
                //# ------ write all the information from the beginning of PLSFACT array to the end of the file ------
                reader.Read(byte1, 0, 1);
                resfile.Write(byte1, 0, 1);
            }
            reader.Close();
            resfile.Close();

            // All offsets from here on are positions in the copy, not in the original file.
            reader = new FileStream(filename + ".res", FileMode.Open);
            try
            {
            n = 2048;
            reader.Seek(n, SeekOrigin.Begin);
            while (reader.Position < reader.Length)
            {
                // Array headers are probed every 64 bytes from 2048: the first 16-bit value must
                // equal the value stored with the matching directory entry, the second is the
                // array number, and the next two must be zero.
                for (int i = 0; i < 10000; i++)
                {
                    //# ------- this section reads the headers for each arrays and match with the right array number ----------
                    reader.Seek(n, SeekOrigin.Begin);
                    reader.Read(byte4, 0, 4);
                    seek[0] = BitConverter.ToInt16(byte4, 0);
                    reader.Seek(n + 4, SeekOrigin.Begin);
                    reader.Read(byte4, 0, 4);
                    seek[1] = BitConverter.ToInt16(byte4, 0);
                    reader.Seek(n + 8, SeekOrigin.Begin);
                    reader.Read(byte4, 0, 4);
                    seek[2] = BitConverter.ToInt16(byte4, 0);
                    reader.Seek(n + 12, SeekOrigin.Begin);
                    reader.Read(byte4, 0, 4);
                    seek[3] = BitConverter.ToInt16(byte4, 0);
                    // The array numbers tested all differ, so at most one branch matches at a
                    // given offset; a later match for the same number overwrites the earlier one.
                    if (seek[0] == block_Header[5, 1] && seek[1] == 11 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[11, 0] = n;
                        block_plsfact[11, 1] = block_Header[5, 1];

                    }
                    else if (seek[0] == block_Header[7, 1] && seek[1] == 18 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[18, 0] = n;
                        block_plsfact[18, 1] = block_Header[7, 1];

                    }
                    else if (seek[0] == block_Header[6, 1] && seek[1] == 15 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[15, 0] = n;
                        block_plsfact[15, 1] = block_Header[6, 1];

                    }
                    else if (seek[0] == block_Header[4, 1] && seek[1] == 9 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[9, 0] = n;
                        block_plsfact[9, 1] = block_Header[4, 1];

                    }
                    else if (seek[0] == block_Header[3, 1] && seek[1] == 6 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[6, 0] = n;
                        block_plsfact[6, 1] = block_Header[3, 1];

                    }
                    else if (seek[0] == block_Header[2, 1] && seek[1] == 5 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[5, 0] = n;
                        block_plsfact[5, 1] = block_Header[2, 1];

                    }
                    else if (seek[0] == block_Header[1, 1] && seek[1] == 1 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[1, 0] = n;
                        block_plsfact[1, 1] = block_Header[1, 1];

                    }
                    else if (seek[0] == block_Header[0, 1] && seek[1] == 0 && seek[2] == 0 && seek[3] == 0)
                    {
                        block_plsfact[0, 0] = n;
                        block_plsfact[0, 1] = block_Header[0, 1];

                    }

                    n = n + 64;
                }
            }

            // Rejects the data info array when, for some adjacent pair of directory entries, the
            // first begins after the array start and the next begins before the array end.
            for (int i = 0; i < 6; i++)
            {
                if (block_Header[i, 0] > block_plsfact[0, 0] && block_Header[i + 1, 0] < (block_plsfact[0, 0] + block_plsfact[0, 1]))
                {
                    MessageBox.Show("splitted block 0 'Data info' not supported yet.");
                    MessageBox.Show("splitted block 0 'Data info' not supported yet.");
                    return CloseAndFail(reader, filename);
                }
            }

            reader.Seek(block_plsfact[0, 0], SeekOrigin.Begin);
            reader.Read(byte4, 0, 4);
            // Replaced below by the count read from array 5.
            SampleCount = BitConverter.ToInt16(byte4, 0);
            // xtype and ytype are the two consecutive bytes at offset 284 of array 0.
            reader.Seek(block_plsfact[0, 0] + 284, SeekOrigin.Begin);
            reader.Read(byte1, 0, 1);
            xtype = byte1[0];
            reader.Read(byte1, 0, 1);
            ytype = byte1[0];
            // These two doubles are read at fixed offsets in the copy rather than relative to
            // array 0.
            reader.Seek(2398, SeekOrigin.Begin);
            reader.Read(byte8, 0, 8);
            StartWavelength = BitConverter.ToDouble(byte8, 0);
            reader.Seek(2406, SeekOrigin.Begin);
            reader.Read(byte8, 0, 8);
            EndWavelength = BitConverter.ToDouble(byte8, 0);
            // Unlike array 0, a split found here only shows messages, and reading continues.
            for (int i = 0; i < 6; i++)
            {
                if (block_Header[i, 0] > block_plsfact[1, 0] && block_Header[i + 1, 0] < (block_plsfact[1, 0] + block_plsfact[1, 1]))
                {
                    MessageBox.Show("splitted block 1 'constituent name' not supported yet.");
                    MessageBox.Show("splitted block 1 'constituent name' not supported yet.");
                }
            }
            // The constituent name is 32 bytes at offset 24 of array 1.
            reader.Seek(block_plsfact[1, 0] + 24, SeekOrigin.Begin);
            reader.Read(byte32, 0, 32);
            const_name = Encoding.Default.GetString(byte32);
            if (const_name.IndexOf('\0') > -1) const_name = const_name.Substring(0, const_name.IndexOf('\0'));


            reader.Seek(block_plsfact[5, 0], SeekOrigin.Begin);
            reader.Seek(block_plsfact[5, 0] + 272, SeekOrigin.Begin);
            reader.Read(byte4, 0, 4);
            SampleCount = BitConverter.ToInt16(byte4, 0);
            reader.Seek(block_plsfact[5, 0] + 296, SeekOrigin.Begin);
            reader.Read(byte2, 0, 2);
            ScanCount = BitConverter.ToInt16(byte2, 0);
            reader.Seek(block_plsfact[5, 0] + 373, SeekOrigin.Begin);
            reader.Read(byte2, 0, 2);
            if (byte2[0] == 1)
            {
                scatt = 4;
            }
            else if (byte2[1] == 1)
            {
                scatt = 2;
            }
            else if (byte2[1] == 2)
            {
                scatt = 1;
            }
            reader.Seek(block_plsfact[5, 0] + 377, SeekOrigin.Begin);
            reader.Read(byte1, 0, 1);
            Derivatives[0] = byte1[0];
            reader.Read(byte1, 0, 1);
            // A byte b above zero sets elements 1 and 2 to (b-1)/2 with integer division, so 5
            // gives 2 and 4 gives 1; zero leaves them unchanged.
            if (byte1[0] > 0)
            {
                Derivatives[1] = (byte1[0] - 1) / 2;
            }
            if (byte1[0] > 0)
            {
                Derivatives[2] = (byte1[0] - 1) / 2;
            }
            reader.Read(byte1, 0, 1);
            Derivatives[3] = byte1[0];
            reader.Seek(block_plsfact[5, 0] + 502, SeekOrigin.Begin);
            reader.Read(byte2, 0, 2);
            // Overwritten later by the counts in arrays 15 and 11.
            FactorCount = BitConverter.ToInt16(byte2, 0);

            reader.Seek(block_plsfact[9, 0], SeekOrigin.Begin);
            reader.Seek(block_plsfact[9, 0] + 16, SeekOrigin.Begin);
            reader.Read(byte4, 0, 4);
            WavelengthCount = BitConverter.ToInt16(byte4, 0);
            if (WavelengthCount < 0)
            {
                return CloseAndFail(reader, filename);
            }
            // This two-byte read only advances the position, since each element below seeks to its
            // own offset. With zero wavelengths the loop is skipped and meany is read from offset
            // 26 instead of 24.
            reader.Seek(block_plsfact[9, 0] + 24, SeekOrigin.Begin);
            reader.Read(byte2, 0, 2);
            double ddd = 0;
            meanctr = new double[WavelengthCount];
            for (int i = 0; i < WavelengthCount; i++)
            {
                reader.Seek(block_plsfact[9, 0] + 24 + i * 8, SeekOrigin.Begin);
                reader.Read(byte8, 0, 8);
                ddd = BitConverter.ToDouble(byte8, 0);
                meanctr[i] = ddd;
            }
            // meany is the double that follows the last mean-centre value, at offset 24 + 8 times
            // WavelengthCount.
            reader.Read(byte8, 0, 8);
            ddd = BitConverter.ToDouble(byte8, 0);
            meany = ddd;

            reader.Seek(block_plsfact[15, 0] + 18, SeekOrigin.Begin);
            reader.Read(byte4, 0, 4);
            FactorCount = BitConverter.ToInt16(byte4, 0);
            if (FactorCount < 0)
            {
                return CloseAndFail(reader, filename);
            }
            // Decides how to find the start of the factor values: true when another array begins
            // inside array 15, or when the double expected to equal SampleCount does not.
            bool nobs_check = false;
            for (int i = 0; i < 20; i++)
            {
                // An offset of 0 means the array was not found, so it is ignored.
                if (block_plsfact[i, 0] > 0 && block_plsfact[i, 0] > block_plsfact[15, 0] && block_plsfact[i, 0] < block_plsfact[15, 0] + block_plsfact[15, 1])
                {
                    nobs_check = true;
                }
            }
            if (nobs_check == false)
            {
                // With FactorCount 3, this checks the double at offset 92 + 2 times 16 = 124 of
                // array 15.
                reader.Seek(block_plsfact[15, 0] + 92 + (FactorCount - 1) * 16, SeekOrigin.Begin);
                reader.Read(byte8, 0, 8);
                ddd = BitConverter.ToDouble(byte8, 0);
                if (ddd != SampleCount)
                {
                    nobs_check = true;
                }
            }
            if (nobs_check == true)
            {
                reader.Seek(block_plsfact[15, 0] + 4, SeekOrigin.Begin);
                // Fallback: scans in 8-byte steps from offset 4 for a double equal to SampleCount,
                // then skips 8 bytes. Offset 124 lies on this stride (4 + 15 times 8), so both
                // branches end 16 bytes past the matching double. If nothing matches, the loop
                // stops within 8 bytes of the end of the file.
                while (reader.Position < (reader.Length - 8))
                {
                    reader.Read(byte8, 0, 8);
                    ddd = BitConverter.ToDouble(byte8, 0);

                    if (ddd == SampleCount)
                    {
                        break;
                    }
                }
                reader.Read(byte4, 0, 4);
                reader.Read(byte4, 0, 4);

            }
            else
            {
                //# go right under the start of PLSFACT_Header's 5 firs 4- columns lenght int.
                reader.Seek(block_plsfact[15, 0], SeekOrigin.Begin);
                reader.Seek(block_plsfact[15, 0] + 18, SeekOrigin.Begin);
                reader.Read(byte4, 0, 4);
                FactorCount = BitConverter.ToInt16(byte4, 0);
                // Reading starts 16 bytes after the double checked above, for example at offset
                // 140 when FactorCount is 3.
                reader.Seek(block_plsfact[15, 0] + 92 + (FactorCount) * 16, SeekOrigin.Begin);
            }
            // One row of FactorCount doubles, read consecutively from that position.
            double[,] meas = new double[1, FactorCount];
            for (int i = 0; i < FactorCount; i++)
                {
                    reader.Read(byte8, 0, 8);
                        meas[0, i] = BitConverter.ToDouble(byte8, 0);
                        spectrastable = spectrastable + "Q" + (i + 1).ToString() + "\t" + meas[0, i].ToString() + "\n";

                }
            //#------------bypass for blocksplits on array header 11 -----------
                for (Int32 i = 0; i < 6; i++)
                {
                    // As with array 1, a split found here only shows messages.
                    if (block_Header[i, 0] > block_plsfact[11, 0] && block_Header[i + 1, 0] < (block_plsfact[11, 0] + block_plsfact[11, 1]))
                    {
                        MessageBox.Show("splitted block 11 not supported yet.");
                        MessageBox.Show("splitted block 11 not supported yet.");
                    }
                }
                reader.Seek(block_plsfact[11, 0], SeekOrigin.Begin);
                reader.Seek(block_plsfact[11, 0] + 18, SeekOrigin.Begin);
                reader.Read(byte4, 0, 4);
                // The header of array 11 gives the factor and wavelength counts of the two
                // matrices that follow at offset 32.
                FactorCount = BitConverter.ToInt16(byte4, 0);
                reader.Read(byte4, 0, 4);
                WavelengthCount = BitConverter.ToInt16(byte4, 0);
                // The matrices need FactorCount times WavelengthCount times 16 bytes, being two
                // matrices of 8-byte doubles; the long casts keep the product from overflowing.
                // With 3 factors and 100 wavelengths, 4800 bytes must remain after offset 32.
                if (FactorCount < 0 || WavelengthCount < 0 || FactorCount != meas.GetLength(1)
                    || (long)FactorCount * WavelengthCount * 16 > reader.Length - ((long)block_plsfact[11, 0] + 32))
                {
                    return CloseAndFail(reader, filename);
                }
                // lds is read in full before wts, each one row by row, with one factor per row.
                double[,] lds = new double[FactorCount, WavelengthCount];
                double[,] wts = new double[FactorCount, WavelengthCount];
                reader.Seek(block_plsfact[11, 0] + 32, SeekOrigin.Begin);

                    for (int ifac = 0; ifac < FactorCount; ifac++)
                    {
                        for (int ii = 0; ii < WavelengthCount; ii++)
                        {
                            reader.Read(byte8, 0, 8);
                            ddd = BitConverter.ToDouble(byte8, 0);
                            lds[ifac, ii] = ddd;
                            if (ii < 3) spectrastable = spectrastable + "L" + ifac + ":" + (ii + 1).ToString() + "\t" + ddd.ToString() + "\n";
                        }
                    }
                    for (int ifac = 0; ifac < FactorCount; ifac++)
                    {
                        for (int ii = 0; ii < WavelengthCount; ii++)
                        {
                            reader.Read(byte8, 0, 8);
                            ddd = BitConverter.ToDouble(byte8, 0);
                            wts[ifac, ii] = ddd;
                            if (ii < 3) spectrastable = spectrastable + "W" + ifac + ":" + (ii + 1).ToString() + "\t" + ddd.ToString() + "\n";
                        }
                    }

                    // With W wavelengths and F factors, the transposed weights (W x F) times the
                    // inverse of lds times the transposed weights (F x F) times the factor values
                    // (F x 1) give a W x 1 vector. Transposing it gives 1 x W, so spec.Length
                    // equals WavelengthCount.
                    double[,] spec = Transpose(Matrix.Dot(Matrix.Dot(Transpose(wts), Matrix.Inverse(Matrix.Dot(lds, Transpose(wts)))), Transpose(meas))); // This is recalculating the model spectra
                    Coefficients = new float[FactorCount, spec.Length];

                    // Row ifac repeats the same product using only the first ifac+1 rows of lds,
                    // wts and the factor values, so the last row equals the spec computed above.
                    // For ifac 0 the inverse is the 1x1 reciprocal of the dot product of the first
                    // loading row and the first weight row.
                    for (int ifac = 0; ifac < FactorCount; ifac++)
                    {
                        //# loading matrix up to ifac components
                        double[,] cfac = new double[1, ifac + 1];
                        double[,] clds = new double[ifac + 1, WavelengthCount];
                        double[,] cwts = new double[ifac + 1, WavelengthCount];
                        for (Int32 i = 0; i < ifac + 1; i++)
                        {
                            cfac[0, i] = meas[0, i];
                            for (int ii = 0; ii < WavelengthCount; ii++)
                            {
                                clds[i, ii] = lds[i, ii];
                                cwts[i, ii] = wts[i, ii];
                            }
                        }
                        spec = Transpose(Matrix.Dot(Matrix.Dot(Transpose(cwts), Matrix.Inverse(Matrix.Dot(clds, Transpose(cwts)))), Transpose(cfac))); // This is recalculating the model spectra (up to ifac components)
                        for (int ii = 0; ii < spec.Length; ii++)
                        {
                            spectrastable = spectrastable + ii.ToString() + "\t" + spec[0, ii].ToString() + "\n"; ;
                            // Values are narrowed from double to float when stored.
                            Coefficients[ifac, ii] = (float)(spec[0, ii]);
                        }
                    }
         

                // On success the copy is also closed and deleted, leaving only the original file.
                reader.Close();
                if (File.Exists(filename + ".res"))
                {
                    File.Delete(filename + ".res");
                }
                return 0;
            }
            catch
            {
                // A read or a model product that throws closes and removes the copy as well.
                CloseAndFail(reader, filename);
                // Rethrowing hands the original exception to the caller after the cleanup.
                throw;
            }
        }



        /// <summary>
        /// Returns -1 so that a failure path can close the copy, delete it and return in one
        /// statement.
        /// </summary>
        private Int32 CloseAndFail(FileStream reader, string filename)
        {
            reader.Close();
            if (File.Exists(filename + ".res"))
            {
                File.Delete(filename + ".res");
            }
            return -1;
        }

        /// <summary>
        /// Builds a new array with rows and columns swapped, leaving the input unchanged; an empty
        /// dimension gives an empty result.
        /// </summary>
        public double[,] Transpose(double[,] matrix)
        {
            int w = matrix.GetLength(0);
            int h = matrix.GetLength(1);

            double[,] result = new double[h, w];

            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    result[j, i] = matrix[i, j];
                }
            }
            return result;
        }
    }
}
