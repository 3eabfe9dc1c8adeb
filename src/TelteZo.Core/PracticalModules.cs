/*
 * Provides the native modules std:fs, std:path, std:io and std:env, each built from functions that
 * take a fixed range of argument counts and share one RuntimeServices instance. The file and
 * line-input functions catch the expected IO failures and return them to scripts as error results
 * with a short code, while the path functions raise script errors. All file paths are resolved
 * against the working directory held in RuntimeServices, and text read or written is capped at
 * TextLimit UTF-16 code units.
 */
using System.Text;

namespace TelteZo.Core;

internal static class PracticalModules
{
    /// <summary>
    /// Upper bound, in UTF-16 code units, on text read from a file, written to a file, or returned
    /// as one input line.
    /// </summary>
    private const int TextLimit = RuntimeServices.MaxTextLength;

    /// <summary>
    /// Iterator, so the modules are built only as the caller enumerates them; each lambda captures
    /// the same services object.
    /// </summary>
    public static IEnumerable<NativeModule> Create(RuntimeServices services)
    {
        yield return new("std:fs", [
            new(
                "read_text",
                1,
                1,
                (NativeCallContext context, IReadOnlyList<object> args) =>
                {
                    // Argument conversion runs outside FileOperation, so a wrong argument type
                    // raises a script error rather than returning an error result.
                    string path = context.String(args[0], "path");
                    return FileOperation(services, path, absolute =>
                    {
                        // The whole file is read before its length is checked, so an oversized
                        // file is loaded once and then rejected as too_large.
                        string? text = services.FileSystem!.ReadText(absolute);
                        if (text is null)
                        {
                            throw new TextFileOperationException("io_error", "The filesystem returned no text.");
                        }

                        return text.Length <= TextLimit ? text : throw TooLarge();
                    });
                },
                "Read a bounded UTF-8 text file. Returns a result."),
            new(
                "write_text",
                2,
                3,
                (NativeCallContext context, IReadOnlyList<object> args) =>
                {
                    string path = context.String(args[0], "path");
                    string text = context.String(args[1], "text");
                    // Overwrite is false unless a third argument is given and is true; two
                    // arguments therefore never replace an existing file.
                    bool overwrite = args.Count == 3 && context.Boolean(args[2], "overwrite");
                    return FileOperation(services, path, absolute =>
                    {
                        // Checked inside the operation so the oversized text becomes a too_large
                        // result through ErrorResult instead of a thrown script error.
                        if (text.Length > TextLimit)
                        {
                            throw TooLarge();
                        }

                        services.FileSystem!.WriteText(absolute, text, overwrite);
                        // A successful write wraps null in Ok, so the script gets success with
                        // none.
                        return null;
                    });
                },
                "Write UTF-8 text; existing files require overwrite=true. Returns a result."),
            new(
                "exists",
                1,
                1,
                (NativeCallContext context, IReadOnlyList<object> args) =>
                {
                    string path = context.String(args[0], "path");
                    return FileOperation(services, path, absolute => services.FileSystem!.Exists(absolute));
                },
                "Check whether a file or directory exists. Returns a result.")
        ]);

        yield return new("std:path", [
            new(
                "join",
                2,
                2,
                (NativeCallContext context, IReadOnlyList<object> args) => PathOperation(context, () => Path.Combine(
                    PathText(context, args[0]),
                    PathText(context, args[1]))),
                "Combine two paths using platform rules; a rooted second path replaces the first."),
            new(
                "name",
                1,
                1,
                (NativeCallContext context, IReadOnlyList<object> args) => PathOperation(context, () => Path.GetFileName(PathText(context, args[0]))),
                "Return the last path component."),
            new(
                "extension",
                1,
                1,
                (NativeCallContext context, IReadOnlyList<object> args) => PathOperation(context, () => Path.GetExtension(PathText(context, args[0]))),
                "Return the final extension, including its dot, or an empty string."),
            new(
                "parent",
                1,
                1,
                (NativeCallContext context, IReadOnlyList<object> args) => PathOperation(context, () =>
                {
                    // GetDirectoryName returns null for a root and an empty string for a bare name
                    // such as "a.txt"; both become none.
                    string? parent = Path.GetDirectoryName(PathText(context, args[0]));
                    return string.IsNullOrEmpty(parent) ? null : parent;
                }),
                "Return the parent component, or none when no parent is present."),
            new(
                "absolute",
                1,
                1,
                (NativeCallContext context, IReadOnlyList<object> args) => PathOperation(context, () =>
                {
                    string path = PathText(context, args[0]);
                    // GetFullPath rejects an empty string, so an empty path maps straight to the
                    // working directory.
                    return path.Length == 0 ? services.WorkingDirectory : Path.GetFullPath(path, services.WorkingDirectory);
                }),
                "Resolve a path from the host's captured working directory without accessing the file.")
        ]);

        yield return new("std:io", [
            new(
                "read_line",
                0,
                0,
                (NativeCallContext _, IReadOnlyList<object> _) =>
                {
                    // With no input reader the call returns an unavailable result rather than
                    // raising an error.
                    if (services.Input is null)
                    {
                        return NativeValues.Err("unavailable", "Input is not available in this runtime.");
                    }

                    try
                    {
                        return NativeValues.Ok(ReadLine(services.Input));
                    }
                    catch (Exception exception) when (IsExpected(exception))
                    {
                        return ErrorResult(exception, input: true);
                    }
                },
                "Read one line as a result; success with none means end of input.")
        ]);

        yield return new("std:env", [
            new("args", 0, 0, (NativeCallContext _, IReadOnlyList<object> _) => services.Arguments.Cast<object>().ToArray(), "Return a fresh list of script arguments."),
            new("cwd", 0, 0, (NativeCallContext _, IReadOnlyList<object> _) => services.WorkingDirectory, "Return the absolute working directory captured by the host.")
        ]);
    }

