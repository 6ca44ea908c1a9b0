namespace Brilevan.VSIP.Core
{
    using System.Linq;
    using System.Text.RegularExpressions;

    public class TextUtils
    {
        /// <summary>
        /// The match indexes in mc are compared with comment positions found in content, so mc must
        /// come from matching that same string.
        /// </summary>
        public static Match GetFirstUnCommentedMatch(MatchCollection mc, string content)
        {
            // Multiline lets $ match before each newline, so each line comment runs to the end of
            // its own line.
            var lineCommentRegex = new Regex(@"\/\/.*$", RegexOptions.Multiline);
            var blockCommentRegex = new Regex(@"\/\*[\s\S]*?\*\/");

            var lineComment = lineCommentRegex.Matches(content);
            var blockComment = blockCommentRegex.Matches(content);

            foreach (Match m in mc)
            {
                if (!m.Success)
                {
                    continue;
                }

                // Check line comment
                bool isUncommented = lineComment.Cast<Match>().Where(sl => sl.Success)
                    .All(sl => m.Index < sl.Index || m.Index + m.Length > sl.Index + sl.Length);

                // Check block comment
                if (isUncommented)
                {
                    // A match is skipped only if it lies wholly inside one comment: with a comment
                    // at index 10 of length 8, a match at 12 of length 3 is skipped, but one at 12
                    // of length 9 is kept.
                    if (
                        blockComment.Cast<Match>()
                            .Where(ml => ml.Success)
                            .Any(ml => m.Index >= ml.Index && !(m.Index + m.Length > ml.Index + ml.Length)))
                    {
                        isUncommented = false;
                    }
                }

                if (isUncommented)
                {
                    return m;
                }
            }

            // Reached when mc is empty or every match is inside a comment.
            return null;
        }

        public static string GetPreWhiteCharacters(string content, int index)
        {
            // Returns the last line break plus the whitespace before index. For "x\r\n    y" at
            // index 7 this gives "\r\n    ", otherwise "".
            Match preMatch = Regex.Match(content.Substring(0, index), @"[\r\n][\s]+$");

            return preMatch.Success ? preMatch.Value : "";
        }


    }
}
