/*
 * Splits search text into the main query and an optional trailing "by <author>" clause, then
 * matches author names loosely against that clause. Parse removes the clause from the end of the
 * input; IsAuthorMatch compares names with spaces removed and case ignored, accepting containment
 * in either direction or an edit distance of at most two from LevenshteinDistance.
 */
using System;
using System.Text.RegularExpressions;

namespace ValriVan.Components.Search
{
    public class SearchQuery
    {
        public string MainQuery { get; set; }
        public string AuthorFilter { get; set; }
        public bool HasAuthorFilter => !string.IsNullOrEmpty(AuthorFilter);

        public static SearchQuery Parse(string input)
        {
            // Null or whitespace input is kept as the main query, and no filter is set.
            if (string.IsNullOrWhiteSpace(input))
                return new SearchQuery { MainQuery = input };

            // Find the last occurrence of " by " (case insensitive)
            string pattern = @"\s+by\s+([a-zA-Z\s]+?)$";
            // Needs whitespace before "by" and only letters and spaces after it up to the end:
            // "stair tool by John Smith" gives main query "stair tool" and filter "John Smith",
            // while "by J. Smith" fails on the period and the whole input stays the main query.
            // Right to left with the shortest author clause, so the match starts at the last " by ".
            var match = Regex.Match(input, pattern, RegexOptions.IgnoreCase | RegexOptions.RightToLeft);

            if (match.Success)
            {
                return new SearchQuery
                {
                    MainQuery = input.Substring(0, match.Index).Trim(),
                    AuthorFilter = match.Groups[1].Value.Trim()
                };
            }

            return new SearchQuery { MainQuery = input, AuthorFilter = null };
        }

        public bool IsAuthorMatch(string authorName)
        {
            // When either side is empty, the result is true only if there is no filter, so a
            // filter against a blank author name fails.
            if (string.IsNullOrEmpty(AuthorFilter) || string.IsNullOrEmpty(authorName))
                return !HasAuthorFilter;

            // Normalize both strings: remove spaces, lowercase
            var normalizedAuthor = authorName.Replace(" ", "").ToLower();
            // Example: "Jon Smith" against the filter "johnsmith" gives "jonsmith", which is not
            // contained in "johnsmith" either way, but the distance is 1, so it matches.
            var normalizedFilter = AuthorFilter.Replace(" ", "").ToLower();

            // Check for exact match or containment
            if (normalizedAuthor.Contains(normalizedFilter) || normalizedFilter.Contains(normalizedAuthor))
                return true;

            // Simple Levenshtein distance for typo tolerance (little bit)
            return LevenshteinDistance(normalizedAuthor, normalizedFilter) <= 2;
        }

        private static int LevenshteinDistance(string s1, string s2)
        {
            // An empty string's distance to the other is the other's length, because every
            // character must be inserted.
            if (string.IsNullOrEmpty(s1)) return s2?.Length ?? 0;
            if (string.IsNullOrEmpty(s2)) return s1.Length;

            var matrix = new int[s1.Length + 1, s2.Length + 1];

            // The first row and column hold the cost of deleting or inserting every character up
            // to that point.
            for (int i = 0; i <= s1.Length; i++)
                matrix[i, 0] = i;
            for (int j = 0; j <= s2.Length; j++)
                matrix[0, j] = j;

            for (int i = 1; i <= s1.Length; i++)
            {
                for (int j = 1; j <= s2.Length; j++)
                {
                    var cost = (s1[i - 1] == s2[j - 1]) ? 0 : 1;
                    // Each cell takes the cheapest of deletion, insertion or substitution;
                    // substitution costs nothing when the characters are equal.
                    matrix[i, j] = Math.Min(Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1), matrix[i - 1, j - 1] + cost);
                }
            }

            // The bottom-right cell is the full distance; for "kitten" and "sitting" it is 3.
            return matrix[s1.Length, s2.Length];
        }
    }
}
