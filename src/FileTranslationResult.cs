/*
 * Bundles the translated output stream with the detected source language and its detection
 * confidence.
 */
using System;
using System.IO;

namespace FENRAVO.TranslationAPI.Multipart
{
    public class FileTranslationResult
    {
        public Stream OutputStream { get; private set; }
		public String DetectedLanguage;
		public double DetectedLanguageConfidence;

		public FileTranslationResult(Stream outputStream)
        {
            this.OutputStream = outputStream;
        }
    }
}
