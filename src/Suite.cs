using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.CSharp;
using Garletor.Tools.Chainer.ChainerSteps;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Chainer.Packages;
using Garletor.Tools.Chainer.Workflows;
using Garletor.Tools.Common;
using static Garletor.Tools.Msi.API;

namespace Garletor.Tools.Chainer
{
	/// <summary>
	/// Parses and stores configuration from a suite file.
	/// </summary>
	internal class Suite {

		/// <summary>
		/// The namespace for the suite description file in 
		/// which elements are identified.
		/// </summary>
		private const string SUITE_NAMESPACE = "http://www.garletor.com/chainer/Suite.xsd";

		#region Warning and error reports 

		/// <summary>
		/// Report triggered by I/O error while trying to read the 
		/// suite file.
		/// </summary>
		private const string REPORT_SUITE_LOAD_ERROR = "Error reading the suite file, '{0}'.";

		/// <summary>
		/// Read triggered by validation error while trying to read the 
		/// suite file.
		/// </summary>
		private const string REPORT_VALIDATION_ERROR = "The suite file is invalid according to the XSD";

		/// <summary>
		/// Report triggered by required non-white space content missing from element.
		/// </summary>
		private const string REPORT_NO_ELEMENT_CONTENT = "Element, '{0}', has no content at line {1}.";

		/// <summary>
		/// Report triggered by unexpected element was found.
		/// </summary>
		private const string REPORT_UNEXPECTED_ELEMENT = "Element, '{0}', was found but should not be present at line {1}.";

		/// <summary>
		/// Report triggered by an element of an unexpected node type.
		/// </summary>
		private const string REPORT_UNEXPECTED_NODE_TYPE = "Element, '{0}', was found and is of unexpected type, {1} at line {2}.";

		/// <summary>
		/// Report triggered by expression has no content.
		/// </summary>
		private const string REPORT_NO_EXPRESSION = "Expression element, '{0}', contains no expression at line {1}.";

		/// <summary>
		/// Report triggered by expression element having multiple expressions.
		/// </summary>
		private const string REPORT_MULTIPLE_EXPRESSIONS = "Expression element, '{0}', has multiple expressions at line {1}.";

		/// <summary>
		/// Report triggered by string attribute not be a valid CSharp identifier.
		/// This is largely due to its intended use as a data item name.
		/// </summary>
		private const string REPORT_NOT_CHASH_IDENTIFIER = "Attribute '{0}' must be a valid C# identifier. The value was '{1}'.";

		/// <summary>
		/// Report triggered by a path that contains no file name.
		/// </summary>
		private const string REPORT_NO_FILE_NAME = "'{0}' does not contain a file name.";

		/// <summary>
		/// Report triggered by a path that should be a file name only.
		/// </summary>
		private const string REPORT_NOT_JUST_A_FILENAME = "'{0}' should be a file name only.";

		/// <summary>
		/// Report triggered by identification of a user-defined UI class
		/// when no assembly has been specified.
		/// </summary>
		private const string REPORT_NEED_ASSEMBLY = "The Assembly element must be specified to use user-defined UI classes.";

		/// <summary>
		/// Report triggered by attribute not be a valid version scheme.
		/// This is largely due to its intended use as a version number.
		/// </summary>
		private const string REPORT_INVALID_VERSION = "Attribute '{0}' must be a valid version string in the form of byte.byte.word. or word.word.word.word The value was '{1}'.";

		/// <summary>
		/// Warning in the case of a package whose MSI is available but whose
		/// upgrade code or product code has been provided.
		/// </summary>
		private const string REPORT_EXTRANEOUS_MSI_CODES = "The upgrade code or product code attribute for package '{0}' should not be specified. They are ignored and taken from the MSI itself.";

		/// <summary>
		/// Warning in the case of a tracked package whose product code
		/// has been provided.
		/// </summary>
		private const string REPORT_EXTRANEOUS_PRODUCT_CODE = "The product code attribute for package '{0}' should not be specified and will be ignored. For tracked packages, only an package ID is needed.";

		/// <summary>
		/// Warning in the case of an untracked package whose upgrade code
		/// has been provided.
		/// </summary>
		private const string REPORT_EXTRANEOUS_UPGRADE_CODE = "The package ID attribute for package '{0}' should not be specified and will be ignored. For untracked packages, only an product code is needed.";

		/// <summary>
		/// Error in the case of an absent untracked package whose product code
		/// and hence whose ID cannot be determined.
		/// </summary>
		private const string REPORT_MISSING_PRODUCT_CODE = "Missing product code for package '{0}'. A product code is required for absent, untracked packages.";

		/// <summary>
		/// Error in the case of an absent tracked package whose package ID
		/// has not been provided.
		/// </summary>
		private const string REPORT_MISSING_UPGRADE_CODE = "Missing package ID for for package '{0}'. A package ID is required for absent, tracked, packages.";

		#endregion

		#region Instance data

		/// <summary>
		/// Namespace manager used in reading from the suite description file.
		/// </summary>
		private XmlNamespaceManager nsManager;

		/// <summary>
		/// The highest suite schema version that this code understands
		/// </summary>
		private static readonly Version highestSchemaVersionAccepted = new Version(1, 8);

		/// <summary>
		/// The suite ID.
		/// </summary>
		internal string SuiteID { get; private set; }

		/// <summary>
		/// The suite version.
		/// </summary>
		internal Version SuiteVersion { get; private set; }

		/// <summary>
		/// Settings controlling the UI.
		/// </summary>
		private InterfaceSettings uiSettings;

		/// <summary>
		/// Settings controlling the system registration.
		/// </summary>
		private ARPSettings systemRegistration;

		/// <summary>
		/// The data search model: basically just a symbol table stack.
		/// </summary>
		private SymbolTableStack dataStore;

		/// <summary>
		/// Provides access to data store model.
		/// </summary>
		internal SymbolTableStack DataStore {
			get { return dataStore; }
		}

		/// <summary>
		/// The packages present in the suite. The name of package is the 
		/// key assigned to it.
		/// </summary>
		private IDictionary<string, InstallerPackage> packages;

		/// <summary>
		/// The installation task.
		/// </summary>
		private Task installTask;

		/// <summary>
		/// The remove task.
		/// </summary>
		private Task removeTask;

		/// <summary>
		/// The repair task.
		/// </summary>
		private Task repairTask;

		/// <summary>
		/// A compiler used to check identifiers.
		/// </summary>
		private static readonly CodeDomProvider compiler = new CSharpCodeProvider();

