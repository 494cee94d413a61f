// Stand-in for the IDE's API: message service, engine with its projects, language model manager
// (compile event, lazy library load, IEC literal converters), compiler version and messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.Core.Messages
{
    public enum Severity
    {
        Info,
        Warning,
        Error
    }

    public interface IMessage
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        long Position { get; }
        short PositionOffset { get; }
        short Length { get; }
        string Text { get; }
        Severity Severity { get; }
    }
}

namespace PELTELOR.ElreVia.Core
{
    public enum PromptChoice
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public enum PromptResult
    {
        OK,
        Cancel,
        Yes,
        No
    }

    public interface IMessageServiceWithKeys
    {
        void Error(string message, string messageKey);
        void Warning(string message, string messageKey);
        void Information(string message, string messageKey);
        void Information(string message);
        PromptResult Prompt(string message, PromptChoice choice, PromptResult defaultResult, string messageKey);
    }

    /// <summary>Prints every message; with ShowDialogs set it also shows a real MessageBox and asks prompts there.</summary>
    public class MessageService : IMessageServiceWithKeys
    {
        private readonly Queue<PromptResult> _answers = new Queue<PromptResult>();
        private readonly List<string> _log = new List<string>();

        public bool ShowDialogs { get; set; }

        /// <summary>Everything shown so far, as "Kind: text".</summary>
        public IList<string> Log
        {
            get { return _log; }
        }

        /// <summary>Answers the next prompt without a dialog (a test's or script's choice).</summary>
        public void AnswerNextPrompt(PromptResult result)
        {
            _answers.Enqueue(result);
        }

        public void Error(string message, string messageKey)
        {
            this.Show("Error", message, MessageBoxIcon.Error);
        }

        public void Warning(string message, string messageKey)
        {
            this.Show("Warning", message, MessageBoxIcon.Warning);
        }

        public void Information(string message, string messageKey)
        {
            this.Show("Information", message, MessageBoxIcon.Information);
        }

        public void Information(string message)
        {
            this.Information(message, null);
        }

        public PromptResult Prompt(string message, PromptChoice choice, PromptResult defaultResult, string messageKey)
        {
            PromptResult result = defaultResult;
            if (_answers.Count > 0)
                result = _answers.Dequeue();
            else if (this.ShowDialogs)
            {
                MessageBoxButtons buttons = choice == PromptChoice.OK ? MessageBoxButtons.OK
                    : choice == PromptChoice.OKCancel ? MessageBoxButtons.OKCancel
                    : choice == PromptChoice.YesNo ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel;
                DialogResult r = MessageBox.Show(message, "Prompt", buttons, MessageBoxIcon.Question);
                result = r == DialogResult.Yes ? PromptResult.Yes : r == DialogResult.No ? PromptResult.No
                    : r == DialogResult.OK ? PromptResult.OK : PromptResult.Cancel;
            }
            _log.Add("Prompt: " + message + " -> " + result);
            Console.WriteLine("Prompt: " + message + " -> " + result);
            return result;
        }

        private void Show(string kind, string message, MessageBoxIcon icon)
        {
            _log.Add(kind + ": " + message);
            Console.WriteLine(kind + ": " + message);
            if (this.ShowDialogs)
                MessageBox.Show(message, kind, MessageBoxButtons.OK, icon);
        }
    }

    public interface IProject
    {
        int Handle { get; }
        string Id { get; }
    }

    public class Project : IProject
    {
        public Project(int handle, string id)
        {
            this.Handle = handle;
            this.Id = id;
        }

        public int Handle { get; private set; }
        public string Id { get; private set; }
    }

    public delegate void PrimaryProjectSwitchedEventHandler(IProject oldProject, IProject newProject);

    public interface IProjectManager
    {
        IProject PrimaryProject { get; }
        IProject[] Projects { get; }
        event PrimaryProjectSwitchedEventHandler AfterPrimaryProjectSwitched;
    }

    public interface IFrame
    {
        IMessageServiceWithKeys MessageService { get; }
    }

    public interface IEngine
    {
        IProjectManager Projects { get; }
        IFrame Frame { get; }
        IMessageServiceWithKeys MessageService { get; }
    }

    public class IdeEngine : IEngine, IProjectManager, IFrame
    {
        private readonly List<IProject> _projects = new List<IProject>();
        private IProject _primary;

        public IdeEngine(IMessageServiceWithKeys messageService)
        {
            this.MessageService = messageService;
        }

        public event PrimaryProjectSwitchedEventHandler AfterPrimaryProjectSwitched;

        public IMessageServiceWithKeys MessageService { get; private set; }

        public IProjectManager Projects
        {
            get { return this; }
        }

        public IFrame Frame
        {
            get { return this; }
        }

        public IProject PrimaryProject
        {
            get { return _primary; }
        }

        IProject[] IProjectManager.Projects
        {
            get { return _projects.ToArray(); }
        }

