/*
 * Decodes a binary acquisition file of 32-bit words, read little-endian by BinaryReader, using one
 * state machine that expects each frame to hold five header words, a run of per-channel data words
 * and four trailer words. Each word read becomes one row of a semicolon-separated CSV built in
 * memory, and each inconsistency also adds a line to a separate error log and raises an error or
 * warning count. Header fields such as the data mode and the time-trigger masks are kept across
 * iterations and checked against the data and trailer words that follow. After a framing error,
 * words are skipped until the next header pattern.
 */
using System;
using System.IO;
using System.Text;

namespace DordeRa.LibScripting
{
    /// <summary>
    /// Holds only static decoding logic; the constants below are the frame markers that masked
    /// words are compared against.
    /// </summary>
    class FEEdata
    {
        /// <summary>
        /// Compared with bits 31..3 of a word, because the low three bits carry the data mode, so
        /// eight word values match.
        /// </summary>
        const UInt32 _HEADER = 0x81FFAAB8;
        /// <summary>
        /// Matched on all 32 bits as the last word of a frame.
        /// </summary>
        const UInt32 _TRAILER3 = 0x82FF3333;
        /// <summary>
        /// Compared with bits 31..7 of a word, so any value from 0x80 to 0xFF matches; bits 6..4
        /// and 3..0 then hold the data mode and the trigger ID.
        /// </summary>
        const UInt32 _TRAILER0 = 0x0000080;

        /// <summary>
        /// Appended after every cell, the last one included, so each CSV row ends with a separator.
        /// </summary>
        static string m_csvSeparator = ";";
        /// <summary>
        /// Member names double as the CSV header text and values index the per-row cell array;
        /// NbColumns is the cell count and is left out of the header.
        /// </summary>
        enum CsvColumns
        {
            HexWord = 0,
            Type = 1,
            DataMode = 2,
            AcquisitionCnt = 3,
            Deadtime = 4,
            Timestamp = 5,
            TriggerID = 6,
            TimeTriggers = 7,
            ChargeTriggers = 8,
            Asic = 9,
            Channel = 10,
            HG = 11,
            LG = 12,
            Remark = 13,
            NbColumns = 14
        }

        /// <summary>
        /// The name of the current state is written into each row's Type column. ERROR only ever
        /// appears as a next state and is turned into FIND_HEADER, which ignores words until one
        /// matches the header pattern.
        /// </summary>
        enum State
        {
            HEADER0 = 0,
            HEADER1,
            HEADER2,
            HEADER3,
            HEADER4,
            RAW_DATA,
            PED_DATA,
            TRAILER0,
            TRAILER1,
            TRAILER2,
            TRAILER3,
            ERROR,
            FIND_HEADER
        };

