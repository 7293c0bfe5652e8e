/*
 * Predicts constituent values from spectra with stored per-constituent linear models, and for each
 * factor count records a score distance and the nearest calibration sample. checknireqa must run
 * before calculate: it sets the trim counts preskip and postskip, sets std_flag and trims the
 * standard arrays, and calculate reads all of these. calculate trims each sample and may apply the
 * standard correction. Then, per constituent, it runs the scatter option picked by scatt and the
 * derivative picked by der before summing the coefficients. The derivative methods leave edge
 * widths in preoffset and postoffset for calculate, and writeTAB appends the last sample's erg and
 * H.
 */
using OxyPlot;
using System;
using System.IO;

namespace Spectra_Viewer.Views
{
    public class PredictionNew
    {
        public int nwp = 100; //  number spectral points
        public string snp = ""; //  source name
        public string mnp = ""; //  meast-name
        /// <summary>
        /// Length used for filestd, filestdb and stdshift when checknireqa trims them; each copy
        /// covers nws − preskip_STD − postskip_STD entries.
        /// </summary>
        public int nws = 10; //  number spectral points
        public string sns = ""; //  source name
        /// <summary>
        /// When the model's method name for a constituent differs from the spectrum's, checknireqa
        /// accepts it only if it equals this name; otherwise it returns −12.
        /// </summary>
        public string mns = ""; //  meast-name
        public string fileid = ""; //  fileid
        public int nc;          //  number of constituents
        /// <summary>
        /// Per-constituent point count; it bounds the loop over the mask oi in calculate and the
        /// number of mscmean values passed to msc.
        /// </summary>
        public int[] nw;
        /// <summary>
        /// Per-constituent start wavelengths, paired with ew; calculate checks and overwrites the
        /// spectrum range using only the last entry, nc − 1, whatever constituent checknireqa was
        /// given.
        /// </summary>
        public float[] sw;
        public float[] ew;
        public float[] wi;
        public float swp;
        public float ewp;
        public float wip;
        /// <summary>
        /// Range and step of the standard arrays. checknireqa narrows sws and ews to a
        /// constituent's range after trimming, and calculate treats either value below 0.001 as
        /// unset, so it matches any range.
        /// </summary>
        public float sws;
        public float ews;
        public float wis;
        public string[] sn;
        public string[] mn;
        public string[] nameeqa;
        public int[] eqa_ns;
        public int[] eqa_nw;
        public float[] eqa_mean;
        /// <summary>
        /// Scatter option per constituent: 4 msc, 2 snv, 3 detrend, 1 snv then detrend; any other
        /// value leaves the spectrum as it is.
        /// </summary>
        public int[] scatt;
        /// <summary>
        /// Number of factors per constituent; it sizes the per-factor result arrays, and the
        /// prediction at the last factor goes into erg.
        /// </summary>
        public int[] fact;
        public int[] cvg;
        public int[] derpca = new int[5];
        /// <summary>
        /// One row per constituent: column 0 chooses the derivative (1 ISIableit, 2 NRableit, 3 SG,
        /// any other value none), and columns 1 to 4 are passed as its parameters.
        /// </summary>
        public int[,] der;
        public float[][] mscmean;
        /// <summary>
        /// Point masks per constituent; a nonzero char marks a point used in the sums, and the
        /// count of such points up to nw[c] must not exceed the lengths of the matching rows of bs,
        /// pls1mean and weights, which are indexed by that count.
        /// </summary>
        public char[][] oi;
        /// <summary>
        /// Intercept for each constituent and factor count; each factor's prediction starts from
        /// its own value instead of adding to the previous one.
        /// </summary>
        public float[][] b0;
        public float[][] eqa_sec;
        public float[][] eqa_r2;
        public float[][] eqa_secv;
        /// <summary>
        /// Coefficients indexed [constituent][factor][n-th masked point], one full set per factor
        /// count.
        /// </summary>
        public float[][][] bs;
        /// <summary>
        /// Set by checknireqa on a method-name mismatch and only ever set to true in this class, so
        /// once set, every later calculate call on the same instance applies the standard
        /// correction.
        /// </summary>
        private bool std_flag = false;
        /// <summary>
        /// Trim counts for the spectrum, written by checknireqa and read by calculate; they keep
        /// their values between calls.
        /// </summary>
        private int preskip = 0;
        private int postskip = 0;
        /// <summary>
        /// Trim counts for the standard arrays, kept as fields between checknireqa calls.
        /// </summary>
        private int preskip_STD = 0;
        private int postskip_STD = 0;
        /// <summary>
        /// Leading and trailing point counts without computed values, written by ISIableit and
        /// NRableit; SG does not touch them. calculate reads preoffset to shorten the mask copy.
        /// </summary>
        public int preoffset;
        public int postoffset;

        public bool PCA;
        public int pcascatt;
        public int fullwave;
        public int pcasamples;
        /// <summary>
        /// Fixed 3000-entry buffers, like the local ones in calculate and in the derivative
        /// methods, so spectra and standard arrays are limited to 3000 points.
        /// </summary>
        public float[] pcamscmean = new float[3000];
        public int pcafactor;
        public float Hfactor;
        public float[][] pls1mean;
        public char[] pcaoi;
        /// <summary>
        /// Standard correction per point: filestd is added, filestdb multiplies, and stdshift holds
        /// the fractional source index each point is read from.
        /// </summary>
        public float[] filestd = new float[3000];
        public float[] filestdb = new float[3000];
        public float[] stdshift = new float[3000];
        /// <summary>
        /// Weight per constituent and factor, applied to squared scores in the distance sums H and
        /// hscore.
        /// </summary>
        public float[][] r;
        /// <summary>
        /// Weights [constituent][factor][masked point] that turn the mean-centred spectrum into a
        /// score t for each factor.
        /// </summary>
        public float[][][] weights;
        /// <summary>
        /// Calibration-sample scores [constituent][factor][sample], compared with t to find the
        /// nearest sample.
        /// </summary>
        public float[][][] cscores;
        /// <summary>
        /// Calibration sample names per constituent, reported as the nearest neighbour; each row's
        /// length sets how many samples are compared.
        /// </summary>
        public string[][] calsamples;

        /// <summary>
        /// Last-factor predictions for each constituent; calculate reallocates it per sample, so
        /// after a call it holds the last sample only.
        /// </summary>
        public float[] erg;
        /// <summary>
        /// Prediction per [sample][constituent][factor count].
        /// </summary>
        public float[][][] l_erg;
        /// <summary>
        /// Reset per constituent, so after calculate it holds the running sum for the last
        /// constituent of the last sample; writeTAB writes this value.
        /// </summary>
        public float H;
        /// <summary>
        /// l_H holds H divided by the factor count; l_nH holds the smallest distance to a
        /// calibration sample divided by the factor count, and l_Neighbor holds that sample's name.
        /// </summary>
        public float[][][] l_H;
        public float[][][] l_nH;
        public string[][][] l_Neighbor;

