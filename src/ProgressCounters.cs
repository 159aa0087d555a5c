/*
 * Provides four interchangeable ProgressCounter implementations: a tool-strip progress bar, a
 * tool-strip "Step x of y" label, a standalone progress bar and an animated throbber image. A
 * caller sets Maximum, then drives Value or Increment, and reads CounterControl to reach the
 * underlying WinForms control. Only the standalone bar and the throbber place themselves through
 * AddToContainer. The two tool-strip items only trace there. The label and the throbber keep their
 * own max and val fields and check ranges themselves. The two bars pass values straight through to
 * WinForms, which does its own checking.
 */
namespace Garletor.Tools.Chainer
{
    using Garletor.Tools.Chainer.Customisation;
    using Garletor.Tools.Chainer.Properties;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Security;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// A progress bar item that lives in a ToolStrip, such as a status bar, and is pinned to its
    /// right-hand end.
    /// </summary>
    internal class StatusBarProgressCounter : ToolStripProgressBar, ProgressCounter
    {
        /// <summary>
        /// The length argument becomes the item's Width. Overflow Never keeps the item on the strip
        /// itself rather than moving it into the overflow menu.
        /// </summary>
        internal StatusBarProgressCounter(int length)
        {
            this.AutoSize = true;
            this.ToolTipText = "Progress of entire task";
            this.Alignment = ToolStripItemAlignment.Right;
            this.Overflow = ToolStripItemOverflow.Never;
            this.Style = ProgressBarStyle.Continuous;
            this.Width = length;
        }

        #region ProgressCounter members
        /// <summary>
        /// Only traces. A ToolStripItem is not a Control, so this cannot add it to the container,
        /// and placing it is left to whoever owns the strip.
        /// </summary>
        public void AddToContainer(Control container)
        {
            Trace.WriteLine("StatusBarProgressCounter.AddToContainer");
        }

        /// <summary>
        /// Returns the ProgressBar that the tool-strip item hosts, because the item itself is not a
        /// Control.
        /// </summary>
        public Control CounterControl
        {
            get
            {
                return this.ProgressBar;
            }
        }

        /// <summary>
        /// Forwards to the inherited ToolStripProgressBar property, so range checking is the base
        /// control's.
        /// </summary>
        int ProgressCounter.Maximum
        {
            get
            {
                return this.Maximum;
            }

            set
            {
                this.Maximum = value;
            }
        }

        int ProgressCounter.Value
        {
            get
            {
                return this.Value;
            }

            set
            {
                this.Value = value;
            }
        }

        /// <summary>
        /// Forwards to the base Increment, which keeps the result within the bar's Minimum and
        /// Maximum.
        /// </summary>
        void ProgressCounter.Increment(int n)
        {
            this.Increment(n);
        }
        #endregion // ProgressCounter members
    }

    /// <summary>
    /// A tool-strip item that hosts a Label and shows progress as text instead of as a bar.
    /// </summary>
    internal class NumericStatusBarCounter : ToolStripControlHost, ProgressCounter
    {
        /// <summary>
        /// The Label passed to the base constructor becomes the hosted Control that CounterControl
        /// returns.
        /// </summary>
        internal NumericStatusBarCounter()
            : base(new Label())
        {
            Trace.WriteLine("NumericStatusBarCounter.NumericStatusBarCounter");
            this.ToolTipText = "Progress of entire task";
            this.Alignment = ToolStripItemAlignment.Right;
            this.Overflow = ToolStripItemOverflow.Never;
        }

        #region ProgressCounter members
        public Control CounterControl
        {
            get
            {
                return this.Control;
            }
        }

        public int Maximum
        {
            get
            {
                return this.max;
            }

            // Rejects negative values and then redraws the text. With val 3 and a new max of 10,
            // the item reads "Step 3 of 10".
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                this.max = value;
                this.Text = String.Format(DISPLAY, this.val, this.max);
            }
        }

        public int Value
        {
            get
            {
                return this.val;
            }

            set
            {
                // Value must stay within 0 to max. Because max starts at 0, Maximum has to be set
                // first. Setting Value to 5 on a new counter throws.
                if (value < 0 || value > this.max)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                this.val = value;
                this.Text = String.Format(DISPLAY, this.val, this.max);
            }
        }

        public void AddToContainer(Control container)
        {
            Trace.WriteLine("NumericStatusBarCounter.AddToContainer");
        }

