/*
 * Turns a binary .daq capture of 32-bit words into three semicolon-separated CSV files: raw
 * housekeeping codes per channel, the same samples converted to physical units, and per-channel
 * statistics. CheckAndExtractHkData reads the file, sorts every housekeeping word into a
 * per-channel list by the channel number packed in the word, then builds rows, statistics and
 * files from those lists. Convert turns one raw code, or a statistic such as a spread, into volts,
 * amps or degrees. The x_v2 flag picks between two channel layouts. The name and format arrays are
 * indexed by the same channel number as the enums, so all four tables must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DramedorFrontEnd.Board;
using DramedorFrontEnd.Tools;

namespace DordeRa.LibScripting
{
    public class HouseKeeping
    {
        /// <summary>
        /// Member values are the 5-bit channel numbers decoded from each data word and also index
        /// the name and format arrays, so reordering members without reordering those arrays
        /// mislabels columns.
        /// </summary>
        public enum HouseKeepingChannel
        {
            HV_MPPC0 = 0,
            HV_MPPC1,
            HV_MPPC2,
            HV_MPPC3,
            HV_MPPC4,
            HV_MPPC5,
            HV_MPPC6,
            HV_MPPC7,
            TEMP_MPPC0,
            TEMP_MPPC1,
            TEMP_MPPC2,
            TEMP_MPPC3,
            TEMP_MPPC4,
            TEMP_MPPC5,
            TEMP_MPPC6,
            TEMP_MPPC7,
            MAX10_ADC_3V3,
            PROBE_CURRENT_12V,
            PROBE_BKP_HV,
            PROBE_CURRENT_FPGA,
            FPGA_DIE_TEMP,
            RESERVED_21,
            FEB_TEMP0,
            FEB_TEMP1,
            TEMP_CITI0,
            TEMP_CITI1,
            TEMP_CITI2,
            TEMP_CITI3,
            TEMP_CITI4,
            TEMP_CITI5,
            TEMP_CITI6,
            TEMP_CITI7,
            NB_CHANNELS,
        }

        /// <summary>
        /// Matches the first layout except at indices 16, 20 and 21, where the power-mezzanine
        /// temperatures and a shifted FPGA die temperature replace the 3V3 ADC and reserved slots.
        /// NB_CHANNELS is still 32.
        /// </summary>
        public enum HouseKeepingChannel_v2
        {
            HV_MPPC0 = 0,
            HV_MPPC1,
            HV_MPPC2,
            HV_MPPC3,
            HV_MPPC4,
            HV_MPPC5,
            HV_MPPC6,
            HV_MPPC7,
            TEMP_MPPC0,
            TEMP_MPPC1,
            TEMP_MPPC2,
            TEMP_MPPC3,
            TEMP_MPPC4,
            TEMP_MPPC5,
            TEMP_MPPC6,
            TEMP_MPPC7,
            PMEZZA_TEMP_2V2,
            PROBE_CURRENT_12V,
            PROBE_BKP_HV,
            PROBE_CURRENT_FPGA,
            PMEZZA_TEMP_0V9,
            FPGA_DIE_TEMP,
            FEB_TEMP0,
            FEB_TEMP1,
            TEMP_CITI0,
            TEMP_CITI1,
            TEMP_CITI2,
            TEMP_CITI3,
            TEMP_CITI4,
            TEMP_CITI5,
            TEMP_CITI6,
            TEMP_CITI7,
            NB_CHANNELS,
        }

        /// <summary>
        /// Becomes the CSV header columns for the first layout; it needs at least NB_CHANNELS
        /// entries because the header loop indexes it up to 31.
        /// </summary>
        public static string[] HkbChannelName { get; } =
            {
                "HV0(V)",
                "HV1(V)",
                "HV2(V)",
                "HV3(V)",
                "HV4(V)",
                "HV5(V)",
                "HV6(V)",
                "HV7(V)",
                "MPPC_T0(°C)",
                "MPPC_T1(°C)",
                "MPPC_T2(°C)",
                "MPPC_T3(°C)",
                "MPPC_T4(°C)",
                "MPPC_T5(°C)",
                "MPPC_T6(°C)",
                "MPPC_T7(°C)",
                "3V3_MAX10_ADC(V)",
                "PROBE_CURRENT_12V(A)",
                "PROBE_BKP_HV(V)",
                "PROBE_CURRENT_FPGA(A)",
                "FPGA_DIE_T(°C)",
                "Reserved",
                "FEB_T0(°C)",
                "FEB_T1(°C)",
                "CITI_T0",
                "CITI_T1",
                "CITI_T2",
                "CITI_T3",
                "CITI_T4",
                "CITI_T5",
                "CITI_T6",
                "CITI_T7"
            };

        /// <summary>
        /// Header names for the second layout, in HouseKeepingChannel_v2 order.
        /// </summary>
        public static string[] HkbChannelName_v2 { get; } =
            {
                "HV0(V)",
                "HV1(V)",
                "HV2(V)",
                "HV3(V)",
                "HV4(V)",
                "HV5(V)",
                "HV6(V)",
                "HV7(V)",
                "MPPC_T0(°C)",
                "MPPC_T1(°C)",
                "MPPC_T2(°C)",
                "MPPC_T3(°C)",
                "MPPC_T4(°C)",
                "MPPC_T5(°C)",
                "MPPC_T6(°C)",
                "MPPC_T7(°C)",
                "POWER_MEZZA_T2V2(°C)",
                "PROBE_CURRENT_12V(A)",
                "PROBE_BKP_HV(V)",
                "PROBE_CURRENT_FPGA(A)",
                "POWER_MEZZA_T0V9(°C)",
                "FPGA_DIE_T(°C)",
                "FEB_T0(°C)",
                "FEB_T1(°C)",
                "CITI_T0",
                "CITI_T1",
                "CITI_T2",
                "CITI_T3",
                "CITI_T4",
                "CITI_T5",
                "CITI_T6",
                "CITI_T7"
            };

        /// <summary>
        /// Standard .NET numeric format strings, one per channel, used for converted values. "F3"
        /// gives three decimals, "F2" two, and "0" at the reserved index prints a whole number.
        /// </summary>
        private static string[] HkbChannelFormat { get; } =
            {
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F3",
                "F3",
                "F3",
                "F3",
                "F2",
                "0",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2"
            };

        /// <summary>
        /// Format strings for the second layout; index 16 and 20 use "F2" because those slots hold
        /// temperatures in this layout.
        /// </summary>
        private static string[] HkbChannelFormat_v2 { get; } =
            {
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F3",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F3",
                "F3",
                "F3",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2",
                "F2"
            };

        /// <summary>
        /// Expects x_fileIn without the .daq extension, which is appended when opening.
        /// x_skipStatRowNb drops that many leading samples of each channel from the statistics
        /// only; the raw and float tables keep every sample.
        /// </summary>
        public static void CheckAndExtractHkData(string x_fileIn, bool x_v2, int x_skipStatRowNb = 0)
        {
            // The first layout's count serves both layouts because both enums end at 32.
            string[] l_hkNames = new string[(int)HouseKeepingChannel.NB_CHANNELS];
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                l_hkNames[l_i] = x_v2 ? HkbChannelName_v2[l_i] : HkbChannelName[l_i];
            }

            StringBuilder l_strSb = new StringBuilder();
            StringBuilder l_floatSb = new StringBuilder();
            StringBuilder l_statsSb = new StringBuilder();
            string l_tmpStr = "";
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                // Each name is followed by ';', so the header ends with a trailing separator,
                // matching data rows that also end with one.
                l_tmpStr = l_tmpStr + l_hkNames[l_i] + ";";
            }
            l_strSb.AppendLine(l_tmpStr);
            l_floatSb.AppendLine(l_tmpStr);
            // The statistics header gets an extra leading "Type;" column that lines up with the
            // row labels such as "Raw Average;".
            l_statsSb.AppendLine("Type;" + l_tmpStr);

            UInt32 l_totWordNb = 0;
            // One list per channel keeps the channel's samples in file order; channels fill
            // independently, so lists may end up with different lengths.
            List<int>[] l_hkValues = new List<int>[(int)HouseKeepingChannel.NB_CHANNELS];
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                l_hkValues[l_i] = new List<int>();
            }
            // FileShare.ReadWrite lets the file be opened while another handle still has it open
            // for writing.
            BinaryReader l_fileIn = new BinaryReader(File.Open(x_fileIn + ".daq", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            bool l_go = true;
            int l_errCnt = 0;
            // The loop has no normal exit condition; it stops only when a read throws.
            while (l_go)
            {
                try
                {
                    // BinaryReader reads the four bytes little-endian.
                    UInt32 l_val = l_fileIn.ReadUInt32();
                    l_totWordNb++;

                    // A top nibble of 0xE marks a housekeeping word: bits 16–20 hold the channel
                    // and bits 0–15 the value. For example 0xE0050ABC gives channel 5 and value
                    // 2748. The 0x1F mask keeps the index within 0–31, the bounds of l_hkValues.
                    if ((l_val & 0xF0000000) == 0xE0000000)
                    {
                        int l_ch = (int)((l_val >> 16) & 0x1F);
                        l_hkValues[l_ch].Add((int)(l_val & 0xFFFF));
                    }
                    else
                    {
                        // Apart from this single tolerated pattern, every word not starting with
                        // 0xE is counted as an error and otherwise ignored.
                        if (l_val != 0xF0010000)
                        {
                            l_errCnt++;
                        }
                    }
                }
                catch (Exception e)
                {
                    l_go = false;
                    // Reaching the end of the file raises EndOfStreamException, which is the
                    // expected way out and is not reported; any other exception is printed before
                    // stopping.
                    if (!(e is EndOfStreamException))
                    {
                        Console.WriteLine("ERROR : IO access during DAQ read file : " + e.Message);
                    }
                }
            }
            l_fileIn.Close();

            Console.WriteLine("Nb words read = " + l_totWordNb);
            Console.WriteLine("Errors = " + l_errCnt);

            // The longest channel list sets the number of data rows.
            int l_maxRows = 0;
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                if (l_hkValues[l_i].Count > l_maxRows)
                {
                    l_maxRows = l_hkValues[l_i].Count;
                }
            }
            Console.WriteLine("Max rows = " + l_maxRows);

            // Row j holds the j-th sample of each channel; a channel with fewer samples leaves an
            // empty cell, so every row still has 32 fields.
            for (int l_j = 0; l_j < l_maxRows; l_j++)
            {
                l_tmpStr = "";
                string l_tmpFloatStr = "";
                for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
                {
                    if (l_j < l_hkValues[l_i].Count)
                    {
                        l_tmpStr = l_tmpStr + l_hkValues[l_i][l_j] + ";";
                        // Each sample is converted without an average, so Convert returns an
                        // absolute physical value, then formatted with that channel's format
                        // string. ToString with only a format uses the current culture's decimal
                        // separator.
                        l_tmpFloatStr = l_tmpFloatStr + Convert(l_i, l_hkValues[l_i][l_j], x_v2).ToString(x_v2 ? HkbChannelFormat_v2[l_i] : HkbChannelFormat[l_i]) + ";";
                    }
                    else
                    {
                        l_tmpStr = l_tmpStr + ";";
                        l_tmpFloatStr = l_tmpFloatStr + ";";
                    }
                }
                l_strSb.AppendLine(l_tmpStr);
                l_floatSb.AppendLine(l_tmpFloatStr);
            }

            l_tmpStr = "Raw Average;";
            string l_tmpFloatAvgStr = "Average;";
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                // Requires at least one sample after skipping, so Average, Min and Max never see
                // an empty sequence. A zero or negative skip count takes the else branch and uses
                // every sample.
                if (l_hkValues[l_i].Count > Math.Max(x_skipStatRowNb, 0))
                {
                    double l_avg = 0;
                    if (x_skipStatRowNb > 0)
                    {
                        // With 10 samples and a skip of 3, the array holds 7 values copied from
                        // index 3 onward.
                        int[] l_subValues = new int[l_hkValues[l_i].Count - x_skipStatRowNb];
                        l_hkValues[l_i].CopyTo(x_skipStatRowNb, l_subValues, 0, l_subValues.Length);
                        l_avg = l_subValues.Average();
                    }
                    else
                    {
                        l_avg = l_hkValues[l_i].Average();
                    }
                    // The raw average keeps decimals ("F3") because it is a mean of integer codes.
                    l_tmpStr = l_tmpStr + l_avg.ToString("F3") + ";";
                    l_tmpFloatAvgStr = l_tmpFloatAvgStr + Convert(l_i, l_avg, x_v2).ToString(x_v2 ? HkbChannelFormat_v2[l_i] : HkbChannelFormat[l_i]) + ";";
                }
                else
                {
                    l_tmpStr = l_tmpStr + ";";
                    l_tmpFloatAvgStr = l_tmpFloatAvgStr + ";";
                }
            }
            l_statsSb.AppendLine(l_tmpStr);

            l_tmpStr = "Raw Standard Dev.;";
            string l_tmpFloatStdStr = "Standard Dev;";
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                if (l_hkValues[l_i].Count > Math.Max(x_skipStatRowNb, 0))
                {
                    double l_avg = 0;
                    double l_std = 0;
                    if (x_skipStatRowNb > 0)
                    {
                        int[] l_subValues = new int[l_hkValues[l_i].Count - x_skipStatRowNb];
                        l_hkValues[l_i].CopyTo(x_skipStatRowNb, l_subValues, 0, l_subValues.Length);
                        l_avg = l_subValues.Average();
                        // Divides by the sample count rather than count minus one, giving the
                        // population standard deviation.
                        l_std = Math.Sqrt(l_subValues.Average(v => Math.Pow(v - l_avg, 2)));
                    }
                    else
                    {
                        l_avg = l_hkValues[l_i].Average();
                        l_std = Math.Sqrt(l_hkValues[l_i].Average(v => Math.Pow(v - l_avg, 2)));
                    }
                    l_tmpStr = l_tmpStr + l_std.ToString("F4") + ";";
                    // Passing the average makes Convert treat the value as a spread around that
                    // mean instead of an absolute reading. This row always uses "F4" regardless of
                    // the format tables.
                    l_tmpFloatStdStr = l_tmpFloatStdStr + Convert(l_i, l_std, x_v2, l_avg).ToString("F4") + ";";
                }
                else
                {
                    l_tmpStr = l_tmpStr + ";";
                    l_tmpFloatStdStr = l_tmpFloatStdStr + ";";
                }
            }
            l_statsSb.AppendLine(l_tmpStr);

            l_tmpStr = "Raw Min;";
            string l_tmpFloatMinStr = "Min;";
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                if (l_hkValues[l_i].Count > Math.Max(x_skipStatRowNb, 0))
                {
                    int l_min;
                    if (x_skipStatRowNb > 0)
                    {
                        int[] l_subValues = new int[l_hkValues[l_i].Count - x_skipStatRowNb];
                        l_hkValues[l_i].CopyTo(x_skipStatRowNb, l_subValues, 0, l_subValues.Length);
                        l_min = l_subValues.Min();
                    }
                    else
                    {
                        l_min = l_hkValues[l_i].Min();
                    }

                    // Raw minimum and maximum are integer codes, printed without decimals.
                    l_tmpStr = l_tmpStr + (l_min).ToString() + ";";
                    // No average is passed, so the minimum code is converted as an absolute
                    // reading.
                    l_tmpFloatMinStr = l_tmpFloatMinStr + Convert(l_i, l_min, x_v2).ToString(x_v2 ? HkbChannelFormat_v2[l_i] : HkbChannelFormat[l_i]) + ";";
                }
                else
                {
                    l_tmpStr = l_tmpStr + ";";
                    l_tmpFloatMinStr = l_tmpFloatMinStr + ";";
                }
            }
            l_statsSb.AppendLine(l_tmpStr);

            l_tmpStr = "Raw Max;";
            string l_tmpFloatMaxStr = "Max;";
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                if (l_hkValues[l_i].Count > Math.Max(x_skipStatRowNb, 0))
                {
                    int l_max;
                    if (x_skipStatRowNb > 0)
                    {
                        int[] l_subValues = new int[l_hkValues[l_i].Count - x_skipStatRowNb];
                        l_hkValues[l_i].CopyTo(x_skipStatRowNb, l_subValues, 0, l_subValues.Length);
                        l_max = l_subValues.Max();
                    }
                    else
                    {
                        l_max = l_hkValues[l_i].Max();
                    }

                    l_tmpStr = l_tmpStr + (l_max).ToString() + ";";
                    // Likewise the maximum code is converted as an absolute reading.
                    l_tmpFloatMaxStr = l_tmpFloatMaxStr + Convert(l_i, l_max, x_v2).ToString(x_v2 ? HkbChannelFormat_v2[l_i] : HkbChannelFormat[l_i]) + ";";
                }
                else
                {
                    l_tmpStr = l_tmpStr + ";";
                    l_tmpFloatMaxStr = l_tmpFloatMaxStr + ";";
                }
            }
            l_statsSb.AppendLine(l_tmpStr);

            l_tmpStr = "Raw Max-Min;";
            string l_tmpFloatMaxMinStr = "Max-Min;";
            for (int l_i = 0; l_i < (int)HouseKeepingChannel.NB_CHANNELS; l_i++)
            {
                if (l_hkValues[l_i].Count > Math.Max(x_skipStatRowNb, 0))
                {
                    int l_max, l_min;
                    double l_avg;
                    if (x_skipStatRowNb > 0)
                    {
                        int[] l_subValues = new int[l_hkValues[l_i].Count - x_skipStatRowNb];
                        l_hkValues[l_i].CopyTo(x_skipStatRowNb, l_subValues, 0, l_subValues.Length);
                        // The average is computed only so Convert can linearise the max-min spread
                        // around it.
                        l_avg = l_subValues.Average();
                        l_min = l_subValues.Min();
                        l_max = l_subValues.Max();
                    }
                    else
                    {
                        l_avg = l_hkValues[l_i].Average();
                        l_min = l_hkValues[l_i].Min();
                        l_max = l_hkValues[l_i].Max();
                    }

                    l_tmpStr = l_tmpStr + (l_max - l_min).ToString() + ";";
                    // The raw difference is converted as a spread, so nonlinear temperature
                    // channels use their local slope at the mean.
                    l_tmpFloatMaxMinStr = l_tmpFloatMaxMinStr + Convert(l_i, l_max - l_min, x_v2, l_avg).ToString(x_v2 ? HkbChannelFormat_v2[l_i] : HkbChannelFormat[l_i]) + ";";
                }
                else
                {
                    l_tmpStr = l_tmpStr + ";";
                    l_tmpFloatMaxMinStr = l_tmpFloatMaxMinStr + ";";
                }
            }
            l_statsSb.AppendLine(l_tmpStr);

            // The statistics file ends up as header, five raw rows, a blank line, then the five
            // converted rows in the same order.
            l_statsSb.AppendLine("");
            l_statsSb.AppendLine(l_tmpFloatAvgStr);
            l_statsSb.AppendLine(l_tmpFloatStdStr);
            l_statsSb.AppendLine(l_tmpFloatMinStr);
            l_statsSb.AppendLine(l_tmpFloatMaxStr);
            l_statsSb.AppendLine(l_tmpFloatMaxMinStr);

            // Any exception from building the path or writing lands in the catch; a failure
            // partway leaves the CSV files already written in place.
            try
            {
                // GetFileNameWithoutExtension strips one more extension from the given name, so an
                // input of "run.01" reads "run.01.daq" but writes "run.csv", "run_float.csv" and
                // "run_stats.csv".
                string l_fileOut = Path.Combine(Path.GetDirectoryName(x_fileIn), Path.GetFileNameWithoutExtension(x_fileIn));
                File.WriteAllText(l_fileOut + ".csv", l_strSb.ToString());
                File.WriteAllText(l_fileOut + "_float.csv", l_floatSb.ToString());
                File.WriteAllText(l_fileOut + "_stats.csv", l_statsSb.ToString());
            }
            catch
            {
                Console.WriteLine("ERROR : IO access during CSV write");
            }
        }

        /// <summary>
        /// Channel x_ch is cast to the enum of the chosen layout. With x_average at its default of
        /// -1, the result is an absolute value. With an average, nonlinear channels return x_val
        /// times their slope at the average, and offset-linear channels drop their offset. Raw
        /// averages are never negative, so -1 works as a "no average" marker.
        /// </summary>
        internal static double Convert(int x_ch, double x_val, bool x_v2, double x_average = -1)
        {
            double l_value;
            // Default scaling used by every channel that does not rescale: code 2048 gives 2048 ×
            // 2 / 4095 ≈ 1.0002.
            double l_vadc = x_val * 2 / 4095;

            if (x_v2)
            {
                switch ((HouseKeepingChannel_v2)x_ch)
                {
                    case HouseKeepingChannel_v2.HV_MPPC0:
                    case HouseKeepingChannel_v2.HV_MPPC1:
                    case HouseKeepingChannel_v2.HV_MPPC2:
                    case HouseKeepingChannel_v2.HV_MPPC3:
                    case HouseKeepingChannel_v2.HV_MPPC4:
                    case HouseKeepingChannel_v2.HV_MPPC5:
                    case HouseKeepingChannel_v2.HV_MPPC6:
                    case HouseKeepingChannel_v2.HV_MPPC7:
                        // The second layout's HV codes use a 3/65535 scale: code 32768 gives about
                        // 1.5000, and dividing by 0.02856 gives about 52.52.
                        l_vadc = x_val * 3 / 65535;
                        l_value = l_vadc / 0.02856;
                        break;

                    // Unlike the HV channels in this layout, the backup HV probe keeps the default
                    // 2/4095 scale.
                    case HouseKeepingChannel_v2.PROBE_BKP_HV:
                        l_value = l_vadc / 0.02856;
                        break;

                    case HouseKeepingChannel_v2.TEMP_MPPC0:
                    case HouseKeepingChannel_v2.TEMP_MPPC1:
                    case HouseKeepingChannel_v2.TEMP_MPPC2:
                    case HouseKeepingChannel_v2.TEMP_MPPC3:
                    case HouseKeepingChannel_v2.TEMP_MPPC4:
                    case HouseKeepingChannel_v2.TEMP_MPPC5:
                    case HouseKeepingChannel_v2.TEMP_MPPC6:
                    case HouseKeepingChannel_v2.TEMP_MPPC7:
                        // Temperature codes in this layout also use the 3/65535 scale, both here
                        // and in the average branch below.
                        l_vadc = x_val * 3 / 65535;
                        if (x_average != -1)
                        {
                            // Evaluates the temperature curve at the average plus and minus 0.01
                            // code so the central difference gives its slope around the mean.
                            double l_res_p = 1 / (Math.Log(0.3 * (3.3 / (((x_average + 0.01) * 3 / 65535)) - 1)) / 3435 + 1 / 298.15) - 273.15;
                            double l_res_m = 1 / (Math.Log(0.3 * (3.3 / (((x_average - 0.01) * 3 / 65535)) - 1)) / 3435 + 1 / 298.15) - 273.15;
                            // The slope, (T+ − T−) / 0.02 degrees per code, multiplies the raw
                            // spread in x_val, turning a code spread into a degree spread.
                            l_value = (l_res_p - l_res_m) / 0.01 / 2 * x_val;
                        }
                        else
                        {
                            // Inverts 1/T = ln(0.3·(3.3/V − 1))/3435 + 1/298.15 and subtracts
                            // 273.15 to get Celsius. When 0.3·(3.3/V − 1) equals 1, the log is
                            // zero and the result is exactly 25 °C.
                            l_value = 1 / (Math.Log(0.3 * (3.3 / l_vadc - 1)) / 3435 + 1 / 298.15) - 273.15;
                        }
                        break;

                    case HouseKeepingChannel_v2.FEB_TEMP0:
                    case HouseKeepingChannel_v2.FEB_TEMP1:
                        if (x_average != -1)
                        {
                            // Same central-difference slope as above, but on the default 2/4095
                            // scale.
                            double l_res_p = 1 / (Math.Log(0.3 * (3.3 / (((x_average + 0.01) * 2 / 4095)) - 1)) / 3435 + 1 / 298.15) - 273.15;
                            double l_res_m = 1 / (Math.Log(0.3 * (3.3 / (((x_average - 0.01) * 2 / 4095)) - 1)) / 3435 + 1 / 298.15) - 273.15;
                            l_value = (l_res_p - l_res_m) / 0.01 / 2 * x_val;
                        }
                        else
                        {
                            // With the default scale, V ≈ 0.7615 (code ≈ 1559) makes the log term
                            // zero and yields 25 °C.
                            l_value = 1 / (Math.Log(0.3 * (3.3 / l_vadc - 1)) / 3435 + 1 / 298.15) - 273.15;
                        }
                        break;

                    case HouseKeepingChannel_v2.TEMP_CITI0:
                    case HouseKeepingChannel_v2.TEMP_CITI1:
                    case HouseKeepingChannel_v2.TEMP_CITI2:
                    case HouseKeepingChannel_v2.TEMP_CITI3:
                    case HouseKeepingChannel_v2.TEMP_CITI4:
                    case HouseKeepingChannel_v2.TEMP_CITI5:
                    case HouseKeepingChannel_v2.TEMP_CITI6:
                    case HouseKeepingChannel_v2.TEMP_CITI7:
                        if (x_average != -1)
                        {
                            // For a spread, the offset drops out and only the 1/0.00325 scale
                            // applies, giving a positive magnitude although the absolute curve
                            // falls as voltage rises.
                            l_value = (l_vadc) / 0.00325;
                        }
                        else
                        {
                            // Linear curve: V = 1.25 (code ≈ 2559) gives 25 °C, and each 0.00325
                            // drop in voltage adds one degree.
                            l_value = (1.25 - (l_vadc)) / 0.00325 + 25;
                        }
                        break;

                    case HouseKeepingChannel_v2.PROBE_CURRENT_12V:
                        // Doubles the default-scaled voltage: code 2048 gives about 2.0004.
                        l_value = l_vadc * 2;
                        break;

                    case HouseKeepingChannel_v2.PROBE_CURRENT_FPGA:
                        // Code 2048 gives about 1.0002 / 0.2833 ≈ 3.53.
                        l_value = l_vadc / 0.2833;
                        break;

                    case HouseKeepingChannel_v2.FPGA_DIE_TEMP:
                        if (x_average != -1)
                        {
                            // Works on the raw code, not the scaled voltage, and drops the 265
                            // offset for a spread.
                            l_value = x_val * 693 / 1024;
                        }
                        else
                        {
                            // Code 420 gives 420 × 693 / 1024 ≈ 284.24, minus 265, about 19.24 °C.
                            l_value = x_val * 693 / 1024 - 265;
                        }
                        break;

                    case HouseKeepingChannel_v2.PMEZZA_TEMP_2V2:
                    case HouseKeepingChannel_v2.PMEZZA_TEMP_0V9:
                        if (x_average != -1)
                        {
                            // A spread uses only the 1/0.002 scale, with the 0.598 offset removed.
                            l_value = l_vadc / 0.002;
                        }
                        else
                        {
                            // V = 0.548 gives (0.598 − 0.548) / 0.002 = 25 °C.
                            l_value = (0.598 - l_vadc) / 0.002;
                        }
                        break;

                    default:
                        // Returns the input unchanged; in this layout every index 0–31 has its own
                        // case.
                        l_value = x_val;
                        break;
                }
            }
            else
            {
                // First layout; apart from the MPPC temperature term below, the formulas match the
                // second layout but all use the default 2/4095 scale.
                switch ((HouseKeepingChannel)x_ch)
                {
                    case HouseKeepingChannel.HV_MPPC0:
                    case HouseKeepingChannel.HV_MPPC1:
                    case HouseKeepingChannel.HV_MPPC2:
                    case HouseKeepingChannel.HV_MPPC3:
                    case HouseKeepingChannel.HV_MPPC4:
                    case HouseKeepingChannel.HV_MPPC5:
                    case HouseKeepingChannel.HV_MPPC6:
                    case HouseKeepingChannel.HV_MPPC7:
                    case HouseKeepingChannel.PROBE_BKP_HV:
                        // HV channels and the backup probe share one formula here: code 2048 gives
                        // about 35.02.
                        l_value = l_vadc / 0.02856;
                        break;

                    case HouseKeepingChannel.TEMP_MPPC0:
                    case HouseKeepingChannel.TEMP_MPPC1:
                    case HouseKeepingChannel.TEMP_MPPC2:
                    case HouseKeepingChannel.TEMP_MPPC3:
                    case HouseKeepingChannel.TEMP_MPPC4:
                    case HouseKeepingChannel.TEMP_MPPC5:
                    case HouseKeepingChannel.TEMP_MPPC6:
                    case HouseKeepingChannel.TEMP_MPPC7:
                        if (x_average != -1)
                        {
                            // Same central difference as the FEB channels, but the ratio inside
                            // the log has an extra 1/3 subtracted.
                            double l_res_p = 1 / (Math.Log(0.3 * (3.3 / (((x_average + 0.01) * 2 / 4095)) - 1 - (1.0 / 3.0))) / 3435 + 1 / 298.15) - 273.15;
                            double l_res_m = 1 / (Math.Log(0.3 * (3.3 / (((x_average - 0.01) * 2 / 4095)) - 1 - (1.0 / 3.0))) / 3435 + 1 / 298.15) - 273.15;
                            l_value = (l_res_p - l_res_m) / 0.01 / 2 * x_val;
                        }
                        else
                        {
                            // With the extra 1/3, the log term is zero at 3.3/V = 4.667, so V ≈
                            // 0.7071 (code ≈ 1448) gives 25 °C.
                            l_value = 1 / (Math.Log(0.3 * (3.3 / l_vadc - 1 - (1.0 / 3.0))) / 3435 + 1 / 298.15) - 273.15;
                        }
                        break;

                    case HouseKeepingChannel.FEB_TEMP0:
                    case HouseKeepingChannel.FEB_TEMP1:
                        if (x_average != -1)
                        {
                            double l_res_p = 1 / (Math.Log(0.3 * (3.3 / (((x_average + 0.01) * 2 / 4095)) - 1)) / 3435 + 1 / 298.15) - 273.15;
                            double l_res_m = 1 / (Math.Log(0.3 * (3.3 / (((x_average - 0.01) * 2 / 4095)) - 1)) / 3435 + 1 / 298.15) - 273.15;
                            l_value = (l_res_p - l_res_m) / 0.01 / 2 * x_val;
                        }
                        else
                        {
                            l_value = 1 / (Math.Log(0.3 * (3.3 / l_vadc - 1)) / 3435 + 1 / 298.15) - 273.15;
                        }
                        break;

                    case HouseKeepingChannel.TEMP_CITI0:
                    case HouseKeepingChannel.TEMP_CITI1:
                    case HouseKeepingChannel.TEMP_CITI2:
                    case HouseKeepingChannel.TEMP_CITI3:
                    case HouseKeepingChannel.TEMP_CITI4:
                    case HouseKeepingChannel.TEMP_CITI5:
                    case HouseKeepingChannel.TEMP_CITI6:
                    case HouseKeepingChannel.TEMP_CITI7:
                        if (x_average != -1)
                        {
                            l_value = (l_vadc) / 0.00325;
                        }
                        else
                        {
                            l_value = (1.25 - (l_vadc)) / 0.00325 + 25;
                        }
                        break;

                    case HouseKeepingChannel.MAX10_ADC_3V3:
                        // Uses the same doubling as the 12 V current probe.
                        l_value = l_vadc * 2;
                        break;

                    case HouseKeepingChannel.PROBE_CURRENT_12V:
                        l_value = l_vadc * 2;
                        break;

                    case HouseKeepingChannel.PROBE_CURRENT_FPGA:
                        l_value = l_vadc / 0.2833;
                        break;

                    case HouseKeepingChannel.FPGA_DIE_TEMP:
                        if (x_average != -1)
                        {
                            l_value = x_val * 693 / 1024;
                        }
                        else
                        {
                            l_value = x_val * 693 / 1024 - 265;
                        }
                        break;

                    default:
                        // Only the reserved index 21 reaches this branch, so its raw code passes
                        // through, matching its "0" format.
                        l_value = x_val;
                        break;
                }
            }

            return l_value;
        }
    }
}
