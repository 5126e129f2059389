/*
 * Parses a JSON element description once and exposes its "wnd" and "html" sections, plus the css,
 * url and frames values read from "html". Each of those three getters returns null when "html" is
 * missing or has no values.
 */
using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    class UiElementParser
    {
        private string element;
        private JToken wnd;
        private JToken html;
        public UiElementParser(string element)
        {
            this.element = element;
            // JObject.Parse throws on malformed or non-object JSON, so construction fails instead
            // of leaving the tokens null.
            var json = JObject.Parse(element);
            if (json != null)
            {
                this.wnd = json["wnd"];
                this.html = json["html"];
            }
        }

        public JToken GetWndToken()
        {
            return wnd;
        }

        public JToken GetHtmlToken()
        {
            return html;
        }

        public string GetCssSelector()
        {
            if (html != null && html.HasValues)
            {
                return html.Value<string>("css");
            }
            return null;
        }

        public string GetUrl()
        {
            if (html != null && html.HasValues)
            {
                return html.Value<string>("url");
            }
            return null;
        }

        public string GetFrames()
        {
            if (html != null && html.HasValues)
            {
                JToken frames = html.Value<JToken>("frames");
                // Frames come back as the token's serialized JSON text, not a parsed structure.
                return frames != null ? frames.ToString() : null;
            }
            return null;
        }

    }
}
