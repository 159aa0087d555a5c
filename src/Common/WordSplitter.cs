using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Garletor.Tools.Common
{
    /// <summary>
    /// Splits text into words at white space outside double quotes; the quotes stay in the words.
    /// </summary>
    public class WordSplitter
    {
        private static readonly Regex Word = new Regex(@"(?:""[^""]*(?:""|$)|[^\s""])+");

        public IList<string> Split(string text)
        {
            List<string> words = new List<string>();
            foreach (Match match in Word.Matches(text))
            {
                words.Add(match.Value);
            }
            return words;
        }
    }
}
