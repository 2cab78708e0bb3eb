/*
 * Picks the data template for each item shown in a WPF list. MdRec records get ActiveSymbol when
 * their Active flag is set and NonActiveSymbol when it is not. Any other item falls back to the
 * base class's default selection.
 */
using System.Windows;
using System.Windows.Controls;

namespace FixLatencyTest
{
    class ActiveSymbolSelector : DataTemplateSelector
    {
        public DataTemplate ActiveSymbol { get; set; }
        public DataTemplate NonActiveSymbol { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            MdRec symbol = item as MdRec;
            if (symbol == null)
                return base.SelectTemplate(item, container);

            else if (symbol.Active)
                return this.ActiveSymbol;
            else
                return this.NonActiveSymbol;
        }
    }
}
