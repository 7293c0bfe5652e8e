/*
 * Reads a binary calibration file and turns its PLS model into regression vectors held in bs,
 * along with header values kept in the public fields. readCAL first scans 128-byte records from
 * offset 2048 for block names. It then writes a copy to filename + ".res" that leaves out two
 * 512-byte stretches, and scans that copy in 64-byte steps for block headers. From the located
 * blocks it reads counts, flags, the MEANCNTR vector, yloads, loadings and weights. Transpose and
 * Accord.Math products then build one vector per factor count, and the copy is deleted.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Accord.Math;

namespace Viewer
{
    public class Grams
    {
        public int nc = 0;
        /// <summary>
        /// Read first from the DATAINFO block and then overwritten from EXPINFO; the PLSCAL search
        /// compares doubles against this value.
        /// </summary>
        public int ns = 0;
        /// <summary>
        /// Set from the MEANCNTR header and then overwritten by the PLSFACT header, which also
        /// fixes the column count of bs.
        /// </summary>
        public int nw = 0;

        public int xtype = 0;
        public int ytype = 0;

        public double sw = 0;
        public double ew = 0;

        /// <summary>
        /// Used as scratch while scanning block names; after a successful read it holds the 32-byte
        /// name text from the CNAME block.
        /// </summary>
        public string const_name = "";

        /// <summary>
        /// Overwritten three times in readCAL (EXPINFO, PLSCAL, PLSFACT); the PLSFACT value sets
        /// the row count of bs.
        /// </summary>
        public int fac = 0;
        /// <summary>
        /// Set to 4, 2 or 1 from two flag bytes in EXPINFO; if neither byte matches, it keeps its
        /// previous value.
        /// </summary>
        public int scatt = 0;

        public int cvgs = 0;

        /// <summary>
        /// der[0] is a raw byte from EXPINFO; der[1] and der[2] both become (b - 1) / 2 of the
        /// following byte b, so b = 5 gives 2.
        /// </summary>
        public int[] der = { 0, 0, 0 };

        /// <summary>
        /// Holds nw doubles from MEANCNTR after a read; meany is the double stored right after
        /// them.
        /// </summary>
        public double[] meanctr = { 0 };
        public double meany = 0;

        // output
        public float[,] bs = null;

        public Grams()
        {
        }

        /// <summary>
        /// Returns -1 when the file is missing or cannot be opened, holds more than one model or has
        /// a split DATAINFO block, and 0 otherwise. A companion file named filename + ".res" is
        /// created next to the input and deleted again at the end.
        /// </summary>
        public int readCAL(string filename)
        {
            if (!File.Exists(filename))
            {
                return -1;
            }

            string values = "";

            FileStream stream = null;

            try
            {
                stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            }
            catch (System.Exception)
            {
                MessageBox.Show("Error to open file for reading: " + filename);
                return -1;
            }

            byte[] b1 = new byte[1];
            byte[] b2 = new byte[2];
            byte[] b4 = new byte[4];
            byte[] b8 = new byte[8];
            byte[] b16 = new byte[16];
            byte[] b32 = new byte[32];

            // blocknum * 32 = 512 is the length of each of the two byte stretches left out of the
            // .res copy.
            int blocknum = 16;

            // block start and size      
            int ctot = 2048;

            // block, type, version, reserved       
            int[] blok = new int[4];

            // Rows 0 to 7 hold, for DATAINFO, CNAME, EXPINFO, BANDS, MEANCNTR, PLSFACT, PLSCAL and
            // PLSDSMCA, the record offset in the input file and the 16-bit value read 120 bytes
            // into that record; rows never matched stay 0.
            int[,] blk = new int[10, 2];
            // Indexed by each block's type code (0, 1, 5, 6, 9, 11, 15, 18); holds the block's
            // offset in the .res copy and the value carried over from blk.
            int[,] blkrt = new int[20, 2];

            // The 16-bit value at offset 64 is taken as the model count; more than one ends the
            // read before anything is written.
            stream.Seek(64, SeekOrigin.Begin);
            stream.Read(b4, 0, 4);
            if (BitConverter.ToInt16(b4, 0) > 1)
            {
                MessageBox.Show("CAL files with more than one model are not supported yet.");
                MessageBox.Show("CAL files with more than one model are not supported yet.");
                stream.Close();
                return -1;
            }

            // read block descriptions            
            while (stream.Position < stream.Length)
            {
                // Each outer pass walks 10000 records of 128 bytes whatever the file length, e.g.
                // offsets 2048 up to 1,282,048 on the first pass; the outer loop repeats only
                // while the position is still inside the file.
                for (int i = 0; i < 10000; i++)
                {
                    stream.Seek(ctot, SeekOrigin.Begin); //from beginning
                    stream.Read(b16, 0, 16);

                    // Only the even bytes of the 16-byte record are kept, so a name stored as
                    // two-byte characters collapses to eight one-byte characters.
                    for (int j = 0; j < 8; j++)
                        b8[j] = b16[2 * j];

                    const_name = Encoding.Default.GetString(b8);

                    // Text from the first null on is cut, so a five-letter name padded with nulls
                    // can match "CNAME".
                    int ipos = const_name.IndexOf('\0');

                    if (ipos > -1)
                    {
                        const_name = const_name.Substring(0, ipos);
                    }

                    if (const_name == "DATAINFO")
                    {
                        blk[0, 0] = ctot;
                        // For a matching name, the 16-bit value 120 bytes into the record is kept
                        // next to the record offset; the second scan matches block headers against
                        // it.
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[0, 1] = BitConverter.ToInt16(b4, 0);
                    }
                    else if (const_name == "CNAME")
                    {
                        blk[1, 0] = ctot;
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[1, 1] = BitConverter.ToInt16(b4, 0);
                    }
                    else if (const_name == "EXPINFO")
                    {
                        blk[2, 0] = ctot;
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[2, 1] = BitConverter.ToInt16(b4, 0);
                    }
                    else if (const_name == "BANDS")
                    {
                        blk[3, 0] = ctot;
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[3, 1] = BitConverter.ToInt16(b4, 0);
                    }
                    else if (const_name == "MEANCNTR")
                    {
                        blk[4, 0] = ctot;
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[4, 1] = BitConverter.ToInt16(b4, 0);
                    }
                    else if (const_name == "PLSFACT")
                    {
                        blk[5, 0] = ctot;
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[5, 1] = BitConverter.ToInt16(b4, 0);
                    }
                    else if (const_name == "PLSCAL")
                    {
                        blk[6, 0] = ctot;
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[6, 1] = BitConverter.ToInt16(b4, 0);
                    }
                    else if (const_name == "PLSDSMCA")
                    {
                        blk[7, 0] = ctot;
                        stream.Seek(ctot + 120, SeekOrigin.Begin);
                        stream.Read(b4, 0, 4);
                        blk[7, 1] = BitConverter.ToInt16(b4, 0);
                    }

                    ctot = ctot + 128;
                }
            }

            int cp = 0;
            stream.Seek(cp, SeekOrigin.Begin);

            // save as .res file (delete constituents block)
            if (File.Exists(filename + ".res"))
            {
                File.Delete(filename + ".res");
            }

            // CreateNew throws if the file exists, which is why any old copy is deleted first.
            FileStream sr2 = new FileStream(filename + ".res", FileMode.CreateNew);

            // The copy is made in three byte-by-byte runs that skip 512 bytes at the DATAINFO
            // offset and 512 at the MEANCNTR offset; with DATAINFO at 4096 and MEANCNTR at 10240
            // it keeps 0-4095, 4608-10239 and 10752 to the end.
            for (int i = 0; i < blk[0, 0]; i++)
            {
                stream.Read(b1, 0, 1);
                sr2.Write(b1, 0, 1);
            }

            cp = blk[0, 0] + blocknum * 32;
            stream.Seek(cp, SeekOrigin.Begin);

            // 512
            for (int i = blk[0, 0] + blocknum * 32; i < blk[4, 0]; i++)
            {
                stream.Read(b1, 0, 1);
                sr2.Write(b1, 0, 1);
            }

            cp = blk[4, 0] + blocknum * 32;
            stream.Seek(cp, SeekOrigin.Begin);

            // 512
            for (int i = blk[4, 0] + blocknum * 32; i < stream.Length; i++)
            {
                stream.Read(b1, 0, 1);
                sr2.Write(b1, 0, 1);
            }

            stream.Close();
            sr2.Close();

            // read file with calibration model and spectra
            stream = new FileStream(filename + ".res", FileMode.Open);
            try
            {

            // read block descriptions
            ctot = 2048;
            stream.Seek(ctot, SeekOrigin.Begin); //from beginning

            while (stream.Position < stream.Length)
            {
                // The second scan steps 64 bytes at a time through the copy and reads four 16-bit
                // values at +0, +4, +8 and +12 of each step.
                for (int i = 0; i < 10000; i++)
                {
                    stream.Seek(ctot, SeekOrigin.Begin); //from beginning
                    stream.Read(b4, 0, 4);
                    blok[0] = BitConverter.ToInt16(b4, 0);
                    stream.Seek(ctot + 4, SeekOrigin.Begin); //from beginning
                    stream.Read(b4, 0, 4);
                    blok[1] = BitConverter.ToInt16(b4, 0);
                    stream.Seek(ctot + 8, SeekOrigin.Begin); //from beginning
                    stream.Read(b4, 0, 4);
                    blok[2] = BitConverter.ToInt16(b4, 0);
                    stream.Seek(ctot + 12, SeekOrigin.Begin); //from beginning
                    stream.Read(b4, 0, 4);
                    blok[3] = BitConverter.ToInt16(b4, 0);

                    // A header matches when its first value equals the value stored for that name
                    // in the first scan, its second equals the block's type code and the last two
                    // are zero; a later match for the same code overwrites an earlier one.
                    if (blok[0] == blk[5, 1] && blok[1] == 11 && blok[2] == 0 && blok[3] == 0)//PLSFACT
                    {
                        blkrt[11, 0] = ctot;
                        blkrt[11, 1] = blk[5, 1];
                    }
                    else if (blok[0] == blk[7, 1] && blok[1] == 18 && blok[2] == 0 && blok[3] == 0)//PLSDMSCA
                    {
                        blkrt[18, 0] = ctot;
                        blkrt[18, 1] = blk[7, 1];
                    }
                    else if (blok[0] == blk[6, 1] && blok[1] == 15 && blok[2] == 0 && blok[3] == 0)//PLSCAL
                    {
                        blkrt[15, 0] = ctot;
                        blkrt[15, 1] = blk[6, 1];
                    }
                    else if (blok[0] == blk[4, 1] && blok[1] == 9 && blok[2] == 0 && blok[3] == 0)//MEANCNTR
                    {
                        blkrt[9, 0] = ctot;
                        blkrt[9, 1] = blk[4, 1];
                    }
                    else if (blok[0] == blk[3, 1] && blok[1] == 6 && blok[2] == 0 && blok[3] == 0)//BANDS
                    {
                        blkrt[6, 0] = ctot;
                        blkrt[6, 1] = blk[3, 1];
                    }
                    else if (blok[0] == blk[2, 1] && blok[1] == 5 && blok[2] == 0 && blok[3] == 0)//EXPINFO
                    {
                        blkrt[5, 0] = ctot;
                        blkrt[5, 1] = blk[2, 1];
                    }
                    else if (blok[0] == blk[1, 1] && blok[1] == 1 && blok[2] == 0 && blok[3] == 0)//CNAME
                    {
                        blkrt[1, 0] = ctot;
                        blkrt[1, 1] = blk[1, 1];
                    }
                    else if (blok[0] == blk[0, 1] && blok[1] == 0 && blok[2] == 0 && blok[3] == 0)//DATAINFO
                    {
                        blkrt[0, 0] = ctot;
                        blkrt[0, 1] = blk[0, 1];
                    }
                    ctot = ctot + 64;
                }
            }

            // read constituent data
            // 1. Data info block
            for (int i = 0; i < 6; i++)
            {
                // A block counts as split when one first-pass block starts after its start and the
                // next first-pass block starts before its end; e.g. with DATAINFO at 2560 and size
                // 600, blocks at 2700 and 3000 cause the rejection.
                if ((blk[i, 0] > blkrt[0, 0]) && (blk[i + 1, 0] < (blkrt[0, 0] + blkrt[0, 1])))
                {
                    MessageBox.Show("splitted block 0 'Data info' not supported yet.");
                    MessageBox.Show("splitted block 0 'Data info' not supported yet.");
                    stream.Close();
                    File.Delete(filename + ".res");
                    return -1;
                }
            }

            stream.Seek(blocknum * 32 + 52, SeekOrigin.Begin);
            stream.Read(b4, 0, 4);

            stream.Seek(blkrt[0, 0], SeekOrigin.Begin);

            ctot = (int)stream.Position; //Spectral data info block in file

            stream.Read(b4, 0, 4);

            ns = BitConverter.ToInt16(b4, 0);

            stream.Seek(ctot + 284, SeekOrigin.Begin); //from beginning
            stream.Read(b1, 0, 1);
            xtype = b1[0];
            stream.Read(b1, 0, 1);
            ytype = b1[0];
            // sw and ew are consecutive doubles at fixed file offsets, not offsets relative to the
            // located block.
            stream.Seek(2398, SeekOrigin.Begin); //from beginning
            stream.Read(b8, 0, 8);
            sw = BitConverter.ToDouble(b8, 0);
            stream.Seek(2406, SeekOrigin.Begin); //from beginning
            stream.Read(b8, 0, 8);
            ew = BitConverter.ToDouble(b8, 0);

            // 2. constituent name
            for (int i = 0; i < 6; i++)
            {
                // Unlike the DATAINFO check, a split constituent-name block only shows a message
                // and the read continues.
                if ((blk[i, 0] > blkrt[1, 0]) && (blk[i + 1, 0] < (blkrt[1, 0] + blkrt[1, 1])))
                {
                    MessageBox.Show("splitted block 1 'constituent name' not supported yet.");
                    MessageBox.Show("splitted block 1 'constituent name' not supported yet.");
                }
            }

            stream.Seek(blkrt[1, 0], SeekOrigin.Begin);

            ctot = (int)stream.Position;

            // All 32 bytes at +24 are decoded, not every other byte as in the first scan, and cut
            // at the first null.
            stream.Seek(ctot + 24, SeekOrigin.Begin); //from beginning
            stream.Read(b32, 0, 32);

            const_name = Encoding.Default.GetString(b32);

            int namepos = const_name.IndexOf('\0');

            if (namepos > -1)
            {
                const_name = const_name.Substring(0, namepos);
            }

            for (int i = 0; i < 6; i++)
            {
                if ((blk[i, 0] > blkrt[5, 0]) && (blk[i + 1, 0] < (blkrt[5, 0] + blkrt[5, 1])))
                {
                }
            }

            stream.Seek(blkrt[5, 0], SeekOrigin.Begin);

            ctot = (int)stream.Position;
            // EXPINFO fields come from fixed offsets written as multiples of 16 plus a remainder,
            // e.g. 17 * 16 = 272 and 18 * 16 + 8 = 296.
            stream.Seek(ctot + (17 * 16), SeekOrigin.Begin); //blockptr_0+272&
            stream.Read(b4, 0, 4);
            ns = BitConverter.ToInt16(b4, 0);
            stream.Seek(ctot + (18 * 16) + 8, SeekOrigin.Begin); //blockptr_0+296&
            stream.Read(b2, 0, 2);
            cvgs = BitConverter.ToInt16(b2, 0);

            stream.Seek(ctot + (23 * 16) + 5, SeekOrigin.Begin); //blockptr_0+373&
            stream.Read(b2, 0, 2);

            // The first byte is checked before the second, so a first byte of 1 gives 4 whatever
            // the second byte holds.
            if (b2[0] == 1)
            {
                scatt = 4;
            }
            else if (b2[1] == 1)
            {
                scatt = 2;
            }
            else if (b2[1] == 2)
            {
                scatt = 1;
            }

            stream.Seek(ctot + (23 * 16) + 9, SeekOrigin.Begin); //blockptr_0+377&
            stream.Read(b1, 0, 1);
            der[0] = b1[0];
            stream.Read(b1, 0, 1);

            if (b1[0] > 0)
            {
                der[1] = (b1[0] - 1) / 2;
            }

            if (b1[0] > 0)
            {
                der[2] = (b1[0] - 1) / 2;
            }

            stream.Read(b1, 0, 1);
            stream.Seek(ctot + (31 * 16) + 6, SeekOrigin.Begin); //blockptr_0+502&
            stream.Read(b2, 0, 2);
            fac = BitConverter.ToInt16(b2, 0);

            for (int i = 0; i < 6; i++)
            {
                if ((blk[i, 0] > blkrt[9, 0]) && (blk[i + 1, 0] < (blkrt[9, 0] + blkrt[9, 1])))
                {
                }
                
            }

            // MEANCNTR
            stream.Seek(blkrt[9, 0], SeekOrigin.Begin);

            ctot = (int)stream.Position;
            // The MEANCNTR count is read at +16 and its doubles start at +24, one every 8 bytes;
            // with nw = 3 they sit at +24, +32 and +40.
            stream.Seek(ctot + (1 * 16), SeekOrigin.Begin);
            stream.Read(b4, 0, 4);
            nw = BitConverter.ToInt16(b4, 0);
            stream.Seek(ctot + (1 * 16) + 8, SeekOrigin.Begin);
            stream.Read(b2, 0, 2);

            double fs;
            meanctr = new double[nw];

            for (int j = 0; j < nw; j++)
            {
                stream.Seek(ctot + (1 * 16) + 8 + j * 8, SeekOrigin.Begin); //from beginning
                stream.Read(b8, 0, 8);
                fs = BitConverter.ToDouble(b8, 0);
                meanctr[j] = fs;
            }

            // This read continues from where the loop stopped, so meany is the double right after
            // the last mean value, at +48 when nw is 3.
            stream.Read(b8, 0, 8);
            fs = BitConverter.ToDouble(b8, 0);
            meany = fs;
            for (int i = 0; i < 6; i++)
            {
                if ((blk[i, 0] > blkrt[15, 0]) && (blk[i + 1, 0] < (blkrt[15, 0] + blkrt[15, 1])))
                {
                }
            }

            // fac from +18 of the PLSCAL block is used here only to locate the yloads values.
            stream.Seek(blkrt[15, 0] + 18, SeekOrigin.Begin);
            stream.Read(b4, 0, 4);
            fac = BitConverter.ToInt16(b4, 0);

            bool notoutofff = false;

            // notoutofff becomes true when any other located block starts strictly inside the
            // PLSCAL block's range.
            for (int i = 0; i < 20; i++)
            {
                if (blkrt[i, 0] > 0 && blkrt[i, 0] > blkrt[15, 0] && blkrt[i, 0] < blkrt[15, 0] + blkrt[15, 1])
                {
                    notoutofff = true;
                }
            }

            if (!notoutofff)
            {
                // Otherwise the double at +92 + (fac - 1) * 16 must equal ns, e.g. +140 for fac =
                // 4; a mismatch also switches to the search below.
                stream.Seek(blkrt[15, 0] + 92 + (fac - 1) * 16, SeekOrigin.Begin);
                stream.Read(b8, 0, 8);
                fs = BitConverter.ToDouble(b8, 0);

                if (fs != ns)
                {
                    notoutofff = true;
                }

            }

            if (notoutofff)
            {
                stream.Seek(blkrt[15, 0] + 4, SeekOrigin.Begin);

                // The search reads doubles every 8 bytes from +4 until one equals ns, then skips 8
                // more bytes, so yloads starts 16 bytes after the matching double.
                while (stream.Position < stream.Length - 8)
                {
                    stream.Read(b8, 0, 8);
                    fs = BitConverter.ToDouble(b8, 0);

                    if (stream.Position % 10000 == 10000 || stream.Position % 10000 == 10002)

                        MessageBox.Show("fs " + stream.Position);

                    if (fs == ns)

                        break;
                }

                stream.Read(b4, 0, 4);
                stream.Read(b4, 0, 4);
            }
            else
            {
                stream.Seek(blkrt[15, 0], SeekOrigin.Begin);
                stream.Seek(blkrt[15, 0] + 18, SeekOrigin.Begin);
                stream.Read(b4, 0, 4);
                fac = BitConverter.ToInt16(b4, 0);
                // This is 16 bytes after the double checked above, the same place the search
                // branch reaches: +156 for fac = 4.
                stream.Seek((blkrt[15, 0]) + 92 + fac * 16, SeekOrigin.Begin);
            }

            // yloads is a 1 x fac row so that its transpose can serve as a column in the products
            // below.
            double[,] yloads = new double[1, fac];

            for (int j = 0; j < fac; j++)
            {
                stream.Read(b8, 0, 8);
                yloads[0, j] = BitConverter.ToDouble(b8, 0);
                values += "Q" + (j + 1) + "\t" + yloads[0, j] + "\n";
            }

            for (int i = 0; i < 6; i++)
            {
                if ((blk[i, 0] > blkrt[11, 0]) && (blk[i + 1, 0] < (blkrt[11, 0] + blkrt[11, 1])))
                {
                    MessageBox.Show("splitted block 11 not supported yet.");
                    MessageBox.Show("splitted block 11 not supported yet.");
                }
            }

            stream.Seek(blkrt[11, 0], SeekOrigin.Begin);

            stream.Seek(blkrt[11, 0] + 18, SeekOrigin.Begin);
            stream.Read(b4, 0, 4);
            // The PLSFACT header gives the final fac at +18 and nw at +22, replacing both earlier
            // values; these set the sizes of every matrix below.
            fac = BitConverter.ToInt16(b4, 0);
            stream.Read(b4, 0, 4);
            nw = BitConverter.ToInt16(b4, 0);

            double[,] loadings = new double[fac, nw];
            double[,] weights = new double[fac, nw];

            // Loadings are stored row by row as fac x nw doubles from +32 and weights follow
            // immediately; with fac = 2 and nw = 100 the weights begin at +1632.
            stream.Seek(blkrt[11, 0] + 32, SeekOrigin.Begin);

            for (int j = 0; j < fac; j++)
            {
                for (int i = 0; i < nw; i++)
                {
                    stream.Read(b8, 0, 8);
                    fs = BitConverter.ToDouble(b8, 0);
                    loadings[j, i] = fs;

                    if (i < 3)
                        values = values + "L" + j + ":" + (i + 1) + "\t" + fs + "\n";
                }
            }

            for (int j = 0; j < fac; j++)
            {
                for (int i = 0; i < nw; i++)
                {
                    stream.Read(b8, 0, 8);
                    fs = BitConverter.ToDouble(b8, 0);
                    weights[j, i] = fs;

                    if (i < 3)
                        values = values + "W" + j + ":" + (i + 1) + "\t" + fs + "\n";
                }
            }

            // With W the weights, P the loadings and q the yloads row, this computes (W^T (P
            // W^T)^-1 q^T)^T, a 1 x nw row, since P W^T is fac x fac; only its Length, nw, is used
            // to size bs.
            double[,] yN =
                (Transpose(
                    Accord.Math.Matrix.Dot(
                        Accord.Math.Matrix.Dot(Transpose(weights),
                            Accord.Math.Matrix.Inverse(Accord.Math.Matrix.Dot(loadings, Transpose(weights)))),
                        Transpose(yloads))));

            // BEFORE AREAS INCLUSION (CUMULATION)
            bs = new float[fac, yN.Length];

            for (int k = 0; k < fac; k++)
            {
                // Row k of bs repeats the same product with only the first k + 1 factors; for k =
                // 0, P W^T is a single number s, so the row is the first weights row times
                // yloads[0, 0] / s.
                double[,] yloadsk = new double[1, k + 1];
                double[,] loadingsk = new double[k + 1, nw];
                double[,] weightsk = new double[k + 1, nw];

                for (int j = 0; j < k + 1; j++)
                {
                    yloadsk[0, j] = yloads[0, j];

                    for (int i = 0; i < nw; i++)
                    {
                        loadingsk[j, i] = loadings[j, i];
                        weightsk[j, i] = weights[j, i];
                    }
                }

                yN =
                    (Transpose(Accord.Math.Matrix.Dot(
                        Accord.Math.Matrix.Dot(Transpose(weightsk),
                            Accord.Math.Matrix.Inverse(Accord.Math.Matrix.Dot(loadingsk, Transpose(weightsk)))),
                        Transpose(yloadsk))));

                // Values are narrowed to float when stored, and each one is also appended to the
                // values text.
                for (int i = 0; i < yN.Length; i++)
                {
                    values = values + i + "\t" + yN[0, i] + "\n";
                    bs[k, i] = (float)yN[0, i];
                }
            }

            stream.Close();

            // The companion file is removed here on success, in the catch below on an exception,
            // and before the split DATAINFO return.
            if (File.Exists(filename + ".res"))
            {
                File.Delete(filename + ".res");
            }

            return 0;
            }
            catch
            {
                // A read or model product that throws also closes and removes the companion file.
                stream.Close();
                File.Delete(filename + ".res");
                throw;
            }
        }

        /// <summary>
        /// Swaps indices, so a 2 x 3 input gives a 3 x 2 result with result[j, i] = matrix[i, j].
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
