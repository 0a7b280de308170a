/*
 * Carries an MXIK code with a package code and two optional integer flags.
 */
namespace NorbeRex.MXIK
{
    public class MXIKModel
    {
        public string MXIKCode { get; set; }
        public string PackageCode { get; set; }
        public int? CASHSALE { get; set; }
        public int? ISMARK { get; set; }
    }
}
