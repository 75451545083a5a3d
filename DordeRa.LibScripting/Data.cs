/*
 * Converts binary .daq files of 32-bit little-endian words into per-channel statistics. Each
 * method reads words until end of stream, an error or an end marker, and sorts the 12-bit samples
 * into one list per channel (and per FEB in the overload). It then computes each list's mean and
 * population standard deviation and writes a semicolon-delimited .csv beside the input. Statistics
 * and the CSV are produced only when reading raised no reported error. The returned text holds any
 * error or issue line followed by event and word counts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace DordeRa.LibScripting
{
    class Data
    {
        /// <summary>
        /// DAQ data file read and integrity check
        /// </summary>
        /// <param name="x_filename">DAQ file name without .daq extention</param>
        /// <returns>result</returns>
        public static string ReadDaq(string x_filename)
        {
            string Delim = ";";
            int DataNb = 384;
            string[] Hist = new string[] { "Channel", "Mean", "Sigma" };

            StringBuilder l_csvdata = new StringBuilder();
            string l_csv = "";



            foreach (string h in Hist)
                l_csv += h + Delim;
            l_csvdata.AppendLine(l_csv);

            // One sample list per channel, indexed 0 to 383.
            List<double>[] l_datum = new List<double>[DataNb];
            for (int i = 0; i < DataNb; i++)
                l_datum[i] = new List<double>();

            // Starting k at DataNb means the first event change is not counted as a channel error,
            // since l_evnt starts at -1 and never equals a 6-bit event number.
            int k = DataNb;

            BinaryReader l_br = new BinaryReader(File.Open(x_filename + ".daq", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            int l_nb = 0;
            int l_cnt = 0;
            int l_evnt = -1;
            int l_cherr = 0;
            string l_error = "";

            bool l_continue = true;

            while (l_continue)
            {
                UInt32 l_val = 0;

                try
                {
                    l_val = l_br.ReadUInt32();
                    l_cnt++;

                    // The event number is bits 24 to 29 of the word.
                    int l_evt = (int)(l_val >> 24) & 0x3F;

                    if (l_evt != l_evnt)
                    {
                        // A new event number closes the previous event, which counts as an error
                        // unless it filled exactly DataNb channels.
                        if (k != DataNb)
                            l_cherr++;

                        l_evnt = l_evt;
                        l_nb++;
                        k = 0;
                    }

                    // Each word carries two 12-bit samples, bits 0 to 11 for channel k and bits 12
                    // to 23 for channel k+1, so a full event is 192 words. A 193rd word in the
                    // same event makes k index past the array, and that exception ends the loop
                    // through the catch.
                    l_datum[k++].Add(l_val & 0xFFF);
                    l_datum[k++].Add((l_val >> 12) & 0xFFF);
                }
                catch (Exception e)
                {
                    l_continue = false;

                    // Reading ends silently at end of stream, or when the last word read has
                    // 0xEFFACE in its low 24 bits; any other exception is reported with the
                    // channel position and word.
                    if (!(e is EndOfStreamException))
                        if ((l_val & 0xFFFFFF) != 0xEFFACE)
                        {
                            l_error = "ERROR : IO access during DAQ read file : " + e.Message;
                            l_error += "\nCH = " + k;
                            l_error += "\nWord = 0x" + l_val.ToString("X");
                        }
                }

            }

            l_br.Close();

            if (l_error == "")
            {
                // A k short of DataNb means the final event stopped part-way.
                if (k != DataNb)
                {
                    Console.WriteLine("DAQ stop on CH = " + k);
                }
                else
                    l_nb++;

                string[] daqdata = new string[Hist.Length];

                for (int i = 0; i < DataNb; ++i)
                {
                    List<double> ch = l_datum[i];
                    // DefaultIfEmpty makes a channel with no samples give NaN instead of Average
                    // throwing. Sigma divides by n, so samples 10 and 12 give mean 11 and sigma
                    // sqrt((1+1)/2) = 1.
                    double mean = ch.DefaultIfEmpty(double.NaN).Average();
                    double sigma = Math.Sqrt(l_datum[i].DefaultIfEmpty(double.NaN).Average(v => (v - mean) * (v - mean)));

                    daqdata[0] = i.ToString();
                    daqdata[1] = mean.ToString();
                    daqdata[2] = sigma.ToString();


                    l_csv = "";
                    for (int j = 0; j < Hist.Length; ++j)
                    {
                        l_csv += daqdata[j] + Delim;
                        daqdata[j] = "";
                    }
                    l_csvdata.AppendLine(l_csv);
                }

                try
                {
                    File.WriteAllText(x_filename + ".csv", l_csvdata.ToString());
                    // The channel-count issue replaces the empty error text only after the CSV was
                    // written.
                    if (l_cherr > 0)
                        l_error = "Issues detected : wrong channels nb. per event errors = " + l_cherr;
                }
                catch
                {
                    l_error = "ERROR : IO access during CSV write";
                }

            }


            // The counts are appended in every case, including after an IO error.
            l_error += "\nNb of events = " + l_nb;
            l_error += "\nNb of words read = " + l_cnt;


            return l_error;
        }
        //--------------------------------------------------------------------------------------------------------
        /// <summary>
        /// validation scan data file read and integrity check
        /// </summary>
        /// <param name="x_filename">vs file name without .daq extention</param>
        /// <param name="x_febNb">number of FEB connected</param>
        /// <returns>result</returns>
        public static string ReadDaq(string x_filename, int x_febNb)
        {
            string Delim = ";";
            int DataNb = 384;

            StringBuilder l_csvdata = new StringBuilder();
            string l_csvRow = "Channel" + Delim;



            // The header gets a Mean and a Sigma column for each FEB, so two FEBs give five
            // columns with Channel.
            for (int i = 0; i < x_febNb; i++)
                l_csvRow += String.Format("Mean-FEB{0}{1}Sigma-FEB{2}{3}", i, Delim, i, Delim);

            l_csvdata.AppendLine(l_csvRow);

            List<double>[,] l_datum = new List<double>[x_febNb, DataNb];
            for (int i = 0; i < x_febNb; i++) for (int j = 0; j < DataNb; j++)
                    l_datum[i, j] = new List<double>();

            BinaryReader l_br = new BinaryReader(File.Open(x_filename + ".daq", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            int l_cnt = 0;
            int l_chWordErr = 0;
            int l_FIFOErr = 0;
            int l_evntErr = 0;
            int l_evnt = 1;

            int l_Ch = 0;

            bool l_update = false;

            int l_Feb = 0;

            string l_error = "";

            bool l_continue = true;

            while (l_continue)
            {
                UInt32 l_val = 0;

                try
                {
                    l_val = l_br.ReadUInt32();
                    l_cnt++;

                    // An all-ones word ends reading and is included in l_cnt.
                    if (l_val == 0xFFFFFFFF)
                    {
                        l_continue = false;
                        break;
                    }

                    // Word layout: event in bits 26 to 31, FEB in bits 21 to 25, channel in bits
                    // 12 to 20, sample in bits 0 to 11.
                    int l_evt = (int)(l_val >> 26) & 0x3F;
                    int l_feb = (int)(l_val >> 21) & 0x1F;
                    int l_ch = (int)(l_val >> 12) & 0x1FF;

                    // l_evnt is the expected event counter, compared modulo 64. On a mismatch it
                    // resyncs to the received number and counts one error.
                    if (l_evt != l_evnt % 64)
                    {
                        l_evnt = l_evt;
                        l_evntErr++;
                    }

                    // A word whose channel or FEB is not the expected one is counted and skipped
                    // without moving the expected position.
                    if (l_ch >= DataNb || l_ch != l_Ch)
                    {
                        l_chWordErr++;
                        continue;
                    }

                    if (l_feb >= x_febNb || l_feb != l_Feb)
                    {
                        l_FIFOErr++;
                        continue;
                    }

                    l_datum[l_feb, l_ch].Add(l_val & 0xFFF);

                    // The expected order is channels c and c+1 for FEB 0, then the same pair for
                    // each following FEB, then the next pair. With two FEBs the order is F0C0,
                    // F0C1, F1C0, F1C1, F0C2. The toggle advances the FEB after every second word
                    // and rewinds the channel by 2.
                    l_update = !l_update;

                    ++l_Ch;

                    if (!l_update)
                    {
                        ++l_Feb;
                        l_Ch -= 2;
                    }

                    // Once every FEB has sent the pair, the channel moves on by 2. Reaching DataNb
                    // completes an event, so the channel resets and the expected event increments.
                    if (l_Feb == x_febNb)
                    {
                        l_Ch += 2;
                        l_Feb = 0;

                        if (l_Ch == DataNb)
                        {
                            l_Ch = 0;
                            ++l_evnt;
                        }
                    }
                }
                catch (Exception e)
                {
                    l_continue = false;

                    if (!(e is EndOfStreamException))
                    {
                        l_error = "ERROR : IO access during DAQ read file : " + e.Message;
                        l_error += "\nCH = " + l_Ch;
                        l_error += "\nFEB = " + l_Feb;
                        l_error += "\nEvent = " + l_evnt;
                        l_error += "\nWord = 0x" + l_val.ToString("X");
                    }
                }

            }

            l_br.Close();

            if (l_error == "")
            {
                // A non-zero expected channel means the last event stopped part-way; the FEB
                // position is not checked here.
                if (l_Ch != 0)
                {
                    Console.WriteLine("DAQ stop on CH = " + l_Ch);
                }

                string[] daqdata = new string[(x_febNb * 2) + 1];


                for (int ch = 0; ch < DataNb; ++ch)
                {
                    l_csvRow = ch.ToString() + Delim;

                    for (int feb = 0; feb < x_febNb; ++feb)
                    {
                        List<double> ch_feb = l_datum[feb, ch];
                        double mean = ch_feb.DefaultIfEmpty(double.NaN).Average();
                        double sigma = Math.Sqrt(l_datum[feb, ch].DefaultIfEmpty(double.NaN).Average(v => (v - mean) * (v - mean)));

                        l_csvRow += mean.ToString() + Delim;
                        l_csvRow += sigma.ToString() + Delim;
                    }

                    l_csvdata.AppendLine(l_csvRow);

                }

                try
                {
                    File.WriteAllText(x_filename + ".csv", l_csvdata.ToString());

                    if (l_evntErr > 0 || l_chWordErr > 0 || l_FIFOErr > 0)
                        l_error = String.Format("Issues detected : Event errors = {0}, Ch. errors = {1}, Feb errors = {2}", l_evntErr, l_chWordErr, l_FIFOErr);
                }
                catch
                {
                    l_error = "ERROR : IO access during CSV write";
                }

            }

            // l_evnt starts at 1 and points at the next expected event, so one less gives the
            // completed event count when no resync happened.
            l_evnt--;

            l_error += "\nNb of events = " + l_evnt;
            // With all-ones termination the expected total is events × DataNb × FEBs plus one,
            // because l_cnt also counts the end word.
            l_error += "\nEq. nb of words = " + (l_evnt * DataNb * x_febNb + 1);
            l_error += "\nNb of words read = " + l_cnt;

            return l_error;
        }
    }
}
