/*
 * Request parameters for opening a Z-report: the device FactoryID and a Time written in yyyy-MM-dd
 * HH:mm:ss form.
 */
using Newtonsoft.Json;
using System;

namespace NorbeRex.FiscalDriveModels
{
    public class OpenZReportParamModel
    {
        public string FactoryID { get; set; }

        [JsonProperty(PropertyName = "Time", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd HH:mm:ss")]
        public DateTime Time { get; set; }
    }
}
