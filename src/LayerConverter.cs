/*
 * Fills a property grid's layer dropdown with the layer names of the current document, or with the
 * standard list when no document is current. Because the list is not exclusive, the user can also
 * type a new layer name.
 */
using System.ComponentModel;
using System.Linq;

namespace Inventory
{
    /// <summary>Список слоёв текущего документа в свойстве «Слой»; допускается и новое имя.</summary>
    public class LayerConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext c) { return true; }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext c) { return false; }
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext c)
        {
            var d = PlanDocument.Current;
            return new TypeConverter.StandardValuesCollection(d != null ? d.Layers.Select(l => l.Name).ToArray() : LayerNames.All);
        }
    }
}
