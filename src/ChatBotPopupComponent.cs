/*
 * Implements a Grasshopper component with no inputs and one Status output, whose work happens in a
 * chat window rather than in its solution. Placing it on the canvas schedules a delayed callback
 * that checks the editor and canvas are ready, then opens ChatForm once, retrying with growing
 * delays when the host is not ready or opening fails. The right-click menu picks one of three
 * model names, reopens the chat, resets it, or runs a plugin-database lookup.
 * PluginDatabaseManager is started in the background from the constructor and retried on each
 * solve until it reports itself initialized. Only the selected model survives a save and reload;
 * other runtime fields are cleared on read, on removal and on reset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Grasshopper;
using ValriVan.Prompts;
using ValriVan.Utils;
using Newtonsoft.Json;
using System.Text.Json;
using Grasshopper.Kernel.Special;

namespace ValriVan.Components
{
    public partial class ChatBotPopupComponent : GH_Component
    {
        /// <summary>
        /// SolveInstance reports "Created" when this is non-empty and "No script created"
        /// otherwise; Read, RemovedFromDocument and InitializeComponent all clear it.
        /// </summary>
        private string latestJsonOutput = string.Empty;

        /// <summary>
        /// Starts with empty, non-null lists so IsPromptDataEmpty returns true and the
        /// null-Additions guards in Read and AddedToDocument only act after something replaces it.
        /// </summary>
        private PromptData lastPromptData = new PromptData { Additions = new List<Addition>(), Connections = new List<ConnectionPairing>() };
        private bool hasPromptData = false;
        private int executionCount = 0;
        /// <summary>
        /// Set to true just before the auto-popup opens the chat, so later scheduled callbacks do
        /// not open a second window. It is cleared when the window closes, when the component is
        /// removed, and when opening fails.
        /// </summary>
        private bool _hasShownDialog = false;
        /// <summary>
        /// Holds one of the three menu labels and is passed to each new ChatForm. It is the only
        /// field Read restores; "My Library" is the fallback wherever it is null or empty.
        /// </summary>
        private string selectedModel = "My Library";

        /// <summary>
        /// Registers the display name and nickname "Wolf" under category "WOLF", subcategory "AI
        /// Tools", then starts background database setup without blocking construction.
        /// </summary>
        public ChatBotPopupComponent()
          : base("Wolf", "Wolf", "Opens a popup chat window, processes a prompt via API, and creates a GH script automatically.", "WOLF", "AI Tools")
        {
            InitializePluginSystems();
        }

        /// <summary>
        /// Uses double-checked locking: the first flag test skips the lock in the common case, and
        /// the second inside the lock stops two instances that raced past the first from both
        /// queuing an initialization task.
        /// </summary>
        private void InitializePluginSystems()
        {
            if (!IsRhinoEnvironmentAvailable())
            {
                // Silent skip in test environment - no messages
                return;
            }

            if (_isPluginInitialized) return;

            lock (_initLock)
            {
                if (_isPluginInitialized) return;

                try
                {
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            // The task waits 2000 ms and re-checks the host before touching the
                            // database, so construction during load or outside Rhino does not call
                            // Initialize.
                            await System.Threading.Tasks.Task.Delay(2000);

                            if (!IsRhinoEnvironmentAvailable()) return;

                            PluginDatabaseManager.Initialize();
                        }
                        catch (Exception ex)
                        {
                            // Silent failure in test environment
                            try
                            {
                                if (IsRhinoEnvironmentAvailable())
                                {
                                    RhinoApp.WriteLine("Warning: Plugin database initialization failed: " + ex.Message);
                                }
                            }
                            catch
                            {
                                // Complete silence in test environment
                            }
                        }
                    });

                    // The flag is set once the task is queued, before Initialize runs. A failure
                    // inside the task therefore leaves it set, and later initialization comes from
                    // SolveInstance's check of PluginDatabaseManager._isInitialized.
                    _isPluginInitialized = true;
                }
                catch (Exception)
                {
                    // Silent failure in test environment
                }
            }
        }

        /// <summary>
        /// Returns false instead of throwing when reading RhinoApp.Version or the component server
        /// fails. This lets callers simply skip Rhino-dependent work when the host is not running.
        /// </summary>
        private static bool IsRhinoEnvironmentAvailable()
        {
            try
            {
                return RhinoApp.Version != null && Grasshopper.Instances.ComponentServer != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Diagnostic run from the menu. It calls Initialize directly, waits 2 seconds, looks up a
        /// fixed list of six GUIDs, and prints each plugin found or a not-found line. Any exception
        /// is printed with its stack trace instead of being propagated.
        /// </summary>
        private async System.Threading.Tasks.Task TestPluginDatabaseManually()
        {
            try
            {
                RhinoApp.WriteLine("🧪 MANUAL TEST: Starting plugin database test...");

                var testGuids = new List<string>
                {
                    "7c935177-c5bd-4c77-871e-003ff7f33537",
                    "b6311160-72d1-4d03-851a-c0783e64c50d",
                    "4dc635bf-da73-4849-a009-b784d1bbd4b5",
                    "d68bad94-4906-4dc4-9394-43fac27db779",
                    "501e985e-6826-4921-84be-d9554e044034",
                    "521f5358-c59b-4a64-be84-3a88e5aef29d"
                };

                RhinoApp.WriteLine($"🧪 Testing with {testGuids.Count} GUIDs from your script");

                PluginDatabaseManager.Initialize();
                await System.Threading.Tasks.Task.Delay(2000);

                var plugins = await PluginDatabaseManager.GetPluginsByGuidsAsync(testGuids);

                // A null result is reported as 0 plugins and takes the not-found branch below.
                RhinoApp.WriteLine($"🧪 TEST RESULT: Found {plugins?.Count ?? 0} plugins");
                if (plugins != null && plugins.Count > 0)
                {
                    foreach (var plugin in plugins)
                    {
                        RhinoApp.WriteLine($"    ✅ Plugin: {plugin}");
                    }
                }
                else
                {
                    RhinoApp.WriteLine("❌ No plugins found in database lookup");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"❌ MANUAL TEST FAILED: {ex.Message}");
                RhinoApp.WriteLine($"❌ Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Puts every field back to the same defaults as its declaration, including a fresh
        /// PromptData with empty lists.
        /// </summary>
        private void InitializeComponent()
        {
            latestJsonOutput = string.Empty;
            hasPromptData = false;
            executionCount = 0;
            _hasShownDialog = false;
            selectedModel = "My Library";
            lastPromptData = new PromptData { Additions = new List<Addition>(), Connections = new List<ConnectionPairing>() };
        }

        /// <summary>
        /// Only Additions is checked. A PromptData with connections but no additions still counts
        /// as empty.
        /// </summary>
        private bool IsPromptDataEmpty()
        {
            return lastPromptData.Additions == null || lastPromptData.Additions.Count == 0;
        }


        /// <summary>
        /// Restores only SelectedModel. HasPromptData, ExecutionCount and LatestJsonOutput are
        /// reset even though Write stores them, so a reopened file shows "No script created" until
        /// a new script is made. On any exception all fields, including _hasShownDialog and
        /// lastPromptData, are reset, and base.Read still runs so the base component data loads.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            try
            {
                if (lastPromptData.Additions == null)
                {
                    lastPromptData = new PromptData { Additions = new List<Addition>(), Connections = new List<ConnectionPairing>() };
                }

                // If the key is absent, the current value is kept; a stored null becomes "My
                // Library".
                if (reader.ItemExists("SelectedModel")) selectedModel = reader.GetString("SelectedModel") ?? "My Library";

                hasPromptData = false;
                executionCount = 0;
                latestJsonOutput = string.Empty;

                RhinoApp.WriteLine("✅ ChatBot Read completed safely");
                return base.Read(reader);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"❌ Error reading ChatBot: {e.Message}");
                latestJsonOutput = string.Empty;
                hasPromptData = false;
                executionCount = 0;
                _hasShownDialog = false;
                selectedModel = "My Library";
                lastPromptData = new PromptData { Additions = new List<Addition>(), Connections = new List<ConnectionPairing>() };

                return base.Read(reader);
            }
        }

        /// <summary>
        /// Stores four values, replacing null strings with "" or "My Library". If storing them
        /// throws, the error is logged and base.Write still runs, so the base component data is
        /// saved anyway.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            try
            {
                writer.SetString("LatestJsonOutput", latestJsonOutput ?? "");
                writer.SetBoolean("HasPromptData", hasPromptData);
                writer.SetInt32("ExecutionCount", executionCount);
                writer.SetString("SelectedModel", selectedModel ?? "My Library");

                RhinoApp.WriteLine("✅ ChatBot Write completed safely");
                return base.Write(writer);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"❌ Error writing ChatBot: {ex.Message}");

                return base.Write(writer);
            }
        }

        /// <summary>
        /// Installs ChatBotPopupAttributes only when no attributes exist yet. If constructing them
        /// throws, it falls back to Grasshopper's default attributes so the component can still be
        /// drawn.
        /// </summary>
        public override void CreateAttributes()
        {
            try
            {
                if (m_attributes == null)
                    m_attributes = new ChatBotPopupAttributes(this);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error creating attributes: {ex.Message}");
                base.CreateAttributes();
            }
        }

        /// <summary>
        /// Clearing the flag lets a later scheduled auto-popup open the chat again.
        /// </summary>
        private void OnChatWindowClosed()
        {
            _hasShownDialog = false;
            RhinoApp.WriteLine("🔄 Chat window closed - reset dialog flag");
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input parameters removed - using right-click menu for all interactions
        }

        /// <summary>
        /// Clears runtime state before base removal. selectedModel and lastPromptData are kept, so
        /// an undo that re-adds the same instance keeps its model choice.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _hasShownDialog = false;
            latestJsonOutput = string.Empty;
            executionCount = 0;
            hasPromptData = false;

            base.RemovedFromDocument(document);
            RhinoApp.WriteLine("🧹 Component removed - state cleaned up");
        }

        /// <summary>
        /// The single output sits at index 0, which SolveInstance writes to.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "S", "Creation status", GH_ParamAccess.item);
        }

        /// <summary>
        /// Retries database initialization on every solve while PluginDatabaseManager reports it is
        /// not initialized, swallowing failures. It warns when there is no active canvas document,
        /// then sets Status from latestJsonOutput.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!PluginDatabaseManager._isInitialized)
            {
                try
                {
                    PluginDatabaseManager.Initialize();
                }
                catch (Exception)
                {
                    // Silent failure for database init
                }
            }

            ValidateCanvasState();

            DA.SetData(0, string.IsNullOrEmpty(latestJsonOutput) ? "No script created" : "Created");
        }


        /// <summary>
        /// Runs base registration first, repairs null state, then schedules tryOpenChat 300 ms
        /// later on the document. The closure shares attemptCount across all retries of this one
        /// placement.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            try
            {
                base.AddedToDocument(document);

                if (document == null)
                {
                    RhinoApp.WriteLine("⚠️ Document is null in AddedToDocument");
                    return;
                }

                // Initialize state if needed
                if (lastPromptData.Additions == null)
                {
                    lastPromptData = new PromptData { Additions = new List<Addition>(), Connections = new List<ConnectionPairing>() };
                }
                
                if (string.IsNullOrEmpty(selectedModel))
                {
                    selectedModel = "My Library";
                }


                // Schedule with proper canvas availability checking
                int attemptCount = 0;
                // Caps the callback at three runs. When the editor is not ready, attempt 1
                // reschedules after 500 ms, attempt 2 after 1000 ms, and attempt 3 gives up
                // silently. When opening fails, the retries use 600 ms and 1200 ms instead.
                int maxAttempts = 3;
                
                // Declared as null first so the lambda can refer to itself when rescheduling.
                GH_Document.GH_ScheduleDelegate tryOpenChat = null;
                tryOpenChat = (GH_Document doc) => {
                    attemptCount++;
                    
                    try
                    {
                        // Validate Grasshopper state with proper error handling
                        if (!ValidateGrasshopperInstances())
                        {
                            if (attemptCount < maxAttempts)
                            {
                                int delay = 500 * attemptCount;
                                // Prefers the document handed to the callback and falls back to
                                // the active canvas document. If neither exists, no retry is
                                // scheduled and the popup does not appear.
                                if (doc != null)
                                {
                                    doc.ScheduleSolution(delay, tryOpenChat);
                                }
                                else if (Instances.ActiveCanvas?.Document != null)
                                {
                                    Instances.ActiveCanvas.Document.ScheduleSolution(delay, tryOpenChat);
                                }
                            }
                            return;
                        }

                        if (!_hasShownDialog)
                        {
                            // The flag is set before the form opens, so a callback re-entered
                            // during opening sees it and skips.
                            _hasShownDialog = true;
                            
                            try
                            {
                                // Thread-safe UI operation
                                if (Instances.DocumentEditor.InvokeRequired)
                                {
                                    // WinForms controls must be created on the thread that owns
                                    // the editor, so the form is built through Invoke when this
                                    // callback runs on another thread.
                                    Instances.DocumentEditor.Invoke(new Action(() => 
                                    {
                                        OpenChatForm();
                                    }));
                                }
                                else
                                {
                                    OpenChatForm();
                                }
                                
                                RhinoApp.WriteLine($"✅ Chat window opened successfully on first component placement!");
                            }
                            catch (Exception ex)
                            {
                                RhinoApp.WriteLine($"❌ Error opening chat form: {ex.Message}");
                                // Clears the flag so the retry scheduled below is allowed to open
                                // the window.
                                _hasShownDialog = false;
                                
                                if (attemptCount < maxAttempts)
                                {
                                    int retryDelay = 600 * attemptCount;
                                    RhinoApp.WriteLine($"🔄 Retrying chat window open in {retryDelay}ms");
                                    if (doc != null)
                                    {
                                        doc.ScheduleSolution(retryDelay, tryOpenChat);
                                    }
                                    else if (Instances.ActiveCanvas?.Document != null)
                                    {
                                        Instances.ActiveCanvas.Document.ScheduleSolution(retryDelay, tryOpenChat);
                                    }
                                }
                                else
                                {
                                    // Reached on the third failed attempt; after this the chat
                                    // only opens from the menu.
                                    RhinoApp.WriteLine("⚠️ Auto-popup failed. Use right-click menu to open chat manually.");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"❌ Critical error in chat auto-popup: {ex.Message}");
                        RhinoApp.WriteLine($"Stack trace: {ex.StackTrace}");
                        // Clears the flag after an unexpected error, but schedules no retry from
                        // this branch.
                        _hasShownDialog = false;
                    }
                };

                // Schedule solution with better error handling and canvas availability
                try
                {
                    if (document != null)
                    {
                        document.ScheduleSolution(300, tryOpenChat);
                    }
                    else if (Instances.ActiveCanvas?.Document != null)
                    {
                        // Fallback to active document if provided document is null
                        Instances.ActiveCanvas.Document.ScheduleSolution(300, tryOpenChat);
                    }
                    else
                    {
                        RhinoApp.WriteLine("⚠️ No document available for scheduling. Auto-popup disabled.");
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"❌ Error scheduling auto-popup: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"❌ Critical error in AddedToDocument: {ex.Message}");
                RhinoApp.WriteLine($"Stack trace: {ex.StackTrace}");

                // Ensure base.AddedToDocument is called even if everything fails
                try
                {
                    // Wrapped in its own try so a second failure is logged rather than thrown back
                    // to Grasshopper.
                    base.AddedToDocument(document);
                }
                catch (Exception finalEx)
                {
                    RhinoApp.WriteLine($"❌ Error in base.AddedToDocument: {finalEx.Message}");
                }
            }
        }

        /// <summary>
        /// Checks five conditions in order: the editor exists, is not disposed, has a window handle
        /// (which Invoke requires), and there is an active canvas with a document. Any exception
        /// while checking also counts as not ready.
        /// </summary>
        private bool ValidateGrasshopperInstances()
        {
            try
            {
                // Comprehensive validation of Grasshopper state
                if (Instances.DocumentEditor == null)
                {
                    return false;
                }

                if (Instances.DocumentEditor.IsDisposed)
                {
                    return false;
                }

                if (!Instances.DocumentEditor.IsHandleCreated)
                {
                    return false;
                }

                if (Instances.ActiveCanvas == null)
                {
                    return false;
                }

                if (Instances.ActiveCanvas.Document == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only logs; it never stops the solve or changes state.
        /// </summary>
        private void ValidateCanvasState()
        {
            try
            {
                if (Instances.ActiveCanvas?.Document == null)
                {
                    RhinoApp.WriteLine("⚠️ Warning: No active canvas document");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"⚠️ Canvas state validation error: {ex.Message}");
            }
        }


        /// <summary>
        /// This GUID identifies the component type in saved definitions; changing it stops existing
        /// files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5B8E6F3D-FCBD-49D7-ABC6-BF544879FFEC");

        /// <summary>
        /// Each model item sets selectedModel, shows it as the component Message and expires the
        /// solution. The check marks are computed from selectedModel when the menu is built, so
        /// they match the last choice.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Add Model Selection Submenu
            var modelSelectMenu = new ToolStripMenuItem("Select Model");

            var myLibraryItem = new ToolStripMenuItem("My Library");
            myLibraryItem.Click += (s, e) => {
                selectedModel = "My Library";
                Message = selectedModel;
                ExpireSolution(true);  // Force recompute to update model selection
            };
            myLibraryItem.Checked = selectedModel == "My Library";

            var wolfCommunityItem = new ToolStripMenuItem("Wolf Community");
            wolfCommunityItem.Click += (s, e) => {
                selectedModel = "Wolf Community";
                Message = selectedModel;
                ExpireSolution(true);  // Force recompute to update model selection
            };
            wolfCommunityItem.Checked = selectedModel == "Wolf Community";

            var alphaWolfItem = new ToolStripMenuItem("Alpha Wolf");
            alphaWolfItem.Click += (s, e) => {
                selectedModel = "Alpha Wolf";
                Message = selectedModel;
                ExpireSolution(true);  // Force recompute to update model selection
            };
            alphaWolfItem.Checked = selectedModel == "Alpha Wolf";

            modelSelectMenu.DropDownItems.Add(myLibraryItem);
            modelSelectMenu.DropDownItems.Add(wolfCommunityItem);
            modelSelectMenu.DropDownItems.Add(alphaWolfItem);

            menu.Items.Add(modelSelectMenu);

            var openChatItem = new ToolStripMenuItem("Open Chat Window");
            openChatItem.Click += (s, e) => OpenChatForm();
            openChatItem.ToolTipText = "Open the chat window to enter a prompt.";
            menu.Items.Add(openChatItem);

            var resetChatItem = new ToolStripMenuItem("Reset Chat");
            resetChatItem.Click += (s, e) => ResetChat();
            resetChatItem.ToolTipText = "Reset the chat and remove all inserted components.";
            menu.Items.Add(resetChatItem);

            menu.Items.Add(new ToolStripSeparator());

            var testDbItem = new ToolStripMenuItem("🧪 Test Plugin Database");
            // Async handler; TestPluginDatabaseManually catches its own exceptions, so none escape
            // into the UI event loop.
            testDbItem.Click += async (s, e) => await TestPluginDatabaseManually();
            menu.Items.Add(testDbItem);
        }


        /// <summary>
        /// Creates a new ChatForm on each call, passing this component and the current model, and
        /// shows it through CompatibilityHelper. The menu path does not consult or set
        /// _hasShownDialog.
        /// </summary>
        public void OpenChatForm()
        {
            var chatForm = new ChatForm(this, selectedModel);
            CompatibilityHelper.ShowForm(chatForm);
        }
    }
}
