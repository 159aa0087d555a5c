using System;
using System.Windows.Forms;

using Garletor.Tools.Msi;

namespace Garletor.Tools.Chainer
{
    public class MessageEventArgs : EventArgs
    {
        // Constructor needed across the namespace by
        // derived class instances.
        internal MessageEventArgs( UInt32 messageType )
        {
            // The low nibbles of the message type hold the MB_* button, icon and default-button
            // styles, which map onto the WinForms enums.
            messageButtons = (MessageBoxButtons)(MB_TYPEMASK & messageType);
            messageIcon = (MessageBoxIcon)(MB_ICONMASK & messageType);
            messageDefaultButton = (MessageBoxDefaultButton)(MB_DEFMASK & messageType);
        }

        /// <summary>The return value of an MSI message event.</summary>
        public Int32 ReturnValue
        {
            get { return messageReturnValue; }
            set { messageReturnValue = value; }
        }
        /// <summary>
        /// The default is IDOK, so a subscriber that sets no ReturnValue still counts as having
        /// handled the message.
        /// </summary>
        private Int32 messageReturnValue = (int)DialogResult.OK;

        /// <summary>
        /// Zero means unhandled: MSI shows its own UI for the message.
        /// </summary>
        public const Int32 Unhandled = 0;

        public MessageBoxButtons Buttons
        {
            get { return messageButtons; }
        }

        public MessageBoxIcon Icon
        {
            get { return messageIcon; }
        }

        public MessageBoxDefaultButton DefaultButton
        {
            get { return messageDefaultButton; }
        }

        #region Masks
        private readonly MessageBoxButtons messageButtons;        // The user buttons associated with this messages.

        private readonly MessageBoxIcon messageIcon;              // The icon to display for this message.

        private readonly MessageBoxDefaultButton messageDefaultButton; // The default button for this message.

        private const UInt32 MB_TYPEMASK = 0x00000F;   // Message type mask (WinUser.h)

        private const UInt32 MB_ICONMASK = 0x0000F0;   // Message icon mask (WinUser.h)

        private const UInt32 MB_DEFMASK = 0x000F00;    // Message default button mask (WinUser.h)
        #endregion
    }

    /// <summary>Message event data carrying the formatted text of an MSI message.</summary>
    public class MessageStringEventArgs : MessageEventArgs
    {
        #region Constructors

        internal MessageStringEventArgs( UInt32 messageType, MSIRecord record )
            : base( messageType )
        {
            if (record == null)
            {
                throw new ArgumentNullException( nameof( record ) );
            }
            // Format() applies the record's format template, filling in the record's fields.
            DisplayString = record.Format();
        }

        internal MessageStringEventArgs( UInt32 messageType, String recordString )
            : base( messageType )
        {
            if (recordString == null)
            {
                throw new ArgumentNullException( nameof( recordString ) );
            }
            DisplayString = recordString;
        }
        #endregion

        public string DisplayString
        {
            get;
        }
    }
}
