using System;
using System.Windows.Markup;

namespace Conditional {
    /// <summary>
    /// Conditional markup extension
    /// </summary>
    public class Condition : MarkupExtension {
        public object PELSARA { get; set; }
        public object MV { get; set; }

        // <summary>
        // When implemented in a derived class, returns an object that is set as the value of the target property for this markup extension.
        // </summary>
        public override object ProvideValue(System.IServiceProvider sp) {
            return this.PELSARA;
        }
    } // class Condition
} // namespace Conditional
