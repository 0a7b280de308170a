/*
 * Error reported by the RK7 server with its error number; Message appends that number, and code
 * 2202 sets IsNotCreated.
 */
using System;

namespace rkeeper
{
    public class RKeeperException : Exception
    {
        public string RK7ErrorN { get; set; }

        public RKeeperException(string message, string rk7ErrorN) : base(message)
        {
            RK7ErrorN = rk7ErrorN;
        }

        public override string Message => base.Message + ", RK7ErrorN=" + RK7ErrorN;

        public bool IsNotCreated => RK7ErrorN == "2202";
    }
}
