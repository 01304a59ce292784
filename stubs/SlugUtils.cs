// Stand-in for the maker's Agilent.Apa.MfgTools.SlugUtils helper library: the latch names of the
// source and a helper that rails its I/Q offsets.
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.SlugUtils
{
    /// <summary>
    /// Register and DAC latch names of the source.
    /// </summary>
    public class SlugNames
    {
        public string HWControlReg1 { get { return "CRFS HW_CONTROL_REG1"; } }
        public string HWControlReg4 { get { return "CRFS HW_CONTROL_REG4"; } }
        public string BulkRDacNAme { get { return "CRFS PRESTO_ALC_BULK_R_DAC"; } }
        public string DetOffDacName { get { return "CRFS PRESTO_ALC_DET_OFS_DAC"; } }
        public string LogOffDacName { get { return "CRFS PRESTO_ALC_LOG_OFS_DAC"; } }
        public string TCLatchName { get { return "CRFS PRESTO_ALC_TC"; } }
        public string AlcRefDacName { get { return "CRFS PRESTO_ALC_REF_DAC"; } }
        public string AlcModBiasDacName { get { return "CRFS PRESTO_ALC_MOD_BIAS_DAC"; } }
        public string AlcModOffsetDacName { get { return "CRFS PRESTO_ALC_MOD_OFFSET_DAC"; } }
        public string IPOffsetDacName { get { return "CRFS PRESTO_I_P_OFFSET_DAC"; } }
        public string INOffsetDacName { get { return "CRFS PRESTO_I_N_OFFSET_DAC"; } }
        public string QPOffsetDacName { get { return "CRFS PRESTO_Q_P_OFFSET_DAC"; } }
        public string QNOffsetDacName { get { return "CRFS PRESTO_Q_N_OFFSET_DAC"; } }
        public string IQQuadDacName { get { return "CRFS PRESTO_QUAD_DAC"; } }
        public string PrelevelDacName { get { return "CRFS PRESTO_PRELEVEL_DAC"; } }
    }

    public static class SlugUtilities
    {
        public static SlugNames GetNames(ISlugAdjustment dut)
        {
            return new SlugNames();
        }

        /// <summary>
        /// Drives the I/Q offset DACs to their rails: I_P and Q_P to 0, I_N and Q_N to 65535.
        /// </summary>
        public static void RailIQOffsets(ISlugAdjustment dut)
        {
            SlugNames names = GetNames(dut);
            dut.WriteLatch(names.IPOffsetDacName, 0);
            dut.WriteLatch(names.INOffsetDacName, 65535);
            dut.WriteLatch(names.QPOffsetDacName, 0);
            dut.WriteLatch(names.QNOffsetDacName, 65535);
        }
    }
}
