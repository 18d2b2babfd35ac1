/*
 * Counts pages through the base XPath pipeline using an int evaluator. It also holds the headers
 * and cookies for fetching pages. AddHeaders sends each header that HttpWebRequest exposes as a
 * typed property to that property, and sends the rest to its header collection; it does not touch
 * Cookies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace PhotoCollector.Plugins
{
    public sealed class PagesCountMacros : Macros<int>
    {
        public Dictionary<string, string> Headers { get; protected set; }
        public System.Net.CookieContainer Cookies { get; protected set; }

        public PagesCountMacros()
            : base()
        {
            Headers = new Dictionary<string, string>();
            Cookies = new System.Net.CookieContainer();
        }

        public override int Execute(HtmlAgilityPack.HtmlDocument doc, int defaultValue)
        {
 	        return base.Execute(doc, defaultValue);
        }
        #region helpers

        /// <summary>
        /// Keys match exactly and case-sensitively, and both spellings of If-Modified-Since set
        /// IfModifiedSince. Content-Length, Date and If-Modified-Since values are parsed, so
        /// unparseable text throws and no later headers are applied. Dictionary enumeration order
        /// sets the order in which headers are applied.
        /// </summary>
        public void AddHeaders(ref System.Net.HttpWebRequest request)
        {            
            foreach (var pair in Headers)
                switch (pair.Key)
                {
                    case "Accept":
                        request.Accept = pair.Value;
                        break;
                    case "Connection":
                        request.Connection = pair.Value;
                        break;
                    case "Content-Length":
                        request.ContentLength = long.Parse(pair.Value);
                        break;
                    case "Content-Type":
                        request.ContentType = pair.Value;
                        break;
                    case "Date":
                        request.Date = DateTime.Parse(pair.Value);
                        break;
                    case "Expect":
                        request.Expect = pair.Value;
                        break;
                    case "Host":
                        request.Host = pair.Value;
                        break;
                    case "If-Modifed-Since":
                    case "If-Modified-Since":
                        request.IfModifiedSince = DateTime.Parse(pair.Value);
                        break;                    
                    case "Referer":
                        request.Referer = pair.Value;
                        break;
                    case "Transfer-Encoding":
                        request.TransferEncoding = pair.Value;
                        break;
                    case "User-Agent":
                        request.UserAgent = pair.Value;
                        break;
                    // Any other key goes to request.Headers, including a restricted name with
                    // different casing such as "accept". WebHeaderCollection rejects restricted
                    // names there with ArgumentException.
                    default:
                        request.Headers[pair.Key] = pair.Value;
                        break;
                }
        }
        #endregion
    }
}
