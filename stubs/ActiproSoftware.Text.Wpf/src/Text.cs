// Stands in for Actipro's text framework (ActiproSoftware.Text.Wpf, not served): documents holding
// text with undo and redo, languages as service containers, and the ambient parse dispatcher.
using System;
using System.Collections.Generic;

namespace ActiproSoftware.Text
{
    public interface ITextSnapshot
    {
        string Text { get; }
        bool HasContent { get; }
    }

    public class TextSnapshot : ITextSnapshot
    {
        public TextSnapshot(string text) => Text = text ?? "";
        public string Text { get; }
        public bool HasContent => Text.Length > 0;
    }

    public interface IUndoHistory
    {
        bool CanUndo { get; }
        bool CanRedo { get; }
        bool Undo();
        bool Redo();
    }

    public interface ITextDocument
    {
        ITextSnapshot CurrentSnapshot { get; }
        IUndoHistory UndoHistory { get; }
        void SetText(string text);
        event EventHandler<TextSnapshotChangedEventArgs> TextChanged;
    }

    public interface ICodeDocument : ITextDocument
    {
        ISyntaxLanguage Language { get; set; }
        string HeaderText { get; }
        string FooterText { get; }
        void SetHeaderAndFooterText(string headerText, string footerText);
    }

    public class TextSnapshotChangedEventArgs : EventArgs
    {
        public TextSnapshotChangedEventArgs(ITextSnapshot oldSnapshot, ITextSnapshot newSnapshot)
        {
            OldSnapshot = oldSnapshot;
            NewSnapshot = newSnapshot;
        }

        public ITextSnapshot OldSnapshot { get; }
        public ITextSnapshot NewSnapshot { get; }
    }

    /// <summary>A code document: its text, each change kept for undo and redo.</summary>
    public class CodeDocument : ICodeDocument, IUndoHistory
    {
        private readonly Stack<string> _undo = new Stack<string>();
        private readonly Stack<string> _redo = new Stack<string>();

        public ITextSnapshot CurrentSnapshot { get; private set; } = new TextSnapshot("");
        public IUndoHistory UndoHistory => this;
        public ISyntaxLanguage Language { get; set; } = new SyntaxLanguage("PlainText");
        public string HeaderText { get; private set; } = "";
        public string FooterText { get; private set; } = "";

        public event EventHandler<TextSnapshotChangedEventArgs> TextChanged;

        public void SetText(string text)
        {
            _undo.Push(CurrentSnapshot.Text);
            _redo.Clear();
            Change(text);
        }

        public void SetHeaderAndFooterText(string headerText, string footerText)
        {
            HeaderText = headerText ?? "";
            FooterText = footerText ?? "";
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public bool Undo()
        {
            if (!CanUndo) return false;
            _redo.Push(CurrentSnapshot.Text);
            Change(_undo.Pop());
            return true;
        }

        public bool Redo()
        {
            if (!CanRedo) return false;
            _undo.Push(CurrentSnapshot.Text);
            Change(_redo.Pop());
            return true;
        }

        private void Change(string text)
        {
            var old = CurrentSnapshot;
            CurrentSnapshot = new TextSnapshot(text);
            TextChanged?.Invoke(this, new TextSnapshotChangedEventArgs(old, CurrentSnapshot));
        }
    }

    public interface ISyntaxLanguage
    {
        string Key { get; }
        void RegisterService<T>(T service) where T : class;
        void UnregisterService<T>() where T : class;
        void UnregisterService<T>(T service) where T : class;
        T GetService<T>() where T : class;
    }

    /// <summary>A language: a key and the services registered to it by type.</summary>
    public class SyntaxLanguage : ISyntaxLanguage
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public SyntaxLanguage(string key) => Key = key;

        public string Key { get; }

        public void RegisterService<T>(T service) where T : class => _services[typeof(T)] = service;

        public void UnregisterService<T>() where T : class => _services.Remove(typeof(T));

        public void UnregisterService<T>(T service) where T : class
        {
            foreach (var pair in new List<KeyValuePair<Type, object>>(_services))
                if (ReferenceEquals(pair.Value, service))
                    _services.Remove(pair.Key);
        }

        public T GetService<T>() where T : class => _services.TryGetValue(typeof(T), out var service) ? (T)service : null;
    }
}

namespace ActiproSoftware.Text.Parsing
{
    public interface IParseRequestDispatcher : IDisposable
    {
    }

    public static class AmbientParseRequestDispatcherProvider
    {
        public static IParseRequestDispatcher Dispatcher { get; set; }
    }
}

namespace ActiproSoftware.Text.Parsing.Implementation
{
    /// <summary>No parser runs here: there is nothing to dispatch.</summary>
    public class ThreadedParseRequestDispatcher : IParseRequestDispatcher
    {
        /// <summary>
        /// Dispose does nothing because no worker threads are started, unlike Actipro's dispatcher,
        /// which runs parse requests on background threads and stops them when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
