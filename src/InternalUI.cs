using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Garletor.Tools.Msi;
using static Garletor.Tools.Msi.API;

namespace Garletor.Tools.Chainer {
  /// <summary>
  /// Wraps the native UserInterface client API
  /// </summary>
  public static class InternalUI {

    /// <summary>
    /// Holds the handler returned by the last InstallUIHandler call so RestoreUIHandler can put it
    /// back; only one level of restore is kept.
    /// </summary>
    private static InstallUIRecordHandler previousHandler;

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    /// <summary>
    /// Sets or gets the handle window desktop object to be used as the parent of any user interface the current client displays
    /// </summary>
    /// <exception cref="MSIException">The internal ui value retrieved is invalid. -or- A previously unknown internal ui value was retrieved.</exception>
    public static IntPtr OwnerWindow {
      get {
        Trace.WriteLine("InternalUI.OwnerWindow.get");
        IntPtr window = IntPtr.Zero;
        InstallUILevel level = default(InstallUILevel);
        // The call is made only to read back the current owner window; the level passed in is NoChange.
        API.SetInternalUI(InstallUILevel.NoChange, IntPtr.Zero, ref level, ref window);
        return window;
      }

      set {
        Trace.WriteLine("InternalUI.OwnerWindow.set");
        InstallUILevel old = default(InstallUILevel);
        // The same variable is both the new window passed in and the out slot for the old one, so
        // after the call value holds the previous owner.
        API.SetInternalUI(InstallUILevel.NoChange, value, ref old, ref value);
      }
    }

    /// <summary>
    /// Restores the user interface default window
    /// </summary>
    /// <exception cref="MSIException">The internal ui value retrieved is invalid. -or- A previously unknown internal ui value was retrieved.</exception>
    public static void RestoreDefaultOwnerWindow() {
      Trace.WriteLine("InternalUI.RestoreDefaultOwnerWindow");
      // Passing the desktop window makes Windows Installer dialogs unowned by any window of this
      // program.
      OwnerWindow = GetDesktopWindow();
    }

    /// <summary>
    /// Sets or gets how the setup know should display its user interface
    ///</summary><remarks>
    /// By default, Windows Installer processes commands as if UserInterface were set to basic silent. To change this behavior, use MsiSetInternalUI.
    /// 
    /// To silence dialog boxes, including error dialogue boxes, you must combine the silent option with one of the other options.
    /// 
    /// To display only error and warning dialog boxes in full user interface mode, or a single modal alert dialog box in reduced and basic user interface mode, use the InstallUILevel.EndDialog option. Failure to combine it with one of the other options results in no user interface. Once you combine that option with one of the user interface options, the following applies:
    /// 
    /// In full user interface mode, if an error occurs, a modal dialog box appears instead of the normal progress bar and a modal cancel dialog box appears if the user clicks Cancel.
    /// 
    /// In reduced user interface mode, if an error occurs, a modal dialog box appears, and processing continues. No dialog box appears if the user clicks Cancel.
    /// 
    /// In basic user interface mode, certain actions, such as a User account control (UAC) prompt, can cause a modal window to be displayed regardless of the display setting for basic user interface. Setting the user interface level prevents an alert box from displaying in basic user interface mode.
    /// 
    /// If neither user interface level option nor the InstallUILevel.EndDialog option is selected, no user interface is provided except when installing a product that requires source resolution or authentication.
    /// 
    /// Basic user interface display does not mean that the user needs to answer questions. It just means that less complete user interfaces are acceptable.
    /// 
    /// To select full user interface, combine InstallUILevel.Full with the InstallUILevel.EndDialog option.
    /// 
    /// To select reduced user interface, use InstallUILevel.Reduced.
    /// 
    /// To select basic user interface, use InstallUILevel.Basic.
    /// 
    /// To select progress only, use InstallUILevel.ProgressOnly. The user interface in this mode is the same as basic user interface mode, except can be explicitly used to ensure nonuser interactive mode.
    /// 
    /// To select silent, use InstallUILevel.None.
    /// 
    /// Using the InstallUILevel.None option does not mean that no user interface is displayed. If the install requires source resolution or authentication, the user interface is displayed even in silent mode. To disable the user interface when performing a silent installation, combine the InstallUILevel.None option with the InstallUILevel.HideCancel option.
    /// </remarks>
    /// <exception cref="MSIException">The internal ui value retrieved is invalid. -or- A previously unknown internal ui value was retrieved.</exception>
    public static InstallUILevel UILevel {
      get {
        Trace.WriteLine("InternalUI.UILevel.get");
        IntPtr dummyWindow = IntPtr.Zero;
        InstallUILevel level = default(InstallUILevel);
        // Passing NoChange with a zero window reads the current level back through the ref
        // argument.
        API.SetInternalUI(InstallUILevel.NoChange, IntPtr.Zero, ref level, ref dummyWindow);
        return level;
      }

      set {
        Trace.WriteLine("InternalUI.UILevel.set");
        IntPtr hWnd = IntPtr.Zero;
        InstallUILevel oldUILevel = default(InstallUILevel);
        // Passing a zero window leaves the owner window unchanged while the level is set.
        API.SetInternalUI(value, IntPtr.Zero, ref oldUILevel, ref hWnd);
      }
    }

