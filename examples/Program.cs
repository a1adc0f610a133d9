/*
 * Runs the client library against the server named on the command line. One service object is
 * built from the address, key and both languages. It translates the file's first line with HTML
 * annotations and prints the source, target and detected language. It then translates the whole
 * file twice, once in one call and once as a background job whose progression messages are
 * printed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FENRAVO.TranslationAPI;
using FENRAVO.TranslationAPI.Multipart;

namespace Example
{
    /// <summary>
    /// Translates a line of a file with HTML annotations, then the whole file directly and as a
    /// background job.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: server address (ending with '/'), key, source language (or auto), target
        /// language, text or HTML file.
        /// </summary>
        public static async Task Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("Usage: Example <server address> <key> <source|auto> <target> <file>");
                return;
            }

            ITranslationAPIEx api = new TranslationAPIServiceEx(new ServerSettings { ServerBaseAddress = args[0], Key = args[1] })
            {
                TranslationOptions = new TranslationOptions { SourceLanguage = args[2], TargetLanguage = args[3] }
            };
            var path = args[4];
            // Path.GetExtension keeps the dot and the case, so .htm and .html give html while
            // .HTML, .txt or no extension give text.
            var format = Path.GetExtension(path).StartsWith(".htm") ? "html" : "text";

            // An empty file has no first line and throws here, before any request is sent.
            var line = File.ReadAllLines(path)[0];
            var text = await api.TranslateWithHtmlAnnotationsAsync(line, CancellationToken.None);
            Console.WriteLine($"Source: {text.Source}");
            Console.WriteLine($"Target: {text.Target}");
            // A null detection leaves both holes empty; P0 prints the confidence as a whole
            // percentage, so 0.667 gives 67.
            Console.WriteLine($"Detected language: {text.SourceDetectedLanguage?.DetectedLanguage} ({text.SourceDetectedLanguage?.DetectedLanguageConfidence:P0})");

            using (var input = File.OpenRead(path))
            {
                var direct = await api.TranslateFileAsync(input, format, CancellationToken.None);
                Console.WriteLine("Translated directly:");
                Console.WriteLine(new StreamReader(direct.OutputStream).ReadToEnd());
            }

            using (var input = File.OpenRead(path))
            {
                // A Progress<T> created without a synchronization context, as in a console
                // program, runs this callback on the thread pool, so messages may print out of
                // order or after the job's output.
                var progress = new Progress<AsyncFileTranslationProgression>(p => Console.WriteLine(p.ProgressionMessage));
                var job = await api.TranslateFileAsync(input, format, CancellationToken.None, true, progress, 200);
                Console.WriteLine("Translated as a background job:");
                Console.WriteLine(new StreamReader(job.OutputStream).ReadToEnd());
            }
        }
    }
}
