using CrystalDecisions.CrystalReports.Engine;

namespace Nfe
{
    /// <summary>
    /// Typed report for the DANFE; its definition is the embedded DANFE.rpt.
    /// </summary>
    public class DANFE : ReportClass
    {
        public override string ResourceName
        {
            get { return "DANFE.rpt"; }
            set { }
        }
    }
}