        /**
        * @brief Check DAQ integrity and extract data in text CSV format
        *
        * Read input FEE DAQ file, check FEE frame composition and alert user on any inconsistency.
        * FEE data are extracted in a CSV file for user analysis.
        */
        internal static UInt64 CheckAndExtractData(String x_daqFileIn,
                                                   String x_modFileOut, out string x_msg,
                                                   UInt64 x_nbWordToRead = 0, UInt64 x_startingWordToRead = 0)
        {
            // Errors count framing faults that force a resync; warnings count content mismatches
            // inside an otherwise well-formed frame.
            int l_iErrors = 0;
            int l_iWarnings = 0;

            State l_eState = State.HEADER0;
            // Index 0 and 1 are the two ASICs and bit n is channel n. Time-trigger masks come from
            // HEADER3/HEADER4; charge-trigger masks are OR-ed from RAW words and compared in
            // TRAILER1/TRAILER2.
            UInt32[] l_tTimeTriggerFlags = { 0, 0 };
            UInt32[] l_tChargeTriggerFlags = { 0, 0 };
            // Per-frame record of channels already seen and distinct-channel counts, cleared in
            // HEADER4; both counts reaching 32 ends the data section.
            UInt32[] l_tHitFlags = { 0, 0 };
            int[] l_tHitNb = { 0, 0 };

            // Values from the previous frame, kept so HEADER1 and HEADER2 can report increments;
            // l_bPrev stays false until the first HEADER1, so the first frame never warns about
            // its counter.
            int l_iAcqCnt = 0;
            int l_iDataMode = 0;
            int l_iDeadtime = 0;
            int l_iTimestamp = 0;
            bool l_bPrev = false;

            x_msg = "";

            // Add .csv file with FEE structure
            StringBuilder l_sbCsvContent = new StringBuilder();
            StringBuilder l_sbErrorContent = new StringBuilder();

            String l_csv = "";
            // Length - 1 drops the NbColumns name, leaving the 14 column names.
            for (int l_i = 0; l_i < Enum.GetNames(typeof(CsvColumns)).Length - 1; l_i++)
            {
                l_csv += (Enum.GetNames(typeof(CsvColumns))[l_i]) + m_csvSeparator;
            }
            l_sbCsvContent.AppendLine(l_csv);

            // Cells start as null, which concatenates as empty; after each row they are reset to
            // empty strings, which the Remark != "" checks depend on.
            String[] l_tCsvLine = new string[(int)CsvColumns.NbColumns];

            // Read input file
            UInt64 l_iNbWordRead = 0;

            // The extension is appended here, so callers pass the path without .daq; the outputs
            // get .csv and _err.csv on the same base name.
            if (!System.IO.File.Exists(x_daqFileIn + ".daq"))
            {
                x_msg = "DAQ file is not found";
                return 0;
            }

            // Integer division rounds down, so a 4002-byte file counts as 1000 words and its last
            // two bytes are never read.
            UInt64 l_iNbWord = (UInt64)new System.IO.FileInfo(x_daqFileIn + ".daq").Length / 4;
            UInt64 l_iNbWordToRead = l_iNbWord;

            // Both early exits return 0 with a message, so a caller has to look at the message as
            // well as the result.
            if (x_startingWordToRead >= l_iNbWord)
            {
                x_msg = "Starting word is greater than file size";
                return 0;
            }

            // FileShare.ReadWrite allows opening the file while another process still has it open
            // for writing.
            FileStream l_oInFile = System.IO.File.Open(x_daqFileIn + ".daq", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            // The counter starts at the starting word, so the counter, the end-marker test and the
            // Line= values in the error log are absolute word positions rather than counts from
            // the start.
            if (x_startingWordToRead > 0)
            {
                l_oInFile.Seek((long)x_startingWordToRead * 4, System.IO.SeekOrigin.Begin);
                l_iNbWordRead = x_startingWordToRead;
            }
            var l_oBinReader = new System.IO.BinaryReader(l_oInFile);

            // Example: a 1000-word file with start 100 and count 50 gives an end position of 150;
            // with count 950 the sum is not below 1000, so reading runs to the end of the file, as
            // it does for count 0.
            if ((x_nbWordToRead > 0) && ((x_nbWordToRead + x_startingWordToRead) < l_iNbWord))
            {
                l_iNbWordToRead = x_nbWordToRead + x_startingWordToRead;
            }

            bool l_bException = false;
            // With a count of 0 the loop stops only at the end marker, at end of stream or on
            // another exception.
            while ((!l_bException) && ((l_iNbWordRead < l_iNbWordToRead) || (x_nbWordToRead == 0)))
            {
                // Defaults to staying in the current state; cases set it only when they move on or
                // flag an error.
                State l_eNextState = l_eState;
                try
                {
                    UInt32 l_iData = l_oBinReader.ReadUInt32();
                    l_iNbWordRead++;

                    l_tCsvLine[(int)CsvColumns.HexWord] = string.Format("0x{0:X8}", l_iData);

                    // Check for last data of run
                    if (l_iNbWordRead == l_iNbWord)
                    {
                        // The file's last word is compared with the end marker instead of being
                        // decoded, and reading stops here whatever its value.
                        if (l_iData != 0xCAFEDECA)
                        {
                            l_tCsvLine[(int)CsvColumns.Remark] = "Error: Wrong End Of DAQ word";
                            l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Wrong End Of DAQ word", l_iNbWordRead, l_iData));
                        }
                        break;
                    }

                    if ((l_eState == State.RAW_DATA) || (l_eState == State.PED_DATA))
                    {
                        // A word whose bits 31..7 match the trailer pattern ends the data section
                        // before 32 hits per ASIC are reached, and the switch handles it as
                        // TRAILER0. A RAW word for ASIC 0, channel 0, with HG from 128 to 255 and
                        // every other field zero also falls in this range.
                        if ((l_iData & 0xFFFFFF80) == _TRAILER0)
                        {
                            l_eState = State.TRAILER0;
                        }
                    }

                    switch (l_eState)
                    {
                        case State.HEADER0:
                        case State.FIND_HEADER:
                            // In FIND_HEADER a match resumes decoding at HEADER1, the same as from
                            // HEADER0.
                            if ((l_iData & 0xFFFFFFF8) == _HEADER)
                            {
                                l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            }
                            else
                            {
                                // While resyncing, words that don't match are skipped without
                                // counting and still get a CSV row holding only their hex value;
                                // in HEADER0 they are an error.
                                if (l_eState == State.FIND_HEADER)
                                {
                                    break;
                                }
                                else
                                {
                                    l_eNextState = State.ERROR;
                                    l_tCsvLine[(int)CsvColumns.Remark] = "Error: Wrong HEADER0[31..7], wait until next header 0";
                                    l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Wrong HEADER0[31..7]", l_iNbWordRead, l_iData, l_iAcqCnt));
                                    break;
                                }
                            }
                            // Example: 0x81FFAABD gives data mode 5; bit 0 is set, so HEADER4
                            // selects PED_DATA.
                            l_iDataMode = (byte)(l_iData & 7);
                            l_tCsvLine[(int)CsvColumns.DataMode] = string.Format("0x{0:X1}", l_iDataMode);

                            l_eNextState = State.HEADER1;
                            break;

                        case State.HEADER1:
                            l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            // The low 16 bits are the acquisition counter and the high 16 bits the
                            // deadtime value.
                            Int32 l_iVal = ((Int32)l_iData & 0xFFFF);
                            l_tCsvLine[(int)CsvColumns.AcquisitionCnt] = string.Format("{0}", l_iVal);
                            // The counter must be the previous value + 1 modulo 65536, so 0xFFFF
                            // followed by 0 passes; a mismatch only warns and the frame continues.
                            if ((l_iVal != ((l_iAcqCnt + 1) & 0xFFFF)) && l_bPrev)
                            {
                                l_tCsvLine[(int)CsvColumns.Remark] = "Warning: ACQ counter ++";
                                l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};HEADER1 ACQ counter++:Prev={3}, Current={4}", l_iNbWordRead, l_iData, l_iAcqCnt, l_iAcqCnt, l_iVal));
                                l_iWarnings++;
                            }
                            l_bPrev = true;
                            l_iAcqCnt = l_iVal;
                            l_iVal = ((Int32)l_iData >> 16) & 0xFFFF;
                            if (l_tCsvLine[(int)CsvColumns.Remark] != "") l_tCsvLine[(int)CsvColumns.Remark] += ", ";
                            // The increment is a plain difference from the previous frame's value
                            // (0 before the first frame), so it is negative after the 16-bit value
                            // wraps.
                            l_tCsvLine[(int)CsvColumns.Remark] += string.Format("Deatime inc: {0}", l_iVal - l_iDeadtime);
                            l_iDeadtime = l_iVal;
                            l_tCsvLine[(int)CsvColumns.Deadtime] = string.Format("{0}", l_iDeadtime);
                            // Float division does not throw, so an acquisition counter of 0 prints
                            // Infinity or NaN.
                            l_tCsvLine[(int)CsvColumns.Remark] += ", " + string.Format("Av. Deatime: {0:0.00}", ((float)l_iDeadtime / (float)l_iAcqCnt));
                            l_eNextState = State.HEADER2;
                            break;

                        case State.HEADER2:
                            l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            // Bits 31 and 30 must both be set; the remaining 30 bits are the
                            // timestamp, and its increment goes into the Remark cell, which is
                            // empty after the reset.
                            if ((l_iData & 0xC0000000) != 0xC0000000)
                            {
                                l_eNextState = State.ERROR;
                                l_tCsvLine[(int)CsvColumns.Remark] = "Error: Wrong HEADER2[31..30], wait until next header 0";
                                l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Wrong HEADER2[31..30]", l_iNbWordRead, l_iData, l_iAcqCnt));
                            }
                            else
                            {
                                l_iVal = ((Int32)l_iData & 0x3FFFFFFF);
                                l_tCsvLine[(int)CsvColumns.Remark] += string.Format("Timestamp inc: {0}", l_iVal - l_iTimestamp);
                                l_iTimestamp = l_iVal;
                                l_tCsvLine[(int)CsvColumns.Timestamp] = string.Format("{0}", l_iTimestamp);
                                l_eNextState = State.HEADER3;
                            }
                            break;

                        case State.HEADER3:
                            l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            // Bit n of this mask is the time-trigger flag of channel n on ASIC 0
                            // (HEADER4 holds ASIC 1), and RAW words are checked against it.
                            l_tTimeTriggerFlags[0] = l_iData & 0xFFFFFFFF;
                            l_tCsvLine[(int)CsvColumns.TimeTriggers] = string.Format("0x{0:X8}", l_tTimeTriggerFlags[0]);
                            l_tCsvLine[(int)CsvColumns.Asic] = "0";
                            l_tCsvLine[(int)CsvColumns.Channel] = "31..0";
                            l_eNextState = State.HEADER4;
                            break;

                        case State.HEADER4:
                            l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            l_tTimeTriggerFlags[1] = l_iData & 0xFFFFFFFF;
                            l_tCsvLine[(int)CsvColumns.TimeTriggers] = string.Format("0x{0:X8}", l_tTimeTriggerFlags[1]);
                            l_tCsvLine[(int)CsvColumns.Asic] = "1";
                            l_tCsvLine[(int)CsvColumns.Channel] = "31..0";
                            // Data mode bit 0 set selects pedestal words and clear selects raw
                            // words; the per-frame hit and charge-trigger tracking is cleared
                            // here, before the first data word.
                            if ((l_iDataMode & 1) == 1)
                            {
                                l_eNextState = State.PED_DATA;
                            }
                            else
                            {
                                l_eNextState = State.RAW_DATA;
                            }
                            l_tHitFlags[0] = 0;
                            l_tHitFlags[1] = 0;
                            l_tHitNb[0] = 0;
                            l_tHitNb[1] = 0;
                            l_tChargeTriggerFlags[0] = 0;
                            l_tChargeTriggerFlags[1] = 0;
                            break;

                        case State.RAW_DATA:
                            {
                                l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                                // Raw layout: HG in bits 11..0, charge trigger in bit 12, LG in
                                // bits 24..13, time trigger in bit 25, channel in bits 30..26,
                                // ASIC in bit 31. Example: 0x8A001234 gives ASIC 1, channel 2,
                                // time trigger 1, LG 0, charge trigger 1, HG 564.
                                l_tCsvLine[(int)CsvColumns.HG] = string.Format("{0}", l_iData & 0xFFF);
                                l_tCsvLine[(int)CsvColumns.LG] = string.Format("{0}", (l_iData >> 13) & 0xFFF);

                                // Shifting the signed value right by 31 gives 0 or -1, and & 1
                                // turns that into 0 or 1.
                                int l_iAsic = ((Int32)l_iData >> 31) & 1;
                                int l_iChannel = ((Int32)l_iData >> 26) & 0x1F;
                                l_tCsvLine[(int)CsvColumns.Asic] = string.Format("{0}", l_iAsic);
                                l_tCsvLine[(int)CsvColumns.Channel] = string.Format("{0}", l_iChannel);
                                int l_iMask = (1 << l_iChannel);
                                // A repeated channel only warns and is not counted again, so the
                                // end test needs 32 distinct channels on each ASIC.
                                if ((l_tHitFlags[l_iAsic] & (uint)l_iMask) == (uint)l_iMask)
                                {
                                    l_tCsvLine[(int)CsvColumns.Remark] = "Warning: Channel already been hit";
                                    l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Channel already been hit:CH={3};RAW", l_iNbWordRead, l_iData, l_iAcqCnt, l_iChannel));
                                    l_iWarnings++;
                                }
                                else
                                {
                                    l_tHitNb[l_iAsic]++;
                                }
                                l_tHitFlags[l_iAsic] |= (uint)l_iMask;


                                // Charge-trigger bits are OR-ed per channel into the ASIC mask,
                                // which TRAILER1 and TRAILER2 compare against.
                                if (((l_iData >> 12) & 1) == 1)
                                {
                                    l_tChargeTriggerFlags[l_iAsic] |= (uint)l_iMask;
                                    l_tCsvLine[(int)CsvColumns.ChargeTriggers] = "1";
                                }
                                else
                                {
                                    l_tCsvLine[(int)CsvColumns.ChargeTriggers] = "0";
                                }

                                l_iVal = ((Int32)l_iData >> 25) & 1;
                                l_tCsvLine[(int)CsvColumns.TimeTriggers] = (l_iVal == 1) ? "1" : "0";
                                // Warns when the word's time-trigger bit and the header bit for
                                // the same channel differ, in either direction.
                                if ((((int)(l_tTimeTriggerFlags[l_iAsic] >> l_iChannel)) & 1) != l_iVal)
                                {
                                    if (l_tCsvLine[(int)CsvColumns.Remark] != "") l_tCsvLine[(int)CsvColumns.Remark] += ", ";
                                    l_tCsvLine[(int)CsvColumns.Remark] += "Warning: Time Trigger bit found in RAW data not set in Header";
                                    l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Time Trigger bit found in RAW data not set in Header:CH={3};RAW", l_iNbWordRead, l_iData, l_iAcqCnt, l_iChannel));
                                    l_iWarnings++;
                                }

                                // After all 64 channels are hit, the next word is handled as
                                // TRAILER0 and must match its pattern, or it is an error.
                                if ((l_tHitNb[0] == 32) && (l_tHitNb[1] == 32))
                                {
                                    l_eNextState = State.TRAILER0;
                                    break;
                                }
                                break;
                            }

                        case State.PED_DATA:
                            {
                                l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                                // Pedestal values are 13-bit two's complement: bit 12 is the sign,
                                // and OR-ing 0xF000 extends it to 16 bits. Example: 0x1FFF becomes
                                // -1, 0x1000 becomes -4096, 0x0FFF stays 4095.
                                UInt16 l_uAdc = (UInt16)(l_iData & 0x1FFF);
                                if ((l_uAdc & 0x1000) == 0x1000)
                                {
                                    l_uAdc |= 0xF000;
                                }
                                l_tCsvLine[(int)CsvColumns.HG] = string.Format("{0}", (Int16)l_uAdc);
                                // LG takes bits 25..13, so in this mode bit 25 belongs to LG and
                                // no trigger bits are read.
                                l_uAdc = (UInt16)((l_iData >> 13) & 0x1FFF);
                                if ((l_uAdc & 0x1000) == 0x1000)
                                {
                                    l_uAdc |= 0xF000;
                                }
                                l_tCsvLine[(int)CsvColumns.LG] = string.Format("{0}", (Int16)l_uAdc);

                                int l_iAsic = ((Int32)l_iData >> 31) & 1;
                                int l_iChannel = ((Int32)l_iData >> 26) & 0x1F;
                                l_tCsvLine[(int)CsvColumns.Asic] = string.Format("{0}", l_iAsic);
                                l_tCsvLine[(int)CsvColumns.Channel] = string.Format("{0}", l_iChannel);
                                int l_iMask = (1 << l_iChannel);
                                if ((l_tHitFlags[l_iAsic] & (uint)l_iMask) == (uint)l_iMask)
                                {
                                    l_tCsvLine[(int)CsvColumns.Remark] = "Warning: Channel already been hit";
                                    l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Channel already been hit:CH={3};PED", l_iNbWordRead, l_iData, l_iAcqCnt, l_iChannel));
                                    l_iWarnings++;
                                }
                                else
                                {
                                    l_tHitNb[l_iAsic]++;
                                }
                                l_tHitFlags[l_iAsic] |= (uint)l_iMask;

                                if ((l_tHitNb[0] == 32) && (l_tHitNb[1] == 32))
                                {
                                    l_eNextState = State.TRAILER0;
                                    break;
                                }
                                break;
                            }

                        case State.TRAILER0:
                            {
                                if ((l_iData & 0xFFFFFF80) == _TRAILER0)
                                {
                                    l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                                }
                                else
                                {
                                    l_eNextState = State.ERROR;
                                    l_tCsvLine[(int)CsvColumns.Remark] = "Error: Wrong TRAILER0[31..7], wait until next header 0";
                                    l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Wrong TRAILER0[31..7]", l_iNbWordRead, l_iData, l_iAcqCnt));
                                    break;
                                }
                                // Frame summary: the TimeTriggers and ChargeTriggers cells are
                                // reused here for the ASIC 0 and ASIC 1 hit masks.
                                l_tCsvLine[(int)CsvColumns.Channel] = string.Format("Hits Nb A0:{0}, A1:{1}", l_tHitNb[0], l_tHitNb[1]);
                                l_tCsvLine[(int)CsvColumns.TimeTriggers] = string.Format("Hits A0:{0:X8}", l_tHitFlags[0]);
                                l_tCsvLine[(int)CsvColumns.ChargeTriggers] = string.Format("Hits A1:{0:X8}", l_tHitFlags[1]);
                                // Bits 6..4 must repeat the header's data mode, and bits 3..0 are
                                // written as the trigger ID. Example: 0xA3 gives mode 2 and
                                // trigger ID 3.
                                l_iVal = ((Int32)l_iData >> 4) & 7;
                                if (l_iVal != l_iDataMode)
                                {
                                    l_tCsvLine[(int)CsvColumns.Remark] = "Warning: Data Mode differs from mode set in HEADER";
                                    l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Data Mode differs from mode set in HEADER:Prev={3}, Current={4}", l_iNbWordRead, l_iData, l_iAcqCnt, l_iDataMode, l_iVal));
                                    l_iWarnings++;
                                }
                                l_tCsvLine[(int)CsvColumns.DataMode] = string.Format("0x{0:X1}", l_iVal);
                                l_tCsvLine[(int)CsvColumns.TriggerID] = string.Format("0x{0:X1}", l_iData & 0xF);
                                l_eNextState = State.TRAILER1;
                                break;
                            }

                        case State.TRAILER1:
                            l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            l_tCsvLine[(int)CsvColumns.Asic] = "0";
                            // The whole word is the ASIC 0 charge-trigger mask; it is compared
                            // only in raw mode, because pedestal words supply no charge-trigger
                            // bits and the mask stays 0.
                            l_iVal = ((Int32)l_iData & -1);
                            l_tCsvLine[(int)CsvColumns.ChargeTriggers] = string.Format("0x{0:X8}", l_iVal);
                            if (((l_iDataMode & 1) == 0) && ((uint)l_iVal != (l_tChargeTriggerFlags[0])))
                            {
                                l_tCsvLine[(int)CsvColumns.Remark] = "Warning: Charge Trigger(s) found in RAW data not set in TRAILER";
                                l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Charge Trigger(s) found in RAW data not set in TRAILER:Prev={3:X8}, Current={4:X8}", l_iNbWordRead, l_iData, l_iAcqCnt, l_tChargeTriggerFlags[0], l_iVal));
                                l_iWarnings++;
                            }
                            l_tCsvLine[(int)CsvColumns.Channel] = "31..0";
                            l_eNextState = State.TRAILER2;
                            break;

                        case State.TRAILER2:
                            l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            l_tCsvLine[(int)CsvColumns.Asic] = "1";
                            // Same check as TRAILER1, for ASIC 1.
                            l_iVal = ((Int32)l_iData & -1);
                            l_tCsvLine[(int)CsvColumns.ChargeTriggers] = string.Format("0x{0:X8}", l_iData);
                            if (((l_iDataMode & 1) == 0) && ((uint)l_iVal != l_tChargeTriggerFlags[1]))
                            {
                                l_tCsvLine[(int)CsvColumns.Remark] = "Warning: Charge Trigger(s) found in RAW data not set in TRAILER";
                                l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2};Charge Trigger(s) found in RAW data not set in TRAILER:Prev={3:X8}, Current={4:X8}", l_iNbWordRead, l_iData, l_iAcqCnt, l_tChargeTriggerFlags[1], l_iVal));
                                l_iWarnings++;
                            }
                            l_tCsvLine[(int)CsvColumns.Channel] = "31..0";
                            l_eNextState = State.TRAILER3;
                            break;

                        case State.TRAILER3:
                            // Only an exact match closes the frame and returns to HEADER0.
                            if ((l_iData & 0xFFFFFFFF) == _TRAILER3)
                            {
                                l_tCsvLine[(int)CsvColumns.Type] = l_eState.ToString();
                            }
                            else
                            {
                                l_eNextState = State.ERROR;
                                l_tCsvLine[(int)CsvColumns.Remark] = "Error: Wrong TRAILER3, wait until next header 0";
                                l_sbErrorContent.AppendLine(string.Format("Line={0};Word=0x{1:X8};Acq#:{2}Wrong TRAILER3", l_iNbWordRead, l_iData, l_iAcqCnt));
                                break;
                            }
                            l_eNextState = State.HEADER0;
                            break;

                        default:
                            l_eNextState = State.ERROR;
                            break;
                    }

                    // Each framing error counts once and sends decoding to FIND_HEADER, so the
                    // rest of that frame is skipped until a header pattern appears.
                    if (l_eNextState == State.ERROR)
                    {
                        l_iErrors++;
                        l_eState = State.FIND_HEADER;
                    }
                    else
                    {
                        l_eState = l_eNextState;
                    }

                    // One row is written per word read, skipped words included, and the cells are
                    // cleared for the next word.
                    l_csv = "";
                    for (Int32 l_i = 0; l_i < (Int32)CsvColumns.NbColumns; l_i++)
                    {
                        l_csv += (l_tCsvLine[l_i]) + m_csvSeparator;
                        l_tCsvLine[l_i] = "";
                    }
                    l_sbCsvContent.AppendLine(l_csv);
                }
                catch (Exception l_oException)
                {
                    // Any exception stops reading; reaching the end of the stream sets no message,
                    // while other failures do.
                    l_bException = true;
                    if (!(l_oException is EndOfStreamException))
                    {
                        x_msg = "ERROR : IO access during DAQ read file : " + l_oException.Message;
                    }
                }
            }

            // Closing the BinaryReader also closes the FileStream under it.
            l_oBinReader.Close();

            // Write CSV file
            try
            {
                // Any earlier read error is kept, and the issue summary is added after it on a new
                // line; a failure in either write replaces the whole message.
                // LibScripting.CheckAndExtractFEEData returns -1 whenever the message is
                // non-empty, so detected issues count as failure there too.
                File.WriteAllText(x_daqFileIn + ".csv", l_sbCsvContent.ToString());
                if ((l_iErrors > 0) || (l_iWarnings > 0))
                {
                    x_msg += (x_msg != "" ? "\n" : "") + string.Format("Issues detected : Decoding errors = {0}, Decoded warnings = {1}", l_iErrors, l_iWarnings);
                }
                File.WriteAllText(x_daqFileIn + "_err.csv", l_sbErrorContent.ToString());
            }
            catch
            {
                x_msg = "ERROR : IO access during CSV write";
            }

            // Returns the absolute position after the last word read, not the number of words read
            // from the start.
            return l_iNbWordRead;
        }
    }
}
