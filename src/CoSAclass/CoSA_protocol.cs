/*
 * Parses text replies from a CoSA device into one shared Results object, and packs or unpacks a
 * 28-bit tracking code. GetData identifies a reply by its prefix and suffix, overwrites the
 * matching fields of Env, and returns a status number for the kind of reply. Values stay in Env
 * until a later reply of a kind that sets them. getSplineTot combines the four speed coefficients
 * stored by a getSys reply with Env.Xpos. BuildTracking and DecodeTrackingToString are inverse bit
 * layouts that use no object state.
 */
using System;
using System.Linq;

namespace CoSAclass
{
    public class CoSA_protocol
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so a caller holding this reference
        /// sees every later update.
        /// </summary>
        public Results Env { get; private set; }

        public CoSA_protocol()
        {
            Env = new Results();
        }

        /// <summary>
        /// Returns 0 for null or empty text or for either telemetry frame, 1 for unrecognized text
        /// or any parse failure, 2 for DMP, 3 for getSys, 5 for an identity line, 4 for an identity
        /// line with the marker field, and 6 for test results. Fields are assigned one at a time,
        /// so an exception partway through leaves the earlier fields updated while returning 1.
        /// </summary>
        public int GetData(string Data)
        {
            int Status = 0;            // No error status
            try
            {
                if (string.IsNullOrEmpty(Data)) { return Status; }

                // This frame needs a "<S>" start, a "<E>\r\n" end and at least 60 characters.
                // Empty entries are dropped by the split, so Tmp[0] is "<S>" and the values start
                // at index 1. A value that is not numeric or is outside Int16 range throws, as do
                // fewer than 11 fields.
                if (Data.EndsWith("<E>\r\n") && (Data.Length >= 60) && Data.StartsWith("<S>"))
                {
                    //"<S>;500;250;7;0;5401;0;651;658;385<E>"        [0]232, [1]97, [2]294, [3]497, [4]188, [5]5500
                    //"<S>;xxx;yyy;zzz;-aaa;hhhhh;segn;p;R;s<E>"     [6] 0=BRK-K 1=BRK+K 2=User
                    string[] Tmp = Data.Split(';', StringSplitOptions.RemoveEmptyEntries);  // Split string
                    Env.Abs = Int16.Parse(Tmp[1]);            // ABS(K)
                    Env.Trig = Int16.Parse(Tmp[2]);           // FTA(K)
                    Env.TrigC = Int16.Parse(Tmp[3]);          // LTA(K)
                    Env.Out = Int16.Parse(Tmp[4]);            // OUT(V)
                    Env.Brake = Int16.Parse(Tmp[6]);          // Brake 100%
                    // Read as Int32, so this value may exceed the Int16 range that the other
                    // fields allow.
                    Env.Hrs = Int32.Parse(Tmp[5]);            // Status regulation (0=default-BRK-K 1=BRK+K 2=user)
                    Env.MinBit = (Tmp[10] == "100");            // Minbit
                    Env.MaxBit = (Tmp[10] == "010");            // Maxbit             
                    Env.BrakePot = Int16.Parse(Tmp[7]);       // Brake adj.(K) 
                    Env.SensPot = Int16.Parse(Tmp[8]);        // Sens adj.(K)
                    Env.CurvePot = Int16.Parse(Tmp[9]);       // Curve adj.(K)
                }
                else if (Data.EndsWith("!\r\n") && (Data.Length >= 25) && Data.StartsWith("#"))
                {
                    // This shorter frame ("#" to "!\r\n", 25 or more characters) carries only ABS,
                    // OUT and the three adjustments. FTA, LTA, Brake and Hrs are zeroed so values
                    // from the longer frame do not linger.
                    string[] Tmp = Data.Split(';', StringSplitOptions.RemoveEmptyEntries);  // Split string
                    Env.Abs = Int16.Parse(Tmp[1]);            // ABS(V)
                    Env.Trig = 0;                             // FTA(V)
                    Env.TrigC = 0;                            // LTA(V)
                    Env.Out = Int16.Parse(Tmp[2]);            // OUT(V)
                    Env.Brake = 0;                            // Brake 100%
                    Env.Hrs = 0;               // Status regulation (0=default-BRK-K 1=BRK+K 2=user)

                    Env.BrakePot = Int16.Parse(Tmp[3]);       // Brake adj.(K) 
                    Env.SensPot = Int16.Parse(Tmp[4]);        // Sens adj.(K)
                    Env.CurvePot = Int16.Parse(Tmp[5]);       // Curve adj.(K)

                    // The flag shares the last field with the "!" terminator, and Trim strips the
                    // trailing CR LF first. "02!" sets MinBit, "01!" sets MaxBit, and any other
                    // value clears both.
                    Env.MinBit = (Tmp[6].Trim() == "02!");            // Minbit
                    Env.MaxBit = (Tmp[6].Trim() == "01!");            // Maxbit

                }
                else if (Data.StartsWith("SM;") || Data.StartsWith("SB;"))
                {
                    //*********************************
                    // Result of a test command received
                    //*********************************
                    Status = 6;
                }
                else if (Data.StartsWith("getSys="))
                {
                    // "getSys=xxx;yyy;0;o;w;0;0;0;0;2.8<cr><lf>"
                    // "getSys=xxx;yyy;0;o;w;0;0;0;0;2.8;2;0;APPcal<cr><lf>"
                    // "getSys=xxx;yyy;0;o;w;0;0;0;0;2.8;2;0;0;1.05<cr><lf>"                  
                    // "getSys=20;480;0;0;0;1;0;154;300;512;15;1;2;0;1.12<cr><lf>"      [13]2;[14]2sec [15]Initial Force in hex
                    string[] Tmp = Data.Substring(7).Split(';', StringSplitOptions.RemoveEmptyEntries);  // Split string

                    // Substring(7) removes "getSys=", so Tmp[0] is the first value. Indexes 2 to 4
                    // are not read.
                    Env.ThsMin = Int16.Parse(Tmp[0]);        // Min threshold
                    Env.ThsMax = Int16.Parse(Tmp[1]);        // Max threshold
                                                             //  IIR: 1: filter enabled, extended;  2: filter enabled, custom; 0: filter disabled,
                    Env.IIRcoef = Int16.Parse(Tmp[5]);
                    // The device codes 1 and 2 are stored swapped: 1 becomes 2, 2 becomes 1, and
                    // any other value becomes 0.
                    if (Env.IIRcoef == 1) Env.IIRcoef = 2;
                    else if (Env.IIRcoef == 2) Env.IIRcoef = 1;
                    else Env.IIRcoef = 0;

                    Env.CurveMap = Int16.Parse(Tmp[6]);             // 0:none; 1:Linear; 2:Custom
                    Env.SpLine1 = Int16.Parse(Tmp[7]);       // Speed coeff. #1
                    Env.SpLine2 = Int16.Parse(Tmp[8]);       // Speed coeff. #2 
                    Env.SpLine3 = Int16.Parse(Tmp[9]);       // Speed coeff. #3
                    Env.SpLine4 = Int16.Parse(Tmp[10]);       // Speed coeff. #4 
                    Env.SpTot = float.Parse(Tmp[11]);        // Speed total
                    // The field count selects the layout: 18 or more, 17, 16, or fewer. Index 12
                    // is never read. The last branch still reads Tmp[13], so fewer than 14 fields
                    // throws and returns status 1.
                    if (Tmp.Length > 17)
                    {
                        Env.DispMode = Int16.Parse(Tmp[13]);      // Display mode
                        short res = Int16.Parse(Tmp[14]);      // Custom
                        // Maps the device value to Responce: 2 to 3, 4 to 2, 10 to 1, and anything
                        // else to 0. For example, a device value of 4 is stored as 2.
                        if (res == 2) Env.Responce = 3;
                        else if (res == 4) Env.Responce = 2;
                        else if (res == 10) Env.Responce = 1;
                        else Env.Responce = 0;

                        // Only the 18-field layout supplies InitialForce.
                        Env.InitialForce = Int16.Parse(Tmp[15]);  // Initial Force (hex)
                        Env.FwRev = Tmp[16];                      // Firmware revision
                    }
                    else if (Tmp.Length > 16)
                    {
                        Env.DispMode = Int16.Parse(Tmp[13]);      // Display mode
                        short res = Int16.Parse(Tmp[14]);      // Custom
                        if (res == 2) Env.Responce = 3;
                        else if (res == 4) Env.Responce = 2;
                        else if (res == 10) Env.Responce = 1;
                        else Env.Responce = 0;                       // Custom
                        Env.FwRev = Tmp[15];                      // Firmware revision
                    }
                    else if (Tmp.Length > 15) // Old revision
                    {
                        Env.DispMode = Int16.Parse(Tmp[13]);      // Display mode
                        Env.FwRev = Tmp[14];                      // Firmware revision
                        // The shorter layouts have no response field, so they fix Responce at 1
                        // and InitialForce at 0.
                        Env.Responce = 1;
                        Env.InitialForce = 0;
                    }
                    else //Old revision
                    {
                        Env.DispMode = 0;                      // Display mode
                        Env.Responce = 1;
                        Env.InitialForce = 0;
                        Env.FwRev = Tmp[13];                      // Firmware revision
                    }


                    // Reached only if every parse above succeeded.
                    Status = 3;
                }
                else if (Data.StartsWith("DMP:"))
                {
                    Status = 2;
                }
                else if (Data.StartsWith("* CoSA - r."))
                {
                    // For "* CoSA - r.0-0123456789" the pieces are "* CoSA ", " r.0" and
                    // "0123456789". The first character of Tmp[2] gives Extended false, and SerNum
                    // becomes "123456789".
                    string[] Tmp = Data.Split('-', StringSplitOptions.RemoveEmptyEntries);  // Split string

                    //* CoSA - r.0-999999999

                    if (Tmp.Length >= 3)
                    {
                        // A first character other than '0' or '1' leaves Extended unchanged.
                        if (Tmp[2].StartsWith('0')) Env.Extended = false;
                        else if (Tmp[2].StartsWith('1')) Env.Extended = true;

                        // The length check counts the untrimmed text, including any line ending.
                        if (Tmp[2].Length > 2) Env.SerNum = Tmp[2].Substring(1).Trim();
                        else Env.SerNum = "999999999";

                        Env.Verified = true;

                        Status = 5;
                    }
                    else Env.Verified = false;

                    //Normal FW
                    if ((Tmp.Length > 3) && Tmp[3].Contains("Jon Sample"))
                    {
                        // Overrides status 5 when a fourth dash-separated piece contains the fixed
                        // marker text.
                        Status = 4;


                    }



                }
                else if (Data != "")
                {
                    // Any other non-empty reply clears Verified.
                    Env.Verified = false;
                    Status = 1;
                }
            }
            catch
            {
                // Any parse, format, overflow or index exception maps to status 1, and fields
                // already assigned keep their new values.
                Status = 1;
            }
            return Status;
        }

