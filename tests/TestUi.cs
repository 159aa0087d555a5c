using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Garletor.Tools.Chainer.Customisation;

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>
    /// A user's plug-in, as a suite's Interface element names it (Assembly "Chainer.Tests"): a
    /// frame that records what it is told and, like a user, asks to cancel when it is told of the
    /// progress text in CancelAt.
    /// </summary>
    public class TestFrame : Form, UIFramework
    {
        public static string CancelAt;
        public static TestFrame Last;
        private string progressText;

        public TestFrame()
        {
            Last = this;
        }

        public event EventHandler CancelRequested;

        public List<string> Told { get; } = new List<string>();

        public ProgressCounter Counter { get; private set; }

        public string TitleText { get => Text; set => Text = value; }

        public void SizeToFit(Size size)
        {
        }

        public IWin32Window Window => this;

        public string StatusText
        {
            get => Told.Count > 0 ? Told[Told.Count - 1] : "";
            set => Told.Add(value);
        }

        public string ProgressText
        {
            get => progressText;
            set
            {
                progressText = value;
                if (value == CancelAt)
                {
                    CancelRequested?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void InstallCounter(ProgressCounter counter)
        {
            Counter = counter;
        }

        public void UninstallCounter()
        {
        }
    }

    /// <summary>The plug-in's progress counter, for both kinds.</summary>
    public class TestCounter : ProgressCounter
    {
        public Control CounterControl { get; } = new Label();

        public int Maximum { get; set; }

        public int Value { get; set; }

        public void AddToContainer(Control container)
        {
            container.Controls.Add(CounterControl);
        }

        public void Increment(int n)
        {
            Value += n;
        }
    }
}
