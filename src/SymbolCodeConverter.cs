/*
 * Offers the codes of all registered symbols as a fixed drop-down list for a string property, in
 * SymbolLib registration order.
 */
using System.ComponentModel;
using System.Linq;

namespace Inventory
{
    /// <summary>Коды условных обозначений библиотеки в свойстве «Код».</summary>
    public class SymbolCodeConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext c) { return true; }
        /// <summary>
        /// Exclusive: the list is closed, so only registered codes are offered.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext c) { return true; }
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext c)
        {
            return new TypeConverter.StandardValuesCollection(SymbolLib.All.Select(s => s.Code).ToArray());
        }
    }
}