        /// <summary>
        /// Returns a weighted average of SpLine1 to SpLine4. Xpos is in tenths, so the defaults
        /// 154, 512 and 870 give segment widths of 15.4, 35.8, 35.8 and 13, which sum to 100. If
        /// all four coefficients are 50, the result is 50. Xpos[0] is not read, and the first
        /// segment starts at 0.
        /// </summary>
        public float getSplineTot()
        {
            // calculates using spline 1 spline 2 spline 3 spline 4 

            return (Env.SpLine1 * ((float)Env.Xpos[1] / 10) +
                    Env.SpLine2 * ((float)(Env.Xpos[2] - Env.Xpos[1]) / 10) +
                    Env.SpLine3 * ((float)(Env.Xpos[3] - Env.Xpos[2]) / 10) +
                    Env.SpLine4 * (100f - (float)Env.Xpos[3] / 10)) / 100;
        }

        // Function to build the tracking code (SN)
        public uint BuildTracking(uint cnt, uint hw, uint year, uint month, uint day)
        {
            // Mask the input data
            uint tracking = 0;
            // Each input is masked to its bit width, so excess bits are dropped silently: a day of
            // 33 becomes 1. For cnt 3, hw 2, year 24, month 5 and day 17 the parts are 0x11, 0xA0,
            // 0x3000, 0x20000 and 0x300000, giving 0x3230B1. Bits 28 to 31 stay zero.
            tracking |= (day & 0x1F); // Bits 0-4 (Day: 5 bits)
            tracking |= (month & 0x0F) << 5; // Bits 5-8 (Month: 4 bits)
            tracking |= (year & 0x7F) << 9; // Bits 9-15 (Year offset: 7 bits)
            tracking |= (hw & 0x0F) << 16; // Bits 16-19 (HW version: 4 bits)
            tracking |= (cnt & 0xFF) << 20; // Bits 20-27 (Counter: 8 bits)

            return tracking;
        }

