// Stands in for Actipro's SyntaxEditor (ActiproSoftware.SyntaxEditor.Wpf, not served): the editor
// holds a code document; its view is a plain text box; IntelliPrompt opens no popups, so no
// session is ever open. Snippets are kept as data.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

namespace ActiproSoftware.Windows.Controls.SyntaxEditor
{
    public class EditorSnapshotChangedEventArgs : EventArgs
    {
        public EditorSnapshotChangedEventArgs(ITextSnapshot oldSnapshot, ITextSnapshot newSnapshot)
        {
            OldSnapshot = oldSnapshot;
            NewSnapshot = newSnapshot;
        }

        public ITextSnapshot OldSnapshot { get; }
        public ITextSnapshot NewSnapshot { get; }
    }

    public class EditorDocument : CodeDocument
    {
    }

    public class Caret
    {
        private readonly SyntaxEditor _editor;
        internal Caret(SyntaxEditor editor) => _editor = editor;

        public int Offset
        {
            get => _editor.TextBox.CaretIndex;
            set => _editor.TextBox.CaretIndex = Math.Max(0, Math.Min(value, _editor.Document.CurrentSnapshot.Text.Length));
        }
    }

    public class EditorSelection
    {
        private readonly TextBox _textBox;
        internal EditorSelection(TextBox textBox) => _textBox = textBox;
        public void Collapse() => _textBox.SelectionLength = 0;
    }

    public class IntelliPromptManager
    {
        public IntelliPromptSessionCollection Sessions { get; } = new IntelliPromptSessionCollection();

        public void CloseAllSessions() => Sessions.Clear();

        /// <summary>
        /// The three Request...Session methods have empty bodies here and add nothing to Sessions,
        /// while Actipro's manager opens the parameter info, quick info and snippet insertion
        /// popups.
        /// </summary>
        public void RequestParameterInfoSession()
        {
        }

        public void RequestQuickInfoSession()
        {
        }

        public void RequestInsertSnippetSession()
        {
        }
    }

    public class EditorView
    {
        private readonly SyntaxEditor _editor;

        internal EditorView(SyntaxEditor editor)
        {
            _editor = editor;
            Selection = new EditorSelection(editor.TextBox);
        }

        public UIElement VisualElement => _editor.TextBox;
        public EditorSelection Selection { get; }
        public IntelliPromptManager IntelliPrompt => _editor.IntelliPrompt;
        public SyntaxEditor SyntaxEditor => _editor;
        public bool HasFocus => _editor.TextBox.IsFocused;

        public bool Focus() => _editor.TextBox.Focus();
        public void CopyToClipboard() => _editor.TextBox.Copy();
        public void CutToClipboard() => _editor.TextBox.Cut();
        public void PasteFromClipboard() => _editor.TextBox.Paste();
    }

    public class SyntaxEditor : ContentControl
    {
        private bool _updating;

        public SyntaxEditor()
        {
            TextBox = new TextBox();
            Content = TextBox;
            Caret = new Caret(this);
            ActiveView = new EditorView(this);
            Document.TextChanged += (s, e) =>
            {
                if (!_updating)
                {
                    _updating = true;
                    TextBox.Text = e.NewSnapshot.Text;
                    _updating = false;
                }
                DocumentTextChanged?.Invoke(this, new EditorSnapshotChangedEventArgs(e.OldSnapshot, e.NewSnapshot));
            };
            TextBox.TextChanged += (s, e) =>
            {
                if (!_updating)
                {
                    _updating = true;
                    Document.SetText(TextBox.Text);
                    _updating = false;
                }
            };
        }

        internal TextBox TextBox { get; }

        public EditorDocument Document { get; } = new EditorDocument();
        public Caret Caret { get; }
        public EditorView ActiveView { get; }
        public IntelliPromptManager IntelliPrompt { get; } = new IntelliPromptManager();

        public event EventHandler<EditorSnapshotChangedEventArgs> DocumentTextChanged;

        /// <summary>
        /// These flags are only stored: nothing in this stub reads them, whereas in Actipro's
        /// editor they switch overwrite typing, view splitting, the margins and scrolling past the
        /// document's end.
        /// </summary>
        public bool IsOverwriteModeActive { get; set; }
        public bool CanSplitHorizontally { get; set; }
        public bool CanSplitVertically { get; set; }
        public bool IsOutliningMarginVisible { get; set; }
        public bool IsSelectionMarginVisible { get; set; }
        public bool IsIndicatorMarginVisible { get; set; }
        public bool IsLineNumberMarginVisible { get; set; }
        public bool CanScrollPastDocumentEnd { get; set; }

        public bool AcceptsTab
        {
            get => TextBox.AcceptsTab;
            set => TextBox.AcceptsTab = value;
        }

