using PageBench.Core.Pdf;

namespace PageBench.Core.Workbench;

/// <summary>
/// The open document as bytes, with the password they need, the file they came from and the
/// changes that can be undone. Every change runs an engine call on the current bytes and keeps
/// the state before it.
/// </summary>
public sealed class DocumentSession
{
    /// <summary>
    /// Shared by every session, so a new document never repeats a revision the window has cached
    /// page geometry for.
    /// </summary>
    private static int _lastRevision;

    private readonly Stack<(string Label, byte[] Data, string? Password, int PageCount)> _undo = new();

    /// <summary>The bytes last read from or written to <see cref="Path"/>; null while no file holds them.</summary>
    private byte[]? _saved;

    /// <summary>A document made in memory, such as a merge: untitled until it is saved.</summary>
    /// <exception cref="PdfEngineException">The bytes do not open with this password.</exception>
    public DocumentSession(byte[] data, string? password = null)
    {
        Data = data;
        Password = string.IsNullOrEmpty(password) ? null : password;
        PageCount = PdfIo.PageCount(data, Password);
        Revision = Interlocked.Increment(ref _lastRevision);
    }

    /// <summary>
    /// Reads the file and proves it opens. A protected file without its password, or with a wrong
    /// one, throws PasswordRequired or WrongPassword.
    /// </summary>
    public static DocumentSession Open(string path, string? password)
    {
        var session = new DocumentSession(File.ReadAllBytes(path), password) { Path = path };
        session._saved = session.Data;
        session.OpenedProtected = session.Password is not null;
        return session;
    }

    public byte[] Data { get; private set; }

    /// <summary>The password <see cref="Data"/> needs, or null when it is not encrypted.</summary>
    public string? Password { get; private set; }

    /// <summary>The file the document was opened from or last saved to; null when untitled.</summary>
    public string? Path { get; private set; }

    public int PageCount { get; private set; }

    /// <summary>Changes with every change and every undo.</summary>
    public int Revision { get; private set; }

    /// <summary>True while the bytes differ from what the file holds.</summary>
    public bool Dirty => !ReferenceEquals(Data, _saved);

    /// <summary>The opened file needed a password, even when a change has since removed it.</summary>
    public bool OpenedProtected { get; private set; }

    public bool CanUndo => _undo.Count > 0;

    /// <summary>The label of the change Undo takes back, or "" when there is none.</summary>
    public string UndoLabel => CanUndo ? _undo.Peek().Label : "";

    /// <summary>
    /// Runs <paramref name="op"/> on the current bytes and password and keeps the previous state
    /// under <paramref name="label"/>. The engine's edits drop encryption, so the result needs
    /// <paramref name="passwordAfter"/>: null, or the new password protect sets. A failing op
    /// leaves the document as it was.
    /// </summary>
    public void Apply(string label, Func<byte[], string?, byte[]> op, string? passwordAfter = null)
    {
        var data = op(Data, Password);
        var pageCount = PdfIo.PageCount(data, passwordAfter);
        _undo.Push((label, Data, Password, PageCount));
        Set(data, passwordAfter, pageCount);
    }

    /// <summary>Goes back to the state before the last change.</summary>
    public void Undo()
    {
        var (_, data, password, pageCount) = _undo.Pop();
        Set(data, password, pageCount);
    }

    /// <summary>Writes the bytes to <paramref name="path"/>, which becomes the document's file.</summary>
    public void Save(string path)
    {
        File.WriteAllBytes(path, Data);
        Path = path;
        _saved = Data;
    }

    /// <summary>Makes the document untitled: no file holds it yet.</summary>
    public void ForgetPath()
    {
        Path = null;
        _saved = null;
    }

    private void Set(byte[] data, string? password, int pageCount)
    {
        Data = data;
        Password = password;
        PageCount = pageCount;
        Revision = Interlocked.Increment(ref _lastRevision);
    }
}
