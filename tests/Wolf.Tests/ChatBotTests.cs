/*
 * Runs the chat bot component after Host.NewEditor for each test: it gives no output before it has
 * a prompt, answers a panel's prompt with a reply that quotes it, and raises a "The task faulted"
 * warning once WOLF_CHATBOT_URL points where the request fails.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using ValriVan.Components;
using Xunit;

namespace Wolf.Tests
{
    public class ChatBotTests
    {
        public ChatBotTests()
        {
            Host.NewEditor();
        }

        [Fact]
        public void PromptGetsTheAnswerOffTheUiThreadAndAFailureWarns()
        {
            var bot = Host.Place(new ChatBotComponent(), 300, 100);
            Host.Pump(200);
            Assert.Null(Host.Output(bot));

            var prompt = Host.Place(new GH_Panel(), 100, 100);
            prompt.SetUserText("what is a lofted surface");
            bot.Params.Input[0].AddSource(prompt);
            bot.ExpireSolution(true);
            Assert.True(Host.Pump(5000, () => Host.Output(bot) != null));
            Assert.Contains("\"what is a lofted surface\"", Host.Output(bot));

            var address = Environment.GetEnvironmentVariable("WOLF_CHATBOT_URL");
            Environment.SetEnvironmentVariable("WOLF_CHATBOT_URL", "http://127.0.0.1:9/v1/chat/completions");
            try
            {
                bot.ExpireSolution(true);
                Assert.True(Host.Pump(5000, () => bot.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Contains("The task faulted")));
            }
            finally
            {
                // Puts back the earlier value, or removes the variable if it was unset, even when
                // the wait fails, so later tests use the usual chat address.
                Environment.SetEnvironmentVariable("WOLF_CHATBOT_URL", address);
            }
        }
    }
}
