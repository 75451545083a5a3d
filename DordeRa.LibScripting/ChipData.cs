/*
 * Decodes a binary .chip file one bit at a time through a state machine and writes a readable
 * trace to a .txt file with the same base name. ExtractToText reads bytes with a BinaryReader and
 * turns each byte into an 8-character, most-significant-bit-first string of '0' and '1'. Each bit
 * then drives a switch on DecodingState. Two BinaryRegister instances share the work: anchor sees
 * every bit and watches for a 48-zero trailer, while shift gathers the bits of the current field
 * and is reset at field boundaries. Counters for super column, super pixel, pixel and TDC
 * positions track where the decoder is in a frame. Mismatches send the decoder to appZeros to
 * resynchronise, and error and event totals are printed to the console at the end.
 */
using System;
using System.IO;
using System.Linq;

namespace DordeRa.LibScripting
{
  /// <summary>
  /// Class holding data decoded from .chip files
  /// </summary>
  class ChipData
  {
    /// <summary>
    /// String holding the read byte from FIFO
    /// </summary>
    string m_byte = "00000000";
    /// <summary>
    /// Internal counter of total number of bits read
    /// </summary>
    int m_nbRead = 0;
    /// <summary>     
    /// Holds the current bit to decode
    /// </summary>
    char m_bit;

    /// <summary>
    /// Enumeration of decocing state during .chip decoding
    /// </summary>
    enum DecodingState
    {
      /// <summary>
      /// In appZeros the decoder drops bits until 48 consecutive zeros arrive. It is entered after
      /// a super column or pause ADC mismatch and after the super column with numberSc 12. The
      /// numeric values of the members are not used by the decoder itself.
      /// </summary>
      appZeros = 0,
      dataStart = 1,
      dataArrivalCntr = 2,
      scStart = 3,
      valuePauseADC = 4,
      columnID = 5,
      scDataHeader = 6,
      cHit = 7,
      pauseADC = 8,
      spFlag = 9,
      pixelData = 10,
      tdcID1 = 11,
      tdcChFlag = 12,
      tdcHitFlag = 13,
      tdcID2 = 14,
      endOfScFlag = 15,
      NbColumns = 16
    }

    /// <summary>
    /// Internal class to hold binary data right aligned
    /// </summary>
    class BinaryRegister
    {
      /// <summary>
      /// Each slot holds '0', '1' or 'z' for a slot not set since the last Reset. The last element
      /// is the newest bit, so fields read right-aligned.
      /// </summary>
      public char[] Value { get; private set; }

      /// <summary>
      /// Contructor 
      /// </summary>
      /// <param name="x_nb">Size of the array (int), default value = 48</param>
      public BinaryRegister(int x_nb = 48)
      {
        // Reset fills every slot with 'z', so CheckSize can later tell how many bits were
        // appended.
        Value = new char[x_nb];
        Reset();
      }

      /// <summary>
      /// Function to add a bit to the register
      /// </summary>
      /// <param name="x_bit">The bit to add ('0' or '1') (char)</param>
      public void Append(char x_bit)
      {
        // Shifts left by one and drops the oldest bit at index 0, which costs a copy of the whole
        // array for each bit.
        for (int i = 0; i < Value.Length - 1; i++)
        {
          Value[i] = Value[i + 1];
        }
        Value[Value.Length - 1] = x_bit;
      }

      /// <summary>
      /// Function to compare the binary register to a string
      /// </summary>
      /// <param name="x_compareWord">The string (string)</param>
      /// <returns>True is equal, darse otherwise</returns>
      public bool Compare(string x_compareWord)
      {
        // Only the last x_compareWord.Length slots are checked. A 'z' never equals '0' or '1', so
        // a register holding fewer appended bits than the word length cannot match. A word longer
        // than the register gives a negative index and throws.
        for (int i = Value.Length - x_compareWord.Length; i < Value.Length; i++)
        {
          // Maps register index to word index. With a length of 48 and the word "101", slots 45,
          // 46 and 47 compare against word positions 0, 1 and 2.
          if (Value[i] != x_compareWord[i + x_compareWord.Length - Value.Length])
          {
            return false;
          }
        }
        return true;
      }

