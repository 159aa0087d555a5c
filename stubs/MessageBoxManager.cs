// Stand-in for the MessageBoxManager helper that renames the buttons of standard message boxes
// (on Windows it works through a window hook), which is not served here. It is not that code:
// it has only the members the Chainer calls and works with Mono's Windows Forms, where a message
// box is an ordinary Form with Button children and Application.Idle runs inside its modal loop.
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Forms
{
    /// <summary>
    /// While registered, the Yes and No buttons of message boxes opened on the registering thread
    /// read Yes and No, which may be set before or after Register.
    /// </summary>
    public static class MessageBoxManager
    {
        // The captions Mono's message box gives these buttons.
        const string MonoYes = "Yes";
        const string MonoNo = "No";

        static bool registered;
        static Thread owner;

        public static string Yes = MonoYes;
        public static string No = MonoNo;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            owner = Thread.CurrentThread;
            Application.Idle += Relabel;
        }

        public static void Unregister()
        {
            if (!registered) return;
            registered = false;
            Application.Idle -= Relabel;
            owner = null;
        }

        /// <summary>
        /// Renames the Yes and No buttons of the open message boxes that belong to this thread.
        /// A renamed button no longer reads Yes or No, so it is left alone afterwards.
        /// </summary>
        static void Relabel(object sender, EventArgs e)
        {
            // Mono raises Idle on every thread with a message loop; only the registering thread's
            // own forms are touched.
            if (Thread.CurrentThread != owner) return;
            List<Form> forms = new List<Form>();
            foreach (Form form in Application.OpenForms) forms.Add(form);
            foreach (Form form in forms)
            {
                if (form.IsDisposed || form.InvokeRequired) continue;
                if (form.GetType().FullName != "System.Windows.Forms.MessageBox+MessageBoxForm") continue;
                foreach (Control control in form.Controls)
                {
                    Button button = control as Button;
                    if (button == null) continue;
                    if (IsCaption(button.Text, MonoYes)) button.Text = Yes;
                    else if (IsCaption(button.Text, MonoNo)) button.Text = No;
                }
            }
        }

        static bool IsCaption(string text, string caption)
        {
            return text == caption || text == "&" + caption;
        }
    }
}
