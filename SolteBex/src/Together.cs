using System;
using Syteto.Pat;

namespace SolteBex
{
    /// <summary>
    /// An address written with a together part, "lumen.crest/#together=some%20words", opens the page
    /// and then finds and selects those words in it.
    /// </summary>
    internal sealed class Together
    {
        private const string Mark = "#together=";
        private readonly string words;

        private Together(string words) { this.words = words; }

        /// <summary>The address without its together part, and the Together; (text, null) when it has none.</summary>
        public static (string, Together) From(string text)
        {
            int at = text == null ? -1 : text.IndexOf(Mark, StringComparison.Ordinal);
            if (at < 0) return (text, null);
            string words;
            try { words = Uri.UnescapeDataString(text.Substring(at + Mark.Length)); }
            catch (UriFormatException) { return (text, null); }
            return words.Length == 0 ? (text, null) : (text.Substring(0, at), new Together(words));
        }

        public string Script() => "window.find(" + Json.Write(words) + ", false, false, true);";
    }
}
