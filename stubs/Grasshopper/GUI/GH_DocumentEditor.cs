// Stand-in for the host's editor window (Grasshopper.GUI.GH_DocumentEditor): one canvas with its document,
// a File menu (new, open, save) and a menu of every registered object to place on the canvas.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    public class GH_DocumentEditor : Form
    {
        private const string FileFilter = "Definition (*.ghx)|*.ghx|All files (*.*)|*.*";

        /// <summary>
        /// Becomes Instances.DocumentEditor, with its canvas as Instances.ActiveCanvas.
        /// </summary>
        public GH_DocumentEditor()
        {
            Text = "Document Editor";
            ClientSize = new System.Drawing.Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;
            Canvas = new GH_Canvas { Dock = DockStyle.Fill, Document = new GH_Document() };

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("New", null, (s, e) => SetDocument(new GH_Document(), null));
            file.DropDownItems.Add("Open...", null, (s, e) => OpenDocument());
            file.DropDownItems.Add("Save...", null, (s, e) => SaveDocument());
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("Exit", null, (s, e) => Close());
            menu.Items.Add(file);

            // Every registered object, by Category > SubCategory.
            foreach (var category in Instances.ComponentServer.ObjectProxies
                .Where(p => p.Exposure != GH_Exposure.hidden).GroupBy(p => p.Desc.Category).OrderBy(g => g.Key))
            {
                var categoryItem = new ToolStripMenuItem(category.Key);
                foreach (var sub in category.GroupBy(p => p.Desc.SubCategory).OrderBy(g => g.Key))
                {
                    var subItem = new ToolStripMenuItem(sub.Key);
                    foreach (var proxy in sub.OrderBy(p => p.Desc.Name))
                        subItem.DropDownItems.Add(proxy.Desc.Name, null, (s, e) => Place(proxy)).ToolTipText = proxy.Desc.Description;
                    categoryItem.DropDownItems.Add(subItem);
                }
                menu.Items.Add(categoryItem);
            }

            Controls.Add(Canvas);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = Canvas;
        }

        public GH_Canvas Canvas { get; }

        /// <summary>
        /// A new instance of the object, at a free spot of the canvas, then a solution and a redraw.
        /// </summary>
        private void Place(IGH_ObjectProxy proxy)
        {
            var obj = proxy.CreateInstance();
            obj.CreateAttributes();
            obj.Attributes.Pivot = Canvas.FreeSpot(obj.Attributes);
            Canvas.Document.AddObject(obj, false);
            Canvas.Document.NewSolution(false);
            Canvas.Refresh();
        }

        private void SetDocument(GH_Document document, string path)
        {
            Canvas.Document = document;
            Text = "Document Editor" + (path == null ? "" : " - " + Path.GetFileName(path));
        }

        private void OpenDocument()
        {
            using (var dialog = new OpenFileDialog { Filter = FileFilter })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The document goes on the canvas before loading, so its objects find it there.
                SetDocument(new GH_Document(), dialog.FileName);
                Canvas.Document.ReadFromFile(dialog.FileName);
                Canvas.Refresh();
            }
        }

        private void SaveDocument()
        {
            using (var dialog = new SaveFileDialog { Filter = FileFilter, FileName = Path.GetFileName(Canvas.Document.FilePath ?? "untitled.ghx") })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Canvas.Document.SaveToFile(dialog.FileName);
                SetDocument(Canvas.Document, dialog.FileName);
            }
        }
    }
}