        /// <summary>
        /// A negative n is clamped too: a value of 2 with n of -5 gives 0. Assigning through Value
        /// refreshes the text.
        /// </summary>
        public void Increment(int n)
        {
            // Clamps to the range 0 to max, so a value of 8 with max 10 and n of 5 gives 10.
            Value = Math.Max(0, Math.Min(this.max, this.val + n));
        }
        #endregion // ProgressCounter members

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(this.GetType().FullName + ":");
            // base.ToString gives the tool-strip item's own description. The hosted Label is
            // appended separately below it.
            s.AppendLine("Base:" + base.ToString());
            s.AppendFormat("Maximum: {0}, Value: {1}\r\n", this.max, this.val);
            s.AppendLine(this.Control.ToString());
            return s.ToString().Trim();
        }

        /// <summary>
        /// Both fields start at 0, so a new counter displays nothing until Maximum or Value is
        /// first set.
        /// </summary>
        private int max;
        private int val;
        private const string DISPLAY = "Step {0} of {1}";
    }

    /// <summary>
    /// A plain WinForms progress bar that inserts itself into a given container.
    /// </summary>
    internal class ProgressBarImplementation : ProgressBar, ProgressCounter
    {
        #region ProgressCounter members
        /// <summary>
        /// Throws on a null container. The bar takes the container's width at the moment of the
        /// call and the control's default height.
        /// </summary>
        public void AddToContainer(Control container)
        {
            Trace.WriteLine("ProgressBarImplementation.AddToContainer");
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            this.Style = ProgressBarStyle.Continuous;
            this.Size = new Size(container.Width, this.DefaultSize.Height);
            container.Controls.Add(this);
        }

        public Control CounterControl
        {
            get
            {
                return this;
            }
        }

        int ProgressCounter.Maximum
        {
            get
            {
                return this.Maximum;
            }

            set
            {
                this.Maximum = value;
            }
        }

        int ProgressCounter.Value
        {
            get
            {
                return this.Value;
            }

            set
            {
                this.Value = value;
            }
        }

        /// <summary>
        /// Forwards to ProgressBar.Increment, which keeps the value within Minimum and Maximum.
        /// </summary>
        void ProgressCounter.Increment(int n)
        {
            this.Increment(n);
        }
        #endregion // ProgressCounter members
    }

    /// <summary>
    /// Shows a centred animated image rather than a measure of progress. Maximum and Value are
    /// stored and range-checked but never drawn.
    /// </summary>
    internal class Throbber : ProgressCounter
    {
        private readonly Label control = new Label();
        /// <summary>
        /// Works on its own copy of the resource bitmap, so animating this copy touches no other
        /// user of the resource.
        /// </summary>
        private readonly Image image = (Bitmap)Resources.Throbber.Clone();
        private int max;
        private int val;

        #region ProgressCounter members
        public void AddToContainer(Control container)
        {
            Trace.WriteLine("Throbber.AddToContainer");
            if (container == null)
            {
                throw new ArgumentNullException("ctrl");
            }

            // Sizes the label's client area to the image and fixes that size as the minimum. It
            // then centres the label: in a 200 by 100 container with a 32 by 32 image, Left is 84
            // and Top is 34.
            this.control.ClientSize = this.image.Size;
            this.control.MinimumSize = this.control.Size;
            this.control.Left = (container.Width / 2) - (this.control.Width / 2);
            this.control.Top = (container.Height / 2) - (this.control.Height / 2);
            // Anchor None keeps the label at the same relative position, so it stays centred when
            // the container is resized.
            this.control.Anchor = AnchorStyles.None;

            this.control.Paint += new PaintEventHandler((object o, PaintEventArgs paintEvent) =>
            {
                // Draws the image centred in the label's client area on every repaint.
                paintEvent.Graphics.DrawImage(this.image, (this.control.ClientSize.Width / 2) - (this.image.Width / 2), (this.control.ClientSize.Height / 2) - (this.image.Height / 2));
            });

            // Stops the frame callbacks once the handle is gone, because HandleFrameChanged calls
            // BeginInvoke, which needs a live handle.
            this.control.HandleDestroyed += new EventHandler((object c, EventArgs e) =>
            {
                ImageAnimator.StopAnimate(this.image,
                    new EventHandler(this.HandleFrameChanged));
            });

            // Animation starts only once a handle exists. These handlers are attached before the
            // label is added to the container, so handle creation during that add is not missed.
            this.control.HandleCreated += new EventHandler((object c, EventArgs e) =>
            {
                ImageAnimator.Animate(this.image, new EventHandler(this.HandleFrameChanged));
            });
            container.Controls.Add(this.control);
        }

        /// <summary>
        /// Caps the value at max: 8 with max 10 and n of 5 gives 10.
        /// </summary>
        public void Increment(int n)
        {
            this.val = Math.Min(this.val + n, this.max);
        }

        public int Maximum
        {
            get
            {
                return this.max;
            }

            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                this.max = value;
            }
        }

        public int Value
        {
            get
            {
                return this.val;
            }

            set
            {
                if (value < 0 || value > this.max)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                this.val = value;
            }
        }

        public Control CounterControl
        {
            get
            {
                return this.control;
            }
        }
        #endregion // ProgressCounter members

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(GetType().FullName + ":");
            s.AppendFormat("Maximum: {0}, Value: {1}\r\n", this.max, this.val);
            s.AppendLine(this.control.ToString());
            s.AppendLine(this.image.ToString());
            return s.ToString().Trim();
        }

        /// <summary>
        /// ImageAnimator raises frame changes off the UI thread. BeginInvoke moves Invalidate onto
        /// the label's thread, and the repaint that follows draws the image again.
        /// </summary>
        private void HandleFrameChanged(object unusedSender, EventArgs unusedEvent)
        {
            this.control.BeginInvoke(new MethodInvoker(() => this.control.Invalidate()));
        }
    }
}