		#endregion

		#region Interface

		/// <summary>
		/// Creates an instance using data from an XML suite file.
		/// </summary>
		/// <param name="suiteFilePath">The path to the suite file.</param>
		internal Suite(PathString suiteFilePath) {
			System.Diagnostics.Trace.WriteLine("In Suite.Suite");
			try {

				// Create the data store we need, put it...
				//  .. here the workflows can use it
				//  .. here the custom action compilation tools can use it
				//  .. here chainer services can make it available to user case with DataRefs
				SymbolTableFrame store = new SymbolTableFrame();
				dataStore = new SymbolTableStack(store);
				// These static hooks must be wired before any parsing starts. Token strings are
				// expanded while loading, for example the first package file when checking whether
				// it exists, and DataRef tokens resolve through this store.
				TokenString.DataRefReplacement.Store = dataStore;
				CollectStep.Store = dataStore;
				ChainerServices.UILevel = Program.Interface.Level;
				ChainerServices.DataStore = dataStore;
				packages = new Dictionary<string, InstallerPackage>();
				XPathNavigator suiteNav = LoadXML(suiteFilePath, new XmlSchemaSet());
				// The first load passes an empty schema set, so nothing is checked against the
				// suite schema yet. It only reads SchemaVersion so the right parser can be chosen.
				// The callback throws only on errors, and undeclared elements produce no error
				// here. The file is then loaded a second time, with the version 1 schema, inside
				// ParseSuiteVersion1.
				Version schemaVersion = new Version(suiteNav.SelectSingleNode("/chn:Suite", nsManager).GetAttribute("SchemaVersion", ""));

				// There are various backward-compatible changes that can cause a 
				// suite written for a later version to still run on this version. 
				// But if the schema version is too high, we need to abort with a useful 
				// report.
				if (schemaVersion > highestSchemaVersionAccepted) {
					throw new SuiteLoadException
						("The suite file is of a higher version than this Chainer version can handle. " +
						"Please use an updated Chainer with this suite file.", suiteNav);
				}
				Program.Logger.Log.Info(string.Format("Loading version {0} suite.", schemaVersion));

				// Only a major version of 1 fills in the model. Any other version at or below the
				// accepted maximum passes the check above but parses nothing, so the tasks,
				// settings and packages stay null or empty.
				if (schemaVersion.Major == 1)
					ParseSuiteVersion1(suiteFilePath, store);

			} catch (SuiteLoadException) {
				// A SuiteLoadException already carries the node or report it was raised with, so
				// it passes through unwrapped. Every other failure is wrapped with the file path.
				// This includes a bad GUID, a number that will not parse, a duplicate key or an
				// unknown package name.
				throw; // rethrow SuiteLoadException 
			} catch (Exception except) {
				throw new SuiteLoadException(string.Format(REPORT_SUITE_LOAD_ERROR, suiteFilePath), except);
			}
			// Packages are published to ChainerServices only after the whole suite has loaded. A
			// failed load therefore never leaves a partial package set there.
			foreach (KeyValuePair<string, InstallerPackage> pair in packages) {
				ChainerServices.Packages.Add(pair.Key, pair.Value);
			}
			System.Diagnostics.Trace.WriteLine("Out Suite.Suite");
		}


		/// <summary>
		/// Return a named task. A task exists for each of its three forms
		/// installation, removal and repair. The name of these tasks is defined
		/// in the <see cref="Task.TaskOperation"/> enum.
		/// </summary>
		/// <param name="taskName">The name of the task.</param>
		/// <returns>The task.</returns>
		internal Task GetTask(Task.TaskOperation taskName) {
			// Any operation not listed yields null.
			Task result = null;
			switch (taskName) {
			case Task.TaskOperation.Installation:
				result = installTask;
				break;
			case Task.TaskOperation.Removal:
				result = removeTask;
				break;
			case Task.TaskOperation.Repair:
				result = repairTask;
				break;
			}
			return result;
		}

		#endregion

		#region Object overrides

		/// <summary>
		/// Converts the current instance to its equivalent string representation.
		/// </summary>
		/// <returns>The string representation of the object.</returns>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(GetType().FullName + ": ");
			sb.AppendFormat("Suite ID: {0}, Version {1}\r\n", SuiteID, SuiteVersion);

			sb.AppendLine("System Registration");
			sb.AppendLine(systemRegistration == null ? "none" : systemRegistration.ToString());
			sb.AppendLine();

			sb.AppendLine("Interface");
			sb.AppendLine(uiSettings.ToString());
			sb.AppendLine();

			sb.AppendLine("DataStore");
			sb.AppendLine(dataStore.ToString());
			sb.AppendLine();

			sb.AppendLine("Packages");
			sb.AppendLine(packages.ToString());
			sb.AppendLine();

			sb.AppendLine("Install task");
			sb.AppendLine(installTask.ToString());
			sb.AppendLine();

			sb.AppendLine("Remove task");
			sb.AppendLine(removeTask.ToString());
			sb.AppendLine();

			sb.AppendLine("Repair task");
			sb.AppendLine(repairTask.ToString());

			// Trimming drops the final line break.
			return sb.ToString().Trim();
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Only errors fail the load. Validation warnings are ignored.
		/// </summary>
		private void ValidationCallBack(object sender, ValidationEventArgs invalidEvent) {
			if (invalidEvent.Severity == XmlSeverityType.Error) {
				throw new SuiteLoadException(REPORT_VALIDATION_ERROR, invalidEvent.Exception);
			}
		}

		/// <summary>
		/// Returns a path that is the same as the first path argument but
		/// with the file name replaced with the result argument.
		/// </summary>
		/// <param name="path">Any path with a file name.</param>
		/// <param name="newFileName">The file name.</param>
		/// <returns>The result path.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="path"/>
		/// or <paramref name="newFileName"/>is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentException"><paramref name="path"/>is blank
		/// or <paramref name="newFileName"/>contains more than a simple file name.</exception>
		private static PathString ChangeFileName(PathString path, PathString newFileName) {
			if (path == null) {
				throw new ArgumentNullException("path");
			}
			if (newFileName == null) {
				throw new ArgumentNullException("newFileName");
			}
			path = path.NormalForm();
			if (!path.HasFileName) {
				throw new ArgumentException(string.Format(REPORT_NO_FILE_NAME, path), "path");
			}
			if (!newFileName.HasFileName) {
				throw new ArgumentException(string.Format(REPORT_NO_FILE_NAME, newFileName), "newFileName");
			}
			if (newFileName != newFileName.FileName) {
				throw new ArgumentException(string.Format(REPORT_NOT_JUST_A_FILENAME, newFileName), "newFileName");
			}
			PathString result;
			if (path.HasVolume && path.HasDirectory) {
				result = path.Volume.Add(path.Directories.Add(newFileName));
			} else if (path.HasVolume) {
				result = path.Volume.Add(newFileName);
			} else if (path.HasDirectory) {
				result = path.Directories.Add(newFileName);
			} else {
				result = newFileName;
			}
			return result;
		}

