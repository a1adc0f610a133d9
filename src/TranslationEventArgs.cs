/*
 * Event data carrying a source text and its translation, both set at construction and read-only
 * afterwards.
 */
using System;

namespace FENRAVO.TranslationAPI.Multipart
{
    public class TranslationEventArgs : EventArgs
    {
        public readonly string SourceText;
        public readonly string TargetText;

        public TranslationEventArgs(string sourceText, string targetText)
        {
            this.SourceText = sourceText;
            this.TargetText = targetText;
        }
    }
}
