/*
 * Holds what a running script can reach from the host: a normalized working directory, a copied
 * argument list, optional input and an optional text file system. LocalTextFileSystem reads and
 * writes strict UTF-8 text under shared limits. A read removes a leading byte-order mark and
 * counts both bytes and decoded characters as it goes. A write goes through a temporary file in
 * the target directory that is then moved into place. Limit breaches raise
 * TextFileOperationException with the code "too_large".
 */
using System.Collections.ObjectModel;
using System.Text;

namespace TelteZo.Core;

public sealed class RuntimeServices
{
    public const int MaxTextLength = 1024 * 1024;
    /// <summary>
    /// 1,048,576 × 4 + 3 = 4,194,307 bytes: four bytes for each allowed UTF-16 code unit, plus
    /// three for a byte-order mark.
    /// </summary>
    public const int MaxReadBytes = MaxTextLength * 4 + 3;

    public string WorkingDirectory { get; }
    public IReadOnlyList<string> Arguments { get; }
    public TextReader? Input { get; }
    public ITextFileSystem? FileSystem { get; }

    public RuntimeServices(
        string? workingDirectory = null,
        IEnumerable<string>? arguments = null,
        TextReader? input = null,
        ITextFileSystem? fileSystem = null)
    {
        // Without a given directory, the process's current directory is used. Either way the path
        // is made absolute, so later lookups do not depend on that directory changing.
        WorkingDirectory = Path.GetFullPath(workingDirectory ?? Environment.CurrentDirectory);

        // The arguments are copied into a new list, so later changes to the caller's sequence do
        // not reach the script. Each argument may hold at most MaxTextLength characters, and the
        // list at most 1,048,576 entries.
        var copiedArguments = new List<string>();
        if (arguments is not null)
        {
            foreach (var argument in arguments)
            {
                if (argument is null || argument.Length > MaxTextLength)
                {
                    throw new ArgumentException(
                        "Arguments must be non-null strings within the text-size limit.",
                        nameof(arguments));
                }
                if (copiedArguments.Count >= MaxTextLength)
                {
                    throw new ArgumentException("There are too many arguments.", nameof(arguments));
                }
                copiedArguments.Add(argument);
            }
        }
        Arguments = new ReadOnlyCollection<string>(copiedArguments);
        Input = input;
        FileSystem = fileSystem;
    }
}

/// <summary>
/// An IOException that also carries a short machine-readable code next to its message.
/// </summary>
public sealed class TextFileOperationException : IOException
{
    public TextFileOperationException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

public sealed class LocalTextFileSystem : ITextFileSystem
{
    /// <summary>
    /// No byte-order mark is written, and invalid bytes, or lone surrogates being encoded, throw an
    /// exception instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public string ReadText(string absolutePath)
    {
        using var stream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Reject a file that is already too large before reading it; the running byte count below
        // also catches a file that grows while it is being read.
        if (stream.Length > RuntimeServices.MaxReadBytes)
        {
            throw TooLarge();
        }

        // ReadByte returns -1 past the end, so a file shorter than three bytes simply rewinds to
        // position 0.
        var first = stream.ReadByte();
        var second = stream.ReadByte();
        var third = stream.ReadByte();
        stream.Position = first == 0xEF && second == 0xBB && third == 0xBF ? 3 : 0;

        var bytesRead = stream.Position;
        var decoder = StrictUtf8.GetDecoder();
        var buffer = new byte[4096];
        var characters = new char[4098];
        var output = new StringBuilder();
        int count;
        do
        {
            count = stream.Read(buffer, 0, buffer.Length);
            bytesRead += count;
            if (bytesRead > RuntimeServices.MaxReadBytes)
            {
                throw TooLarge();
            }
            // The final call, made when Read returns 0, flushes the decoder, so a truncated
            // multi-byte sequence at the end of the file throws.
            var decoded = decoder.GetChars(buffer, 0, count, characters, 0, flush: count == 0);
            // Widening to long keeps the sum from overflowing before it is compared with the
            // limit.
            if ((long)output.Length + decoded > RuntimeServices.MaxTextLength)
            {
                throw TooLarge();
            }
            output.Append(characters, 0, decoded);
        } while (count != 0);
        return output.ToString();
    }

    public void WriteText(string absolutePath, string text, bool overwrite)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > RuntimeServices.MaxTextLength)
        {
            throw TooLarge();
        }

        // GetDirectoryName returns null for a root path, and that case is rejected.
        var directory = Path.GetDirectoryName(absolutePath)
            ?? throw new ArgumentException("A file path must have a parent directory.", nameof(absolutePath));
        string? temporaryPath = null;
        try
        {
            // Creating the temporary file in the target's own directory, with a random name and
            // CreateNew, means no existing file is replaced and the final move stays within one
            // directory.
            var candidatePath = Path.Combine(directory, ".teltezo-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (var stream = new FileStream(candidatePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The path is recorded only after the file has been created, so a failed create
                // never deletes a file this method did not make.
                temporaryPath = candidatePath;
                using (var writer = new StreamWriter(stream, StrictUtf8, 4096, leaveOpen: true))
                {
                    writer.Write(text);
                    writer.Flush();
                }
                // The data is forced to disk before the move, so the target is replaced only by
                // fully written content.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, absolutePath, overwrite);
            // Clearing the path after a successful move stops the finally block from deleting the
            // file that now sits at the target.
            temporaryPath = null;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                // Cleanup errors are swallowed, so the exception that caused the failure is the
                // one that propagates.
                try { File.Delete(temporaryPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    public bool Exists(string absolutePath)
    {
        // Returns true for directories as well as files; errors other than the two not-found
        // cases, such as denied access, propagate.
        try { File.GetAttributes(absolutePath); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    private static TextFileOperationException TooLarge()
        => new("too_large", $"Text exceeds the {RuntimeServices.MaxTextLength} UTF-16 code-unit limit or the {RuntimeServices.MaxReadBytes} byte read limit.");
}

public interface ITextFileSystem
{
    string ReadText(string absolutePath);
    void WriteText(string absolutePath, string text, bool overwrite);
    bool Exists(string absolutePath);
}
