/*
 * As an IOException subtype, it is also caught by handlers that catch general I/O errors.
 */
using System;
using System.IO;

namespace ImapMigration.Core.Journal;

public sealed class JournalWriteException : IOException
{
    public JournalWriteException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
