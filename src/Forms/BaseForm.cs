/*
 * Gives the application's forms a common base. After a subclass has built its controls, Initalize
 * walks the whole control tree and gives property grids and text boxes the edit font from
 * AppCtx.Kernel. That font is sized so that a text box using it is no taller than one using the
 * reference font and size. Buttons of 22 by 22 pixels are wrapped in a ButExtender. The form also
 * exposes the designer's Language and Localizable properties under its own names, with
 * MyCultureInfoConverter narrowing the language choices, and offers helpers for thread marshalling
 * and for moving between fixed-length text boxes.
 */
using BelroNex.Context;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BelroNex.Forms
{
    public class BaseForm : Form
    {
        public BaseForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run once the form's controls exist, because LMInitControls only reaches controls
        /// already in the Controls tree at call time.
        /// </summary>
        protected void Initalize()
        {
            LMInitControls(Controls);
        }

        [Category("#Custom")]
        [TypeConverter(typeof(MyCultureInfoConverter))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CultureInfo FormLanguage
        {
            // Language is reached through TypeDescriptor rather than a member; when no property of
            // that name is registered, the getter yields null and the setter does nothing.
            get => TypeDescriptor.GetProperties(this)["Language"]?.GetValue(this) as CultureInfo;
            set => TypeDescriptor.GetProperties(this)["Language"]?.SetValue(this, value);
        }

        [Category("#Custom")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool EnableLocalization
        {
            // A missing Localizable property, or a value that isn't a bool, reads as false.
            get => TypeDescriptor.GetProperties(this)["Localizable"]?.GetValue(this) as bool? ?? false;
            set => TypeDescriptor.GetProperties(this)["Localizable"]?.SetValue(this, value);
        }

        protected void NextTab(TextBox objFrom, TextBox objTo)
        {
            // Once the source box is full, with its length reaching MaxLength, focus jumps to the
            // target and its text is selected so that typing replaces it; shorter text leaves
            // focus where it is.
            if (objFrom.Text.Length >= objFrom.MaxLength)
            {
                objTo.Focus();
                objTo.SelectAll();
            }
        }

        /// <summary>
        /// Runs action on the form's UI thread: from another thread it blocks in Invoke until the
        /// action has finished there; on the UI thread it runs directly.
        /// </summary>
        public void InvokeOrNot(Action action)
        {
            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }

        public void LMInitControls(Control.ControlCollection controls)
        {
            // The three font settings are read once per call, including each recursive call, and
            // shared by every control at that level.
            string strEditFont = AppCtx.Kernel.GetEditFont();
            string strEditFontRef = AppCtx.Kernel.GetEditFontRef();
            var floatEditFontSizeRef = AppCtx.Kernel.GetEditFontSizeRef();

            foreach (Control childControl in controls)
            {
                // Matching is on the exact type name, so subclasses of TextBox, PropertyGrid or
                // Button fall through unchanged.
                switch (childControl.GetType().FullName)
                {
                    case "System.Windows.Forms.PropertyGrid":
                        childControl.Font = new Font(
                            strEditFont,
                            GetEditFontSize(strEditFontRef, strEditFont, floatEditFontSizeRef),
                            FontStyle.Regular,
                            GraphicsUnit.Point,
                            0);
                        break;
                    case "System.Windows.Forms.TextBox":
                        childControl.Font = new Font(
                            strEditFont,
                            GetEditFontSize(strEditFontRef, strEditFont, floatEditFontSizeRef),
                            FontStyle.Regular,
                            GraphicsUnit.Point,
                            0);
                        break;
                    case "System.Windows.Forms.Button":
                        // Only buttons exactly 22 by 22 pixels get a ButExtender; the new instance
                        // is not stored here.
                        if (childControl.Width == 22 && childControl.Height == 22)
                        {
                            new ButExtender(childControl as Button);
                        }
                        break;
                }

                // Recurses into every child, matched or not, so controls nested inside panels or
                // group boxes are reached too.
                LMInitControls(childControl.Controls);
            }
        }

        /// <summary>
        /// Searches downward for the largest EditFont size whose text box is no taller than a text
        /// box in RefFont at RefFontSize.
        /// </summary>
        public static float GetEditFontSize(string RefFont, string EditFont, float RefFontSize)
        {
            using var txtRef = new TextBox();
            using var txtInput = new TextBox();

            using var refFont = new Font(RefFont, RefFontSize); // a text box doesn't free its font
            txtRef.Font = refFont;
            var i = 20f;
            // Tries 20, 19.25, 18.5 and so on in 0.75 steps, and the first size that fits ends the
            // loop; if none fits down to 1.25, the loop leaves with i at 0.5.
            for (; i >= 1; i -= 0.75f)
            {
                using var font = new Font(EditFont, i);
                txtInput.Font = font;
                if (txtInput.Height <= txtRef.Height)
                {
                    break;
                }
            }

            return i + 0.0000001f;
        }

        private void InitializeComponent()
        {
            AutoScaleMode = AutoScaleMode.Font;
            Text = "BaseForm";
        }
    }

    public class MyCultureInfoConverter : CultureInfoConverter
    {
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Neutral and specific cultures are listed, but only those whose Name exactly equals
            // an entry in _languages are kept, so regional names such as fr-FR are left out.
            var availableLanguages = CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.SpecificCultures)
                .Where(x => _languages.Contains(x.Name))
                .ToList();
            // The invariant culture heads the list, ahead of the filtered cultures.
            availableLanguages.Insert(0, CultureInfo.InvariantCulture);

            return new StandardValuesCollection(availableLanguages);
        }

        private readonly string[] _languages = new string[]
        {
            "fr", // French
            "de", // German
            "es", // Spanish
            "nl"  // Dutch
        };
    }
}
