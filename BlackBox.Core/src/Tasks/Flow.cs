/*
 * Builds a task tree from flow XML and holds three task collections, one each for the start, main
 * and complete phases. Load reads each phase element through LoadTaskCollection, which loads a
 * single sequence, conditional sequence or collection child, or else wraps all the children in a
 * new sequence. LoadChildTasks walks the child elements and hands each one, by element name, to a
 * loader in LoadTask; nested sequences and collections recurse back into LoadChildTasks. Branch,
 * pass, fail, ignore-fail and advanced-test flags come from attributes, and a conditional sequence
 * hands its explicit flags to its direct children.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BlackBox.Core.Modules;
using Durian.Interop.TouchScreen;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace BlackBox.Core.Tasks
{
    #region public class Flow
    public class Flow
    {
        /// <summary>
        /// Fallback flag values for an element that leaves out the matching attribute. Pass and
        /// fail conditions default to true; the other three default to false.
        /// </summary>
        private const bool defaultBranchCondition = false;
        private const bool defaultPassCondition = true;
        private const bool defaultFailCondition = true;
        private const bool defaultIgnoreFail = false;
        private const bool defaultAdvancedTest = false;
        /// <summary>
        /// Set either by the public constructor or directly by Load's object initializer.
        /// </summary>
        private ITaskCollection startTasks;
        private ITaskCollection completeTasks;
        private ITaskCollection mainTasks;

        /// <summary>
        /// Used only by Load, whose object initializer fills the three fields.
        /// </summary>
        private Flow()
        {
        }

        public Flow(ITaskCollection startTasks, ITaskCollection completeTasks, ITaskCollection mainTasks)
        {
            this.startTasks = startTasks;
            this.completeTasks = completeTasks;
            this.mainTasks = mainTasks;
        }

        public ITaskCollection StartTasks
        {
            get { return startTasks; }
        }

        public ITaskCollection CompleteTasks
        {
            get { return completeTasks; }
        }

        public ITaskCollection MainTasks
        {
            get { return mainTasks; }
        }

        /// <summary>
        /// Builds a generic &lt;task type="..."&gt; element by reflection on the type name,
        /// prefixed with BlackBox.Core.Tasks. The five out values report only the attributes
        /// actually present (null when absent), so LoadChildTasks can tell an explicit value from a
        /// default, while the task itself already gets the default constants. Any failure is
        /// rethrown through HandleFlowXmlError, so a null is never returned. Failures include a
        /// missing type or name attribute, an unknown type, a missing constructor or an unparsable
        /// value.
        /// </summary>
        private static ITask LoadSimpleTask(XElement taskElement, out bool? branchCondition, out bool? passCondition, out bool? failCondition, out bool? ignoreFail, out bool? advancedTest)
        {
            ITask task = null;
            branchCondition = null;
            passCondition = null;
            failCondition = null;
            ignoreFail = null;
            advancedTest = null;

            try
            {

                XAttribute typeAttribute = taskElement.Attribute("type");
                // For a name without an assembly, Type.GetType searches only the calling assembly
                // and mscorlib, so the task class must live in this assembly. If it is not found,
                // t is null and the next step throws into the catch.
                Type t = Type.GetType(string.Format("BlackBox.Core.Tasks.{0}", typeAttribute.Value));
                ConstructorInfo ci;

                // If either attribute is present, the four-argument (name, run limit, pause,
                // finishIfPass) constructor is used, and the missing one of the pair falls back to
                // false. Otherwise the (name, run limit) constructor is used, so the type must
                // offer whichever signature gets chosen.
                if (taskElement.Attribute("pause") != null || taskElement.Attribute("finishIfPass") != null)
                {
                    ci = t.GetConstructor(new Type[] { typeof(string), typeof(int), typeof(bool), typeof(bool) });
                    task = (ITask)ci.Invoke(new object[] { taskElement.Attribute("name").Value, RunLimit(taskElement), Pause(taskElement), FinishIfPass(taskElement) });
                }
                else
                {
                    ci = t.GetConstructor(new Type[] { typeof(string), typeof(int) });
                    task = (ITask)ci.Invoke(new object[] { taskElement.Attribute("name").Value, RunLimit(taskElement) });
                }

                branchCondition = BranchCondition(taskElement);
                passCondition = PassCondition(taskElement);
                failCondition = FailCondition(taskElement);
                ignoreFail = IgnoreFail(taskElement);
                advancedTest = AdvancedTest(taskElement);

                task.BranchCondition = branchCondition ?? defaultBranchCondition;
                task.PassCondition = passCondition ?? defaultPassCondition;
                task.FailCondition = failCondition ?? defaultFailCondition;
                task.IgnoreFail = ignoreFail ?? defaultIgnoreFail;
                task.AdvancedTest = advancedTest ?? defaultAdvancedTest;
            }
            catch (Exception ex)
            {
                HandleFlowXmlError(taskElement, ex);
            }

            return task;
        }

        static void HandleFlowXmlError(XElement taskElement, Exception e)
        {
            int lineNumber = -1;
            IXmlLineInfo lineInfo = taskElement;
            if (lineInfo != null && lineInfo.HasLineInfo())
            {
                lineNumber = lineInfo.LineNumber;
            }
            string message = string.Format("Invalid task element found for element: {0}.{1}", taskElement.Name,
                lineNumber > -1 ? String.Format(" On line: {0}", lineNumber) : String.Empty);
            throw new InvalidXmlTaskDescriptionException(message, e);
        }

        /// <summary>
        /// A missing runLimit attribute yields defaultRunLimit, which is 1 unless a caller passes
        /// another value, such as 0 for top-level sequences. A non-integer value makes int.Parse
        /// throw FormatException.
        /// </summary>
        private static int RunLimit(XElement taskElement, int defaultRunLimit = 1)
        {
            if (taskElement.Attribute("runLimit") == null) return defaultRunLimit;

            return int.Parse(taskElement.Attribute("runLimit").Value);
        }

        /// <summary>
        /// bool.Parse accepts "true" or "false" in any letter case and throws FormatException for
        /// anything else, such as "1" or "yes". The same rule holds for every bool attribute read
        /// below.
        /// </summary>
        private static bool Pause(XElement taskElement, bool pause = false)
        {
            if (taskElement.Attribute("pause") == null) return pause;

            return bool.Parse(taskElement.Attribute("pause").Value);
        }

        private static bool FinishIfPass(XElement taskElement)
        {
            if (taskElement.Attribute("finishIfPass") == null) return false;

            return bool.Parse(taskElement.Attribute("finishIfPass").Value);
        }

        /// <summary>
        /// Returns a nullable so that an absent attribute (null) stays distinct from an explicit
        /// "false". The four helpers below follow the same pattern for their own attributes.
        /// </summary>
        static bool? BranchCondition(XElement taskElement, bool? branchCondition = null)
        {
            if (taskElement.Attribute("branchCondition") == null) return branchCondition;

            return bool.Parse(taskElement.Attribute("branchCondition").Value);
        }

        static bool? PassCondition(XElement taskElement, bool? passCondition = null)
        {
            if (taskElement.Attribute("passCondition") == null) return passCondition;

            return bool.Parse(taskElement.Attribute("passCondition").Value);
        }

        static bool? FailCondition(XElement taskElement, bool? failCondition = null)
        {
            if (taskElement.Attribute("failCondition") == null) return failCondition;

            return bool.Parse(taskElement.Attribute("failCondition").Value);
        }

        static bool? IgnoreFail(XElement taskElement, bool? ignoreFail = null)
        {
            if (taskElement.Attribute("ignoreFail") == null) return ignoreFail;

            return bool.Parse(taskElement.Attribute("ignoreFail").Value);
        }

        static bool? AdvancedTest(XElement taskElement, bool? advancedTest = null)
        {
            if (taskElement.Attribute("advancedTest") == null) return advancedTest;

            return bool.Parse(taskElement.Attribute("advancedTest").Value);
        }

        /// <summary>
        /// Resolves the module type first from a module attribute and then from a child
        /// &lt;module&gt; element with a type attribute and an optional assembly file. The module
        /// is created with its parameterless constructor. It is wrapped in a ContinueModuleTask
        /// when it implements IContinueModule, and in a ModuleTask otherwise. If neither form is
        /// present, a message box is shown and null is returned, which LoadChildTasks skips. Other
        /// failures throw through HandleFlowXmlError.
        /// </summary>
        public static ModuleTask LoadModuleTask(XElement taskElement)
        {
            XAttribute moduleAttribute = taskElement.Attribute("module");

            try
            {
                Type t;
                if (moduleAttribute != null)
                {
                    string moduleType = moduleAttribute.Value;
                    // A dotted value is taken as a full type name. For example, module="Probe"
                    // resolves BlackBox.Core.Modules.Probe, while module="My.Modules.Probe" is
                    // used unchanged.
                    if (moduleType.Contains('.'))
                    {
                        t = Type.GetType(moduleAttribute.Value);
                    }
                    else
                    {
                        t = Type.GetType(string.Format("BlackBox.Core.Modules.{0}", moduleType));
                    }    
                }
                else //Support for elements in the xml to specify the module and its location
                {
                    XElement moduleElement = taskElement.Element("module");
                    if (moduleElement != null)
                    {
                        XAttribute assemblyAttribute = moduleElement.Attribute("assembly");
                        Assembly assemblyToLoad = null;
                        if (assemblyAttribute != null)
                        {
                            // The path is the process's current working directory joined to the
                            // attribute value with a backslash; Assembly.LoadFile needs such a
                            // full path.
                            string currentDirectory = Directory.GetCurrentDirectory() + "\\" + assemblyAttribute.Value;
                            assemblyToLoad = Assembly.LoadFile(currentDirectory);
                        }
                        moduleAttribute = moduleElement.Attribute("type");
                        if (assemblyToLoad != null)
                        {
                            // Looking the name up in the loaded assembly lets it be
                            // namespace-qualified only. Without an assembly attribute,
                            // Type.GetType needs an assembly-qualified name unless the type is in
                            // this assembly or mscorlib.
                            t = assemblyToLoad.GetType(moduleAttribute.Value);
                        }
                        else
                        {
                            t = Type.GetType(moduleAttribute.Value);
                        }
                    }
                    else//Missing type info and it's not loaded
                    {
                        string message = "ModuleTask ";
                        if (taskElement.Attribute("name") != null)
                        {
                            message = message + taskElement.Attribute("name").Value + " ";
                        }
                        message += "missing 'module' attribute or child element, and it is not loaded.";
                        MessageBox.Show(message);
                        return null;
                    }
                }
                // If no type was found, t is null and this call throws; the catch turns that into
                // InvalidXmlTaskDescriptionException.
                ConstructorInfo ci = t.GetConstructor(new Type[] { });
                IModule module = (IModule)ci.Invoke(new object[] { });

                if (module is IContinueModule)
                {
                    return new ContinueModuleTask(taskElement.Attribute("name").Value, module as IContinueModule, RunLimit(taskElement));
                }
                else
                {
                    return new ModuleTask(taskElement.Attribute("name").Value, module, RunLimit(taskElement));
                }
            }
            catch (Exception ex)
            {
                HandleFlowXmlError(taskElement, ex);
                return null;
            }
        }

        /// <summary>
        /// Needs name, filename and format attributes. The format is matched without regard to
        /// case: "xml" and "bin" map to the XML and BINARY formats. Any other value shows a message
        /// box and returns null, so the element is skipped.
        /// </summary>
        private static SaveSettingsTask LoadSaveSettingsTask(XElement taskElement)
        {
            string name = taskElement.Attribute("name").Value;
            string filename = taskElement.Attribute("filename").Value;
            string settingFormat = taskElement.Attribute("format").Value.ToUpperInvariant();
            switch (settingFormat)
            {
                case "XML":
                    return new SaveSettingsTask(name, filename, SettingFileFormat.XML, RunLimit(taskElement));

                case "BIN":
                    return new SaveSettingsTask(name, filename, SettingFileFormat.BINARY, RunLimit(taskElement));

                default:
                    MessageBox.Show(string.Format("Settings file can not be saved in {0} format.", settingFormat));
                    return null;
            }
        }

        /// <summary>
        /// For a plain sequence, pause is always false, and the run limit comes from the attribute
        /// or from defaultRunLimit: 1 when nested through LoadTask, 0 at the top of a phase. Its
        /// children are loaded without any inherited flags.
        /// </summary>
        public static SequenceTask LoadSequence(XElement taskElement, int defaultRunLimit = 1)
        {
            string sequenceName = taskElement.Attribute("name").Value;
            SequenceTask sequence = new SequenceTask(
                sequenceName,
                RunLimit(taskElement, defaultRunLimit),
                pause: false,
                finishIfPass: FinishIfPass(taskElement)
            );

            LoadChildTasks(taskElement, sequence);

            return sequence;
        }

        /// <summary>
        /// Applies its own flags to itself with defaults filled in, but passes only its explicit,
        /// possibly null, values to LoadChildTasks. A child without its own attribute therefore
        /// takes the sequence's explicit value, or else keeps its default. Inheritance reaches
        /// direct children only. For example, with passCondition="false" on an outer conditional
        /// sequence and none on a nested one, the nested sequence gets false, but a task inside it
        /// keeps the default true.
        /// </summary>
        public static ConditionalSequenceTask LoadConditionalSequence(XElement taskElement, int defaultRunLimit = 1)
        {
            string sequenceName = taskElement.Attribute("name").Value;

            ConditionalSequenceTask sequence = new ConditionalSequenceTask(
                sequenceName,
                RunLimit(taskElement, defaultRunLimit));

            bool? branchCondition = BranchCondition(taskElement);
            bool? passCondition = PassCondition(taskElement);
            bool? failCondition = FailCondition(taskElement);
            bool? ignoreFail = IgnoreFail(taskElement);
            bool? advancedFail = AdvancedTest(taskElement);

            sequence.BranchCondition = branchCondition ?? defaultBranchCondition;
            sequence.PassCondition = passCondition ?? defaultPassCondition;
            sequence.FailCondition = failCondition ?? defaultFailCondition;
            sequence.IgnoreFail = ignoreFail ?? defaultIgnoreFail;
            sequence.AdvancedTest = advancedFail ?? defaultAdvancedTest;

            LoadChildTasks(taskElement, sequence, branchCondition, passCondition, failCondition, ignoreFail, advancedFail);
            return sequence;
        }

        /// <summary>
        /// A collection takes only a name. No run limit or flags are read, and its children are
        /// loaded without inherited flags.
        /// </summary>
        public static CollectionTask LoadCollection(XElement taskElement)
        {
            string collectionName = taskElement.Attribute("name").Value;
            CollectionTask collection = new CollectionTask(collectionName);

            LoadChildTasks(taskElement, collection);

            return collection;
        }

        /// <summary>
        /// For each child element, a flag set on the child itself wins. Otherwise a non-null flag
        /// from a parent conditional sequence replaces the task's current value. Otherwise the
        /// value set while the child was loaded stays. Children that load as null (an unknown
        /// element, an unresolved module or an unsupported format) are left out; the rest are added
        /// in document order.
        /// </summary>
        private static void LoadChildTasks(
            XElement taskElement,
            ITaskCollection taskCollection,
            bool? branchCondition = null, bool? passCondition = null,
            bool? failCondition = null, bool? ignoreFail = null, bool? advancedFail = null)
        {
            foreach (XElement childTaskElement in taskElement.Elements())
            {
                #region per child condition
                bool? _branchCondition;
                bool? _passCondition;
                bool? _failCondition;
                bool? _ignoreFail;
                bool? _advancedFail;
                #endregion

                // LoadTask reports explicit flags only for task and conditionalSequence elements.
                // For other element kinds the outs stay null, so only values from a parent can
                // change their flags.
                ITask task = LoadTask(childTaskElement, out _branchCondition, out _passCondition, out _failCondition, out _ignoreFail, out _advancedFail);

                if (task != null)
                {
                    if (_branchCondition != null) task.BranchCondition = _branchCondition.Value;
                    else if (branchCondition != null) task.BranchCondition = branchCondition.Value;

                    if (_passCondition != null) task.PassCondition = _passCondition.Value;
                    else if (passCondition != null) task.PassCondition = passCondition ?? defaultPassCondition;

                    if (_failCondition != null) task.FailCondition = _failCondition.Value;
                    else if (failCondition != null) task.FailCondition = failCondition ?? defaultFailCondition;

                    if (_ignoreFail != null) task.IgnoreFail = _ignoreFail.Value;
                    else if (ignoreFail != null) task.IgnoreFail = ignoreFail.Value;

                    if (_advancedFail != null) task.AdvancedTest = _advancedFail.Value;
                    else if (advancedFail != null) task.AdvancedTest = advancedFail.Value;

                    taskCollection.Add(task);
                }
            }
        }

        private static ITask LoadTask(XElement taskElement, out bool? branchCondition, out bool? passCondition, out bool? failCondition, out bool? ignoreFail, out bool? advancedTest)
        {
            branchCondition = null;
            passCondition = null;
            failCondition = null;
            ignoreFail = null;
            advancedTest = null;

            // Names are matched with case. XName.ToString puts any namespace in braces before the
            // name, so an element in an XML namespace falls to the default branch.
            switch (taskElement.Name.ToString())
            {
                case "sequence":
                    return LoadSequence(taskElement, 1);
                case "conditionalSequence":
                    // Read here as well, so the enclosing LoadChildTasks re-applies this
                    // sequence's own values ahead of any values inherited from its parent.
                    branchCondition = BranchCondition(taskElement);
                    passCondition = PassCondition(taskElement);
                    failCondition = FailCondition(taskElement);
                    ignoreFail = IgnoreFail(taskElement);
                    advancedTest = AdvancedTest(taskElement);
                    return LoadConditionalSequence(taskElement, 1);
                case "collection":
                    return LoadCollection(taskElement);
                case "moduleTask":
                    return LoadModuleTask(taskElement);
                case "saveSettingsTask":
                    return LoadSaveSettingsTask(taskElement);
                case "task":
                    return LoadSimpleTask(taskElement, out branchCondition, out passCondition, out failCondition, out ignoreFail, out advancedTest);
                // An unknown element name is reported in a message box and returns null, so the
                // caller skips it and the load goes on.
                default:
                    string message = "Unexpected xml element found: " + taskElement.Name.ToString() + ". ";
                    if (taskElement.Attribute("name") != null)
                    {
                        message = message + taskElement.Attribute("name").Value + " is not loaded.";
                    }
                    MessageBox.Show(message);
                    return null;
            }
        }

        /// <summary>
        /// Takes the first sequence child, then the first conditionalSequence, then the first
        /// collection, and ignores every other child. Only when none of these exists are all the
        /// children wrapped in a sequence named after the element, for example "startTasks".
        /// Top-level sequences get a run limit of 0 rather than 1.
        /// </summary>
        private static ITaskCollection LoadTaskCollection(XElement taskElement)
        {
            if (taskElement.Element("sequence") != null)
            {
                return LoadSequence(taskElement.Element("sequence"), 0);
            }
            if (taskElement.Element("conditionalSequence") != null)
            {
                return LoadConditionalSequence(taskElement.Element("conditionalSequence"), 0);
            }
            if (taskElement.Element("collection") != null)
            {
                return LoadCollection(taskElement.Element("collection"));
            }

            var sequence = new SequenceTask(string.Format("{0}Tasks", taskElement.Name), 0);

            LoadChildTasks(taskElement, sequence);
            return sequence;
        }

        /// <summary>
        /// Expects start, complete and main child elements. A missing one reaches
        /// LoadTaskCollection as null, and its first Element call throws NullReferenceException.
        /// The phases load in start, complete, main order, which is also the order in which their
        /// message boxes appear.
        /// </summary>
        public static Flow Load(XElement flowElement)
        {
            return new Flow
            {
                startTasks = LoadTaskCollection(flowElement.Element("start")),
                completeTasks = LoadTaskCollection(flowElement.Element("complete")),
                mainTasks = LoadTaskCollection(flowElement.Element("main"))
            };
        }
    }
    #endregion
}
