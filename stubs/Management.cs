// Stand-in for System.Management (WMI), whose Mono build can't create a ManagementClass.
// It is not that library: it knows just the Win32_OperatingSystem class and its Win32Shutdown
// method, as the Chainer's restart uses them, and it shuts nothing down - the request is written
// to standard error and answered as a success.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        { }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; set; } = new ConnectionOptions();
    }

    public class InvokeMethodOptions
    { }

    /// <summary>
    /// A WMI object as a fixed set of named properties, names compared without case.
    /// </summary>
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(params string[] propertyNames)
        {
            foreach (string name in propertyNames) properties.Add(name, null);
        }

        public object this[string propertyName]
        {
            get
            {
                CheckProperty(propertyName);
                return properties[propertyName];
            }
            set
            {
                CheckProperty(propertyName);
                properties[propertyName] = value;
            }
        }

        void CheckProperty(string propertyName)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
            if (!properties.ContainsKey(propertyName))
            {
                throw new ManagementException("Not found: the WMI stand-in object has no property \"" + propertyName + "\".");
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal const string OperatingSystemClass = "Win32_OperatingSystem";
        internal const string ShutdownMethod = "Win32Shutdown";

        internal ManagementObject()
        { }

        public ManagementScope Scope { get; set; } = new ManagementScope();

        /// <summary>
        /// Nothing to load: the stand-in's objects hold no data.
        /// </summary>
        public void Get()
        { }

        /// <summary>
        /// Only Win32_OperatingSystem.Win32Shutdown is known. It reports the request on standard
        /// error and answers returnValue 0 without shutting anything down.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            CheckMethod(methodName);
            object flags = inParameters == null ? null : inParameters["Flags"];
            object reserved = inParameters == null ? null : inParameters["Reserved"];
            Console.Error.WriteLine("{0} requested: Flags={1} Reserved={2} (nothing is shut down: WMI stand-in)",
                ShutdownMethod, flags, reserved);
            ManagementBaseObject outParameters = new ManagementBaseObject("ReturnValue");
            outParameters["ReturnValue"] = 0u;
            return outParameters;
        }

        internal static void CheckMethod(string methodName)
        {
            if (!string.Equals(methodName, ShutdownMethod, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The WMI stand-in does not support the method " + OperatingSystemClass + "." + methodName + ".");
            }
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>
        /// Only Win32_OperatingSystem is known, optionally behind a namespace path such as
        /// root\cimv2:Win32_OperatingSystem.
        /// </summary>
        public ManagementClass(string path)
        {
            string className = path == null ? null : path.Substring(path.LastIndexOf(':') + 1);
            if (!string.Equals(className, OperatingSystemClass, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class: the WMI stand-in only knows " + OperatingSystemClass + ", not \"" + path + "\".");
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            CheckMethod(methodName);
            return new ManagementBaseObject("Flags", "Reserved");
        }

        /// <summary>
        /// The one operating system instance.
        /// </summary>
        public IEnumerable<ManagementObject> GetInstances()
        {
            return new[] { new ManagementObject { Scope = Scope } };
        }
    }
}
