/*
 * Identifies the sender of a receipt by Name, SN and Version.
 */
using Newtonsoft.Json;
using System;

namespace NorbeRex.FiscalDriveModels
{
    public class SenderInfo
    {
        public string Name { get; set; }

        public string SN { get; set; }

        public string Version { get; set; }
    }
}
