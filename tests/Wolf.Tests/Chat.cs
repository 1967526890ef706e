/*
 * Works the chat window from a test: Window gives the newest open ChatForm or null, Send fills the
 * form's input box and clicks its send button, and Conversation reads its private message list by
 * reflection for Says to search.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ValriVan.Components;

namespace Wolf.Tests
{
    /// <summary>Drives the chat window as a person does: types a prompt and presses Send.</summary>
    public static class Chat
    {
        public static ChatForm Window => Application.OpenForms.OfType<ChatForm>().LastOrDefault();

        public static void Send(ChatForm form, string prompt)
        {
            ((TextBox)Host.Get(form, "inputBox")).Text = prompt;
            ((Button)Host.Get(form, "sendButton")).PerformClick();
        }

        /// <summary>The conversation as "Sender: text" lines.</summary>
        public static List<string> Conversation()
        {
            // The field is static, so GetValue needs no instance; renaming it or the Sender or
            // Message properties fails only at run time.
            var list = (IList)typeof(ChatForm).GetField("persistentConversation", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return list.Cast<object>().Select(m => m.GetType().GetProperty("Sender").GetValue(m) + ": " + m.GetType().GetProperty("Message").GetValue(m)).ToList();
        }

        public static bool Says(string text) => Conversation().Any(line => line.Contains(text));
    }
}
