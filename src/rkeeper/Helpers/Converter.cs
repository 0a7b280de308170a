/*
 * Turns XML replies into JSON text in two ways. A hand-built converter walks elements recursively
 * and groups same-named children into arrays. GetJson instead checks the reply with
 * Utils.CheckCommandResult, cuts out one tagged element, serializes it with Newtonsoft.Json and
 * trims the result to a bare object body. ConvertArray marks single elements so Newtonsoft emits
 * them as arrays, and ConvertObjToArray rewrites already formatted JSON text to wrap named objects
 * in brackets. The recursive converter writes every member followed by ", " into one shared
 * StringBuilder, and the enclosing call strips that trailing separator before closing its bracket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Text;

namespace rkeeper.Helpers
{
    static class Converter
    {
        /// <summary>
        /// Wraps each occurrence of a named object in brackets, turning "name": {...} into "name":
        /// [{...}], then recurses from its opening brace. Because the inserted bracket breaks
        /// the "name": { pattern, an occurrence already handled no longer matches. The object's end
        /// is found by text, not by parsing: it is the first '}' that follows a CRLF and the same
        /// indent as the name's line. For example "a": {\r\n  "x": 1\r\n} becomes "a": [{\r\n  "x": 1\r\n}].
        /// </summary>
        public static string ConvertObjToArray(string json, string objName, int index = 0)
        {
            string newLine = "\r\n";
            string objStart = "\"" + objName + "\": {";
            if (json.Contains(objStart))
            {
                int firstIndex = json.IndexOf(objStart, index) + objStart.Length;
                // firstIndex - 1 is the position of the opening brace, so the bracket goes just
                // before it; after this insert the brace itself sits at firstIndex, which is where
                // the scan starts.
                json = json.Insert(firstIndex - 1, "[");
                // The closing brace starts its own line with the indent that precedes the name.
                int lineStart = json.LastIndexOf('\n', firstIndex) + 1;
                string objEnd = newLine + json.Substring(lineStart, firstIndex - objStart.Length - lineStart) + "}";
                int objEndIndex = json.IndexOf(objEnd, firstIndex);
                if (objEndIndex != -1) objEndIndex += objEnd.Length - 1;
                json = json.Insert(objEndIndex + 1, "]");
                // The recursive call searches for the next occurrence from the opening brace, so
                // a same-named object nested in this one is wrapped too.
                index = firstIndex;
                return ConvertObjToArray(json, objName, index);
            }
            return json;
        }

        /// <summary>
        /// Converts a given XML to JSON
        /// </summary>
        /// <param name="xml">The XML to convert</param>
        public static string XmlToJSON(string xml, bool showNodeName, string[] listNames)
        {
            // LoadXml throws XmlException on malformed input. showNodeName decides whether the
            // root's name is written as a key, and listNames lists names that are always written
            // as arrays, even with one value.
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            return XmlToJSON(xmlDoc, showNodeName, listNames);
        }

        /// <summary>
        /// Converts a given XML to JSON
        /// </summary>
        /// <param name="xmlDoc">The XmlDocument object to convert</param>
        public static string XmlToJSON(XmlDocument xmlDoc, bool showNodeName, string[] listNames)
        {
            var sbJSON = new StringBuilder();
            XmlToJSONnode(sbJSON, xmlDoc.DocumentElement, showNodeName, listNames);
            return sbJSON.ToString();
        }

        /// <summary> Output an XmlElement, possibly as part of a higher array </summary>
        private static void XmlToJSONnode(StringBuilder sbJSON, XmlElement node, bool showNodeName, string[] listNames)
        {
            if (showNodeName)
            {
                // Only the top call uses the caller's flag; nested calls get true for single
                // members and false for array items from OutputNode.
                sbJSON.Append("\"" + SafeJSON(node.Name) + "\": ");
            }
            sbJSON.Append("{");
            // build a sorted list of key-value pairs
            //   where key is case-sensitive nodeName
            //   and value is a List of string or XmlElement
            //   so that we know whether the nodeName is an array or not.
            var childNodeNames = new SortedList<string, object>();

            //  add in all node attributes
            if (node.Attributes != null)
            {
                // Attributes and child elements share keys in childNodeNames, so an attribute and
                // a child element with the same name end up in one array.
                foreach (XmlAttribute attr in node.Attributes)
                {
                    StoreChildNode(childNodeNames, attr.Name, attr.InnerText);
                }
            }

            //  add in all nodes
            foreach (XmlNode cnode in node.ChildNodes)
            {
                if (cnode is XmlText || cnode is XmlCDataSection)
                {
                    // Text and CDATA content is stored under the key "value", so <a id="1">x</a> yields {
                    // "id": "1", "value": "x" } once the sorted keys are written.
                    StoreChildNode(childNodeNames, "value", cnode.InnerText);
                }
                else if (cnode is XmlElement)
                {
                    StoreChildNode(childNodeNames, cnode.Name, cnode);
                }
            }

            // now output all stored info
            foreach (string childname in childNodeNames.Keys)
            {
                // Keys come out in SortedList order, not document order, and each key maps to the
                // List built by StoreChildNode.
                var alChild = (List<object>)childNodeNames[childname];
                if (alChild.Count == 1)
                {
                    // A single value becomes a plain member unless its name is in listNames;
                    // otherwise control falls through to the array form below.
                    if (listNames == null || !listNames.Contains(childname))
                    {
                        OutputNode(childname, alChild[0], sbJSON, true, listNames);
                        continue;
                    }
                }
                sbJSON.Append(" \"" + SafeJSON(childname) + "\": [ ");
                foreach(object obj in alChild)
                {
                    OutputNode(childname, obj, sbJSON, false, listNames);
                }
                // Drops the ", " that the last OutputNode call appended, leaving "x ]" instead of
                // "x,  ]".
                sbJSON.Remove(sbJSON.Length - 2, 2);
                sbJSON.Append(" ], ");
            }
            // Removes the trailing separator of the last member before the object is closed; an
            // object without members has none.
            if (childNodeNames.Count > 0) sbJSON.Remove(sbJSON.Length - 2, 2);
            sbJSON.Append(" }");
        }

        /// <summary> StoreChildNode: Store data associated with each nodeName so that we know whether the nodeName is an array or not. </summary>
        private static void StoreChildNode(SortedList<string, object> childNodeNames, string nodeName, object nodeValue)
        {
            // Pre-process contraction of XmlElement-s
            if (nodeValue is XmlElement)
            {
                // Convert  <aa></aa> into "aa":null
                //          <aa>xx</aa> into "aa":"xx"  
                var cnode = (XmlNode)nodeValue;
                // Only elements without attributes are contracted; an element with attributes or
                // with several children stays an XmlElement and is later written as a nested
                // object.
                if (cnode.Attributes.Count == 0)
                {
                    XmlNodeList children = cnode.ChildNodes;
                    if (children.Count == 0)
                        nodeValue = null;
                    else if (children.Count == 1 && (children[0] is XmlText))
                        nodeValue = children[0].InnerText;
                }
            }
            // Add nodeValue to the List associated with each nodeName
            // If nodeName doesn't exist then add it
            List<object> ValuesAL;

            // Grouping by name here is what lets the caller tell a repeated name (List count above
            // one, written as an array) from a single one.
            if (childNodeNames.ContainsKey(nodeName))
            {
                ValuesAL = (List<object>)childNodeNames[nodeName];
            }
            else
            {
                ValuesAL = new List<object>();
                childNodeNames[nodeName] = ValuesAL;
            }
            ValuesAL.Add(nodeValue);
        } //StoreChildNode  

        /// <summary>
        /// Writes one stored value: null, a trimmed string, or a nested object through
        /// XmlToJSONnode. It always appends ", " afterwards, and the caller strips the last one.
        /// </summary>
        private static void OutputNode(string childname, object alChild, StringBuilder sbJSON, bool showNodeName, string[] listNames)
        {
            if (alChild == null)
            {
                if (showNodeName)
                    sbJSON.Append("\"" + SafeJSON(childname) + "\": ");
                sbJSON.Append("null");
            }
            else if (alChild is string)
            {
                if (showNodeName)
                    sbJSON.Append("\"" + SafeJSON(childname) + "\": ");
                string sChild = (string)alChild;
                // Whitespace around text content is lost, so "  x " is written as "x".
                sChild = sChild.Trim();
                sbJSON.Append("\"" + SafeJSON(sChild) + "\"");
            }
            else
            {
                XmlToJSONnode(sbJSON, (XmlElement)alChild, showNodeName, listNames);
            }
            sbJSON.Append(", ");
        }

        // Make a string safe for JSON
        private static string SafeJSON(string sIn)
        {
            var sbOut = new StringBuilder(sIn.Length);
            foreach (char ch in sIn)
            {
                if (Char.IsControl(ch) || ch == '\'')
                {
                    int ich = ch;
                    sbOut.Append(@"\u" + ich.ToString("x4"));
                    continue;
                }
                else if (ch == '\"' || ch == '\\' || ch == '/')
                {
                    // Quote, backslash and slash get a backslash in front, so a/b is written as
                    // a\/b.
                    sbOut.Append('\\');
                }
                sbOut.Append(ch);
            }
            return sbOut.ToString();
        }

        /// <summary>
        /// Upper-cases only the first character with the current culture, so "abc" becomes "Abc";
        /// null and empty input throw instead of returning.
        /// </summary>
        public static string FirstCharToUpper(this string input)
        {
            switch (input)
            {
                case null: throw new ArgumentNullException(nameof(input));
                case "": throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));
                default: return input.First().ToString().ToUpper() + input.Substring(1);
            }
        }

        /// <summary>
        /// Adds json:Array="true" in Newtonsoft's JSON namespace to every tag name that occurs
        /// exactly once in the document, so that SerializeXmlNode writes it as a one-item array.
        /// Tags that occur several times already become arrays, and tags that are not found are
        /// skipped. It only has effect if it runs before serialization.
        /// </summary>
        public static void ConvertArray(this XmlDocument doc, string[] listNames)
        {
            foreach(string name in listNames)
            {
                XmlNodeList nodeList = doc.GetElementsByTagName(name);
                if (nodeList != null && nodeList.Count == 1)
                {
                    XmlAttribute attr = doc.CreateAttribute("json", "Array", "http://james.newtonking.com/projects/json");
                    attr.InnerText = "true";
                    (nodeList.Item(0) as XmlElement).Attributes.Append(attr);
                }
            }
        }

        /// <summary>
        /// Builds a new document whose root is the first element with the given tag anywhere in
        /// xml. With innerXml true the root is rebuilt as a bare &lt;tag&gt; around the original
        /// content, which drops the element's attributes; with false the whole element is kept. A
        /// missing tag throws an exception that names it, and malformed xml throws from LoadXml
        /// before the try.
        /// </summary>
        public static XmlDocument GetXmlDocumentByTag(string xml, string tag, bool innerXml = true)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);
            XmlElement root;
            try
            {
                XmlNodeList nodeList = xmlDocument != null ? xmlDocument.GetElementsByTagName(tag) : null;
                if(nodeList != null && nodeList.Count >= 1)
                {
                    root = (nodeList.Item(0) as XmlElement);
                }
                else
                {
                    // Thrown only to reach the catch below, which replaces it with the message
                    // naming the tag.
                    throw new Exception();
                }
            }
            catch
            {
                throw new Exception($"XmlDocument DocumentElement {tag} not found");
            }

            string finalXml = innerXml ? $"<{tag}>" + root.InnerXml + $"</{tag}>" : root.OuterXml;

            xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(finalXml);

            return xmlDocument;
        }

        /// <summary>
        /// Throws through CheckCommandResult when the reply reports an error, and returns null when
        /// the tag appears literally as &lt;tag/&gt;. Otherwise it serializes the tagged element,
        /// with a single Item written as a one-item array, and returns the JSON without its outer
        /// braces.
        /// </summary>
        public static string GetJson(string xml, string parenttag, bool innerXml = true)
        {
            Utils.CheckCommandResult(xml);
            // Only this exact self-closing form is matched; <tag /> with a space or with
            // attributes goes on to serialization.
            if (xml.Contains("<" + parenttag + "/>"))
            {
                return null;
            }
            var doc = GetXmlDocumentByTag(xml, parenttag, innerXml);
            doc.ConvertArray(new[] { "Item" });
            // The third argument omits the root object, so the tag name does not become an outer
            // key.
            string json = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);
            // Newtonsoft prefixes attribute names with @, so "@Status" becomes "Status" here.
            json = json.Replace("\"@", "\"");
            json = json.Replace("\"Item\": [", "[");
            // When the text starts with '{', this keeps everything between the first and last
            // brace, so { "a": 1 } becomes  "a": 1 ; a bare value, such as the string of a
            // text-only element, is returned as serialized.
            if (json.StartsWith("{")) json = json.Substring(json.IndexOf('{') + 1, json.LastIndexOf('}') - 1);
            return json;
        }
    }
}
