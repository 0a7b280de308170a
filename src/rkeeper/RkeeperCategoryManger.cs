/*
 * Defines the records for categories, modifiers and modifier scheme details, and a manager that
 * reads the active category list from a reference server's XML interface. The manager is built the
 * same way as the other reference-server managers: it takes the server address and credentials
 * from the arguments or from application settings, builds the endpoint URL, and adds a certificate
 * handler matching its own scheme and host. List posts a GetRefData query for the category list,
 * checks the result, and reshapes the Items element from XML into JSON that deserializes into
 * CategoryItem objects.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Xml;
using NorbeRex.Properties;
using Newtonsoft.Json;
using rkeeper.Helpers;

namespace NorbeRex.rkeeper;

/// <summary>
/// The property names match the attributes requested in the PropMask of List, which is how the JSON
/// conversion fills them.
/// </summary>
public class CategoryItem
{
    public long Ident { get; set; }
    public long ItemIdent { get; set; }
    public string GUIDString { get; set; }
    public string Name { get; set; }
    public string AltName { get; set; }
    public string Code { get; set; }
    public string Status { get; set; }
    public long MainParentIdent { get; set; }
    /// <summary>
    /// Only the exact status string rsActive counts as active; any other value, or null, is
    /// inactive.
    /// </summary>
    public bool IsActive => Status == "rsActive";
}

public class ModifierItem
{
    public long Ident { get; set; }
    public string Name { get; set; }
    public long MainParentIdent { get; set; }
    /// <summary>
    /// Nullable, so a modifier without a scheme keeps null instead of 0.
    /// </summary>
    public long? ModiScheme { get; set; }

    public override string ToString()
    {
        return $"Name:{Name}, Ident:{Ident}, MainParentIdent:{MainParentIdent}, ModiScheme:{ModiScheme}";
    }
}

public class ModifierSchemeDetails
{
    public long Ident { get; set; }
    public string Name { get; set; }
    public long ModiScheme { get; set; }
    public long ModiGroup { get; set; }

    public override string ToString()
    {
        return $"Ident:{Ident}, Name:{Name}, ModiScheme:{ModiScheme}, ModiGroup:{ModiGroup}";
    }
}

class RkeeperCategoryManager
{
    private readonly string _login;
    private readonly string _password;

    /// <summary>
    /// https://10.10.1.140:21042/rk7api/v0/xmlinterface.xml
    /// </summary>
    public string Url { get; set; }

    public int? Timeout { get; set; }

    public RkeeperCategoryManager(int? timeout = null) : this(AppSettings.Default.RkeeperRefServerUrl, AppSettings.Default.RkeeperRefServerLogin, AppSettings.Default.RkeeperRefServerPass, timeout)
    {
    }

    /// <summary>
    /// https://10.10.1.140:21042/rk7api/v0/xmlinterface.xml
    /// </summary>
    /// <param name="url">10.10.1.140:21042</param>
    public RkeeperCategoryManager(string url, string login, string password, int? timeout = null)
    {
        // Only host:port is expected. With an empty url, Url stays null, and List then returns an
        // empty list.
        if (!string.IsNullOrEmpty(url))
        {
            Url = $"https://{url}/rk7api/v0/xmlinterface.xml";
        }
        _login = login;
        _password = password;
        Timeout = timeout;

        // This is a process-wide static callback, so every instance adds one more handler that
        // references it.
        ServicePointManager.ServerCertificateValidationCallback +=
            (sender, certificate, chain, sslPolicyErrors) =>
                sslPolicyErrors == SslPolicyErrors.None || IsRefServerRequest(sender);
    }

    private bool IsRefServerRequest(object sender)
    {
        // Matches on scheme, host and port only, ignoring case and path.
        return sender is HttpWebRequest request
               && Uri.TryCreate(Url, UriKind.Absolute, out var serverUri)
               && Uri.Compare(request.RequestUri, serverUri, UriComponents.SchemeAndServer,
                   UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    public List<CategoryItem> List()
    {
        // Without a server address no request is made, and the result is an empty list rather than
        // an exception.
        if (string.IsNullOrEmpty(Url))
        {
            return new();
        }

        var request =
            "<?xml version=\"1.0\" encoding=\"utf - 8\"?><RK7Query><RK7CMD CMD = \"GetRefData\" RefName = \"CATEGLIST\" OnlyActive=\"1\" PropMask=\"items.(Ident,ItemIdent,GUIDString,Name,AltName,Code,Status,MainParentIdent)\"/></RK7Query>";

        using var wc = WebClientEx.GetWebClient(Url, _login, _password, Timeout);
        wc.UseDefaultCredentials = true;
        // Assigning Credentials after UseDefaultCredentials replaces the default credentials with
        // the configured login and password.
        wc.Credentials = new NetworkCredential(_login, _password);
        wc.BaseAddress = Url;
        // The empty address combines with BaseAddress, so the POST goes to Url itself.
        var byteData = wc.UploadData("", System.Text.Encoding.UTF8.GetBytes(request));
        var stringData = System.Text.Encoding.UTF8.GetString(byteData);
        Utils.CheckCommandResult(stringData);
        // The server answers an empty list with a self-closing <Items/>.
        if (stringData.Contains("<Items/>"))
        {
            return new();
        }

        // Slices from the first <Items> to the end of the first </Items> before loading the XML.
        var startIndex = stringData.IndexOf("<Items>");
        var str = stringData.Substring(startIndex);
        var endIndex = str.IndexOf("</Items>") + "</Items>".Length;
        str = str.Substring(0, endIndex);
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(str);
        doc.ConvertArray(new[] { "Item" });

        // Attribute names come out prefixed with "@", which is stripped. The "Item" key and the
        // outer braces are then trimmed, so {"Item": [{"Ident":"7"}]} becomes [{"Ident":"7"}].
        string s = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);
        s = s.Replace("\"@", "\"");
        s = s.Replace("\"Item\": [", "[");
        s = s.Substring(0, s.Length - 1).Substring(1);

        return JsonConvert.DeserializeObject<List<CategoryItem>>(s);
    }
}
