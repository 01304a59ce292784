/*
 * Runs a multiport-adaptor loopback self-test on an instrument after the operator cables four port
 * pairs and the trigger lines. UserRun first takes three single sweeps on one path to derive a
 * bias for each power setting (requested level minus measured level). It then programs a 24-step
 * source list and 24 matching sequencer acquisitions, runs the sequence, and fetches each result.
 * Each fetched level is corrected by the bias for its position within a group of three, checked
 * against a ±7 dB window around its source power, and reported as a named condition. res_file
 * writes a comma-separated text file from parallel arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;


namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Measurements
{
    /*
     * Module: SnoopyVerificationTrigSeqVer2Pretest
     */
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(854, "Snoopy Verification TrigSeq Ver2 Pretest", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    internal class SnoopyVerificationTrigSeqVer2Pretest : SelfTestMeasurementModule
    {
        /// <summary>
        /// Passes the designer container to the base module; the parameterless constructor below is
        /// for direct creation.
        /// </summary>
        public SnoopyVerificationTrigSeqVer2Pretest(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public SnoopyVerificationTrigSeqVer2Pretest()
        {
        }

        /// <summary>
        /// Logs the operation name and start time at PASS_FAIL verbosity; the duration logged at
        /// the end of UserRun is measured from UserRun's own start time, not this one.
        /// </summary>
        protected override void UserSetup()
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PASS_FAIL, "Operation: " + OperationName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PASS_FAIL, "Start Time - " + System.DateTime.Now.ToString());

        }

        /// <summary>
        /// Writes one line per entry of marker, as "freq,marker,status", into SnoopBalanceTest.txt
        /// in the current directory, replacing any existing file. The loop bound comes from marker
        /// alone, so freq and status need at least as many entries or indexing throws, and an empty
        /// marker gives an empty file. Example: freq {2000000000}, marker {"-20.1"}, status
        /// {"PASS"} gives the line "2000000000,-20.1,PASS".
        /// </summary>
        private void res_file(int[] freq, string[] marker, string[] status)

        {
            var fi = new FileInfo("SnoopBalanceTest.txt");
            if (fi.Exists)
            {
                fi.Delete();
            }
            var sw = fi.CreateText();
            // i is fixed once at marker's length, and j walks from 0 to i-1.
            for (int i = marker.GetLength(0),  j=0 ; j <i; j++)
            {
                sw.WriteLine(Convert.ToString(freq[j]) + "," + marker[j] + "," + status[j]);
            }
            // Flush and Close commit the text and release the file, so the next call can delete
            // and recreate it.
            sw.Flush();
            sw.Close();

   
        }

       
        /// <summary>
        /// success starts true and only ever drops to false, through Cancel at the prompt, a thrown
        /// exception or a failed limit check. vars is not read. The bias pass must finish before
        /// the fetch loop, because every fetched amplitude is corrected with BiasVal.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool success = true;
            double upperLimit = 0;
            double reading = 0;
            double lowerLimit = 0;
            string reply;
            // PortCount = 3 is used as the number of power settings per group. BiasVal has three
            // entries, and the j_loop1 % PortCount branches map 1, 2 and 0 to the three settings.
            int PortCount = 3;
            // There are eight port-path groups, and 8 × 3 = 24 matches the source steps, the
            // acquisitions and the Amplitude entries.
            int targetsweeps = 8;
            bool readingPassed = false;
            DateTime startTime = System.DateTime.Now;
            string[] mps_cw_level = new string[targetsweeps * PortCount];
            int i_mps_cwsig = 0;
            // BiasVal[k] holds the correction for setting k (0: Power_3, 1: Power_1, 2: Power_2).
            // The first loop fills it, and each fetched reading at the same position in its group
            // gets that value added.
            double[] BiasVal = Enumerable.Repeat(0d, PortCount).ToArray();

            int acq;
            string condName=null;
            // Holds the 24 bias-corrected fetched levels as strings, in acquisition order.
            string[] Amplitude=new string[24];
            int Index;

            int commaIndex = 0;
            // 2 GHz in Hz, used as the analyzer centre, the source frequency, every list step
            // frequency and every acquisition frequency, so all measurements look at the same CW
            // tone.
            uint sig = 2000000000;
            // Caps the status-polling loop at 100000 queries.
            int watchdog = 0;
            string requestedLevel;
            requestedLevel = "";
            string Tempstr = null;

            string Port_Path = null;
            string Chan_Inp = null;
            string Chan_Inp1 = null;
            string Chan_Inp2 = null;
            string Chan_Inp3 = null;
            string Chan_Out = null;
            string Chan_Out1 = null;
            // Power_1 to Power_3 are the source levels in dBm for the three settings. Power_4 to
            // Power_8 appear only in the sequencer acquisition strings.
            string Power_1 = "-20";
            string Power_2 = "-55";
            string Power_3 = "-21";
            string Auto_Gain = null;
            bool useFrontEndGain;
            string Power_4 = "5";
            string Power_5 = "-10";
            string Power_6 = "-12";
            string Power_7 = "-14";
            string Power_8 = "-16";
            string Port_Path1 = null;


            Port_Path1 = "RFIO4";
            Port_Path = "RFIO5";
            Chan_Out = "RFIO6";
            Chan_Out1 = "RFIO7";
            Chan_Inp1 = "RFIO1";
            Chan_Inp2 = "RFIO2";
            Chan_Inp = "RFIO0";
            Chan_Inp3 = "RFIO3";

 
            // The service is fetched and used for the prompt before the try block, so an exception
            // here does not reach the catch below.
            ISequenceService MyDlg = (ISequenceService)GetService(typeof(ISequenceService));

            string UserMessage = "Using qty. 4 of part number 5062-6681:" +"\n" +
                               "1)  Connect Port 0 to Port 4" +"\n"+
                               "2)  Connect Port 1 to Port 5"+"\n"+
                               "3)  Connect Port 2 to Port 6"+"\n"+
                               "4)  Connect Port 3 to Port 7" + "\n" +
                               "5)  Connect Trig 1,2 Out E6607 to Trig 1,2 In E6617";
            
            // Only Cancel aborts; any other dialog return, including OK, runs the measurement. On
            // Cancel no instrument command is sent, and the run ends as failed through
            // UpdateStatus.
            if(MyDlg.PopupDialogBox(UserMessage, "OK", "Cancel", "", "", "")==(int)System.Windows.Forms.DialogResult.Cancel)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.PASS_FAIL, "User aborted the connection prompt");
                success = false;
            }
            else
            {
            try
            {

                // The timeout is set before the first query, so it covers every ReadDevice below,
                // including the *OPC? replies after mode changes and sweeps.
                mDut.TimeOut_ms = 120000;
                mDut.WriteDevice("INST:SEL SA;*OPC?");
                // Reading the *OPC? reply blocks until the mode switch completes, so the commands
                // that follow reach the analyzer mode.
                reply = mDut.ReadDevice().TrimEnd('\n');

                mDut.WriteDevice("SOUR:LIST:MPAD:PORT:OUTP:BITM:MODE FIXED");  //configure port bitmap as fixed
                mDut.WriteDevice(":SOURce:LIST OFF");

                mDut.WriteDevice("FREQ:CENT " + Convert.ToString(sig));        //set center frequency
                mDut.WriteDevice("FREQ:SPAN 5 KHZ");                           //set span 

                mDut.WriteDevice("SOUR:FREQ " + Convert.ToString(sig));        //sset source frequency
                mDut.WriteDevice("FEED:RF:PORT RFIN");
                mDut.WriteDevice("FEED:RF:PORT:OUTPUT RFOUT");                //set feed
                mDut.WriteDevice("MPAD 1");
                mDut.WriteDevice("MPAD:PORT:INP RFIO" + Convert.ToString(0));  //configure port input as RFIO0
                // Math.Pow(2.00, PortCount + 1) is 2^4 = 16, formatted as "16", which is a bitmap
                // with only bit 4 set.
                mDut.WriteDevice("MPAD:PORT:OUTP:BITM " + Convert.ToString(Math.Pow(2.00, (PortCount+1))));

                                
                mDut.WriteDevice("SERV:CARD:DATA? \"Multi-Port Adaptor\"");
                // The reply is used untrimmed. Substring(0, 2) throws if it has fewer than two
                // characters, and the catch then turns that into a failed run.
                string sCardType = mDut.ReadDevice();

                // Example: a reply starting with "90" takes the else branch, which sends no
                // front-end gain commands and sets Tempstr to -34 and Auto_Gain to -24. Any other
                // prefix enables front-end gain auto and sets both values to -20. These two values
                // feed only the third acquisition of each group.
                if (sCardType.Substring(0, 2) != "90")  // Check if presel
                {
                    useFrontEndGain = true;
                    Tempstr = "-20";
                    Auto_Gain = "-20";
                }
                else
                {
                    useFrontEndGain = false;
                    Tempstr = "-34";
                    Auto_Gain = "-24";
                }
                mDut.WriteDevice("OUTP:STAT ON");                            // set RF output port in ON state
                if (useFrontEndGain)
                    mDut.WriteDevice("SERV:POW:FEND:GAIN:MODE AUTO");

                // In single-run mode each INIT below takes one sweep, and the *OPC? read after it
                // waits for that sweep before the marker is read.
                mDut.WriteDevice("INIT:CONT OFF");                            // set instrument in single run mode

                  // Bias pass: j_loop1 = 1, 2 and 3 give 1 % 3 = 1, 2 % 3 = 2 and 3 % 3 = 0. That
                  // selects Power_3 with MPAD gain off, then Power_1 with gain on, then Power_2
                  // with gain on, the same order as the three steps in each source-list group.
                  for (int j_loop1 = 1; j_loop1 <= PortCount; j_loop1++)
                {
                    if (j_loop1 % PortCount == 1)
                    {
                        mDut.WriteDevice("SOUR:POW:LEV:IMM:AMPL " + Power_3);  //sset source power
                        if (useFrontEndGain)
                            mDut.WriteDevice("SERV:POW:FEND:GAIN 0");                            //sset source gain
                        mDut.WriteDevice("MPAD:GAIN OFF");
                        mDut.WriteDevice("INIT;*OPC?");                                  //trigger single sweep mode operation
                        reply = mDut.ReadDevice().TrimEnd('\n');  
                        requestedLevel = Power_3;
                       
                    }

                    else
                        if (j_loop1 % PortCount == 2)
                        {
                            mDut.WriteDevice("SOUR:POW:LEV:IMM:AMPL " + Power_1);  //sset source power
                            if (useFrontEndGain)
                                mDut.WriteDevice("SERV:POW:FEND:GAIN 8");
                            mDut.WriteDevice("MPAD:GAIN ON");
                            mDut.WriteDevice("INIT;*OPC?");                                  //trigger single sweep mode operation
                            reply = mDut.ReadDevice().TrimEnd('\n');  
                            requestedLevel = Power_1;
                        }

                        else
                        {
                            mDut.WriteDevice("SOUR:POW:LEV:IMM:AMPL " + Power_2);  //sset source power
                            if (useFrontEndGain)
                                mDut.WriteDevice("SERV:POW:FEND:GAIN 8");
                            mDut.WriteDevice("MPAD:GAIN ON");
                            mDut.WriteDevice("INIT;*OPC?");                                  //trigger single sweep mode operation
                            reply = mDut.ReadDevice().TrimEnd('\n');  
                            requestedLevel = Power_2; 
                    
                        }

                    // The peak marker is read after each sweep, and its reply is parsed with the
                    // invariant culture.
                    mDut.WriteDevice("CALC:MARK1:MAX");                              //max power at CW signal
                    mDut.WriteDevice("CALC:MARK1:Y?");                               //read measured result
                    mps_cw_level[i_mps_cwsig] = mDut.ReadDevice().TrimEnd('\n');     //store measured result
                    // Bias is requested minus measured. Example: requested -21 and marker -23.5
                    // give 2.5, which is later added to the reading from the first acquisition of
                    // every group. requestedLevel is parsed with the current culture.
                    BiasVal[i_mps_cwsig] = Convert.ToDouble(requestedLevel) - Convert.ToDouble(mps_cw_level[i_mps_cwsig], System.Globalization.CultureInfo.InvariantCulture);
                    // The index ends at 3 after this loop and is reset before the fetch loop
                    // reuses it.
                    i_mps_cwsig++;


                }

                // Config seqan card to check Port Trig In loopback
                mDut.WriteDevice("INST:SEL SEQAN;*OPC?");
                // This *OPC? reply is read only to wait for the mode change; it is not trimmed or
                // checked.
                reply = mDut.ReadDevice();

                // Port Path configuration for CW Measurement
                mDut.WriteDevice("INIT:CONT OFF");
                mDut.WriteDevice("FEED:RF:PORT RFIN");
                mDut.WriteDevice("FEED:RF:PORT:OUTPut RFOut");
                mDut.WriteDevice(":MPADapter 1");

                mDut.WriteDevice("OUTP ON");                                         //SA port path transaction gets Enabled.


                // In LIST mode each source step carries its own output bitmap in its last field,
                // instead of the fixed value set earlier.
                mDut.WriteDevice("SOUR:LIST:MPAD:PORT:OUTP:BITM:MODE LIST");  //Set Port Bitmap as LIST
                mDut.WriteDevice(":SOURce:LIST:NUMBer:STEPs 24");             //Sset source list point as 24

                // The steps form eight groups of three. Powers run Power_3, Power_1, Power_2 in
                // the bias-pass order, and the last field is 2^k for group k (1, 2, 4 … 128).
                // Example: steps 4 to 6 all use bitmap 2.
                mDut.WriteDevice(":SOURce:LIST:STEP1:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,1");
                mDut.WriteDevice(":SOURce:LIST:STEP2:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,1");
                mDut.WriteDevice(":SOURce:LIST:STEP3:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,1");
                mDut.WriteDevice(":SOURce:LIST:STEP4:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,2");
                mDut.WriteDevice(":SOURce:LIST:STEP5:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,2");
                mDut.WriteDevice(":SOURce:LIST:STEP6:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,2");
                mDut.WriteDevice(":SOURce:LIST:STEP7:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,4");
                mDut.WriteDevice(":SOURce:LIST:STEP8:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,4");
                mDut.WriteDevice(":SOURce:LIST:STEP9:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,4");
                mDut.WriteDevice(":SOURce:LIST:STEP10:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,8");
                mDut.WriteDevice(":SOURce:LIST:STEP11:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,8");
                mDut.WriteDevice(":SOURce:LIST:STEP12:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,8");
                mDut.WriteDevice(":SOURce:LIST:STEP13:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,16");
                mDut.WriteDevice(":SOURce:LIST:STEP14:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,16");
                mDut.WriteDevice(":SOURce:LIST:STEP15:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,16");
                mDut.WriteDevice(":SOURce:LIST:STEP16:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,32");
                mDut.WriteDevice(":SOURce:LIST:STEP17:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,32");
                mDut.WriteDevice(":SOURce:LIST:STEP18:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,32");
                mDut.WriteDevice(":SOURce:LIST:STEP19:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,64");
                mDut.WriteDevice(":SOURce:LIST:STEP20:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,64");
                mDut.WriteDevice(":SOURce:LIST:STEP21:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,64");
                mDut.WriteDevice(":SOURce:LIST:STEP22:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_3 + "dBm,'CW',CONT,1,OFF,128");
                mDut.WriteDevice(":SOURce:LIST:STEP23:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_1 + "dBm,'CW',CONT,1,OFF,128");
                mDut.WriteDevice(":SOURce:LIST:STEP24:SET INT,1ms,NONE,DOWN," + Convert.ToString(sig) + "," + Power_2 + "dBm,'CW',CONT,1,OFF,128");



                // List mode is switched on only after all 24 steps are defined.
                mDut.WriteDevice(":SOURce:LIST ON");

                mDut.WriteDevice("LSEQuencer:MPADapter:PORT:INPut:MODE LIST");
                // The acquisition count has to stay 24 to match the step count, the fetch loop and
                // the Amplitude array.
                mDut.WriteDevice("LSEQuencer:NUMBer:ACQuire 24");              // numbers of acquisition from LSEQ Apps

                // The 24 acquisitions pair with the source steps in the same order: three per port
                // path, with the last of each three using the Tempstr and Auto_Gain values chosen
                // by the card type. Each port path, RFIO4 to RFIO7 and then RFIO0, RFIO1, RFIO2
                // and RFIO3, is visited in this sequence.
                mDut.WriteDevice(":LSEQ:ACQ1:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_5 + "," + Port_Path1 + ",OFF");
                // Each AST1 setup repeats the first level argument of its ACQ line: Power_4 for
                // the first acquisition of a group, Power_1 for the second and Tempstr for the
                // third.
                mDut.WriteDevice("LSEQ:ACQ1:AST1:SETup .001, .002, 1," + Power_4);

                // The second acquisition of each group uses Power_1 in all its level fields,
                // matching the Power_1 source step at the same position.
                mDut.WriteDevice(":LSEQ:ACQ2:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Port_Path1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ2:AST1:SETup .001, .002, 1," + Power_1);

                // The third acquisition takes Tempstr and Auto_Gain from the card-type check, for
                // example -34 and -24 when the reply starts with "90".
                mDut.WriteDevice(":LSEQ:ACQ3:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Port_Path1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ3:AST1:SETup .001, .002, 1," + Tempstr);

                // The remaining groups repeat the three-acquisition pattern on the next port path.
                // Only the first acquisition's internal level changes, cycling Power_5, Power_6,
                // Power_7 and Power_8 (-10 to -16) over each run of four groups.
                mDut.WriteDevice(":LSEQ:ACQ4:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_6 + "," + Port_Path + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ4:AST1:SETup .001, .002, 1," + Power_4);

                mDut.WriteDevice(":LSEQ:ACQ5:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Port_Path + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ5:AST1:SETup .001, .002, 1," + Power_1);

                mDut.WriteDevice(":LSEQ:ACQ6:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Port_Path + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ6:AST1:SETup .001, .002, 1," + Tempstr);

                mDut.WriteDevice(":LSEQ:ACQ7:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_7 + "," + Chan_Out + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ7:AST1:SETup .001, .002, 1," + Power_4);

                mDut.WriteDevice(":LSEQ:ACQ8:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Chan_Out + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ8:AST1:SETup .001, .002, 1," + Power_1);

                mDut.WriteDevice(":LSEQ:ACQ9:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Chan_Out + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ9:AST1:SETup .001, .002, 1," + Tempstr);

                mDut.WriteDevice(":LSEQ:ACQ10:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_8 + "," + Chan_Out1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ10:AST1:SETup .001, .002, 1," + Power_4);

                mDut.WriteDevice(":LSEQ:ACQ11:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Chan_Out1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ11:AST1:SETup .001, .002, 1," + Power_1);

                mDut.WriteDevice(":LSEQ:ACQ12:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Chan_Out1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ12:AST1:SETup .001, .002, 1," + Tempstr);

                // Group index 4 starts the second half, whose port paths RFIO0 to RFIO3 pair with
                // source bitmaps 16 to 128. Their limit names count back down, so group 4 is
                // reported as "Chan 4 to Chan 0".
                mDut.WriteDevice(":LSEQ:ACQ13:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_5 + "," + Chan_Inp + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ13:AST1:SETup .001, .002, 1," + Power_4);

                mDut.WriteDevice(":LSEQ:ACQ14:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Chan_Inp + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ14:AST1:SETup .001, .002, 1," + Power_1);

                mDut.WriteDevice(":LSEQ:ACQ15:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Chan_Inp + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ15:AST1:SETup .001, .002, 1," + Tempstr);

                mDut.WriteDevice(":LSEQ:ACQ16:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_6 + "," + Chan_Inp1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ16:AST1:SETup .001, .002, 1," + Power_4);

                mDut.WriteDevice(":LSEQ:ACQ17:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Chan_Inp1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ17:AST1:SETup .001, .002, 1," + Power_1);

                mDut.WriteDevice(":LSEQ:ACQ18:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Chan_Inp1 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ18:AST1:SETup .001, .002, 1," + Tempstr);

                mDut.WriteDevice(":LSEQ:ACQ19:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_7 + "," + Chan_Inp2 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ19:AST1:SETup .001, .002, 1," + Power_4);

                mDut.WriteDevice(":LSEQ:ACQ20:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Chan_Inp2 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ20:AST1:SETup .001, .002, 1," + Power_1);

                mDut.WriteDevice(":LSEQ:ACQ21:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Chan_Inp2 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ21:AST1:SETup .001, .002, 1," + Tempstr);

                mDut.WriteDevice(":LSEQ:ACQ22:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_4 + ",ZERO,1ms,50ms,IMM," + Power_4 + ",0,Internal," + Power_8 + "," + Chan_Inp3 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ22:AST1:SETup .001, .002, 1," + Power_4);

                mDut.WriteDevice(":LSEQ:ACQ23:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Power_1 + ",ZERO,1ms,50ms,IMM," + Power_1 + ",0,Internal," + Power_1 + "," + Chan_Inp3 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ23:AST1:SETup .001, .002, 1," + Power_1);

                mDut.WriteDevice(":LSEQ:ACQ24:SET NONE,NONE,MS," + Convert.ToString(sig) + "Hz,1," + Tempstr + ",ZERO,1ms,50ms,IMM," + Auto_Gain + ",0,Internal," + Auto_Gain + "," + Chan_Inp3 + ",OFF");
                mDut.WriteDevice("LSEQ:ACQ24:AST1:SETup .001, .002, 1," + Tempstr);

                 
                // The *OPC? read after this waits for all the preceding setup to be processed
                // before the one-second pause and INIT:LSEQ.
                mDut.WriteDevice(":LSEQuencer:INCLude:SOURce YES");           // enable source control if.
                mDut.WriteDevice("*OPC?");

                reply = mDut.ReadDevice();


                Thread.Sleep(1000);
                mDut.WriteDevice("INIT:LSEQ");

                // Polls the operation condition until it reads "0". Each query is a full write and
                // read, so the watchdog counts round trips, not time.
                mDut.WriteDevice("STAT:OPER:COND?");                              //query LSEQ if sweep in progress
                reply = mDut.ReadDevice();

                while (reply.TrimEnd('\n') != "0" && watchdog < 100000)
                {
                    watchdog++;
                    mDut.WriteDevice("STAT:OPER:COND?");
                    reply = mDut.ReadDevice();
                }

                // If the loop stopped on the watchdog with a non-zero condition, the exception
                // goes to the catch, which logs it and fails the run, and all fetches and limit
                // checks are skipped.
                if (reply.TrimEnd('\n') != "0")
                    throw new Exception("Sequence has not completed");

               
                i_mps_cwsig = 0;

                // Results are fetched by 1-based acquisition number, and i_mps_cwsig cycles 0, 1,
                // 2, so acquisition n gets BiasVal[(n-1) % 3]. Example: acquisition 5 gets
                // BiasVal[1].
                for (acq = 0; acq < 24; acq++)
                {
                     mDut.WriteDevice("FETCH:LSEQ:ACQ" + Convert.ToString(acq + 1) + "?");
                    reply = mDut.ReadDevice();
                    // Eleven passes drop the first eleven comma-separated fields. Example:
                    // "a,b,c,d,e,f,g,h,i,j,k,-19.8\n" becomes "-19.8\n", which parses because
                    // trailing white space is allowed. With fewer than eleven commas, IndexOf
                    // returns -1 and Substring(0) keeps the string. The remainder must be a single
                    // number, so the twelfth field has to be the last.
                    for (Index = 0; Index <= 10; Index++)
                    {
                        commaIndex = reply.IndexOf(",");
                        reply = reply.Substring(commaIndex + 1);
                    }
                    if (i_mps_cwsig == 3)
                        i_mps_cwsig = 0;

                    // Example: fetched -22.0 plus bias 2.5 stores "-19.5". The value is stored as
                    // a current-culture string and parsed back with the current culture in the
                    // limit loop.
                    Amplitude[acq] = Convert.ToString(Convert.ToDouble(reply, System.Globalization.CultureInfo.InvariantCulture) + BiasVal[i_mps_cwsig]);

                    i_mps_cwsig++;
                    
                }
 
                i_mps_cwsig = 0;

                // Walks the 24 Amplitude entries in order. j_loop2 is the group (0 to 7) and
                // j_loop1 the setting, with the same 1/2/0 modulo mapping as the bias pass.
                for (int j_loop2 = 0; j_loop2 < targetsweeps; j_loop2++)
                {
                    Index = j_loop2;
                    for (int j_loop1 = 1; j_loop1 <= PortCount; j_loop1++)
                    {
                        reading = Convert.ToDouble(Amplitude[i_mps_cwsig]);
                        if (j_loop1 % PortCount == 1)
                        {
                            // A group index below 4 is named "Chan k to Chan k+4", and any other
                            // "Chan k to Chan k-4", so group 6 gives "Chan 6 to Chan 2".
                            if(Index<4)
                                condName = "Source High Bias,MPA Preamp Off, Chan " + Convert.ToString(Index) + " to Chan " + Convert.ToString(Index + 4);
                            else
                                condName = "Source High Bias,MPA Preamp Off, Chan " + Convert.ToString(Index) + " to Chan " + Convert.ToString(Index - 4);

                            // The window is ±7 dB around the source level. Power_3 (-21) gives -28
                            // to -14, Power_1 gives -27 to -13, and Power_2 (-55) gives -62 to
                            // -48.
                            upperLimit = Convert.ToDouble(Power_3) + 7;
                            lowerLimit = Convert.ToDouble(Power_3) - 7;
                        }
                        else
                            if (j_loop1 % PortCount == 2)
                            {
                                if (Index < 4)
                                    condName = "Source High Bias,MPA Preamp On, Chan " + Convert.ToString(Index) + " to Chan " + Convert.ToString(Index + 4);
                                else
                                    condName = "Source High Bias,MPA Preamp On, Chan " + Convert.ToString(Index) + " to Chan " + Convert.ToString(Index - 4);

                                 upperLimit = Convert.ToDouble(Power_1) + 7;
                                 lowerLimit = Convert.ToDouble(Power_1) - 7;
                            }

                            else
                            {
                                if (Index < 4)
                                    condName = "Source Low Bias,MPA Preamp On, Chan " + Convert.ToString(Index) + " to Chan " + Convert.ToString(Index + 4);
                                else
                                    condName = "Source Low Bias,MPA Preamp On, Chan " + Convert.ToString(Index) + " to Chan " + Convert.ToString(Index - 4);

                                upperLimit = Convert.ToDouble(Power_2) + 7;
                                lowerLimit = Convert.ToDouble(Power_2) - 7;
                            }
                        // Advances once per reading and reaches 24 after the last group.
                        i_mps_cwsig++;

                         // Each reading is reported as its own condition with its limits. A failed
                         // reading clears success but does not stop the loop, so the remaining
                         // conditions are still reported.
                         readingPassed = MiscUtils.CheckLimits(reading, lowerLimit, upperLimit);
                        StatusService.UpdateConditionStatus(this, condName, reading, upperLimit, lowerLimit,
                            readingPassed ? CalTestStatusEnum.PASS : CalTestStatusEnum.FAIL);
                        success = success && readingPassed;
                    // The pause check and progress step run once per reading, 24 times in a
                    // completed run.
                    PauseService.Check(this);
                    IncrementProgress();
                   }
                }

  
              i_mps_cwsig = 0; 
            }

            catch (Exception ex)
            {
                // Logs the outer message and the inner exception's message if there is one; the
                // instrument is left as configured up to the point of failure.
                LoggingUtils.logErrorMessage(OperationName, ex.Message + " : " + (ex.InnerException != null ? ex.InnerException.Message : ""));
                success = false;
            }
            }
          

            // Every path that reaches here, including Cancel, calls UpdateStatus, and the method
            // returns the Status it sets. The logged duration runs from the start of UserRun.
            UpdateStatus(success); // Final status update
            TimeSpan TestSpan = System.DateTime.Now - startTime;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MODULE, "Test Duration: " + TestSpan.ToString());
            return Status;

        }
}
}
