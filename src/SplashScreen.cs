/*
 * A borderless form that fades an image in and out. Reveal starts a thread that shows the form
 * modally and disposes it once closed. Conceal only flips the sign of the step, and the 50 ms
 * timer then lowers Opacity to zero and closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Garletor.Tools.Chainer
{
	public class SplashScreen : System.Windows.Forms.Form
	{
		private double opacityChange;
		private Thread thread;

		public SplashScreen( string imagePath )
		{
			InitializeComponent();

			BackgroundImage = Image.FromFile( imagePath );
			Size = BackgroundImage.Size;
		}

		public void Reveal()
		{
			opacityChange = 0.05;
			thread = new Thread( Animate );
			thread.Start();
		}

		public void Conceal()
		{
			// This runs on the caller's thread and changes only the step. The timer sees the
			// negative sign on its next tick.
			opacityChange = -0.08;
		}

		private void Animate()
		{
			try
			{
				// ShowDialog blocks this thread until Close runs. Exceptions are swallowed.
				ShowDialog();
				Dispose();
			}
			catch( Exception )
			{
			}
		}

		private void SplashScreen_Shown( object sender, EventArgs e )
		{
			Opacity = 0;
			Visible = true;
			fadeTimer.Start();
		}

		private void fadeTimer_Tick( object sender, EventArgs e )
		{
			if( opacityChange > 0 )
			{
				if( Opacity < 1 )
				{
					Opacity += opacityChange;
				}
			}
			else
			{
				if( Opacity > 0 )
				{
					Opacity += opacityChange;
				}
				else
				{
					Close();
					if( Owner != null ) Owner.Activate();
				}
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
				BackgroundImage?.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.fadeTimer = new System.Windows.Forms.Timer( this.components );
			this.SuspendLayout();
			// 
			// fadeTimer
			// 
			this.fadeTimer.Interval = 50;
			this.fadeTimer.Tick += new System.EventHandler( this.fadeTimer_Tick );
			// 
			// SplashScreen
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 8F, 16F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.ClientSize = new System.Drawing.Size( 565, 386 );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Margin = new System.Windows.Forms.Padding( 4 );
			this.Name = "SplashScreen";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Shown += new System.EventHandler( this.SplashScreen_Shown );
			this.ResumeLayout( false );

		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer fadeTimer;

	}
}
