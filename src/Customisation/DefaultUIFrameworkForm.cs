/*
 * The default frame window, built by hand and stacked top to bottom: banner, bold status line,
 * progress line, a panel that hosts one progress counter, and a Cancel button. Steps run on this
 * window's thread. Setting the status or progress text therefore pumps pending messages, so the
 * change is drawn and a Cancel click is raised as CancelRequested. The form only raises that
 * event; acting on it is left to whoever subscribes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Garletor.Tools.Chainer.Properties;

namespace Garletor.Tools.Chainer.Customisation
{
    /// <summary>
    /// The built-in frame: the banner, what the chain is doing, the detail inside the step, the
    /// progress counter and a Cancel button.
    /// </summary>
    public class DefaultUIFrameworkForm : Form, UIFramework
    {
        private readonly PictureBox banner = new PictureBox();
        private readonly Label statusLabel = new Label();
        private readonly Label progressLabel = new Label();
        private readonly Panel counterPanel = new Panel();
        private readonly Button cancelButton = new Button();
        private ProgressCounter counter;

        public event EventHandler CancelRequested;

        public DefaultUIFrameworkForm()
        {
            // Layout is suspended while the controls are sized and placed, and resumed once at the
            // end.
            SuspendLayout();
            banner.Image = Resources.Banner;
            banner.SizeMode = PictureBoxSizeMode.StretchImage;
            // The banner is as tall as its image, and each control below is placed from the Bottom
            // of the one above it with a small gap.
            banner.SetBounds(0, 0, 500, banner.Image.Height);
            banner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            statusLabel.SetBounds(12, banner.Bottom + 12, 476, 20);
            statusLabel.Font = new Font(Font, FontStyle.Bold);
            progressLabel.SetBounds(12, statusLabel.Bottom + 6, 476, 20);
            counterPanel.SetBounds(12, progressLabel.Bottom + 6, 476, 40);
            cancelButton.SetBounds(413, counterPanel.Bottom + 12, 75, 25);
            cancelButton.Text = "Cancel";
            // A click only raises CancelRequested; the form itself does nothing else on Cancel.
            cancelButton.Click += (sender, e) => CancelRequested?.Invoke(this, EventArgs.Empty);
            foreach (Control control in new Control[] { statusLabel, progressLabel, counterPanel })
            {
                control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            }
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.AddRange(new Control[] { banner, statusLabel, progressLabel, counterPanel, cancelButton });
            // The window is 500 wide and ends 12 pixels below the Cancel button.
            ClientSize = new Size(500, cancelButton.Bottom + 12);
            Icon = Resources.InstallationIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
        }

        public string TitleText
        {
            get => Text;
            set => Text = value;
        }

        public void SizeToFit(Size size)
        {
            // A zero or negative width or height leaves the current size unchanged.
            if (size.Width > 0 && size.Height > 0)
            {
                ClientSize = size;
            }
        }

        public IWin32Window Window => this;

        public string StatusText
        {
            get => statusLabel.Text;
            set
            {
                statusLabel.Text = value;
                // The new text is drawn at once even while a long step is running on this thread.
                Pump();
            }
        }

        public string ProgressText
        {
            get => progressLabel.Text;
            set
            {
                progressLabel.Text = value;
                Pump();
            }
        }

        public void InstallCounter(ProgressCounter progressCounter)
        {
            // Only one counter is hosted at a time; the old one is removed from the panel before
            // the new one adds itself.
            UninstallCounter();
            counter = progressCounter;
            counter.AddToContainer(counterPanel);
        }

        public void UninstallCounter()
        {
            if (counter != null)
            {
                counterPanel.Controls.Remove(counter.CounterControl);
                // Clearing the field makes a second call do nothing.
                counter = null;
            }
        }

        /// <summary>
        /// Steps and packages run on this window's thread, so the window repaints and takes a
        /// Cancel click whenever it is told of progress.
        /// </summary>
        private void Pump()
        {
            // Pumping is skipped before the window is shown.
            if (Visible)
            {
                Application.DoEvents();
            }
        }
    }
}
