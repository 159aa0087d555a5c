using System;
using System.Drawing;
using System.Windows.Forms;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.Customisation
{
    /// <summary>
    /// The frame a workflow runs in: the built-in DefaultUIFrameworkForm, or a class of a custom
    /// UI assembly named by the suite.
    /// </summary>
    public interface UIFramework
    {
        bool Visible { get; set; }

        bool IsDisposed { get; }

        string TitleText { get; set; }

        /// <summary>Sizes the frame; 0 × 0 keeps its default size.</summary>
        void SizeToFit(Size size);

        /// <summary>The owner of message boxes and of Windows Installer's own windows.</summary>
        IWin32Window Window { get; }

        /// <summary>What the chain is doing: the running step's description.</summary>
        string StatusText { get; set; }

        /// <summary>Detail inside the step.</summary>
        string ProgressText { get; set; }

        void InstallCounter(ProgressCounter counter);

        void UninstallCounter();

        FormWindowState WindowState { get; set; }

        void Close();

        /// <summary>Raised when the user asks to cancel.</summary>
        event EventHandler CancelRequested;
    }

    /// <summary>Shows how far a package has got.</summary>
    public interface ProgressCounter
    {
        void AddToContainer(Control container);

        Control CounterControl { get; }

        int Maximum { get; set; }

        int Value { get; set; }

        void Increment(int n);
    }

    /// <summary>Named data: the suite's data store and the frames pushed onto it.</summary>
    public interface SymbolTable
    {
        object this[string key] { get; set; }

        bool ContainsKey(string key);
    }

    /// <summary>A package of the suite, as suite expressions and custom UI see it.</summary>
    public interface InstallerPackageInterface
    {
        bool? IsInstalled();

        PathString InstallPath { get; }
    }

    public enum CollectorAnswer
    {
        Forward,
        Back,
        Cancel,
    }

    /// <summary>A data-collection page written by a suite's author, run by a Collect step.</summary>
    public interface DataCollector
    {
        /// <summary>Collects data into the store, in the frame, and answers where to go next.</summary>
        CollectorAnswer Collect(UIFramework frame, SymbolTable dataStore);
    }
}
