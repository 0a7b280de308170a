/*
 * Loads the menu item list from an RK7 XML interface over HTTPS and adds extra data to each item.
 * List() sends a GetRefData query for MenuItems, then on the same web client fetches the generated
 * property types, their values and the tax dish types, and joins them to the items by identifier.
 * The property lookup must run in order: types first, to learn which type idents are named MXIK,
 * PC and ROZLIV, then all values, filtered by those idents. The three XML helpers share one
 * parsing path: cut out the Items element, turn it into JSON and strip the wrapper so it
 * deserializes as a list.
 */
using Newtonsoft.Json;
using rkeeper.Helpers;
using rkeeper.Menu;
using System.Xml;
using System.Net;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Security;

namespace rkeeper.Menu
{
	public class RkeeperMenuManager
	{
		/// <summary>
		/// Full endpoint address built by the constructor from a host; it stays null when no host
		/// is given, and List() then returns an empty list.
		/// </summary>
		public string Url { get; set; }

		private readonly string _login;
		private readonly string _password;
		public int? Timeout { get; set; }

		/// <summary>
		/// Takes the server host, login and password from the application settings.
		/// </summary>
		public RkeeperMenuManager(int? timeout = null) 
			: this(NorbeRex.Properties.AppSettings.Default.RkeeperRefServerUrl, NorbeRex.Properties.AppSettings.Default.RkeeperRefServerLogin, NorbeRex.Properties.AppSettings.Default.RkeeperRefServerPass, timeout)
		{ 

		}

		public RkeeperMenuManager(string url, string login, string password, int? timeout = null)
		{
            if (!string.IsNullOrEmpty(url))
            {
                Url = "https://" + url + "/rk7api/v0/xmlinterface.xml";
            }
			_login = login;
			_password = password;
			Timeout = timeout;
			ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None || IsRkeeperServerRequest(sender);
		}

		private bool IsRkeeperServerRequest(object sender)
		{
			var request = sender as HttpWebRequest;
			if (request == null || string.IsNullOrEmpty(Url)) return false;
			Uri serverUri;
			return Uri.TryCreate(Url, UriKind.Absolute, out serverUri)
				&& string.Equals(request.RequestUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase)
				&& request.RequestUri.Port == serverUri.Port;
		}

		/// <summary>
		/// Returns an empty list without sending a request when Url is unset, and also when the
		/// reply yields no Items JSON; otherwise it fills MXIK, PackageCode, IsRozliv and Tax on
		/// each item.
		/// </summary>
		public List<RkeeperMenuItem> List()
		{
            if (string.IsNullOrEmpty(Url))
            {
                return new List<RkeeperMenuItem>();
            }
			var xmlRequest = "<?xml version=\"1.0\" encoding=\"utf - 8\"?><RK7Query><RK7CMD CMD=\"GetRefData\" RefName=\"MenuItems\" OnlyActive=\"1\" PropMask=\"items.(Code, ItemIdent, CategPath, Name, GUIDString, Status, UseStartSale, MainParentIdent,ModiScheme, SaleObjectType, ComboScheme, TaxDishType, BarCodes)\"/></RK7Query>";
			using (var client = WebClientEx.GetWebClient(Url, _login, _password, Timeout))
			{
				var response = client.UploadData(string.Empty, Encoding.UTF8.GetBytes(xmlRequest));
				var json = Converter.GetJson(Encoding.UTF8.GetString(response), "Items", true);
				if (string.IsNullOrEmpty(json)) return new List<RkeeperMenuItem>();
				var items = JsonConvert.DeserializeObject<List<RkeeperMenuItem>>(json);
				// The follow-up requests reuse this client, with its address, credentials and
				// timeout.
				var propDatas = getMXIKsAndPCs(client);
				var mxiks = propDatas.Item1;
				var pcs = propDatas.Item2;
				var rozlivs = propDatas.Item3;
				var taxDishTypes = getTaxDishTypes(client);

				// Each lookup scans its whole list, and when one object has several values the
				// first match by ObjectIdent wins.
				foreach (var item in items)
				{
                    if (mxiks != null && mxiks.Count > 0)
                    {
                        item.MXIK = mxiks.FirstOrDefault(f => f.ObjectIdent == item.Ident.ToString())?.PropertyVal;
                    }
                    if (pcs != null && pcs.Count > 0)
                    {
                        item.PackageCode = pcs.FirstOrDefault(f => f.ObjectIdent == item.Ident.ToString())?.PropertyVal;
                    }
                    if (rozlivs != null && rozlivs.Count > 0)
                    {
                        // IsRozliv is true only when the matching value is exactly "1"; no match
                        // gives false.
                        item.IsRozliv = rozlivs.FirstOrDefault(f => f.ObjectIdent == item.Ident.ToString())?.PropertyVal == "1";
                    }



                    // No matching tax type, or a null list, leaves Tax null.
                    var tax = taxDishTypes?.FirstOrDefault(f => f.Ident == item.TaxDishType)?.Name;
					// Only the digits of the type name are kept, so a name such as "VAT 12%"
					// becomes "12".
					if (!string.IsNullOrEmpty(tax)) { tax = string.Join("", tax.Where(w=>char.IsDigit(w)).ToArray()); } // остается только чило
					item.Tax = tax;
				}

                return items;
			}
		}

