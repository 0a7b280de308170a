/*
 * Returns a request id from a fresh Random, between 10000 and 99998 inclusive.
 */
using System;

namespace NorbeRex.FiscalDriveModels
{
    static class JsonRpcRequestIdHelper
    {
        public static int Get()
        {
            var rand = new Random();

            return rand.Next(10000, 99999);
        }
    }
}
