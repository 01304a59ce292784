/*
 * Runs a two-pass loopback self-test on the device behind mDut, grading one power reading per port
 * path against fixed limits. UserRun first asks the operator to cable the ports and stops if they
 * cancel. Otherwise it programs a 16-step source list and 16 matching list-sequencer acquisitions,
 * with a high and a low level for each of eight paths. It starts the sequence, polls until the
 * device reports idle, and fetches one value per acquisition. It then repeats this with an 8-step,
 * single-level list. Each of the 24 parsed readings is posted as a pass/fail condition, and any
 * failure or exception clears the overall result handed to UpdateStatus.
 */
using System;
using System.IO;
using System.Threading;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.Apa.MfgTools.MfgUtils;


namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Measurements
{
   /// <summary>
   /// Registers the measurement with the test framework under id 852 as an adjustment operation
   /// that is repeated on recovery; the class body holds the setup logging, the two-pass sequence
   /// run and a CSV result writer.
   /// </summary>
   [CalTestAlgorithmAttribute(852,
                            "Snoopy Verification TrigSeq",
                            OperationTypeEnum.Adjustment,
                            OperationRecoverTypeEnum.Repeat)]
   [System.ComponentModel.DesignerCategory("Code")]
   class SnoopyVerificationTrigSeq : SelfTestMeasurementModule
   {
        /// <summary>
        /// Lets the designer host create the module inside a component container; the base class
        /// does all the work.
        /// </summary>
        public SnoopyVerificationTrigSeq(System.ComponentModel.IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Parameterless construction for when the module is built outside a designer container.
        /// </summary>
        public SnoopyVerificationTrigSeq()
        {
        }

        /// <summary>
        /// Only logs the operation name and a start timestamp; all instrument setup happens inside
        /// UserRun.
        /// </summary>
        protected override void UserSetup()
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Operation: " + OperationName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Start Time - " + DateTime.Now.ToString());
        }

       /// <summary>
       /// Writes one CSV line per entry of marker in the form "freq,marker,status"; freq and status
       /// must be at least as long as marker or indexing throws.
       /// </summary>
       private void res_file(int[] freq,string[] marker, string[] status)
       {
           StreamWriter sw;
           // The relative path resolves against the process working directory, and any existing
           // file is deleted first so each call starts with a fresh file rather than appending.
           FileInfo fi = new FileInfo("SnoopBalanceTest.txt");
           if (fi.Exists) fi.Delete();
           sw = fi.CreateText() ;
           // The row count comes from marker alone, so extra entries in freq or status are
           // ignored.
           int n_data  = marker.GetLength(0);
           for (int i = 0; i < n_data; i++)
           {
               // Convert.ToString on an int uses the current culture, which for plain integers
               // gives the usual digit string.
               sw.WriteLine (Convert.ToString(freq[i]) + "," + marker[i] + "," + status[i]);
           }
           sw.Flush();
           sw.Close();
       }


        /// <summary>
        /// Returns the framework Status after UpdateStatus(overAll); overAll starts true and is
        /// cleared by a cancelled prompt, any limit failure, or any exception raised while talking
        /// to the device or parsing replies.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            double val, plim, nlim;
            bool opresult;
            string condName;

            // num_of_sweeps times num_paths gives NROWS = 24, which equals the 16 first-pass
            // checks plus the 8 second-pass checks, each of which calls IncrementProgress.
            int num_of_sweeps = 3;
            int num_paths = 8;
            bool overAll = true;
            DateTime StartTime = DateTime.Now;
           
	        // testArray, measStatus and waveStr are sized to NROWS but are not read by anything
	        // else in this method.
	        int NROWS = num_paths*num_of_sweeps;
	        double [] testArray = new double[NROWS];
	        string [] measStatus = new string[NROWS];
            String [] waveStr = new String [NROWS];
            // strArray holds the 16 first-pass results in acquisition order and strArray2 the 8
            // second-pass results; the grading loops below depend on this ordering.
            string[] strArray = new string[16];
            string[] strArray2 = new string[8];
	
	        int x,i;
	        int cnt = 0;
	        // Every source step and acquisition in both passes uses this single fixed frequency.
	        uint startFreq = 2000000000;
	        int commaIndex=0;
	        string meas = null;

	        string highbias="-20";
	        string lowbias="-55";
	        // highbiasLIM drives both the second-pass source level and the centre of the
	        // second-pass limits, so changing it moves both together.
	        string highbiasLIM="-21";
	        string testPow = "-20";
	        string sweeptime = "5";
	
	        ISequenceService seqService = (ISequenceService)GetService(typeof(ISequenceService));
	        string prompt = "Using qty. 4 of part number 5062-6681:\n1)  Connect Port 0 to Port 4\n2)  Connect Port 1 to Port 5\n3)  Connect Port 2 to Port 6\n4)  Connect Port 3 to Port 7\n5)  Connect Trig 1,2 Out E6607 to Trig 1,2 In E6617";


	        // A return of 2 from the dialog is treated as Cancel, and the method then skips
	        // straight to UpdateStatus with a failing result without touching the device.
	        if (seqService.PopupDialogBox(prompt, "OK", "Cancel", "", "", "") == 2)
	        {
		        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "User aborted the connection prompt");
		        overAll = false;
	        }
	
	        else 
	        try
	        {
		        // A 120 s I/O timeout is set before any device query, so a slow *OPC? or FETCH
		        // reply does not time out early.
		        mDut.TimeOut_ms = 120000;
		        // In SCPI, *OPC? returns only after pending operations finish, so reading its
		        // reply here waits for the mode switch before any further configuration.
		        mDut.WriteDevice("INST:SEL SEQAN;*OPC?");
		        meas = mDut.ReadDevice();
		        mDut.WriteDevice("INIT:CONT OFF");
		        mDut.WriteDevice("FEED:RF:PORT RFIN");
		        mDut.WriteDevice("FEED:RF:PORT:OUTPut RFOut");
		        mDut.WriteDevice(":MPADapter 1");
		        mDut.WriteDevice("OUTP ON");
		        // The last field of each step doubles per pair of steps (1, 2, 4 … 128), giving
		        // one value per path. Steps 2k-1 and 2k share it, with the high level first and
		        // the low level second.
		        mDut.WriteDevice("SOUR:LIST:MPAD:PORT:OUTP:BITM:MODE LIST");
		        mDut.WriteDevice(":SOURce:LIST:NUMBer:STEPs 16");
		        // The 16 steps run in path order, high then low. This must match the acquisition
		        // order below and the idx1 walk in the grading loop, or readings get labelled with
		        // the wrong path and limits.
		        mDut.WriteDevice(":SOURce:LIST:STEP1:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,1");
		        mDut.WriteDevice(":SOURce:LIST:STEP2:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,1");
		        mDut.WriteDevice(":SOURce:LIST:STEP3:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,2");
		        mDut.WriteDevice(":SOURce:LIST:STEP4:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,2");
		        mDut.WriteDevice(":SOURce:LIST:STEP5:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,4");
		        mDut.WriteDevice(":SOURce:LIST:STEP6:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,4");
		        mDut.WriteDevice(":SOURce:LIST:STEP7:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,8");
		        mDut.WriteDevice(":SOURce:LIST:STEP8:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,8");
		        mDut.WriteDevice(":SOURce:LIST:STEP9:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,16");
		        mDut.WriteDevice(":SOURce:LIST:STEP10:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,16");
		        mDut.WriteDevice(":SOURce:LIST:STEP11:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,32");
		        mDut.WriteDevice(":SOURce:LIST:STEP12:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,32");
		        mDut.WriteDevice(":SOURce:LIST:STEP13:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,64");
		        mDut.WriteDevice(":SOURce:LIST:STEP14:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,64");
		        mDut.WriteDevice(":SOURce:LIST:STEP15:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbias + "dBm,'CW',CONT,1,OFF,128");
		        mDut.WriteDevice(":SOURce:LIST:STEP16:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + lowbias + "dBm,'CW',CONT,1,OFF,128");
		
		        // The list is enabled only after all 16 steps are defined, so the sequencer picks
		        // up the complete list.
		        mDut.WriteDevice(":SOURce:LIST ON");
		        mDut.WriteDevice("LSEQuencer:MPADapter:PORT:INPut:MODE LIST");
		        mDut.WriteDevice("LSEQuencer:NUMBer:ACQuire 16");
		
		        // Acquisitions come in pairs per input port (RFIO4, 4, 5, 5, 6, 6, 7, 7, then 0,
		        // 0, 1, 1, 2, 2, 3, 3). Acquisition n is therefore taken on the port the
		        // connection prompt pairs with the output driven by step n.
		        mDut.WriteDevice(":LSEQ:ACQ1:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO4,OFF");
		        mDut.WriteDevice("LSEQ:ACQ1:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ2:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO4,OFF");
		        mDut.WriteDevice("LSEQ:ACQ2:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ3:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO5,OFF");
		        mDut.WriteDevice("LSEQ:ACQ3:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ4:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO5,OFF");
		        mDut.WriteDevice("LSEQ:ACQ4:AST1:SETup 0.010000, 0.015000, 1," + testPow);

		        mDut.WriteDevice(":LSEQ:ACQ5:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO6,OFF");
		        mDut.WriteDevice("LSEQ:ACQ5:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ6:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +"dBm" + ",0,Internal," + testPow + ",RFIO6,OFF");
		        mDut.WriteDevice("LSEQ:ACQ6:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ7:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO7,OFF");
		        mDut.WriteDevice("LSEQ:ACQ7:AST1:SETup 0.010000, 0.015000, 1," + testPow);

		        mDut.WriteDevice(":LSEQ:ACQ8:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO7,OFF");
		        mDut.WriteDevice("LSEQ:ACQ8:AST1:SETup 0.010000, 0.015000, 1," + testPow);

		        mDut.WriteDevice(":LSEQ:ACQ9:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO0,OFF");
		        mDut.WriteDevice("LSEQ:ACQ9:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ10:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO0,OFF");
		        mDut.WriteDevice("LSEQ:ACQ10:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ11:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO1,OFF");
		        mDut.WriteDevice("LSEQ:ACQ11:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ12:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO1,OFF");
		        mDut.WriteDevice("LSEQ:ACQ12:AST1:SETup 0.010000, 0.015000, 1," + testPow);

		        mDut.WriteDevice(":LSEQ:ACQ13:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO2,OFF");
		        mDut.WriteDevice("LSEQ:ACQ13:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ14:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO2,OFF");
		        mDut.WriteDevice("LSEQ:ACQ14:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ15:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO3,OFF");
		        mDut.WriteDevice("LSEQ:ACQ15:AST1:SETup 0.010000, 0.015000, 1," + testPow);
		
		        mDut.WriteDevice(":LSEQ:ACQ16:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + testPow + ",ZERO,50ms,50ms,IMM," + testPow +",0,Internal," + testPow + ",RFIO3,OFF");
		        mDut.WriteDevice("LSEQ:ACQ16:AST1:SETup 0.010000, 0.015000, 1," + testPow);

		        // Includes the source list in the sequencer run, so steps and acquisitions advance
		        // together once the sequence is initiated.
		        mDut.WriteDevice(":LSEQuencer:INCLude:SOURce YES");

                // Waits for all configuration to be accepted, then pauses a further second before
                // initiating; the reply itself is discarded.
                mDut.WriteDevice("*OPC?");
                meas = mDut.ReadDevice();
                Thread.Sleep(1000);
		        // Starts the list sequence; completion is detected by polling the operation
		        // condition register below.
		        mDut.WriteDevice("INIT:LSEQ");
		
		        // In SCPI the operation condition register reads 0 when no operation is in
		        // progress, so a reply of "0" is taken to mean the sequence has finished.
		        mDut.WriteDevice("STAT:OPER:COND?");
		        meas = mDut.ReadDevice();
		        // Polls back to back with no delay, up to 100000 extra queries. The trailing
		        // newline is trimmed so a reply like "0\n" compares equal to "0".
		        while ((meas.TrimEnd('\n') != "0") && (cnt < 100000))
		        {
			        cnt = cnt + 1;
			        mDut.WriteDevice("STAT:OPER:COND?");
			        meas = mDut.ReadDevice();
		        }
		        // If the register never returned to 0 within the poll limit, the throw lands in
		        // the catch below and fails the whole run.
		        if (meas.TrimEnd('\n') != "0")
		        {
                    throw new Exception("Sequence has not completed");
		        }
	
		        // Acquisitions are 1-based on the device, so x + 1 maps array slot 0 to ACQ1.
		        for (x = 0; x < 16; x++)
		        {
			
			        mDut.WriteDevice("FETCH:LSEQ:ACQ" + Convert.ToString(x+1) + "?");
			        meas = mDut.ReadDevice();
			
			        // Eleven passes each drop everything up to and including the next comma,
			        // leaving the text after the eleventh comma. If a reply has fewer commas,
			        // IndexOf returns -1 and Substring(0) leaves the rest unchanged.
			        for (i = 0; i <= 10; i++)
			        {
				        commaIndex = meas.IndexOf(",");
				        meas = meas.Substring(commaIndex + 1);
			        }
			        strArray[x] = meas;
		        }

                // Reconfigures the already selected mode for the second pass without waiting on
                // *OPC?. The new step and acquisition counts replace the 16-entry setup used in
                // the first pass.
                mDut.WriteDevice("INST:SEL SEQAN");
		        mDut.WriteDevice("SOUR:LIST:MPAD:PORT:OUTP:BITM:MODE LIST");
		        // Eight steps, one per path, all at highbiasLIM, using the same doubling last
		        // field (1 … 128) as the first pass.
		        mDut.WriteDevice(":SOURce:LIST:NUMBer:STEPs 8");
		        mDut.WriteDevice(":SOURce:LIST:STEP1:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,1");
		        mDut.WriteDevice(":SOURce:LIST:STEP2:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,2");
		        mDut.WriteDevice(":SOURce:LIST:STEP3:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,4");
		        mDut.WriteDevice(":SOURce:LIST:STEP4:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,8");
		        mDut.WriteDevice(":SOURce:LIST:STEP5:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,16");
		        mDut.WriteDevice(":SOURce:LIST:STEP6:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,32");
		        mDut.WriteDevice(":SOURce:LIST:STEP7:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,64");
		        mDut.WriteDevice(":SOURce:LIST:STEP8:SET INT,1ms,NONE,DOWN," + Convert.ToString(startFreq) + "," + highbiasLIM + "dBm,'CW',CONT,1,OFF,128");
		
		        mDut.WriteDevice(":SOURce:LIST ON");
		        mDut.WriteDevice("LSEQuencer:MPADapter:PORT:INPut:MODE LIST");
		        mDut.WriteDevice("LSEQuencer:NUMBer:ACQuire 8");
		
		        // One acquisition per path in path order (RFIO4, 5, 6, 7, 0, 1, 2, 3), so
		        // strArray2[k] lines up with path k in the second grading loop.
		        mDut.WriteDevice(":LSEQ:ACQ1:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-10,RFIO4,OFF");
		        mDut.WriteDevice("LSEQ:ACQ1:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);

		        mDut.WriteDevice(":LSEQ:ACQ2:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-12,RFIO5,OFF");
		        mDut.WriteDevice("LSEQ:ACQ2:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);
		
		        mDut.WriteDevice(":LSEQ:ACQ3:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-14,RFIO6,OFF");
		        mDut.WriteDevice("LSEQ:ACQ3:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);
		
		        mDut.WriteDevice(":LSEQ:ACQ4:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-16,RFIO7,OFF");
		        mDut.WriteDevice("LSEQ:ACQ4:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);
		
		        mDut.WriteDevice(":LSEQ:ACQ5:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-10,RFIO0,OFF");
		        mDut.WriteDevice("LSEQ:ACQ5:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);
		
		        mDut.WriteDevice(":LSEQ:ACQ6:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-12,RFIO1,OFF");
		        mDut.WriteDevice("LSEQ:ACQ6:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);
		
		        mDut.WriteDevice(":LSEQ:ACQ7:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-14,RFIO2,OFF");
		        mDut.WriteDevice("LSEQ:ACQ7:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);
		
		        mDut.WriteDevice(":LSEQ:ACQ8:SET NONE,NONE,MS," + Convert.ToString(startFreq) + "Hz,1," + sweeptime + ",ZERO,500ms,500ms,IMM," + sweeptime +",0,Internal,-16,RFIO3,OFF");
		        mDut.WriteDevice("LSEQ:ACQ8:AST1:SETup 0.010000, 0.015000, 1," + sweeptime);
		
		        mDut.WriteDevice(":LSEQuencer:INCLude:SOURce YES");

		        mDut.WriteDevice("*OPC?");
                meas = mDut.ReadDevice();
		        Thread.Sleep(1000);
		        mDut.WriteDevice("INIT:LSEQ");
		
		        // The poll counter is reset because cnt still holds the first-pass count; without
		        // this the second wait could give up almost at once.
		        cnt = 0;
		
		        mDut.WriteDevice("STAT:OPER:COND?");
		        meas = mDut.ReadDevice();
		        while ((meas.TrimEnd('\n') != "0") && (cnt < 100000))
		        {
			        cnt = cnt + 1;
			        mDut.WriteDevice("STAT:OPER:COND?");
			        meas = mDut.ReadDevice();
		        }
		        if (meas.TrimEnd('\n') != "0")
		        {
			        throw new Exception("Sequence has not completed");
		        }
	
		        // Same fetch-and-strip parsing as the first pass, over 8 acquisitions.
		        for (x = 0; x < 8; x++)
		        {
			
			        mDut.WriteDevice("FETCH:LSEQ:ACQ" + Convert.ToString(x+1) + "?");
			        meas = mDut.ReadDevice();
			
			        for (i = 0; i <= 10; i++)
			        {
				        commaIndex = meas.IndexOf(",");
				        meas = meas.Substring(commaIndex + 1);
			        }
			        strArray2[x] = meas;
		        }

                // idx1 walks strArray sequentially across both inner iterations, so path p reads
                // strArray[2p] for the high level and strArray[2p+1] for the low level.
                int idx1 = 0;
                int ii1 = 0;
		        for (ii1 = 0; ii1 < num_paths; ii1++)
		        {
			        cnt = ii1;
			
			        // i1 = 1 grades the high-bias reading and i1 = 2 the low-bias reading,
			        // matching the high-then-low step order programmed earlier.
			        for (int i1 = 1; i1 <= 2; i1++)
			        {
				        // Parsing uses the invariant culture, so the device's decimal point parses
				        // the same whatever the host locale.
				        val = Convert.ToDouble(strArray[idx1], System.Globalization.CultureInfo.InvariantCulture);
				
				
					        if (i1 == 1)
					        {
						        // Paths 0 to 3 are labelled as going to channel p + 4 and paths 4
						        // to 7 to channel p - 4. For example, path 5 becomes "Chan 5 to
						        // Chan 1", which matches the RFIO1 pair at acquisitions 11 and 12.
						        if (cnt < 4)
							        condName = "Source High Bias,MPA Preamp On, Chan " + Convert.ToString(cnt) + " to Chan " + Convert.ToString(cnt + 4);
						        else
							        condName = "Source High Bias,MPA Preamp On, Chan " + Convert.ToString(cnt) + " to Chan " + Convert.ToString(cnt - 4);
						        // The window is the programmed level ±1.5, so high bias -20 gives
						        // limits -21.5 to -18.5, and low bias -55 gives -56.5 to -53.5.
						        plim = Convert.ToDouble(highbias) + 1.5;
						        nlim = Convert.ToDouble(highbias) - 1.5;
					        }
					        else
					        {
						        if (cnt < 4)
							        condName = "Source Low Bias,MPA Preamp On, Chan " + Convert.ToString(cnt) + " to Chan " + Convert.ToString(cnt + 4);
						        else
							        condName = "Source Low Bias,MPA Preamp On, Chan " + Convert.ToString(cnt) + " to Chan " + Convert.ToString(cnt - 4);
						        plim = Convert.ToDouble(lowbias) + 1.5;
						        nlim = Convert.ToDouble(lowbias) - 1.5;
					        }
					        // The index advances before the limit check, so it stays in step with
					        // strArray even when a reading fails.
					        idx1++;
					        // CheckLimits takes the lower bound before the upper, while
					        // UpdateConditionStatus takes upper then lower; the argument order
					        // differs between the two calls.
					        opresult = MiscUtils.CheckLimits(val, nlim, plim);
					        this.StatusService.UpdateConditionStatus(this, condName, val, plim, nlim, opresult ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);

					        // This evaluates as (overAll && opresult), so a single failure keeps
					        // overAll false for the rest of the run.
					        overAll = (overAll && opresult ? true : false);
					        PauseService.Check(this);
					        // Runs after each reported condition, giving the pause service a
					        // chance to hold the run and advancing progress once per reading, 16
					        // times in this loop.
					        IncrementProgress();
			        }

		        }

		        // The second pass grades one reading per path, eight in all, with the same channel
		        // labelling as the first pass.
		        for (ii1 = 0; ii1 < num_paths; ii1++)
		        {
			        cnt = ii1;

			        // strArray2 is indexed directly by path because the second-pass acquisitions
			        // were programmed in path order.
			        val = Convert.ToDouble(strArray2[ii1], System.Globalization.CultureInfo.InvariantCulture);
			        if (cnt < 4)
				        condName = "Source High Bias,MPA Preamp Off,Chan " + Convert.ToString(cnt) + " to Chan " + Convert.ToString(cnt + 4);
			        else
				        condName = "Source High Bias,MPA Preamp Off,Chan " + Convert.ToString(cnt) + " to Chan " + Convert.ToString(cnt - 4);
			        // With highbiasLIM at -21, the window is -22.5 to -19.5.
			        plim = Convert.ToDouble(highbiasLIM) + 1.5;
			        nlim = Convert.ToDouble(highbiasLIM) - 1.5;

			        opresult = MiscUtils.CheckLimits(val, nlim, plim);
			        this.StatusService.UpdateConditionStatus(this, condName, val, plim, nlim, opresult ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);

			        overAll = (overAll && opresult ? true : false);
			        PauseService.Check(this);
			        IncrementProgress();
		        }
	        }
	           catch (Exception ex)
	        {
		        // Any device, polling, parsing or status-service exception ends up here.
		        // Conditions already posted keep their results, and the remaining ones are simply
		        // not reported.
		        LoggingUtils.logErrorMessage(OperationName, ex.Message + " : " + (ex.InnerException != null ? ex.InnerException.Message : ""));
		        overAll = false;
	        }
         
            // Runs on every path, including a cancelled prompt and a caught exception, so the
            // framework always receives the overall result.
            UpdateStatus(overAll);
	        // Duration runs from the start of UserRun, which includes the time the operator spent
	        // at the connection prompt.
	        TimeSpan t2 = DateTime.Now - StartTime;
	        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Details, "Test Duration: " + t2.ToString());
	        return Status;

	    }
   }
}
