/*
 * Holds the values InterfaceCoordinator reads when creating frames and progress counters, and
 * formats them for tracing; null class names select the built-in types and print as none or
 * default.
 */
using System;
using System.Windows.Forms;

namespace Garletor.Tools.Chainer {
  internal class InterfaceSettings {
    /// <summary>
    /// Defaults to the product name, which is also the caption of message boxes.
    /// </summary>
    internal string Title = Application.ProductName;
    internal int FrameWidth;
    internal int FrameHeight;
    internal string FrameClassName;
    internal string CustomUIAssemblyName;
    internal string BoundedProgressClassName;
    internal string EndlessProgressClassName;

    public override string ToString() {
      System.Text.StringBuilder ss = new System.Text.StringBuilder();
      ss.AppendLine(GetType().FullName + ":");
      ss.AppendFormat("Width: {0}, Height: {1}, Title {2}, Class {3}\r\n"
                     , FrameWidth, FrameHeight, Title, FrameClassName);
      ss.AppendLine("Custom UI Assembly: " + (CustomUIAssemblyName ?? "none") );
      ss.AppendLine("Bounded counter: " + (BoundedProgressClassName ?? "default"));
      ss.AppendLine("Indeterminate counter: " + (EndlessProgressClassName ?? "default"));
      return ss.ToString().Trim();
    }

  }
}
