/*
 * Formats each status record as one tab-separated line: the condition name left-aligned in 20
 * characters, then the lower limit, the datum and the upper limit, then the status, ending with a
 * newline.
 */
using System;

using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.DefaultServices
{
    public class FDStatusService : StatusService
    {
        #region TestExec StatusService overrides

        //Changes the default StatusService table format to a more fault detective friendly format.
        protected override string GenerateRecordString(double datum, double lower, double upper,
                                              string conditionName, CalTestStatusEnum status)
        {
            // Each number is first rounded to five decimals and then printed with up to six
            // significant digits. For example, a lower limit of 0.123456789 becomes 0.12346,
            // right-aligned in a width of 8.
            return String.Format("{0,-20}", conditionName) + "\t" +

                    String.Format("{0,8:g6}", System.Math.Round(lower, 5)) + "\t" +
                    String.Format("{0,10:g6}", System.Math.Round(datum, 5)) + "\t" +
                    String.Format("{0,8:g6}", System.Math.Round(upper, 5)) + "\t" +
                    String.Format("{0,10}", status.ToString()) + "\n";
        }

        #endregion
    }
}