		/// <summary>
		/// Loads the suite XML and returns an XML navigator for it.
		/// </summary>
		/// <param name="suiteFilePath">The path to the suite file.</param>
		/// <param name="schemas">The set of XSD schemas used to validate existing definitions.</param>
		/// <returns></returns>
		private XPathNavigator LoadXML(PathString suiteFilePath, XmlSchemaSet schemas) {
			System.Diagnostics.Trace.WriteLine("In Suite.LoadXML");
			// Configure XML reader and use it to load a 
			// navigator for the file
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.IgnoreProcessingInstructions = true;
			settings.IgnoreWhitespace = true;
			settings.ValidationType = ValidationType.Schema;
			settings.Schemas = schemas;
			settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
			XPathNavigator suiteNav;
			// XPathDocument reads the whole file into memory, so the reader can be disposed before
			// the navigator is used.
			using (XmlReader reader = XmlReader.Create(suiteFilePath.ToString(), settings)) {
				XPathDocument doc = new XPathDocument(reader);
				suiteNav = doc.CreateNavigator();
			}
			// The namespace manager is rebuilt on every load against the new document's name
			// table. The "chn" prefix used in every query depends on it.
			nsManager = new XmlNamespaceManager(suiteNav.NameTable);
			nsManager.AddNamespace("chn", SUITE_NAMESPACE);
			System.Diagnostics.Trace.WriteLine("Out Suite.LoadXML");
			return suiteNav;
		}

		/// <summary>
		/// Consider only the suite file content for a suite described
		/// by a version 1.x version suite file.
		/// </summary>
		/// <param name="suiteFilePath"></param>
		/// <param name="dataStoreBase"></param>
		private void ParseSuiteVersion1(PathString suiteFilePath, SymbolTableFrame dataStoreBase) {
			System.Diagnostics.Trace.WriteLine("In Suite.LoadSuiteVersion1");
			// Load the suite version 1 schema
			XmlSchemaSet schemas = new XmlSchemaSet();
			using(Stream exeRes = Assembly.GetExecutingAssembly().GetManifestResourceStream("Garletor.Tools.Chainer.Suitev1.xsd")) {
				schemas.Add(SUITE_NAMESPACE, XmlReader.Create(exeRes));
			}
			// Load the suite file
			XPathNavigator suiteNav = LoadXML(suiteFilePath, schemas);

			// extract purely nominal elements from the suite description.
			XPathNavigator node = suiteNav.SelectSingleNode("/chn:Suite", nsManager);
			SuiteVersion = new Version(node.GetAttribute("SuiteVersion", ""));
			if (SuiteVersion == new Version(0,0,0)) {
				throw new SuiteLoadException("Bad developer found: suite version cannot be 0.0.0.", node);
			}

			SuiteID = node.GetAttribute("SuiteID", "").Trim();
			if (SuiteID == "") {
				throw new SuiteLoadException("Bad developer found: suite ID cannot be blank.", node);
			}
			// The tracker is created from the ID and version before packages are parsed, so
			// tracked packages built below see the right suite.
			Program.Tracker = new PackageTracker(SuiteID, SuiteVersion);

			// Extract the parameters describing the ARP entry, if any.
			ParseSystemRegistration(
				suiteNav.SelectSingleNode("/chn:Suite/chn:SystemRegistration", nsManager),
				suiteFilePath, SuiteID);

			// 1) Load the default symbol table. If nothing is loaded
			// the existing symbol table is used.
			ParseSymbolTable(
				suiteNav.SelectSingleNode("/chn:Suite/chn:DataStore", nsManager), dataStoreBase);
			// 2) Parse the user interface.
			uiSettings = ParseInterface(
				suiteNav.SelectSingleNode("/chn:Suite/chn:Interface", nsManager));
			Program.Interface.Settings = uiSettings;

			// 3) Load packages
			ParsePackageList(
				suiteNav.SelectSingleNode("/chn:Suite/chn:Packages", nsManager));

			// 4) Figure out the install task
			installTask = ParseTask(
				suiteNav.SelectSingleNode("/chn:Suite/chn:OnInstall", nsManager), Task.TaskOperation.Installation);

			// 5) Figure out the remove task
			removeTask = ParseTask(
				suiteNav.SelectSingleNode("/chn:Suite/chn:OnRemove", nsManager), Task.TaskOperation.Removal);

			// 6) Figure out the repair task
			repairTask = ParseTask(
				suiteNav.SelectSingleNode("/chn:Suite/chn:OnRepair", nsManager), Task.TaskOperation.Repair);
			System.Diagnostics.Trace.WriteLine("Out Suite.LoadSuiteVersion1");
		}

