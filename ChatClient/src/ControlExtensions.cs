using System;
using System.Windows.Forms;

namespace ChatClient
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the action on the control's UI thread: through Invoke when called from another
        /// thread, directly otherwise.
        /// </summary>
        public static void InvokeIfRequired(this Control control, Action action)
        {
            // Mono answers InvokeRequired with false for a control whose handle is not made yet
            // (a list on a tab not shown yet), so the question goes to the nearest parent that
            // has one, as .NET does.
            Control target = control;
            while (!target.IsHandleCreated && target.Parent != null)
                target = target.Parent;
            if (target.InvokeRequired)
                target.Invoke(action);
            else
                action();
        }
    }
}
