/*
 * Sorts an exception into a Windows Defender block, a general firewall block, a plain network
 * failure or none of these, by lowercasing its message and searching for fixed phrases, and turns
 * that class into text for the user. The three checks are independent predicates.
 * GetUserFriendlyNetworkErrorMessage runs them from most specific to most general and returns on
 * the first match, so that order decides which text wins when a message fits several.
 * NetworkConnectivityException only carries a message and an optional inner exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ValriVan.Components
{
    /// <summary>
    /// Network connectivity exception with enhanced error detection
    /// </summary>
    public class NetworkConnectivityException : Exception
    {
        public NetworkConnectivityException(string message) : base(message) { }
        public NetworkConnectivityException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Network error detection utility class
    /// </summary>
    public static class NetworkErrorDetector
    {
        /// <summary>
        /// Comprehensive network connectivity check
        /// </summary>
        public static bool IsNetworkError(Exception ex)
        {
            // Matching is done on the lowercased message, so every phrase below must stay
            // lowercase; a null ex throws here when Message is read.
            var message = ex.Message.ToLower();
            
            // Phrase hits and type checks are OR-ed, so any HttpRequestException, SocketException
            // or WebException counts as a network error whatever its text, and so does any message
            // that names huggingface.co.
            return message.Contains("no such host is known") ||
                   message.Contains("huggingface.co") ||
                   message.Contains("unable to connect") ||
                   message.Contains("network is unreachable") ||
                   message.Contains("timeout") ||
                   message.Contains("connection refused") ||
                   message.Contains("name resolution failed") ||
                   message.Contains("the remote name could not be resolved") ||
                   message.Contains("a connection attempt failed") ||
                   ex is HttpRequestException ||
                   ex is SocketException ||
                   ex is WebException;
        }

        /// <summary>
        /// Firewall-specific error detection
        /// </summary>
        public static bool IsFirewallError(Exception ex)
        {
            var message = ex.Message.ToLower();
            
            return message.Contains("access a socket in a way forbidden") ||
                   message.Contains("access permissions") ||
                   message.Contains("connection was blocked") ||
                   message.Contains("firewall") ||
                   message.Contains("access denied") ||
                   message.Contains("permission denied") ||
                   message.Contains("blocked by security policy") ||
                   message.Contains("windows defender") ||
                   message.Contains("antivirus") ||
                   message.Contains("security software");
        }

        /// <summary>
        /// Windows Defender specific error detection
        /// </summary>
        public static bool IsWindowsDefenderBlocking(Exception ex)
        {
            var message = ex.Message.ToLower();
            
            // The last clause needs all three words anywhere in the message, so "access denied
            // while opening socket" matches even though it contains none of the exact phrases.
            return message.Contains("access a socket in a way forbidden") ||
                   message.Contains("windows defender") ||
                   message.Contains("defender firewall") ||
                   message.Contains("blocked by security policy") ||
                   (message.Contains("access") && message.Contains("denied") && message.Contains("socket"));
        }

        /// <summary>
        /// Get user-friendly error message
        /// </summary>
        public static string GetUserFriendlyNetworkErrorMessage(Exception ex)
        {
            // Defender is tested first because its phrases, such as "blocked by security policy",
            // also satisfy IsFirewallError; swapping the order would hide the Defender-specific
            // instructions.
            if (IsWindowsDefenderBlocking(ex))
            {
                return "🛡\uFE0F Windows Defender Firewall is blocking Rhino's internet access.\n\n" +
                       "To access Wolf Community:\n" +
                       "1. Open Windows Defender Firewall settings\n" +
                       "2. Allow Rhino through the firewall\n" +
                       "3. Restart Rhino and try again\n\n" +
                       "Alternative: Use 'My Library' for local scripts.";
            }
            
            // Checked before IsNetworkError because a SocketException whose text mentions a
            // firewall would otherwise get the no-internet message.
            if (IsFirewallError(ex))
            {
                return "🔒 Firewall is blocking network access.\n\n" +
                       "Please configure your firewall to allow Rhino internet access.\n\n" +
                       "Alternative: Use 'My Library' for local scripts.";
            }
            
            if (IsNetworkError(ex))
            {
                return "🌐 No internet connection detected.\n\n" +
                       "Please check your internet connection and try again.\n\n" +
                       "Alternative: Use 'My Library' for local scripts.";
            }
            
            // Fallback for exceptions that none of the three checks recognise, showing the raw
            // message unchanged.
            return $"❌ Network error: {ex.Message}\n\n" +
                   "Alternative: Use 'My Library' for local scripts.";
        }
    }
}
