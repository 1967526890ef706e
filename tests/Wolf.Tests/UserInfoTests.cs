/*
 * Checks the user-info component in a fresh editor. Placing it opens the form, the saved record
 * becomes both the file and the output, a reloaded document restores the record without reopening
 * the form, and the menu views and clears the record. Dialogs are answered by Host.Answer timers
 * registered before the action that opens them, because the forms are modal.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using ValriVan.Components;
using Xunit;

namespace Wolf.Tests
{
    public class UserInfoTests
    {
        private static readonly string UserInfoFile = Path.Combine(Host.AppData, "Wolf", "user_info.json");

        public UserInfoTests()
        {
            Host.NewEditor();
            // Deletes any saved record, so the record checked below comes only from this test.
            File.Delete(UserInfoFile);
        }

        private static void ClickMenu(IGH_DocumentObject obj, string text)
        {
            var menu = new ContextMenuStrip();
            obj.AppendMenuItems(menu);
            // Single fails the test if the menu lacks the item or holds it twice.
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text).PerformClick();
        }

        [Fact]
        public void PlacingOpensTheFormWhoseSaveIsTheOutputUntilCleared()
        {
            Host.Answer<UserInfoForm>(form =>
            {
                // A failed check keeps the form open for the correction
                ((TextBox)Host.Get(form, "fullNameTextBox")).Text = "Ada Lovelace";
                ((TextBox)Host.Get(form, "emailTextBox")).Text = "ada-at-example";
                // Registered before the click, so the invalid-email message box gets closed. The
                // second Answer then catches the form still open, with the name kept, and only the
                // email changes.
                Host.CloseMessageBox();
                ((Button)Host.Get(form, "okButton")).PerformClick();
                Host.Answer<UserInfoForm>(corrected =>
                {
                    ((TextBox)Host.Get(corrected, "emailTextBox")).Text = "ada@mail.example";
                    ((Button)Host.Get(corrected, "okButton")).PerformClick();
                });
            });
            var info = Host.Place(new UserInfoComponent());
            // The file appears once Save succeeds. The extra pump lets the solution update the
            // output before it is read.
            Assert.True(Host.Pump(3000, () => File.Exists(UserInfoFile)));
            Host.Pump(100);
            Assert.Contains("\"FullName\": \"Ada Lovelace\"", Host.Output(info));
            Assert.Equal("ada@mail.example", UserInfoComponent.GetCurrentUserInfo().Email);

            // A saved document keeps the flags and the record
            var chunk = new GH_IO.Serialization.GH_Chunk("UserInfo");
            info.Write(chunk);
            var reloaded = new UserInfoComponent();
            reloaded.Read(chunk);
            Assert.Equal(true, Host.Get(reloaded, "_hasUserInfo"));
            Assert.Equal("Ada Lovelace", ((UserInfo)Host.Get(reloaded, "_cachedUserInfo")).FullName);
            var reopened = false;
            // The answer is disposed once the pump ends. reopened stays false only if placing the
            // restored component opened no form within that time.
            using (Host.Answer<UserInfoForm>(form => { reopened = true; form.Close(); }))
            {
                Host.Place(reloaded, 300, 300);
                Host.Pump(500);
            }
            Assert.False(reopened);

            // Each menu item shows a message box, so a closer is registered before each click.
            Host.CloseMessageBox();
            ClickMenu(info, "View Current Info");
            Host.CloseMessageBox();
            ClickMenu(info, "Clear User Info");
            Assert.False(File.Exists(UserInfoFile));
            // Clearing deletes the file, resets the output to "{}" and leaves no current record.
            Assert.Equal("{}", Host.Output(info));
            Assert.Null(UserInfoComponent.GetCurrentUserInfo());
        }
    }
}
