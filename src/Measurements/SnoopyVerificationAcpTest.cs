/*
 * Runs an adjacent-channel-power verification of the device through four signal paths, two
 * internal and two external loopback, after the operator confirms the cable connections. UserRun
 * sets up the source and analyzer with device commands. For each path it then sets switch latches,
 * steps the source level from -5 to -25 dBm, fetches ACP results, and checks the adjacent and
 * alternate values against limits chosen by level and path. Every check goes to the status service
 * and is ANDed into one pass flag. unlock_latches releases the latches after each path and again
 * in a finally block, and result_file_align writes the collected table to a text file only when
 * all four paths finish.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using System.IO;
using Agilent.CalTest.ModuleCommon;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.TMFramework.ComponentModel;

using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Measurements
{
    /// <summary>
    /// Registers the module with the test framework under algorithm number 851 as a software
    /// verification operation.
    /// </summary>
    [CalTestAlgorithmAttribute(851, "Snoopy Verification Acp", OperationTypeEnum.SoftwareVerification, OperationRecoverTypeEnum.SkipForAdjustment)]
    [DesignerCategory("Code")]
    class SnoopyVerificationAcpTest : SelfTestMeasurementModule
    {
        /// <summary>
        /// Container-based constructor for designer hosting; it only forwards to the base class.
        /// </summary>
        public SnoopyVerificationAcpTest(IContainer container)
            : base(container)
        {
            //Constructor 
        }

        public SnoopyVerificationAcpTest()
        {
            //Constructor 
        }

        /// <summary>
        /// Logs the operation name and the local start time at Production verbosity before the run
        /// starts; DateTime.ToString uses the current culture's format.
        /// </summary>
        protected override void UserSetup()
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Operation: " + OperationName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Start Time - " + DateTime.Now.ToString());
        }


        /// <summary>
        /// Writes one CSV line per power point to acp_test.txt in the current working directory,
        /// deleting any earlier file first. Each line holds the power value, then
        /// adjacent/alternate pairs for paths 0 to 3 in order. Both level arrays must have at least
        /// four rows and at least power.Length columns, or the loop throws
        /// IndexOutOfRangeException. Doubles are converted with the current culture.
        /// </summary>
        private void result_file_align(int[] power, double[,] adjlevel, double[,] altlevel)
        {
            //convert array to file
            FileInfo finfo = new FileInfo("acp_test.txt");
            if (finfo.Exists == true) finfo.Delete();
            StreamWriter sw = finfo.CreateText();

            int len = power.Length;
            for (int i = 0; i < len; i++)
                sw.WriteLine(Convert.ToString(power[i]) + "," +
                            Convert.ToString(adjlevel[0, i]) + "," +
                            Convert.ToString(altlevel[0, i]) + "," +
                            Convert.ToString(adjlevel[1, i]) + "," +
                            Convert.ToString(altlevel[1, i]) + "," +
                            Convert.ToString(adjlevel[2, i]) + "," +
                            Convert.ToString(altlevel[2, i]) + "," +
                            Convert.ToString(adjlevel[3, i]) + "," +
                            Convert.ToString(altlevel[3, i]));
            
            // Flush and Close complete the file; nothing is written if an exception occurs earlier
            // in UserRun, because this method is only called after all four paths.
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Selects each switch latch in a fixed list (eight terminal-switch ports, eight transmit
        /// attenuators, eight loopback-switch ports and the two grouped port-switch latches, 26 in
        /// all) and sends LOCK OFF after each selection. Each LOCK OFF acts on the latch selected
        /// just before it, so the pairs must stay in this order. UserRun calls it after every path
        /// and again in its finally block, so it must be safe to repeat.
        /// </summary>
        private void unlock_latches()
        {
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_0'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_1'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_2'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_3'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_4'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_5'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_6'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_7'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");



            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_1'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_2'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_3'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_4'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_5'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_6'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_7'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_0'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_0'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_1'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_2'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_3'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_4'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_5'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_6'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_7'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
            mDut.WriteDevice("SERV:LATCH:LOCK OFF");
        }

        
        /// <summary>
        /// Runs the whole verification and returns the framework Status set by UpdateStatus. The
        /// vars argument is not read. A Cancel at the connection prompt skips all instrument
        /// commands and reports failure.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Limit pairs in dB. The RS pair applies to adjacent-channel results and to alternate
            // results of the external paths at levels of -11 dBm and below. The US pairs apply to
            // the other alternate-channel results.
            const double upper_limit_RSe = -35;
            const double lower_limit_RSe = -60;
            const double upper_limit_RSa = -50;
            const double lower_limit_RSa = -68;
            const double upper_limit_USe = -50;
            const double lower_limit_USe = -62;
            const double upper_limit_USa = -55;
            const double lower_limit_USa = -72;

            bool passFlag = true;

            DateTime startTime = DateTime.Now;

            // Integer division: 3600 / 100 = 36, so conditionString below has 8 * 36 * 1 * 2 = 576
            // slots; only slot 0 is written, as a scratch buffer for each command string.
            const int ATTENUATOR_GRANULARITY = 3600 / 100;
            const int NUMBER_SETTING_PER_FREQ_LOOP = 1;

            string[] conditionString = new string[8 * ATTENUATOR_GRANULARITY * NUMBER_SETTING_PER_FREQ_LOOP * 2];

            // np is the number of signal paths (loop index j). The power sweep runs from pstart
            // down to pstop in 1 dB steps.
            int np = 4;
            int pstart = -5;    // starting power level
            int pstop = -25;   // stop power level

            // Column count is pstart - pstop + 1 = -5 - (-25) + 1 = 21, one column per entry in
            // pl.
            double[,] adjlevel = new double[np, pstart - pstop + 1];
            double[,] altlevel = new double[np, pstart - pstop + 1];
            int[] pwr_index = new int[pstart - pstop + 1];

            bool statCheck;
            double upper_limit;
            double lower_limit;
            double measured_result;

            // The sweep levels in dBm; its 21 entries must match the array width above, because
            // index i advances once per entry and would run past column 20 otherwise.
            List<double> pl = new List<double>(new double[] { -5, -6, -7, -8, -9, -10, -11, -12, -13, -14, -15, -16, -17, -18, -19, -20, -21, -22, -23, -24, -25});

            //total work to be done in the loop
            int totalProgressSteps = np*(pstart - pstop + 1);
            //update Progress bar
            SetProgressBarTotalSteps(totalProgressSteps);

            // The dialog asks the operator to cable port pairs 0-4, 1-5, 2-6 and 3-7, which the
            // external loopback paths rely on. Only Cancel aborts; any other returned value
            // proceeds.
            ISequenceService svcSequencer = (ISequenceService)GetService(typeof(ISequenceService));
            string MsgText = "Using qty. 4 of part number 5062-6681:\n1)  Connect Port 0 to Port 4\n2)  Connect Port 1 to Port 5\n3)  Connect Port 2 to Port 6\n4)  Connect Port 3 to Port 7";
            DialogResult response = (DialogResult)svcSequencer.PopupDialogBox(MsgText, "OK", "Cancel", "", "", "");

            if (response == DialogResult.Cancel)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "User aborted the connection prompt");
                passFlag = false;
            }
            else
            {
                try
                {
                    // 3,400,000,000 Hz exceeds int.MaxValue, hence uint; the same value sets both
                    // the analyzer center frequency and the source frequency.
                    const uint CENTER_FREQUENCY = 3400000000;
                    double src_level = -90;
                    int channel = 0;

                    // set various instrument parameters
                    mDut.WriteDevice("FEED:RF:PORT RFIN");
                    // Selects RF input and output routing and the MPAD subsystem before the
                    // analyzer mode is chosen.
                    mDut.WriteDevice("FEED:RF:PORT:OUTP RFO");
                    mDut.WriteDevice("MPAD 1");

                    mDut.WriteDevice(":SOUR:RAD:ARB:STATE OFF");
                    mDut.WriteDevice(":INST:SEL SA; ");

                    mDut.WriteDevice(":CONF:SAN; ");

                    mDut.WriteDevice("MPAD:GAIN OFF");
                    mDut.WriteDevice("SENS:POW:RF:GAIN:STAT OFF");

                    // Fixed pauses like this are the only wait after these writes, since no
                    // completion query is sent here.
                    Thread.Sleep(500);

                    int set_alc, amproffset;
                    double freq_index;

                    set_alc = 1;    //instrument.ALC_OFF
                    // amproffset is reassigned to 0 on the next line, so the mechanical
                    // attenuation written below is always 0 dB.
                    amproffset = src_level > -20 ? 15 : 0;
                    amproffset = 0;
                    conditionString[0] = ":SENS:FREQ:CENT " + Convert.ToString(CENTER_FREQUENCY);
                    mDut.WriteDevice(conditionString[0]);
                    conditionString[0] = ":SOUR:FREQ " + Convert.ToString(CENTER_FREQUENCY) + "; ";
                    mDut.WriteDevice(conditionString[0]);
                    conditionString[0] = ":SENS:POW:RF:ATT " + amproffset + "; ";
                    mDut.WriteDevice(conditionString[0]);
                    // Reference level is src_level + 6, e.g. -90 + 6 = -84 dBm.
                    conditionString[0] = ":DISP:WIND:TRACE:Y:SCALE:RLEVEL " + Convert.ToString(src_level + 6) + "; ";
                    mDut.WriteDevice(conditionString[0]);
                    Thread.Sleep(500);

                    // The source starts at -90 dBm with ALC setting 1; the sweep below overwrites
                    // the level for each measurement.
                    conditionString[0] = ":SOUR:POW:LEV:IMM:AMPL " + Convert.ToString(src_level) + " DBM; ";
                    mDut.WriteDevice(conditionString[0]);
                    conditionString[0] = ":SOUR:POW:ALC " + Convert.ToString(set_alc);
                    mDut.WriteDevice(conditionString[0]);
                    mDut.WriteDevice(":SOUR:RAD:ARB:STATE OFF");
                    mDut.WriteDevice("OUTP:STAT ON");
                    Thread.Sleep(500);

                    mDut.WriteDevice(":INST:SEL SA; ");
                    conditionString[0] = ":SENS:POW:RF:ATT " + Convert.ToString(amproffset) + "; ";
                    mDut.WriteDevice(conditionString[0]);
                    Thread.Sleep(1000);

                    mDut.WriteDevice(":SOUR:RAD:ARB:STATE OFF");
                    // Loads the waveform file named in the command. The *OPC? query that follows
                    // blocks until the device replies, so the read waits for the pending
                    // operations to complete.
                    mDut.WriteDevice(":SOUR:RAD:ARB:WAV \"WCDMA_1DPCH.WFM\";  ");
                    mDut.WriteDevice("*OPC?");
                    string str1 = mDut.ReadDevice();                
                    MsgText = str1.TrimEnd('\n');

                    // channel is fixed at 0, so the sample-clock value sent is always 70.
                    freq_index = channel == 0 ? 70 : 100;
                    conditionString[0] = ":SOUR:RAD:ARB:RSC " + Convert.ToString(freq_index);
                    mDut.WriteDevice(conditionString[0]);
                    
                    
                    // Turns the waveform on and switches to the WCDMA application, again waiting
                    // on *OPC? before continuing.
                    mDut.WriteDevice(":SOUR:RAD:ARB:STATE ON");
                    mDut.WriteDevice(":INST:SEL WCDMA; ");
                    mDut.WriteDevice("*OPC?");
                    string str2 = mDut.ReadDevice();                
                    MsgText = str2.TrimEnd('\n');

                    Thread.Sleep(2000);

                    conditionString[0] = ":SENS:POW:RF:ATT " + Convert.ToString(amproffset) + "; ";
                    mDut.WriteDevice(conditionString[0]);
                    conditionString[0] = ":SENS:POW:RF:EATT:STAT OFF; ";
                    mDut.WriteDevice(conditionString[0]);
                    // Attenuation is re-sent and electronic attenuation disabled before the ACP
                    // measurement is configured, then the center frequency is set again for the
                    // new mode.
                    mDut.WriteDevice(":CONF:ACP");
                    Thread.Sleep(1000);

                    conditionString[0] = ":SENS:FREQ:CENT " + Convert.ToString(CENTER_FREQUENCY);
                    mDut.WriteDevice(conditionString[0]);
                    Thread.Sleep(500);

                    //INIT:CONT OFF
                    mDut.WriteDevice("INIT:CONT OFF");

                    int i;

                    string meas = null;
                    string port;
                    
                    string val;
                    int index_str;

                    // One pass per signal path: j = 0 and 1 are internal loopback on ports 0 and
                    // 4, j = 2 and 3 are external loopback. Each pass first unlocks both grouped
                    // port-switch latches so the new values can be written.
                    for(int j=0; j < np; j++)
                    {
                        mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                        mDut.WriteDevice("SERV:LATC:LOCK OFF");
                        mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                        mDut.WriteDevice("SERV:LATC:LOCK OFF");

                        i = 0;
                        // Port 0 output bitmap is 2^0 = 1. Math.Pow returns a double, and
                        // Convert.ToString turns it into "1" for the command.
                        if (j == 0) 
                        {
                            mDut.WriteDevice("SENS:POW:RF:GAIN:STAT OFF");
                            mDut.WriteDevice("MPAD:GAIN ON");
                            port = "0";
                            mDut.WriteDevice("MPAD:PORT:OUTPut:BITMap " + Convert.ToString(Math.Pow(2, Convert.ToInt16(port))));
                            mDut.WriteDevice("MPAD:PORT:INP RFIO" + port);
                            mDut.WriteDevice("*OPC?");
                            string result = mDut.ReadDevice();
                            
                            MsgText = result.TrimEnd('\n');

                            // Writes latch value 8737 and locks it, then reads back the value and
                            // lock state. A reply other than "8737" and "1" triggers one unlock,
                            // rewrite and relock.
                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                            mDut.WriteDevice("SERV:LATC:VAL 8737");
                            mDut.WriteDevice("SERV:LATC:LOCK ON");
                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL';VAL?");
                            string result1 = mDut.ReadDevice();
                            result1 = result1.TrimEnd('\n');

                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL';LOCK?");
                            string result2 = mDut.ReadDevice();
                            
                            result2 = result2.TrimEnd('\n');

                            if ( result1 != "8737" || result2 != "1")
                            {
                                mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                mDut.WriteDevice("SERV:LATC:LOCK OFF");                        
                                mDut.WriteDevice("SERV:LATC:VAL 8737");
                                mDut.WriteDevice("SERV:LATC:LOCK ON");
                            }

                            // A second readback repeats the same check once more. There is no
                            // third check, so a latch that still disagrees is left as last
                            // written.
                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL';VAL?");
                            string result3 = mDut.ReadDevice();

                            result3 = result3.TrimEnd('\n');

                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL';LOCK?");
                            string result4 = mDut.ReadDevice();

                            result4 = result4.TrimEnd('\n');

                            if (result3 != "8737" || result4 != "1")
                            {
                                mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                mDut.WriteDevice("SERV:LATC:LOCK OFF");                        
                                mDut.WriteDevice("SERV:LATC:VAL 8737");
                                mDut.WriteDevice("SERV:LATC:LOCK ON");
                            }
                            meas = "CH0 ACP Internal Loopback";
                        }
                        else if (j == 1)
                        {
                            mDut.WriteDevice("SENS:POW:RF:GAIN:STAT OFF");
                            mDut.WriteDevice("MPAD:GAIN ON");
                            port = "4";
                            // Output bitmap for port 4 is 2^4 = 16.
                            mDut.WriteDevice("MPAD:PORT:OUTPut:BITMap " +  Convert.ToString(Math.Pow(2, Convert.ToInt16(port))));
                            mDut.WriteDevice("MPAD:PORT:INP RFIO" + port);
                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                            mDut.WriteDevice("SERV:LATC:VAL 8737");
                            mDut.WriteDevice("SERV:LATC:LOCK ON");
                            meas = "CH4 ACP Internal Loopback";
                        }
                        else if (j == 2)
                        {
                            mDut.WriteDevice("SENS:POW:RF:GAIN:STAT OFF");
                            mDut.WriteDevice("MPAD:GAIN ON");
                            port = "4";
                            // Output bitmap here is 2^(4 - 4) = 1, while the input stays RFIO4;
                            // both grouped latches are written and locked with different values
                            // for this external path.
                            mDut.WriteDevice("MPAD:PORT:OUTPut:BITMap " + Convert.ToString(Math.Pow(2,  Convert.ToInt16(port) - 4)));
                            mDut.WriteDevice("MPAD:PORT:INP RFIO" + port);
                            mDut.WriteDevice("INIT");
                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                            mDut.WriteDevice("SERV:LATC:VAL 8739");
                            mDut.WriteDevice("SERV:LATC:LOCK ON");
                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                            mDut.WriteDevice("SERV:LATC:VAL 8746");
                            mDut.WriteDevice("SERV:LATC:LOCK ON");
                            meas = "CH0 ACP External Loopback";
                        }
                        else if (j == 3)
                        {
                            mDut.WriteDevice("SENS:POW:RF:GAIN:STAT OFF");
                            mDut.WriteDevice("MPAD:GAIN ON");
                            port = "0";
                            // Output bitmap is 2^(0 + 4) = 16 with input RFIO0, the reverse of the
                            // j == 2 routing, and the two latch values are swapped as well.
                            mDut.WriteDevice("MPAD:PORT:OUTPut:BITMap " + Convert.ToString(Math.Pow(2, Convert.ToInt16(port) + 4)));
                            mDut.WriteDevice("MPAD:PORT:INP RFIO" + port);
                            mDut.WriteDevice("INIT");

                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                            mDut.WriteDevice("SERV:LATC:VAL 8746");
                            mDut.WriteDevice("SERV:LATC:LOCK ON");
                            mDut.WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                            mDut.WriteDevice("SERV:LATC:VAL 8739");
                            mDut.WriteDevice("SERV:LATC:LOCK ON");
                            meas = "CH4 ACP External Loopback";
                        }


                        foreach (double m in pl)
                        {
                            // pwr_index is refilled with the same 21 levels on every path; it
                            // drives limit selection and becomes the first column of the result
                            // file.
                            pwr_index[i] = Convert.ToInt16(m);
                            
                            // Reference level sits 20 dB above the source level, e.g. m = -5 gives
                            // 15 dBm.
                            conditionString[0]= ":DISP:ACP:VIEW1:WIND:TRACE:Y:SCALE:RLEVEL " + Convert.ToString(m+20) + " dBm; ";
                            mDut.WriteDevice(conditionString[0]);
                           
                            conditionString[0]= ":SOUR:POW:LEV:IMM:AMPL " + Convert.ToString(m) + " DBM; ";
                            mDut.WriteDevice(conditionString[0]);
                            
                            Thread.Sleep(1000);

                            // INIT;*OPC? starts a single acquisition, since continuous mode was
                            // turned off, and blocks until it completes, so FETCH returns data for
                            // this level.
                            mDut.WriteDevice("INIT;*OPC?");
                            string result5 = mDut.ReadDevice();
                            MsgText = result5.TrimEnd('\n');

                            // The reply is a comma-separated list. The next four IndexOf/Substring
                            // pairs drop the first four tokens, leaving the adjacent-channel value
                            // as the fifth token, which is cut at the following comma.
                            mDut.WriteDevice("FETCH:ACP1?");
                            string result6 = mDut.ReadDevice();
                            MsgText = result6.TrimEnd('\n');

                            // remove first token
                            index_str = MsgText.IndexOf(",");
                            MsgText = MsgText.Substring(index_str + 1);

                            // remove second token
                            index_str = MsgText.IndexOf(",");
                            MsgText = MsgText.Substring(index_str + 1);

                            index_str = MsgText.IndexOf(",");
                            MsgText = MsgText.Substring(index_str + 1);

                            index_str = MsgText.IndexOf(",");
                            MsgText = MsgText.Substring(index_str + 1);

                            index_str = MsgText.IndexOf(",");
                            val = MsgText.Substring(0, index_str);

                            // Parsed with the invariant culture, so the device's '.' decimal point
                            // and exponent form are read the same on any host locale.
                            adjlevel[j,i] = double.Parse(val, NumberStyles.AllowLeadingSign |
                                                               NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);

                            // Keeps the path name up to its first 'k', the end of "Loopback"
                            // (index 24), then appends the level. Rebuilding from the first 'k'
                            // stops suffixes from stacking, e.g. "CH0 ACP Internal Loopback Adj
                            // Meas @Inp Ampl-5".
                            index_str = meas.IndexOf("k");
                            meas = meas.Substring(0, index_str + 1) + " Adj Meas @Inp Ampl" + m;

                            measured_result = adjlevel[j,i];

                            // Adjacent limits: levels above -11 dBm (-5 to -10) use the RS pair
                            // (-60 to -35). At -11 and below, internal paths (j < 2) use the RSa
                            // pair (-68 to -50) and external paths fall back to the RS pair.
                            if (pwr_index[i] > -11)
                            {
                                upper_limit = upper_limit_RSe;
                                lower_limit = lower_limit_RSe;
                            }
                            else if (pwr_index[i] <= -11 && j < 2)
                            {
                                upper_limit = upper_limit_RSa;
                                lower_limit = lower_limit_RSa;
                            }
                            else
                            {
                                upper_limit = upper_limit_RSe;
                                lower_limit = lower_limit_RSe;
                            }

                            statCheck = MiscUtils.CheckLimits(measured_result, lower_limit, upper_limit);
                            // Each level reports its own pass/fail condition; passFlag stays false
                            // once any check fails, and the loop continues so all points are still
                            // recorded.
                            StatusService.UpdateConditionStatus(this, meas, measured_result, upper_limit, lower_limit, statCheck ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);

                            passFlag &= statCheck;
                            // Pause check and progress step run once per level, giving 4 * 21 = 84
                            // steps to match totalProgressSteps.
                            PauseService.Check(this);
                            IncrementProgress();


                            MsgText = MsgText.Substring(index_str + 1);
                            index_str = MsgText.IndexOf(",");
                            MsgText = MsgText.Substring(index_str + 1);

                            index_str = MsgText.IndexOf(",");
                            MsgText = MsgText.Substring(index_str + 1);

                            index_str = MsgText.IndexOf(",");
                            MsgText = MsgText.Substring(index_str + 1);

                            index_str = MsgText.IndexOf(",");
                            val = MsgText.Substring(0, index_str);

                            // The alternate-channel value is read from the token isolated by the
                            // preceding scans and parsed with the same invariant rules.
                            altlevel[j, i] = double.Parse(val, NumberStyles.AllowLeadingSign |
                                                               NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);

                            index_str = meas.IndexOf("k");
                            meas = meas.Substring(0, index_str + 1) + " Alt Meas @Inp Ampl" + m;

                            measured_result = altlevel[j, i];

                            // Alternate limits: internal paths use the USa pair (-72 to -55) at
                            // every level. External paths use the USe pair (-62 to -50) above -11
                            // dBm and the RS pair (-60 to -35) at -11 and below; e.g. j = 3, m =
                            // -15 gives the RS pair.
                            if(pwr_index[i] > -11 && j < 2)
                            {
                                upper_limit = upper_limit_USa;
                                lower_limit = lower_limit_USa;
                            }
                            else if(pwr_index[i] > -11 && j >= 2)
                            {
                                upper_limit = upper_limit_USe;
                                lower_limit = lower_limit_USe;
                            } 
                            else if (pwr_index[i] <= -11 && j < 2)
                            {
                                upper_limit = upper_limit_USa;
                                lower_limit = lower_limit_USa;
                            }
                            else
                            {
                                upper_limit = upper_limit_RSe;
                                lower_limit = lower_limit_RSe;
                            }

                            statCheck = MiscUtils.CheckLimits(measured_result, lower_limit, upper_limit);
                            StatusService.UpdateConditionStatus(this, meas, measured_result, upper_limit, lower_limit, statCheck ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);

                            passFlag &= statCheck;

                            PauseService.Check(this);

                            // Advances the column; i was reset to 0 at the start of this path.
                            i = i + 1;
                        }
                        // Releases every latch before the next path rewrites the port switches.
                        unlock_latches();
                    }

                    // Reached only after all four paths finish without an exception.
                    result_file_align(pwr_index, adjlevel, altlevel);

                }
                catch (Exception e)
                {
                    // Any exception from device I/O or parsing fails the test, and the inner
                    // exception's message is added when there is one.
                    LoggingUtils.logErrorMessage(OperationName, e.Message + " : " + (e.InnerException != null ? e.InnerException.Message : ""));
                    // do anything required to come to a graceful exit
                    passFlag = false;
                }

                finally
                {
                    // Runs on success and on failure, so the latches are released even when a path
                    // throws partway.
                    unlock_latches();
                }
            }

            // Sets the framework status from the combined result; the Cancel branch reaches here
            // with passFlag false.
            UpdateStatus(passFlag);


            DateTime endTime = DateTime.Now;
            TimeSpan ts = endTime - startTime;
            // Elapsed time from the local clock, logged at Operation verbosity.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Operation , "Test Duration: " + ts.ToString());
            return Status;

        }
    }

}
