/*
 * A Grasshopper component with no inputs and one text output that keeps a contributor record in a
 * JSON file under the roaming application-data folder, at Wolf/user_info.json. Each solve resets
 * the record flag, re-reads that file into the cached record and outputs it as indented JSON, or "{}"
 * when no usable record exists. A modal form edits and validates the record and saves it back to
 * the file. Context-menu entries open the form, delete the file or show the cached values.
 * Document save and load carry the flags and a compact copy of the record, and a static helper
 * lets other code read the same file.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;
using System.Reflection;
using ValriVan.Utils;

namespace ValriVan.Components
{
    public class UserInfoComponent : GH_Component
    {
        #region Fields
        /// <summary>
        /// Last record read from the file or saved from the form; null after a failed load, a
        /// missing file or a clear.
        /// </summary>
        private UserInfo _cachedUserInfo = null;
        /// <summary>
        /// True only when the cached record has a non-blank FullName; this drives the output and
        /// the enabling of the Clear and View menu items.
        /// </summary>
        private bool _hasUserInfo = false;
        /// <summary>
        /// Guards the automatic opening of the form after the component is placed.
        /// </summary>
        private bool _hasShownDialog = false;
        #endregion

        /// <summary>
        /// Runs InitializeUserInfo so the cache is non-null from the start.
        /// </summary>
        public UserInfoComponent()
            : base("User Info", "UserInfo",
                "Manage your contributor information for script sharing",
                "WOLF", "AI Tools")
        {
            // Don't show dialog in constructor
            // User will see the form when the component is added to the document
            InitializeUserInfo();
        }

        /// <summary>
        /// Keeps an existing cache but always resets _hasUserInfo to false; it is called at the start
        /// of Read, SolveInstance and AddedToDocument, so that flag is recomputed by what follows
        /// each call. _hasShownDialog is left alone, so a component read from a document keeps it.
        /// </summary>
        private void InitializeUserInfo()
        {
            // Initialize user info object to prevent null reference errors
            if (_cachedUserInfo == null)
            {
                _cachedUserInfo = new UserInfo();
            }
            _hasUserInfo = false;
        }

        #region Component Data Storage
        /// <summary>
        /// Restores the flags and the cached record from the saved document; initialising first
        /// means any key that is absent keeps the false or empty defaults.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            try
            {
                // Initialize first
                InitializeUserInfo();
                
                if (reader.ItemExists("HasUserInfo"))
                    _hasUserInfo = reader.GetBoolean("HasUserInfo");
                
                if (reader.ItemExists("HasShownDialog"))
                    _hasShownDialog = reader.GetBoolean("HasShownDialog");
                
                if (reader.ItemExists("UserInfoJson"))
                {
                    string json = reader.GetString("UserInfoJson");
                    if (!string.IsNullOrEmpty(json))
                    {
                        try
                        {
                            // A stored JSON text of "null" deserializes to null, which the next
                            // check replaces with an empty record.
                            _cachedUserInfo = JsonConvert.DeserializeObject<UserInfo>(json);
                            // Ensure we have a valid object even if deserialization returns null
                            if (_cachedUserInfo == null)
                                _cachedUserInfo = new UserInfo();
                        }
                        catch (Exception ex)
                        {
                            Rhino.RhinoApp.WriteLine($"Error deserializing user info: {ex.Message}");
                            _cachedUserInfo = new UserInfo();
                        }
                    }
                }
                
                // Both the normal and the error path end in base.Read, so a bad entry here never
                // stops the base component state from loading.
                return base.Read(reader);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Error reading UserInfoComponent: {ex.Message}");
                InitializeUserInfo();
                return base.Read(reader);
            }
        }

        /// <summary>
        /// Stores both flags and a compact JSON copy of the cache; when the cache is null no
        /// UserInfoJson key is written, and Read then keeps the empty record it created.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            try
            {
                writer.SetBoolean("HasUserInfo", _hasUserInfo);
                writer.SetBoolean("HasShownDialog", _hasShownDialog);
                
                if (_cachedUserInfo != null)
                {
                    try
                    {
                        string json = JsonConvert.SerializeObject(_cachedUserInfo);
                        writer.SetString("UserInfoJson", json);
                    }
                    catch (Exception ex)
                    {
                        Rhino.RhinoApp.WriteLine($"Error serializing user info: {ex.Message}");
                    }
                }
                
                return base.Write(writer);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Error writing UserInfoComponent: {ex.Message}");
                return base.Write(writer);
            }
        }
        #endregion

        /// <summary>
        /// Registers nothing, so SolveInstance reads no inputs.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No inputs needed - this is a configuration component
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The single output is index 0, which every SetData call in SolveInstance targets.
            pManager.AddTextParameter("User Info", "U", "Current user information JSON", GH_ParamAccess.item);
        }

        /// <summary>
        /// The file is the source of truth: the record flag is reset and LoadUserInfo overwrites the cache
        /// from disk, so a record restored by Read is replaced, or cleared when the file is
        /// missing.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                // Ensure user info is initialized
                InitializeUserInfo();
                
                // Load user info from storage
                LoadUserInfo();
                
                // Output current user info as JSON
                if (_hasUserInfo && _cachedUserInfo != null)
                {
                    // Indented JSON of all six properties, including both dates.
                    DA.SetData(0, JsonConvert.SerializeObject(_cachedUserInfo, Formatting.Indented));
                }
                else
                {
                    // Reached when the file is missing, unreadable or has a blank FullName.
                    DA.SetData(0, "{}");
                }
            }
            catch (Exception ex)
            {
                // Errors become the output text instead of failing the solve.
                DA.SetData(0, "Error: " + ex.Message);
                Rhino.RhinoApp.WriteLine($"Error in UserInfoComponent.SolveInstance: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle component being added to the document (not just instantiation)
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            // The base call runs first so the component already belongs to the document when the
            // solution is scheduled.
            base.AddedToDocument(document);
            
            try
            {
                // Ensure user info is initialized
                InitializeUserInfo();
                
                // Schedule the dialog to open after the component is fully added to the document
                document.ScheduleSolution(100, doc =>
                {
                    // The callback runs about 100 ms later with the scheduled solution; the flag is
                    // false only for a newly placed component, so the form opens once, and setting
                    // the flag before opening blocks a second open from a later solve.
                    if (!_hasShownDialog)
                    {
                        _hasShownDialog = true;
                        OpenUserInfoForm();
                    }
                });
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Error in AddedToDocument: {ex.Message}");
            }
        }

        /// <summary>
        /// Add context menu items to the component
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            
            // Edit User Info
            ToolStripMenuItem editUserInfoItem = new ToolStripMenuItem("Edit User Info");
            // Menu items are rebuilt each time the menu opens, so their Enabled states use the
            // flag from the latest solve or save.
            editUserInfoItem.Click += (s, e) => OpenUserInfoForm();
            editUserInfoItem.ToolTipText = "Open the user information form to set your contributor details.";
            menu.Items.Add(editUserInfoItem);
            
            // Clear User Info
            ToolStripMenuItem clearUserInfoItem = new ToolStripMenuItem("Clear User Info");
            clearUserInfoItem.Click += (s, e) => ClearUserInfo();
            clearUserInfoItem.ToolTipText = "Clear all saved user information.";
            clearUserInfoItem.Enabled = _hasUserInfo; // Only enabled if user info exists
            menu.Items.Add(clearUserInfoItem);
            
            // View Current Info
            ToolStripMenuItem viewInfoItem = new ToolStripMenuItem("View Current Info");
            viewInfoItem.Click += (s, e) => ViewUserInfo();
            viewInfoItem.ToolTipText = "View your current user information.";
            viewInfoItem.Enabled = _hasUserInfo; // Only enabled if user info exists
            menu.Items.Add(viewInfoItem);
        }

        /// <summary>
        /// Reloads from disk first so the form shows the file contents; a null cache gives an empty
        /// form.
        /// </summary>
        private void OpenUserInfoForm()
        {
            LoadUserInfo(); // Load current info
            var form = new UserInfoForm(_cachedUserInfo);
            // Only an OK result saves; Cancel or closing the window leaves the file and the cache
            // unchanged.
            if (CompatibilityHelper.ShowDialog(form) == DialogResult.OK)
            {
                // ExpireSolution(true) reruns SolveInstance, which reads the just-written file and
                // refreshes the output.
                var userInfo = form.GetUserInfo();
                // An edited record keeps the date it was first created
                if (_cachedUserInfo != null) userInfo.CreatedDate = _cachedUserInfo.CreatedDate;
                SaveUserInfo(userInfo);
                
                // Changes are already saved to user_info.json via SaveUserInfo()
                ExpireSolution(true);
            }
        }
        
        /// <summary>
        /// Clear all saved user information
        /// </summary>
        private void ClearUserInfo()
        {
            // Acts only when the file exists; otherwise nothing happens and no message appears,
            // and after a delete the re-solve outputs "{}".
            try
            {
                string path = GetUserInfoPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                    _cachedUserInfo = null;
                    _hasUserInfo = false;
                    MessageBox.Show("User information cleared successfully.", "User Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                    // Refresh the component to update context menu
                    ExpireSolution(true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error clearing user information: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// View current user information
        /// </summary>
        private void ViewUserInfo()
        {
            // Shows the cached values from the last load or save without re-reading the file;
            // fields saved as null by the form appear as "Not set".
            if (_hasUserInfo && _cachedUserInfo != null)
            {
                string info = $"Full Name: {_cachedUserInfo.FullName ?? "Not set"}\n" +
                             $"Country: {_cachedUserInfo.Country ?? "Not set"}\n" +
                             $"Email: {_cachedUserInfo.Email ?? "Not set"}\n" +
                             $"LinkedIn: {_cachedUserInfo.LinkedInId ?? "Not set"}";
                
                MessageBox.Show(info, "Current User Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Three outcomes: file parsed, file missing, or read or parse failure. For example, a file
        /// whose FullName is "  " leaves a non-null cache but a false flag, so the output is "{}".
        /// </summary>
        private void LoadUserInfo()
        {
            try
            {
                string path = GetUserInfoPath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    _cachedUserInfo = JsonConvert.DeserializeObject<UserInfo>(json);
                    _hasUserInfo = _cachedUserInfo != null && !string.IsNullOrWhiteSpace(_cachedUserInfo.FullName);
                }
                else
                {
                    _cachedUserInfo = null;
                    _hasUserInfo = false;
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Error loading user info: {ex.Message}");
                _cachedUserInfo = null;
                _hasUserInfo = false;
            }
        }

        /// <summary>
        /// Creates the Wolf folder when needed and writes indented JSON; the cache and flag change
        /// only after the write succeeds, and on failure the user sees a message while the old
        /// cache remains.
        /// </summary>
        private void SaveUserInfo(UserInfo userInfo)
        {
            try
            {
                string path = GetUserInfoPath();
                string directory = Path.GetDirectoryName(path);
                
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                string json = JsonConvert.SerializeObject(userInfo, Formatting.Indented);
                File.WriteAllText(path, json);
                
                _cachedUserInfo = userInfo;
                _hasUserInfo = !string.IsNullOrWhiteSpace(userInfo.FullName);
                
                Rhino.RhinoApp.WriteLine("User information saved successfully.");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving user information: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// GetCurrentUserInfo builds this same path separately, so both must change together.
        /// </summary>
        private string GetUserInfoPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string wolfPath = Path.Combine(appData, "Wolf");
            return Path.Combine(wolfPath, "user_info.json");
        }

        /// <summary>
        /// Static method to get current user info for other components
        /// </summary>
        public static UserInfo GetCurrentUserInfo()
        {
            // Returns null when the file is missing, unreadable or holds "null"; unlike
            // LoadUserInfo it does not check FullName, so callers may receive a record with a
            // blank name.
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string wolfPath = Path.Combine(appData, "Wolf");
                string path = Path.Combine(wolfPath, "user_info.json");
                
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    return JsonConvert.DeserializeObject<UserInfo>(json);
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Error getting user info: {ex.Message}");
            }
            
            return null;
        }
        
        #region Component Overrides
        /// <summary>
        /// Grasshopper identifies the component in saved documents by this value, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("2A8F6E4D-9C7B-4F5E-A1D3-8B9C7E6F4A2D"); }
        }

        /// <summary>
        /// The resource name must match the embedded resource's logical name exactly; a null stream
        /// or an exception yields null.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("Wolf.Logo.UserInfo.bmp"))
                    {
                        if (stream != null)
                        {
                            using (var image = new System.Drawing.Bitmap(stream)) return new System.Drawing.Bitmap(image);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine($"Error loading UserInfo icon: {ex.Message}");
                }
                
                // Return default icon if custom one fails to load
                return null;
            }
        }
        #endregion
    }

    #region UserInfo Models
    /// <summary>
    /// Json.NET fills the properties by name, and the dates keep their construction-time defaults
    /// when the JSON lacks them.
    /// </summary>
    [Serializable]
    [JsonObject]
    public class UserInfo
    {
        public string FullName { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public string LinkedInId { get; set; }
        /// <summary>
        /// Set at construction, so every new record, including each one built by GetUserInfo, gets
        /// the current time.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// Parameterless constructor for JSON serialization
        /// </summary>
        public UserInfo()
        {
        }
    }
    #endregion

    #region Forms
    /// <summary>
    /// Modal editor for the four text fields; the caller reads the result through GetUserInfo after
    /// an OK close.
    /// </summary>
    public class UserInfoForm : Form
    {
        private TextBox fullNameTextBox;
        private TextBox countryTextBox;
        private TextBox emailTextBox;
        private TextBox linkedInTextBox;
        private Button okButton;
        private Button cancelButton;
        private Label noteLabel;

        /// <summary>
        /// A null existingInfo leaves every field blank.
        /// </summary>
        public UserInfoForm(UserInfo existingInfo = null)
        {
            InitializeComponent();
            
            if (existingInfo != null)
            {
                LoadExistingInfo(existingInfo);
            }
        }

        /// <summary>
        /// Controls are placed on a running y offset: header at 20, then rows at 60, 95, 130 and
        /// 165, the note at 210 and the buttons at 300; each text box sits 2 px above its label's
        /// row.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "WOLF - User Information";
            this.Size = new Size(500, 400);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            int y = 20;
            int labelWidth = 100;
            int textBoxWidth = 320;

            // Header
            var headerLabel = new Label
            {
                Text = "Contributor Information",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(20, y),
                Size = new Size(300, 25)
            };
            this.Controls.Add(headerLabel);
            y += 40;

            // Full Name
            var fullNameLabel = new Label
            {
                Text = "Full Name: *",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            fullNameTextBox = new TextBox
            {
                Location = new Point(130, y - 2),
                Size = new Size(textBoxWidth, 25)
            };
            this.Controls.AddRange(new Control[] { fullNameLabel, fullNameTextBox });
            y += 35;

            // Country
            var countryLabel = new Label
            {
                Text = "Country:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            countryTextBox = new TextBox
            {
                Location = new Point(130, y - 2),
                Size = new Size(textBoxWidth, 25)
            };
            this.Controls.AddRange(new Control[] { countryLabel, countryTextBox });
            y += 35;

            // Email
            var emailLabel = new Label
            {
                Text = "Email:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            emailTextBox = new TextBox
            {
                Location = new Point(130, y - 2),
                Size = new Size(textBoxWidth, 25)
            };
            this.Controls.AddRange(new Control[] { emailLabel, emailTextBox });
            y += 35;

            // LinkedIn ID
            var linkedInLabel = new Label
            {
                Text = "LinkedIn ID:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            linkedInTextBox = new TextBox
            {
                Location = new Point(130, y - 2),
                Size = new Size(textBoxWidth, 25)
            };
            this.Controls.AddRange(new Control[] { linkedInLabel, linkedInTextBox });
            y += 45;

            // Note label
            noteLabel = new Label
            {
                Text = "This information is used when you contribute your scripts and will be visible to users who use your contributions. " +
                       "You will always remain the owner of your scripts - we're simply creating a community library where designers can discover and learn from each other. " +
                       "Your participation helps make parametric design more accessible for everyone!",
                Location = new Point(20, y),
                Size = new Size(450, 90),
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                ForeColor = Color.FromArgb(100, 100, 100)
            };
            this.Controls.Add(noteLabel);
            y += 90;

            // Buttons
            okButton = new Button
            {
                Text = "Save",
                Location = new Point(280, y),
                Size = new Size(80, 30)
            };
            okButton.Click += OkButton_Click;

            cancelButton = new Button
            {
                Text = "Cancel",
                Location = new Point(370, y),
                Size = new Size(80, 30),
                DialogResult = DialogResult.Cancel
            };

            this.Controls.AddRange(new Control[] { okButton, cancelButton });
        }

        /// <summary>
        /// Null properties become empty text so the boxes never hold null.
        /// </summary>
        private void LoadExistingInfo(UserInfo info)
        {
            fullNameTextBox.Text = info.FullName ?? "";
            countryTextBox.Text = info.Country ?? "";
            emailTextBox.Text = info.Email ?? "";
            linkedInTextBox.Text = info.LinkedInId ?? "";
        }

        /// <summary>
        /// Closes the form with OK only once every check has passed; a failed check leaves it open
        /// for correction.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(fullNameTextBox.Text))
            {
                MessageBox.Show("Full Name is required.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                fullNameTextBox.Focus();
                return;
            }

            // Validate email format if provided
            if (!string.IsNullOrWhiteSpace(emailTextBox.Text) && !IsValidEmail(emailTextBox.Text))
            {
                MessageBox.Show("Please enter a valid email address.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                emailTextBox.Focus();
                return;
            }

            // Note: LinkedIn ID and other fields are optional and can be left empty
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Accepts only input that MailAddress parses to exactly the same address text.
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims every field and turns blank optional fields into null; FullName is only trimmed,
        /// since validation has already required it. The record is new, so CreatedDate and
        /// LastUpdated both carry the time of this call.
        /// </summary>
        public UserInfo GetUserInfo()
        {
            return new UserInfo
            {
                FullName = fullNameTextBox.Text.Trim(),
                Country = string.IsNullOrWhiteSpace(countryTextBox.Text) ? null : countryTextBox.Text.Trim(),
                Email = string.IsNullOrWhiteSpace(emailTextBox.Text) ? null : emailTextBox.Text.Trim(),
                LinkedInId = string.IsNullOrWhiteSpace(linkedInTextBox.Text) ? null : linkedInTextBox.Text.Trim(),
                LastUpdated = DateTime.Now
            };
        }
    }
    #endregion

    #region Database Models
    public class PluginDatabaseEntry
    {
        public string Guid { get; set; }
        public string PluginName { get; set; }
    }
    #endregion
}
