/*
 * Runs a Windows Forms chat window that takes a design request, routes it by the chosen library
 * mode, and shows every reply as a bubble stacked in a scrolling panel. The constructor builds the
 * controls, then either replays the shared conversation list or posts one welcome message. Later
 * layout advances nextMessageY bubble by bubble, and each resize rebuilds all bubbles from that
 * list. SendPrompt screens out online-search and support questions, requires an active canvas,
 * then tries the parent component's keyword search before its asynchronous semantic search. A
 * separate path downloads a community script list over HTTP, scores each description against the
 * prompt, and returns the best match above a threshold as JSON, with connectivity failures raised
 * as NetworkConnectivityException.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Rhino;
using Grasshopper;
using Grasshopper.Kernel;
using Rectangle = System.Drawing.Rectangle;

namespace ValriVan.Components
{
    public partial class ChatForm : Form
    {
        /// <summary>
        /// chatContainer is the scrolling viewport and messagesPanel is its only child; the child's
        /// height is set by hand to fit the bubbles so the container's AutoScroll has something to
        /// scroll.
        /// </summary>
        private Panel chatContainer;
        private Panel messagesPanel;
        private TextBox inputBox;
        private Button sendButton;
        private Button resetButton;
        private ComboBox modelSelector;
        private Label modelLabel;
        private Label titleLabel;
        private Button settingsButton;
        /// <summary>
        /// The owning component supplies the local scripts path, both search methods and ResetChat;
        /// SendPrompt and ResetChatHistory dereference it without a null check, so it must be
        /// non-null.
        /// </summary>
        private ChatBotPopupComponent parentComponent;
        /// <summary>
        /// Holds a short mode key ("My Library", "Wolf Community", "Alpha Wolf"), not the combo box
        /// text; SendPrompt compares against these exact strings.
        /// </summary>
        private string selectedModel;
        private string userName;
        /// <summary>
        /// Y coordinate inside messagesPanel for the next bubble; each bubble advances it by its
        /// height plus a 10 px gap, and every rebuild or reset starts it again at 10.
        /// </summary>
        private int nextMessageY = 10;
        private double searchPrecision = 0.3; // Default 30% precision (more lenient for API results)
        /// <summary>
        /// Both precision values are fractions from 0 to 1 kept per window, so a newly built form
        /// starts again at 0.3 and 0.8; only SettingsButton_Click changes them.
        /// </summary>
        private double keywordPrecision = 0.8; // Default 80% precision for keyword extraction

        /// <summary>
        /// The UI must be built before the history branch below, because both RestoreChatHistory
        /// and ShowWelcomeMessage add bubbles to messagesPanel.
        /// </summary>
        public ChatForm(ChatBotPopupComponent parent, string initialModel = "My Library")
        {
            parentComponent = parent;
            selectedModel = initialModel;
            
            // Get current user info for the chat header
            var userInfo = UserInfoComponent.GetCurrentUserInfo();
            // A null user info object or a null FullName gives "User"; an empty or blank name
            // passes through here and is replaced only in the welcome text.
            userName = userInfo?.FullName ?? "User";
            
            InitializeModernChatUI();
            SetCustomWindowIcon();

            // Restore conversation if it exists, otherwise show welcome
            if (persistentConversation.Count > 0)
            {
                // A non-empty conversation list is replayed as bubbles instead of posting a second
                // welcome.
                RestoreChatHistory();
            }
            else
            {
                ShowWelcomeMessage();
            }
        }

        /// <summary>
        /// Any failure only writes to the Rhino command line, and a null bitmap skips the
        /// assignment, so in both cases the window keeps its default icon.
        /// </summary>
        private void SetCustomWindowIcon()
        {
            try
            {
                var bitmap = LoadWolfBitmap();
                if (bitmap != null)
                {
                    // Setting the icon only happens after a bitmap is returned; the conversion
                    // itself can still return null on error.
                    this.Icon = ConvertBitmapToIcon(bitmap);
                    RhinoApp.WriteLine("Wolf window icon set successfully");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error setting window icon: " + ex.Message);
            }
        }

        /// <summary>
        /// Scales the bitmap to 32×32, wraps the resulting native icon handle in an Icon, and
        /// returns null instead of throwing if any step fails.
        /// </summary>
        private System.Drawing.Icon ConvertBitmapToIcon(System.Drawing.Bitmap bitmap)
        {
            try
            {
                // Resize to standard icon size
                var resizedBitmap = ResizeBitmap(bitmap, 32, 32);
                
                // Convert to icon
                IntPtr hIcon = resizedBitmap.GetHicon();
                // The icon is built from the handle of the resized copy, so the copy can be
                // disposed right after without affecting the returned Icon.
                var icon = System.Drawing.Icon.FromHandle(hIcon);
                
                resizedBitmap.Dispose();
                return icon;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error converting bitmap to icon: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds four regions (title, selector bar, message area, input bar); their docking
        /// depends on the order they are added to Controls at the end.
        /// </summary>
        private void InitializeModernChatUI()
        {
            // Update form text first
            this.Text = "WOLF - AI Assistant";
            
            // Enhanced form configuration
            Size = new Size(450, 650);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(248, 249, 250); // Modern light gray background
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            // The minimum size keeps the resize arithmetic positive: at a width of 400 the input
            // box gets 400 − 70 − 10 − 20 = 300 px.
            MinimumSize = new Size(400, 500); // Prevent UI from breaking when too small
            
            // Add resize event handler to fix layout when dragging
            this.Resize += ChatForm_Resize;

            // Modern title bar with gradient
            titleLabel = new Label
            {
                Text = "WOLF AI Assistant",
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(52, 58, 64), // Dark modern gray
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Model selector panel with modern design
            var selectorPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.FromArgb(233, 236, 239), // Light gray
                Padding = new Padding(10)
            };

            // Children of the selector bar use absolute positions; ChatForm_Resize later widens
            // the combo box and moves the gear button after it.
            modelLabel = new Label
            {
                Text = "AI Model:",
                Location = new Point(10, 8),
                Size = new Size(70, 20),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(73, 80, 87)
            };

            // DropDownList stops free text, so SelectedItem is always one of the three entries
            // added below.
            modelSelector = new ComboBox
            {
                Location = new Point(85, 5),
                Size = new Size(250, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F),
                BackColor = Color.FromArgb(248, 249, 250),
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };

            // Add Wolf Community tier options with sustainable naming
            modelSelector.Items.Add("My Library (Local Scripts)");
            modelSelector.Items.Add("Wolf Community (Global Library)");
            modelSelector.Items.Add("Alpha Wolf (Coming Soon)");

            // Maps the incoming mode key to its display entry; any unrecognised key, including
            // "Local Scripts", shows the first entry.
            if (selectedModel == "My Library")
                modelSelector.SelectedItem = "My Library (Local Scripts)";
            else if (selectedModel == "Wolf Community")
                modelSelector.SelectedItem = "Wolf Community (Global Library)";
            else if (selectedModel == "Alpha Wolf")
                modelSelector.SelectedItem = "Alpha Wolf (Coming Soon)";
            else
                modelSelector.SelectedItem = "My Library (Local Scripts)";

                        // The handler is attached only after the initial selection is set, so
                        // building the form does not post a mode announcement.
                        modelSelector.SelectedIndexChanged += (s, e) => 
            {
                // Maps the display text back to a mode key by substring; switching to My Library
                // changes the key silently, while the other two modes post a notice.
                var selected = modelSelector.SelectedItem.ToString();
                
                if (selected.Contains("My Library"))
                {
                    selectedModel = "My Library";
                }
                else if (selected.Contains("Wolf Community"))
                {
                    selectedModel = "Wolf Community";
                    AddChatMessage("Wolf", "Accessing Wolf Community Global Library...\n\nThe Wolf Community updates daily with new scripts! Our global network of parametric designers continuously expands our library. Together, we're making the world more parametric, one script at a time!\n\nReady to explore global innovations?", true);
                }
                else if (selected.Contains("Alpha Wolf"))
                {
                    selectedModel = "Alpha Wolf";
                    // Choosing Alpha Wolf only changes the key and announces it; SendPrompt then
                    // stops with a notice for this mode instead of searching.
                    AddChatMessage("Wolf", "Alpha Wolf - AI-Powered Assistant\n\nComing soon with advanced AI capabilities to understand your design intent and generate custom scripts.\n\nFor now, I'll use your My Library. Stay tuned!", true);
                }
            };

            // Modern settings button with gear icon
            settingsButton = new Button
            {
                Location = new Point(345, 5),
                Size = new Size(25, 25),
                Text = "⚙", // Gear emoji
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                BackColor = Color.FromArgb(108, 117, 125), // Modern gray
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            settingsButton.FlatAppearance.BorderSize = 0;
            // Hover darkens the gear button, and leaving restores the exact starting colour, so
            // the two values must stay in step with the initializer.
            settingsButton.MouseEnter += (s, e) => settingsButton.BackColor = Color.FromArgb(90, 98, 104);
            settingsButton.MouseLeave += (s, e) => settingsButton.BackColor = Color.FromArgb(108, 117, 125);
            settingsButton.Click += SettingsButton_Click;

            selectorPanel.Controls.Add(modelLabel);
            selectorPanel.Controls.Add(modelSelector);
            selectorPanel.Controls.Add(settingsButton);

            // Chat container with modern scrolling
            chatContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 249, 250), // Modern light background
                AutoScroll = true,
                Padding = new Padding(10)
            };

            // Messages panel that holds all chat bubbles - fixed to prevent overlapping
            messagesPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(chatContainer.Width - 20, 0), // Start with 0 height
                BackColor = Color.Transparent,
                AutoSize = false
            };
            chatContainer.Controls.Add(messagesPanel);

            // Modern input panel with better proportions
            var inputPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                BackColor = Color.FromArgb(233, 236, 239), // Modern light gray
                Padding = new Padding(10)
            };

            // Better proportioned input area
            int buttonHeight = 25;    // Send button height
            // Derived sizes: the text box is 25 + 3 + 20 = 48 px tall, so it spans both buttons.
            // The reset button starts at 25 + 3 + 25 = 53 and ends at 73, inside the 80 px bar.
            int resetHeight = 20;     // Reset button height  
            int gap = 3;              // Smaller gap between buttons
            int textBoxHeight = buttonHeight + gap + resetHeight; // Combined height (48px)
            int topMargin = 25;       // Better positioned from top
            int textBoxTop = topMargin;
            int sendButtonTop = topMargin;
            int resetButtonTop = topMargin + gap + buttonHeight;

            // AcceptsReturn is false and the KeyDown handler below suppresses Enter, so Enter
            // sends instead of breaking the line; long text still wraps.
            inputBox = new TextBox
            {
                Location = new Point(10, textBoxTop),
                Size = new Size(285, textBoxHeight),
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(33, 37, 41),
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
                Multiline = true,
                AcceptsReturn = false,
                WordWrap = true
            };

            sendButton = new Button
            {
                Location = new Point(315, sendButtonTop),
                Size = new Size(60, buttonHeight),
                Text = "Send",
                BackColor = Color.FromArgb(108, 117, 125), // Secondary button color
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            sendButton.FlatAppearance.BorderSize = 0;
            // Send and Enter both go through SendPrompt, which returns at once on blank input.
            sendButton.Click += (s, e) => SendPrompt();

            resetButton = new Button
            {
                Location = new Point(315, resetButtonTop),
                Size = new Size(60, resetHeight),
                Text = "Reset",
                BackColor = Color.FromArgb(134, 142, 150), // Light gray
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8F),
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            resetButton.FlatAppearance.BorderSize = 0;
            // Reset clears both the window's conversation and the parent component's chat state
            // before a fresh welcome.
            resetButton.Click += (s, e) => ResetChatHistory();

            inputPanel.Controls.Add(inputBox);
            inputPanel.Controls.Add(sendButton);
            inputPanel.Controls.Add(resetButton);

            // WinForms docks the last added control first, so the title takes the very top, the
            // selector bar sits under it, the input bar takes the bottom, and the chat container,
            // added first, fills what is left.
            Controls.Add(chatContainer);
            Controls.Add(inputPanel);
            Controls.Add(selectorPanel);
            Controls.Add(titleLabel);

            // Force layout refresh after all controls are added
            Load += (s, e) => ChatForm_Resize(this, EventArgs.Empty);

            // KeyPreview makes this form-level handler run before the focused control's own
            // KeyDown for every Enter pressed in the window; it sends only when the box has text.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter && !string.IsNullOrEmpty(inputBox.Text))
                {
                    SendPrompt();
                }
            };

            // Modern chat input with Enter to send support
            inputBox.KeyDown += (s, e) =>
            {
                // Marking Enter as handled and suppressing the key press stops a newline (or a
                // beep) from reaching the single-Enter text box.
                if (e.KeyCode == Keys.Enter)
                {
                    SendPrompt();
                    e.Handled = true;
                    e.SuppressKeyPress = true; // Prevent the Enter key from adding a new line
                }
            };
        }

        /// <summary>
        /// The guide is posted before the modal dialog opens, and the two values are replaced only
        /// when the dialog returns OK; Cancel keeps the old ones.
        /// </summary>
        private void SettingsButton_Click(object sender, EventArgs e)
        {
            // Also provide helpful quick guide in chat
            AddChatMessage("System", "Opening Search Precision Settings...\n\nQuick Guide:\n• Lower AI precision (20-30%) = More results, broader matches\n• Higher AI precision (60-80%) = Fewer results, exact matches\n• Lower Keyword precision (50-70%) = More flexible word matching\n• Higher Keyword precision (80-90%) = Exact word matching\n\nIf you're getting no results, try lowering both values!", true);

            var settingsForm = new SearchSettingsForm(searchPrecision, keywordPrecision);
            if (settingsForm.ShowDialog(this) == DialogResult.OK)
            {
                searchPrecision = settingsForm.SearchPrecision;
                keywordPrecision = settingsForm.KeywordPrecision;
                
                // P0 prints a fraction as a whole percentage, so 0.3 shows as 30% (spacing depends
                // on culture).
                AddChatMessage("System", $"✅ Search precision updated!\n• AI Search: {searchPrecision:P0} precision\n• Keyword Search: {keywordPrecision:P0} precision\n\nTry your search again!", true);
            }
            settingsForm.Dispose();
        }

        /// <summary>
        /// Width here is the outer form width, borders included. At the default 450 the combo box
        /// gets max(200, 310) = 310 and the gear moves to 85 + 310 + 10 = 405. The input box gets
        /// max(200, 350) = 350, and both buttons move to 10 + 350 + 10 = 370.
        /// </summary>
        private void ChatForm_Resize(object sender, EventArgs e)
        {
            // Does nothing until messagesPanel exists, so a resize raised while the controls are
            // still being created cannot dereference null panels.
            if (messagesPanel != null)
            {
                // Update messages panel width to fit new container size
                messagesPanel.Width = chatContainer.Width - 40;

                // Update model selector width and settings button position
                if (modelSelector != null && settingsButton != null)
                {
                    int newModelSelectorWidth = Width - 140; // More space for wider form
                    modelSelector.Width = Math.Max(200, newModelSelectorWidth);
                    
                    // Position settings button after model selector, near right edge
                    settingsButton.Left = modelSelector.Right + 10;
                }

                // Update input box and send button width  
                if (inputBox != null && sendButton != null && resetButton != null)
                {
                    int buttonWidth = 70;
                    int spacing = 10;
                    int newInputWidth = Width - buttonWidth - spacing - 20; // More space for wider form
                    inputBox.Width = Math.Max(200, newInputWidth);

                    // Reposition buttons on the right
                    int newX = inputBox.Right + spacing;
                    sendButton.Left = newX;
                    resetButton.Left = newX;
                }

                // Refresh message layout for new size
                RefreshMessageLayout();
            }
        }

        /// <summary>
        /// Rebuilds every bubble from the conversation list, so the cost grows with conversation
        /// length; when the list is empty, the existing controls are left untouched.
        /// </summary>
        private void RefreshMessageLayout()
        {
            if (persistentConversation.Count > 0)
            {
                // Reset layout position
                nextMessageY = 10;

                // Clear and rebuild messages panel, releasing the old bubbles' window handles
                foreach (var oldBubble in messagesPanel.Controls.Cast<Control>().ToList()) oldBubble.Dispose();
                messagesPanel.Controls.Clear();

                // Re-add all conversation messages
                foreach (var message in persistentConversation)
                {
                    // Bubbles are recreated rather than resized, because their heights depend on
                    // the new width and all later Y positions shift with them.
                    var bubble = CreateMessageBubble(message);
                    bubble.Width = messagesPanel.Width - 40; // Update width
                    bubble.Location = new Point(10, nextMessageY);
                    messagesPanel.Controls.Add(bubble);
                    nextMessageY += bubble.Height + 10;
                }

                // Update panel height and scroll to bottom
                messagesPanel.Height = Math.Max(chatContainer.Height, nextMessageY + 20);
                // The scroll is queued with BeginInvoke so it runs after pending layout messages,
                // when the new panel height is in effect.
                BeginInvoke(new Action(() =>
                {
                    // Because the panel is never shorter than the container, this offset is never
                    // negative; it scrolls to the latest message.
                    chatContainer.AutoScrollPosition = new Point(0, messagesPanel.Height - chatContainer.Height);
                }));
            }
        }

        /// <summary>
        /// Unlike RefreshMessageLayout, keeps each bubble's own width and scrolls immediately; it
        /// runs from the constructor before the form is shown, and the Load-time resize rebuilds
        /// the layout at the real size afterwards.
        /// </summary>
        private void RestoreChatHistory()
        {
            // Restore conversation from persistent storage with proper message bubbles
            nextMessageY = 10;
            
            // Clear any existing messages
            messagesPanel.Controls.Clear();
            
            foreach (var message in persistentConversation)
            {
                var bubble = CreateMessageBubble(message);
                bubble.Location = new Point(10, nextMessageY);
                messagesPanel.Controls.Add(bubble);
                nextMessageY += bubble.Height + 10;
            }
            
            // Update panel height and scroll to bottom
            messagesPanel.Height = Math.Max(chatContainer.Height, nextMessageY + 20);
            chatContainer.AutoScrollPosition = new Point(0, messagesPanel.Height - chatContainer.Height);
        }

        /// <summary>
        /// The welcome flag must be cleared before ShowWelcomeMessage is called; otherwise the
        /// guard there would skip the new welcome.
        /// </summary>
        private void ResetChatHistory()
        {
            persistentConversation.Clear();
            hasWelcomeMessage = false;
            messagesPanel.Controls.Clear();
            nextMessageY = 10;

            // Reset component state, but don't forget the parentComponent reference! 🧠
            parentComponent.ResetChat();

            // Add welcome message again
            ShowWelcomeMessage();
        }

        /// <summary>
        /// The flag limits each conversation to one welcome bubble; only ResetChatHistory clears
        /// it.
        /// </summary>
        private void ShowWelcomeMessage()
        {
            if (!hasWelcomeMessage)
            {
                // A blank name falls back to "User" here, which covers an empty FullName that
                // passed the constructor's null fallback.
                var displayName = string.IsNullOrWhiteSpace(userName) ? "User" : userName;
                var welcomeMsg = "Hi " + displayName + "!\n\n" +
                    "Welcome to WOLF - your AI-powered Grasshopper assistant!\n\n" +
                    "I'm here to help you create parametric scripts instantly.\n\n" +
                    "Just describe what you want to build and I'll generate the Grasshopper components for you.\n\n" +
                    "Ready to get started? Type your request below!";
                AddChatMessage("Wolf", welcomeMsg, true);
                hasWelcomeMessage = true;
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order: online-search request, support question, echo, canvas,
        /// mode, then search. Each early exit posts its own reply.
        /// </summary>
        private async void SendPrompt()
        {
            if (string.IsNullOrWhiteSpace(inputBox.Text)) return;

            // The checks below run on the trimmed, lowercased text and match substrings, so "web
            // searches" also counts as an online request.
            var userPrompt = inputBox.Text.Trim();

            // Check if user wants to switch models
            if (userPrompt.ToLower().Contains("search online") ||
                userPrompt.ToLower().Contains("online search") ||
                userPrompt.ToLower().Contains("search the internet") ||
                userPrompt.ToLower().Contains("web search"))
            {

                // This path returns without echoing the prompt; the box is cleared so that the
                // text box's own Enter handler, which runs after the form's, sends nothing again.
                inputBox.Clear();
                AddChatMessage("Wolf", "üåê Online search feature is not yet available in this version. For now, try using Wolf Community mode which provides access to pre-generated scripts from our community database, or describe your parametric design task and we'll create it for you.", true);
                return;
            }

            // The support check that follows uses this lowercased copy.
            var promptLower = userPrompt.ToLower();

            // --- Check for error/troubleshooting keywords ---
            bool isErrorOrProblem =
                    promptLower.Contains("error") ||
                    promptLower.Contains("exception") ||
                    promptLower.Contains("problem") ||
                    promptLower.Contains("issue") ||
                    promptLower.Contains("glitch") ||
                    promptLower.Contains("why") ||
                    promptLower.Contains("does not work") ||
                    promptLower.Contains("doesn't work") ||
                    promptLower.Contains("not working") ||
                    promptLower.Contains("break") ||
                    promptLower.Contains("broken") ||
                    promptLower.Contains("crash") ||
                    promptLower.Contains("fail") ||
                    promptLower.Contains("wrong") ||
                    promptLower.Contains("stopped working") ||
                    promptLower.Contains("won't work") ||
                    promptLower.Contains("doesn‚Äôt work");

            // The reply carries HTML links, hence allowHtml; the prompt itself is not echoed into
            // the chat because the echo comes only after this check.
            if (isErrorOrProblem)
            {
                // Your troubleshooting/customer support notice
                AddChatMessage("Wolf",
                    "It seems you are having an issue. Please contact our <a href='mailto:support@help-site.example'>support team</a> for troubleshooting assistance. <br><br>General support: <a href='mailto:support@help-site.example'>support@help-site.example</a> <br> Linkedin: <a href='https://www.linkedin.com/company/example-company/'>https://www.linkedin.com/company/example-company/</a>",
                    allowHtml: true);

                inputBox.Clear();
                return; // Don't continue to AI or canvas logic
            }

            // The user's text is shown under their name only after it has passed both filters.
            AddChatMessage(userName, userPrompt);
            inputBox.Clear();

            // The canvas check comes before the mode check, so every mode, Alpha Wolf included,
            // needs an open Grasshopper canvas.
            var canvas = Instances.ActiveCanvas;
            if (canvas == null)
            {
                AddChatMessage("Wolf", "‚ùå No active Grasshopper canvas detected.\n\nüí° Please open Grasshopper first, then try again!");
                return;
            }

            // Alpha Wolf stops after this notice; no search runs in that mode.
            if (selectedModel == "Alpha Wolf")
            {
                AddChatMessage("Wolf", "üîú Wolf Community features and Alpha Wolf LLM-powered chatbot capabilities are coming soon!\n\nüìãMeanwhile, I recommend paying attention to the tutorials on this website:\n\nüë§www.help-site.example/login \n\nüéìË™çwww.help-site.example/tutorials");
                return;
            }

            AddChatMessage("Wolf", "Let me think...");

            // "Local Scripts" is accepted too, because it can arrive through the constructor's
            // initialModel while the selector shows the first entry.
            if (selectedModel == "My Library" || selectedModel == "Local Scripts")
            {
                // Use local database search
                string scriptJson;

                // A blank path and a missing file are reported separately so the user knows which
                // setting to check before any search runs.
                if (string.IsNullOrWhiteSpace(parentComponent.LocalScriptsPath))
                {
                    AddChatMessage("Wolf", "‚ùå No local scripts path configured.\n\nüí° Please configure your local scripts path in Wolf Advanced Settings first.");
                    return;
                }

                if (!System.IO.File.Exists(parentComponent.LocalScriptsPath))
                {
                    AddChatMessage("Wolf", "‚ùå Local scripts file not found at: " + parentComponent.LocalScriptsPath + "\n\nüí° Please check your path in Wolf Advanced Settings.");
                    return;
                }

                // The suffixed prompt goes to both searches, while the user's original text is
                // passed on separately to HandleSuccessfulScriptSearch.
                var prompt = userPrompt + " gh";

                // Try keyword search first
                AddChatMessage("System", "üîç Trying keyword search...");
                scriptJson = parentComponent.FindSimilarScript(prompt, keywordPrecision);

                // Both searches report "no match" with the exact string "{}", so this test must
                // stay an exact comparison.
                if (scriptJson == "{}")
                {
                    AddChatMessage("System", "üîÑ Keyword search failed, trying AI semantic search...");
                    // Fall back to AI semantic search
                    scriptJson = await parentComponent.FindSimilarScriptAI(prompt, searchPrecision, keywordPrecision);

                    // If both searches failed, provide helpful feedback
                    if (scriptJson == "{}")
                    {
                        AddChatMessage("Wolf", "‚ùå No matching scripts found for your request.\n\nüí° Try:\n‚Ä¢ Different keywords (e.g., 'louvers' ‚Üí 'sun shading panels')\n‚Ä¢ Simpler parameter descriptions\n‚Ä¢ Check available categories in the WOLF panel");
                        return;
                    }
                }
                else
                {
                    AddChatMessage("System", "‚úÖ Found scripts using keyword search!");
                }
                // Both success paths meet here with JSON from either the keyword search or the
                // semantic search.
                HandleSuccessfulScriptSearch(scriptJson, userPrompt, prompt);
            }
            else if (selectedModel == "Wolf Community")
            {
                AddChatMessage("Wolf", "üåç Wolf Community access coming soon!\n\nüîÑ Meanwhile, using your local library...", true);
                // Wolf Community changes the mode key to My Library for all later prompts, even
                // though the selector still shows the community entry.
                selectedModel = "My Library";

                // Recursively call with local library
                inputBox.Text = userPrompt;
                // Because the key has already changed, the second call takes the local library
                // path, so the recursion goes only one level deep.
                SendPrompt();
            }
        }

        /// <summary>
        /// Search Wolf Community by streaming all scripts from global Hugging Face database with threshold support
        /// </summary>
        /// <param name="prompt">User's search prompt</param>
        /// <param name="threshold">Similarity threshold (0.0-1.0), default 0.3 for API</param>
        /// <returns>JSON string of the best matching script from global community</returns>
        private async Task<string> SearchWolfCommunityGlobal(string prompt, double threshold = 0.3)
        {
            // Reports "no match" with the same "{}" sentinel as the local searches; network
            // failures propagate as NetworkConnectivityException and every other error is logged.
            try
            {
                RhinoApp.WriteLine("Accessing Wolf Community Global Library...");
                
                // Stream the common community scripts file from Hugging Face
                var communityScripts = await StreamGlobalCommunityScriptsFromHuggingFace();

                // A null or empty download is treated as no match rather than as an error.
                if (communityScripts == null || communityScripts.Count == 0)
                {
                    RhinoApp.WriteLine("No global community scripts available");
                    return "{}";
                }

                RhinoApp.WriteLine($"✅ Successfully accessed {communityScripts.Count} live community scripts");

                // Find the best match using smart similarity with threshold
                var bestMatch = FindBestCommunityMatch(prompt, communityScripts, threshold);

                // A null result means no script's score reached the threshold.
                if (bestMatch != null)
                {
                    RhinoApp.WriteLine("Found perfect match in Global Wolf Community!");
                    // Each element is a dynamic JSON object, so serialising it gives back that
                    // script's JSON.
                    return JsonConvert.SerializeObject(bestMatch);
                }
                else
                {
                    RhinoApp.WriteLine("No suitable match found in global community scripts");
                    return "{}";
                }
            }
            catch (NetworkConnectivityException)
            {
                // Re-throw network exceptions for proper handling upstream
                throw;
            }
            catch (Exception ex)
            {
                // Only convert to network exception if it's actually a network problem
                if (NetworkErrorDetector.IsNetworkError(ex) || NetworkErrorDetector.IsFirewallError(ex))
                {
                    // NetworkErrorDetector decides whether a general exception counts as network
                    // or firewall trouble; only those are wrapped, with the original kept as the
                    // inner exception.
                    throw new NetworkConnectivityException("Network error during Wolf Community search", ex);
                }
                
                // Log non-network errors normally
                RhinoApp.WriteLine("Global Wolf Community search error: " + ex.Message);
                // Any other error becomes the "{}" sentinel after logging.
                return "{}";
            }
        }

        /// <summary>
        /// Stream common community scripts file from Wolf Community HuggingFace repository
        /// </summary>
        /// <returns>List of all community scripts from the shared repository</returns>
        private async Task<List<dynamic>> StreamGlobalCommunityScriptsFromHuggingFace()
        {
            // Downloads the whole community JSON file and returns its top-level array. HTTP
            // failures, connection failures and timeouts become NetworkConnectivityException;
            // other errors give an empty list.
            try
            {
                string repoOwner = "example-owner";
                string repoName = "wolf-community-scripts";
                string token = "YOUR_HUGGINGFACE_TOKEN"; // Read-only token for community access
                // The file name's space is written as %20 so the URL stays valid; owner and
                // repository are filled in from the two strings above.
                string fileUrl = ValriVan.Utils.CompatibilityHelper.GetHuggingFaceUrl($"https://huggingface.co/datasets/{repoOwner}/{repoName}/raw/main/Wolf%20community.json");

                // A new client is created for this call and disposed when the using block ends.
                using (var httpClient = new HttpClient())
                {
                    // The token is sent as a bearer Authorization header on the single request.
                    httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "WOLF-Grasshopper-Plugin/1.0");
                    // Requests longer than two minutes are cancelled, which surfaces as the
                    // TaskCanceledException handled below.
                    httpClient.Timeout = TimeSpan.FromMinutes(2);
                    
                    try
                    {
                        var response = await httpClient.GetAsync(fileUrl);

                        if (response.IsSuccessStatusCode)
                        {
                            string jsonContent = await response.Content.ReadAsStringAsync();
                            // Deserialising into List<dynamic> makes each element a JSON object,
                            // so later member access such as script.Description is resolved at run
                            // time.
                            var globalScripts = JsonConvert.DeserializeObject<List<dynamic>>(jsonContent);
                            
                            if (globalScripts != null && globalScripts.Count > 0)
                            {
                                return globalScripts;
                            }
                            else
                            {
                                // A file holding "null" or an empty array gives an empty list,
                                // which the caller treats the same as no match.
                                return new List<dynamic>(); // Return empty list for empty file
                            }
                        }
                        else
                        {
                            // Any non-success status is reported as a connectivity problem,
                            // carrying the status code and reason phrase.
                            throw new NetworkConnectivityException($"HTTP {response.StatusCode}: {response.ReasonPhrase}");
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // Each low-level failure type gets its own message but the same exception
                        // type, so callers need only one catch.
                        throw new NetworkConnectivityException("Unable to connect to Wolf Community servers", httpEx);
                    }
                    catch (TaskCanceledException timeoutEx)
                    {
                        throw new NetworkConnectivityException("Connection to Wolf Community timed out", timeoutEx);
                    }
                    catch (System.Net.Sockets.SocketException socketEx)
                    {
                        throw new NetworkConnectivityException("Network connection blocked or unavailable", socketEx);
                    }
                }
            }
            catch (NetworkConnectivityException)
            {
                // Re-throw network exceptions for proper handling upstream
                throw;
            }
            catch (Exception ex)
            {
                // Only convert to network exception if it's actually a network problem
                if (NetworkErrorDetector.IsNetworkError(ex) || NetworkErrorDetector.IsFirewallError(ex))
                {
                    throw new NetworkConnectivityException("Network connectivity issue detected", ex);
                }
                
                // Log non-network errors normally
                RhinoApp.WriteLine("Non-network error accessing Global Wolf Community: " + ex.Message);
                // Non-network errors, such as malformed JSON, end as an empty list after logging.
                return new List<dynamic>();
            }
        }

        /// <summary>
        /// Find the best matching script from global community with smart similarity scoring
        /// </summary>
        /// <param name="prompt">User's search prompt</param>
        /// <param name="communityScripts">List of global community scripts</param>
        /// <param name="threshold">Similarity threshold for acceptable matches</param>
        /// <returns>Best matching script from global community or null if no good match</returns>
        private dynamic FindBestCommunityMatch(string prompt, List<dynamic> communityScripts, double threshold = 0.3)
        {
            // Scores every script's description against the prompt and keeps the highest score
            // that reaches the threshold; any error is logged and gives null.
            try
            {
                // Extract descriptions from community scripts
                var descriptions = new List<string>();
                foreach (var script in communityScripts)
                {
                    // A missing or null Description becomes an empty string, so that script is
                    // still scored rather than skipped.
                    string desc = script.Description?.ToString() ?? "";
                    descriptions.Add(desc);
                }

                // Because the start is 0 and the comparison is strict, a script scoring 0 can
                // never be picked, even with a threshold of 0.
                double bestScore = 0;
                int bestIndex = -1;

                // Find best match using enhanced similarity
                for (int i = 0; i < descriptions.Count; i++)
                {
                    // Both texts are lowercased so the scoring is case-insensitive; the prompt is
                    // lowercased again on every pass.
                    var description = descriptions[i].ToLower();
                    var promptLower = prompt.ToLower();

                    // Calculate multiple similarity scores
                    double score = CalculateEnhancedScore(promptLower, description);
                    
                    // Ties keep the earlier script. With threshold 0.3 and scores 0.25, 0.4 and
                    // 0.4, the first stays below the threshold and index 1 wins.
                    if (score > bestScore && score >= threshold)
                    {
                        bestScore = score;
                        bestIndex = i;
                    }
                }

                // Return best match if found
                if (bestIndex >= 0)
                {
                    // Logs the winning score and threshold to two decimals, such as Score=0.40,
                    // Threshold=0.30.
                    RhinoApp.WriteLine($"✅ Best community match: Score={bestScore:F2}, Threshold={threshold:F2}");
                    return communityScripts[bestIndex];
                }

                // No script scored above 0 and also reached the threshold.
                return null; // No good match found
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error finding best community match: " + ex.Message);
                return null;
            }
        }
    }
}
