/*
 * Splits a free-text search string into a main query and an optional trailing author name, then
 * tests author names against that name. Parse pulls off a final "by <letters and spaces>" clause.
 * IsAuthorMatch compares space-stripped, lowercased names by containment either way, or by an edit
 * distance of at most two from LevenshteinDistance.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValriVan.Components.Search.ValriVan.Components.Search
{
    public class SearchQuery
    {
        public string MainQuery { get; set; }
        public string AuthorFilter { get; set; }
        public bool HasAuthorFilter => !string.IsNullOrEmpty(AuthorFilter);
        
        public static SearchQuery Parse(string input)
        {
            // Blank or whitespace-only input is returned unchanged, with no author filter.
            if (string.IsNullOrWhiteSpace(input))
                return new SearchQuery { MainQuery = input };
                
            // Match " by " followed by letters and spaces at the end of the string
            var byPattern = @"\s+by\s+([a-zA-Z\s]+)$";
            // The scan starts from the left, so "a by b by c" gives MainQuery "a" and AuthorFilter
            // "b by c". Digits or punctuation after "by" prevent a match.
            var match = Regex.Match(input, byPattern, RegexOptions.IgnoreCase);
            
            if (match.Success)
            {
                return new SearchQuery 
                { 
                    MainQuery = input.Substring(0, match.Index).Trim(),
                    AuthorFilter = match.Groups[1].Value.Trim()
                };
            }
            
            return new SearchQuery 
            { 
                MainQuery = input,
                AuthorFilter = null
            };
        }
        
        public bool IsAuthorMatch(string authorName)
        {
            // With no filter every author passes. With a filter, a null or empty author fails.
            if (string.IsNullOrEmpty(AuthorFilter) || string.IsNullOrEmpty(authorName))
                return !HasAuthorFilter;
                
            // Normalize both strings for comparison
            string normalizedAuthor = authorName.Replace(" ", "").ToLower();
            // Example: filter "Jon Smith" and author "John Smith" become "jonsmith" and
            // "johnsmith", one edit apart, so they match.
            string normalizedFilter = AuthorFilter.Replace(" ", "").ToLower();
            
            // Check for exact match or reasonable approximation
            return normalizedAuthor.Contains(normalizedFilter) || 
                   normalizedFilter.Contains(normalizedAuthor) ||
                   (LevenshteinDistance(normalizedAuthor, normalizedFilter) <= 2); // Allow for minor typos
        }
        
        // Helper method for fuzzy matching
        private static int LevenshteinDistance(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1)) return s2?.Length ?? 0;
            if (string.IsNullOrEmpty(s2)) return s1.Length;
            
            // Cell [i, j] holds the edits needed to turn the first i characters of s1 into the
            // first j of s2.
            int[,] distance = new int[s1.Length + 1, s2.Length + 1];
            
            for (int i = 0; i <= s1.Length; i++)
                distance[i, 0] = i;
                
            for (int j = 0; j <= s2.Length; j++)
                distance[0, j] = j;
                
            for (int i = 1; i <= s1.Length; i++)
            {
                for (int j = 1; j <= s2.Length; j++)
                {
                    int cost = (s1[i - 1] == s2[j - 1]) ? 0 : 1;
                    // Takes the cheapest of deletion, insertion, or substitution, where
                    // substitution is free when the characters are equal.
                    distance[i, j] = Math.Min(
                        Math.Min(distance[i - 1, j] + 1, distance[i, j - 1] + 1),
                        distance[i - 1, j - 1] + cost);
                }
            }
            
            return distance[s1.Length, s2.Length];
        }
    }
}