    /// <summary>
    /// Indicates whether to enable (true) or suppress (false) the showing of a modal dialog box indicating that an installation has finished. 
    /// </summary>
    /// <remarks>
    /// <para>Default: false</para><para>
    /// If true, it must be combined with a user interface level.
    /// </para></remarks>
    public static bool EndDialogShown { get; set; }

    /// <summary>
    /// Used to set internal user interface level so that this program and any programs it invokes can display a full user interface.
    /// </summary>
    /// <remarks>Equivaluent to passing InstallUILevel.Full to MsiSetInternalUI. This passes Installer maximum level user interface allowing the display of dialog boxes.</remarks>
    public static void SetUIFull() {
      // The end dialog flag comes from EndDialogShown, so set that property before calling this or
      // it has no effect.
      UILevel = InstallUILevel.Full | (EndDialogShown ? InstallUILevel.EndDialog : 0);
    }

    /// <summary>
    /// Used to set internal user interface level so that this program and any programs it invokes can display a reduced user interface limits the user interface display within the restriction of the setup; no modal dialog boxes are displayed by this program.
    /// </summary>
    /// <remarks>Equivaluent to passing InstallUILevel.Reduced to MsiSetInternalUI.</remarks>
    public static void SetUIReduced() {
      UILevel = InstallUILevel.Reduced | (EndDialogShown ? InstallUILevel.EndDialog : 0);
    }

    /// <summary>
    /// Used to set internal user interface level so that this program and any programs it invokes can display a basic user interface that limits the user interface display within the restriction of the setup; no modal dialogs are displayed by this program.
    /// </summary>
    /// <param name="showCancelButton">Indicates whether to display (true) or hide (false) the cancel button</param>
    /// <remarks>Equivaluent to passing InstallUILevel.Basic (or InstallUILevel.Basic | InstallUILevel.HideCancel if the cancel button is to be hidden) to MsiSetInternalUI. Basic level user interface allows an application to display a simple non-modal progress dialog, an alert dialog and error dialogs.</remarks>
    public static void SetUIBasic(bool showCancelButton) {
      // The cancel flag is inverted: HideCancel is added only when showCancelButton is false.
      UILevel = InstallUILevel.Basic | (EndDialogShown ? InstallUILevel.EndDialog : 0) | (showCancelButton ? 0 : InstallUILevel.HideCancel);
    }

    /// <summary>
    /// Used to set internal user interface level so that this program and any programs it invokes can display only a progress display.
    /// </summary>
    /// <param name="showCancelButton">Indicates whether to display (true) or hide (false) the cancel button</param>
    /// <remarks>Equivaluent to passing InstallUILevel.Basic | InstallUILevel.ProgressOnly (or with InstallUILevel.HideCancel added if the cancel button is to be hidden) to MsiSetInternalUI. Notification of progress but no user interface at all. No user input is required. Invalid in a client, will act as quiet internally.</remarks>
    public static void SetUIProgressOnly(bool showCancelButton) {
        // ProgressOnly is combined with Basic, not used alone, and HideCancel is added only when
        // the button is to be hidden.
        UILevel = InstallUILevel.Basic | InstallUILevel.ProgressOnly | (EndDialogShown ? InstallUILevel.EndDialog : 0) | (showCancelButton ? 0 : InstallUILevel.HideCancel);
    }

