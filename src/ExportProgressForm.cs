/*
 * Shows a fixed-size, topmost dialog with a status line and a moving marquee bar while a job runs,
 * then switches it to a success or error report. UpdateStatus, ShowSuccess and ShowError each hop
 * onto the form's UI thread when called from another thread, so a worker thread can drive the
 * dialog. The _exportComplete flag gates closing: it is set only by ShowSuccess or ShowError, and
 * until then the FormClosing handler cancels every close attempt. After success a timer closes the
 * form after 3 seconds. After an error it stays open until the user clicks Close. The logo comes
 * from an embedded resource, with a text label or a blank space when that fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValriVan.Components
{
    /// <summary>
    /// Simple progress bar dialog for script export operations
    /// </summary>
    public class ExportProgressForm : Form
    {
        private Label statusLabel;
        private ProgressBar progressBar;
        private PictureBox wolfIcon;
        private Button closeButton;
        /// <summary>
        /// Stays false until ShowSuccess or ShowError runs, and the FormClosing handler reads it to
        /// decide whether to cancel.
        /// </summary>
        private bool _exportComplete = false;
        
        public ExportProgressForm()
        {
            InitializeProgressUI();
        }
        
        private void InitializeProgressUI()
        {
            // Clean form
            this.Text = "WOLF - Exporting Script";
            this.Size = new Size(450, 250);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.BackColor = Color.FromArgb(248, 249, 250);
            
            // WOLF Icon
            wolfIcon = new PictureBox
            {
                Location = new Point(20, 20),
                Size = new Size(64, 64),
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent
            };
            
            // Load WOLF icon
            try
            {
                var wolfBitmap = LoadWolfBitmap();
                if (wolfBitmap != null)
                {
                    // ResizeBitmap draws into a new 64x64 bitmap; if drawing fails it returns the
                    // loaded bitmap itself, which StretchImage then scales to the box.
                    wolfIcon.Image = ResizeBitmap(wolfBitmap, 64, 64);
                }
                else
                {
                    // Fallback to text logo
                    wolfIcon.Hide();
                    // The text logo sits at x 20 with width 80, ending at x 100 where the status
                    // label begins.
                    var fallbackLabel = new Label
                    {
                        Text = "WOLF",
                        Font = new Font("Segoe UI", 16, FontStyle.Bold),
                        Location = new Point(20, 35),
                        Size = new Size(80, 30),
                        ForeColor = Color.FromArgb(52, 58, 64),
                        TextAlign = ContentAlignment.MiddleCenter
                    };
                    this.Controls.Add(fallbackLabel);
                }
            }
            catch
            {
                // Any exception while loading or resizing hides the icon without adding the text
                // fallback, so that area is left blank.
                wolfIcon.Hide();
            }
            
            // Status label
            statusLabel = new Label
            {
                Text = "Preparing export...",
                Location = new Point(100, 30),
                Size = new Size(320, 60),
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.FromArgb(33, 37, 41),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false
            };
            
            // Progress bar
            progressBar = new ProgressBar
            {
                Location = new Point(100, 100),
                Size = new Size(320, 25),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 50
            };
            
            // Close button
            closeButton = new Button
            {
                Text = "Close",
                Location = new Point(350, 150),
                Size = new Size(80, 30),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9),
                Visible = false // Hide until export is complete
            };
            closeButton.FlatAppearance.BorderSize = 0;
            // Close still passes through FormClosing, but the button only becomes visible after
            // the flag is set, so this close goes through.
            closeButton.Click += (s, e) => this.Close();
            
            // Neither the window's close box nor a programmatic Close can dismiss the form until
            // ShowSuccess or ShowError has been called.
            this.FormClosing += (s, e) => {
                if (!_exportComplete)
                {
                    e.Cancel = true; // Prevent closing until export is done
                }
            };
            
            this.Controls.Add(wolfIcon);
            this.Controls.Add(statusLabel);
            this.Controls.Add(progressBar);
            this.Controls.Add(closeButton);
        }
        
        public void UpdateStatus(string message)
        {
            // InvokeRequired is true when the caller is not on the thread that created the form's
            // handle. Invoke reruns this same method on that thread and blocks the caller until it
            // finishes.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(UpdateStatus), message);
                return;
            }
            
            statusLabel.Text = message;
        }
        
        public void ShowSuccess(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(ShowSuccess), message);
                return;
            }
            
            // A marquee bar animates regardless of Value, so the style must change before the bar
            // can show as full; 100 is the default Maximum.
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Value = 100;
            statusLabel.Text = message;
            statusLabel.ForeColor = Color.FromArgb(40, 167, 69);
            
            // Setting the flag before the timer starts keeps the timer's Close from being
            // cancelled.
            _exportComplete = true;
            closeButton.Visible = true;
            
            // Auto-close after 3 seconds
            var timer = new System.Windows.Forms.Timer { Interval = 3000 };
            timer.Tick += (s, e) => 
            {
                // Stopping first makes Tick act only once, so Close is called a single time.
                timer.Stop();
                this.Close();
            };
            timer.Start();
        }
        
        public void ShowError(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(ShowError), message);
                return;
            }
            
            // There is no timer on the error path. The label is made 80 pixels tall to fit a
            // longer message.
            progressBar.Hide();
            statusLabel.Text = message;
            statusLabel.ForeColor = Color.FromArgb(220, 53, 69);
            statusLabel.Size = new Size(320, 80);
            
            _exportComplete = true;
            closeButton.Visible = true;
        }
        
        private Bitmap LoadWolfBitmap()
        {
            try
            {
                // Load from embedded resources using reflection
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The name must match the manifest resource name exactly. A missing resource gives
                // a null stream, and the method then returns null.
                using (var stream = assembly.GetManifestResourceStream("Wolf.Logo.WOLF.bmp"))
                {
                    if (stream != null)
                    {
                        // A Bitmap built from a stream needs that stream to stay open. Copying it
                        // into a new Bitmap lets both the stream and the first image be disposed
                        // here.
                        using (var image = new Bitmap(stream)) return new Bitmap(image);
                    }
                }
            }
            catch (Exception)
            {
                // Resource not available, will fall back to text logo
            }
            
            return null;
        }
        
        private Bitmap ResizeBitmap(Bitmap originalBitmap, int width, int height)
        {
            try
            {
                var resizedBitmap = new Bitmap(width, height);
                using (var graphics = System.Drawing.Graphics.FromImage(resizedBitmap))
                {
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    // The whole source is stretched to width by height, ignoring its aspect ratio.
                    graphics.DrawImage(originalBitmap, 0, 0, width, height);
                }
                return resizedBitmap;
            }
            catch (Exception)
            {
                // On failure the caller receives the same bitmap object it passed in, not a 64x64
                // copy.
                return originalBitmap; // Return original if resize fails
            }
        }
    } // End ExportProgressForm class
} // End ValriVan.Components namespace
