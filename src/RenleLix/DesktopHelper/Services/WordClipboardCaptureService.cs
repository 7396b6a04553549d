/*
 * Captures whatever is on the clipboard as Word OOXML by starting a hidden Word instance through
 * late-bound COM calls, pasting into a new blank document's content range and reading that range's
 * WordOpenXML. The public entry point does this work on a dedicated STA background thread and
 * blocks the caller until the result arrives. Failures inside the capture come back as a result
 * with Success false, a source tag and a message rather than as exceptions. Cleanup closes the
 * document without saving, quits Word and releases the COM references it holds before forcing
 * garbage collection.
 */
using System.Runtime.InteropServices;

namespace RenleLix.DesktopHelper.Services;

public sealed record ClipboardFormatEntry(
    uint FormatId,
    string Name,
    long Size,
    bool IsOfficeCandidate,
    string TextPreview,
    string DataBase64);

public sealed record WordClipboardCaptureResult(
    bool Success,
    string? Ooxml,
    string? Source,
    string? Error);

public sealed class WordClipboardCaptureService
{
    /// <summary>
    /// Blocks the calling thread until the worker finishes. On non-Windows systems it returns a
    /// failure tagged "unsupported-platform" without starting any thread.
    /// </summary>
    public WordClipboardCaptureResult TryCaptureFromClipboard()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new WordClipboardCaptureResult(false, null, "unsupported-platform", "Solo se admite Windows.");
        }

        var tcs = new TaskCompletionSource<WordClipboardCaptureResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                tcs.SetResult(CaptureInternal());
            }
            catch (Exception ex)
            {
                // Exceptions that escape CaptureInternal, including non-COM ones, become a failed
                // result here, so the waiting caller receives a result instead of an exception.
                tcs.SetResult(new WordClipboardCaptureResult(false, null, "word-hidden-paste", ex.Message));
            }
        });
        // A background thread does not keep the process alive at exit.
        thread.IsBackground = true;
        // This must be set before Start, so the COM calls in CaptureInternal run in a
        // single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each COM object is kept in a local declared before the try, so the finally block can close
    /// and release whatever was created, even after an early return.
    /// </summary>
    private static WordClipboardCaptureResult CaptureInternal()
    {
        Type? wordType = null;
        object? app = null;
        object? documents = null;
        object? document = null;
        object? content = null;

        try
        {
            wordType = Type.GetTypeFromProgID("Word.Application");
            if (wordType is null)
            {
                return new WordClipboardCaptureResult(false, null, "word-hidden-paste", "Word no esta instalado o no expone automatizacion COM.");
            }

            app = Activator.CreateInstance(wordType);
            if (app is null)
            {
                return new WordClipboardCaptureResult(false, null, "word-hidden-paste", "No se pudo crear la instancia oculta de Word.");
            }

            wordType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, app, new object[] { false });
            // DisplayAlerts set to 0 keeps the hidden instance from raising dialogs that would
            // stall the automation.
            wordType.InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty, null, app, new object[] { 0 });

            documents = wordType.InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, app, null);
            document = documents?.GetType().InvokeMember("Add", System.Reflection.BindingFlags.InvokeMethod, null, documents, null);
            if (document is null)
            {
                return new WordClipboardCaptureResult(false, null, "word-hidden-paste", "No se pudo crear un documento temporal en Word.");
            }

            content = document.GetType().InvokeMember("Content", System.Reflection.BindingFlags.GetProperty, null, document, null);
            if (content is null)
            {
                return new WordClipboardCaptureResult(false, null, "word-hidden-paste", "No se pudo obtener el contenido del documento temporal.");
            }

            // Paste inserts the clipboard contents into the whole document range. WordOpenXML then
            // serializes that range as a flat OOXML package string.
            content.GetType().InvokeMember("Paste", System.Reflection.BindingFlags.InvokeMethod, null, content, null);
            var ooxml = content.GetType().InvokeMember("WordOpenXML", System.Reflection.BindingFlags.GetProperty, null, content, null) as string;

            if (string.IsNullOrWhiteSpace(ooxml))
            {
                return new WordClipboardCaptureResult(false, null, "word-hidden-paste", "Word no devolvio OOXML despues del pegado oculto.");
            }

            return new WordClipboardCaptureResult(true, ooxml.Trim(), "word-hidden-paste", null);
        }
        catch (COMException ex)
        {
            return new WordClipboardCaptureResult(false, null, "word-hidden-paste", ex.Message);
        }
        finally
        {
            // Close(false) discards the temporary document without saving, and Quit ends the
            // hidden instance. Releases then run from the innermost object out to the application.
            SafeInvoke(document, "Close", new object[] { false });
            SafeInvoke(app, "Quit", null);
            ReleaseComObject(content);
            ReleaseComObject(document);
            ReleaseComObject(documents);
            ReleaseComObject(app);
            // Two collect-and-finalize rounds clean up wrappers that the reflection calls created
            // implicitly and that were never stored in locals.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Null targets, meaning objects that were never created, are ignored. Errors are swallowed so
    /// that one failing cleanup step does not skip the remaining releases.
    /// </summary>
    private static void SafeInvoke(object? target, string memberName, object[]? args)
    {
        if (target is null)
        {
            return;
        }

        try
        {
            target.GetType().InvokeMember(memberName, System.Reflection.BindingFlags.InvokeMethod, null, target, args);
        }
        catch
        {
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops all of the runtime's references on the wrapper at once. Null and
    /// non-COM values are skipped.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            try
            {
                Marshal.FinalReleaseComObject(value);
            }
            catch
            {
            }
        }
    }
}
