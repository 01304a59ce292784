/*
 * Runs a verification of an eight-port multiport adapter after the operator cables ports 0–3 to
 * ports 4–7. For each port in turn it sends the source out at -20 dBm and then -51 dBm, reads the
 * spectrum analyzer on the paired port at a series of frequencies, and checks each absolute
 * reading against limits. It then checks each of ports 1–7 against port 0. The card data reply
 * sets the frequency plan, limits and switch method. On boards other than N6854A the routing uses
 * service latches, which unlock_latches releases before and after each sweep and again when the
 * run ends. Each reading goes to the status service. Any failing point, exception or declined
 * prompt makes the outcome failed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using ModulesLog = Agilent.Apa.MfgTools.MfgUtils.LoggingUtils;
using System.IO;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Measurements
{
  /// <summary>
  /// Self test Snoopy code balance.
  /// </summary>
  [CalTestAlgorithmAttribute(850, "Snoopy Verification", OperationTypeEnum.Alignment, OperationRecoverTypeEnum.NoRecovery)]
  [DesignerCategory("Code")]
  class SnoopyVerificationTest : SelfTestMeasurementModule
  {
      /// <summary>
      /// Hands the designer container to the base module; this class sets no state of its own here
      /// or in the other constructor.
      /// </summary>
      public SnoopyVerificationTest(IContainer container)
          : base(container)
      {
      }

      /// <summary>
      /// Form used when the module is built without a container; the base class is set up through
      /// its own parameterless constructor.
      /// </summary>
      public SnoopyVerificationTest()
      {
      }

      /// <summary>
      /// Only writes the operation name and the start time to the debug log; nothing is sent to the
      /// instrument here.
      /// </summary>
      protected override void UserSetup()
      {
          // ModulesLog is an alias for LoggingUtils, the same class that UserRun calls by its full
          // name.
          ModulesLog.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Operation: " + OperationName);
          ModulesLog.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Start Time - " + DateTime.Now.ToString());
      } // End UserSetup

      private void res_file(int[] freq, string[] marker, string[] status)
      {
          int i;
          
          // The relative name resolves against the process working directory. An existing file is
          // deleted first, so only the lines of this call remain in it.
          FileInfo myFile = new FileInfo("SnoopBalanceTest.txt");
          if (myFile.Exists)
              myFile.Delete();
          StreamWriter sw = myFile.CreateText();
          // GetLength(0) of a one-dimensional array is its length; an empty marker array leaves an
          // empty file.
          int num = marker.GetLength(0);

          for (i = 0; i < num; i++)
          {
              // Because the left operand is already a string, adding the char ',' joins it as text
              // and not as its numeric code.
              sw.WriteLine(Convert.ToString(freq[i]) + ',' + marker[i] + ',' + status[i]);
          }
          sw.Flush();
          // Closing releases the file handle, so a later call can delete and recreate the same
          // file.
          sw.Close();


      }

      /// <summary>
      /// Selects each named latch on RFIO8 in turn and sends LATCH:LOCK OFF after each select. It
      /// covers eight TERM_SWITCH_PORT latches, eight TX_ATT latches (7 listed before 0), eight
      /// LOOPBACK_SWITCH_PORT latches and both PORT_SWITCHES banks. Each LOCK OFF directly follows
      /// the SEL naming its latch, so the pairs must stay together. UserRun calls this before and
      /// after every non-N6854A sweep and again in its finally block. As a result, latch values
      /// locked for one port do not carry into the next port, the next level or a later test.
      /// </summary>
      private void unlock_latches()
      {
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_0'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_1'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_2'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_3'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_4'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_5'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_6'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TERM_SWITCH_PORT_7'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_1'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_2'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_3'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_4'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_5'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_6'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_7'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_0'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_0'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_1'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_2'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_3'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_4'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_5'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_6'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 LOOPBACK_SWITCH_PORT_7'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
          ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK OFF");
      }

      /// <summary>
      /// Run the algorithm.
      /// </summary>
      /// <param name="vars">user defined inputs</param>
      /// <returns>Algorithm status</returns>
      public override PrimaryOutcome UserRun(object[] vars)
      {
          // upper_limit and lower_limit start at 0 and are reassigned only for the two power
          // levels in the list. A level other than -20 or -51 would be judged against whatever
          // limits were set last. amp_start_freq serves both as the frequency step in MHz and,
          // through the 3600 / 100 division, as the point-count divisor.
          double upper_limit=0, lower_limit= 0, current_value;
          string condition_name;
          int amp_start_freq = 100;
          string strResponse;
          // 3600 / 100 = 36 points per port, covering 100 to 3600 MHz in 100 MHz steps on the
          // generic and pro-rev paths; the N6854A branch recomputes it to 11.
          int points_per_port = 3600 / amp_start_freq;
          int num_ports = 8;
          bool passed = true;
          DateTime start_time = DateTime.Now;
          // Each flat array holds num_ports * points_per_port * 2 = 8 * 36 * 2 = 576 entries, one
          // per port, level and frequency. The factor 2 matches the two entries of power_levels,
          // so adding a level also needs these sizes and the later split changed.
          double[] marker = new double[num_ports * points_per_port * 2];
          string[] str_marker = new string[num_ports * points_per_port * 2];
          string[] status = new string[num_ports * points_per_port * 2];
          string strCardData;
          int temp;
          int[] freq = new int[num_ports * points_per_port * 2];
          int marker_cntr=0;
          double amp;
          int freq_cntr = 0;
          // is_prorev and is_N6854A are set from the card data reply. They steer switching,
          // analyzer range, limits and marker commands below; both false selects the generic path.
          bool is_prorev = false;
          bool is_N6854A = false;
          int start_freq = 100;
          // stop_freq is read only in the N6854A branch; the other paths end at start_freq +
          // (points_per_port - 1) * 100 = 3600 MHz.
          int stop_freq = 5900;
          string confirmation = null;

          // For each port, -20 dBm is measured before -51 dBm. The later split into the *_amp0 and
          // *_amp51 arrays depends on this order.
          List<double> power_levels = new List<double>(new double[] {-20.0, -51.0});
          // One progress step per measured point, 36 * 2 * 8 = 576, matching the single
          // IncrementProgress call in each pass of the innermost loop.
          int numSteps = points_per_port * power_levels.Count * num_ports;
          SetProgressBarTotalSteps(numSteps);

          ISequenceService iSeqService = (ISequenceService)GetService(typeof(ISequenceService));
          // The cabling in this prompt is what the sweep relies on: port i is read on RFIO i+4 for
          // ports 0–3 and on RFIO i-4 for ports 4–7.
          string connectString = "Using qty. 4 of part number 5062-6681:\n" +
                                 "1)  Connect Port 0 to Port 4\n" +
                                 "2)  Connect Port 1 to Port 5\n" +
                                 "3)  Connect Port 2 to Port 6\n" +
                                 "4)  Connect Port 3 to Port 7";
          // A return value of 2 is treated as the operator declining and skips the whole
          // measurement; any other value proceeds.
          int result = iSeqService.PopupDialogBox(connectString, "OK", "Cancel", "", "", "");
          
          if (result != 2)
          {
              // All instrument traffic is inside this try, so any exception marks the run failed
              // while the finally still releases the latches.
              try
              {
                  // Check for pro-rev board
                  ((ISourceAdjustment)mDut).WriteDevice("SERV:CARD:DATA? \"Multi-Port Adaptor\"");
                  // The first two characters of the reply pick the board family. A reply shorter
                  // than two characters makes Substring throw, which ends the run through the
                  // catch below.
                  strCardData = ((ISourceAdjustment)mDut).ReadDevice();
                  if (strCardData.Substring(0, 2) == "97")
                  {
                      // The pro-rev flag only changes which latch value is written at -51 dBm in
                      // the per-port switch cases. Apart from that, these boards follow the same
                      // commands as the generic path.
                      is_prorev = true;

                      //make sure we're in spec an
                      ((ISourceAdjustment)mDut).WriteDevice(":INST:SEL SA;*WAI");
                      ((ISourceAdjustment)mDut).WriteDevice(":CONF:SAN;*WAI");
                      ((ISourceAdjustment)mDut).WriteDevice("SENS:FREQ:SPAN 50 KHZ");
                  }
                  else if (strCardData.Substring(0, 2) == "98")
                  {
                      // This board is routed with a one-hot MPAD output bitmap and SERV:CAL
                      // commands instead of latches. It runs in BASIC mode with SPEC-prefixed
                      // marker commands and sweeps from 4850 MHz.
                      is_N6854A = true;
                      ((ISourceAdjustment)mDut).WriteDevice(":INST:SEL BASIC;*OPC?");
                      confirmation = ((ISourceAdjustment)mDut).ReadDevice();     // Just clean the output queue for our *OPC? query, might not be necessary

                      ((ISourceAdjustment)mDut).WriteDevice("SENS:MPADapter:DUPLex:MODE FDD");
                      // Raising start_freq here also moves the source frequency sent during the
                      // common setup and every point of the sweep.
                      start_freq = 4850;
                      ((ISourceAdjustment)mDut).WriteDevice("SENS:SPEC:FREQ:SPAN 50 KHZ");
                      // For this board the sweep runs from 4850 to 5900 MHz in 100 MHz steps, so
                      // (5900 - 4850) / 100 + 1 = 11 points per port. The arrays sized earlier for
                      // 36 points stay larger than needed; the progress bar total follows the 11.
                      points_per_port = (stop_freq - start_freq) / amp_start_freq + 1;
                      SetProgressBarTotalSteps(points_per_port * power_levels.Count * num_ports);
                  }
                  else
                  {
                      ((ISourceAdjustment)mDut).WriteDevice(":INST:SEL SA;*WAI");
                      ((ISourceAdjustment)mDut).WriteDevice(":CONF:SAN;*WAI");
                      // Both flags are reset here as well as at declaration, so the generic branch
                      // leaves the instrument on the SA path with latch-based routing.
                      is_prorev = false;
                      is_N6854A = false;
                      ((ISourceAdjustment)mDut).WriteDevice("SENS:FREQ:SPAN 50 KHZ");
                  }


                  ((ISourceAdjustment)mDut).WriteDevice(":SOUR:RAD:ARB:STATE OFF");
                  ((ISourceAdjustment)mDut).WriteDevice("INIT:CONT ON");
                  // This centre frequency only holds until the sweep sets SENS:FREQ:CENT at each
                  // point.
                  if (!is_N6854A)
                      ((ISourceAdjustment)mDut).WriteDevice("SENS:FREQ:CENT 1000 MHZ");
                  else
                      ((ISourceAdjustment)mDut).WriteDevice("SENS:FREQ:CENT 2400 MHZ");
                  ((ISourceAdjustment)mDut).WriteDevice("FEED:RF:PORT RFIN");
                  ((ISourceAdjustment)mDut).WriteDevice("FEED:RF:PORT:OUTP RFO");
                  ((ISourceAdjustment)mDut).WriteDevice("OUTP:STAT ON");
                  ((ISourceAdjustment)mDut).WriteDevice("SOUR:FREQ " + Convert.ToString(start_freq) + " MHZ");
                  ((ISourceAdjustment)mDut).WriteDevice("MPAD 1");
                  ((ISourceAdjustment)mDut).WriteDevice("MPAD:GAIN OFF");
                  ((ISourceAdjustment)mDut).WriteDevice("INIT:CONT OFF");
                  ((ISourceAdjustment)mDut).WriteDevice("INIT");

                  // Ports are measured in order 0 to 7, each at both levels. Readings therefore
                  // land in blocks of points_per_port: block 2*i for -20 dBm and block 2*i + 1 for
                  // -51 dBm. For port 3 at -51 dBm with 36 points, that is block 7, indices 252 to
                  // 287.
                  for (int i = 0; i <= num_ports - 1; i++)
                  {
                      foreach (double dblCurrentAmp in power_levels)
                      {
                          // amp is copied from the list literals, which lets the exact ==
                          // comparisons on -20 and -51 further down match.
                          amp = dblCurrentAmp;

                          // On N6854A the source goes to port i alone through the bitmap 2^i, so
                          // port 5 sends 32. Math.Pow returns a double, and its text for these
                          // whole values has no decimal part.
                          if (is_N6854A)
                          {
                              ((ISourceAdjustment)mDut).WriteDevice("MPAD:PORT:OUTP:BITM " + Convert.ToString(Math.Pow(2, i)));
                              ((ISourceAdjustment)mDut).WriteDevice("SERV:CAL 5711,0,-1");     // prorev comms board workaround
                              // The threshold -49 lies between the two levels. At -20 dBm the
                              // range is 10; at -51 dBm a second SERV:CAL value is sent and the
                              // range is -2.
                              if (amp > -49)
                                  ((ISourceAdjustment)mDut).WriteDevice("SENS:POW:RF:RANG 10");
                              else
                              {
                                  ((ISourceAdjustment)mDut).WriteDevice("SERV:CAL 5711,0,124");   // prorev comms board workaround
                                  ((ISourceAdjustment)mDut).WriteDevice("SENS:POW:RF:RANG -2");
                              }
                          }
                          else
                          {
                              // Latches are released before each setup and all eight output bits
                              // are enabled (255). The per-port latch values written below then
                              // set the switch paths.
                              unlock_latches();
                              ((ISourceAdjustment)mDut).WriteDevice("MPAD:PORT:OUTPut:BITMap 255");
                              // MPAD gain is on only at the -51 dBm level; the -20 dBm sweep runs
                              // with it off.
                              if (amp < -50)
                                  ((ISourceAdjustment)mDut).WriteDevice("MPAD:GAIN ON");
                              else
                                  ((ISourceAdjustment)mDut).WriteDevice("MPAD:GAIN OFF");
                          }

                          ((ISourceAdjustment)mDut).WriteDevice("SOUR:POW:AMPL " + Convert.ToString(amp) + " DBM");
                          // This starting source frequency is replaced at the first sweep point,
                          // which sends start_freq on every path.
                          if (!is_N6854A)
                          {
                              ((ISourceAdjustment)mDut).WriteDevice("SOUR:FREQ 1000 MHZ");
                          }
                          else
                          {
                              ((ISourceAdjustment)mDut).WriteDevice("SOUR:FREQ " + Convert.ToString(start_freq) + " MHZ");
                          }

                          // The analyzer input follows the operator's cabling: port 6, for
                          // instance, is read on RFIO2, and port 1 on RFIO5.
                          if (i < 4)
                          {
                              ((ISourceAdjustment)mDut).WriteDevice("MPAD:PORT:INP RFIO" + Convert.ToString(i + 4));
                          }
                          else
                          {
                              ((ISourceAdjustment)mDut).WriteDevice("MPAD:PORT:INP RFIO" + Convert.ToString(i-4));
                          }

                          ((ISourceAdjustment)mDut).WriteDevice("INIT");
                          ((ISourceAdjustment)mDut).WriteDevice("INIT:CONT OFF");

                          // Each case below writes and locks three latches: the 0123 switch bank,
                          // the paired port's TX_ATT latch with 127, and the 4567 switch bank. For
                          // ports 0–3, the 0123 bank takes temp and the 4567 bank takes 8738 plus
                          // a per-port value. For ports 4–7 the banks swap roles. Every value
                          // written is locked until unlock_latches runs after the sweep.
                          if (!is_N6854A)
                          {
                              // If you're testing an output port, you need to open up the connections to the other 3 FCM ports and the source port
                              // then close the connection between the other 3 FCM ports and the one FCM port in question
                              // otherwise the input port will just be loaded with a 50 Ohm termination
                              switch (Convert.ToString(i))
                              {
                                  // temp is 74274 only on pro-rev boards at -51 dBm; every other
                                  // combination takes this port's own value, 8739. Port 0 pairs
                                  // with port 4, so TX_ATT_4 gets 127 and the 4567 bank gets 8738
                                  // + 8 = 8746.
                                  case "0":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 8739;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i + 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 8));  //loopback on port 4
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                                  // Same pattern as port 0 with default 8754. TX_ATT_5 gets 127
                                  // and the 4567 bank gets 8738 + 128 = 8866.
                                  case "1":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 8754;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i + 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 128)); //loopback on port 5
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                                  // Same pattern with default 8994. TX_ATT_6 gets 127 and the 4567
                                  // bank gets 8738 + 2048 = 10786.
                                  case "2":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 8994;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i + 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 2048)); //loopback on port 6
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                                  // Same pattern with default 12834. TX_ATT_7 gets 127 and the
                                  // 4567 bank gets 8738 + 32768 = 41506.
                                  case "3":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 12834;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i + 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 32768)); //loopback on port 7
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                                  // From port 4 on, the banks swap. The 0123 bank gets the 8746
                                  // that port 0 wrote to the 4567 bank, and TX_ATT_0 gets 127.
                                  // temp, chosen exactly as for port 0, goes to the 4567 bank.
                                  case "4":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 8739;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 8));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i - 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                                  // Mirror of port 1: the 0123 bank gets 8866, TX_ATT_1 gets 127,
                                  // and the 4567 bank gets temp, 8754 or the pro-rev 74274.
                                  case "5":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 8754;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 128));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i - 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                                  // Mirror of port 2: the 0123 bank gets 10786, TX_ATT_2 gets 127,
                                  // and the 4567 bank gets temp, 8994 or 74274.
                                  case "6":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 8994;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 2048));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i - 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                                  // Mirror of port 3: the 0123 bank gets 41506, TX_ATT_3 gets 127,
                                  // and the 4567 bank gets temp, 12834 or 74274.
                                  case "7":
                                      if (amp < -50 && is_prorev)
                                          temp = 74274;
                                      else
                                          temp = 12834;
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_0123_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(8738 + 32768));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 TX_ATT_" + Convert.ToString(i - 4) + "'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL 127"); // terminate
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");

                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:SEL 'RFIO8 PORT_SWITCHES_4567_ALL'");
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL " + Convert.ToString(temp));
                                      ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:LOCK ON");
                                      break;
                              }

                              // start to test amplifier
                              ((ISourceAdjustment)mDut).WriteDevice("SERV:LATCH:SEL 'RFIO8 DET_TEMP_0'");
                              ((ISourceAdjustment)mDut).WriteDevice("SERV:LATC:VAL?");
                              // The DET_TEMP_0 latch value is read into strResponse, which the
                              // *OPC? read in the sweep then overwrites.
                              strResponse = ((ISourceAdjustment)mDut).ReadDevice();
                          }

                          // Steps the source and the analyzer centre together from start_freq in
                          // 100 MHz steps. For example, freq_stp 10 is 1100 MHz on the generic
                          // path and 5850 MHz on N6854A.
                          for (int freq_stp = 0; freq_stp < points_per_port; freq_stp++)
                          {
                              // The condition name carries kind, frequency, level and 0-based
                              // port, for example Abs,1100,-51,3 for port 3 at -51 dBm.
                              string condName = String.Format("Abs,{0},{1},{2}", Convert.ToString(start_freq + amp_start_freq * freq_stp), amp, i);
                              // Both branches send the same frequency, since start_freq + 0 * step
                              // equals start_freq. freq_cntr and marker_cntr advance together, so
                              // both index the same point.
                              if (freq_stp == 0)
                              {
                                  ((ISourceAdjustment)mDut).WriteDevice("SOUR:FREQ " + Convert.ToString(start_freq) + " MHZ");
                                  // This value is overwritten further down with the same
                                  // expression using amp_start_freq.
                                  freq[freq_cntr] = start_freq;
                                  ((ISourceAdjustment)mDut).WriteDevice("SENS:FREQ:CENT " + Convert.ToString(start_freq) + " MHZ");
                              }
                              else
                              {
                                  ((ISourceAdjustment)mDut).WriteDevice("SOUR:FREQ " + Convert.ToString(start_freq + freq_stp * amp_start_freq) + " MHZ");
                                  freq[freq_cntr] = start_freq + freq_stp * amp_start_freq;
                                  ((ISourceAdjustment)mDut).WriteDevice("SENS:FREQ:CENT " + Convert.ToString(start_freq + freq_stp * amp_start_freq) + " MHZ");
                              }
                              System.Threading.Thread.Sleep(250);  // Give it time to settle some before querying the spec an, I think necessary for multiport section, otherwise the SA grabs data from before the switch settles out
                              ((ISourceAdjustment)mDut).WriteDevice("INIT;*OPC?");
                              // Reading the *OPC? reply waits for the triggered sweep to complete,
                              // so the marker peak search below works on the new trace.
                              strResponse = ((ISourceAdjustment)mDut).ReadDevice();
                              if (!is_N6854A)
                              {
                                  ((ISourceAdjustment)mDut).WriteDevice("CALC:MARK1:MAX");
                                  ((ISourceAdjustment)mDut).WriteDevice("CALC:MARK1:Y?");
                              }
                              else
                              {
                                  ((ISourceAdjustment)mDut).WriteDevice("CALC:SPEC:MARK1:MAX");
                                  ((ISourceAdjustment)mDut).WriteDevice("CALC:SPEC:MARK1:Y?");
                              }
                              // The reply is trimmed of its trailing newline and kept as text,
                              // because the absolute check and the later split parse str_marker
                              // again.
                              str_marker[marker_cntr] = ((ISourceAdjustment)mDut).ReadDevice().TrimEnd('\n');
                              // The marker reply is parsed without the thousands-separator and
                              // whitespace flags, and with the invariant culture, as the instrument
                              // replies with a period. A reply such as "-2.01E+01" parses, but a
                              // reply with stray characters throws, and that fails the whole run.
                              marker[marker_cntr] = double.Parse(str_marker[marker_cntr], System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture); 
                              // Absolute limits are centred on the set level. N6854A allows ±2 dB
                              // at -20 dBm (-22 to -18) and ±2.5 dB at -51 dBm (-53.5 to -48.5).
                              // Other boards allow ±1.5 dB at both levels (-21.5 to -18.5 and
                              // -52.5 to -49.5).
                              if (is_N6854A)
                              {
                                  if (amp == -20)
                                  {
                                      upper_limit=amp + 2;
                                      lower_limit=amp - 2;
                                  }
                                  else if (amp == -51)
                                  {
                                      upper_limit=amp + 2.5;
                                      lower_limit=amp - 2.5;
                                  }
                              }
                              else
                              {
                                  if (amp == -20)
                                  {
                                      upper_limit=amp + 1.5;
                                      lower_limit=amp - 1.5;
                                  }
                                  else if (amp == -51)
                                  {
                                      upper_limit=amp + 1.5;
                                      lower_limit=amp - 1.5;
                                  }
                              }

                              // The same text is parsed again with the invariant culture; for any
                              // reply the stricter parse above accepted, this gives the same
                              // value.
                              current_value = Convert.ToDouble(str_marker[marker_cntr], System.Globalization.CultureInfo.InvariantCulture);
                              bool pass_status = MiscUtils.CheckLimits(current_value, lower_limit, upper_limit);
                              StatusService.UpdateConditionStatus(this, condName, current_value, upper_limit, lower_limit, pass_status ? CalTestStatusEnum.Passed : CalTestStatusEnum.Failed);
                              // passed only moves from true to false. One failing point fails the
                              // whole run, while the remaining points are still measured and
                              // reported.
                              passed = (passed) ? pass_status : false;
                              PauseService.Check(this);
                              IncrementProgress();

                              // These comparisons are strict, so a reading exactly on a limit is
                              // PASS. For example, -18.5 at -20 dBm on a generic board passes.
                              if ((marker[marker_cntr] > upper_limit) || (marker[marker_cntr] < lower_limit))
                              {
                                  status[marker_cntr] = "FAIL";
                              }
                              else
                              {
                                  status[marker_cntr] = "PASS";
                              }

                              freq[freq_cntr] = start_freq + freq_stp * amp_start_freq;
                              marker_cntr += 1;
                              freq_cntr += 1;
                          }
                          // Releasing after each level's sweep, together with the release before
                          // setup, means each port and level starts from unlocked latches.
                          if (!is_N6854A)
                              unlock_latches();
                      }
                  }

                  // These arrays are sized with the possibly recomputed points_per_port, 36 or 11,
                  // so they match the blocks written during the sweep. The *_amp0 arrays receive
                  // the -20 dBm readings and the *_amp51 arrays the -51 dBm readings.
                  int[] mpad_freq = new int[points_per_port];
                  double[] mpad0_amp0 = new double[points_per_port];
                  double[] mpad0_amp51 = new double[points_per_port];
                  double[] mpad1_amp0 = new double[points_per_port];
                  double[] mpad1_amp51 = new double[points_per_port];
                  double[] mpad2_amp0 = new double[points_per_port];
                  double[] mpad2_amp51 = new double[points_per_port];
                  double[] mpad3_amp0 = new double[points_per_port];
                  double[] mpad3_amp51 = new double[points_per_port];
                  double[] mpad4_amp0 = new double[points_per_port];
                  double[] mpad4_amp51 = new double[points_per_port];
                  double[] mpad5_amp0 = new double[points_per_port];
                  double[] mpad5_amp51 = new double[points_per_port];
                  double[] mpad6_amp0 = new double[points_per_port];
                  double[] mpad6_amp51 = new double[points_per_port];
                  double[] mpad7_amp0 = new double[points_per_port];
                  double[] mpad7_amp51 = new double[points_per_port];
                  // One row per port 1–7, each compared with port 0, hence num_ports - 1 = 7 rows.
                  double[,] rel_markers = new double[num_ports - 1, points_per_port];
                  string[,] rel_markers_str = new string[num_ports - 1, points_per_port];
                  string[,] rel_markers_status = new string[num_ports - 1, points_per_port];

                  // Walks the filled part of str_marker; entry i belongs to block i /
                  // points_per_port at position i % points_per_port. With 11 points, i = 30 falls
                  // in block 2 (22 to 32) and lands in mpad1_amp0[8]. That is port 1's 5650 MHz
                  // reading at -20 dBm.
                  for (int i = 0; i < num_ports * points_per_port * 2; i++)
                  {
                      if (i < (points_per_port))
                      {
                          mpad0_amp0[i] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                          mpad_freq[i] = freq[i];
                      }
                      else if (i < (points_per_port * 2))
                      {
                          mpad0_amp51[i - points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 3))
                      {
                          mpad1_amp0[i - 2 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 4))
                      {
                          mpad1_amp51[i - 3 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 5))
                      {
                          mpad2_amp0[i - 4 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 6))
                      {
                          mpad2_amp51[i - 5 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 7))
                      {
                          mpad3_amp0[i - 6 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 8))
                      {
                          mpad3_amp51[i - 7 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 9))
                      {
                          mpad4_amp0[i - 8 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 10))
                      {
                          mpad4_amp51[i - 9 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 11))
                      {
                          mpad5_amp0[i - 10 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 12))
                      {
                          mpad5_amp51[i - 11 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 13))
                      {
                          mpad6_amp0[i - 12 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 14))
                      {
                          mpad6_amp51[i - 13 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 15))
                      {
                          mpad7_amp0[i - 14 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                      else if (i < (points_per_port * 16))
                      {
                          mpad7_amp51[i - 15 * points_per_port] = Convert.ToDouble(str_marker[i], System.Globalization.CultureInfo.InvariantCulture);
                      }
                  }

                  // Row x compares port x + 1 with port 0 at the same level and frequency, and amp
                  // > -50 selects the -20 dBm arrays. The port field of a Rel condition name is
                  // this row index, so Rel,1000,-20,0 is port 1 against port 0.
                  for (int x = 0; x < num_ports - 1; x++)
                  {
                      foreach (double dblCurrentAmp in power_levels)
                      {
                          amp = dblCurrentAmp;
                          for (int index = 0; index < points_per_port; index++)
                          {
                              string condName = String.Format("Rel,{0},{1},{2}", Convert.ToString(start_freq + amp_start_freq * index), amp, x);
                              // For example, with x = 2 at -51 dBm, port 3 reading -50.8 and port
                              // 0 reading -51.3 give an offset of 0.5 dB.
                              if (x == 0)
                              {
                                  if (amp > -50)
                                      rel_markers[x, index] = mpad1_amp0[index] - mpad0_amp0[index];
                                  else
                                      rel_markers[x, index] = mpad1_amp51[index] - mpad0_amp51[index];

                              }
                              if (x == 1)
                              {
                                  if (amp > -50)
                                      rel_markers[x, index] = mpad2_amp0[index] - mpad0_amp0[index];
                                  else
                                      rel_markers[x, index] = mpad2_amp51[index] - mpad0_amp51[index];
                              }
                              if (x == 2)
                              {
                                  if (amp > -50)
                                      rel_markers[x, index] = mpad3_amp0[index] - mpad0_amp0[index];
                                  else
                                      rel_markers[x, index] = mpad3_amp51[index] - mpad0_amp51[index];
                              }
                              if (x == 3)
                              {
                                  if (amp > -50)
                                      rel_markers[x, index] = mpad4_amp0[index] - mpad0_amp0[index];
                                  else
                                      rel_markers[x, index] = mpad4_amp51[index] - mpad0_amp51[index];
                              }
                              if (x == 4)
                              {
                                  if (amp > -50)
                                      rel_markers[x, index] = mpad5_amp0[index] - mpad0_amp0[index];
                                  else
                                      rel_markers[x, index] = mpad5_amp51[index] - mpad0_amp51[index];
                              }
                              if (x == 5)
                              {
                                  if (amp > -50)
                                      rel_markers[x, index] = mpad6_amp0[index] - mpad0_amp0[index];
                                  else
                                      rel_markers[x, index] = mpad6_amp51[index] - mpad0_amp51[index];
                              }
                              if (x == 6)
                              {
                                  if (amp > -50)
                                      rel_markers[x, index] = mpad7_amp0[index] - mpad0_amp0[index];
                                  else
                                      rel_markers[x, index] = mpad7_amp51[index] - mpad0_amp51[index];
                              }
                              // Points above 2400 MHz get ±2.5 dB on N6854A and ±1.5 dB elsewhere;
                              // points at or below 2400 MHz get ±0.5 dB. On the generic path,
                              // 100–2400 MHz uses ±0.5 and 2500–3600 MHz uses ±1.5. Every N6854A
                              // point is at or above 4850 MHz, so all use ±2.5.
                              if (start_freq + index * amp_start_freq > 2400)
                              {
                                  if (is_N6854A)
                                  {
                                      upper_limit = 2.5;
                                      lower_limit = -2.5;
                                  }
                                  else
                                  {
                                      upper_limit = 1.5;
                                      lower_limit = -1.5;
                                  }
                                  if ((rel_markers[x, index] > upper_limit) || (rel_markers[x, index] < lower_limit))
                                  {
                                      rel_markers_status[x, index] = "FAIL";
                                  }
                                  else
                                  {
                                      rel_markers_status[x, index] = "PASS";
                                  }
                              }
                              else
                              {
                                  upper_limit = 0.5;
                                  lower_limit = -0.5;
                              }

                              // This check runs for every point with the limits just chosen, so it
                              // decides the stored status. The example offset 0.5 at 1000 MHz
                              // equals the upper limit and is PASS.
                              if ((rel_markers[x, index] > upper_limit) || (rel_markers[x, index] < lower_limit))
                              {
                                  rel_markers_status[x, index] = "FAIL"; ;
                              }
                              else
                              {
                                  rel_markers_status[x, index] = "PASS";
                              }

                              double rel_val = rel_markers[x, index];
                              bool pass_status = MiscUtils.CheckLimits(rel_val, lower_limit, upper_limit);
                              // Each relative point is reported with its own condition name, next
                              // to the Abs entries from the sweep.
                              StatusService.UpdateConditionStatus(this, condName, rel_val, upper_limit, lower_limit, pass_status ? CalTestStatusEnum.Passed : CalTestStatusEnum.Failed);

                              // As in the sweep, a single failing offset fails the run without
                              // stopping the remaining comparisons.
                              passed = (passed) ? pass_status : false;
                          }
                      }
                  }



              }
              catch (Exception ex)
              {
                  // An exception from instrument I/O, the board-type Substring or a marker parse
                  // stops the remaining measurements. Its message, and any inner message, are
                  // logged and the run fails.
                  LoggingUtils.logErrorMessage(OperationName, ex.Message + " : " + (ex.InnerException != null ? ex.InnerException.Message : ""));
                  passed = false;
              }
              finally
              {
                  // Make sure we unlock all the latches to clean up, if we don't do this and the balance test runs after the snoopy test
                  // it can mess up our toggling the LO path when we're doing meas_source_part, only for N6854A/58 procedure as of now (12/2014)
                  unlock_latches();
              }
          }
          else
          {
            // This path skips the try and its finally, so no instrument commands are sent, and the
            // run is failed.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "User aborted the connection prompt");
            passed = false;
          }

          // UpdateStatus receives the single accumulated pass flag; the Status returned below is
          // read after that update.
          UpdateStatus(passed);

          // start_time was taken before the connection prompt, so the logged duration includes the
          // time spent waiting for the operator.
          TimeSpan duration = DateTime.Now - start_time;
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Test Duration: " + duration.ToString());

          return Status;

      }// end user run
  }
}
