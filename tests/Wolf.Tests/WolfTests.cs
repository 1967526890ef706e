/*
 * xUnit tests drive the Wolf chat component and its ChatForm through the Host and Chat helpers,
 * checking replies in the conversation and effects on the Grasshopper document. xUnit builds a new
 * instance for each test, so the constructor resets the editor, the stored chat history, the user
 * info file and the script library before every test. PlaceWolf puts the component on the canvas
 * and waits for its chat window. WriteLibrary writes a one-entry script library that later prompts
 * search against. Most asserts use Host.Pump, which polls a condition until it holds or the
 * timeout passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValriVan.Components;
using Xunit;

namespace Wolf.Tests
{
    /// <summary>The Wolf component and its chat window.</summary>
    public class WolfTests
    {
        /// <summary>
        /// The JSON library file the chat searches; WriteLibrary creates it and the constructor
        /// clears it through Host.ClearLibrary.
        /// </summary>
        private static readonly string LibraryFile = Path.Combine(Host.LibraryFolder, "compiled_scripts.json");

        public WolfTests()
        {
            Host.NewEditor();
            ChatForm.ClearPersistentHistory();
            // Deleting the user info file keeps tests on the default greeting name unless a test
            // writes its own.
            File.Delete(Path.Combine(Host.AppData, "Wolf", "user_info.json"));
            Host.ClearLibrary();
        }

        /// <summary>
        /// Placing the component is what opens its chat window, so this waits up to 3000 ms for
        /// Chat.Window and fails the test if no window appears.
        /// </summary>
        private static ChatBotPopupComponent PlaceWolf()
        {
            var wolf = Host.Place(new ChatBotPopupComponent());
            Assert.True(Host.Pump(3000, () => Chat.Window != null));
            return wolf;
        }

        private static void WriteLibrary(string description, params object[] components)
        {
            Directory.CreateDirectory(Host.LibraryFolder);
            // With no components given, the entry holds a single Panel whose Value is "hello",
            // placed at 0,0.
            if (components.Length == 0)
                components = new[] { new { id = 1, type = "Panel", objectType = "Parameter", guid = "7f276436-c34e-4843-955c-e620c7c966f5", @params = new { Value = "hello" }, position = new { x = 0, y = 0 } } };
            var entry = new
            {
                Description = description,
                source_file = "GH2JSON_test.json",
                output = new { components, connections = new object[0] }
            };
            // The file is a JSON array holding just this entry, with an empty connection list, so
            // built scripts are unwired.
            File.WriteAllText(LibraryFile, JsonConvert.SerializeObject(new[] { entry }));
        }

        [Fact]
        public void PlacingOpensTheChatOnceAndTheMenuSelectsTheModel()
        {
            var wolf = PlaceWolf();
            Host.Pump(1500);
            // After a further 1500 ms there must still be exactly one ChatForm, so the chat window
            // is not opened twice.
            Assert.Single(Application.OpenForms.OfType<ChatForm>());
            Assert.Equal("No script created", Host.Output(wolf));
            Assert.True(Chat.Says("Wolf: Hi User!"));

            var menu = new ContextMenuStrip();
            wolf.AppendMenuItems(menu);
            var models = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Select Model");
            // Before any choice, the first model in the submenu is checked.
            Assert.True(((ToolStripMenuItem)models.DropDownItems[0]).Checked);
            models.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "Alpha Wolf").PerformClick();
            Assert.Equal("Alpha Wolf", wolf.Message);
            // A fresh menu is built to check that the choice was stored on the component.
            menu = new ContextMenuStrip();
            wolf.AppendMenuItems(menu);
            var checkedModels = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Select Model").DropDownItems.OfType<ToolStripMenuItem>().Where(i => i.Checked);
            Assert.Equal("Alpha Wolf", checkedModels.Single().Text);
            Assert.Contains(menu.Items.OfType<ToolStripMenuItem>(), i => i.Text == "Reset Chat");

            // Open Chat Window opens another window on the same conversation, in the chosen model
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Open Chat Window").PerformClick();
            Assert.Equal(2, Application.OpenForms.OfType<ChatForm>().Count());
            Assert.Equal("Alpha Wolf", Host.Get(Chat.Window, "selectedModel"));
            // The new window's conversation holds exactly one entry, not a second copy of the
            // greeting.
            Assert.Single(Chat.Conversation());

            // Test Plugin Database prints its findings on the command line
            var console = new StringWriter();
            // Standard output is redirected to a StringWriter so the database check's printout can
            // be read.
            var stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text.EndsWith("Test Plugin Database")).PerformClick();
                // The captured output is passed as the failure message, so a failed wait shows
                // what was printed.
                Assert.True(Host.Pump(8000, () => console.ToString().Contains("TEST RESULT")), console.ToString());
            }
            finally
            {
                // Restored in finally, so a failed assert does not leave later tests writing into
                // the StringWriter.
                Console.SetOut(stdout);
            }
        }

        [Fact]
        public void SavedDocumentKeepsTheModelAndRemovingClearsTheState()
        {
            var wolf = PlaceWolf();
            var menu = new ContextMenuStrip();
            wolf.AppendMenuItems(menu);
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Select Model").DropDownItems
                .OfType<ToolStripMenuItem>().Single(i => i.Text == "Wolf Community").PerformClick();
            var file = Path.Combine(Host.AppData, "wolf.ghx");
            // Saving and reloading checks that the chosen model is written to the .ghx file and
            // read back.
            Host.Document.SaveToFile(file);

            var loaded = GH_Document.LoadFromFile(file);
            Host.DropScheduled(loaded);
            var reopened = loaded.Objects.OfType<ChatBotPopupComponent>().Single();
            Assert.Equal("Wolf Community", Host.Get(reopened, "selectedModel"));

            // latestJsonOutput is set to a non-empty value first, so the empty string after
            // removal shows that removal reset it.
            Host.Set(wolf, "latestJsonOutput", "{}");
            Host.Document.RemoveObject(wolf, false);
            Assert.Equal("", Host.Get(wolf, "latestJsonOutput"));
            Assert.Equal(false, Host.Get(wolf, "_hasShownDialog"));
        }

        [Fact]
        public void PromptIsCheckedInOrderBeforeTheLibraryIsSearched()
        {
            // A user info file with a full name is written before placing, so the greeting uses
            // that name.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Host.AppData, "Wolf")).FullName, "user_info.json"), "{\"FullName\":\"Ada\"}");
            PlaceWolf();
            var chat = Chat.Window;
            Assert.True(Chat.Says("Wolf: Hi Ada!"));

            Chat.Send(chat, "please do a web search for stairs");
            Assert.Contains("Online search feature is not yet available", Chat.Conversation().Last());
            // Goes to the last message bubble and finds the label that carries the notice text.
            var notice = ((Panel)Host.Get(chat, "messagesPanel")).Controls.Cast<Control>().Last().Controls.Cast<Control>()
                .SelectMany(c => c.Controls.OfType<Label>()).First(l => l.Text.Contains("Online search"));
            // The label must be at least as tall as its preferred height at its maximum width, so
            // no wrapped line is cut off.
            Assert.True(notice.Height >= notice.GetPreferredSize(new System.Drawing.Size(notice.MaximumSize.Width, 0)).Height, "the notice's wrapped lines are all shown");
            // The web search request gets only the notice, and the user's line is not added to the
            // conversation.
            Assert.DoesNotContain(Chat.Conversation(), l => l.StartsWith("Ada:"));

            Chat.Send(chat, "my stairs script has an error");
            var support = Chat.Conversation().Last();
            Assert.Contains("support team (support@help-site.example)", support);
            Assert.Contains("https://www.linkedin.com/company/example-company/", support);
            // No '<' means the support reply carries no leftover markup.
            Assert.DoesNotContain("<", support);

            Chat.Send(chat, "stairs");
            Assert.Contains("Ada: stairs", Chat.Conversation());
            // The prompt is echoed, and with no library file on disk the reply says the file is
            // missing.
            Assert.Contains("Local scripts file not found", Chat.Conversation().Last());

            // The library's one entry describes greeting with a panel, which "stairs with
            // railings" does not match.
            WriteLibrary("What the script does: greets; inputs: none; outputs: a panel");
            Chat.Send(chat, "stairs with railings");
            Assert.True(Host.Pump(5000, () => Chat.Says("No matching scripts found")));

            var canvas = Instances.ActiveCanvas;
            // The canvas is restored right after the send and before the assert, so a failing
            // assert cannot leave it null for later tests.
            Instances.ActiveCanvas = null;
            Chat.Send(chat, "stairs");
            Instances.ActiveCanvas = canvas;
            Assert.Contains("No active Grasshopper canvas", Chat.Conversation().Last());

            ((ComboBox)Host.Get(chat, "modelSelector")).SelectedIndex = 2;
            // Index 2 of the model selector is Alpha Wolf; searching in it only returns a
            // coming-soon reply.
            Assert.Contains("Alpha Wolf - AI-Powered Assistant", Chat.Conversation().Last());
            Chat.Send(chat, "stairs");
            Assert.Contains("coming soon", Chat.Conversation().Last());

            ((ComboBox)Host.Get(chat, "modelSelector")).SelectedIndex = 1;
            // Index 1 is Wolf Community; the prompt is then answered from the local library, and
            // the selection falls back to My Library.
            Assert.Contains("Accessing Wolf Community Global Library", Chat.Conversation().Last());
            Chat.Send(chat, "greets a panel");
            Assert.True(Host.Pump(5000, () => Chat.Says("Script created successfully")));
            Assert.True(Chat.Says("Wolf Community access coming soon"));
            Assert.Equal("My Library", Host.Get(chat, "selectedModel"));

            // The conversation comes back when the window reopens
            int count = Chat.Conversation().Count;
            chat.Close();
            // A new ChatForm for the same single component must show the same number of lines as
            // the closed one.
            new ChatForm(Host.Document.Objects.OfType<ChatBotPopupComponent>().Single()).Show();
            Assert.Equal(count, Chat.Conversation().Count);
        }

        [Fact]
        public void PrecisionFromTheGearDrivesTheNextSearch()
        {
            WriteLibrary("What the script does: adds numbers into a panel; inputs: sliders; outputs: a panel");
            PlaceWolf();
            var chat = Chat.Window;

            // "adds numbers quickly" shares two of its three keywords (0.67): under the default 80%,
            // and too few words for the semantic search's 30%
            Chat.Send(chat, "adds numbers quickly");
            Assert.True(Host.Pump(5000, () => Chat.Says("No matching scripts found")));

            // The gear sets search to 95 and keyword to 60; the 60 is stored as a fraction, 0.6.
            SetPrecision(chat, 95, 60);
            Assert.Equal(0.6, (double)Host.Get(chat, "keywordPrecision"), 3);
            Assert.True(Chat.Says("Keyword Search: 60"));
            // Clearing the persistent history before resending keeps the earlier "No matching
            // scripts found" from counting toward the next check.
            ChatForm.ClearPersistentHistory();
            // Two of three keywords match, and 0.67 is at least the new 0.6, so the keyword search
            // now finds the script.
            Chat.Send(chat, "adds numbers quickly");
            Assert.True(Host.Pump(5000, () => Chat.Says("Script created successfully")));
            Assert.True(Chat.Says("Found scripts using keyword search"));

            ChatForm.ClearPersistentHistory();
            // Only "numbers" matches out of two keywords, 0.5, which is below 0.6, so no script is
            // found.
            Chat.Send(chat, "numbers quickly");
            Assert.True(Host.Pump(5000, () => Chat.Says("No matching scripts found")));

            // With keyword still at 60, only the search value changes, from 95 to 5, and that lets
            // the semantic fallback find the script for "numbers quickly".
            SetPrecision(chat, 5, 60);
            ChatForm.ClearPersistentHistory();
            Chat.Send(chat, "numbers quickly");
            Assert.True(Host.Pump(5000, () => Chat.Says("Script created successfully")), string.Join("\n", Chat.Conversation()));
            Assert.True(Chat.Says("trying AI semantic search"));
        }

        [Fact]
        public void ScriptIsBuiltWithItsSavedValuesAndTheWindowKeepsUp()
        {
            // Three parameters: a slider saved at -5, a Generic Data holding a point 1,2,3 and one
            // holding the number 2.5.
            WriteLibrary("What the script does: moves a point down; inputs: a slider; outputs: a point",
                new { id = 1, type = "Number Slider", objectType = "Parameter", @params = new { Value = "-5" }, position = new { x = 0, y = 0 } },
                new { id = 2, type = "Generic Data", objectType = "Parameter", position = new { x = 0, y = 80 }, outputSettings = new[] {
                    new { parameterName = "Generic Data", persistentData = new { dataType = "GenericValues", value = (object)new { X = 1, Y = 2, Z = 3 } } } } },
                new { id = 3, type = "Generic Data", objectType = "Parameter", position = new { x = 0, y = 160 }, outputSettings = new[] {
                    new { parameterName = "Generic Data", persistentData = new { dataType = "GenericValues", value = (object)2.5 } } } });
            PlaceWolf();
            var chat = Chat.Window;
            Chat.Send(chat, "moves a point down");
            Assert.True(Host.Pump(5000, () => Chat.Says("Script created successfully")), string.Join("\n", Chat.Conversation()));
            Host.Pump(500);
            // Slider values are decimals, so -5m is compared.
            Assert.Equal(-5m, Host.Document.Objects.OfType<GH_NumberSlider>().Single().CurrentValue);
            var data = Host.Document.Objects.OfType<Param_GenericObject>().Select(p => p.PersistentData.AllData(true).Single());
            // The two Generic Data parameters are read in document order, so the point comes
            // before the number.
            Assert.Equal(new[] { "GH_Point 1,2,3", "GH_Number 2.5" }, data.Select(d => d.GetType().Name + " " + d));

            // A resize rebuilds the bubbles and releases the old ones
            var bubble = ((Panel)Host.Get(chat, "messagesPanel")).Controls[0];
            // Widening the window by 40 pixels rebuilds the bubbles, so the one taken before is
            // disposed.
            chat.Width += 40;
            Assert.True(bubble.IsDisposed);

            // A script's package may list its plug-ins as plain objects
            var details = (System.Threading.Tasks.Task<string>)Host.Call(chat, "ExtractWolfCommunityScriptDetailsAsync",
                JObject.Parse("{\"package\": {\"plugins\": [{\"name\": \"Ladybug\", \"author\": \"Mostapha\", \"version\": \"1.8\"}]}}"));
            // The private method is called by reflection and the test pumps until the task
            // finishes, rather than blocking on Result.
            Assert.True(Host.Pump(5000, () => details.IsCompleted));
            // Each plug-in object is formatted as name, "by" author and "v" version, joined with
            // em dashes.
            Assert.Equal("Ladybug — by Mostapha — v1.8", details.Result);
        }

        /// <summary>
        /// The handler for the settings form is set up first, since clicking the gear button is
        /// what opens that form.
        /// </summary>
        private static void SetPrecision(ChatForm chat, int search, int keyword)
        {
            Host.Answer<SearchSettingsForm>(form =>
            {
                ((NumericUpDown)Host.Get(form, "keywordInput")).Value = keyword;
                ((NumericUpDown)Host.Get(form, "searchInput")).Value = search;
                // Clicking the form's accept button applies both numbers to the chat.
                form.AcceptButton.PerformClick();
            });
            ((Button)Host.Get(chat, "settingsButton")).PerformClick();
        }
    }
}