    /// <summary>
    /// Used to set internal user interface level so that this program and any programs it invokes cannot display any dialog.
    /// </summary>
    /// <param name="showSourceResolutionDialogs">Indicates whether to display (true) or hide (false) any dialogs from resolving source of install or performing authorization.</param>
    /// <remarks>Equivaluent to passing InstallUILevel.None (or InstallUILevel.None | InstallUILevel.ResolveSource if the source resolution dialog is to be displayed) to MsiSetInternalUI.</remarks>
    public static void DisableUI(bool showSourceResolutionDialogs) {
      // ResolveSource is added only on request; without it no source resolution dialog appears.
      UILevel = InstallUILevel.None | (EndDialogShown ? InstallUILevel.EndDialog : 0) | (showSourceResolutionDialogs ? InstallUILevel.ResolveSource : 0);
    }

    /// <summary>
    /// Used to return Windows Installer to its default situation: basic internal user interface for this progra, with both the cancel button and source resolution dialogs suppressed.
    /// </summary>
    /// <remarks>If this program invokes the Installer directly as shown in the example, it prevents anomalies such as requested cancellations failing to happen or a source resolution dialog box emerging from behind the main user interface. If the program is simply a wrapper for the Installer being called as a shell command, then this statement is not needed because the Installer itself sets the appropriate defaults when it is invoked.</remarks>
    public static void RestoreDefaultUI() {
      // The flag is cleared first so a later SetUI call does not carry over the end dialog.
      EndDialogShown = false;
      UILevel = InstallUILevel.Default;
    }

    /// <summary>
    /// Specifies the owner window of Microsoft Windows Installer by specifying a window message handler callback function, an API.InstallUIRecordHandler (returns Int32).
    /// </summary>
    /// <param name="newUIHandler">A delegate reference to a caller-defined function that Windows Installer calls for each internal user interface event to be processed.</param>
    /// <remarks><para> You can use this function to set Windows Installer ownership instead of the usual classes calls when:</para>
    /// <para>Replacing the Windows Installer user interface with your own user interface.</para>
    /// <para>Doing more than posting messages between Windows Installer and the user interface. For example, setting up main windows and tying them to Windows Installer WM_MSI_PROGRESS messages.</para>
    /// <para>Doing more than just relaying fields from a Windows Installer MSI Data Message structure to the user interface client. </para>
    /// </remarks>
    /// <exception cref="Garletor.Tools.Msi.MSIException">An MSI error occurred</exception>
    public static void InstallUIHandler(InstallUIRecordHandler newUIHandler) {
      Trace.WriteLine("InternalUI.InstallUIHandler");
      // The filter 0xffffffff forwards every message type to the new handler, and the handler it
      // replaces is kept for RestoreUIHandler.
      API.SetExternalUIRecord(newUIHandler, 0xffffffff, IntPtr.Zero, out previousHandler);
    }


    /// <summary>
    /// Specifies the owner window of Microsoft Windows Installer by specifying a window message handler callback function, an API.InstallUIRecordHandler (returns Int32).
    /// </summary>
    /// <remarks><para> You can use this function to set Windows Installer ownership instead of the usual classes calls when:</para>
    /// <para>Replacing the Windows Installer user interface with your own user interface.</para>
    /// <para>Doing more than posting messages between Windows Installer and the user interface. For example, setting up main windows and tying them to Windows Installer WM_MSI_PROGRESS messages.</para>
    /// <para>Doing more than just relaying fields from a Windows Installer MSI Data Message structure to the user interface client. </para>
    /// </remarks>
    /// <exception cref="Garletor.Tools.Msi.MSIException">An MSI error occurred</exception>
    public static void RestoreUIHandler() {
      Trace.WriteLine("InternalUI.RestoreUIHandler");
      InstallUIRecordHandler dummyHandler;
      // The saved handler is put back with the filter InstallUIHandler gives every handler, as the
      // API does not return the earlier filter; the handler this replaces is thrown away.
      API.SetExternalUIRecord(previousHandler, 0xffffffff, IntPtr.Zero, out dummyHandler);
    }

    /// <summary>
    /// Returns a string that represents the object.
    /// </summary>
    /// <returns></returns>
    public static string ToString() {
      System.Text.StringBuilder ss = new System.Text.StringBuilder();
      // Only the end dialog flag is reported, because the level and owner window need a native
      // call to read.
      ss.AppendFormat("{0}: Show end dialog ? {1}.", typeof(InternalUI).FullName, (EndDialogShown ? "yes" : "no"));
      return ss.ToString().Trim();
    }
  } // class InternalUI
}