		/// <summary>
		/// Determines the settings that are associated with the system
		/// registration.
		/// </summary>
		/// <param name="systemRegistrationNode">The node for the system
		/// registration element.</param>
		private void ParseSystemRegistration(XPathNavigator systemRegistrationNode, PathString suiteFilePath, string suiteID) {
			if (systemRegistrationNode == null) {
				return; // no definition
			}
			ARPSettings settings = new ARPSettings(suiteID);
			settings.SuiteFilePath = suiteFilePath;
			XPathNavigator iconNode = systemRegistrationNode.SelectSingleNode("chn:Icon", nsManager);
			if (iconNode == null) {
				// With no Icon element, the entry falls back to msiexec.exe in the system folder,
				// at icon index 0.
				settings.IconPath = new TokenString(Environment.GetFolderPath(
					Environment.SpecialFolder.System) + @"\msiexec.exe");
				settings.IconIndex = 0;
			} else {
				settings.IconPath = ParseTokenString(iconNode);
				settings.IconIndex = int.Parse(iconNode.GetAttribute("Index", ""));
			}
			XPathNavigator sourceNode = systemRegistrationNode.SelectSingleNode("chn:Source", nsManager);
			if (sourceNode != null) {
				settings.SourcePath = ParseTokenString(sourceNode);
			}
			XPathNavigator readmeNode = systemRegistrationNode.SelectSingleNode("chn:ReadMe", nsManager);
			if (readmeNode != null) {
				settings.ReadMePath = ParseTokenString(readmeNode);
			}
			XPathNavigator uninstallCommandNode = systemRegistrationNode.SelectSingleNode("chn:UninstallCommand", nsManager);
			if (uninstallCommandNode != null) {
				settings.UninstallCommand = ParseTokenString(uninstallCommandNode);
			} else {
				// The default uninstall command reruns this executable on the same suite file with
				// the remove task. Both paths are quoted so spaces in them survive. The silent
				// form below drops -confirm and uses uilevel none.
				settings.UninstallCommand = new TokenString(
					string.Format(@"""{0}"" -task remove -suite ""{1}"" -confirm -uilevel all -noconsole -loglevel all", Application.ExecutablePath, suiteFilePath.ToString()));
			}
			XPathNavigator silentUninstallCommandNode = systemRegistrationNode.SelectSingleNode("chn:SilentUninstallCommand", nsManager);
			if (silentUninstallCommandNode != null) {
				settings.SilentUninstallCommand = ParseTokenString(silentUninstallCommandNode);
			} else {
				settings.SilentUninstallCommand = new TokenString(
					string.Format(@"""{0}"" -task remove -suite ""{1}"" -uilevel none -noconsole -loglevel all", Application.ExecutablePath, suiteFilePath.ToString()));
			}
			XPathNavigator modifyCommandNode = systemRegistrationNode.SelectSingleNode("chn:ModifyPath", nsManager);
			if (modifyCommandNode != null) {
				settings.ModifyPath = ParseTokenString(modifyCommandNode);
			} else {
				settings.ModifyPath = new TokenString(
					string.Format(@"""{0}"" -task install -suite ""{1}"" -uilevel all -noconsole -loglevel all", Application.ExecutablePath, suiteFilePath.ToString()));
			}
			XPathNavigator repairCommandNode = systemRegistrationNode.SelectSingleNode("chn:RepairPath", nsManager);
			if (repairCommandNode != null) {
				settings.RepairPath = ParseTokenString(repairCommandNode);
			} else {
				settings.RepairPath = new TokenString(
					string.Format(@"""{0}"" -task repair -confirm -suite ""{1}"" -uilevel all -noconsole -loglevel all", Application.ExecutablePath, suiteFilePath.ToString()));
			}

			settings.Name = systemRegistrationNode.GetAttribute("Name", "");
			string s = systemRegistrationNode.GetAttribute("Comments", "");
			if (s != "") {
				settings.Comments = s;
			}
			s = systemRegistrationNode.GetAttribute("UpdatesLink", "");
			if (s != "") {
				settings.UpdatesLink = new System.Uri(s);
			}
			settings.Contact = systemRegistrationNode.GetAttribute("Contact", "");
			// HelpLink and AboutLink are read with no empty check. An absent attribute gives "",
			// and new Uri("") throws, which fails the load. UpdatesLink, by contrast, is only set
			// when present.
			settings.HelpLink = new System.Uri(systemRegistrationNode.GetAttribute("HelpLink", ""));
			settings.HelpTelephone = systemRegistrationNode.GetAttribute("HelpTelephone", "");
			settings.Publisher = systemRegistrationNode.GetAttribute("Publisher", "");
			// Language must be a non-negative integer LCID. Anything else throws from uint.Parse.
			settings.LanguageLCID = uint.Parse(systemRegistrationNode.GetAttribute("Language", ""));
			settings.AboutLink = new System.Uri(systemRegistrationNode.GetAttribute("AboutLink", ""));
			s = systemRegistrationNode.GetAttribute("Version", "");
			if (s != "") {
				settings.Version = ParseVersionAttribute(systemRegistrationNode, "Version");
			} else {
				// With no Version attribute, the suite's own SuiteVersion is used. It is located
				// by an absolute path from the root, and it must also have three or four
				// components.
				settings.Version = ParseVersionAttribute(systemRegistrationNode.SelectSingleNode("/chn:Suite", nsManager), "SuiteVersion");
			}
			s = systemRegistrationNode.GetAttribute("AllowModify", "");
			// "true" and "1" are the two XML Schema spellings of a true boolean. Anything else,
			// including an absent attribute, means false.
			settings.AllowModify = (s == "true" || s == "1");
			s = systemRegistrationNode.GetAttribute("AllowRepair", "");
			settings.AllowRepair = (s == "true" || s == "1");
			s = systemRegistrationNode.GetAttribute("UninstallChange", "");
			settings.UninstallChange = (s == "true" || s == "1");

			systemRegistration = settings;
		}

		/// <summary>
		/// Process a symbol table node by adding each parsed initialiser
		/// statement to the symbol table.
		/// </summary>
		/// <param name="symbolTableNode">The symbol table node being parsed.</param>
		/// <param name="symbols">The symbol table to which initialiser statements are added.</param>
		private void ParseSymbolTable(XPathNavigator symbolTableNode, SymbolTableFrame symbols) {
			// The navigator is cloned so that walking the children does not move the caller's
			// navigator.
			XPathNavigator symbolTableContentNav = symbolTableNode.Clone();
			// Check there are child elements under the symbol table element
			if (!symbolTableContentNav.MoveToFirstChild()) {
				return; // no content
			}
			do {
				// Only Set children add entries. Other children, such as the CollectorFile of a
				// Collect step, are skipped.
				if (symbolTableContentNav.Name == "Set") {
					KeyValuePair<string, Expression<object>> value = ParseNamedExpressionString(symbolTableContentNav);
					// Each expression is evaluated at load time, in document order. The stored
					// value is the result, not the expression. A repeated name overwrites the
					// earlier value.
					symbols[value.Key] = value.Value.Evaluate();
					if (symbolTableContentNav.GetAttribute("Hidden", "") == "true" || symbolTableContentNav.GetAttribute("Hidden", "") == "1") {
						symbols.Hide(value.Key);
					}
				}
			} while (symbolTableContentNav.MoveToNext());
		}

		/// <summary>
		/// Determines the settings that are associated with the user interface.
		/// </summary>
		/// <param name="interfaceNode">The node for the interface element.</param>
		private InterfaceSettings ParseInterface(XPathNavigator interfaceNode) {
			string s;
			InterfaceSettings settings = new InterfaceSettings();
			// get the assembly and check whether assemblies are permitted!
			XPathNavigator assemblyPathNode = interfaceNode.SelectSingleNode("chn:Assembly", nsManager);
			if (assemblyPathNode != null) {
				s = assemblyPathNode.GetAttribute("Name", "");
				if (s != "") {
					settings.CustomUIAssemblyName = s;
				}
			}
			XPathNavigator frameNode = interfaceNode.SelectSingleNode("chn:Frame", nsManager);
			if (frameNode != null) {
				s = frameNode.GetAttribute("Width", "");
				if (s != "") {
					settings.FrameWidth = int.Parse(s);
				}
				s = frameNode.GetAttribute("Height", "");
				if (s != "") {
					settings.FrameHeight = int.Parse(s);
				}
				s = frameNode.GetAttribute("Title", "");
				if (s != "") {
					settings.Title = s;
				} else {
					// When the frame has no Title, the window title falls back to the Name of the
					// SystemRegistration element, if there is one.
					XPathNavigator systemRegNode = interfaceNode.SelectSingleNode("/chn:Suite/chn:SystemRegistration", nsManager);
					if (systemRegNode != null) {
						s = systemRegNode.GetAttribute("Name", "");
						if (s != "") {
							settings.Title = s;
						}
					}
				}

				// is there also a user-defied frame to be used? if so get its class name and check we are allowed one?
				s = frameNode.GetAttribute("Class", "");
				// A custom frame class is loaded from the user assembly, so naming one without an
				// Assembly element is rejected at load time.
				if (s != "") {
					settings.FrameClassName = s;
					if (assemblyPathNode == null) {
						throw new SuiteLoadException(REPORT_NEED_ASSEMBLY, frameNode);
					}
				}
			}

			// get progress counter overrides and check we are allowed to use them because we have an assembly
			XPathNavigator progressCounter = interfaceNode.SelectSingleNode("chn:ProgressCounter", nsManager);
			if (progressCounter != null) {
				s = progressCounter.GetAttribute("BoundedClass", "");
				if (s != "") {
					settings.BoundedProgressClassName = s;
					if (assemblyPathNode == null) {
						throw new SuiteLoadException(REPORT_NEED_ASSEMBLY, frameNode);
					}
				}
				s = progressCounter.GetAttribute("EndlessClass", "");
				if (s != "") {
					settings.EndlessProgressClassName = s;
					if (assemblyPathNode == null) {
						throw new SuiteLoadException(REPORT_NEED_ASSEMBLY, frameNode);
					}
				}
			}

			return settings;
		}

		/// <summary>
		/// Adds all the packages from a package list to the available package set.
		/// </summary>
		/// <param name="packageListNode">The package list node.</param>
		private void ParsePackageList(XPathNavigator packageListNode) {
			// All MSI packages are added before all executable packages, whatever their order in
			// the file. Package names share one dictionary, so a name used twice, in either kind,
			// throws from Add.
			foreach (XPathNavigator navigator in packageListNode.SelectChildren("MSIPackage", SUITE_NAMESPACE)) {
				InstallerPackage result = ParseMSIPackage(navigator);
				packages.Add(result.Name, result);
			}
			foreach (XPathNavigator navigator in packageListNode.SelectChildren("ExecutablePackage", SUITE_NAMESPACE)) {
				InstallerPackage result = ParseExecutablePackage(navigator);
				packages.Add(result.Name, result);
			}
		}

		/// <summary>
		/// Process an MSI package node.
		/// </summary>
		/// <param name="packageNode">Node for an MSI package.</param>
		private MSIPackage ParseMSIPackage(XPathNavigator packageNode) {
			IList<TokenString> files = new List<TokenString>();
			foreach (XPathNavigator fileNode in packageNode.SelectChildren("File", SUITE_NAMESPACE)) {
				files.Add(ParseTokenString(fileNode));
			}

			MSIPackage result;
			// If the first source file is present we don't need to know anything about the
			// MSI. A relative path is taken from the suite's folder, as the package takes it.
			bool msiDefAvailable = File.Exists(new PathString(files[0].Expand()).Resolve(
				new FileSpy().SpecialFolderPath(FileSpy.SpecialFolder.SuitesDirectory)).ToString());
			// "true" and "1" are the XML Schema spellings of true.
			bool track = (packageNode.GetAttribute("Track", "") == "true" || packageNode.GetAttribute("Track", "") == "1");
			bool removeAnyVersion = (packageNode.GetAttribute("RemoveAnyVersion", "") == "true" || packageNode.GetAttribute("RemoveAnyVersion", "") == "1");
			string name = ParseNameStringAttribute(packageNode, "Name");
			// An absent code gives Guid.Empty, which the checks below treat as "not given".
			string productCodeString = packageNode.GetAttribute("ProductCode", "").ToUpper();
			string upgradeCodeString = packageNode.GetAttribute("ID", "").ToUpper();
			Guid packageID = (upgradeCodeString == "") ? Guid.Empty : new Guid(upgradeCodeString);
			Guid msiProductCode = (productCodeString == "") ? Guid.Empty: new Guid(productCodeString);

			// There are three cases. If the MSI file is present, the codes are read from the MSI
			// and any given codes are only warned about. If the package is absent but tracked, or
			// removes any version, it needs the package ID. If it is absent and untracked, it
			// needs the product code.
			if (msiDefAvailable) {
				// Check for developer errors
				if (msiProductCode != Guid.Empty || packageID != Guid.Empty) {
					Program.Logger.Log.Warn(string.Format(REPORT_EXTRANEOUS_MSI_CODES, name));
				}
				result = new MSIPackage(name, track, files[0], removeAnyVersion);
			} else if (track || removeAnyVersion) {
				// Check for developer errors
				if (packageID == Guid.Empty) {
					throw new SuiteLoadException(string.Format(REPORT_MISSING_UPGRADE_CODE, name), packageNode);
				}
				if (msiProductCode != Guid.Empty) {
					Program.Logger.Log.Warn(string.Format(REPORT_EXTRANEOUS_PRODUCT_CODE, name));
				}
				result = new MSIPackage(name, track, packageID, removeAnyVersion);
			} else {
				// Check for developer errors
				if (msiProductCode == Guid.Empty) {
					throw new SuiteLoadException(string.Format(REPORT_MISSING_PRODUCT_CODE, name), packageNode);
				}
				if (packageID != Guid.Empty) {
					Program.Logger.Log.Warn(string.Format(REPORT_EXTRANEOUS_UPGRADE_CODE, name));
				}
				result = new MSIPackage(name, track, msiProductCode, removeAnyVersion);
			}
			// The first file was already passed to the constructor, so only the remaining files
			// are added.
			for (int i = 1; i < files.Count; i++) {
				result.AddFile(files[i]);
			}
			XPathNavigator node = packageNode.SelectSingleNode("chn:Installation", nsManager);   // optional
			if (node != null) {
				result.InstallationProperties = ParsePropertyList(node);
			}
			node = packageNode.SelectSingleNode("chn:Removal", nsManager);                       // optional
			if (node != null) {
				result.RemovalProperties = ParsePropertyList(node);
			}
			node = packageNode.SelectSingleNode("chn:Repair", nsManager);                        // optional
			if (node != null) {
				// Each Option value must name a ReinstallMode member exactly. The values are OR-ed
				// into one flag set. A result of 0 leaves the package's own repair options
				// untouched.
				ReinstallMode mode = 0;
				foreach (XPathNavigator navigator in node.Select("chn:Option/@Value", nsManager)) {
					mode |= (ReinstallMode)Enum.Parse(typeof(ReinstallMode), navigator.Value);
				}
				if (mode != 0) {
					result.RepairOptions = mode;
				}
			}
			return result;
		}

		/// <summary>
		/// Process an install or removeOlder node.
		/// </summary>
		/// <param name="operationNode">The node object to process.</param>
		/// <returns>A dictionary defining the properties to be set.
		/// The keys are names property names and the values are token strings
		/// resolving to property values.</returns>
		private IDictionary<string, TokenString> ParsePropertyList(XPathNavigator operationNode) {
			IDictionary<string, TokenString> properties = new Dictionary<string, TokenString>();
			foreach (XPathNavigator nav in operationNode.SelectChildren("Property", SUITE_NAMESPACE)) {
				// Property names must be unique within one element. A repeated name throws from
				// Add.
				properties.Add(nav.GetAttribute("Name", ""), ParseTokenString(nav));
			}
			return properties;
		}

		/// <summary>
		/// Process an executable packages node.
		/// </summary>
		/// <param name="packageNode">Node for an executable package.</param>
		private ExecutablePackage ParseExecutablePackage(XPathNavigator packageNode) {
			string packageName = ParseNameStringAttribute(packageNode, "Name");

			IList<TokenString> files = new List<TokenString>();
			foreach (XPathNavigator fileNode in packageNode.SelectChildren("File", SUITE_NAMESPACE)) {
				files.Add(ParseTokenString(fileNode));
			}
			Expression<bool> installedCheck = null;
			XPathNavigator installedCheckNode = packageNode.SelectSingleNode("chn:InstalledCheck", nsManager);          // optional
			if (installedCheckNode != null) {
				installedCheck = ParseExpressionString<bool>(installedCheckNode);
			}
			TokenString installedPath = null;
			XPathNavigator installedPathNode = packageNode.SelectSingleNode("chn:InstalledPath", nsManager);            // optional
			if (installedPathNode != null) {
				installedPath = ParseTokenString(installedPathNode);
			}

			// At least one File element is needed, and the first one is passed to the constructor
			// as the main file.
			ExecutablePackage result = new ExecutablePackage(packageName, files[0], installedCheck, installedPath);
			for (int i = 1; i < files.Count; i++) {
				result.AddFile(files[i]);
			}
			XPathNavigator node = packageNode.SelectSingleNode("chn:Installation", nsManager);
			if (node != null) {
				// A Command element is required inside Installation. Both checks that follow are
				// optional.
				Command installCommand = new Command(
					ParseTokenString(node.SelectSingleNode("chn:Command", nsManager)));

				XPathNavigator checkNode = node.SelectSingleNode("chn:SuccessCheck", nsManager); // optional
				if (checkNode != null) {
					installCommand.SuccessCheck = ParseExpressionString<bool>(checkNode);
				}
				XPathNavigator cancelledNode = node.SelectSingleNode("chn:CancelledCheck", nsManager); // optional
				if (cancelledNode != null) {
					installCommand.CancelledCheck = ParseExpressionString<bool>(cancelledNode);
				}

				result.InstallCommand = installCommand;
			}

			node = packageNode.SelectSingleNode("chn:Removal", nsManager);
			if (node != null) {
				Command removeCommand = new Command(
					ParseTokenString(node.SelectSingleNode("chn:Command", nsManager)));

				XPathNavigator checkNode = node.SelectSingleNode("chn:SuccessCheck", nsManager); // optional
				if (checkNode != null) {
					removeCommand.SuccessCheck = ParseExpressionString<bool>(checkNode);
				}
				XPathNavigator cancelledNode = node.SelectSingleNode("chn:CancelledCheck", nsManager); // optional
				if (cancelledNode != null) {
					removeCommand.CancelledCheck = ParseExpressionString<bool>(cancelledNode);
				}

				result.RemoveCommand = removeCommand;
			}

			return result;
		}

		/// <summary>
		/// Process a task node.
		/// </summary>
		/// <param name="taskNode">The node object to process.</param>
		private Task ParseTask(XPathNavigator taskNode, Task.TaskOperation operation) {
			
			// Check whether there that are any content elements
			XPathNavigator element = taskNode.SelectSingleNode("chn:DataCollection", nsManager);   // optional
			// Process data collection if there is some. An absent element gives an empty workflow.
			DataCollectionWorkflow dataCollection = new DataCollectionWorkflow();
			if (element != null) {
				ParseWorkflow(element, dataCollection);
			}
			
			// System alteration...
			element = taskNode.SelectSingleNode("chn:SystemAlteration", nsManager);   // optional
			SystemAlterationWorkflow systemAlteration = new SystemAlterationWorkflow(operation);
			// Include ARP registration if defined for installs and repairs
			if (systemRegistration != null) {
				if (operation == Task.TaskOperation.Installation || operation == Task.TaskOperation.Repair) {
					systemAlteration.AddStep(new RegisterARPStep(systemRegistration));
				}
			}
			if (element != null) {
				ParseWorkflow(element, systemAlteration);
			}
			// Include ARP deregistration if defined for removals
			if (systemRegistration != null) {
				if (operation == Task.TaskOperation.Removal) {
					systemAlteration.AddStep(new DeregisterARPStep(systemRegistration.ID));
				}
			}

			return new Task(operation, dataCollection, systemAlteration);
		}

		/// <summary>
		/// Process a workflow node.
		/// </summary>
		/// <param name="workflowNode">The node object to process.</param>
		/// <param name="workflow">The workflow object to populate.</param>
		private void ParseWorkflow(XPathNavigator workflowNode, WorkflowBase workflow) {
			XPathNavigator workflowContentNav = workflowNode.Clone();
			// Check there are child elements under the workflow element
			if (!workflowContentNav.MoveToFirstChild()) {
				return; // no content
			}
			// Steps are added in document order. Unrecognised elements, such as a Condition child,
			// make ParseStep return null and are skipped.
			do {
				StepBase step = ParseStep(workflowContentNav);
				if (step != null) {
					workflow.AddStep(step);
				}
			} while (workflowContentNav.MoveToNext());
		}

		/// <summary>
		/// Process a step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		private StepBase ParseStep(XPathNavigator stepNode) {
			StepBase step = null;
			// The navigator is cloned so the Condition lookup and attribute reads below leave the
			// caller's position unchanged, because the caller keeps iterating siblings.
			stepNode = stepNode.Clone();
			// Element names are matched exactly, including case. Anything not listed returns null.
			switch (stepNode.Name) {
				case "Terminate":
					step = ParseTerminateStep(stepNode);
					break;
				case "SelfDestruct":
					step = ParseSelfDestructStep(stepNode);
					break;
				case "Delete":
					step = ParseDeleteStep(stepNode);
					break;
				case "Collect":
					step = ParseCollectStep(stepNode);
					break;
				case "InstallPackage":
					step = ParseInstallPackageStep(stepNode);
					break;
				case "RemovePackage":
					step = ParseRemovePackageStep(stepNode);
					break;
				case "RepairPackage":
					step = ParseRepairPackageStep(stepNode);
					break;
				case "FrameState":
					step = ParseFrameStep(stepNode);
					break;
				case "RebootIfRequired":
					step = ParseRebootStep(stepNode);
					break;
				case "Test":
					step = new TestStep();
					break;
			}
			if (step != null) {
				// Condition, ShowInProgress and Description apply to every step type, so they are
				// read here instead of in each step parser.
				XPathNavigator conditionNode = stepNode.SelectSingleNode("chn:Condition", nsManager); // optional
				if (conditionNode != null) {
					step.Condition = ParseExpressionString<bool>(conditionNode);
				}
				step.ShowInProgress = (stepNode.GetAttribute("ShowInProgress", "") == "true" || stepNode.GetAttribute("ShowInProgress", "") == "1");
				string s = stepNode.GetAttribute("Description", "");
				if (s != "") {
					step.Description = s;
				}
			}
			return step;
		}

		/// <summary>
		/// Process a terminate step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A terminate step.</returns>
		private Terminator ParseTerminateStep(XPathNavigator stepNode) {
			return new Terminator(stepNode.GetAttribute("Reason", ""));
		}

		/// <summary>
		/// Process a self-destruct step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A self-destruct step.</returns>
		private SelfDestructStep ParseSelfDestructStep(XPathNavigator stepNode) {
			return new SelfDestructStep();
		}

		/// <summary>
		/// Process a delete step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A delete step.</returns>
		private DeleteStep ParseDeleteStep(XPathNavigator stepNode) {
			IList<TokenString> fileList = new List<TokenString>();
			foreach (XPathNavigator fileNode in stepNode.SelectChildren("File", SUITE_NAMESPACE)) {
				fileList.Add(ParseTokenString(fileNode));
			}
			return new DeleteStep(fileList);
		}

		/// <summary>
		/// Process a reboot-if-required step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A reboot-if-required step.</returns>
		private RebootIfRequiredStep ParseRebootStep(XPathNavigator stepNode) {
			return new RebootIfRequiredStep();
		}

		/// <summary>
		/// Process a Collect step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A collect step.</returns>
		private CollectStep ParseCollectStep(XPathNavigator stepNode) {
			XPathNavigator collectorFileNode = stepNode.SelectSingleNode("chn:CollectorFile", nsManager);
			SymbolTableFrame symbolTable = new SymbolTableFrame();
			// The step node itself is passed, so its Set children become the collector's own
			// symbol table, separate from the suite data store.
			ParseSymbolTable(stepNode, symbolTable);
			return new CollectStep(collectorFileNode.GetAttribute("Class", ""),
				ParseTokenString(collectorFileNode), symbolTable);
		}

		/// <summary>
		/// Process an InstallPackage step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>An install step.</returns>
		private InstallStep ParseInstallPackageStep(XPathNavigator stepNode) {
			string packageName = ParseNameStringAttribute(stepNode, "Package");
			// The package must have been declared in the Packages section. An unknown name throws
			// KeyNotFoundException, and the constructor wraps it as a load error.
			return new InstallStep(packages[packageName]);
		}

		/// <summary>
		/// Process a RemovePackage step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A package remove step.</returns>
		private RemoveStep ParseRemovePackageStep(XPathNavigator stepNode) {
			string packageName = ParseNameStringAttribute(stepNode, "Package");
			return new RemoveStep(packages[packageName]);
		}

		/// <summary>
		/// Process a RepairPackage step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A package repair step.</returns>
		private RepairStep ParseRepairPackageStep(XPathNavigator stepNode) {
			string packageName = ParseNameStringAttribute(stepNode, "Package");
			return new RepairStep(packages[packageName]);
		}

		/// <summary>
		/// Process a Display-State step node.
		/// </summary>
		/// <param name="stepNode">The node object to process.</param>
		/// <returns>A display-state step.</returns>
		private FrameStep ParseFrameStep(XPathNavigator stepNode) {
			XPathNavigator stateNode = stepNode.SelectSingleNode("@State", nsManager);
			// State must exactly name a FormWindowState member, such as Normal, Minimized or
			// Maximized. Otherwise Enum.Parse throws.
			return new FrameStep((FormWindowState)Enum.Parse(typeof(FormWindowState), stateNode.Value));
		}

		/// <summary>
		/// Process a named expression node.
		/// </summary>
		/// <param name="expressionNode">The node object to process.</param>
		/// <returns>An association of a string key to an expression.</returns>
		private KeyValuePair<string, Expression<object>> ParseNamedExpressionString(XPathNavigator expressionNode) {
			return new KeyValuePair<string, Expression<object>>(
				ParseIdentifierStringAttribute(expressionNode, "Name"), ParseExpressionString<object>(expressionNode));
		}

		/// <summary>
		/// Process an expression node.
		/// </summary>
		/// <param name="expressionNode">The node object to process.</param>
		/// <returns>An expression.</returns>
		private Expression<T> ParseExpressionString<T>(XPathNavigator expressionNode) {
			// The navigator is cloned so the caller's position is unchanged after the text and
			// Reference children are read.
			expressionNode = expressionNode.Clone();
			Expression<T> result = new Expression<T>(ParseTokenString(expressionNode));
			foreach (XPathNavigator referenceNode in expressionNode.SelectChildren(
				"Reference", SUITE_NAMESPACE)) {
				string name = referenceNode.GetAttribute("NameSpace", "");
				string assemblyPath = ParsePathStringAttribute(referenceNode, "Assembly");
				// A Reference without an Assembly attribute is added by namespace alone. With one,
				// the assembly path goes with it.
				if (assemblyPath == "") {
					result.References.Add(name);
				} else {
					result.References.Add(name, assemblyPath);
				}
			}
			return result;
		}

		/// <summary>
		/// Process a token-expression-defining node.
		/// </summary>
		/// <param name="tokenNode">The node to process.</param>
		/// <returns>A token string.</returns>
		private TokenString ParseTokenString(XPathNavigator tokenNode) {
			tokenNode = tokenNode.Clone();
			// A token string must have at least got to content
			if (!tokenNode.MoveToFirstChild()) {
				return new TokenString("");
			}
			// The expression text must come first, because only the first text node is used. The
			// remaining siblings are read as replacement definitions.
			if (tokenNode.NodeType != XPathNodeType.Text) {
				// Hmm a text expression node would look funny.
				throw new SuiteLoadException(
					string.Format("{0} element must contain text as the first node.", tokenNode.Name), tokenNode);
			}
			// Create the token string object from the text.
			TokenString result = new TokenString(tokenNode.Value.Trim());

			// Now run through the replacement definitions
			string key = null;
			// Only the four replacement element names below are used. Other siblings, such as a
			// Reference child of an expression, are skipped.
			while (tokenNode.MoveToNext()) {
				TokenString.IReplacement replacement = null;
				switch (tokenNode.Name) {
				case "DataRef":
					key = ParseIdentifierStringAttribute(tokenNode, "Name");
					// Item is optional. When it is absent, the data item looked up is the token's
					// own Name.
					string itemName = (tokenNode.GetAttribute("Item", "") == "") ? "" : ParseIdentifierStringAttribute(tokenNode, "Item"); // optional
					string dataItemKey = (itemName == "") ? key : itemName;
					replacement = new TokenString.DataRefReplacement(dataItemKey);
					break;
				case "EnvironmentVariable":
					key = ParseIdentifierStringAttribute(tokenNode, "Name");
					string variableName = ParseNameStringAttribute(tokenNode, "Variable");
					// With no Variable attribute, the token's Name is also used as the environment
					// variable name.
					string variable = (variableName == "") ? key : variableName; // optional
					replacement = new TokenString.EnvVarReplacement(variable);
					break;
				case "RegistryValue":
					key = ParseIdentifierStringAttribute(tokenNode, "Name");
					string path = tokenNode.GetAttribute("Path", "");
					replacement = new TokenString.RegistryReplacement(path);
					break;
				case "Expression":
					key = ParseIdentifierStringAttribute(tokenNode, "Name");
					replacement = new TokenString.ExpressionReplacement<object>(ParseExpressionString<object>(tokenNode));
					break;
				}
				if (replacement != null) {
					// Each token name may be defined once per token string. A second definition is
					// rejected, not overwritten.
					if (result.HasReplacement(key)) {
						throw new SuiteLoadException(
							string.Format("There are multiple definitions for token '{0}'.", key), tokenNode);
					}
					result.Add(key, replacement);
				}
			}

			return result;
		}

		/// <summary>
		/// Process a path string.
		/// </summary>
		/// <param name="elementNode">The element to search for the attribute.</param>
		/// <param name="attributeName">The name of the attribute containing the string to parse.</param>
		/// <returns>A parsed path string.</returns>
		private string ParsePathStringAttribute(XPathNavigator elementNode, string attributeName) {
			return elementNode.GetAttribute(attributeName, "");
		}

		/// <summary>
		/// Process name string to match the NMTOKEN in XML schema (and 
		/// need not be a valid Chash identifier).
		/// </summary>
		/// <param name="elementNode">The element to search for the attribute.</param>
		/// <param name="attributeName">The name of the attribute containing the string to parse.</param>
		/// <returns>A parsed name string.</returns>
		private string ParseNameStringAttribute(XPathNavigator elementNode, string attributeName) {
			return elementNode.GetAttribute(attributeName, "");
		}

		/// <summary>
		/// Process a string to ensure it is a valid CSharp identifier.
		/// </summary>
		/// <param name="elementNode">The element to search for the attribute.</param>
		/// <param name="attributeName">The name of the attribute containing the string to parse.</param>
		/// <returns>A parsed string containing a valid CSharp identifier.</returns>
		private string ParseIdentifierStringAttribute(XPathNavigator elementNode, string attributeName) {
			string key = elementNode.GetAttribute(attributeName, "");
			// Reject empty keys or those not containing valid identifiers
			if (key == "" || !compiler.IsValidIdentifier(key)) {
				throw new SuiteLoadException(
					string.Format(REPORT_NOT_CHASH_IDENTIFIER, attributeName, key), elementNode);
			}
			return key;
		}

		/// <summary>
		/// Process a Version, or more exactly a string intended to be a <see cref="Version"/>.
		/// </summary>
		/// <param name="elementNode">The element to search for the attribute.</param>
		/// <param name="attributeName">The name of the attribute containing the string to parse.</param>
		/// <returns>The parsed version.</returns>
		/// <exception cref="SuiteLoadException"></exception>
		private Version ParseVersionAttribute(XPathNavigator elementNode, string attributeName) {
			string s = elementNode.GetAttribute(attributeName, "");
			try {
				int numComponents = s.Split(".".ToCharArray()).Length;
				if (numComponents < 3 || numComponents > 4) {
					throw new SuiteLoadException(
						string.Format(REPORT_INVALID_VERSION, attributeName, s), elementNode);
				}
				return new Version(s);
			} catch (Exception) {
				throw new SuiteLoadException(
					string.Format(REPORT_INVALID_VERSION, attributeName, s), elementNode);
			}
		}
		#endregion
	}
}
