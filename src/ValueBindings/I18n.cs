using System;
using System.Resources;
using System.Windows.Markup;

namespace PELSARA.EncryptionTool.ValueBindings
{
    /// <summary>
    /// Markup extension that returns a key's string from Properties\Resources.resx
    /// </summary>
    public class I18n : MarkupExtension
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager("PELSARA.EncryptionTool.Properties.Resources", typeof(I18n).Assembly);

        private readonly string key;

        public I18n(string key)
        {
            this.key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _resourceManager.GetString(key);
        }
    }
}