        public string DecodeTrackingToString(uint sn)
        {
            // Bit-shifting values based on the embedded design
            uint day = sn & 0x0000001F;
            // Reverses BuildTracking's shifts and masks. For example, 0x3230B1 yields cnt 3, hw 2,
            // year offset 24, month 5 and day 17, and prints as "PN#3 17-05-…-HW2". Adding 2000
            // lets the 7-bit offset cover 0 to 127 years past 2000.
            uint month = (sn >> 5) & 0x0000000F;
            uint year = (sn >> 9) & 0x0000007F;
            uint hw = (sn >> 16) & 0x0000000F;
            uint cnt = (sn >> 20) & 0x000000FF;

            // Convert year offset to full year (2000 + year)
            int fullYear = 2000 + (int)year;

            // Validate decoded values
            if (day == 0 || month == 0 || month > 12)
            {
                // Rejects only a zero day, a zero month or a month above 12. A day up to 31 passes
                // regardless of the month, and the year is not checked.
                return "Invalid tracking code";
            }

            // Return the human-readable string
            return $"PN#{cnt} {day:D2}-{month:D2}-{fullYear} - HW{hw}\r\n";
        }

        /// <summary>
        /// Holds the latest value of every field decoded by GetData. Each reply type overwrites
        /// only its own subset of fields.
        /// </summary>
        public class Results
        {
            public int Trig { get; set; }                   // FTA
            public int TrigC { get; set; }                  // LTA
            public int Abs { get; set; }                    // ABS
            public int Out { get; set; }                    // OUT
            public int TestOut { get; set; }                // TESTOUT
            public int Hrs { get; set; }                    // HRS
            public int Brake { get; set; }                  // B%
            public int SensPot { get; set; }                // Sensitivity
            public int BrakePot { get; set; }               // Brake
            public int CurvePot { get; set; }               // Curve
            public int ThsMin { get; set; }                 // Tree
            public int ThsMax { get; set; }                 // Thm