        // **************************** Check NIR - EQA Range    ****************************************
        public int checknireqa(int i, Spectra spc, string stdname)
        {
            // Returns 0 when the spectrum can be used with constituent i. It returns −11 or −12
            // when standard correction is needed but stdname is shorter than 4 characters or the
            // method names don't match mns, and −2 when the spectrum doesn't cover the constituent
            // range. std_flag is set before the −11 and −12 returns.
            if (mn[i] != spc.MethodName && mn[i].Length > 0)
            {
                std_flag = true;
                if (stdname.Length < 4)
                {
                    return -11;
                }

                else if (mn[i] != mns) return -12;
            }
            // A spectrum starting after or ending before the constituent range can't be trimmed to
            // it.
            if (spc.StartWavelength > sw[i]) return -2;
            if (spc.EndWavelength < ew[i]) return -2;
            // Example: a spectrum from 1100 to 2500 with step 2 and a constituent from 1200 to
            // 2400 give preskip (1200 − 1100) / 2 = 50 and postskip 50; the casts truncate
            // fractional results.
            if (spc.EndWavelength >= ew[i] && spc.StartWavelength <= sw[i]) // gleiche wellenlänge nir und eqa , unterschiede im x
            {
                preskip = (int)((sw[i] - spc.StartWavelength) / spc.WavelengthStep);
                postskip = (int)((spc.EndWavelength - ew[i]) / spc.WavelengthStep);
            }

            if (ews >= ew[i] && sws <= sw[i]) // gleiche wellenlänge nir und eqa , unterschiede im x
            {
                // Same arithmetic for the standard arrays with their own range and step wis; a
                // standard range that doesn't cover the constituent range skips this step.
                preskip_STD = (int)((sw[i] - sws) / wis);
                postskip_STD = (int)((ews - ew[i]) / wis);
            }

            // Shifts filestd left by preskip_STD through a temporary copy; entries after the new
            // length keep their old values.
            if (preskip_STD + postskip_STD != 0)
            {
                float[] tfs = new float[3000];
                for (int j = 0; j < nws - preskip_STD - postskip_STD; j++)
                    tfs[j] = filestd[j + preskip_STD];

                for (int j = 0; j < nws - preskip_STD - postskip_STD; j++)
                    filestd[j] = tfs[j];
                // Slopes move with the offsets; shift positions also count from the new first point.
                for (int j = 0; j < nws - preskip_STD - postskip_STD; j++) { filestdb[j] = filestdb[j + preskip_STD]; stdshift[j] = stdshift[j + preskip_STD] - preskip_STD; }
                // The standard range now equals the constituent range, so a later call for the
                // same constituent computes zero trims, and calculate's range test can match sws
                // and ews.
                sws = sw[i];
                ews = ew[i];
            }

            return 0;
        }
        /// <summary>
        /// Fills l_erg, l_H, l_nH and l_Neighbor for every sample and returns 0. It returns −1 when
        /// std_flag is set and the trimmed range doesn't match both the last constituent's and the
        /// standard's; results for earlier samples stay filled. The spectrum's start and end
        /// wavelengths are restored on both returns.
        /// </summary>
        public int calculate(Spectra spc)
        {
            // tf is the working spectrum, tf1 the corrected copy every constituent starts from,
            // tf2 the shifted spectrum and tf3 the derivative result.
            float[] tf = new float[3000];
            float[] tf1 = new float[3000];
            float[] tf2 = new float[3000];
            float[] tf3 = new float[3000];
            float[] spect = new float[3000];


            // The outer result arrays are replaced on each call, so results from an earlier call
            // are not kept.
            l_erg = new float[spc.SampleCount][][];
            l_H = new float[spc.SampleCount][][];
            l_nH = new float[spc.SampleCount][][];
            l_Neighbor = new string[spc.SampleCount][][];

            int wave = spc.PointCount;
            // Saved so the overwritten range can be restored before returning.
            float spcStart = spc.StartWavelength;
            float spcEnd = spc.EndWavelength;

            for (int s = 0; s < spc.SampleCount; s++)
            {
                l_erg[s] = new float[nc][];
                l_H[s] = new float[nc][];
                l_nH[s] = new float[nc][];
                l_Neighbor[s] = new string[nc][];

                // check which part of spectrum from spc file has to be skipped.
                if (preskip + postskip != 0)
                {
                    // Applies the trim found by checknireqa. wave becomes the trimmed length, and
                    // the spectrum's start and end wavelengths are overwritten until the call
                    // returns; the range test below relies on that.
                    for (int j = 0; j < spc.PointCount - preskip - postskip; j++)
                    {
                        tf[j] = spc.l_spect[s, j + preskip];
                        tf2[j] = tf[j];
                    }
                    // Example: 700 points with preskip 50 and postskip 50 leave wave = 600.
                    wave = spc.PointCount - preskip - postskip;

                    spc.StartWavelength = sw[nc - 1];
                    spc.EndWavelength = ew[nc - 1];

                }
                else
                {
                    // Without a trim, wave keeps PointCount and the spectrum's range is left
                    // untouched.
                    for (int j = 0; j < wave; j++)
                    {
                        tf[j] = spc.l_spect[s, j];
                    }
                }


                // std-Gerät korrigieren
                if (std_flag)
                {

                    // Start and end must match the last constituent's range within 0.01, and also
                    // the standard range within 0.01 unless sws or ews is below 0.001.
                    if (Math.Abs(spc.StartWavelength - sw[nc - 1]) < 0.01 && (Math.Abs(spc.StartWavelength - sws) < 0.01 || sws < 0.001) && Math.Abs(spc.EndWavelength - ew[nc - 1]) < 0.01 && (Math.Abs(spc.EndWavelength - ews) < 0.01 || ews < 0.001))
                    {


                        // Only index 0 of stdshift and filestdb picks the path. A zero shift with
                        // filestdb[0] within 0.001 of 1 takes the offset-only branch.
                        if (stdshift[0] < 0.00001 && Math.Abs(filestdb[0] - 1) < 0.001) // multiplicititv with 1
                        {

                            // Offset-only path: filestd is added to each point.
                            for (int j = 0; j < wave; j++)
                            {
                                tf[j] = tf[j] + filestd[j]; // additiv 0
                            }
                        }
                        else // wavelength correction
                        {
                            for (int j = 0; j < wave; j++)
                            {
                                int shift; float shiftfaktor;

                                // A source index below j reads from the left. Example: j = 10 and
                                // stdshift 8.3 give a difference of −1.7, so shift is 1 and
                                // shiftfaktor 10 − 1 − 8.3 = 0.7, and tf2 = 0.7·tf[8] + 0.3·tf[9],
                                // the linear value at 8.3. For 9.6, shift is 0, shiftfaktor 0.4
                                // and tf2 = 0.4·tf[9] + 0.6·tf[10].
                                if (stdshift[j] - j < 0)
                                {
                                    if (stdshift[j] - j < -1.0f)
                                    {
                                        shift = (int)(j - stdshift[j]);
                                        shiftfaktor = j - shift - stdshift[j];
                                    }
                                    else
                                    {
                                        shift = 0;
                                        shiftfaktor = Math.Abs(stdshift[j] - j);
                                    }

                                    // Near the start the left neighbour is clamped to index 0.
                                    if (j - 1 - shift < 0)
                                    {
                                        tf2[j] = shiftfaktor * tf[0] + (1 - shiftfaktor) * tf[Math.Max(j - shift, 0)];
                                    }
                                    else
                                    {
                                        tf2[j] = shiftfaktor * tf[j - 1 - shift] + (1 - shiftfaktor) * tf[j - shift];
                                    }
                                }
                                else if (stdshift[j] - j > 0)
                                {
                                    // The right side mirrors the left. Example: j = 10 and
                                    // stdshift 11.4 give shift 1 and shiftfaktor 0.4, so tf2 =
                                    // 0.4·tf[12] + 0.6·tf[11].
                                    if (stdshift[j] - j > 1.0f)
                                    {
                                        shift = (int)(stdshift[j] - j);
                                        shiftfaktor = stdshift[j] - shift - j;
                                    }
                                    else
                                    {
                                        shift = 0;
                                        shiftfaktor = Math.Abs(stdshift[j] - j);
                                    }

                                    // Near the end the right neighbour is clamped to index wave −
                                    // 1.
                                    if (j + 1 + shift >= wave)
                                    {
                                        tf2[j] = shiftfaktor * tf[wave - 1] + (1 - shiftfaktor) * tf[Math.Min(j + shift, wave - 1)];
                                    }
                                    else
                                    {
                                        tf2[j] = shiftfaktor * tf[j + 1 + shift] + (1 - shiftfaktor) * tf[j + shift];
                                    }
                                }
                                else
                                {
                                    tf2[j] = tf[j];

                                }


                            }

                            for (int j = 0; j < wave; j++)
                            {
                                // After resampling comes slope, then offset: each point becomes
                                // filestdb · value + filestd.
                                tf[j] = filestdb[j] * tf2[j] + filestd[j];
                            }
                        }
                    }
                    else
                    {
                        // Restores the range before the early return.
                        spc.StartWavelength = spcStart;
                        spc.EndWavelength = spcEnd;
                        return -1;
                    }
                }


                // snv and detrend change the array in place, so tf1 keeps the corrected spectrum
                // for the next constituent.
                for (int j = 0; j < wave; j++)
                {
                    tf1[j] = tf[j];
                }

                //  for each constituent
                erg = new float[nc];
                for (int c = 0; c < nc; c++)
                {

                    float sum = 0; ;
                    // Per-factor outputs for this sample and constituent; fact[c] sets their
                    // length.
                    l_erg[s][c] = new float[fact[c]];
                    l_H[s][c] = new float[fact[c]];
                    l_nH[s][c] = new float[fact[c]];
                    l_Neighbor[s][c] = new string[fact[c]];

                    // Mask of the points used in the sums; points beyond the copied range stay 0.
                    int[] oc = new int[3000];

                    for (int j = 0; j < wave; j++)
                    {
                        oc[j] = 0;
                    }


                    // Every constituent starts from the same corrected spectrum.
                    for (int j = 0; j < wave; j++)
                    {
                        tf[j] = tf1[j];
                    }
                    if (scatt[c] == 4) // msc
                    {
                        // msc reads wave entries of the reference, so nw[c] must be at least wave,
                        // and mscmean[c] must hold nw[c] values.
                        float[] tmean3 = new float[nw[c]];
                        for (int k = 0; k < nw[c]; k++)
                        {
                            tmean3[k] = mscmean[c][k];// MSC and snv; and detrend and , snv + detrend
                        }
                        // msc returns a new array, and its values are copied back into tf.
                        spect = msc(tf, tmean3, wave);// MSC and snv; and detrend and , snv + detrend
                        for (int j = 0; j < wave; j++)
                        {
                            tf[j] = spect[j];
                        }
                    }
                    else if (scatt[c] == 2) // snv
                    {
                        // snv returns tf itself, so the copy below leaves the values unchanged.
                        spect = snv(tf, wave);// MSC and snv; and detrend and , snv + detrend
                        for (int j = 0; j < wave; j++)
                        {
                            tf[j] = spect[j];
                        }
                    }
                    else if (scatt[c] == 3) // detrend
                    {
                        spect = detrend(tf, wave);// MSC and snv; and detrend and , snv + detrend
                        for (int j = 0; j < wave; j++)
                        {
                            tf[j] = spect[j];
                        }
                    }
                    else if (scatt[c] == 1) // snv and detrend
                    {
                        spect = snv(tf, wave);// MSC and snv; and detrend and , snv + detrend
                        spect = detrend(spect, wave);
                        for (int j = 0; j < wave; j++)
                        {
                            tf[j] = spect[j];
                        }
                    }



                    // Without a derivative, tf3 is tf itself.
                    tf3 = tf;
                    if (der[c, 0] == 1) // ISiableit
                    {
                        // ISIableit and NRableit also reset preoffset and postoffset.
                        tf3 = ISIableit(tf, der[c, 1], der[c, 2], der[c, 3], der[c, 4], wave);// dri,gap,sav1,sav2
                    }
                    else if (der[c, 0] == 2) // NRableit
                    {
                        // NRableit takes no fourth parameter, so der[c, 4] is ignored here.
                        tf3 = NRableit(tf, der[c, 1], der[c, 2], der[c, 3], wave);// dri,gap,sav1,sav2
                    }
                    else if (der[c, 0] == 3) // SG
                    {
                        // The parameters here are derivative order, left points, right points and
                        // polynomial order; SG leaves preoffset as it was.
                        tf3 = SG(tf, der[c, 1], der[c, 2], der[c, 3], der[c, 4], wave);// dri,gap,sav1,sav2
                    }

                    // Only the first wave − preoffset mask entries are copied, so later masked
                    // points drop out of the sums; preoffset here is whatever the latest ISIableit
                    // or NRableit call left.
                    for (int j = 0; j < wave - preoffset; j++)
                    {
                        oc[j] = oi[c][j];
                    }
                    // Score per factor; t[f] accumulates below and feeds both distance sums.
                    float[] t = new float[fact[c]];
                    H = 0;
                    // Running weighted squared distance from this sample's scores to each
                    // calibration sample, summed over the factors so far.
                    float[] hscore = new float[calsamples[c].Length];
                    for (int f = 0; f < fact[c]; f++)
                    {
                        // Each factor count has its own intercept and coefficients, so sum
                        // restarts here.
                        sum = b0[c][f];

                        int loop = 0;
                        // If every distance is at least 10000, neighbor stays empty and l_nH
                        // records 10000 / (f + 1).
                        float score = 10000;
                        string neighbor = "";
                        // loop counts the masked points and indexes the compact coefficient, mean
                        // and weight rows.
                        for (int i = 0; i < nw[c]; i++)
                        {
                            if (oc[i] != 0)
                            {
                                sum += tf3[i] * bs[c][f][loop];
                                t[f] = t[f] + (tf3[i] - pls1mean[c][loop]) * weights[c][f][loop];

                                loop++;
                            }
                        }
                        l_erg[s][c][f] = sum;
                        // H sums t²·r over factors 0 to f, and l_H stores its average. Example: t
                        // = 2, r = 0.5, then t = 1, r = 1 give H = 2 and then 3, so l_H = 2 and
                        // then 1.5.
                        H = H + t[f] * t[f] * r[c][f];
                        l_H[s][c][f] = H / (f + 1);

                        // hscore also accumulates over factors, so the nearest sample is picked
                        // from distances over all factors up to f; the strict comparison keeps the
                        // earlier sample on ties.
                        for (int p = 0; p < calsamples[c].Length; p++)
                        {
                            hscore[p] = hscore[p] + (t[f] - cscores[c][f][p]) * (t[f] - cscores[c][f][p]) * r[c][f];
                            if (hscore[p] < score)
                            {
                                score = hscore[p];
                                neighbor = calsamples[c][p];
                            }
                        }

                        l_nH[s][c][f] = score / (f + 1);
                        l_Neighbor[s][c][f] = neighbor;
                        // Only the last factor count's prediction goes into erg.
                        if (f == fact[c] - 1)
                        {
                            erg[c] = sum;
                        }
                    }
                }
            }

            spc.StartWavelength = spcStart;
            spc.EndWavelength = spcEnd;
            return 0;
        }