        /// <summary>Opens a project (the primary one, or a library project loaded beside it).</summary>
        public void AddProject(IProject project, bool primary)
        {
            _projects.Add(project);
            if (primary)
            {
                IProject old = _primary;
                _primary = project;
                if (this.AfterPrimaryProjectSwitched != null)
                    this.AfterPrimaryProjectSwitched(old, project);
            }
        }
    }
}

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public enum DisplayMode
    {
        Decimal,
        Hexadecimal,
        Binary,
        Octal,
        Editor,
        DisplayText
    }

    public enum TypeClass
    {
        Integer,
        UInt,
        UINT = UInt,
        Word,
        Bool
    }

    public interface IIecLanguageConverter
    {
        string GetInteger(object value, TypeClass typeClass);
    }

    public interface IConverterToIEC : IIecLanguageConverter
    {
    }

    public interface IConverterFromIEC
    {
        void GetInteger(string literal, out object value, out TypeClass typeClass);
    }

    public class CompileEventArgs : EventArgs
    {
        public CompileEventArgs(Guid applicationGuid)
        {
            this.ApplicationGuid = applicationGuid;
        }

        public Guid ApplicationGuid { get; private set; }
    }

    public delegate void CompileEventHandler(object sender, CompileEventArgs e);

    /// <summary>Raised after a library project was loaded on demand; ProjectHandle is the library's project.</summary>
    public class LazyLibraryLoadEventArgs : EventArgs
    {
        public LazyLibraryLoadEventArgs(int projectHandle)
        {
            this.ProjectHandle = projectHandle;
        }

        public int ProjectHandle { get; private set; }
    }

    public interface ILanguageModelManager
    {
        IConverterToIEC GetConverterToIEC(bool bNoTypePrefix, bool bUpperCaseHex, DisplayMode mode = DisplayMode.Decimal);
        IConverterFromIEC GetConverterFromIEC();
    }

    public interface ILanguageModelManager10 : ILanguageModelManager
    {
        event EventHandler AfterLazyLibraryLoad;
    }

    public interface ILanguageModelManager11 : ILanguageModelManager10
    {
        event CompileEventHandler BeforeCompile;
    }

    public interface ICompilerVersionManager6
    {
        bool CompilerVersionGreaterEq(int major, int minor, int servicePack, int patch);
    }

    public class CompilerVersionManager : ICompilerVersionManager6
    {
        public CompilerVersionManager(Version version)
        {
            this.Version = version;
        }

        public Version Version { get; set; }

        public bool CompilerVersionGreaterEq(int major, int minor, int servicePack, int patch)
        {
            return this.Version >= new Version(major, minor, servicePack, patch);
        }
    }

    public class LanguageModelManager : ILanguageModelManager11
    {
        public event EventHandler AfterLazyLibraryLoad;
        public event CompileEventHandler BeforeCompile;

        public void RaiseBeforeCompile(Guid applicationGuid)
        {
            if (this.BeforeCompile != null)
                this.BeforeCompile(this, new CompileEventArgs(applicationGuid));
        }

        public void RaiseAfterLazyLibraryLoad(int libraryProjectHandle)
        {
            if (this.AfterLazyLibraryLoad != null)
                this.AfterLazyLibraryLoad(this, new LazyLibraryLoadEventArgs(libraryProjectHandle));
        }

        public IConverterToIEC GetConverterToIEC(bool bNoTypePrefix, bool bUpperCaseHex, DisplayMode mode = DisplayMode.Decimal)
        {
            return new ToIec(bNoTypePrefix, bUpperCaseHex, mode);
        }

        public IConverterFromIEC GetConverterFromIEC()
        {
            return new FromIec();
        }

        /// <summary>Writes integers as IEC literals: decimal, or 16#.. in hexadecimal mode; UINT#/INT# prefix unless suppressed.</summary>
        private class ToIec : IConverterToIEC
        {
            private readonly bool _noTypePrefix;
            private readonly bool _upper;
            private readonly DisplayMode _mode;

            public ToIec(bool noTypePrefix, bool upper, DisplayMode mode)
            {
                _noTypePrefix = noTypePrefix;
                _upper = upper;
                _mode = mode;
            }

            public string GetInteger(object value, TypeClass typeClass)
            {
                long v = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                string text;
                if (_mode == DisplayMode.Hexadecimal && v >= 0)
                    text = "16#" + v.ToString(_upper ? "X" : "x", CultureInfo.InvariantCulture);
                else if (_mode == DisplayMode.Binary && v >= 0)
                    text = "2#" + Convert.ToString(v, 2);
                else if (_mode == DisplayMode.Octal && v >= 0)
                    text = "8#" + Convert.ToString(v, 8);
                else
                    text = v.ToString(CultureInfo.InvariantCulture);
                if (!_noTypePrefix)
                    text = (typeClass == TypeClass.Integer ? "INT#" : typeClass == TypeClass.Word ? "WORD#" : "UINT#") + text;
                return text;
            }
        }

        /// <summary>Reads IEC integer literals: [TYPE#][2#|8#|16#]digits with optional underscores, or TRUE/FALSE.</summary>
        private class FromIec : IConverterFromIEC
        {
            public void GetInteger(string literal, out object value, out TypeClass typeClass)
            {
                string text = (literal ?? string.Empty).Trim().Replace("_", string.Empty);
                typeClass = TypeClass.Integer;
                int hash = text.IndexOf('#');
                if (hash > 0 && !char.IsDigit(text[0]))
                {
                    string prefix = text.Substring(0, hash).ToUpperInvariant();
                    typeClass = prefix == "UINT" || prefix == "UDINT" || prefix == "USINT" ? TypeClass.UInt
                        : prefix == "WORD" || prefix == "DWORD" || prefix == "BYTE" ? TypeClass.Word : TypeClass.Integer;
                    text = text.Substring(hash + 1);
                }
                if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase))
                {
                    typeClass = TypeClass.Bool;
                    value = string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
                    return;
                }
                int radix = 10;
                hash = text.IndexOf('#');
                if (hash > 0)
                {
                    radix = int.Parse(text.Substring(0, hash), CultureInfo.InvariantCulture);
                    text = text.Substring(hash + 1);
                }
                value = radix == 10 ? long.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture) : Convert.ToInt64(text, radix);
            }
        }
    }
}
