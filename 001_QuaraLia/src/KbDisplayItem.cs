/*
 * Holds one knowledge-base list row as plain settable properties, and its text properties start as
 * empty strings rather than null.
 */
using System.Windows;
using QuaraLia.Core.Models;

namespace QuaraLia
{
    /// <summary>Row bound to the knowledge-base list.</summary>
    public class KbDisplayItem
    {
        public string Date { get; set; } = "";
        public string Source { get; set; } = "";
        public string WhenToRead { get; set; } = "";
        public string TagsDisplay { get; set; } = "";
        public bool IsRequired { get; set; }
    }
}
