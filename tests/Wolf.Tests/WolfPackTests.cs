/*
 * Drives the Wolf Pack export component and the chat in a fresh editor with an emptied library.
 * Script builds and selects a four-object graph, and Describe answers the description dialog.
 * PlacePack places the component and waits for the two Boolean toggles it wires to its first two
 * inputs. Flipping a toggle re-solves the component and may start an export. The first test
 * follows one script from export into the library and the community dataset, then through the chat
 * back onto the canvas. The second covers the guards, cancelling, the cached description and
 * clearing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using ValriVan.Components;
using Xunit;

namespace Wolf.Tests
{
    public class WolfPackTests
    {
        public WolfPackTests()
        {
            Host.NewEditor();
            // Deleting the library and its search caches makes the export's entry the only one, so
            // the chat can find only it.
            Host.ClearLibrary();
        }

        private static GH_NumberSlider Slider(decimal value, float x, float y)
        {
            var slider = Host.Place(new GH_NumberSlider(), x, y);
            // The range is set before the value, so 3 and 4 are applied within a known range.
            slider.Slider.Maximum = 10;
            slider.SetSliderValue(value);
            return slider;
        }

        /// <summary>Two sliders into an adder whose result goes to a panel, all four selected.</summary>
        private static IGH_DocumentObject[] Script()
        {
            var a = Slider(3, 100, 100);
            var b = Slider(4, 100, 160);
            var add = Host.Place(new AddNumbers(), 300, 130);
            var panel = Host.Place(new GH_Panel(), 500, 130);
            // Slider a feeds input A and slider b feeds input B, and the result goes to the panel.
            // After the solution the panel holds 3 + 4 = 7.
            add.Params.Input[0].AddSource(a);
            add.Params.Input[1].AddSource(b);
            panel.AddSource(add.Params.Output[0]);
            var objects = new IGH_DocumentObject[] { a, b, add, panel };
            foreach (var obj in objects) obj.Attributes.Selected = true;
            Host.Document.NewSolution(false);
            return objects;
        }

        /// <summary>Fills the description dialog and presses OK; with corrected, sets the outputs to it in the dialog still open and presses OK again.</summary>
        private static void Describe(string what, string inputs, string outputs, string corrected = null)
        {
            Host.Answer<Form>(form =>
            {
                ((TextBox)Host.Get(form, "whatDoesTextBox")).Text = what;
                ((TextBox)Host.Get(form, "inputsTextBox")).Text = inputs;
                ((TextBox)Host.Get(form, "outputsTextBox")).Text = outputs;
                ((Button)Host.Get(form, "okButton")).PerformClick();
                // The nested Describe registers a second answer inside the first. It catches the
                // same dialog, still open after its check failed, and changes only the outputs.
                if (corrected != null) Describe(what, inputs, corrected);
            }, "ScriptDescriptionForm");
        }

        private static GHScriptToJson PlacePack(out GH_BooleanToggle library, out GH_BooleanToggle contribute)
        {
            var pack = Host.Place(new GHScriptToJson(), 800, 400);
            // Waits up to 2 s for the contribute toggle to be wired and on. The Single calls then
            // fail if either input lacks exactly one toggle source.
            Host.Pump(2000, () => pack.Params.Input[1].Sources.FirstOrDefault() is GH_BooleanToggle t && t.Value);
            library = (GH_BooleanToggle)pack.Params.Input[0].Sources.Single();
            contribute = (GH_BooleanToggle)pack.Params.Input[1].Sources.Single();
            return pack;
        }

        private static void Flip(GH_BooleanToggle toggle, bool value)
        {
            toggle.Value = value;
            // Expiring with recompute re-solves immediately, so the pack reacts to the new value.
            toggle.ExpireSolution(true);
        }

        [Fact]
        public void ExportedScriptIsSharedThenFoundByTheChatAndBuiltAgain()
        {
            // A saved user record, so the library entry and the shared contribution both name the
            // contributor.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Host.AppData, "Wolf")).FullName, "user_info.json"),
                "{\"FullName\":\"Jordan Tester\",\"Country\":\"Norway\",\"Email\":\"jordan@mail.example\",\"LinkedInId\":\"jtester\"}");
            var pack = PlacePack(out var library, out var contribute);
            // Defaults are library off and contribution on, so nothing exports until the library
            // toggle is flipped.
            Assert.False(library.Value);
            Assert.True(contribute.Value);

            var original = Script();
            Describe("adds two slider numbers into a panel", "two number sliders", "a panel with the sum");
            Flip(library, true);
            // Success is an output starting with ✅. The output is passed as the failure message so
            // it is shown if the wait times out.
            Assert.True(Host.Pump(10000, () => Host.Output(pack)?.StartsWith("✅", StringComparison.Ordinal) == true), Host.Output(pack));
            Assert.Contains("Wolf Community", Host.Output(pack));

            // The library entry, as the readers read it
            var entry = (JObject)JArray.Parse(File.ReadAllText(Path.Combine(Host.LibraryFolder, "compiled_scripts.json"))).Single();
            Assert.Equal("What the script does: adds two slider numbers into a panel; inputs: two number sliders; outputs: a panel with the sum", (string)entry["Description"]);
            Assert.True(File.Exists(Path.Combine(Host.LibraryFolder, (string)entry["source_file"])));
            Assert.Equal("Jordan Tester", (string)entry["User"]["FullName"]);
            var components = (JArray)entry["output"]["components"];
            // The order follows the script: ids 1 and 2 are the sliders, 3 is the adder and 4 is
            // the panel, which the wire strings below refer to.
            Assert.Equal(new[] { "Number Slider", "Number Slider", "Add Numbers", "Panel" }, components.Select(c => (string)c["type"]));
            Assert.Equal("5d9d1b0e-7a54-4c1e-9a55-2f9a8f0b1c01", (string)components[2]["guid"]);
            Assert.Equal(new[] { 3.0, 4.0 }, components.Take(2).Select(c => (double)c["params"]["Value"]));
            // Each wire is formatted as from.id.output>to.id.input and sorted, so the file's order
            // doesn't matter. Slider outputs are named "Number Slider".
            var wires = entry["output"]["connections"].Select(c => $"{c["from"]["id"]}.{c["from"]["output"]}>{c["to"]["id"]}.{c["to"]["input"]}").OrderBy(w => w);
            Assert.Equal(new[] { "1.Number Slider>3.A", "2.Number Slider>3.B", "3.Result>4.Panel" }, wires);

            // The contribution and the plugin database reached the community dataset
            var dataset = Path.Combine(Host.Services.DataFolder, "VelbeFen", "wolf-community-scripts");
            // Single means the export left exactly one contribution file.
            var shared = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(dataset, "contributions")).Single()));
            Assert.Equal("Jordan Tester", (string)shared["contributed_by"]["name"]);
            Assert.Contains("5d9d1b0e-7a54-4c1e-9a55-2f9a8f0b1c01", File.ReadAllText(Path.Combine(dataset, "Plugin-Database.json")));

            // The chat finds the entry and builds the same objects, values and wires
            ChatForm.ClearPersistentHistory();
            var wolf = Host.Place(new ChatBotPopupComponent(), 100, 600);
            // Placing the chat component opens its window later, hence the wait.
            Assert.True(Host.Pump(3000, () => Chat.Window != null));
            Chat.Send(Chat.Window, "adds two slider numbers into a panel");
            Assert.True(Host.Pump(5000, () => Chat.Says("Script created successfully")), string.Join("\n", Chat.Conversation()));
            Host.Pump(1000);
            Assert.True(Chat.Says("What it does: adds two slider numbers into a panel"));
            Assert.True(Chat.Says("Components: 4 Grasshopper components"));
            // The required plug-in is reported with TestPluginInfo's name and version.
            Assert.True(Chat.Says("Test Tools — Version: v2.1.0"));

            // Excluding the original objects leaves only what the chat built. Four objects means
            // each one was rebuilt.
            var built = Host.Document.Objects.Except(original).Where(o => o is GH_NumberSlider || o is AddNumbers || o is GH_Panel).ToList();
            Assert.Equal(4, built.Count);
            var add = built.OfType<AddNumbers>().Single();
            // Slider values 3 and 4 and the panel's 7 show that values and wires were restored,
            // not just the object types.
            Assert.Equal(new[] { 3m, 4m }, add.Params.Input.Select(p => ((GH_NumberSlider)p.Sources.Single()).CurrentValue));
            var panel = built.OfType<GH_Panel>().Single();
            Assert.Same(add.Params.Output[0], panel.Sources.Single());
            Assert.Equal("7", panel.VolatileData.AllData(true).Single().ToString());
            Assert.Equal("Created", Host.Output(wolf));

            // Reset removes what the chat built and clears the conversation
            Host.Call(Chat.Window, "ResetChatHistory");
            // Reset removes every object the chat built and leaves a single conversation entry.
            Assert.Empty(Host.Document.Objects.Where(built.Contains));
            Assert.Single(Chat.Conversation());
            Assert.Equal("No script created", Host.Output(wolf));
        }

        [Fact]
        public void ExportGuardsAndCachedDescription()
        {
            var pack = PlacePack(out var library, out var contribute);
            // With contribution off, the later exports in this test stay local.
            Flip(contribute, false);
            // A single selected panel is below the minimum of four, so the pack reports it on its
            // output and as a warning.
            Host.Place(new GH_Panel()).Attributes.Selected = true;
            pack.ExpireSolution(true);
            Assert.Equal("Please select the components", Host.Output(pack));
            Assert.Contains("Please select at least 4 components.", pack.RuntimeMessages(GH_RuntimeMessageLevel.Warning));

            // Four objects are selected now, but with the library toggle still off the export
            // stops at that check.
            Script();
            pack.ExpireSolution(true);
            Assert.Equal("My Library is disabled", Host.Output(pack));

            // Flipping the library toggle opens the dialog. Cancelling it ends the export with its
            // own output message.
            Host.Answer<Form>(form => ((Button)Host.Get(form, "cancelButton")).PerformClick(), "ScriptDescriptionForm");
            Flip(library, true);
            Assert.Equal("Export cancelled by user", Host.Output(pack));

            // After a failed check the dialog stays open; the description given is cached, and a saved document keeps it
            var status = Host.Place(new GH_Panel(), 1000, 400);
            // The status panel shows that the pack's output reaches downstream objects.
            status.AddSource(pack.Params.Output[0]);
            Host.CloseMessageBox();
            // The empty outputs field fails the dialog's check. The message box is closed, and the
            // nested answer fills in "panel" and presses OK again.
            Describe("sums", "sliders", "", "panel");
            pack.ExpireSolution(true);
            Assert.True(Host.Pump(5000, () => Host.Output(pack)?.StartsWith("✅", StringComparison.Ordinal) == true), Host.Output(pack));
            Assert.Equal(Host.Output(pack), status.VolatileData.AllData(true).Single().ToString());

            var chunk = new GH_IO.Serialization.GH_Chunk("Pack");
            pack.Write(chunk);
            var reloaded = new GHScriptToJson();
            reloaded.Read(chunk);
            // The three answers are stored combined as "What the script does: …; inputs: …;
            // outputs: …", and the saved chunk brings that string back.
            Assert.Equal("What the script does: sums; inputs: sliders; outputs: panel", Host.Get(reloaded, "_cachedDescription"));

            // The menu clears the cached selection and description
            foreach (var obj in Host.Document.Objects) obj.Attributes.Selected = false;
            var menu = new ContextMenuStrip();
            pack.AppendMenuItems(menu);
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Clear Cached Selection & Description").PerformClick();
            // The menu item resets both cache flags, so the next export asks for a selection and a
            // description again.
            Assert.Equal(false, Host.Get(pack, "_hasCachedDescription"));
            Assert.Equal(false, Host.Get(pack, "_hasCachedSelection"));
        }
    }
}