        /// <summary>
        /// Appends one tab-separated row with the sample name, each erg value and H. A header of
        /// the nameeqa names plus H is added only when the file didn't exist. Numbers use the
        /// current culture's formatting, and the method always returns 0.
        /// </summary>
        public int writeTAB(string filename, string samplename)
        {
            bool flag = false;
            if (File.Exists(filename)) flag = true;

            // The local sw hides the field sw here; in append mode the writer creates the file if
            // it is missing.
            StreamWriter sw = new StreamWriter(filename, true);

            string tab = "sample";
            if (!flag)
            {
                for (int i = 0; i < nameeqa.Length; i++) tab += "\t" + nameeqa[i];
                tab += "\tH";
                sw.WriteLine(tab);
            }
            tab = samplename;
            // erg has nc entries; if nameeqa's length differs, the columns no longer line up with
            // the header.
            for (int i = 0; i < erg.Length; i++) tab += "\t" + erg[i].ToString();
            tab += "\t" + H.ToString();
            sw.WriteLine(tab);
            sw.Close();
            return 0;
        }

        /// <summary>
        /// Computes an order-n gap difference (n from 0 to 4, gap m) with binomial weights, then
        /// smooths it with a moving average of width o and another of width p (1 to 10 each).
        /// Values go into 3000-entry arrays at centred positions. Uncomputed edge points stay 0,
        /// and their counts end up in preoffset and postoffset. Orders or widths outside those
        /// ranges leave the result all zeros.
        /// </summary>
        public float[] ISIableit(float[] X, int n, int m, int o, int p, int wave)
        {
            int j, offset;
            float[] tf = new float[3000];
            float[] tf1 = new float[3000];
            float[] tf2 = new float[3000];
            int i;
            int wvl = wave;
            // Example: n = 2, m = 4 give preoffset 4 and postoffset 4, and tf[4 + i] = X[i] −
            // 2·X[i+4] + X[i+8], the value for the middle point. For n = 1, m = 5, preoffset is 2
            // and postoffset 3.
            preoffset = n * m / 2;
            postoffset = (n * m + 1) / 2;
            offset = preoffset + postoffset;

            switch (n)
            {
                case 0: for (i = 0; i < wvl; i++)
                        tf[i] = X[i];
                    break;
                case 1: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = X[i] - X[m + i];
                    break;
                case 2: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = X[i] - 2 * X[m + i] + X[2 * m + i];
                    break;
                case 3: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = X[i] - 3 * X[m + i] + 3 * X[2 * m + i] - X[3 * m + i];
                    break;
                case 4: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = X[i] - 4 * X[m + i] + 6 * X[2 * m + i] - 4 * X[3 * m + i] + X[4 * m + i];
                    break;
            }
            switch (o)
            {
                // Width 1 passes the difference through unchanged.
                case 1: for (i = 0; i < wvl; i++)
                        tf1[i] = tf[i];
                    break;
                // Even widths put the extra point on the right: width 2 averages i and i+1 and
                // adds 1 to postoffset only.
                case 2: j = preoffset + 0;
                    postoffset = postoffset + 1;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i] + tf[i + 1]) / 2.0f;
                    break;
                case 3: j = preoffset + 1; preoffset = preoffset + 1; postoffset = postoffset + 1;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 1] + tf[i] + tf[i + 1]) / 3.0f;
                    break;
                case 4: j = preoffset + 1; preoffset = preoffset + 1; postoffset = postoffset + 2;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2]) / 4.0f;
                    break;
                // Odd widths are centred; width 5 averages i−2 to i+2 and adds 2 on each side.
                // Example: after n = 2, m = 4 the offsets go from 4 and 4 to 6 and 6.
                case 5: j = preoffset + 2; preoffset = preoffset + 2; postoffset = postoffset + 2;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2]) / 5.0f;
                    break;
                case 6: j = preoffset + 2; preoffset = preoffset + 2; postoffset = postoffset + 3;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3]) / 6.0f;
                    break;
                case 7: j = preoffset + 3; preoffset = preoffset + 3; postoffset = postoffset + 3;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3]) / 7.0f;
                    break;
                case 8: j = preoffset + 3; preoffset = preoffset + 3; postoffset = postoffset + 4;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3] + tf[i + 4]) / 8.0f;
                    break;
                case 9: j = preoffset + 4; preoffset = preoffset + 4; postoffset = postoffset + 4;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 4] + tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3] + tf[i + 4]) / 9.0f;
                    break;
                case 10: j = preoffset + 4; preoffset = preoffset + 4; postoffset = postoffset + 5;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 4] + tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3] + tf[i + 4] + tf[i + 5]) / 10.0f;
                    break;
            }
            // The second smoothing repeats the same rules on tf1 and grows the offsets further.
            switch (p)
            {
                case 1: for (i = 0; i < wvl; i++)
                        tf2[i] = tf1[i];
                    break;
                case 2: j = preoffset + 0;
                    postoffset = postoffset + 1;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i] + tf1[i + 1]) / 2.0f;
                    break;
                case 3: j = preoffset + 1; preoffset = preoffset + 1; postoffset = postoffset + 1;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 1] + tf1[i] + tf1[i + 1]) / 3.0f;
                    break;
                case 4: j = preoffset + 1; preoffset = preoffset + 1; postoffset = postoffset + 2;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 1] + tf1[i] + tf1[i + 1] + tf1[i + 2]) / 4.0f;
                    break;
                case 5: j = preoffset + 2; preoffset = preoffset + 2; postoffset = postoffset + 2;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 2] + tf1[i - 1] + tf1[i] + tf1[i + 1] + tf1[i + 2]) / 5.0f;
                    break;
                case 6: j = preoffset + 2; preoffset = preoffset + 2; postoffset = postoffset + 3;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 2] + tf1[i - 1] + tf1[i] + tf1[i + 1] + tf1[i + 2] + tf1[i + 3]) / 6.0f;
                    break;
                case 7: j = preoffset + 3; preoffset = preoffset + 3; postoffset = postoffset + 3;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 3] + tf1[i - 2] + tf1[i - 1] + tf1[i] + tf1[i + 1] + tf1[i + 2] + tf1[i + 3]) / 7.0f;
                    break;
                case 8: j = preoffset + 3; preoffset = preoffset + 3; postoffset = postoffset + 4;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 3] + tf1[i - 2] + tf1[i - 1] + tf1[i] + tf1[i + 1] + tf1[i + 2] + tf1[i + 3] + tf1[i + 4]) / 8.0f;
                    break;
                case 9: j = preoffset + 4; preoffset = preoffset + 4; postoffset = postoffset + 4;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 4] + tf1[i - 3] + tf1[i - 2] + tf1[i - 1] + tf1[i] + tf1[i + 1] + tf1[i + 2] + tf1[i + 3] + tf1[i + 4]) / 9.0f;
                    break;
                case 10: j = preoffset + 4; preoffset = preoffset + 4; postoffset = postoffset + 5;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf2[i] = (tf1[i - 4] + tf1[i - 3] + tf1[i - 2] + tf1[i - 1] + tf1[i] + tf1[i + 1] + tf1[i + 2] + tf1[i + 3] + tf1[i + 4] + tf1[i + 5]) / 10.0f;
                    break;
            }
            return tf2;
        }

        /// <summary>
        /// Fits the reference Xmean as a line in X by least squares, c = (AᵀA)⁻¹AᵀXmean with A =
        /// [1, X], and returns X·c[1] + c[0] in a new array of length wave. Xmean needs at least
        /// wave entries. When Inverse rejects the 2×2 matrix, for example for a constant X, the
        /// coefficients and so the result are all zero.
        /// </summary>
        public float[] msc(float[] X, float[] Xmean, int wave)
        {
            double[,] a = new double[wave, 2];
            double[,] at = new double[2, wave];
            double[,] b = new double[2, wave];
            double[,] r = new double[2, 2];
            double[,] r1 = new double[2, 2];
            float[] mscX = new float[wave];
            double[] c = new double[2];

            //fill matrix A
            for (int i = 0; i < wave; i++)
            {
                a[i, 0] = 1.0;
                a[i, 1] = X[i];
            }

            // transpose matrix A
            for (int i = 0; i < wave; i++)
            {
                at[0, i] = a[i, 0];
                at[1, i] = a[i, 1];
            }

            // multiply it with A
            for (int i = 0; i < wave; i++)
            {
                // r becomes AᵀA = [[wave, ΣX], [ΣX, ΣX²]].
                r[0, 0] = r[0, 0] + at[0, i] * a[i, 0];
                r[0, 1] = r[0, 1] + at[0, i] * a[i, 1];
                r[1, 0] = r[1, 0] + at[1, i] * a[i, 0];
                r[1, 1] = r[1, 1] + at[1, i] * a[i, 1];
            }

            // invert and stor R in RF
            r1 = Inverse(r, 2);

            // b = r1 * at
            for (int i = 0; i < wave; i++)
            {
                // b is (AᵀA)⁻¹Aᵀ, a 2 × wave matrix.
                b[0, i] = b[0, i] + r1[0, 0] * at[0, i] + r1[0, 1] * at[1, i];
                b[1, i] = b[1, i] + r1[1, 0] * at[0, i] + r1[1, 1] * at[1, i];
            }
            // correct

            c[0] = 0.0;
            c[1] = 0.0;
            for (int i = 0; i < wave; i++)
            {
                // c[0] is the intercept and c[1] the slope of the fit.
                c[0] = c[0] + b[0, i] * Xmean[i];
                c[1] = c[1] + b[1, i] * Xmean[i];
            }


            for (int i = 0; i < wave; i++)
            {
                mscX[i] = X[i] * (float)c[1] + (float)c[0];
            }


            return mscX;

        }


        /// <summary>
        /// Inverts an n × n matrix by Gauss-Jordan elimination on [a | I] with row pivoting and
        /// returns the right half. If a pivot's magnitude is below 0.01 the result is the zero
        /// matrix. The threshold is absolute, so 0.005 times the identity returns zeros.
        /// </summary>
        public double[,] Inverse(double[,] a, int n)
        {
            int i, j, l, m;
            bool zflag = false;
            double wert, epsi, max;
            // iau stays 1, so the pivot search and row swaps always run.
            int iau = 1;
            double[,] r = new double[n, n];

            double[,] h = new double[n, 2 * n];



            m = 0;
            epsi = 0.01;


            // make hilfsmatrix
            for (i = 0; i < n; i++)
            {
                for (j = 0; j < n; j++)
                {
                    h[i, j] = a[i, j];
                    h[i, n + j] = 0.0;

                    if (i == j) h[i, n + j] = 1.0;
                }
            }





            i = 0;
            do // output loop
            {
                // The pivot is the largest magnitude in column i from row i down.
                max = Math.Abs(h[i, i]);

                if (iau == 1)
                {
                    m = i;
                    // finding maximum
                    for (l = i + 1; l < n; l++)
                    {
                        if (Math.Abs(h[l, i]) > max)
                        {
                            max = Math.Abs(h[l, i]);
                            m = l;
                        }
                    }
                }

                if (max < epsi)
                {
                    zflag = true;
                }

                if (zflag)
                {
                    break;
                }


                if (iau == 1)
                {

                    // Columns left of i are already zero in row i and below, so swapping from
                    // column i on is enough.
                    if (m != i)
                    {
                        for (j = i; j < 2 * n; j++)
                        {
                            double t = h[i, j];
                            h[i, j] = h[m, j];
                            h[m, j] = t;
                        }
                    }
                }

                wert = h[i, i];

                for (j = i; j < 2 * n; j++) // dividing by mainvalue
                {
                    h[i, j] = h[i, j] / wert;
                }

                // Clears column i in every other row, above and below, so the left half ends as
                // the identity.
                for (l = 0; l < n; l++)
                {
                    if (l != i)
                    {
                        wert = -h[l, i];

                        for (j = i; j < 2 * n; j++)
                        {
                            h[l, j] = h[l, j] + wert * h[i, j];
                        }
                    }
                }

                i++;
            }
            while (i < n);


            if (zflag)
            {
                for (l = 0; l < n; l++)
                {
                    for (j = 0; j < n; j++)
                    {
                        r[l, j] = 0.0;
                    }
                }
                return r;
            }

            for (l = 0; l < n; l++)
            {
                for (j = 0; j < n; j++)
                {
                    r[l, j] = h[l, n + j];
                }
            }
            return r;
        }

        public float[] snv(float[] spect, int wave)
        {
            // Subtracts the mean from every point, divides by the sample standard deviation
            // (denominator wave − 1) and returns the same array it was given. A constant spectrum
            // gives sw = 0 and infinite values, and wave = 1 divides by zero.
            double mw = 0;
            double sw;
            for (int i = 0; i < wave; i++)
            {
                mw = mw + spect[i];
            }
            mw = mw / wave;

            sw = 0;
            for (int i = 0; i < wave; i++)
            {
                sw = sw + (mw - spect[i]) * (mw - spect[i]);
            }
            sw = Math.Sqrt(sw / (wave - 1));

            // snv transformation
            for (int i = 0; i < wave; i++)
            {
                // Writes into the caller's array, so calculate's tf changes too.
                spect[i] = (float)((spect[i] - mw) / sw); //snv
            }
            return spect;

        }


        /// <summary>
        /// Works in place on the first wave points. It fits and subtracts a straight line over
        /// centred indices, then removes a jj² term weighted by Σ residual·jj² / Σ jj⁴. A wave of 1
        /// makes the denominators zero.
        /// </summary>
        public float[] detrend(float[] spect, int wave)
        {
            float[] jj = new float[3000];
            float[] temp = new float[3000];
            double[] temp2 = new double[3000];
            double sumsq = 0;
            double m, b, slope;
            double[] df = new double[3000];
            double sum_jj = 0;
            double sum_jjsq = 0;
            double sum_y = 0;
            double sum_ysq = 0;
            double sum_jjy = 0;

            for (int j = 0; j < wave; j++)
            {
                // Centred index. Example: wave = 5 gives jj = −2, −1, 0, 1, 2, so sum_jj is 0,
                // Σjj² is 10 and Σjj⁴ (sumsq) is 34.
                jj[j] = j - (wave - 1.0f) / 2.0f;
                temp[j] = jj[j] * jj[j];
                temp2[j] = temp[j] * temp[j];

                sum_jj = sum_jj + jj[j];
                sum_jjsq = sum_jjsq + temp[j];
                sumsq = sumsq + temp[j] * temp[j];
                sum_y = sum_y + spect[j];
                sum_ysq = sum_ysq + spect[j] * spect[j];
                sum_jjy = sum_jjy + spect[j] * jj[j];
            }

            // Least-squares line; with sum_jj near 0 the slope reduces to Σjj·y / Σjj² and b to
            // the mean.
            slope = (wave * sum_jjy - (sum_jj * sum_y)) / (wave * sum_jjsq - (sum_jj * sum_jj));
            b = (sum_y - (slope * sum_jj)) / wave;

            m = 0;
            for (int j = 0; j < wave; j++)
            {
                df[j] = spect[j] - ((jj[j]) * slope + b);
                m = m + df[j] * (temp[j]);
            }
            // Weight of the quadratic term.
            m = m / sumsq;

            for (int j = 0; j < wave; j++)
            {
                spect[j] = (float)df[j] - (temp[j] * (float)m);
            }
            return spect;
        }

        /// <summary>
        /// Same layout and offsets as ISIableit, with no second smoothing stage, but the
        /// differences are scaled. Order 1 is (X[i+m] − X[i]) / m, and orders 2–4 are divided by m
        /// raised to the power n (n = 2, m = 3 divides by 9).
        /// </summary>
        public float[] NRableit(float[] X, int n, int m, int o, int wave)
        {
            int j, offset;
            float[] tf = new float[3000];
            float[] tf1 = new float[3000];
            int i;
            int wvl = wave;
            preoffset = n * m / 2;
            postoffset = (n * m + 1) / 2;
            offset = preoffset + postoffset;

            switch (n)
            {
                case 0: for (i = 0; i < wvl; i++)
                        tf[i] = X[i];
                    break;
                // Order 1 is the forward difference. Order 3 is also written forward, X[i+3m] −
                // 3X[i+2m] + 3X[i+m] − X[i], while orders 2 and 4 use the symmetric binomial form.
                // A gap of m = 0 with n ≥ 1 divides by zero.
                case 1: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = (X[m + i] - X[i]) / m;
                    break;
                case 2: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = (float)((X[i] - 2.0f * X[m + i] + X[2 * m + i]) / Math.Pow(m, 2.0f));
                    break;
                case 3: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = (float)((X[3 * m + i] - 3 * X[2 * m + i] + 3.0f * X[m + i] - X[i]) / Math.Pow(m, 3.0f));
                    break;
                case 4: for (i = 0; i < wvl - offset; i++)
                        tf[preoffset + i] = (float)((X[i] - 4.0f * X[m + i] + 6.0f * X[2 * m + i] - 4.0f * X[3 * m + i] + X[4 * m + i]) / Math.Pow(m, 4.0f));
                    break;
            }
            // There is only one smoothing stage, with the same width and offset rules as
            // ISIableit; in calculate, der[c, 3] is o.
            switch (o)
            {
                case 1: for (i = 0; i < wvl; i++)
                        tf1[i] = tf[i];
                    break;
                case 2: j = preoffset + 0;
                    postoffset = postoffset + 1;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i] + tf[i + 1]) / 2.0f;
                    break;
                case 3: j = preoffset + 1; preoffset = preoffset + 1; postoffset = postoffset + 1;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 1] + tf[i] + tf[i + 1]) / 3.0f;
                    break;
                case 4: j = preoffset + 1; preoffset = preoffset + 1; postoffset = postoffset + 2;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2]) / 4.0f;
                    break;
                case 5: j = preoffset + 2; preoffset = preoffset + 2; postoffset = postoffset + 2;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2]) / 5.0f;
                    break;
                case 6: j = preoffset + 2; preoffset = preoffset + 2; postoffset = postoffset + 3;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3]) / 6.0f;
                    break;
                case 7: j = preoffset + 3; preoffset = preoffset + 3; postoffset = postoffset + 3;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3]) / 7.0f;
                    break;
                case 8: j = preoffset + 3; preoffset = preoffset + 3; postoffset = postoffset + 4;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3] + tf[i + 4]) / 8.0f;
                    break;
                case 9: j = preoffset + 4; preoffset = preoffset + 4; postoffset = postoffset + 4;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 4] + tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3] + tf[i + 4]) / 9.0f;
                    break;
                case 10: j = preoffset + 4; preoffset = preoffset + 4; postoffset = postoffset + 5;
                    for (i = preoffset; i < wvl - postoffset; i++)
                        tf1[i] = (tf[i - 4] + tf[i - 3] + tf[i - 2] + tf[i - 1] + tf[i] + tf[i + 1] + tf[i + 2] + tf[i + 3] + tf[i + 4] + tf[i + 5]) / 10.0f;
                    break;
            }
            return tf1;
        }
