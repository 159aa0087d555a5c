/*
 * Builds the application's frame and progress counters and shows message boxes filtered by
 * severity. Each frame or counter is either a built-in type or a class named in InterfaceSettings,
 * loaded from an assembly beside this one. Settings are read at each creation call, so the frame
 * made in the constructor uses defaults.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using Garletor.Tools.Common;
using Garletor.Tools.Chainer.Customisation;

namespace Garletor.Tools.Chainer {
  internal class InterfaceCoordinator {

    private const string REPORT_NONSENSICAL_LEVEL = "Cannot report any messages when the user interface is disabled.";
    /// <summary>
    /// A message is shown only when its level compares at or below this value; it starts at
    /// Verbose.
    /// </summary>
    internal UserInterfaceLevel Level { get; set; } = UserInterfaceLevel.Verbose;
    private InterfaceSettings uiSettings = new InterfaceSettings();

    /// <summary>
    /// Builds a first frame from default settings so mostRecentFrame is never null when Report or
    /// ToString reads it; visual styles are set before any form exists.
    /// </summary>
    internal InterfaceCoordinator() {
      Trace.WriteLine("InterfaceCoordinator.InterfaceCoordinator");
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      mostRecentFrame = this.CreateFrame();
    }

    /// <summary>
    /// Write-only; new settings affect only frames and counters created afterwards, not existing
    /// ones.
    /// </summary>
    internal InterfaceSettings Settings {
      set {
        uiSettings = value;
      }
    }

    internal ProgressCounter CreateEndlessProgressCounter() {
      Trace.WriteLine("In InterfaceCoordinator.CreateEndlessProgressCounter");
      // A custom class that is not a ProgressCounter yields null through the as cast rather than
      // an exception.
      return (uiSettings.EndlessProgressClassName != null) ? this.CreateCustomUIObject(uiSettings.EndlessProgressClassName) as ProgressCounter : new Throbber();
    }

    internal ProgressCounter CreateBoundedProgressCounter() {
      Trace.WriteLine("In InterfaceCoordinator.CreateBoundedProgressCounter");
      return (uiSettings.BoundedProgressClassName != null) ? this.CreateCustomUIObject(uiSettings.BoundedProgressClassName) as ProgressCounter : new ProgressBarImplementation();
    }

    private UIFramework mostRecentFrame;


    internal UIFramework CreateFrame() {
      Trace.WriteLine("In InterfaceCoordinator.NewFrame");
      // The frame is left hidden, titled and sized, and showing it is up to the caller; it also
      // becomes the owner of later message boxes.
      mostRecentFrame = (uiSettings.FrameClassName != null) ? this.CreateCustomUIObject(uiSettings.FrameClassName) as UIFramework : new DefaultUIFrameworkForm();
      mostRecentFrame.Visible = false;
      mostRecentFrame.TitleText = uiSettings.Title;
      mostRecentFrame.SizeToFit(new Size(uiSettings.FrameWidth, uiSettings.FrameHeight));
      Trace.WriteLine("Out InterfaceCoordinator.NewFrame");
      return mostRecentFrame;
    }

    internal DialogResult ReportAtLevel(UserInterfaceLevel level, String s) {
      if (level == UserInterfaceLevel.None) {
        throw new ArgumentException(REPORT_NONSENSICAL_LEVEL, "level");
      }
      // Smaller levels count as more serious: up to SeriousIssue gets an error icon, up to
      // NoticeableIssue a warning, anything else information.
      MessageBoxIcon icon = (level <= UserInterfaceLevel.SeriousIssue)
        ? MessageBoxIcon.Error
        : (level <= UserInterfaceLevel.NoticeableIssue)
          ? MessageBoxIcon.Warning
          : MessageBoxIcon.Information;
      return this.ReportAtLevel(level, s, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1);
    }

    /// <summary>
    /// Returns DialogResult.None without showing anything when level is above Level; unlike the
    /// shorter overload, it does not reject None.
    /// </summary>
    internal DialogResult ReportAtLevel(UserInterfaceLevel level, String s, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
      DialogResult result = DialogResult.None;
      if ( level <= this.Level) {
        result = this.Report(s, buttons, icon, defaultButton);
      }
      return result;
    }

    internal void StartWaiting() {
      Application.UseWaitCursor = true;
    }

    internal void StopWaiting() {
      Application.UseWaitCursor = false;
    }

    private DialogResult Report(String s, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
      DialogResult result = DialogResult.None;
      try {
        // The frame owns the box only while it is visible and not disposed; otherwise the box has
        // no owner.
        result = MessageBox.Show((!this.mostRecentFrame.IsDisposed && this.mostRecentFrame.Visible) ? this.mostRecentFrame.Window : null
          , s, this.uiSettings.Title
          , buttons, icon, defaultButton);
      } catch (Exception ex) {
        // A failure to show the box is logged rather than thrown, and the caller gets
        // DialogResult.None.
        System.Diagnostics.DefaultTraceListener logger = new System.Diagnostics.DefaultTraceListener();
        logger.WriteLine(ex.ToString());
        try { // to log on EventLog
          // Any failure while creating the source or writing the entry is dropped by the empty
          // catch.
          if (!EventLog.SourceExists(Application.ProductName)) {
            EventLog.CreateEventSource(Application.ProductName, "Application");
          }
          EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Error);
        } catch { }
      }
      return result;
    }

    public override string ToString() {
      System.Text.StringBuilder ss = new System.Text.StringBuilder();

      ss.AppendLine(GetType().FullName + ":");
      ss.AppendLine("UI Level: " + this.Level.ToString() );
      ss.AppendLine("Interface settings: " + (this.uiSettings == null ? "" : this.uiSettings.ToString()));
      ss.AppendLine("Most recent frame: " + this.mostRecentFrame.ToString());
      return ss.ToString().Trim();
    }

    private object CreateCustomUIObject(string className) {
      PathString executingAssemblyPath = new PathString(Assembly.GetExecutingAssembly().Location);
      try {
        // Resolves the assembly in this assembly's folder: a name such as Skin becomes Skin.dll,
        // while Skin.DLL is kept as given.
        PathString assemblyFile = executingAssemblyPath.Parent().Add(new PathString(uiSettings.CustomUIAssemblyName));
        if (!String.Equals(assemblyFile.Extension, "dll", StringComparison.OrdinalIgnoreCase)) {
          assemblyFile = assemblyFile.AddExtension("dll");
        }
        object result = Assembly.LoadFrom(assemblyFile.ToString()).CreateInstance(className);
        if (result == null) {
          // This exception is caught below and rewrapped, so callers always get the second message
          // with the cause as inner exception.
          throw new TypeLoadException(string.Format("The class {0} could not be created. It may not be defined in {1}.", className, assemblyFile));
        }
        return result;
      } catch(Exception e) {
        throw new TypeLoadException(string.Format("The class {0} could not be created. The assembly may be missing or incorrect, or there may be no default constructor.", className), e);
      }
    }
  }
}
