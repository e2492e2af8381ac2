/*
 * Exposes the control's design-time "Language" and "Localizable" properties under a custom
 * category. It reads and writes them by name through TypeDescriptor, so a missing descriptor makes
 * the getters return null or false and the setters do nothing.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

namespace BelroNex.Forms
{
    public class BaseControl : UserControl
    {
        [Category("#Custom")]
        [TypeConverter(typeof(MyCultureInfoConverter))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CultureInfo FormLanguage
        {
            get => TypeDescriptor.GetProperties(this)["Language"]?.GetValue(this) as CultureInfo;
            set => TypeDescriptor.GetProperties(this)["Language"]?.SetValue(this, value);
        }

        [Category("#Custom")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool EnableLocalization
        {
            get => TypeDescriptor.GetProperties(this)["Localizable"]?.GetValue(this) as bool? ?? false;
            set => TypeDescriptor.GetProperties(this)["Localizable"]?.SetValue(this, value);
        }
    }
}
