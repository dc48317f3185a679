using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SetlistEditor
{
    /// <summary>
    /// Loads the master list from a web page that publishes the setlist text, for example in a
    /// pre block. The page's text is read with the same line rule as a setlist.txt.
    /// </summary>
    public static class SetlistWeb
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Throws, naming the address, when the page can't be downloaded or holds no rows, so the
        /// form keeps its current list and can say why.
        /// </summary>
        public static async Task<List<SetlistRow>> LoadAsync(string address)
        {
            string html;
            try
            {
                html = await Client.GetStringAsync(address);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(String.Format("Could not download {0}: {1}", address, ex.Message), ex);
            }

            // Tags are dropped and entities such as &amp; decoded, leaving the text a reader sees.
            string text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
            List<SetlistRow> rows = SetlistFile.ParseLines(text.Split('\n'));
            if (rows.Count == 0)
            {
                throw new InvalidOperationException(String.Format("No setlist rows were found at {0}.", address));
            }

            return rows;
        }
    }
}
