/*
 * Queries the rkeeper XML interface for active modifiers and for modifier scheme details. Each
 * query follows the same steps: post the query, check the result, cut out the Items element,
 * convert it to JSON and deserialize it. List then copies a ModiScheme onto each modifier by
 * matching its parent group against the scheme details. The data manager uses that ModiScheme to
 * join modifiers to products.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Xml;
using NorbeRex.Properties;
using Newtonsoft.Json;
using rkeeper.Helpers;

namespace NorbeRex.rkeeper;

internal class RkeeperModifierManager
{
    public string Url { get; set; }
    public int? Timeout { get; set; }
    private readonly string _login;
    private readonly string _password;

    /// <summary>
    /// Takes the server address and credentials from application settings.
    /// </summary>
    public RkeeperModifierManager(int? timeout = null) : this(AppSettings.Default.RkeeperRefServerUrl,
        AppSettings.Default.RkeeperRefServerLogin,
        AppSettings.Default.RkeeperRefServerPass, timeout)
    {
        
    }

    public RkeeperModifierManager(string url, string login, string password,
        int? timeout = null)
    {
        if (!string.IsNullOrEmpty(url))
        {
            Url = "https://" + url + "/rk7api/v0/xmlinterface.xml";
        }

        _login = login;
        _password = password;
        Timeout = timeout;
    }

    public List<ModifierItem> List()
    {
        // Without a server address the result is an empty list, so callers joining on it simply
        // find no modifiers.
        if (string.IsNullOrEmpty(Url))
            return new List<ModifierItem>();

        var cmd =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><RK7Query><RK7CMD CMD=\"GetRefData\" RefName=\"MODIFIERS\" OnlyActive=\"1\" PropMask=\"items.(ItemIdent,SourceIdent,GUIDString,Code,MainParentIdent,ExtCode,Name,AltName,Status,Dish,MaxOneDish)\"/></RK7Query>";
        
        using (var wc = WebClientEx.GetWebClient(Url, _login, _password, Timeout))
        {
            wc.UseDefaultCredentials = true;
            wc.Credentials = new NetworkCredential(_login, _password);
            wc.BaseAddress = Url;
            var resultData = wc.UploadData("", Encoding.UTF8.GetBytes(cmd));
            var result = Encoding.UTF8.GetString(resultData);
            Utils.CheckCommandResult(result);

            // Keeps the text from "<Items>" through "</Items>", where 8 is the length of the
            // closing tag. If "<Items>" is absent, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            var itemsXml = result.Substring(result.IndexOf("<Items>"));
            itemsXml = itemsXml.Substring(0, itemsXml.IndexOf("</Items>") + 8);

            var doc = new XmlDocument();
            doc.LoadXml(itemsXml);
            doc.ConvertArray(new[] { "Item" });
            var jsonText = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);

            // Dropping the root object gives {"Item":[...]}. The replacements remove the "@"
            // attribute prefix from property names and the "Item" key. Cutting the first and last
            // characters removes the outer braces, which leaves a bare JSON array for a list.
            jsonText = jsonText.Replace("\"@", "\"");
            jsonText = jsonText.Replace("\"Item\": [", "[");
            jsonText = jsonText.Substring(0, jsonText.Length - 1);
            jsonText = jsonText.Substring(1);
            var items = JsonConvert.DeserializeObject<List<ModifierItem>>(jsonText);
            // Each modifier takes the ModiScheme of the first detail whose ModiGroup equals its
            // MainParentIdent. Without a match it gets null, and then no product joins to it.
            var details = GetModifierSchemeDetails();
            foreach (var modi in items)
            {
                var schemeDetail = details.FirstOrDefault(f => f.ModiGroup == modi.MainParentIdent);
                modi.ModiScheme = schemeDetail?.ModiScheme;
            }
            return items;

        }
    }

    /// <summary>
    /// Sends the same kind of query for MODISCHEMEDETAILS and reshapes the reply in the same way.
    /// It is called by List only after Url has been checked.
    /// </summary>
    public List<ModifierSchemeDetails> GetModifierSchemeDetails()
    {
        var cmd =
            "<?xml version=\"1.0\" encoding=\"utf - 8\"?><RK7Query><RK7CMD CMD=\"GetRefData\" RefName=\"MODISCHEMEDETAILS\" OnlyActive=\"1\" /></RK7Query>";

        using (var wc = WebClientEx.GetWebClient(Url, _login, _password, Timeout))
        {
            wc.UseDefaultCredentials = true;
            wc.Credentials = new NetworkCredential(_login, _password);
            wc.BaseAddress = Url;
            var resultData = wc.UploadData("", Encoding.UTF8.GetBytes(cmd));
            var result = Encoding.UTF8.GetString(resultData);
            Utils.CheckCommandResult(result);

            var itemsXml = result.Substring(result.IndexOf("<Items>"));
            itemsXml = itemsXml.Substring(0, itemsXml.IndexOf("</Items>") + 8);

            var doc = new XmlDocument();
            doc.LoadXml(itemsXml);
            doc.ConvertArray(new[] { "Item" });
            var jsonText = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);

            jsonText = jsonText.Replace("\"@", "\"");
            jsonText = jsonText.Replace("\"Item\": [", "[");
            jsonText = jsonText.Substring(0, jsonText.Length - 1);
            jsonText = jsonText.Substring(1);
            return JsonConvert.DeserializeObject<List<ModifierSchemeDetails>>(jsonText);

        }
    }
}
