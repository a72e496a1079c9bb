using System;
using System.Windows.Forms;

namespace WelleVik
{
    // Voce di una ComboBox: un valore salvato nella configurazione e il testo mostrato.
    internal sealed class ComboOption
    {
        public string Value { get; private set; }
        public string Text { get; private set; }

        public ComboOption(string value, string text)
        {
            Value = value;
            Text = text;
        }

        public override string ToString()
        {
            return Text;
        }

        public static ComboOption Find(ComboBox combo, string value)
        {
            foreach (object item in combo.Items)
            {
                ComboOption option = item as ComboOption;
                if (option != null && string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase)) return option;
            }
            return null;
        }

        public static string ValueOf(ComboBox combo)
        {
            ComboOption option = combo.SelectedItem as ComboOption;
            return option == null ? null : option.Value;
        }
    }
}
