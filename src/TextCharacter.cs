/*
 * Pairs one character with its bounding rectangle; a plain data holder without behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Security.Cryptography;
using PdfAnnotator.Engine;

namespace PdfAnnotator
{
    public class TextCharacter
    {
        public char Character { get; set; }
        public Rect Bounds { get; set; }
    }

}
