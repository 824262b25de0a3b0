/*
 * A user control that exposes its text boxes as string properties, so another window can read and
 * fill them. Each property reads or writes one text box directly, and the preview handler cancels
 * typed text that contains any character outside 0-9.
 */
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace CoSA
{
    public partial class Boxes : UserControl
    {
        public Boxes()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Matches one or more characters that are not ASCII digits, so any match means the typed
        /// text is rejected.
        /// </summary>
        Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text

        // Check field with numbers
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled cancels the input: typing "7" passes, while "a" or "-" is dropped
            // before it reaches the box.
            e.Handled = regex.IsMatch(e.Text);
        }

        // make text boxes access in main
        public string Brake
        {
            // The setters bypass the digit filter, because assigning Text raises no text input
            // event.
            get { return TB_Pot_BRK.Text; }
            set { TB_Pot_BRK.Text = value; }
        }
        public string Sense
        {
            get { return TB_Pot_SNS.Text; }
            set { TB_Pot_SNS.Text = value; }
        }

        public string Tune
        {
            get { return TB_Pot_CUR.Text; }
            set { TB_Pot_CUR.Text = value; }
        }

        public string Trigger
        {
            get { return TB_trg.Text; }
            set { TB_trg.Text = value; }
        }

        public string TriClamp
        {
            get { return TB_trC.Text; }
            set { TB_trC.Text = value; }
        }

        public string AbsPos
        {
            get { return TB_abs.Text; }
            set { TB_abs.Text = value; }
        }

        public string OutLP
        {
            get { return TB_outLP.Text; }
            set { TB_outLP.Text = value; }
        }

        public string Out
        {
            get { return TB_out.Text; }
            set { TB_out.Text = value; }
        }

        public string BrakeVal
        {
            get { return TB_Brake.Text; }
            set { TB_Brake.Text = value; }
        }
    }
}