		/// <summary>
		/// Runs the full List() query on each call, then returns the distinct non-empty MXIK
		/// values.
		/// </summary>
		public List<string> GetMXIKList()
		{
			return List().Where(w => !string.IsNullOrEmpty(w.MXIK)).Select(w => w.MXIK).Distinct().ToList();
		}

		/// <summary>
		/// Never returns null lists, but all three are empty when no MXIK type exists, because the
		/// values are fetched only in that case, even if PC or ROZLIV types are known.
		/// </summary>
		private (List<RkeeperMenuPropData> MXIKs, List<RkeeperMenuPropData> PCs, List<RkeeperMenuPropData> Rozlivs) getMXIKsAndPCs(WebClient client)
		{
			List<RkeeperMenuPropData> mxiks = null;
			List<RkeeperMenuPropData> pcs = null;
			List<RkeeperMenuPropData> rozlivs = null;
			var typeIdent = getMXIKAndPCTypeIdent(client);
			if (!string.IsNullOrEmpty(typeIdent.MXIKTypeIdent))
			{
				var xmlRequest = "<?xml version=\"1.0\" encoding=\"utf - 8\"?><RK7Query><RK7CMD CMD=\"GetRefData\" RefName=\"GeneratedPropDatas\" OnlyActive=\"1\" PropMask=\"items.(ItemIdent, RKTypeIdent, ObjectIdent, PropertyVal)\"/></RK7Query>";
				var response = client.UploadData(string.Empty, Encoding.UTF8.GetBytes(xmlRequest));
				var xml = Encoding.UTF8.GetString(response);
				Utils.CheckCommandResult(xml);
				// An empty <Items/> element means there are no values, so parsing is skipped.
				if (!xml.Contains("<Items/>"))
				{
					var str = xml.Substring(xml.IndexOf("<Items>"));
					// Keeps the text up to the end of the closing tag; 8 is the length of
					// "</Items>".
					str = str.Substring(0, str.IndexOf("</Items>") + 8);
					var doc = new XmlDocument();
					doc.LoadXml(str);
					doc.ConvertArray(new[] { "Item" });
					// With the root omitted, the JSON becomes an object holding an "Item" array,
					// and XML attributes become keys that start with "@".
					var json = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);
					json = json.Replace("\"@", "\"");
					json = json.Replace("\"Item\": [", "[");
					// After the replace, the text is "{ [ ... ] }", so dropping the first and last
					// characters leaves a bare array.
					json = json.Substring(0, json.Length - 1).Substring(1);


					var elements = JsonConvert.DeserializeObject<List<RkeeperMenuPropData>>(json);

					if (elements != null)
					{
						// One fetched set is split into three by RKTypeIdent.
						if (!string.IsNullOrEmpty(typeIdent.MXIKTypeIdent)) mxiks = elements.Where(w => w.RKTypeIdent == typeIdent.MXIKTypeIdent).ToList();
						if (!string.IsNullOrEmpty(typeIdent.PCTypeIdent)) pcs = elements.Where(w => w.RKTypeIdent == typeIdent.PCTypeIdent).ToList();
						if (!string.IsNullOrEmpty(typeIdent.RozlivTypeIdent)) rozlivs = elements.Where(w => w.RKTypeIdent == typeIdent.RozlivTypeIdent).ToList();
					}

				}
			}
			return (mxiks ?? new List<RkeeperMenuPropData>(), pcs ?? new List<RkeeperMenuPropData>(), rozlivs ?? new List<RkeeperMenuPropData>());
		}