            public int IIRcoef { get; set; }                // IIR
            public int SpLine1 { get; set; }                // SPL1
            public int SpLine2 { get; set; }                // SPL2
            public int SpLine3 { get; set; }                // SPL3
            public int SpLine4 { get; set; }                // SPL4
            public float SpTot { get; set; }                // SPT
            public int CurveMap { get; set; }               // CRVM     0 - None; 1 - Linear; 2 - Custom
            public string FwRev { get; set; }               // Rev
            public int DispMode { get; set; }               // DispMode
            public int Responce { get; set; }               // Responce
            public int InitialForce { get; set; }           // Force
            public bool Extended { get; set; }              // Check extended version
            public bool Verified { get; set; }              // Check for custom firmware
            public bool ViewBootloader { get; set; }        // View bootloader
            public bool MinBit { get; set; }                // MINbit
            public bool MaxBit { get; set; }                // MAXbit
            /// <summary>
            /// Speed-curve breakpoints in tenths of the 0–100 scale that getSplineTot reads.
            /// Indexes 1 to 3 must be ascending for every segment width to stay non-negative.
            /// </summary>
            public int[] Xpos { get; set; } = { 0, 154, 512, 870 };
            /// <summary>
            /// Stays "0" until an identity line is parsed. It becomes "999999999" when that line's
            /// serial piece is too short.
            /// </summary>
            public string SerNum { get; set; } = "0";       // Serial number log
        }
    }
}
