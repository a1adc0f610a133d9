/*
 * Immutable pair of source and target strings, with an optional detected source language that
 * stays null when the constructor is not given one.
 */
using FENRAVO.TranslationAPI.Data;

namespace FENRAVO.TranslationAPI.Multipart
{
    public class TranslationWithHtmlAnnotatedResult
    {
        public readonly string Source;
        public readonly string Target;
        public readonly LanguageDetection SourceDetectedLanguage;

        public TranslationWithHtmlAnnotatedResult(string source, string target, LanguageDetection sourceDetectedLanguage = null)
        {
            Source = source;
            Target = target;
            SourceDetectedLanguage = sourceDetectedLanguage;
        }
    }
}
