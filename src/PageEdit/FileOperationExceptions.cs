/*
 * Declares two exception types for page edits; the rotation exception can carry an inner exception
 * as its underlying cause.
 */
namespace PdfAnnotator.PageEdit;

public sealed class RotationNotWritableException : Exception
{
    public RotationNotWritableException(string reason, Exception? inner = null) : base(reason, inner) { }
}

public sealed class FileChangedOutsideException : Exception
{
    public FileChangedOutsideException(string message) : base(message) { }
}
