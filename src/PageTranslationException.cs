using System;
using System.Security.Cryptography;

namespace PdfAnnotator
{
    /// <summary>
    /// Thrown when a page cannot be translated.
    /// </summary>
    public sealed class PageTranslationException : Exception
    {
        /// <summary>
        /// Keeps the underlying failure as the inner exception.
        /// </summary>
        public PageTranslationException(string message, Exception inner) : base(message, inner) { }
    }
}
