using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using rkeeper;
using rkeeper.Helpers;
using rkeeper.Menu;
using Xunit;

namespace NorbeRex.Tests
{
    public class RkeeperXmlTests
    {
        private const string MenuReply =
            "<RK7QueryResult><CommandResult CMD=\"GetRefData\" Status=\"Ok\"><RK7Reference><Items>" +
            "<Item Ident=\"1001\" Code=\"7\" Name=\"Чай\" Status=\"rsActive\"/>" +
            "<Item Ident=\"1002\" Code=\"8\" Name=\"Кофе\" Status=\"rsActive\"/>" +
            "</Items></RK7Reference></CommandResult></RK7QueryResult>";

        [Fact]
        public void CheckCommandResultPassesOkAndThrowsTheReplyError()
        {
            Assert.Equal("Ok", Utils.CheckCommandResult(MenuReply).GetAttribute("Status"));
            Assert.Null(Utils.CheckCommandResult("<RK7QueryResult/>"));
            Assert.Throws<ArgumentNullException>(() => Utils.CheckCommandResult(" "));

            var error = Assert.Throws<RKeeperException>(() => Utils.CheckCommandResult(
                "<RK7QueryResult><CommandResult Status=\"Query Executing Error\" RK7ErrorN=\"2202\" ErrorText=\"Заказ не найден\"/></RK7QueryResult>"));
            Assert.Equal("Заказ не найден, RK7ErrorN=2202", error.Message);
            Assert.True(error.IsNotCreated);
        }

        [Fact]
        public void CheckCrmCommandResultThrowsOnlyWithCodeAndText()
        {
            Utils.CheckCrmCommandResult("<Data ErrorCode=\"5\"/>");
            var error = Assert.Throws<RKeeperException>(() => Utils.CheckCrmCommandResult("<Data ErrorCode=\"5\" ErrorText=\"Нет карты\"/>"));
            Assert.Equal("5", error.RK7ErrorN);
        }

        [Fact]
        public void GetJsonTurnsTheItemsOfAReplyIntoAList()
        {
            var items = JsonConvert.DeserializeObject<List<RkeeperMenuItem>>(Converter.GetJson(MenuReply, "Items"));

            Assert.Equal(new long[] { 1001, 1002 }, items.ConvertAll(i => i.Ident));
            Assert.Equal("Кофе", items[1].Name);
            Assert.Null(Converter.GetJson("<RK7QueryResult><CommandResult Status=\"Ok\"><Items/></CommandResult></RK7QueryResult>", "Items"));
            Assert.Throws<Exception>(() => Converter.GetJson(MenuReply, "Categories"));
        }
    }
}