// ==========================================================================
//  Start of Source for Savitzky-Golay algorithm
// ==========================================================================

        private int IMin(int ia, int ib)
        {
            {
                if (ia <= ib)
                {
                    return ia;
                }
                else
                {
                    return ib;
                }
            }
        }


        /// <summary>
        /// Convolves X with coefficients from SGcoeff over a window of m2 points on the left and o
        /// on the right, fitting a polynomial of order p and taking derivative n. Output positions
        /// m2 to wave − o − 1 are filled and the rest stay 0; preoffset and postoffset are left
        /// unchanged.
        /// </summary>
        public float[] SG(float[] X, int n, int m2, int o, int p, int wave)
        {
            float[] spect = new float[wave];
            float[] coeff = SGcoeff(n, m2, o, p);
            int[] si = new int[m2 + o + 1];
            int m2Level = m2;
            int oLevel = o;
            int pLevel = p;
            // si lists the sample offsets in the order SGcoeff returns coefficients: 0, −1 … −m2,
            // then o … 1. Example: m2 = o = 2 gives si = 0, −1, −2, 2, 1.
            si[0] = 0;
            // l steps through 3, 5, 7 and so on, so si[i] = i − l + 1 gives −1, −2, … −m2.
            int l = 3;

            for (int i = 1; i < m2Level + 1; ++i)
            {
                si[i] = i - l + 1;
                l += 2;
            }

            // Starting l at 2 + m2 − o makes si[m2 + 1] = o, counting down to 1.
            l = 2 + m2Level - oLevel;

            for (int i = m2Level + 1; i < m2Level + oLevel + 1; ++i)
            {
                si[i] = i - l + 1;
                l += 2;
            }

            String S;
            S = "\n Number of left points .......: " + m2Level + "\n";
            S += " Number of right points ......: " + oLevel + "\n";
            S += " Order of smoothing polynomial: " + pLevel + "\n";
            S += "\n";
            S += " Savitzky-Golay Filter Coefficients:\n";
            for (int i = 0; i < m2Level + oLevel + 1; ++i)
            {
                S += "\t " + coeff[i] + "\t" + si[i] + "\n";
            }
            for (int iLoop = m2Level; iLoop < wave - oLevel; ++iLoop)
            {
                spect[iLoop] = 0;

                for (int i = 0; i < m2Level + oLevel + 1; ++i)
                {
                    // Weighted sum over the window, with coefficient i applied at offset si[i].
                    spect[iLoop] = spect[iLoop] + coeff[i] * X[iLoop + si[i]];
                }
            }

            return spect;
        }

        /// <summary>
        /// Builds the (p+1)×(p+1) matrix of power sums Σk^(i+j) over offsets k from −m2 to o and
        /// solves for row n of its inverse by LU. It then evaluates that polynomial at each offset
        /// to get the weights. The weights come out in the order 0, −1 … −m2, o … 1, matching si in
        /// SG. All arrays are used from index 1.
        /// </summary>
        private float[] SGcoeff(int n, int m2, int o, int p)
        {
            int nPoints = m2 + o + 1;
            int m = m2 + o;
            int j, i;
            int[] indx = new int[m + 2];
            float d, sum;
            float[][] a = new float[m + 2][];
            for (int i1 = 0; i1 < m + 2; i1++)
            {
                a[i1] = new float[m + 2];
            };

            float[] b, c;
            b = new float[m + 2];
            c = new float[nPoints];

            int nl = m2 + o + 1;
            int ls = m2;
            int rs = o;
            int dm = n;
            int M = p;

            // Invalid parameters, such as a derivative order above p, p above m2 + o, or a
            // negative side, return all-zero weights, so SG outputs zeros.
            if (nl < ls + rs + 1 || ls < 0 || rs < 0 || dm > M || M > m || ls + rs < M)
                return c;

            for (int ipj = 1; ipj <= m + 1; ipj++)
            {
                for (j = 1; j <= m + 1; j++)
                    a[ipj][j] = 0.0f;

                b[ipj] = 0.0f;
                indx[ipj] = 0;
            }

            for (int imj = 0; imj <= 2 * M; imj++)
            {
                sum = 0.0f;
                // Offset 0 contributes only to the zero power, so sum is Σk^imj over the window.
                // Example: m2 = o = 2 and imj = 2 give 1 + 4 + 1 + 4 = 10.
                if (imj == 0) sum = 1.0f;
                for (int k = 1; k <= rs; k++)
                    sum = sum + (float)Math.Pow(k, imj);

                for (int k = 1; k <= ls; k++)
                    sum = sum + (float)Math.Pow(-k, imj);



                // Writes sum into every a[r][c] with r + c − 2 = imj, keeping r and c within 1 to
                // p+1.
                int mm = IMin(imj, 2 * M - imj);
                int ipj = -mm;

                do
                {
                    a[1 + (imj + ipj) / 2][1 + (imj - ipj) / 2] = sum;
                    ipj = ipj + 2;
                } while (ipj <= mm);
            }

            LUDCMP(a, M + 1, m + 1, indx);

            for (int j1 = 1; j1 <= M + 1; j1++)
                b[j1] = 0.0f;

            // A unit vector at dm + 1: solving gives column dm + 1 of the inverse, which equals
            // its row because the matrix is symmetric.
            b[dm + 1] = 1.0f;

            b = LUBKSB(a, M + 1, m + 1, indx, b);

            for (int kk = 1; kk <= nl; kk++)
                c[kk - 1] = 0.0f;

            for (int k = -ls; k <= rs; k++)
            {
                // The weight for offset k is Σ b[mm+1]·k^mm.
                sum = b[1];
                d = 1.0f;
                int mm = 1;
                for (; mm <= M; mm++)
                {
                    d *= k;
                    sum = sum + b[mm + 1] * d;
                }
                // k1 maps offset 0 to index 0, −k to index k and positive k to the end, so k = 1
                // lands at nl − 1.
                int k1 = (nl - k) % nl + 1;
                c[k1 - 1] = sum;
            }
            return c;
        }


