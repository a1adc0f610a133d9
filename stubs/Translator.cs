// Stand-in for the translation web service, which can't be had here: its "translation" upper-cases
// the text and its language detection counts common words. It is not the real server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TranslationServerStub
{
    public static class Translator
    {
        private static readonly Regex Markup = new Regex(@"(<[^>]*>|&#?\w+;)");
        private static readonly Regex Word = new Regex(@"\w+");

        /// <summary>
        /// The supported languages, each with some of its most common words.
        /// </summary>
        public static readonly Dictionary<string, string[]> CommonWords = new Dictionary<string, string[]>
        {
            ["en"] = new[] { "the", "and", "is", "are", "of", "to", "in", "it", "you", "that", "this", "a", "with", "for", "on" },
            ["fr"] = new[] { "le", "la", "les", "et", "est", "un", "une", "des", "du", "je", "vous", "il", "dans", "pour", "avec" },
            ["de"] = new[] { "der", "die", "das", "und", "ist", "ein", "eine", "ich", "nicht", "zu", "mit", "sie", "es", "auf" },
            ["es"] = new[] { "el", "los", "las", "y", "es", "una", "que", "en", "por", "con", "para", "yo", "usted" },
        };

        /// <summary>
        /// Upper-cases the text outside markup (tags and entities, where the document is HTML), and
        /// wraps each word in a span when annotated.
        /// </summary>
        public static string Translate(string document, bool html, bool annotate)
        {
            var pieces = html ? Markup.Split(document) : new[] { document };
            return string.Concat(pieces.Select(piece =>
                html && Markup.IsMatch(piece) ? piece
                : annotate ? Word.Replace(piece.ToUpperInvariant(), "<span>$0</span>")
                : piece.ToUpperInvariant()));
        }

        /// <summary>
        /// The language whose common words make up the largest share of the document's words, with
        /// that share as its confidence.
        /// </summary>
        public static KeyValuePair<string, double> Detect(string document)
        {
            var words = Word.Matches(Markup.Replace(document, " ")).Select(m => m.Value.ToLowerInvariant()).ToList();
            return CommonWords
                .Select(language => new KeyValuePair<string, double>(language.Key, words.Count == 0 ? 0 : words.Count(language.Value.Contains) / (double)words.Count))
                .OrderByDescending(language => language.Value)
                .First();
        }
    }
}
