/*
 * Runs an operator-assisted RF level check through cabled port pairs on an instrument driven by
 * text commands through mDut. After the operator accepts the cabling prompt, UserRun sets up a
 * basic mode at one fixed frequency. It then switches to a sequence mode and loads 24 source steps
 * and 24 matching acquisitions, starts the sequence and polls a status register until it reads
 * zero. Each acquisition's value is cut out of its fetch reply, checked against a ±1.5 window
 * around the source level of its step, and reported to StatusService. A cancelled prompt or any
 * exception makes the overall result fail before UpdateStatus runs.
 */
using System;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using System.IO;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Measurements
{
	/// <summary>
	/// Tags the class with algorithm number 853 and the shown display name for the test framework.
	/// </summary>
	[DesignerCategory("Code")]
    [CalTestAlgorithm(853, "Snoopy Verification TrigSeq Ver2")]
	internal class SnoopyVerificationTrigSeqVer2 : SelfTestMeasurementModule
	{
        /// <summary>
        /// Hands the component container to the base class and does no setup of its own.
        /// </summary>
        public SnoopyVerificationTrigSeqVer2(IContainer container)
            : base(container)
		{
		}

		/// <summary>
		/// Parameterless form; like the container form it leaves all setup to the base class.
		/// </summary>
		public SnoopyVerificationTrigSeqVer2()
		{
		}


		/// <summary>
		/// Only logs the operation name and start time, so every instrument setting is made inside
		/// UserRun.
		/// </summary>
		protected override void UserSetup()
		{
            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.DATA_FLOW, "Operation: " + OperationName); 
            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.DATA_FLOW, "Start Time - " + System.DateTime.Now.ToString ());

		}

        /// <summary>
        /// Writes one "freq,marker,status" line per entry of marker, so three markers give three
        /// lines built from freq[0..2], marker[0..2] and status[0..2]. The row count comes from
        /// marker alone, so freq and status must be at least as long or indexing throws.
        /// </summary>
        private void res_file(int[] freq, string[] marker, string[] status)
        {
          int i;
          StreamWriter sw;

          // The file name is relative, so it lands in the current working directory; an existing
          // file is removed first, so the file holds only this call's rows.
          FileInfo ft = new FileInfo("SnoopBalanceTest.txt");
          if (ft.Exists)
            ft.Delete();
          sw = ft.CreateText();

          for (i = 0; i < marker.GetLength(0); i++)
          {
            sw.WriteLine(freq[i] + "," + marker[i] + "," + status[i]);
          }
          // Flush and Close push the rows to disk and release the file so a later call can delete
          // it.
          sw.Flush();
          sw.Close();

        }

		/// <summary>
		/// Returns the Status set by UpdateStatus(tPass); the instrument is touched only when the
		/// operator accepts the cabling prompt.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] vars)
		{
            double val,limitlo,limithi;
            DateTime startTime = System.DateTime.Now;
            // NUM_PORT_TEST × NUM_ACQ = 8 × 3 = 24 readings, which must equal STEPS because the
            // check loop walks output[0..23] with one running count.
            int NUM_ACQ = 3;
            int NUM_PORT_TEST = 8;
            int STEPS = 24;
            bool readingPassed;
            bool  tPass = true;
		    double[]  perfActuals = new double[NUM_PORT_TEST * NUM_ACQ];
		    string[] perfMeasLabel = new string[NUM_PORT_TEST * NUM_ACQ];
		    string[] perfUnits = new string[NUM_PORT_TEST * NUM_ACQ];
            int count = 0;
            int commaIndex = 0;
            string results = null;
            string[] output = new string[STEPS];
            int index;
            int loops = 0;
            // Fits in UInt32 and is converted to "2000000000" without separators; the same value
            // is used for centre, source frequency, every list step and every acquisition.
            UInt32 startFreq = 2000000000;
            int test;
            int j;
            string RFIO0 =null;
            string RFIO1=null;
            string RFIO2=null;
            string RFIO3=null;
            string RFIO4=null;
            string RFIO5=null;
            string RFIO6=null;
            string RFIO7 =null;
            // Levels are strings because they are spliced directly into command text; the limit
            // code later parses highBias, high and low back to numbers.
            string high = "-20";
            string low = "-55";
            string highBias = "-21";
            string lowBias = "-20";
            string trigPulse = "5";
            string loGain = "-10";
            string hiGain = "-12";
            string hiMask1 = "-14";
            string hiMask2 = "-16";

                    RFIO4 = "RFIO4";
                    RFIO5 = "RFIO5";
                    RFIO6 = "RFIO6";
                    RFIO7 = "RFIO7";
                    RFIO0 = "RFIO0";
                    RFIO1 = "RFIO1";
                    RFIO2 = "RFIO2";
                    RFIO3 = "RFIO3";


		    ISequenceService  seqService = (ISequenceService) this.GetService(typeof(ISequenceService)); 
            string prompt = "Using qty. 4 of part number 5062-6681:\n" + "1)  Connect Port 0 to Port 4\n"  + "2)  Connect Port 1 to Port 5\n"  + "3)  Connect Port 2 to Port 6\n" +  "4)  Connect Port 3 to Port 7\n" +  "5)  Connect Trig 1,2 Out E6607 to Trig 1,2 In E6617" ;

			// A return of 2 takes the else branch, which logs an abort and fails the test without
			// sending any command; any other return runs the measurement.
			if (seqService.PopupDialogBox(prompt, "OK", "Cancel", "", "", "") != 2)
			{
				try
				{
                    //----- Measurement -------------------

		            mDut.TimeOut_ms = 120000;

                    //Basic mode
                        // Make sure Instrument = Basic then freq, Power Fixed and Bitmap off 

			            mDut.WriteDevice("INST:SEL BASIC;*OPC?");
                        // Reading the *OPC? reply waits for the mode change to finish and keeps
                        // each query paired with its reply; the text in results is overwritten by
                        // later reads.
                        results = mDut.ReadDevice();

            			// The port bitmap is fixed for the basic-mode setup; list mode is chosen
            			// later for the sequence.
            			mDut.WriteDevice("SOUR:LIST:MPAD:PORT:OUTP:BITM:MODE FIXED");

                        // Analyzer centre and source frequency both use startFreq, so the source
                        // sits at the middle of the 5 kHz span.
                        mDut.WriteDevice("FREQ:CENT " + Convert.ToString(startFreq));
			            mDut.WriteDevice("FREQ:SPAN 5 KHZ");
			            mDut.WriteDevice("SPEC:AVER:COUNT 5");

                        mDut.WriteDevice("SOUR:FREQ "+ Convert.ToString(startFreq));

                        mDut.WriteDevice("FEED:RF:PORT RFIN");
                        mDut.WriteDevice("FEED:RF:PORT:OUTPUT RFOUT");

                        mDut.WriteDevice("MPAD 1");

                        // The source runs at high (-20 dBm) with output on; continuous sweep is
                        // turned off so INIT takes one acquisition and the *OPC? reply waits for
                        // it.
                        mDut.WriteDevice("SOUR:POW:LEV:IMM:AMPL "+high);
			            mDut.WriteDevice("OUTP:STAT ON");
                        mDut.WriteDevice("INIT:CONT OFF");
                        mDut.WriteDevice("INIT;*OPC?");
			
                        results = mDut.ReadDevice();

            //Switch 2090 measurment mode to Sequence Analyzer mode 
	
                    mDut.WriteDevice("INST:SEL SEQAN;*OPC?");
                    // Waits on *OPC? so the switch to sequence mode is complete before list setup
                    // begins.
                    results = mDut.ReadDevice();

		            mDut.WriteDevice("INIT:CONT OFF");
                    mDut.WriteDevice("FEED:RF:PORT RFIN");
                    mDut.WriteDevice("FEED:RF:PORT:OUTPut RFOut");

		            mDut.WriteDevice(":MPADapter 1");

                	mDut.WriteDevice("OUTP ON");
		            // List mode lets each source step supply its own value in the last field of
		            // its STEP command.
		            mDut.WriteDevice("SOUR:LIST:MPAD:PORT:OUTP:BITM:MODE LIST");
                    // The count must match the STEP1 to STEP24 commands that follow.
                    mDut.WriteDevice(":SOURce:LIST:NUMBer:STEPs "+ System.Convert.ToString(STEPS));


                    // Steps come in eight groups of three at startFreq and 1 ms each, with powers
                    // highBias (-21), high (-20) and low (-55) dBm. Only the last field changes
                    // between groups, doubling 1, 2, 4 up to 128. This power order is what the
                    // check loop assumes when it picks limits by j: j=1 highBias, j=2 high, j=3
                    // low.
                    mDut.WriteDevice(":SOURce:LIST:STEP1:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,1");
                    mDut.WriteDevice(":SOURce:LIST:STEP2:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,1");
                    mDut.WriteDevice(":SOURce:LIST:STEP3:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + low+"dBm,'CW',CONT,1,OFF,1");
                    mDut.WriteDevice(":SOURce:LIST:STEP4:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,2");
                    mDut.WriteDevice(":SOURce:LIST:STEP5:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,2");
                    mDut.WriteDevice(":SOURce:LIST:STEP6:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + low+"dBm,'CW',CONT,1,OFF,2");
                    mDut.WriteDevice(":SOURce:LIST:STEP7:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,4");
                    mDut.WriteDevice(":SOURce:LIST:STEP8:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,4");
                    mDut.WriteDevice(":SOURce:LIST:STEP9:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + low+"dBm,'CW',CONT,1,OFF,4");
                    mDut.WriteDevice(":SOURce:LIST:STEP10:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,8");
                    mDut.WriteDevice(":SOURce:LIST:STEP11:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,8");
                    mDut.WriteDevice(":SOURce:LIST:STEP12:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + low+"dBm,'CW',CONT,1,OFF,8");
                    mDut.WriteDevice(":SOURce:LIST:STEP13:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,16");
                    mDut.WriteDevice(":SOURce:LIST:STEP14:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,16");
                    mDut.WriteDevice(":SOURce:LIST:STEP15:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + low+"dBm,'CW',CONT,1,OFF,16");
                    mDut.WriteDevice(":SOURce:LIST:STEP16:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,32");
                    mDut.WriteDevice(":SOURce:LIST:STEP17:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,32");
                    mDut.WriteDevice(":SOURce:LIST:STEP18:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + low+"dBm,'CW',CONT,1,OFF,32");
                    mDut.WriteDevice(":SOURce:LIST:STEP19:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,64");
                    mDut.WriteDevice(":SOURce:LIST:STEP20:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,64");
                    mDut.WriteDevice(":SOURce:LIST:STEP21:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + low+"dBm,'CW',CONT,1,OFF,64");
                    mDut.WriteDevice(":SOURce:LIST:STEP22:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + highBias + "dBm,'CW',CONT,1,OFF,128");
                    mDut.WriteDevice(":SOURce:LIST:STEP23:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) +"," + high +"dBm,'CW',CONT,1,OFF,128");
                    mDut.WriteDevice(":SOURce:LIST:STEP24:SET INT,1ms,NONE,DOWN,"+ System.Convert.ToString(startFreq) + "," + low+"dBm,'CW',CONT,1,OFF,128");
                 
                    // The list is switched on only after all 24 steps are loaded.
                    mDut.WriteDevice(":SOURce:LIST ON");

		            mDut.WriteDevice("LSEQuencer:MPADapter:PORT:INPut:MODE LIST");
		            // Equal to STEPS, so ACQ1 to ACQ24 line up by number with STEP1 to STEP24.
		            mDut.WriteDevice("LSEQuencer:NUMBer:ACQuire "+System.Convert.ToString(STEPS));

		            // Acquisitions come in groups of three per port name, in the order RFIO4,
		            // RFIO5, RFIO6, RFIO7, then RFIO0 to RFIO3. The first of each group passes
		            // trigPulse ("5") where the others pass high, plus one of loGain, hiGain,
		            // hiMask1 or hiMask2, cycling in that order. So ACQ1 to ACQ3 use RFIO4, land
		            // in output[0..2], and are labelled test 0, "Chan 0 to Chan 4".
		            mDut.WriteDevice(":LSEQ:ACQ1:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+loGain+","+RFIO4+",OFF");
                    // Each AST1 setup repeats the same .001, .002, 1 values and ends with the
                    // level its acquisition used.
                    mDut.WriteDevice("LSEQ:ACQ1:AST1:SETup .001, .002, 1," + trigPulse);
		              
                    mDut.WriteDevice(":LSEQ:ACQ2:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO4+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ2:AST1:SETup .001, .002, 1," + high);
		            
                    mDut.WriteDevice(":LSEQ:ACQ3:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO4+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ3:AST1:SETup .001, .002, 1," + high);
		              
                    mDut.WriteDevice(":LSEQ:ACQ4:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+hiGain+","+RFIO5+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ4:AST1:SETup .001, .002, 1," +trigPulse);
		             
                    mDut.WriteDevice(":LSEQ:ACQ5:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO5+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ5:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ6:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO5+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ6:AST1:SETup .001, .002, 1," +high);
		              
                    mDut.WriteDevice(":LSEQ:ACQ7:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+hiMask1+","+RFIO6+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ7:AST1:SETup .001, .002, 1," +trigPulse );
		              
                    mDut.WriteDevice(":LSEQ:ACQ8:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO6+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ8:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ9:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO6+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ9:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ10:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+hiMask2+","+RFIO7+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ10:AST1:SETup .001, .002, 1," +trigPulse );
		              
                    mDut.WriteDevice(":LSEQ:ACQ11:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO7+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ11:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ12:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO7+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ12:AST1:SETup .001, .002, 1,"+high);
		              
                    // The second cycle starts here with RFIO0 and repeats the loGain, hiGain,
                    // hiMask1, hiMask2 pattern.
                    mDut.WriteDevice(":LSEQ:ACQ13:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+loGain+","+RFIO0+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ13:AST1:SETup .001, .002, 1," +trigPulse );
		              
                    mDut.WriteDevice(":LSEQ:ACQ14:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO0+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ14:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ15:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO0+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ15:AST1:SETup .001, .002, 1,"+high);

                    mDut.WriteDevice(":LSEQ:ACQ16:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+hiGain+","+RFIO1+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ16:AST1:SETup .001, .002, 1," +trigPulse );
		              
                    mDut.WriteDevice(":LSEQ:ACQ17:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO1+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ17:AST1:SETup .001, .002, 1," + high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ18:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO1+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ18:AST1:SETup .001, .002, 1," + high );
		             
                    mDut.WriteDevice(":LSEQ:ACQ19:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+hiMask1+","+RFIO2+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ19:AST1:SETup .001, .002, 1,"+trigPulse );
		              
                    mDut.WriteDevice(":LSEQ:ACQ20:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO2+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ20:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ21:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO2+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ21:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ22:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+trigPulse+",ZERO,1ms,50ms,IMM,"+trigPulse+",0,Internal,"+hiMask2+","+RFIO3+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ22:AST1:SETup .001, .002, 1,"+trigPulse );
		              
                    mDut.WriteDevice(":LSEQ:ACQ23:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO3+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ23:AST1:SETup .001, .002, 1," +high );
		              
                    mDut.WriteDevice(":LSEQ:ACQ24:SET NONE,NONE,MS,"+Convert.ToString(startFreq)+"Hz,1,"+high+",ZERO,1ms,50ms,IMM,"+high+",0,Internal,"+high+","+RFIO3+",OFF");
                    mDut.WriteDevice("LSEQ:ACQ24:AST1:SETup .001, .002, 1," +high );


		            // Adds the source list loaded above to the sequence; the *OPC? that follows
		            // waits until all pending setup commands are done.
		            mDut.WriteDevice(":LSEQuencer:INCLude:SOURce YES");

                    mDut.WriteDevice("*OPC?");
		            results = mDut.ReadDevice();

		            // INIT, wait, read result
                    System.Threading.Thread.Sleep(1000);
                    // The one-second pause comes before the sequence start, after setup has
                    // already confirmed completion.
                    mDut.WriteDevice("INIT:LSEQ");

                     // STAT:OPER:COND? reads the SCPI operation condition register; a reply of "0"
                     // after trimming the trailing newline is taken as the sequence being
                     // finished.
                     mDut.WriteDevice("STAT:OPER:COND?");
                    results = mDut.ReadDevice();

                    // Queries back to back with no delay, at most 100000 more times, and leaves
                    // early only on "0".
                    while ((results.TrimEnd('\n')!="0") && loops<100000)
                    {
                        loops++;
                        mDut.WriteDevice("STAT:OPER:COND?");
                        results = mDut.ReadDevice();
                    }

                    // If the cap is reached first, this throw goes to the catch below, which fails
                    // the test before any reading is reported.
                    if (results.TrimEnd('\n')!="0")
                        throw new Exception("Sequence has not completed");

        		   // Fetches ACQ1 to ACQ24 in order, so output[k] holds the reply to acquisition
        		   // k+1.
        		   for (test = 0; test < STEPS; test++)
                    {
       		            mDut.WriteDevice("FETCH:LSEQ:ACQ"+Convert.ToString(test+1) + "?");
		                results = mDut.ReadDevice();
				// Drops the first 11 comma-separated fields and keeps everything after the 11th
				// comma, so "f1,…,f11,-20.3" becomes "-20.3". If fewer commas remain, IndexOf
				// returns -1 and Substring(0) leaves the text unchanged.
				for (index=0;index<11;index++)
				{
					commaIndex = results.IndexOf(",");
					results = results.Substring(commaIndex+1);
				}
				output[test] = results;
                      
                    }


		            // count runs 0 to 23 in acquisition order: the outer loop picks the port group
		            // and j picks the step within the group.
		            count = 0;
                    for (test = 0; test < NUM_PORT_TEST; test++)
                    {
                        // index equals test; groups 0-3 are labelled with index+4 and groups 4-7
                        // with index-4, so test 5 reads "Chan 5 to Chan 1".
                        index = test;
		                for (j = 1; j <= NUM_ACQ; j++)
		                {

                            // Invariant culture makes a "." decimal point parse the same on any
                            // machine locale.
                            val = Convert.ToDouble(output[count], System.Globalization.CultureInfo.InvariantCulture);

                            if (j == 1)
                            {
					            if (test < 4)
						            perfMeasLabel[count] = "Source High Bias,MPA Preamp Off, Chan " + Convert.ToString(index) + " to Chan " + Convert.ToString(index+4);
					            else
						            perfMeasLabel[count] = "Source High Bias,MPA Preamp Off, Chan " + Convert.ToString(index) + " to Chan " + Convert.ToString(index-4);
                                // highBias -21 gives a window of -22.5 to -19.5.
                                limithi = Convert.ToDouble(highBias) + 1.5;
                                limitlo = Convert.ToDouble(highBias) - 1.5;
                            }
                            else if (j == 2)
                            {
					            if (test < 4)
						            perfMeasLabel[count] = "Source High Bias,MPA Preamp On, Chan " + Convert.ToString(index) + " to Chan " + Convert.ToString(index+4);
					            else
						            perfMeasLabel[count] = "Source High Bias,MPA Preamp On, Chan " + Convert.ToString(index) + " to Chan " + Convert.ToString(index-4);
                                 // high -20 gives a window of -21.5 to -18.5.
                                 limithi = Convert.ToDouble(high) + 1.5;
                                 limitlo = Convert.ToDouble(high) - 1.5;
                            }
                            else
                            {
					            if (test < 4)
						            perfMeasLabel[count] = "Source Low Bias,MPA Preamp On, Chan " + Convert.ToString(index) + " to Chan " + Convert.ToString(index+4);
					            else
						            perfMeasLabel[count] = "Source Low Bias,MPA Preamp On, Chan " + Convert.ToString(index) + " to Chan " + Convert.ToString(index-4);
                                 // low -55 gives a window of -56.5 to -53.5.
                                 limithi = Convert.ToDouble(low) + 1.5;
                                 limitlo = Convert.ToDouble(low) - 1.5;
                            }

                            // Incremented before reporting, so the report below uses count - 1 to
                            // reach the current label.
                            count = count + 1;
		           
                            // The pass flag comes from val compared with limitlo and limithi.
                            readingPassed = MiscUtils.CheckLimits(val,limitlo,limithi);

            				// Each reading is reported on its own with its label, value, limits
            				// and pass or fail.
            				StatusService.UpdateConditionStatus(this, 
														perfMeasLabel[count - 1], 
														val, 
														limithi,
														limitlo,
														readingPassed ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);

            				// A single failed reading fails the whole test, but the loops go on,
            				// so all 24 readings are still reported.
            				tPass = tPass && readingPassed;
		
				            // Called once per reading, so a full run does 24 pause checks and 24
				            // progress increments.
				            PauseService.Check(this);
				            IncrementProgress();
			            }
                    }
                    count = 0;
			}
                catch (Exception e)
                {
                    // Logs the outer message and the inner message when there is one. Readings
                    // reported before the exception stay reported, and tPass becomes false.
                    LoggingUtils.logErrorMessage(OperationName, e.Message + " : " + (e.InnerException != null ? e.InnerException.Message : ""));
                    tPass = false;
                }
        			  	
			}
			else
			{
				// The abort path sends no instrument commands and reports no readings.
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DATA_FLOW, "User aborted the connection prompt");
				tPass = false;
			}

            // The combined flag decides the final status; the elapsed time since startTime is
            // logged at VERBOSE level and Status is returned.
            UpdateStatus (tPass);
            TimeSpan t = System.DateTime.Now - startTime;
            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.VERBOSE, "Test Duration: " + t.ToString ());
            return Status;

		}
	}
}