// ==========================================================================
// Private Functions
// ==========================================================================

        private int LUDCMP(float[][] A, int N, int np, int[] INDX)
        {
            // LU-decomposes the N × N block of A in place, using indices 1 to N, with row pivoting
            // scaled by each row's largest entry; INDX[J] records the row swapped into J. Returns
            // 1 if a row's entries are all below 1e−12, else 0. VV has 100 entries, so N can't
            // exceed 99.
            float AMAX, DUM, SUM, TINY;
            float[] VV = new float[100];
            int IMAX = 0;
            TINY = 1.0e-12f;

            for (int I = 1; I <= N; ++I)
            {
                AMAX = 0.0f;
                for (int J = 1; J <= N; ++J)
                {
                    if (Math.Abs(A[I][J]) > AMAX)
                        AMAX = Math.Abs(A[I][J]);
                }
                if (AMAX < TINY)
                    return 1;
                // Inverse of the row's largest magnitude, used to compare pivot candidates on a
                // common scale.
                VV[I] = 1.0f / AMAX;
            }


            for (int J = 1; J <= N; ++J)
            {
                // Entries above the diagonal in column J.
                for (int I = 1; I < J; ++I)
                {
                    SUM = A[I][J];
                    for (int K = 1; K < I; ++K)
                        SUM -= (A[I][K] * A[K][J]);
                    A[I][J] = SUM;
                }
                AMAX = 0.0f;
                // Entries on and below the diagonal; the best scaled pivot is tracked, and ≥ lets
                // later rows win ties.
                for (int I = J; I <= N; ++I)
                {
                    SUM = A[I][J];
                    for (int K = 1; K < J; ++K)
                        SUM -= (A[I][K] * A[K][J]);
                    A[I][J] = SUM;

                    DUM = VV[I] * Math.Abs(SUM);
                    if (DUM >= AMAX)
                    {
                        IMAX = I;
                        AMAX = DUM;
                    }
                }

                if (J != IMAX)
                {
                    for (int K = 1; K <= N; ++K)
                    {
                        DUM = A[IMAX][K];
                        A[IMAX][K] = A[J][K];
                        A[J][K] = DUM;
                    }
                    VV[IMAX] = VV[J];
                }

                INDX[J] = IMAX;
                // A near-zero pivot is replaced by 1e−12 so later divisions stay finite.
                if (Math.Abs(A[J][J]) < TINY)
                    A[J][J] = TINY;

                // Scales the entries below the pivot to form the lower factor.
                if (J != N)
                {
                    DUM = 1.0f / A[J][J];
                    for (int I = J + 1; I <= N; ++I)
                        A[I][J] = A[I][J] * DUM;
                }
            }
            return 0;
        }