		/// <summary>
		/// Gives the Ident of the first type whose RKTypeName is MXIK, PC or ROZLIV, ignoring case;
		/// a missing type gives null, and an empty reply gives three nulls.
		/// </summary>
		private (string MXIKTypeIdent, string PCTypeIdent, string RozlivTypeIdent) getMXIKAndPCTypeIdent(WebClient client)
		{
			var xmlRequest = "<?xml version=\"1.0\" encoding=\"utf - 8\"?><RK7Query><RK7CMD CMD=\"GetRefData\" RefName=\"GeneratedPropTypes\" OnlyActive=\"1\" PropMask=\"items.(ItemIdent, RKTypeName)\"/></RK7Query>";
			var response = client.UploadData(string.Empty, Encoding.UTF8.GetBytes(xmlRequest));
			var xml = Encoding.UTF8.GetString(response);
			Utils.CheckCommandResult(xml);
			if (xml.Contains("<Items/>")) return (null, null, null);
			var str = xml.Substring(xml.IndexOf("<Items>"));
			str = str.Substring(0, str.IndexOf("</Items>") + 8);
			var doc = new XmlDocument();
			doc.LoadXml(str);
			doc.ConvertArray(new[] { "Item" });
			var json = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);
			json = json.Replace("\"@", "\"");
			json = json.Replace("\"Item\": [", "[");
			json = json.Substring(0, json.Length - 1).Substring(1);
			var dataTypes = JsonConvert.DeserializeObject<List<MenuPropDataType>>(json);
			var mxikdataType = dataTypes.FirstOrDefault(f => !string.IsNullOrEmpty(f.RKTypeName) && f.RKTypeName.ToUpper() == "MXIK");
			var pcdataType = dataTypes.FirstOrDefault(f => !string.IsNullOrEmpty(f.RKTypeName) && f.RKTypeName.ToUpper() == "PC");
			var rozlivdataType = dataTypes.FirstOrDefault(f => !string.IsNullOrEmpty(f.RKTypeName) && f.RKTypeName.ToUpper() == "ROZLIV");
			return (mxikdataType?.Ident, pcdataType?.Ident, rozlivdataType?.Ident);
		}

		/// <summary>
		/// Returns null when the server has no tax dish types; List() handles that with its
		/// null-conditional lookup.
		/// </summary>
		private List<RkeeperTaxDishType> getTaxDishTypes(WebClient client)
		{
			var xmlRequest = "<?xml version=\"1.0\" encoding=\"utf - 8\"?><RK7Query><RK7CMD CMD=\"GetRefData\" RefName=\"TaxDishTypes\" PropMask=\"items.(ItemIdent, Name)\"/></RK7Query>";
			var response = client.UploadData(string.Empty, Encoding.UTF8.GetBytes(xmlRequest));
			var xml = Encoding.UTF8.GetString(response);
			Utils.CheckCommandResult(xml);
			if (xml.Contains("<Items/>")) return null;
			var str = xml.Substring(xml.IndexOf("<Items>"));
			str = str.Substring(0, str.IndexOf("</Items>") + 8);
			var doc = new XmlDocument();
			doc.LoadXml(str);
			doc.ConvertArray(new[] { "Item" });
			var json = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);
			json = json.Replace("\"@", "\"");
			json = json.Replace("\"Item\": [", "[");
			json = json.Substring(0, json.Length - 1).Substring(1);
			return JsonConvert.DeserializeObject<List<RkeeperTaxDishType>>(json);
		}
	}
}
