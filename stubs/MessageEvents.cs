// Stand-in for the NetMatters MessageEvents helper (a hidden window that reports chosen window
// messages, such as WM_SETTINGCHANGE broadcasts, as an event), which is not served here. It is
// not that code: it has only the members the Chainer calls, written for this project.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace NetMatters
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; }
    }

    /// <summary>
    /// Raises MessageReceived for each watched message that reaches a hidden top-level window.
    /// The window lives on its own background STA thread with its own message loop, started by
    /// the first WatchMessage, so the event is raised on that thread, not the caller's.
    /// </summary>
    public static class MessageEvents
    {
        static readonly object sync = new object();
        // Replaced, never changed, so the window thread reads it without the lock.
        static volatile HashSet<int> watched = new HashSet<int>();
        static Thread thread;
        static WatchWindow window;

        public static event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Adds a message to those reported. The first call starts the window and returns once its
        /// handle exists. Where no window can be made (no display), nothing is reported.
        /// </summary>
        public static void WatchMessage(int message)
        {
            lock (sync)
            {
                watched = new HashSet<int>(watched) { message };
                if (thread != null) return;
                using (ManualResetEvent ready = new ManualResetEvent(false))
                {
                    thread = new Thread(() => RunWindow(ready));
                    thread.Name = "MessageEvents window";
                    thread.IsBackground = true;
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.WaitOne();
                }
            }
        }

        static void RunWindow(ManualResetEvent ready)
        {
            try
            {
                window = new WatchWindow();
                window.CreateHandle(new CreateParams { Caption = "MessageEvents" });
            }
            catch (Exception e)
            {
                window = null;
                Console.Error.WriteLine("MessageEvents: no window for watching messages: " + e.Message);
                return;
            }
            finally
            {
                ready.Set();
            }
            Application.Run();
            GC.KeepAlive(window);
        }

        sealed class WatchWindow : NativeWindow
        {
            protected override void WndProc(ref Message m)
            {
                if (watched.Contains(m.Msg))
                {
                    EventHandler<MessageReceivedEventArgs> handler = MessageReceived;
                    if (handler != null)
                    {
                        // A failing handler is reported but does not end the message loop.
                        try
                        {
                            handler(null, new MessageReceivedEventArgs(m));
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("MessageEvents: a MessageReceived handler failed: " + e);
                        }
                    }
                }
                base.WndProc(ref m);
            }
        }
    }
}