// ==========================================================================

        private float[] LUBKSB(float[][] A, int N, int np, int[] INDX, float[] B)
        {
            // Solves A·x = B in place with the output of LUDCMP and returns B: forward
            // substitution that undoes the row swaps through INDX, then back substitution.
            float SUM;

            // II marks the first nonzero entry of B, so leading zeros skip the forward sums.
            int II = 0;

            {
                int LL;
                for (int I = 1; I <= N; ++I)
                {
                    // Applies the row swap recorded for row I.
                    LL = INDX[I];
                    SUM = B[LL];
                    B[LL] = B[I];
                    if (II != (0))
                    {
                        for (int J = II; J < I; ++J)
                            SUM = SUM - (A[I][J] * B[J]);
                    }
                    else if (SUM != 0.0)
                    {
                        II = I;
                    }
                    B[I] = SUM;
                }
            }
            // Back substitution with the upper factor, from the last row up.
            for (int I = N; I > 0; --I)
            {
                SUM = B[I];

                if (I < N)
                {
                    for (int J = I + 1; J <= N; ++J)
                        SUM = SUM - (A[I][J] * B[J]);
                }
                B[I] = SUM / A[I][I];

            }
            return B;


        }
// ==========================================================================
// End of Source
// ==========================================================================






        /* 
            Attempt to construct a natural cubic spline for n + 1 given points 
            (xi, yi), i = 0,1,2,...,n with x values strictly increasing, (x0 < x1 
            < ... < xn), which passes through each of the points; 
            given an x-value, x0 <= x <= xn, the value of y will be interpolated 
        */

        public void NaturalCubicSpline(double[] x, double[] y, double xvalue)
        {
            // n is fixed at 4, so x and y need at least 5 entries. The result is only
            // printed to the console. An xvalue equal to the last knot or outside the range
            // matches no interval, and nothing is printed.
            int i, j, n;
            double r, h;
            n = 4;

            double[] ff = new double[n + 1];
            double[] p = new double[n + 1];
            double[] z = new double[n + 1];
            double[] u = new double[n + 1];
            double[] h1 = new double[n + 1];
            double[] a = new double[n + 1];
            double[] l = new double[n + 1];
            double[] miu = new double[n + 1];
            double[] zz = new double[n + 1];

            for (i = 0; i <= n; i++)
                ff[i] = y[i];

            for (i = 0; i <= n - 1; i++)
                h1[i] = x[i + 1] - x[i];

            // a[i] equals 3·((y[i+1] − y[i]) / h1[i] − (y[i] − y[i−1]) / h1[i−1]), written over a
            // common denominator.
            for (i = 1; i <= n - 1; i++)
                a[i] = 3.0 * (ff[i + 1] * h1[i - 1] - ff[i] * (x[i + 1] - x[i - 1]) + ff[i - 1] * h1[i]) / (h1[i] * h1[i - 1]);

            // With miu[0] and zz[0] zero, the back sweep gives z[0] = 0, and z[n] is set to 0, so
            // the second-derivative terms vanish at both ends.
            l[0] = 1.0;
            miu[0] = 0.0;
            zz[0] = 0.0;


            // Forward sweep of the tridiagonal system for the quadratic coefficients z.
            for (i = 1; i <= n - 1; i++)
            {
                l[i] = 2.0 * (x[i + 1] - x[i - 1]) - h1[i - 1] * miu[i - 1];
                miu[i] = h1[i] / l[i];
                zz[i] = (a[i] - h1[i - 1] * zz[i - 1]) / l[i];
            }

            l[n] = 1.0;
            zz[n] = 0.0;
            z[n] = 0.0;

            // The back sweep gives z, then the linear term p and the cubic term u for each
            // interval.
            for (i = 0; i <= n - 1; i++)
            {
                j = n - 1 - i;
                z[j] = zz[j] - miu[j] * z[j + 1];

                p[j] = (ff[j + 1] - ff[j]) / h1[j] - h1[j] * (z[j + 1] + 2.0 * z[j]) / 3.0;
                u[j] = (z[j + 1] - z[j]) / (3.0 * h1[j]);
            }


            for (i = 0; i < n; i++)
            {
            }

            for (i = 0; i <= n - 1; i++)
            {
                // Half-open interval test; xvalue = x[0] gives h = 0 and r = y[0].
                if (xvalue >= x[i] && xvalue < x[i + 1])
                {
                    h = xvalue - x[i];
                    r = ff[i] + p[i] * h + z[i] * h * h + u[i] * h * h * h;
                    System.Console.WriteLine("Interpolated x value = y({0}) = {1}\n", xvalue, r);
                }
            }
        }
    }
}
