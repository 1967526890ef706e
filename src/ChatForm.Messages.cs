/*
 * Renders chat messages as bubbles in the form's scrolling message panel and keeps their text in a
 * static conversation list that all ChatForm instances share. AddChatMessage stores each message
 * first, then asks CreateMessageBubble for a control, stacks it at nextMessageY, grows
 * messagesPanel and scrolls chatContainer to the bottom. Bot and System messages sit on the left
 * beside an avatar drawn from an embedded logo; other messages are right-aligned. RoundedPanel
 * gives each bubble its rounded outline by painting and clipping to the same path.
 * ClearPersistentHistory resets the shared list and the welcome flag.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ValriVan.Components
{
    public partial class ChatForm : Form
    {
        // Conversation persistence
        private static List<ChatMessage> persistentConversation = new List<ChatMessage>();
        /// <summary>
        /// Static like the conversation list, so it is shared by every form; ClearPersistentHistory
        /// is what sets it back to false.
        /// </summary>
        private static bool hasWelcomeMessage = false;

        /// <summary>
        /// Holds the three sections of a structured script description that
        /// AnalyzeExistingScriptAsync prints; when parsing returns null, that method shows the raw
        /// description instead.
        /// </summary>
        private class ParsedDescription
        {
            public string WhatItDoes { get; set; }
            public string Inputs { get; set; }
            public string Outputs { get; set; }
        }

        /// <summary>
        /// A panel with rounded corners: each paint fills a rounded path with BackColor and sets
        /// the control's Region to the same shape, so the square corners are clipped away and show
        /// the parent behind them.
        /// </summary>
        public class RoundedPanel : Panel
        {
            public int CornerRadius { get; set; } = 10;

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                // A radius of zero or less leaves the panel as a plain rectangle and keeps
                // whatever Region it had.
                if (CornerRadius > 0)
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    using (GraphicsPath path = GetRoundedRectPath(ClientRectangle, CornerRadius))
                    {
                        using (SolidBrush brush = new SolidBrush(this.BackColor))
                        {
                            g.FillPath(brush, path);
                        }
                    }

                    // A new Region is assigned on every paint, and the previous one is disposed
                    // only after the swap, so no Region is freed while still in use.
                    var oldRegion = this.Region;
                    using (GraphicsPath regionPath = GetRoundedRectPath(ClientRectangle, CornerRadius))
                    {
                        this.Region = new Region(regionPath);
                    }
                    oldRegion?.Dispose();
                }
            }

            private GraphicsPath GetRoundedRectPath(Rectangle rect, int radius)
            {
                GraphicsPath path = new GraphicsPath();
                // Clamps the radius to half the shorter side so opposite arcs meet instead of
                // overlapping. For example, radius 15 on a 100×20 rectangle becomes min(15,
                // min(50, 10)) = 10.
                radius = Math.Min(radius, Math.Min(rect.Width / 2, rect.Height / 2));

                // Arcs run clockwise from the top-left corner (180°, 270°, 0°, 90°), each sweeping
                // 90°; CloseFigure joins them with straight edges.
                path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
                path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
                path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();

                return path;
            }
        }

        /// <summary>
        /// A sender of "Wolf" or "System" counts as a bot message; any other name is drawn as a
        /// user message.
        /// </summary>
        private void AddChatMessage(string sender, string message) => AddChatMessage(sender, message, sender == "Wolf" || sender == "System");

        private void AddChatMessage(string sender, string message, bool isFromWolf = true, bool allowHtml = false)
        {
            // HTML replies are shown as readable text: line breaks kept, each link as its text and address
            if (allowHtml && message != null)
            {
                // Order matters: breaks and links are rewritten before the catch-all tag strip, or
                // the link addresses would be lost. For example, "<a href='docs'>Help</a>" becomes
                // "Help (docs)", a link whose text equals its address keeps just the address, and
                // a "mailto:" prefix is dropped.
                message = Regex.Replace(message, @"<br\s*/?>\s*", "\n", RegexOptions.IgnoreCase);
                message = Regex.Replace(message, @"<a\s+href='(?:mailto:)?([^']*)'>([^<]*)</a>", m => m.Groups[2].Value == m.Groups[1].Value ? m.Groups[1].Value : $"{m.Groups[2].Value} ({m.Groups[1].Value})", RegexOptions.IgnoreCase);
                message = Regex.Replace(message, "<[^>]+>", "");
            }

            // Validate parameters to prevent null reference issues
            if (string.IsNullOrWhiteSpace(sender))
                sender = isFromWolf ? "Wolf" : "User";
            // Blank text, including HTML that reduced to nothing, is shown as a placeholder so the
            // bubble never has an empty label.
            if (string.IsNullOrWhiteSpace(message))
                message = "[Empty message]";
                
            // Create and store the message
            var chatMessage = new ChatMessage 
            { 
                Sender = sender, 
                Message = message, 
                IsFromWolf = isFromWolf, 
                Timestamp = DateTime.Now 
            };
            
            // The message enters the static history before any control is built, so it is kept
            // even if building the bubble throws.
            persistentConversation.Add(chatMessage);

            // Create message bubble
            var messageBubble = CreateMessageBubble(chatMessage);
            messageBubble.Width = messagesPanel.Width - 40;
            messageBubble.Location = new Point(10, nextMessageY);

            messagesPanel.Controls.Add(messageBubble);
            // Bubbles stack with a 10-pixel gap; nextMessageY is the running bottom edge that the
            // next message starts from.
            nextMessageY += messageBubble.Height + 10;

            // Adjust panel height and scroll position
            messagesPanel.Height = Math.Max(chatContainer.Height, nextMessageY + 20);
            
            // Auto-scroll to bottom
            BeginInvoke(new Action(() => {
                // Queued with BeginInvoke so it runs after this call returns, once the grown panel
                // height is in place.
                chatContainer.AutoScrollPosition = new Point(0, messagesPanel.Height - chatContainer.Height);
            }));
        }

        /// <summary>
        /// Builds one message as a transparent full-width container holding an optional avatar and
        /// a RoundedPanel. The container's height starts at 0 and is set only after the bubble has
        /// been laid out.
        /// </summary>
        private Control CreateMessageBubble(ChatMessage message)
        {
            var containerPanel = new Panel
            {
                Width = Math.Max(messagesPanel.Width - 40, 300),
                Height = 0,
                BackColor = Color.Transparent,
            };

            // Bubbles are capped at 80% of the container width, with no cap on height. For
            // example, a 500-pixel container gives 400, and the text width below becomes 400 − 18
            // − 18 − 10 = 354.
            var messagePanel = new RoundedPanel
            {
                AutoSize = true,
                MaximumSize = new Size((int)(containerPanel.Width * 0.8), 0),
                Padding = new Padding(18, 15, 18, 15),
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                CornerRadius = 15,
            };

            // Calculate max width for text wrapping (accounting for padding)
            int maxTextWidth = messagePanel.MaximumSize.Width - messagePanel.Padding.Left - messagePanel.Padding.Right - 10;

            var messageLabel = new Label
            {
                Text = message.Message,
                AutoSize = true,
                MaximumSize = new Size(maxTextWidth, 0),
                Font = new Font("Segoe UI", 9.0f),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(33, 37, 41),
                Location = new Point(5, 5),
                Cursor = Cursors.IBeam,
                Padding = new Padding(5)
            };
            // The wrapped height, which Mono's auto-size does not give a label under MaximumSize
            messageLabel.MinimumSize = new Size(0, messageLabel.GetPreferredSize(new Size(maxTextWidth, 0)).Height);

            var contextMenu = new ContextMenuStrip();
            var copyMenuItem = new ToolStripMenuItem("Copy");
            // Copies the label's text, which is the message after any HTML was stripped.
            copyMenuItem.Click += (s, e) => Clipboard.SetText(messageLabel.Text);
            contextMenu.Items.Add(copyMenuItem);
            messageLabel.ContextMenuStrip = contextMenu;

            var timestampLabel = new Label
            {
                Text = message.Timestamp.ToString("HH:mm"),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.0f),
                ForeColor = Color.FromArgb(120, 120, 120),
                BackColor = Color.Transparent,
                Padding = new Padding(5, 2, 5, 2)
            };

            messagePanel.Controls.Add(messageLabel);

            // Bot messages are white and left-aligned beside an avatar; user messages are
            // grey-filled and right-aligned.
            if (message.IsFromWolf)
            {
                messagePanel.BackColor = Color.White;
                messageLabel.ForeColor = Color.FromArgb(33, 37, 41);
                
                // Different handling for system messages vs. regular Wolf messages
                if (message.Sender == "System")
                {
                    var senderLabel = new Label
                    {
                        Text = "System",
                        Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(108, 117, 125),
                        AutoSize = true,
                        Location = new Point(5, 5),
                        BackColor = Color.Transparent,
                        Padding = new Padding(5, 2, 5, 2)
                    };
                    
                    messagePanel.Controls.Add(senderLabel);
                    // Moves the text to y = 25 so it sits below the bold "System" label at y = 5.
                    messageLabel.Location = new Point(5, 25);
                    // Placed after the label's location and minimum height are final, since Bottom
                    // is read from them.
                    timestampLabel.Location = new Point(5, messageLabel.Bottom + 8);
                }
                else
                {
                    // Regular Wolf message positioning
                    timestampLabel.Location = new Point(5, messageLabel.Bottom + 8);
                }
                
                messagePanel.Controls.Add(timestampLabel);

                // Create a panel for the avatar/logo
                var avatarPanel = new Panel
                {
                    Size = new Size(32, 32),
                    Location = new Point(5, 5),
                    BackColor = Color.Transparent
                };
                
                // Try to load the actual Wolf logo from resources
                try 
                {
                    var logoBitmap = LoadWolfBitmap();
                    if (logoBitmap != null)
                    {
                        var picBox = new PictureBox
                        {
                            Size = new Size(32, 32),
                            Location = new Point(0, 0),
                            Image = ResizeBitmap(logoBitmap, 32, 32),
                            SizeMode = PictureBoxSizeMode.StretchImage,
                            BackColor = Color.Transparent
                        };
                        avatarPanel.Controls.Add(picBox);
                        // ResizeBitmap returns its input when scaling fails, so the loaded bitmap
                        // is disposed only when a separate resized copy went into the PictureBox.
                        if (picBox.Image != logoBitmap) logoBitmap.Dispose();
                    }
                    else
                    {
                        // Fallback if the logo can't be loaded
                        var avatarLabel = new Label
                        {
                            Text = "W",
                            Font = new Font("Segoe UI", 14.0f, FontStyle.Bold),
                            Size = new Size(32, 32),
                            Location = new Point(0, 0),
                            BackColor = Color.FromArgb(108, 117, 125),
                            ForeColor = Color.White,
                            TextAlign = ContentAlignment.MiddleCenter
                        };
                        avatarPanel.Controls.Add(avatarLabel);
                    }
                }
                catch
                {
                    // Fallback if there's any error loading the logo
                    var avatarLabel = new Label
                    {
                        Text = "W",
                        Font = new Font("Segoe UI", 14.0f, FontStyle.Bold),
                        Size = new Size(32, 32),
                        Location = new Point(0, 0),
                        BackColor = Color.FromArgb(108, 117, 125),
                        ForeColor = Color.White,
                        TextAlign = ContentAlignment.MiddleCenter
                    };
                    avatarPanel.Controls.Add(avatarLabel);
                }
                
                containerPanel.Controls.Add(avatarPanel);
                // x = 42 leaves room for the 32-pixel avatar at x = 5, plus a small gap.
                messagePanel.Location = new Point(42, 5);
            }
            else
            {
                // Alpha 204 of 255 makes the user bubble about 80% opaque.
                messagePanel.BackColor = Color.FromArgb(204, 108, 117, 125);
                messageLabel.ForeColor = Color.White;
                
                timestampLabel.ForeColor = Color.FromArgb(220, 220, 220);
                timestampLabel.TextAlign = ContentAlignment.MiddleRight;
                
                timestampLabel.Location = new Point(5, messageLabel.Bottom + 8);
                
                messagePanel.Controls.Add(timestampLabel);

                // Layout must run first so PreferredSize reflects the wrapped text. For example, a
                // 500-pixel container and a 200-pixel bubble give x = 280; the floor of 50 keeps
                // very wide bubbles from starting at the left edge.
                messagePanel.PerformLayout();
                int panelX = containerPanel.Width - messagePanel.PreferredSize.Width - 20;
                messagePanel.Location = new Point(Math.Max(panelX, 50), 5);
            }

            containerPanel.Controls.Add(messagePanel);
            
            // Ensure messagePanel is laid out before setting container height
            messagePanel.PerformLayout();
            // The container's height follows the laid-out bubble plus a 15-pixel bottom margin;
            // AddChatMessage then uses this height for stacking.
            containerPanel.Height = messagePanel.Bottom + 15;

            return containerPanel;
        }
        
        /// <summary>
        /// Returns a copy of the embedded logo, or null when the resource is missing or unreadable.
        /// The copy is made because GDI+ needs the source stream kept open for a bitmap loaded from
        /// it, and this stream is closed on return.
        /// </summary>
        private Bitmap LoadWolfBitmap()
        {
            try
            {
                // Get the executing assembly
                var assembly = Assembly.GetExecutingAssembly();
                
                // Find the embedded resource with the right name
                using (var stream = assembly.GetManifestResourceStream("Wolf.Logo.WOLF.bmp"))
                {
                    if (stream != null)
                    {
                        using (var image = new Bitmap(stream)) return new Bitmap(image);
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Draws the image scaled into a new bitmap of the given size; on any error it returns the
        /// original bitmap, which callers detect by comparing references.
        /// </summary>
        private Bitmap ResizeBitmap(Bitmap originalBitmap, int width, int height)
        {
            try
            {
                // Create a new bitmap with the target size
                var resizedBitmap = new Bitmap(width, height);
                
                // Use high-quality scaling
                using (var graphics = Graphics.FromImage(resizedBitmap))
                {
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    
                    // Draw the original image resized to fit
                    graphics.DrawImage(originalBitmap, 0, 0, width, height);
                }
                
                return resizedBitmap;
            }
            catch (Exception)
            {
                return originalBitmap;
            }
        }

        /// <summary>
        /// One entry of the static conversation history, holding the text as it was shown after
        /// HTML handling.
        /// </summary>
        private class ChatMessage
        {
            public string Sender { get; set; }
            public string Message { get; set; }
            public bool IsFromWolf { get; set; }
            public DateTime Timestamp { get; set; }
        }

        // Static method to clear conversation history
        public static void ClearPersistentHistory()
        {
            // Only the shared list and the welcome flag are reset; bubbles already on a form stay
            // until that form rebuilds its panel.
            persistentConversation.Clear();
            hasWelcomeMessage = false;
        }

        /// <summary>
        /// Disposes the form's icon before the base Form disposal, on the disposing path only.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose of the form icon
                if (this.Icon != null)
                {
                    this.Icon.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
