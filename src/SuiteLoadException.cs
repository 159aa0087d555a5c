/*
 * Exception for errors found while loading a suite file; when the failing XML node carries line
 * information, that line number is appended to the message.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Garletor.Tools.Chainer
{
    /// <summary>
    /// Root of the exception hierarchy that describes errors found by a ISuiteFileLoader when 
    /// loading a suite file.
    /// </summary>
    class SuiteLoadException : Exception
    {
        /// <summary>
        /// -1 means no line is known; it stays -1 for the inner-exception constructor and for nodes
        /// without line information.
        /// </summary>
        protected int lineNumber = -1;

        internal SuiteLoadException(string message, XPathNavigator node)
            : base(message)
        {
            lineNumber = NodeLine(node);
        }

        internal SuiteLoadException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public override string Message
        {
            get
            {
                if (lineNumber != -1)
                {
                    return base.Message + string.Format(" Line {0}.", lineNumber);

                }
                return base.Message;
            }
        }

        private static int NodeLine(XPathNavigator node)
        {
            // A null node, or a navigator that does not implement IXmlLineInfo, gives null here,
            // so -1 is returned.
            IXmlLineInfo nodeInfo = node as IXmlLineInfo;
            if (nodeInfo == null)
            {
                return -1;
            }
            return nodeInfo.LineNumber;
        }
    }
}