    /// <summary>
    /// Shared wrapper for std:fs: reports missing file access as unavailable, rejects empty paths
    /// or paths with a null character as invalid_path, resolves the path against the working
    /// directory, and wraps the operation's value in Ok. Exceptions passing IsExpected become error
    /// results; any other exception propagates.
    /// </summary>
    private static object FileOperation(RuntimeServices services, string path, Func<string, object?> operation)
    {
        if (services.FileSystem is null)
        {
            return NativeValues.Err("unavailable", "File access is not available in this runtime.");
        }

        try
        {
            if (path.Length == 0 || path.IndexOf('\0') >= 0)
            {
                return NativeValues.Err("invalid_path", "A file path must be nonempty and cannot contain a null character.");
            }

            string absolute = Path.GetFullPath(path, services.WorkingDirectory);
            return NativeValues.Ok(operation(absolute));
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            return ErrorResult(exception);
        }
    }

    /// <summary>
    /// Unlike FileOperation, path failures here are thrown as TL2080 script errors, not returned as
    /// results. The null-forgiving operator lets parent return null, which scripts see as none.
    /// </summary>
    private static object PathOperation(NativeCallContext context, Func<object?> operation)
    {
        try
        {
            return operation()!;
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw context.Error("TL2080", "Invalid path: " + exception.Message);
        }
    }

    /// <summary>
    /// Converts the argument and rejects a null character before any Path call sees the text.
    /// </summary>
    private static string PathText(NativeCallContext context, object value)
    {
        string text = context.String(value, "path");
        return text.IndexOf('\0') < 0
            ? text
            : throw context.Error("TL2080", "Paths cannot contain a null character.");
    }

    /// <summary>
    /// Reads one character at a time, so that the reader is never advanced past the end of the
    /// line. "\n", "\r" and "\r\n" each end a line and are not included. At end of input, buffered
    /// text is returned as the last line; with nothing buffered the result is null, which read_line
    /// reports as end of input.
    /// </summary>
    private static string? ReadLine(TextReader input)
    {
        StringBuilder line = new();
        while (true)
        {
            int value = input.Read();
            if (value < 0)
            {
                return line.Length == 0 ? null : line.ToString();
            }

            char character = (char)value;
            if (character == '\n')
            {
                return line.ToString();
            }

            if (character == '\r')
            {
                // Consumes the "\n" of a "\r\n" pair so that the next call does not return an
                // empty line.
                if (input.Peek() == '\n')
                {
                    _ = input.Read();
                }

                return line.ToString();
            }

            // Checked before appending, so a line of exactly TextLimit characters still succeeds
            // and the next character throws.
            if (line.Length >= TextLimit)
            {
                throw TooLarge();
            }

            _ = line.Append(character);
        }
    }

    /// <summary>
    /// Exception types that become error results; anything else escapes as an ordinary exception.
    /// </summary>
    private static bool IsExpected(Exception exception) => exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or ObjectDisposedException;

    /// <summary>
    /// Switch arms are tried in order. DecoderFallbackException and EncoderFallbackException derive
    /// from ArgumentException, so their arm must come before the ArgumentException arm. For line
    /// input there is no path, so argument-style failures become io_error. The low 16 bits of
    /// HResult are matched against fixed values to tell already_exists and invalid_path apart from
    /// other IO failures.
    /// </summary>
    private static object ErrorResult(Exception exception, bool input = false)
    {
        string code = exception switch
        {
            TextFileOperationException operation => operation.Code,
            FileNotFoundException or DirectoryNotFoundException => "not_found",
            UnauthorizedAccessException => "permission_denied",
            DecoderFallbackException or EncoderFallbackException => "invalid_encoding",
            ArgumentException or NotSupportedException or PathTooLongException => input ? "io_error" : "invalid_path",
            IOException io when (io.HResult & 0xFFFF) is 80 or 183 => "already_exists",
            IOException io when (io.HResult & 0xFFFF) is 123
                or 161 or 206 => "invalid_path",
            _ => "io_error"
        };
        return NativeValues.Err(code, exception.Message);
    }

    private static TextFileOperationException TooLarge() => new("too_large", $"Text exceeds the {TextLimit} UTF-16 code-unit limit.");
}
