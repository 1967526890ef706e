/*
 * Checks rules that need no canvas: how network exceptions are classified and worded, how a prompt
 * response's JSON becomes components and connections, and how the user-info form validates its
 * fields. The form checks drive the Save handler by reflection through PressSave. MessageShownBy
 * polls with a Windows Forms timer to read and close any modal message box the handler shows, so
 * the handler call can return instead of blocking.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows.Forms;
using ValriVan.Components;
using ValriVan.Prompts;
using Xunit;

namespace Wolf.Tests
{
    public class RulesTests
    {
        [Fact]
        public void NetworkErrorsAreClassifiedAndGetTheirFriendlyMessages()
        {
            // A refused socket connection wrapped in an HttpRequestException counts as a network
            // error but not as a firewall error, so it gets the no-connection message.
            var refused = new HttpRequestException("An error occurred while sending the request.", new SocketException((int)SocketError.ConnectionRefused));
            Assert.True(NetworkErrorDetector.IsNetworkError(refused));
            Assert.False(NetworkErrorDetector.IsFirewallError(refused));
            Assert.StartsWith("🌐 No internet connection detected.", NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(refused));

            // A timed-out WebException gets the same no-connection message as a refused
            // connection.
            var timeout = new WebException("The operation has timed out", WebExceptionStatus.Timeout);
            Assert.True(NetworkErrorDetector.IsNetworkError(timeout));
            Assert.StartsWith("🌐 No internet connection detected.", NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(timeout));

            // This plain Exception carries nothing but its message, so firewall blocking is
            // recognised from the text. The Defender case is kept apart and needs the
            // access-permissions wording used below.
            var blocked = new Exception("The connection was blocked by the firewall");
            Assert.True(NetworkErrorDetector.IsFirewallError(blocked));
            Assert.False(NetworkErrorDetector.IsWindowsDefenderBlocking(blocked));
            Assert.StartsWith("🔒 Firewall is blocking network access.", NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(blocked));

            var defender = new Exception("An attempt was made to access a socket in a way forbidden by its access permissions");
            Assert.True(NetworkErrorDetector.IsWindowsDefenderBlocking(defender));
            Assert.StartsWith("🛡\uFE0F Windows Defender Firewall is blocking Rhino's internet access.", NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(defender));

            // An exception of no known kind falls through to the generic message, which embeds the
            // exception's own text and points to the local library.
            var other = new ArgumentException("Value cannot be null.");
            Assert.False(NetworkErrorDetector.IsNetworkError(other) || NetworkErrorDetector.IsFirewallError(other));
            Assert.Equal("❌ Network error: Value cannot be null.\n\nAlternative: Use 'My Library' for local scripts.",
                NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(other));
        }

        [Fact]
        public void PromptResponseGivesComponentsAndConnections()
        {
            // A component with no Value yields an empty value, which is why the expected string is
            // "2 Addition " with a trailing space. The connection input refers to components by
            // their Id.
            var data = PromptUtils.ParsePromptResponse(
                "{\"components\": [{\"Name\": \"Number Slider\", \"Id\": 1, \"Value\": \"5\"}, {\"Name\": \"Addition\", \"Id\": 2}]," +
                " \"connections\": [{\"from\": {\"id\": 1, \"output\": \"N\"}, \"to\": {\"id\": 2, \"input\": \"A\"}}]}");

            Assert.Equal(new[] { "1 Number Slider 5", "2 Addition " }, data.Additions.Select(a => $"{a.Id} {a.Name} {a.Value}"));
            var connection = data.Connections.Single();
            Assert.Equal("1.N -> 2.A", $"{connection.From.Id}.{connection.From.ParameterName} -> {connection.To.Id}.{connection.To.InputParameterName}");
        }

        [Fact]
        public void PromptResponseRejectsEmptyAndMalformedText()
        {
            // Whitespace-only text counts as empty. Truncated JSON also surfaces as a plain
            // Exception, with the "JSON parsing error: " prefix.
            Assert.Equal("Empty JSON response.", Assert.Throws<Exception>(() => PromptUtils.ParsePromptResponse("  ")).Message);
            Assert.StartsWith("JSON parsing error: ", Assert.Throws<Exception>(() => PromptUtils.ParsePromptResponse("{\"components\": [")).Message);
        }

        [Fact]
        public void UserInfoFormRequiresFullNameAndAWellFormedEmail()
        {
            using (var form = new UserInfoForm())
            {
                // A blank name fails first even when the email is valid. DialogResult staying None
                // means the form would stay open.
                Assert.Equal("Full Name is required.", PressSave(form, "  ", "ann@example.com"));
                Assert.Equal(DialogResult.None, form.DialogResult);

                Assert.Equal("Please enter a valid email address.", PressSave(form, "Ann Lee", "ann.example.com"));
                Assert.Equal(DialogResult.None, form.DialogResult);

                // An empty email passes and sets OK, so the address is optional and is checked
                // only when one is given.
                Assert.Null(PressSave(form, "Ann Lee", ""));
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Null(PressSave(form, "Ann Lee", "ann@example.com"));
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
        }

        private static void SetText(Form form, string box, string text) => ((TextBox)Host.Get(form, box)).Text = text;

        /// <summary>Does what the Save button does (its handler) and returns the message shown, if any.</summary>
        private static string PressSave(UserInfoForm form, string fullName, string email)
        {
            SetText(form, "fullNameTextBox", fullName);
            SetText(form, "emailTextBox", email);
            // Invokes OkButton_Click directly, with the form as sender. Host.Call finds the method
            // by its name and argument count.
            return MessageShownBy(() => Host.Call(form, "OkButton_Click", form, EventArgs.Empty));
        }

        /// <summary>Runs the action, closing the message box it shows; returns that box's text, null when none.</summary>
        private static string MessageShownBy(Action action)
        {
            string text = null;
            // The timer polls every 20 ms while the action runs. Its ticks are still dispatched
            // inside the message box's modal loop, which is what lets it close the box so that
            // action() returns.
            using (var timer = new Timer { Interval = 20 })
            {
                timer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    // Reads the box's text from a non-public field before closing it. If no box
                    // ever appears, text stays null.
                    text = (string)Host.Get(box, "msgbox_text");
                    box.Close();
                };
                timer.Start();
                action();
            }
            return text;
        }
    }
}
