using System.Collections.Generic;
using System.Windows;

namespace Quasatro
{
    /// <summary>Esito del calcolo di un impaginato: geometria, ordine e costo.</summary>
    public class LayoutResult
    {
        /// <summary>
        /// Plain fields without initializers; Rects and Order start as null.
        /// </summary>
        public string Key;
        public List<Rect> Rects;
        public List<int> Order;
        public double Cost;
    }
}