      /// <summary>
      /// Function to check if x number of bit in array have been set since the last reset (any bit position not set is reprrsented by 'z')
      /// </summary>
      /// <param name="x_wordSize">Wordsize to check (int)</param>
      /// <returns>True if posdition numbers have been set, False otherwise</returns>
      public bool CheckSize(int x_wordSize)
      {
        // After Reset, k appends fill exactly the last k slots. CheckSize(7) therefore first
        // becomes true on the seventh bit of a field.
        for (int i = Value.Length - x_wordSize; i < Value.Length; i++)
        {
          if (Value[i] == 'z')
          {
            return false;
          }
        }
        return true;
      }

      /// <summary>
      /// Function to reset the binary register
      /// </summary>
      public void Reset()
      {
        for (int i = 0; i < Value.Length; i++)
        {
          Value[i] = 'z';
        }
      }

      /// <summary>
      /// Function to extract number of chars from the 'right' in the binary register
      /// </summary>
      /// <param name="x_nbChar">Number of chars to extract (int)</param>
      /// <returns>An string containing required bits</returns>
      public string Right(int x_nbChar)
      {
        // Callers use this only after CheckSize for the same width, so the returned string
        // contains no 'z'. A count larger than the array throws ArgumentOutOfRangeException.
        return new string(Value, Value.Length - x_nbChar, x_nbChar);
      }
    }

