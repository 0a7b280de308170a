/*
 * Checks that FiscalRepository.GetFiscalInfo matches order ids with or without braces and in
 * either letter case, whether stored or asked. Orders whose QRCodeURL is null are left out.
 */
using System.Collections.Generic;
using System.Linq;
using NorbeRex.Dbs;
using NorbeRex.Helpers;
using NorbeRex.Models;
using Xunit;

namespace NorbeRex.Tests
{
    public class FiscalRepositoryTests
    {
        [Fact]
        public void FiscalInfoForTheResidentApiMatchesRawAndBracedOrderIdsWithAFiscalUrl()
        {
            TestEnvironment.Reset();
            void Insert(string orderId, string url) => FiscalDbManager.Insert(new FiscalizedOrder
            {
                Method = "SendSaleReceipt", OrderId = orderId, Sum = 1000, QRCodeURL = url, Json = "{}"
            });
            // The ids differ from the ones asked below only in braces and case, so each pair has
            // to be matched after both are brought to one form.
            Insert("{13E3CD3D-0000-4000-8000-000000000001}", "https://ofd.example/check?t=1");
            Insert("13e3cd3d-0000-4000-8000-000000000002", "https://ofd.example/check?t=2");
            Insert("13e3cd3d-0000-4000-8000-000000000003", null);

            var infos = FiscalRepository.GetFiscalInfo(new List<string>
            {
                "13e3cd3d-0000-4000-8000-000000000001",
                "{13E3CD3D-0000-4000-8000-000000000002}",
                "13e3cd3d-0000-4000-8000-000000000003"
            });

            // Results are sorted by URL before comparing. Each OrderGuid comes back without braces
            // and in the case it was stored in.
            Assert.Equal(new[]
            {
                ("13E3CD3D-0000-4000-8000-000000000001", "https://ofd.example/check?t=1"),
                ("13e3cd3d-0000-4000-8000-000000000002", "https://ofd.example/check?t=2")
            }, infos.Select(i => (i.OrderGuid, i.FiscalUrl)).OrderBy(i => i.Item2));
        }
    }
}
