/*
 * Turns a text prompt into a chatbot reply without blocking the canvas. The first solve reads the
 * prompt and starts ChatBotForm.StartChatBot on a thread-pool task, and later solves poll that
 * task until it finishes. The integer state field carries the component between these two phases,
 * and the task and prompt fields keep the work alive between solves. A finished task either writes
 * its string to the single output or, if it threw, raises a warning. Both paths reset state to 0
 * for the next prompt. A companion attributes class draws the component at a fixed size.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;

using Wolf.Management;

namespace ValriVan.Components
{
    /// <summary>
    /// WolfGH Component that asks a chatbot for an answer to a prompt
    /// </summary>
    public class ChatBotComponent : GH_Component
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ChatBotComponent()
          : base("ChatBot", "ChatBot",
                  "Chatbot Popup In Wolf",
                  "Wolf", "Actions")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Prompt", "P", "Prompt for that you want answer", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("GPT Answer", "G", "ChatGPT Answer", GH_ParamAccess.item);
        }

        protected override void BeforeSolveInstance()
        {
            // Runs before every solution, so each solve starts with a new ChatBotForm instance
            // rather than one kept across solves.
            _chat = new ChatBotForm();
            base.BeforeSolveInstance();
        }

        ChatBotForm _chat;
        ChatBot _bot = new ChatBot();

        System.Threading.Tasks.Task<string>? _solutionTask = null;
        /// <summary>
        /// 0 means idle and waiting for a prompt; 1 means a task is in flight and each solve polls
        /// it.
        /// </summary>
        int state = 0;
        string _prompt;
        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            switch (state)
            {
                case 0:
                    // With no prompt the component stays in state 0 and outputs nothing.
                    if (!DA.GetData(0, ref _prompt)) { return; }
                    state = 1;
                    // Running off the UI thread keeps the canvas responsive; nothing is written to
                    // the output on this pass, and the result is collected in state 1.
                    _solutionTask = Task.Run(() => _chat.StartChatBot(_prompt));
                    OnPingDocument()?.ScheduleSolution(1, doc => ExpireSolution(false));
                    break;

                case 1:

                    // A null task in state 1 is handled like an unfinished one, so polling
                    // continues.
                    if (_solutionTask == null || !_solutionTask.IsCompleted)
                    {
                        // even if the task is not complete, we need to tell GH to update the component instance
                        OnPingDocument()?.ScheduleSolution(1, doc => ExpireSolution(false));
                    }
                    else
                    {
                        // Exception is set only for a faulted task, and reading Result would then
                        // rethrow, so this branch returns before reaching it.
                        if (_solutionTask.Exception != null)
                        {
                            Instances.RedrawCanvas();
                            Instances.ActiveCanvas.Document.ScheduleSolution(1);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The task faulted");
                            state = 0;
                            return;
                        }

                        DA.SetData(0, _solutionTask.Result);
                        state = 0;
                    }

                    break;
            }

        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("86707401-59b5-4cb6-934a-e8a9027da542");
    }
    public class ChatBotPopupAttributes : GH_ComponentAttributes
    {
        public ChatBotPopupAttributes(ChatBotPopupComponent owner) : base(owner) { }

        protected override void Layout()
        {
            base.Layout();

            // Keeps the position base.Layout computed but forces the box to 120 by 40, whatever
            // the parameter count.
            Bounds = new System.Drawing.RectangleF(Bounds.X, Bounds.Y, 120, 40);
        }

        protected override void Render(Grasshopper.GUI.Canvas.GH_Canvas canvas, System.Drawing.Graphics graphics, Grasshopper.GUI.Canvas.GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
        }
    }
}
