/*
 * Fiscal drive identity and state as reported in JSON: factory id, applet version, terminal ID and
 * a locked flag.
 */
namespace NorbeRex.Models
{
    public class FiscalDriveInfo
    {
        [Newtonsoft.Json.JsonProperty("factoryId")]
        public string FactoryId { get; set; }
        [Newtonsoft.Json.JsonProperty("appletVersion")]
        public int AppletVersion { get; set; }
        [Newtonsoft.Json.JsonProperty("terminalID")]
        public string TerminalID { get; set; }
        [Newtonsoft.Json.JsonProperty("locked")]
        public bool Locked { get; set; }
    }
}