    /// <summary>
    /// Function to decode .chip file
    /// </summary>
    /// <param name="x_fileName">Filename of the file to decode (string), without extension</param>
    /// <param name="x_msg">A message for the error (string) (out parameter)</param>
    /// <param name="x_debug">Debug flag (bool)</param>
    /// <returns>Number of bits read</returns>
    internal int ExtractToText(string x_fileName, out string x_msg, bool x_debug = false)
    {
      // x_msg stays empty when the file is decoded up to a normal end of stream.
      x_msg = "";
      m_nbRead = 0;
      string outFile = x_fileName + ".txt";

      // The loop has no explicit end test on the data. Decoding stops when ReadByte throws at end
      // of stream and control leaves the try block.
      bool read = true;
      // Initialise counters and flags
      DecodingState state = DecodingState.dataStart;
      // The position counters start at -1 so that the first increment yields index 0.
      int numberSc = -1;
      int mismatchScCptr = 0;
      // shift is reset when a field starts or ends. anchor is reset only by a trailer or by
      // leaving appZeros, so it spans field boundaries.
      BinaryRegister shift = new BinaryRegister();
      BinaryRegister anchor = new BinaryRegister();
      int sp = -1;
      int pix = -1;
      int tdc = -1;
      int pauseADC = 0;
      int nbEvent = 0;
      int pauseADCToDecode = 0;
      int pauseADCError = 0;
      int unexpectedTrailer = 0;
      // Forty-eight zeros equals the register width, so Compare against this string checks the
      // whole register.
      string zeros = string.Concat(Enumerable.Repeat("0", 48));

      //Open files
      using (BinaryReader chip = new BinaryReader(File.Open(x_fileName + ".chip", FileMode.Open, FileAccess.Read)))
      {
        using (StreamWriter myfile = new StreamWriter(outFile))
        {
          try
          {
            while (read)
            {
              //Load byte
              m_byte = Convert.ToString(chip.ReadByte(), 2).PadLeft(8, '0');
              //Decode the byte bit per bit
              for (int i = 0; i < m_byte.Length; i++)
              {
                // m_nbRead counts every bit consumed, including bits dropped while
                // resynchronising.
                m_bit = m_byte[i];
                m_nbRead++;
                // While waiting in dataStart, the start bit '1' is not echoed inline. It is
                // written instead on its own line, followed by the dataArrivalCntr label.
                if (state != DecodingState.dataStart || m_bit != '1')
                {
                  myfile.Write(m_bit);
                }
                anchor.Append(m_bit);
                // The trailer check runs before the switch, so 48 zeros end any field in progress.
                // appZeros is excluded because that state looks for the same 48 zeros itself.
                // After a trailer the decoder waits in dataStart rather than appZeros.
                if (anchor.Compare(zeros) && state != DecodingState.appZeros)
                {
                  anchor.Reset();
                  shift.Reset();
                  myfile.WriteLine("\nError : unexpected trailer detected");
                  unexpectedTrailer++;
                  state = DecodingState.dataStart;
                  pauseADC = 0;
                  pix = -1;
                  sp = -1;
                  numberSc = -1;
                  tdc = -1;
                  // continue skips the switch, so the 48th zero is not also treated as a field
                  // bit.
                  continue;
                }
                switch (state)
                {
                  case DecodingState.appZeros:
                    shift.Append(m_bit);
                    // shift is not reset here on a '1'. Any '1' stays inside the 48-bit window and
                    // delays the match until 48 later zeros have pushed it out.
                    if (shift.Compare(zeros))
                    {
                      shift.Reset();
                      anchor.Reset();
                      state = DecodingState.dataStart;
                    }
                    break;
                  case DecodingState.dataStart:
                    if (m_bit == '1')
                    {
                      state = DecodingState.dataArrivalCntr;
                      myfile.WriteLine("\n1\ndataArrivalCntr");
                    }
                    break;
                  case DecodingState.dataArrivalCntr:
                    shift.Append(m_bit);
                    if (shift.CheckSize(7))
                    {
                      // The seven bits are read most significant first, so "0000101" gives an
                      // arrival counter of 5.
                      int arrivalCounter = Convert.ToInt32(shift.Right(7), 2);
                      myfile.Write("(" + arrivalCounter.ToString() + ")");
                      shift.Reset();
                      state = DecodingState.scStart;
                      myfile.WriteLine("\nscStart");
                    }
                    break;
                  case DecodingState.scStart:
                    if (m_bit == '1')
                    {
                      // numberSc is the super column index within an event. Reaching 0 means a new
                      // event has started.
                      numberSc++; //Increment super column number
                      if (numberSc == 0)
                        nbEvent++; //Increment read event counter if first SC
                      state = DecodingState.valuePauseADC;
                      shift.Reset();
                      myfile.WriteLine("\nvaluePauseADC");
                    }
                    break;
                  case DecodingState.valuePauseADC:
                    shift.Append(m_bit);
                    if (shift.CheckSize(3))
                    {
                      // This 3-bit value, from 0 to 7, sets how many zeros each later pauseADC
                      // state must count.
                      int readPauseAdc = Convert.ToInt32(shift.Right(3), 2);
                      myfile.WriteLine("(" + readPauseAdc.ToString() + ")");
                      pauseADCToDecode = readPauseAdc;
                      shift.Reset();
                      state = DecodingState.columnID;
                      myfile.WriteLine("\ncolumnID");
                    }
                    break;
                  case DecodingState.columnID:
                    shift.Append(m_bit);
                    if (shift.CheckSize(4))
                    {
                      int readID = Convert.ToInt32(shift.Right(4), 2);
                      myfile.Write("(" + readID.ToString() + ")");
                      // The column ID read must equal the running super column index, so the third
                      // super column must carry ID 2.
                      if (readID != numberSc)
                      {
                        myfile.WriteLine("\nSuper column mismatch read " + readID.ToString() + " but should be " + numberSc.ToString());
                        mismatchScCptr++; //Increment error counter
                        shift.Reset();
                        state = DecodingState.appZeros;
                        myfile.WriteLine("\n\nappZeros");
                        numberSc = -1;

                      }
                      else
                      {
                        shift.Reset();
                        state = DecodingState.scDataHeader;
                        myfile.WriteLine("\nscDataHeader");
                      }
                    }
                    break;
                  case DecodingState.scDataHeader:
                    shift.Append(m_bit);
                    // The header can take any number of bits. The state only advances once the
                    // last three bits are "101", and at least three bits are needed because of the
                    // earlier Reset.
                    if (shift.Compare("101"))
                    {
                      shift.Reset();
                      state = DecodingState.cHit;
                      myfile.WriteLine("\ncHit");
                    }
                    break;
                  case DecodingState.cHit:
                    // A single cHit bit: '0' leads into the pixel pause and data, while '1' skips
                    // straight to the end-of-super-column search.
                    if (m_bit == '0')
                    {
                      state = DecodingState.pauseADC;
                      // The label shows sp + 1 and pix + 1 because those counters are incremented
                      // only when the pixel actually starts.
                      myfile.WriteLine(string.Format("\npauseADC SPix {0} Pix {1}", sp + 1, pix + 1));
                    }
                    else
                    {
                      state = DecodingState.endOfScFlag;
                      myfile.WriteLine("\nendOfScFlag");
                    }
                    break;
                  case DecodingState.pauseADC:
                    if (m_bit == '1')
                    {
                      // The '1' ends a run of zeros counted in pauseADC and starts the next pixel
                      // group. pix goes from -1 to 0 for the first group of a super column.
                      pix++;
                      if (pix == 0)
                      {
                        // The first group expects value * 2 + 4 zeros, and later groups expect
                        // value * 2 + 2. For a value of 3 that is 10 zeros first and then 8.
                        if (pauseADC != pauseADCToDecode * 2 + 4)
                        {
                          myfile.WriteLine("\nPause ADC mismatch read " + pauseADC.ToString() + " but should be " + (pauseADCToDecode * 2 + 4).ToString());
                          pauseADCError++;
                          state = DecodingState.appZeros;
                          myfile.WriteLine("\n\nappZeros");
                          pauseADC = 0;
                          pix = -1;
                          sp = -1;
                          numberSc = -1;
                        }
                        else
                        {
                          state = DecodingState.spFlag;
                          myfile.WriteLine("\nspFlag");
                          pauseADC = 0;
                        }
                      }
                      else
                      {
                        // A wrong count here resets every position counter and waits in appZeros,
                        // just as on the first group.
                        if (pauseADC != pauseADCToDecode * 2 + 2)
                        {
                          myfile.WriteLine("\nPause ADC mismatch read " + pauseADC.ToString() + " but should be " + (pauseADCToDecode * 2 + 2).ToString());
                          pauseADCError++;
                          state = DecodingState.appZeros;
                          myfile.WriteLine("\n\nappZeros");
                          pauseADC = 0;
                          pix = -1;
                          sp = -1;
                          numberSc = -1;

                        }
                        else
                        {
                          state = DecodingState.spFlag;
                          myfile.WriteLine("\nspFlag");
                          pauseADC = 0;
                        }
                      }
                    }
                    else
                      pauseADC++;
                    break;
                  case DecodingState.spFlag:
                    // sp advances on every spFlag bit, running from 0 to 7 within a pixel group. A
                    // flag of '0' means four pixelData bits follow. A flag of '1' with sp below 7
                    // stays in spFlag for the next super pixel.
                    sp++;
                    if (m_bit == '0')
                    {
                      state = DecodingState.pixelData;
                      myfile.WriteLine(string.Format("\npixelData SPix {0} Pix {1}", sp, pix));
                    }
                    else
                    {
                      // After super pixel 7 the group ends. The group with pix 255, the 256th, is
                      // followed by the TDC section, and any other group is followed by the next
                      // pause.
                      if (sp == 7)
                      {
                        sp = -1;
                        if (pix == 255)
                        {
                          pix = -1;
                          state = DecodingState.tdcID1;
                          myfile.WriteLine("\ntdcID1");
                        }
                        else
                        {
                          state = DecodingState.pauseADC;
                          myfile.WriteLine(string.Format("\npauseADC SPix {0} Pix {1}", sp + 1, pix + 1));
                        }
                      }
                    }
                    break;
                  case DecodingState.pixelData:
                    shift.Append(m_bit);
                    // The four pixel data bits are only echoed through the raw bit trace. No value
                    // is decoded from them.
                    if (shift.CheckSize(4))
                    {
                      shift.Reset();
                      if (sp == 7)
                      {
                        sp = -1;
                        if (pix == 255)
                        {
                          pix = -1;
                          state = DecodingState.tdcID1;
                          myfile.WriteLine("\ntdcID1");
                        }
                        else
                        {
                          state = DecodingState.pauseADC;
                          myfile.WriteLine(string.Format("\npauseADC SPix {0} Pix {1}", sp + 1, pix + 1));
                        }
                      }
                      else
                      {
                        state = DecodingState.spFlag;
                        myfile.WriteLine("\nspFlag");
                      }
                    }
                    break;
                  case DecodingState.tdcID1:
                    shift.Append(m_bit);
                    // Twenty-one bits are consumed and echoed but not converted to a number.
                    if (shift.CheckSize(21))
                    {
                      shift.Reset();
                      state = DecodingState.tdcChFlag;
                      myfile.WriteLine("\ntdcChFlag");
                    }
                    break;
                  case DecodingState.tdcChFlag:
                    // With tdc at 0 the next bit goes to tdcHitFlag. At 1 to 22 the state stays in
                    // tdcChFlag and the bit is only echoed. At 23 the counter returns to -1 and
                    // the search for the end flag starts.
                    tdc++;
                    if (tdc == 0)
                    {
                      state = DecodingState.tdcHitFlag;
                      myfile.WriteLine("\ntdcHitFlag");
                    }
                    else
                    {
                      if (tdc == 23)
                      {
                        tdc = -1;
                        state = DecodingState.endOfScFlag;
                        myfile.WriteLine("\nendOfScFlag");
                      }
                    }
                    break;
                  case DecodingState.tdcHitFlag:
                    // A '0' means a 19-bit tdcID2 field follows. Either path returns to tdcChFlag,
                    // where tdc is advanced again.
                    if (m_bit == '0')
                    {
                      state = DecodingState.tdcID2;
                      myfile.WriteLine("\ntdcID2");
                    }
                    else
                    {
                      state = DecodingState.tdcChFlag;
                      myfile.WriteLine("\ntdcChFlag");
                    }
                    break;
                  case DecodingState.tdcID2:
                    shift.Append(m_bit);
                    if (shift.CheckSize(19))
                    {
                      shift.Reset();
                      state = DecodingState.tdcChFlag;
                      myfile.WriteLine("\ntdcChFlag");
                    }
                    break;
                  case DecodingState.endOfScFlag:
                    shift.Append(m_bit);
                    // Bits are consumed until the last three are "101". numberSc 12 is the 13th
                    // super column, indices 0 to 12, which closes the event. appZeros then expects
                    // the 48-zero trailer.
                    if (shift.Compare("101"))
                    {
                      shift.Reset();
                      if (numberSc == 12)
                      {
                        numberSc = -1;
                        state = DecodingState.appZeros;
                        myfile.WriteLine("\n\nappZeros");
                      }
                      else
                      {
                        state = DecodingState.scStart;
                        myfile.WriteLine("\nscStart");
                      }
                    }
                    break;
                }
              }
            }
          }
          catch (Exception e)
          {
            read = false;
            // ArgumentOutOfRangeException is reported through x_msg. EndOfStreamException is the
            // normal end and leaves x_msg empty. Any other exception is reported as an I/O error.
            // The writer is disposed after the catch, so the output written before an error is
            // kept.
            if (e is ArgumentOutOfRangeException)
              Console.WriteLine(x_msg = "ERROR : " + e.Message);
            else if (!(e is EndOfStreamException))
              Console.WriteLine(x_msg = "ERROR : IO access during CHIP read file : " + e.Message);
          }
        }
      }
      // The summary is printed whether decoding stopped normally or on an error.
      Console.WriteLine("Error super-column mismatch = " + mismatchScCptr.ToString() +
                        "; Error pause ADC mismatch = " + pauseADCError.ToString() +
                        "; Error unexpected trailer = " + unexpectedTrailer.ToString() +
                        "; Event decoded = " + nbEvent.ToString());
      // When the file ends normally, this is eight times the number of bytes in the file.
      return m_nbRead;
    }

  }
}
