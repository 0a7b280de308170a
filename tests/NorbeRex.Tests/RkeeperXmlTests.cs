using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorbeRex.rkeeper;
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
            // A blank reply throws ArgumentNullException, while XML with no CommandResult gives
            // null.
            Assert.Throws<ArgumentNullException>(() => Utils.CheckCommandResult(" "));

            var error = Assert.Throws<RKeeperException>(() => Utils.CheckCommandResult(
                "<RK7QueryResult><CommandResult Status=\"Query Executing Error\" RK7ErrorN=\"2202\" ErrorText=\"Заказ не найден\"/></RK7QueryResult>"));
            // The message is ErrorText followed by RK7ErrorN, and the exception reports
            // IsNotCreated for this reply.
            Assert.Equal("Заказ не найден, RK7ErrorN=2202", error.Message);
            Assert.True(error.IsNotCreated);
        }

        [Fact]
        public void CheckCrmCommandResultThrowsOnlyWithCodeAndText()
        {
            // An ErrorCode with no ErrorText passes without an exception; adding ErrorText makes
            // it throw with the code in RK7ErrorN.
            Utils.CheckCrmCommandResult("<Data ErrorCode=\"5\"/>");
            var error = Assert.Throws<RKeeperException>(() => Utils.CheckCrmCommandResult("<Data ErrorCode=\"5\" ErrorText=\"Нет карты\"/>"));
            Assert.Equal("5", error.RK7ErrorN);
        }

        [Fact]
        public void GetJsonTurnsTheItemsOfAReplyIntoAList()
        {
            // GetJson returns the children of the named element as a JSON array, which
            // deserializes into the menu item list.
            var items = JsonConvert.DeserializeObject<List<RkeeperMenuItem>>(Converter.GetJson(MenuReply, "Items"));

            Assert.Equal(new long[] { 1001, 1002 }, items.ConvertAll(i => i.Ident));
            Assert.Equal("Кофе", items[1].Name);
            // An empty element gives null, a missing one throws a plain Exception (Assert.Throws
            // requires that exact type), and text content comes back as a JSON string.
            Assert.Null(Converter.GetJson("<RK7QueryResult><CommandResult Status=\"Ok\"><Items/></CommandResult></RK7QueryResult>", "Items"));
            Assert.Throws<Exception>(() => Converter.GetJson(MenuReply, "Categories"));
            Assert.Equal("\"abc\"", Converter.GetJson("<R><Items>abc</Items></R>", "Items"));
        }

        [Fact]
        public void XmlToJsonWritesAnObjectWithoutMembers()
        {
            Assert.Equal("{ }", Converter.XmlToJSON("<a/>", false, null));
            // Attributes become string members and child elements become nested objects; the XML
            // comment inside b leaves no member behind.
            Assert.Equal("{\"b\": { }, \"c\": \"1\" }", Converter.XmlToJSON("<a c=\"1\"><b><!--x--></b></a>", false, null));
        }

        [Theory]
        [InlineData("{'a':{'b':{'x':1},'y':2}}", "a[0].y")]
        [InlineData("{'l1':{'l2':{'l3':{'l4':{'a':{'x':1}},'y':2}}}}", "l1.l2.l3.l4.a[0].x")]
        [InlineData("{'a':{'a':{'x':1}}}", "a[0].a[0].x")]
        public void ConvertObjToArrayWrapsTheWholeNamedObject(string json, string path)
        {
            // The converter gets indented JSON with CRLF line breaks, whatever the platform
            // newline is.
            var text = JToken.Parse(json).ToString().Replace(Environment.NewLine, "\r\n");
            // Every object named a, whether nested or deep, must end up as the first element of an
            // array that still holds all its members, such as y beside b.
            Assert.NotNull(JToken.Parse(Converter.ConvertObjToArray(text, "a")).SelectToken(path));
        }

        [Fact]
        public void FixBrokenEncodingRepairsUtf8ReadAsWestern()
        {
            Assert.Equal("Сыр", Utils.FixBrokenEncoding("Ð¡Ñ‹Ñ€"));
        }

        private static string RefData(string item) =>
            "<RK7QueryResult><CommandResult CMD=\"GetRefData\" Status=\"Ok\"><RK7Reference><Items>" + item +
            "</Items></RK7Reference></CommandResult></RK7QueryResult>";

        /// <summary>Replies of one item each, with the menu item in category 99.</summary>
        private static void ServeOneItemEach()
        {
            RefServer.Replies["MenuItems"] = RefData("<Item Ident=\"1001\" Name=\"Чай\" MainParentIdent=\"99\" ModiScheme=\"7\" TaxDishType=\"3\"/>");
            RefServer.Replies["GeneratedPropTypes"] = RefData("<Item Ident=\"10\" RKTypeName=\"MXIK\" RKPropName=\"PINFL\"/>");
            RefServer.Replies["GeneratedPropDatas"] = RefData("<Item Ident=\"20\" RKTypeIdent=\"10\" ObjectIdent=\"1001\" PropertyVal=\"10202001001000000\"/>");
            RefServer.Replies["TaxDishTypes"] = RefData("<Item Ident=\"3\" Name=\"НДС 12%\"/>");
            RefServer.Replies["CATEGLIST"] = RefData("<Item Ident=\"1\" Name=\"Напитки\"/>");
            RefServer.Replies["MODIFIERS"] = RefData("<Item Ident=\"50\" Name=\"Марка\" MainParentIdent=\"5\"/>");
            RefServer.Replies["MODISCHEMEDETAILS"] = RefData("<Item Ident=\"60\" ModiScheme=\"7\" ModiGroup=\"5\"/>");
        }

        [Fact]
        public void ReferenceListsReadAReplyOfOneItem()
        {
            ServeOneItemEach();

            var item = Assert.Single(new RkeeperMenuManager("rk.test", "u", "p").List());
            // The replies link up: the prop data for object 1001 has type 10, the MXIK type, and
            // the menu item's tax type 3 is the one named with 12%.
            Assert.Equal(("10202001001000000", "12"), (item.MXIK, item.Tax));
            Assert.Equal("Напитки", Assert.Single(new RkeeperCategoryManager("rk.test", "u", "p").List()).Name);
            Assert.Equal("PINFL", Assert.Single(new PropDataTypeManager("rk.test", "u", "p").List()).RKPropName);
            Assert.Equal(7, Assert.Single(new RkeeperModifierManager("rk.test", "u", "p").List()).ModiScheme);
        }

        [Fact]
        public void ProductListKeepsAProductWhoseCategoryIsNotListed()
        {
            // The server and the mark modifier parent are set after Reset, which would otherwise
            // leave the defaults.
            var settings = TestEnvironment.Reset();
            settings.RkeeperRefServerUrl = "rk.test";
            settings.RkMarkModiParent = "5";
            ServeOneItemEach();

            var product = Assert.Single(RkeeperDataManager.GetProductViewModelList());
            // Category 99 is absent from the category reply, yet the product stays, with a null
            // ParentGroup. The replies tie its modifier scheme 7 to group 5, the mark modifier
            // parent set above, and it must come out labeled.
            Assert.Equal(("1001", (string)null, true), (product.Id, product.ParentGroup, product.ConfiguredAsLabeled));
        }

        /// <summary>
        /// Stands in for the reference server at https://rk.test/: answers each posted RK7Query
        /// with the reply Replies holds for its RefName.
        /// </summary>
        private sealed class RefServer : WebRequest, IWebRequestCreate
        {
            public static readonly Dictionary<string, string> Replies = new Dictionary<string, string>();
            /// <summary>
            /// This runs on the first use of the class, which is the Replies write in
            /// ServeOneItemEach, so the prefix is registered before any manager sends a request.
            /// The instance made here serves only as the factory.
            /// </summary>
            static RefServer() => RegisterPrefix("https://rk.test/", new RefServer(null));

            private readonly Uri _uri;
            private readonly MemoryStream _query = new MemoryStream();
            private RefServer(Uri uri) => _uri = uri;
            /// <summary>
            /// Each request gets a fresh instance with its own query buffer.
            /// </summary>
            WebRequest IWebRequestCreate.Create(Uri uri) => new RefServer(uri);

            public override Uri RequestUri => _uri;
            public override string Method { get; set; }
            public override WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
            public override long ContentLength { get; set; }
            public override string ContentType { get; set; }
            public override ICredentials Credentials { get; set; }
            public override bool UseDefaultCredentials { get; set; }
            public override IWebProxy Proxy { get; set; }
            public override int Timeout { get; set; }
            /// <summary>
            /// The caller writes the RK7Query into this buffer, and GetResponse reads it back.
            /// </summary>
            public override Stream GetRequestStream() => _query;
            /// <summary>
            /// The regex takes the word inside RefName="..." and allows one optional space on each
            /// side of the equals sign. A RefName with no stored reply makes the dictionary throw
            /// KeyNotFoundException.
            /// </summary>
            public override WebResponse GetResponse() => new Reply(Encoding.UTF8.GetBytes(
                Replies[Regex.Match(Encoding.UTF8.GetString(_query.ToArray()), "RefName ?= ?\"(\\w+)\"").Groups[1].Value]));
        }

        private sealed class Reply : WebResponse
        {
            private readonly byte[] _data;
            public Reply(byte[] data) => _data = data;
            /// <summary>
            /// The length always follows the data; setting it does nothing.
            /// </summary>
            public override long ContentLength { get => _data.Length; set { } }
            public override WebHeaderCollection Headers { get; } = new WebHeaderCollection();
            /// <summary>
            /// Each call returns a new stream over the same bytes, so the reply can be read more
            /// than once.
            /// </summary>
            public override Stream GetResponseStream() => new MemoryStream(_data);
        }
    }
}
