/*
 * Data holder for one cashbox account: login, token pair, the last successful status time as text,
 * contragent info as raw JSON, and a blocked flag.
 */
using NorbeRex.Helpers;
using Newtonsoft.Json;
using System.Printing;

namespace NorbeRex.Models
{
    public class CashboxModel
    {
        public string? Id { get; set; }
        public string? ServerType { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? LastSuccessStatusDateTime { get; set; }
        public string? ContragentsInfoJson { get; set; }

        public bool IsBlocked { get; set; }
    }
}
