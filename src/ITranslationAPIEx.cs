using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FENRAVO.TranslationAPI.Multipart
{
    /// <summary>
    /// Adds HTML-annotated translation and optional file translation to ITranslationAPI.
    /// </summary>
    public interface ITranslationAPIEx : ITranslationAPI
    {

        /// <summary>
        /// Translation source text and enrich it with html
        /// </summary>
        /// <param name="sourceText">source text to be translated</param>
        /// <param name="ct">Cancellation token to cancel the operation</param>
        Task<TranslationWithHtmlAnnotatedResult> TranslateWithHtmlAnnotationsAsync(string sourceText, CancellationToken ct);

        /// <summary>
        /// Wether or not the server is capable of translating files
        /// Note: This is an OPTIONAL feature
        /// </summary>
        bool? CanTranslateFileAsync { get; }

        /// <summary>
        /// Used when TranslateFileAsync gets no options of its own.
        /// </summary>
        string[] DefaultFileTranslationOptions { get; set; }

        /// <summary>
        /// Translate a file
        /// </summary>
        /// <param name="inputStream">Input stream</param>
        /// <param name="format">Input format</param>
        /// <param name="shouldBeAsync">Wether this file should be translated in async fashion</param>
        /// <param name="progressionMonitor">Progression monitor if translated asynchonously</param>
        /// <param name="ct">Cancellation token to cancel the operation</param>
        /// <param name="statusRefreshPeriodicity">The amount of miliseconds between every progression update</param>
        /// <param name="options">Extra optional options used during the translation. Use a property of your option type to fill this option here</param>
        Task<FileTranslationResult> TranslateFileAsync(Stream inputStream, string format, CancellationToken ct, bool shouldBeAsync = false, IProgress<AsyncFileTranslationProgression> progressionMonitor = null, int statusRefreshPeriodicity = 1000, string[] options = null);
    }
}
