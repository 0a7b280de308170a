/*
 * Coordinates attached to a receipt, held as two double values.
 */
namespace NorbeRex.FiscalDriveModels
{
    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