        public bool IsMultiLine
        {
            get => TextBox.AcceptsReturn;
            set => TextBox.AcceptsReturn = value;
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get => TextBox.HorizontalScrollBarVisibility;
            set => TextBox.HorizontalScrollBarVisibility = value;
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get => TextBox.VerticalScrollBarVisibility;
            set => TextBox.VerticalScrollBarVisibility = value;
        }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt
{
    public enum IntelliPromptSessionTypes { Completion, ParameterInfo, QuickInfo, CodeSnippetSelection }

    public interface IIntelliPromptSession
    {
        IntelliPromptSessionTypes SessionType { get; }
    }

    public class IntelliPromptSessionCollection : Collection<IIntelliPromptSession>
    {
        public IIntelliPromptSession this[IntelliPromptSessionTypes type] => this.FirstOrDefault(s => s.SessionType == type);
    }

    public interface ICompletionItem
    {
        string Text { get; }
        object Tag { get; }
        IImageSourceProvider ImageSourceProvider { get; }
    }

    public interface IImageSourceProvider
    {
        ImageSource GetImageSource();
    }

    public enum CompletionFilterDisplayMode { Always, ImageOnly, TextOnly }

    [Flags]
    public enum CompletionMatchOptions { None = 0, IsCaseInsensitive = 1, UseAcronyms = 2, UseShorthand = 4 }

    public class CompletionFilter
    {
        public CompletionFilter(string label, Func<ICompletionSession, ICompletionItem, bool> filter)
        {
            Label = label;
            Filter = filter;
        }

        public string Label { get; }
        public Func<ICompletionSession, ICompletionItem, bool> Filter { get; }
        public CompletionFilterDisplayMode DisplayMode { get; set; }
        public object ToolTip { get; set; }
        public bool IsActive { get; set; }
        public object Content { get; set; }
    }

    public interface ICompletionSession : IIntelliPromptSession
    {
        IList<ICompletionItem> Items { get; }
        IList<CompletionFilter> Filters { get; }
        object Context { get; }
        void SortItems();
    }

    [Flags]
    public enum CodeSnippetTypes { None = 0, Expansion = 1, SurroundsWith = 2 }

    public interface ICodeSnippet
    {
        string Title { get; }
    }

    public interface ICodeSnippetFolder
    {
        string Name { get; }
        IList<ICodeSnippet> Items { get; }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation
{
    public class CompletionSession : ICompletionSession
    {
        public IntelliPromptSessionTypes SessionType => IntelliPromptSessionTypes.Completion;
        public IList<ICompletionItem> Items { get; } = new List<ICompletionItem>();
        public IList<CompletionFilter> Filters { get; } = new List<CompletionFilter>();
        public object Context { get; set; }
        /// <summary>
        /// MatchOptions and CanFilterUnmatchedItems are only stored here, since no completion list
        /// is ever shown; in Actipro's session they steer how typed text matches and filters the
        /// items.
        /// </summary>
        public CompletionMatchOptions MatchOptions { get; set; }
        public bool CanFilterUnmatchedItems { get; set; }

        public void SortItems()
        {
            var sorted = Items.OrderBy(i => i.Text, StringComparer.OrdinalIgnoreCase).ToList();
            Items.Clear();
            foreach (var item in sorted)
                Items.Add(item);
        }
    }

    public enum CommonImage { ClassPublic, ConstantPublic, DelegatePublic, EnumerationPublic, EventPublic, InterfacePublic, Keyword, MethodPublic, Namespace, PropertyPublic, StandardModulePublic, StructurePublic }

    public class CommonImageSourceProvider : IImageSourceProvider
    {
        public CommonImageSourceProvider(CommonImage imageType) => ImageType = imageType;

        public CommonImage ImageType { get; }

        /// <summary>No image set is shipped here.</summary>
        public ImageSource GetImageSource() => null;
    }

    public class CodeSnippetLiteralDeclaration
    {
        public string Id { get; set; }
        public string DefaultText { get; set; }
        public bool IsEditable { get; set; }
        public string ToolTip { get; set; }
    }

    public class CodeSnippet : ICodeSnippet
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Shortcut { get; set; }
        public string CodeText { get; set; }
        public string CodeLanguage { get; set; }
        public CodeSnippetTypes SnippetTypes { get; set; }
        public IList<CodeSnippetLiteralDeclaration> Declarations { get; } = new List<CodeSnippetLiteralDeclaration>();
    }

    public class CodeSnippetFolder : ICodeSnippetFolder
    {
        public CodeSnippetFolder(string name) => Name = name;

        public string Name { get; }
        public IList<ICodeSnippet> Items { get; } = new List<ICodeSnippet>();
    }

    public class CodeSnippetProvider
    {
        public ICodeSnippetFolder RootFolder { get; set; }
    }
}
