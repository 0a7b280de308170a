/*
 * Reply to opening a Z-report: the applet version and fiscalSn.
 */
using Newtonsoft.Json;

namespace NorbeRex.FiscalDriveModels
{
    public class OpenZReportResultModel
    {
        public string AppletVersion { get; set; }
        public string fiscalSn { get; set; }
    }
}
